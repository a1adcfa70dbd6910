using GarvaLor.Core.Abstractions;

namespace GarvaLor.Infrastructure.Licensing;

/// <summary>
/// Persists the genuine activation as the verbatim <c>.vblic</c> bytes under
/// <c>%LOCALAPPDATA%\SeguraSSH\license\activation.vblic</c>. Writes are atomic
/// (temp file in the same directory + rename).
/// </summary>
public sealed class LicenseFileStore : ILicenseStore
{
    private readonly string _filePath;

    /// <summary>
    /// Creates a store at the per-user <c>GarvaLor/license/activation.vblic</c> path.
    /// </summary>
    public LicenseFileStore()
        : this(GetDefaultFilePath())
    {
    }

    /// <summary>
    /// Creates a store at <paramref name="filePath"/>. Primarily for tests.
    /// </summary>
    public LicenseFileStore(string filePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        _filePath = filePath;
    }

    /// <inheritdoc />
    public async Task<byte[]?> LoadAsync(CancellationToken cancellationToken = default)
    {
        // A missing file means no activation is stored.
        if (!File.Exists(_filePath))
        {
            return null;
        }

        try
        {
            await using var stream = File.OpenRead(_filePath);
            // The buffer is sized from the length seen at open, so the loop reads at most that
            // many bytes.
            var buffer = new byte[stream.Length];
            var offset = 0;
            // ReadAsync may return fewer bytes than requested, so the loop runs until the buffer
            // is full.
            while (offset < buffer.Length)
            {
                var read = await stream.ReadAsync(buffer.AsMemory(offset), cancellationToken).ConfigureAwait(false);
                if (read == 0)
                {
                    // Size changed underneath the read (concurrent writer); fail closed.
                    return null;
                }

                offset += read;
            }

            return buffer;
        }
        catch (IOException)
        {
            // IO failures, such as a lock or a delete after the Exists check, read as no
            // activation. UnauthorizedAccessException is not an IOException and still propagates.
            return null;
        }
    }

    /// <inheritdoc />
    public async Task SaveAsync(byte[] content, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(content);

        var directory = Path.GetDirectoryName(_filePath);
        // A bare file name yields an empty directory, so nothing is created and the relative path
        // is used as is.
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // A unique name in the target's own directory keeps concurrent saves apart and keeps the
        // rename on one volume.
        var tempFilePath = _filePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllBytesAsync(tempFilePath, content, cancellationToken).ConfigureAwait(false);
            // The overwriting rename replaces the old file in one step, so readers see either the
            // old or the new bytes.
            File.Move(tempFilePath, _filePath, overwrite: true);
        }
        catch
        {
            // Cleanup runs on any failure, including cancellation, and then the original exception
            // is rethrown.
            TryDeleteTempFile(tempFilePath);
            throw;
        }
    }

    /// <summary>
    /// Cleanup is best-effort. Its IO errors are swallowed so they cannot hide the exception that
    /// is already being rethrown.
    /// </summary>
    private static void TryDeleteTempFile(string tempFilePath)
    {
        try
        {
            if (File.Exists(tempFilePath))
            {
                File.Delete(tempFilePath);
            }
        }
        catch (IOException)
        {
        }
    }

    private static string GetDefaultFilePath()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(local, "GarvaLor", "license", "activation.vblic");
    }
}
