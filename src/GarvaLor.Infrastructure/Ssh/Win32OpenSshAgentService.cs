/*
 * Loads and removes SSH identities in the Windows OpenSSH agent by running ssh-add.exe, and
 * remembers which identity ids this instance loaded and which public key each id maps to. Every
 * agent call first resolves a fully qualified ssh-add path from the diagnostics service. It then
 * either lists the agent's public keys through the lister, or runs ssh-add on key material written
 * to a temporary file that is disposed afterwards. Managed add and remove hold a single-slot gate
 * for their whole list-then-act sequence, so two of them never interleave. The id-to-key map is
 * touched only under a separate lock, so the id listing can read it without waiting for the gate.
 * Most helper failures are rethrown as SshAgentOperationException with a failure code, while
 * cancellation passes through unchanged.
 */
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using GarvaLor.Core.Abstractions;
using GarvaLor.Core.Exceptions;
using GarvaLor.Core.Models;

namespace GarvaLor.Infrastructure.Ssh;

public sealed class Win32OpenSshAgentService : ISshAgentService
{
    /// <summary>
    /// Compared case-insensitively against the file name of the resolved path; any other executable
    /// name is refused.
    /// </summary>
    private const string SshAddFileName = "ssh-add.exe";
    /// <summary>
    /// Applies to each ssh-add run and each listing separately, not to a whole add or remove, which
    /// can start several processes.
    /// </summary>
    private static readonly TimeSpan DefaultProcessTimeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Used when a listing fails during a managed add; it is also the listing helper's default
    /// message.
    /// </summary>
    private const string OwnershipListingFailureMessage =
        "Não foi possível consultar as identidades do ssh-agent; a posse da chave não pôde ser verificada.";
    /// <summary>
    /// Used when a listing fails during removal; the exception then skips the map update, so the
    /// record really does stay.
    /// </summary>
    private const string RemovalListingFailureMessage =
        "Não foi possível consultar as identidades do ssh-agent; a identidade não foi removida e continua registrada.";

    private readonly ISshEnvironmentDiagnosticsService _diagnostics;
    private readonly ITempKeyFileStore _tempKeyFiles;
    private readonly ISshAddProcessRunner _processRunner;
    private readonly ISshAgentPublicKeyLister _publicKeyLister;
    private readonly TimeSpan _processTimeout;

    /// <summary>
    /// Maps each identity id to the public-key text it was registered with. Several ids may share
    /// one key when an already-loaded key held by one id is claimed by another.
    /// </summary>
    private readonly Dictionary<string, string> _managed = new(StringComparer.Ordinal);
    /// <summary>
    /// Guards every read and write of the map; it is held only briefly and never across an await.
    /// </summary>
    private readonly object _managedLock = new();
    /// <summary>
    /// Admits one add or remove at a time across all their awaits, so the agent listing and the
    /// load or removal that follows it are decided with no other managed operation in between.
    /// </summary>
    private readonly SemaphoreSlim _operationGate = new(1, 1);

    /// <summary>
    /// Production wiring: the diagnostics service that looks only in the system OpenSSH folder,
    /// plus a 15-second per-process timeout.
    /// </summary>
    public Win32OpenSshAgentService()
        : this(
            new WindowsOpenSshEnvironmentDiagnosticsService(),
            new SecureTempKeyFileStore(),
            new SshAddProcessRunner(),
            new SshAddPublicKeyLister(),
            DefaultProcessTimeout)
    {
    }

    public Win32OpenSshAgentService(
        ISshEnvironmentDiagnosticsService diagnostics,
        ITempKeyFileStore tempKeyFiles,
        ISshAddProcessRunner processRunner,
        ISshAgentPublicKeyLister publicKeyLister,
        TimeSpan processTimeout)
    {
        ArgumentNullException.ThrowIfNull(diagnostics);
        ArgumentNullException.ThrowIfNull(tempKeyFiles);
        ArgumentNullException.ThrowIfNull(processRunner);
        ArgumentNullException.ThrowIfNull(publicKeyLister);
        // A zero or negative timeout is rejected here, so every process run and listing gets a
        // positive limit.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(processTimeout, TimeSpan.Zero);

        _diagnostics = diagnostics;
        _tempKeyFiles = tempKeyFiles;
        _processRunner = processRunner;
        _publicKeyLister = publicKeyLister;
        _processTimeout = processTimeout;
    }

    public Task<bool> IsAgentRunningAsync(CancellationToken cancellationToken = default)
    {
        throw new NotImplementedException("ssh-agent detection is not implemented.");
    }

    /// <summary>
    /// Loads a key without recording ownership, so it never appears among the managed ids and
    /// RemoveManagedIdentityAsync refuses it. It neither takes the gate nor checks whether the
    /// agent already holds the key.
    /// </summary>
    public async Task AddIdentityAsync(
        SshPrivateKeyMaterial privateKey,
        TimeSpan? lifetime = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(privateKey);

        if (lifetime is not null)
        {
            throw new NotSupportedException(
                "O tempo de vida da identidade no ssh-agent ainda não é suportado.");
        }

        await LoadIntoAgentAsync(privateKey, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns Owned after loading the key, or after claiming an already-loaded key that another
    /// managed id holds. Returns PreexistingNotOwned when the agent has the key but no managed id
    /// does. Example: with map {a→K} and K listed, adding b with K records b→K and returns Owned;
    /// with an empty map, nothing is recorded. Re-adding a with K after K has left the agent loads
    /// it again.
    /// </summary>
    public async Task<SshManagedIdentityOwnership> AddManagedIdentityAsync(
        SshPrivateKeyRetrievalResult key,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(key);
        cancellationToken.ThrowIfCancellationRequested();

        // Released only in the finally below, so every exit, including the early returns and
        // thrown exceptions, frees the slot.
        await _operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Fail closed before touching ssh-agent: one registration id
            // cannot stand for a different public key. Ownership transfer
            // must go through an explicit removal first.
            lock (_managedLock)
            {
                if (_managed.TryGetValue(key.IdentityId, out var storedPublicKey) &&
                    !string.Equals(storedPublicKey, key.PublicKey, StringComparison.Ordinal))
                {
                    throw new SshAgentOperationException(
                        SshAgentOperationFailure.IdentityConflict,
                        "A identidade já está registrada com outra chave pública; remova-a antes de carregar a nova.");
                }
            }

            // A missing or untrusted ssh-add path throws here, before the map or the agent
            // changes.
            var sshAddPath = await ResolveSshAddPathAsync(cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();

            // A failed listing throws rather than returning an empty set, so a listing error never
            // leads to a second load of a key that may already be present.
            var listed = await ListLoadedPublicKeysAsync(
                    sshAddPath, cancellationToken, OwnershipListingFailureMessage)
                .ConfigureAwait(false);

            // Exact public-key match: this service treats a key that is already
            // in the agent as externally owned and never loads it a second time.
            if (listed.Contains(key.PublicKey))
            {
                // The key already exists, so its current source cannot be
                // replaced while holding the gate. Publish only if the atomic
                // decision path still follows a live source; otherwise do not
                // record ownership and ask the caller to recover from the
                // now-stale select result.
                lock (_managedLock)
                {
                    if (!_managed.Values.Contains(key.PublicKey, StringComparer.Ordinal))
                    {
                        return SshManagedIdentityOwnership.PreexistingNotOwned;
                    }

                    _managed[key.IdentityId] = key.PublicKey;
                    return SshManagedIdentityOwnership.Owned;
                }
            }

            // If ssh-add rejects the key or fails, the exception skips the record below, so the
            // map only names keys whose load finished with exit code 0.
            await LoadIntoAgentAsync(key.PrivateKey, sshAddPath, cancellationToken)
                .ConfigureAwait(false);

            lock (_managedLock)
            {
                _managed[key.IdentityId] = key.PublicKey;
            }

            return SshManagedIdentityOwnership.Owned;
        }
        finally
        {
            _operationGate.Release();
        }
    }

    /// <summary>
    /// Forgets the id, and removes its key from the agent only when no other managed id maps to the
    /// same key and the key is still listed. Example: with {a→K, b→K}, removing a leaves K loaded
    /// and drops a; removing b afterwards lists the agent and deletes K.
    /// </summary>
    public async Task RemoveManagedIdentityAsync(
        string identityId,
        CancellationToken cancellationToken = default)
    {
        // Null, empty or whitespace ids are rejected before the gate is taken.
        ArgumentException.ThrowIfNullOrWhiteSpace(identityId);
        cancellationToken.ThrowIfCancellationRequested();

        await _operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            string publicKey;
            bool sharedWithAnotherIdentity;
            lock (_managedLock)
            {
                // Unknown or foreign id → typed failure, and ssh-agent is never
                // touched. This is the contract that keeps other identities and
                // externally-loaded keys untouched.
                if (!_managed.TryGetValue(identityId, out var stored))
                {
                    throw new SshAgentOperationException(
                        SshAgentOperationFailure.IdentityNotManaged,
                        "A identidade não foi carregada por este serviço e não será removida do ssh-agent.");
                }

                // Copied out so the agent work after the lock uses the key as it was at this
                // point.
                publicKey = stored;
                // Both the id and the key are compared ordinally, matching how the map was filled.
                sharedWithAnotherIdentity = _managed.Any(entry =>
                    !string.Equals(entry.Key, identityId, StringComparison.Ordinal) &&
                    string.Equals(entry.Value, publicKey, StringComparison.Ordinal));
            }

            if (!sharedWithAnotherIdentity)
            {
                // Any failure here throws past the forget step below, leaving the id registered so
                // the removal can be retried.
                await RemoveFromAgentIfPresentAsync(publicKey, cancellationToken)
                    .ConfigureAwait(false);
            }

            // Whether removed here or already absent, ownership/id is forgotten
            // so the stale record cannot grow unbounded across vault switches.
            lock (_managedLock)
            {
                _managed.Remove(identityId);
            }
        }
        finally
        {
            _operationGate.Release();
        }
    }

    /// <summary>
    /// Returns a sorted copy of the ids taken under the lock. It does not wait for the gate, so it
    /// can run while an add or remove sits between its listing and its map update.
    /// </summary>
    public Task<IReadOnlyList<string>> ListManagedIdentityIdsAsync(
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        string[] ids;
        lock (_managedLock)
        {
            ids = _managed.Keys.ToArray();
        }

        // Sorting after the lock keeps the lock short, and ordinal order gives the same sequence
        // under any culture.
        Array.Sort(ids, StringComparer.Ordinal);
        return Task.FromResult<IReadOnlyList<string>>(ids);
    }

    /// <summary>
    /// Resolves ssh-add and then loads the key; the unmanaged add uses this, while the managed add
    /// reuses the path it already resolved.
    /// </summary>
    private async Task LoadIntoAgentAsync(SshPrivateKeyMaterial privateKey, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var sshAddPath = await ResolveSshAddPathAsync(cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();

        await LoadIntoAgentAsync(privateKey, sshAddPath, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The temporary file holds the raw private-key bytes only for the ssh-add run. It is disposed
    /// in the finally whether the run succeeds, fails or is cancelled.
    /// </summary>
    private async Task LoadIntoAgentAsync(
        SshPrivateKeyMaterial privateKey,
        string sshAddPath,
        CancellationToken cancellationToken)
    {
        // Stays null when the file cannot be created, which CleanupQuietly accepts.
        ITempKeyFile? tempFile = null;

        try
        {
            tempFile = CreateTempFile(privateKey.AsSpan());

            var result = await RunSshAddAsync(
                    sshAddPath, tempFile.Path, SshAddOperation.AddIdentity, cancellationToken)
                .ConfigureAwait(false);

            ThrowIfNotSucceeded(
                result,
                SshAgentOperationFailure.IdentityRejected,
                "O ssh-add não conseguiu carregar a identidade no ssh-agent.");
        }
        finally
        {
            CleanupQuietly(tempFile);
        }
    }

    /// <summary>
    /// Idempotent cleanup primitive: only removes the public key that THIS
    /// service loaded, and only if it is still present in the agent. A
    /// duplicate cleanup with nothing present is a harmless no-op; an
    /// externally-owned or unrelated key is never loaded here, so it can never
    /// reach the removal path.
    /// </summary>
    private async Task RemoveFromAgentIfPresentAsync(string publicKey, CancellationToken cancellationToken)
    {
        var sshAddPath = await ResolveSshAddPathAsync(cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();

        var listed = await ListLoadedPublicKeysAsync(
                sshAddPath, cancellationToken, RemovalListingFailureMessage)
            .ConfigureAwait(false);
        if (!listed.Contains(publicKey))
        {
            return;
        }

        // Checked again after the listing, so a cancellation that arrived during it stops before
        // the removal process starts.
        cancellationToken.ThrowIfCancellationRequested();
        await RemoveFromAgentAsync(publicKey, sshAddPath, cancellationToken).ConfigureAwait(false);
    }

    private async Task RemoveFromAgentAsync(
        string publicKey,
        string sshAddPath,
        CancellationToken cancellationToken)
    {
        ITempKeyFile? tempFile = null;

        try
        {
            // ssh-add is handed the stored public-key text as a single UTF-8 line ending in a
            // newline.
            tempFile = CreateTempFile(Encoding.UTF8.GetBytes(publicKey + "\n"));

            var result = await RunSshAddAsync(
                    sshAddPath, tempFile.Path, SshAddOperation.RemoveIdentity, cancellationToken)
                .ConfigureAwait(false);

            ThrowIfNotSucceeded(
                result,
                SshAgentOperationFailure.IdentityRemovalFailed,
                "O ssh-add não conseguiu remover a identidade do ssh-agent.");
        }
        finally
        {
            CleanupQuietly(tempFile);
        }
    }

    /// <summary>
    /// Read-only ownership snapshot. No listing = unknown state, never "not ours".
    /// </summary>
    private async Task<IReadOnlySet<string>> ListLoadedPublicKeysAsync(
        string sshAddPath,
        CancellationToken cancellationToken,
        string listingFailedMessage = OwnershipListingFailureMessage)
    {
        SshAgentPublicKeyListResult result;

        try
        {
            // Any non-cancellation exception from the lister becomes AgentListingFailed with the
            // caller's message; the original exception is not attached.
            result = await _publicKeyLister.ListAsync(sshAddPath, _processTimeout, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            throw new SshAgentOperationException(
                SshAgentOperationFailure.AgentListingFailed,
                listingFailedMessage);
        }

        // Listed relies on PublicKeys being non-null. StartFailed and TimedOut reuse the same
        // failure codes and messages as ThrowIfNotSucceeded.
        return result.Outcome switch
        {
            SshAgentPublicKeyListOutcome.Listed => result.PublicKeys!,
            SshAgentPublicKeyListOutcome.StartFailed => throw new SshAgentOperationException(
                SshAgentOperationFailure.ProcessStartFailed,
                "Não foi possível iniciar o ssh-add."),
            SshAgentPublicKeyListOutcome.TimedOut => throw new SshAgentOperationException(
                SshAgentOperationFailure.TimedOut,
                "O ssh-add excedeu o tempo limite e foi encerrado."),
            // Unknown outcomes are a failed listing, never an empty set. An
            // empty set would look like "not owned/not ours" and could let a
            // load or compensation overwrite an external owner.
            _ => throw new SshAgentOperationException(
                SshAgentOperationFailure.AgentListingFailed,
                listingFailedMessage),
        };
    }

    /// <summary>
    /// Store failures are wrapped as TemporaryFileFailed; cancellation and ObjectDisposedException
    /// pass through unchanged.
    /// </summary>
    private ITempKeyFile CreateTempFile(ReadOnlySpan<byte> content)
    {
        try
        {
            return _tempKeyFiles.Create(content);
        }
        catch (Exception ex) when (ex is not OperationCanceledException
                                       and not ObjectDisposedException)
        {
            throw new SshAgentOperationException(
                SshAgentOperationFailure.TemporaryFileFailed,
                "Não foi possível preparar o arquivo temporário protegido da chave.");
        }
    }

    /// <summary>
    /// Only unexpected runner exceptions become ProcessFailed; an ordinary non-zero exit comes back
    /// in the result and is judged by ThrowIfNotSucceeded.
    /// </summary>
    private async Task<SshAddRunResult> RunSshAddAsync(
        string sshAddPath,
        string identityFilePath,
        SshAddOperation operation,
        CancellationToken cancellationToken)
    {
        var invocation = new SshAddInvocation(sshAddPath, identityFilePath, operation);

        try
        {
            return await _processRunner.RunAsync(invocation, _processTimeout, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            throw new SshAgentOperationException(
                SshAgentOperationFailure.ProcessFailed,
                "Falha inesperada ao executar o ssh-add.");
        }
    }

    private async Task<string> ResolveSshAddPathAsync(CancellationToken cancellationToken)
    {
        SshEnvironmentDiagnostics diagnostics;

        try
        {
            // A diagnostics exception is treated like a missing path, so both end in
            // SshAddUnavailable below rather than surfacing a raw infrastructure error.
            diagnostics = await _diagnostics.DiagnoseAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // default! leaves diagnostics null, and the ?. below then yields a null path.
            diagnostics = default!;
        }

        var sshAddPath = diagnostics?.SshAddPath;

        // Never fall back to a bare "ssh-add.exe" resolved via PATH: the
        // executable must come from the trusted OpenSSH location.
        if (sshAddPath is null
            || !Path.IsPathFullyQualified(sshAddPath)
            || !string.Equals(Path.GetFileName(sshAddPath), SshAddFileName, StringComparison.OrdinalIgnoreCase))
        {
            // Reached for a null path, a relative one such as ssh-add.exe, or a full path to
            // another file name. C:\Windows\System32\OpenSSH\SSH-ADD.EXE passes because the name
            // match ignores case.
            throw new SshAgentOperationException(
                SshAgentOperationFailure.SshAddUnavailable,
                "O ssh-add.exe do Windows OpenSSH não está disponível.");
        }

        return sshAddPath;
    }

    /// <summary>
    /// Only a completed run with exit code 0 succeeds. A completed non-zero exit throws the
    /// caller's code, such as IdentityRejected for a load or IdentityRemovalFailed for a removal;
    /// every other outcome maps to a fixed code.
    /// </summary>
    private static void ThrowIfNotSucceeded(
        SshAddRunResult result,
        SshAgentOperationFailure rejectedFailure,
        string rejectedMessage)
    {
        switch (result.Outcome)
        {
            case SshAddRunOutcome.Completed when result.ExitCode == 0:
                return;

            case SshAddRunOutcome.Completed:
                throw new SshAgentOperationException(rejectedFailure, rejectedMessage);

            case SshAddRunOutcome.StartFailed:
                throw new SshAgentOperationException(
                    SshAgentOperationFailure.ProcessStartFailed,
                    "Não foi possível iniciar o ssh-add.");

            case SshAddRunOutcome.TimedOut:
                throw new SshAgentOperationException(
                    SshAgentOperationFailure.TimedOut,
                    "O ssh-add excedeu o tempo limite e foi encerrado.");

            default:
                throw new SshAgentOperationException(
                    SshAgentOperationFailure.ProcessFailed,
                    "Falha inesperada ao executar o ssh-add.");
        }
    }

    /// <summary>
    /// Catches every exception type, cancellation included, and tolerates the null file left by a
    /// failed create.
    /// </summary>
    private static void CleanupQuietly(ITempKeyFile? tempFile)
    {
        try
        {
            tempFile?.Dispose();
        }
        catch (Exception)
        {
            // Cleanup failures must never mask the primary operation result.
        }
    }
}
