/*
 * Keeps an ssh_config file and a folder of per-alias public-key files in step by reading the whole
 * config into SshManagedConfigDocument, changing it and writing it back. Each public operation
 * runs through RunExclusiveAsync. That method takes a one-slot semaphore with a timeout and makes
 * sure both directories exist before the work runs, so operations on one instance never overlap.
 * Every write goes to a uniquely named temporary file that is then moved over the target. IO and
 * permission failures reach callers as SshClientConfigurationException with a failure kind, not as
 * the raw exception.
 */
using System.Text;
using GarvaLor.Core.Abstractions;
using GarvaLor.Core.Exceptions;
using GarvaLor.Core.Models;

namespace GarvaLor.Infrastructure.Ssh;

/// <summary>
/// Maintains the application's own ssh_config (<c>%LOCALAPPDATA%\GarvaLor\ssh\config</c>) through
/// <see cref="SshManagedConfigDocument"/>, one operation at a time. Each alias also gets
/// <c>identities\&lt;alias&gt;.pub</c>, the public key its <c>IdentityFile</c> line names. An existing
/// file that does not parse strictly is left untouched.
/// </summary>
public sealed class SshClientConfigurationService : ISshClientConfigurationService
{
    /// <summary>
    /// How long an operation waits for the gate before failing with LockTimeout; only the
    /// parameterless constructor uses it.
    /// </summary>
    private static readonly TimeSpan DefaultLockTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Used for both reading and writing, so written files start with no byte order mark.
    /// </summary>
    private static readonly UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);

    private readonly string _identitiesDirectory;
    private readonly TimeSpan _lockTimeout;
    /// <summary>
    /// One-slot gate that serializes operations on this instance only; being an in-process field,
    /// it does not coordinate with other instances or processes.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Both paths sit under LocalApplicationData\GarvaLor\ssh.
    /// </summary>
    public SshClientConfigurationService()
        : this(
            Path.Combine(GetSshDirectory(), "config"),
            Path.Combine(GetSshDirectory(), "identities"),
            DefaultLockTimeout)
    {
    }

    public SshClientConfigurationService(string configFilePath, string identitiesDirectory, TimeSpan lockTimeout)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(configFilePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(identitiesDirectory);
        ConfigFilePath = configFilePath;
        _identitiesDirectory = identitiesDirectory;
        _lockTimeout = lockTimeout;
    }

    /// <summary>The managed ssh_config file, handed to VS Code Remote-SSH.</summary>
    public string ConfigFilePath { get; }

    public Task<bool> HostEntryExistsAsync(string hostAlias, CancellationToken cancellationToken = default)
    {
        ThrowIfInvalidAlias(hostAlias);
        // The alias is checked before the Task is created, so an invalid alias throws
        // synchronously to the caller instead of faulting the returned task.
        return RunExclusiveAsync(() => Load().Contains(hostAlias), cancellationToken);
    }

    public Task UpsertHostEntryAsync(SshHostConfiguration configuration, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        return RunExclusiveAsync(() =>
        {
            var document = Load();
            document.Set(configuration);
            // The key file is written before the config, so if the config write fails, the new key
            // file stays while the config keeps its previous contents.
            WriteAtomically(GetPublicKeyPath(configuration.HostAlias), configuration.PublicKey + "\n");
            WriteAtomically(ConfigFilePath, document.Render(_identitiesDirectory));
            // The value is discarded; returning it lets the generic RunExclusiveAsync serve a
            // method that returns a plain Task.
            return true;
        }, cancellationToken);
    }

    public Task RemoveHostEntryAsync(string hostAlias, CancellationToken cancellationToken = default)
    {
        ThrowIfInvalidAlias(hostAlias);
        return RunExclusiveAsync(() =>
        {
            var document = Load();
            // The config is rewritten only when the alias was present. The key-file delete runs
            // either way, and File.Delete does not throw for a missing file, so removing an
            // unknown alias succeeds.
            if (document.Remove(hostAlias))
            {
                WriteAtomically(ConfigFilePath, document.Render(_identitiesDirectory));
            }

            try
            {
                File.Delete(GetPublicKeyPath(hostAlias));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                throw Failure(SshClientConfigurationFailure.WriteFailed);
            }

            return true;
        }, cancellationToken);
    }

    private async Task<T> RunExclusiveAsync<T>(Func<T> operation, CancellationToken cancellationToken)
    {
        // WaitAsync returns false on timeout, which becomes LockTimeout; a cancelled token throws
        // OperationCanceledException instead, and that passes through unchanged.
        if (!await _gate.WaitAsync(_lockTimeout, cancellationToken).ConfigureAwait(false))
        {
            throw Failure(SshClientConfigurationFailure.LockTimeout);
        }

        try
        {
            try
            {
                // GetFullPath is needed so that a bare file name such as "config" still yields a
                // directory (the current one); GetDirectoryName("config") alone is empty, and
                // CreateDirectory rejects an empty path.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath))!);
                Directory.CreateDirectory(_identitiesDirectory);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                throw Failure(SshClientConfigurationFailure.StorageUnavailable);
            }

            // The operation runs synchronously while the gate is held; its exceptions propagate,
            // and the finally block still releases the gate.
            return operation();
        }
        finally
        {
            _gate.Release();
        }
    }

    private SshManagedConfigDocument Load()
    {
        string text;
        try
        {
            // A missing file loads as empty text, so the first upsert starts from an empty
            // document.
            text = File.Exists(ConfigFilePath) ? File.ReadAllText(ConfigFilePath, Utf8NoBom) : string.Empty;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw Failure(SshClientConfigurationFailure.StorageUnavailable);
        }

        // Any exception Parse throws is not caught here and reaches the caller of the public
        // method.
        return SshManagedConfigDocument.Parse(text);
    }

    private static void WriteAtomically(string path, string content)
    {
        // For example, config becomes config.<32 hex digits>.tmp in the same folder, so the move
        // stays inside one directory.
        var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporaryPath, content, Utf8NoBom);
            // The target is replaced only after the full content has been written to the temporary
            // file.
            File.Move(temporaryPath, path, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Cleanup failures are swallowed so that the caller sees WriteFailed rather than the
            // cleanup error.
            try
            {
                File.Delete(temporaryPath);
            }
            catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException)
            {
            }

            throw Failure(SshClientConfigurationFailure.WriteFailed);
        }
    }

    /// <summary>
    /// For alias vaultbridge-db this gives &lt;identities&gt;\vaultbridge-db.pub.
    /// </summary>
    private string GetPublicKeyPath(string hostAlias) => Path.Combine(_identitiesDirectory, hostAlias + ".pub");

    private static void ThrowIfInvalidAlias(string hostAlias)
    {
        if (!SshHostConfigurationRules.IsValidAlias(hostAlias))
        {
            throw new ArgumentException("O alias SSH é inválido (use o prefixo \"vaultbridge-\").", nameof(hostAlias));
        }
    }

    /// <summary>
    /// LockTimeout and StorageUnavailable get their own messages; every other failure kind,
    /// WriteFailed included, shares the write message.
    /// </summary>
    private static SshClientConfigurationException Failure(SshClientConfigurationFailure failure) => new(failure, failure switch
    {
        SshClientConfigurationFailure.LockTimeout => "A configuração SSH está em uso por outra operação.",
        SshClientConfigurationFailure.StorageUnavailable => "A pasta da configuração SSH gerenciada não está disponível.",
        _ => "Não foi possível gravar a configuração SSH gerenciada.",
    });

    private static string GetSshDirectory() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarvaLor", "ssh");
}
