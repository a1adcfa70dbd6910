using System.Reflection;
using GarvaLor.Core.Abstractions;
using GarvaLor.Core.Licensing;

namespace GarvaLor.Infrastructure.Licensing;

/// <summary>
/// Exposes the public key embedded into the shipped assembly as an assembly resource.
/// </summary>
public sealed class EmbeddedLicensePublicKeyProvider : ILicensePublicKeyProvider
{
    /// <summary>
    /// Logical resource name for the embedded public key PEM.
    /// </summary>
    internal const string ResourceName = "GarvaLor.Infrastructure.Licensing.EvveBexLicensePublicKey.txt";

    private readonly Func<string?> _readPem;
    private readonly Lazy<LicensePublicKey?> _key;

    /// <summary>
    /// Creates a provider backed by the assembly manifest resource.
    /// </summary>
    public EmbeddedLicensePublicKeyProvider()
        : this(ReadEmbeddedResource)
    {
    }

    /// <summary>
    /// Creates a provider backed by an injectable PEM source (testing hook).
    /// </summary>
    internal EmbeddedLicensePublicKeyProvider(Func<string?> readPem)
    {
        ArgumentNullException.ThrowIfNull(readPem);

        _readPem = readPem;
        // The default Lazy mode runs the factory once across threads. A null result from a missing
        // or unparsable PEM is cached as well, and so is an exception from the reader.
        _key = new Lazy<LicensePublicKey?>(() => LicensePublicKey.TryParsePem(_readPem()));
    }

    /// <inheritdoc />
    public LicensePublicKey? GetPublicKey()
    {
        // The PEM is invariant for the process lifetime, so the resource is read and parsed at
        // most once.
        return _key.Value;
    }

    private static string? ReadEmbeddedResource()
    {
        using var stream = typeof(EmbeddedLicensePublicKeyProvider).Assembly.GetManifestResourceStream(ResourceName);
        if (stream is null)
        {
            // A missing resource is reported as null rather than thrown.
            return null;
        }

        // StreamReader detects a byte-order mark and otherwise reads the text as UTF-8.
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
