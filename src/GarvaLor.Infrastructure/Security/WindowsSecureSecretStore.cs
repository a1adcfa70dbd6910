using System.Security.Cryptography;
using System.Text;
using GarvaLor.Core.Abstractions;

namespace GarvaLor.Infrastructure.Security;

/// <summary>
/// Persists local secrets in DPAPI-protected files under <c>%LOCALAPPDATA%\GarvaLor\secrets</c>.
/// The on-disk file name is the SHA-256 hash of the logical key, so any key is safe as a file name.
/// </summary>
public sealed class WindowsSecureSecretStore : ISecureSecretStore
{
    private readonly string _directory;

    /// <summary>
    /// Creates a store rooted at the per-user <c>GarvaLor/secrets</c> directory.
    /// </summary>
    public WindowsSecureSecretStore()
        : this(GetDefaultDirectory())
    {
    }

    /// <summary>
    /// Creates a store rooted at <paramref name="directory"/>. Primarily for tests.
    /// </summary>
    public WindowsSecureSecretStore(string directory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);

        _directory = directory;
    }

    /// <inheritdoc />
    public async Task StoreAsync(
        string key,
        ReadOnlyMemory<byte> secret,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);

        Directory.CreateDirectory(_directory);
        var protectedBytes = ProtectedData.Protect(secret.ToArray(), optionalEntropy: null, DataProtectionScope.CurrentUser);
        try
        {
            await File.WriteAllBytesAsync(GetFilePath(key), protectedBytes, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            Array.Clear(protectedBytes);
        }
    }

    /// <inheritdoc />
    public Task<bool> HasSecretAsync(string key, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);

        return Task.FromResult(File.Exists(GetFilePath(key)));
    }

    /// <inheritdoc />
    public async Task<byte[]?> TryRetrieveAsync(string key, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);

        var path = GetFilePath(key);
        if (!File.Exists(path))
        {
            return null;
        }

        byte[] protectedBytes;
        try
        {
            protectedBytes = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
        }
        catch (IOException)
        {
            return null;
        }

        try
        {
            return ProtectedData.Unprotect(protectedBytes, optionalEntropy: null, DataProtectionScope.CurrentUser);
        }
        catch (CryptographicException)
        {
            // A different DPAPI user or a tampered file cannot be unprotected; report absence.
            return null;
        }
        finally
        {
            Array.Clear(protectedBytes);
        }
    }

    /// <inheritdoc />
    public Task DeleteAsync(string key, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);

        var path = GetFilePath(key);
        if (File.Exists(path))
        {
            File.Delete(path);
        }

        return Task.CompletedTask;
    }

    private string GetFilePath(string key)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(key));
        var fileName = Convert.ToHexString(hash) + ".secret";
        return Path.Combine(_directory, fileName);
    }

    private static string GetDefaultDirectory()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(local, "GarvaLor", "secrets");
    }
}
