using System.Security.Cryptography;
using System.Text;
using GarvaLor.Core.Abstractions;
using GarvaLor.Core.Licensing;
using GarvaLor.Core.Services;

namespace GarvaLor.Tests.Core;

public sealed class LicensingTests : IDisposable
{
    /// <summary>
    /// A fixed GUID makes Device identical on every run.
    /// DeviceIdIsDerivedStablyAndNormalizedStrictly checks that a padded, upper-case form of it
    /// maps to the same id.
    /// </summary>
    private static readonly string Device = DeviceId.FromMachineGuid("7c1f0d52-3a3e-4e0c-9d51-0a8f1e2b3c4d");
    /// <summary>
    /// The activation issued below is valid from Now-1 day. At exactly Now+30 days it already
    /// counts as expired, as ValidatorRejectsEachBrokenRule asserts.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);
    private readonly ECDsa _signingKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    private LicensePublicKey PublicKey => LicensePublicKey.FromSubjectPublicKeyInfo(_signingKey.ExportSubjectPublicKeyInfo());

    public void Dispose() => _signingKey.Dispose();

    /// <summary>
    /// The payload is signed through BuildSigningInput with a P1363 r||s signature, which is 64
    /// bytes on P-256.
    /// </summary>
    private byte[] Issue(string? deviceId = null, int schemaVersion = 1, ECDsa? signer = null)
    {
        var activation = new LicenseActivation(1, "LIC-001", "org-1", "Organização Exemplo", deviceId ?? Device,
            5, 5, Now.AddDays(-10), Now.AddDays(-1), Now.AddDays(30));
        var payload = LicensePayloadSerializer.Serialize(activation);
        if (schemaVersion != 1)
        {
            // The schema version is patched before signing, so the signature stays valid and only
            // the schema check can fail. This relies on the serializer writing "schemaVersion":1
            // with no space; otherwise Replace matches nothing.
            payload = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(payload).Replace("\"schemaVersion\":1", $"\"schemaVersion\":{schemaVersion}"));
        }

        var signature = (signer ?? _signingKey).SignData(LicenseFormat.BuildSigningInput(payload), HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return LicenseFormat.Encode(payload, signature);
    }

    [Fact]
    public void ValidatorAcceptsASignedActivationForThisDeviceWithinItsValidity()
    {
        // A lower-case device id is passed to show that the validator compares normalized ids.
        var result = new LicenseValidator(PublicKey).Validate(Issue(), Device.ToLowerInvariant(), Now);

        Assert.True(result.IsValid);
        Assert.Equal("Organização Exemplo", result.Activation!.OrganizationName);
    }

    [Fact]
    public void ValidatorRejectsEachBrokenRule()
    {
        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var validator = new LicenseValidator(PublicKey);
        var otherDevice = DeviceId.FromMachineGuid("another-machine");
        // The envelope is edited after signing, and its spacing differs from the payload's. The
        // test expects UnsupportedSchema here, not InvalidSignature.
        var unsupportedVersion = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(Issue()).Replace("\"formatVersion\": 1", "\"formatVersion\": 2"));

        Assert.Equal(LicenseFailureReason.DeviceMismatch, validator.Validate(Issue(), otherDevice, Now).Failure);
        Assert.Equal(LicenseFailureReason.Expired, validator.Validate(Issue(), Device, Now.AddDays(30)).Failure);
        Assert.Equal(LicenseFailureReason.NotYetValid, validator.Validate(Issue(), Device, Now.AddDays(-2)).Failure);
        Assert.Equal(LicenseFailureReason.InvalidSignature, validator.Validate(Issue(signer: otherKey), Device, Now).Failure);
        // Both a JSON object holding only a format field and empty input count as InvalidFormat.
        Assert.Equal(LicenseFailureReason.InvalidFormat, validator.Validate("{\"format\":\"VBLIC\"}"u8.ToArray(), Device, Now).Failure);
        Assert.Equal(LicenseFailureReason.InvalidFormat, validator.Validate([], Device, Now).Failure);
        Assert.Equal(LicenseFailureReason.UnsupportedSchema, validator.Validate(unsupportedVersion, Device, Now).Failure);
        Assert.Equal(LicenseFailureReason.UnsupportedSchema, validator.Validate(Issue(schemaVersion: 2), Device, Now).Failure);
    }

    [Fact]
    public void DeviceIdIsDerivedStablyAndNormalizedStrictly()
    {
        var id = DeviceId.FromMachineGuid("  7C1F0D52-3A3E-4E0C-9D51-0A8F1E2B3C4D ");

        Assert.Equal(Device, id);
        // The alphabet excludes I, O, 0 and 1, and the id is six dash-separated groups of four
        // after the VB-DVC- prefix.
        Assert.Matches("^VB-DVC-([A-HJ-NP-Z2-9]{4}-){5}[A-HJ-NP-Z2-9]{4}$", id);
        Assert.NotEqual(id, DeviceId.FromMachineGuid("another-machine"));
        Assert.Equal(id, DeviceId.TryNormalize(" " + id.ToLowerInvariant() + " "));
        // '0' lies outside the alphabet, so this form is rejected. Likewise, a missing dash or a
        // different prefix gives null.
        Assert.Null(DeviceId.TryNormalize(id[..^1] + "0"));
        Assert.Null(DeviceId.TryNormalize(id.Replace("-", "")));
        Assert.Null(DeviceId.TryNormalize("XX-DVC-" + id["VB-DVC-".Length..]));
    }

    [Fact]
    public async Task LicenseServiceReportsMissingPiecesInOrderAndSavesOnlyValidImports()
    {
        var store = new MemoryLicenseStore();
        var device = new FixedDevice(null);
        var key = new FixedKey(null);
        var service = new LicenseService(device, key, store, new FixedTime(Now));

        // The checks run in a fixed order: device identity, then public key, then stored license.
        // Each step below supplies one missing piece.
        Assert.Equal(LicenseFailureReason.DeviceIdentityUnavailable, (await service.GetStatusAsync()).Failure);
        device.Id = Device;
        Assert.Equal(LicenseFailureReason.PublicKeyNotConfigured, (await service.GetStatusAsync()).Failure);
        // Import also needs the key; failing that, it reports the same reason as the status check.
        Assert.Equal(LicenseFailureReason.PublicKeyNotConfigured, (await service.ImportAsync(Issue())).Failure);
        key.Key = PublicKey;
        Assert.Equal(LicenseFailureReason.NotActivated, (await service.GetStatusAsync()).Failure);

        // A rejected import must leave the store untouched.
        Assert.Equal(LicenseFailureReason.DeviceMismatch, (await service.ImportAsync(Issue(DeviceId.FromMachineGuid("x")))).Failure);
        Assert.Null(store.Content);

        var path = Path.GetTempFileName();
        try
        {
            await File.WriteAllBytesAsync(path, Issue());
            Assert.True((await service.ImportFileAsync(path)).IsValid);
            Assert.True((await service.GetStatusAsync()).IsValid);

            // A file one byte over MaxFileSize is InvalidFormat, and so is a path that does not
            // exist, rather than an exception.
            await File.WriteAllBytesAsync(path, new byte[LicenseFormat.MaxFileSize + 1]);
            Assert.Equal(LicenseFailureReason.InvalidFormat, (await service.ImportFileAsync(path)).Failure);
            Assert.Equal(LicenseFailureReason.InvalidFormat, (await service.ImportFileAsync(path + ".missing")).Failure);
        }
        finally
        {
            File.Delete(path);
        }
    }

    private sealed class MemoryLicenseStore : ILicenseStore
    {
        public byte[]? Content { get; private set; }

        /// <summary>
        /// Before any save this returns null, which the service reports as NotActivated.
        /// </summary>
        public Task<byte[]> LoadAsync(CancellationToken cancellationToken = default) => Task.FromResult(Content!);

        public Task SaveAsync(byte[] content, CancellationToken cancellationToken = default)
        {
            Content = content;
            return Task.CompletedTask;
        }
    }

    private sealed class FixedDevice(string? id) : IDeviceIdentityProvider
    {
        public string? Id { get; set; } = id;

        public string? TryGetDeviceId() => Id;
    }

    private sealed class FixedKey(LicensePublicKey? key) : ILicensePublicKeyProvider
    {
        public LicensePublicKey? Key { get; set; } = key;

        /// <summary>
        /// A null Key makes this return null, which the service reports as PublicKeyNotConfigured.
        /// </summary>
        public LicensePublicKey GetPublicKey() => Key!;
    }

    private sealed class FixedTime(DateTimeOffset now) : TimeProvider
    {
        public override DateTimeOffset GetUtcNow() => now;
    }
}
