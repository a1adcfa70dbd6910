/*
 * Shares prepared SSH connections per host alias through leases, and tears down each alias's host
 * entry and agent identity when its last lease is released. AcquireAsync reuses an entry that
 * already has active leases; otherwise it asks the orchestrator to prepare the connection and
 * counts the entry against a shared identity state. ReleaseLeaseAsync and ReleaseAllAsync run the
 * same cleanup: it drops the identity reference, removes an owned identity from the agent once no
 * entry references it, and removes the host entry. Locks are taken in the order entry gate,
 * credential gate, identity gate, and _sync guards only the dictionaries and shutdown counters.
 * Failed cleanup steps stay flagged, so a later release by the same lease, or ReleaseAllAsync,
 * retries them.
 */
using GarvaLor.Core.Abstractions;
using GarvaLor.Core.Exceptions;
using GarvaLor.Core.Models;

namespace GarvaLor.Core.Services;

public sealed class SshConnectionSessionManager : ISshConnectionSessionManager
{
    private readonly ISshConnectionOrchestrator _orchestrator;
    private readonly ISshAgentService _agentService;
    private readonly ISshClientConfigurationService _configurationService;
    /// <summary>
    /// One entry per host alias, created on first acquire and never removed, so a later acquire of
    /// the same alias reuses its gate and any leftover cleanup flags.
    /// </summary>
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    /// <summary>
    /// Serializes prepare and cleanup per credential id across every alias using it; gates are
    /// created lazily and kept.
    /// </summary>
    private readonly Dictionary<string, SemaphoreSlim> _credentialGates = new(StringComparer.Ordinal);
    /// <summary>
    /// Reference-counting state per identity id, shared by every entry whose prepared connection
    /// resolved to that identity.
    /// </summary>
    private readonly Dictionary<string, IdentityState> _identities = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _releaseAllGate = new(1, 1);
    private readonly object _sync = new();
    /// <summary>
    /// Task of a running ReleaseAllAsync; while it is non-null, new acquires wait on it instead of
    /// entering.
    /// </summary>
    private Task? _closing;
    /// <summary>
    /// Acquires that have passed EnterAcquireAsync but not yet reached ExitAcquire; ReleaseAllAsync
    /// waits for this to reach zero.
    /// </summary>
    private int _inFlightAcquires;
    private TaskCompletionSource? _drained;

    public SshConnectionSessionManager(
        ISshConnectionOrchestrator orchestrator,
        ISshAgentService agentService,
        ISshClientConfigurationService configurationService)
    {
        ArgumentNullException.ThrowIfNull(orchestrator);
        ArgumentNullException.ThrowIfNull(agentService);
        ArgumentNullException.ThrowIfNull(configurationService);
        _orchestrator = orchestrator;
        _agentService = agentService;
        _configurationService = configurationService;
    }

    /// <summary>
    /// Returns a lease on the connection for target.HostAlias. The in-flight count taken by
    /// EnterAcquireAsync is given back in the outer finally even when a wait or the prepare fails,
    /// so ReleaseAllAsync is not left waiting for it.
    /// </summary>
    public async Task<SshConnectionLease> AcquireAsync(
        SshConnectionTarget target,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(target);
        cancellationToken.ThrowIfCancellationRequested();
        var entry = await EnterAcquireAsync(target, cancellationToken).ConfigureAwait(false);
        try
        {
            await entry.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Another lease already holds the prepared connection, so the new lease shares it
                // without calling the orchestrator again.
                if (entry.Active.Count > 0) return CreateLease(entry);

                var credentialGate = GetCredentialGate(target.CredentialId);
                await credentialGate.WaitAsync(cancellationToken).ConfigureAwait(false);
                try
                {
                    // Runs under the credential gate, so it cannot overlap cleanup of another
                    // alias that uses the same credential.
                    var result = await _orchestrator.PrepareConnectionAsync(target, cancellationToken)
                        .ConfigureAwait(false);
                    var identity = GetIdentityState(result.IdentityId);
                    // Not cancellable: once the connection is prepared, the bookkeeping below must
                    // finish, or the prepared identity would go uncounted.
                    await identity.Gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
                    try
                    {
                        // A previous release left this entry's reference counted but not yet
                        // dropped. It is dropped here so the increment below does not count the
                        // entry twice; for example, a count of 1 with a pending reference goes to
                        // 0 and back to 1.
                        if (entry.IdentityReferencePending && ReferenceEquals(entry.Identity, identity))
                            identity.ActiveConnections--;
                        // The identity is in use again, so any pending agent removal for it is
                        // cancelled.
                        if (identity.ActiveConnections == 0) ClearPendingCleanup(identity);
                        // Once any prepare reports Owned, the identity stays flagged as managed
                        // until cleanup removes it from the agent; a later non-owned prepare does
                        // not clear the flag.
                        if (result.Ownership == SshManagedIdentityOwnership.Owned)
                            identity.ManagedByVaultBridge = true;
                        identity.ActiveConnections++;
                        entry.Identity = identity;
                        entry.IdentityId = result.IdentityId;
                        entry.HostAlias = result.HostAlias;
                        entry.Ownership = result.Ownership;
                        // The new prepare supersedes any leftover cleanup for this entry.
                        entry.IdentityReferencePending = false;
                        entry.ConfigRemovalPending = false;
                        entry.CleanupTrigger = null;
                        return CreateLease(entry);
                    }
                    finally
                    {
                        identity.Gate.Release();
                    }
                }
                finally
                {
                    credentialGate.Release();
                }
            }
            finally
            {
                entry.Gate.Release();
            }
        }
        finally
        {
            ExitAcquire();
        }
    }

    /// <summary>
    /// Forces cleanup of every entry and drops its active leases from the entry. New acquires are
    /// blocked through _closing, acquires already in flight are awaited, and then entries are
    /// processed one at a time. Failures are collected into a single SshConnectionCleanupException
    /// carrying the number of failed entries, thrown after every entry has been tried.
    /// </summary>
    public async Task ReleaseAllAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        await _releaseAllGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // RunContinuationsAsynchronously keeps waiting acquirers from resuming inline inside
            // TrySetResult below.
            var closing = new TaskCompletionSource(
                TaskCreationOptions.RunContinuationsAsynchronously);
            Task drained;
            lock (_sync)
            {
                _closing = closing.Task;
                // The count is read under the same lock that sets _closing, so no acquire can
                // enter after this check without seeing _closing.
                if (_inFlightAcquires == 0)
                {
                    drained = Task.CompletedTask;
                }
                else
                {
                    _drained = new TaskCompletionSource(
                        TaskCreationOptions.RunContinuationsAsynchronously);
                    drained = _drained.Task;
                }
            }

            try
            {
                // Cancellation here or at a later wait ends the pass early; the finally below
                // still reopens acquires.
                await drained.WaitAsync(cancellationToken).ConfigureAwait(false);
                Entry[] entries;
                lock (_sync) entries = _entries.Values.ToArray();
                int failedConnections = 0;
                var failures = new List<SshConnectionCleanupFailure>();
                foreach (var entry in entries)
                {
                    await entry.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
                    try
                    {
                        if (entry.Active.Count > 0)
                        {
                            // BeginCleanup(null) names no lease as trigger, so a later release of
                            // a dropped lease matches nothing; only another ReleaseAllAsync
                            // retries a failure left here.
                            entry.Active.Clear();
                            entry.BeginCleanup(null);
                        }
                        else if (!EntryHasPendingCleanup(entry, null, true))
                        {
                            continue;
                        }

                        var credentialGate = GetCredentialGate(entry.CredentialId);
                        await credentialGate.WaitAsync(cancellationToken).ConfigureAwait(false);
                        try
                        {
                            // With releaseAll true, pending steps run regardless of which lease
                            // triggered them.
                            var cleanupFailures = await RunCleanupAsync(entry, true).ConfigureAwait(false);
                            if (cleanupFailures.Count > 0)
                            {
                                failedConnections++;
                                failures.AddRange(cleanupFailures);
                            }
                        }
                        finally
                        {
                            credentialGate.Release();
                        }
                    }
                    finally
                    {
                        entry.Gate.Release();
                    }
                }

                if (failedConnections > 0)
                    throw new SshConnectionCleanupException(failedConnections, failures);
            }
            finally
            {
                // Runs on success, failure or cancellation. _closing is cleared before the task
                // completes, so woken acquirers see null when they check again.
                lock (_sync)
                {
                    _closing = null;
                    _drained = null;
                }
                closing.TrySetResult();
            }
        }
        finally
        {
            _releaseAllGate.Release();
        }
    }

    /// <summary>
    /// Registers an acquire and returns the entry for its alias, creating it with the target's
    /// credential id on first use. The credential id is fixed at creation, so a later target with
    /// the same alias but a different credential still uses the first one. While a ReleaseAllAsync
    /// is running this waits and then loops, since another shutdown may have begun by the time it
    /// wakes.
    /// </summary>
    private async Task<Entry> EnterAcquireAsync(
        SshConnectionTarget target,
        CancellationToken cancellationToken)
    {
        while (true)
        {
            Task? closing;
            lock (_sync)
            {
                closing = _closing;
                if (closing is null)
                {
                    _inFlightAcquires++;
                    if (!_entries.TryGetValue(target.HostAlias, out var existing))
                    {
                        existing = new Entry(target.CredentialId);
                        _entries[target.HostAlias] = existing;
                    }
                    return existing;
                }
            }

            // A cancellation here throws before the count is incremented; AcquireAsync calls this
            // outside its try, so ExitAcquire is not run for it.
            await closing.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    private SemaphoreSlim GetCredentialGate(string credentialId)
    {
        lock (_sync)
        {
            if (!_credentialGates.TryGetValue(credentialId, out var gate))
            {
                gate = new SemaphoreSlim(1, 1);
                _credentialGates[credentialId] = gate;
            }
            return gate;
        }
    }

    /// <summary>
    /// Same lazy create-under-_sync pattern as GetCredentialGate; the returned state's own Gate
    /// guards its counters.
    /// </summary>
    private IdentityState GetIdentityState(string identityId)
    {
        lock (_sync)
        {
            if (!_identities.TryGetValue(identityId, out var state))
            {
                state = new IdentityState(identityId);
                _identities[identityId] = state;
            }
            return state;
        }
    }

    /// <summary>
    /// Completes _drained only while a shutdown is waiting; outside one, _drained is null.
    /// </summary>
    private void ExitAcquire()
    {
        lock (_sync)
        {
            _inFlightAcquires--;
            if (_inFlightAcquires == 0) _drained?.TrySetResult();
        }
    }

    /// <summary>
    /// Callers hold entry.Gate. The lease carries the entry as its owner and ReleaseLeaseAsync as
    /// the callback that ends it.
    /// </summary>
    private SshConnectionLease CreateLease(Entry entry)
    {
        var lease = new SshConnectionLease(
            entry,
            entry.HostAlias,
            entry.IdentityId,
            entry.Ownership,
            ReleaseLeaseAsync);
        entry.Active.Add(lease);
        return lease;
    }

    /// <summary>
    /// Releasing the last active lease starts cleanup with that lease as trigger. Releasing a lease
    /// that is no longer active retries only unfinished cleanup that this same lease triggered, so
    /// releasing again after a SshConnectionCleanupException retries the failed steps. Failures are
    /// thrown as one exception counting one connection, and the pending flags are kept.
    /// </summary>
    private async Task ReleaseLeaseAsync(
        SshConnectionLease lease,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var entry = (Entry)lease.Owner;
        await entry.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            bool cleanupRequired = false;
            if (entry.Active.Remove(lease))
            {
                // Other leases still share the connection, so teardown starts only when this was
                // the last one.
                if (entry.Active.Count == 0)
                {
                    entry.BeginCleanup(lease);
                    cleanupRequired = true;
                }
            }
            else if (entry.Active.Count == 0 && EntryHasPendingCleanup(entry, lease, false))
            {
                cleanupRequired = true;
            }
            if (!cleanupRequired) return;

            var credentialGate = GetCredentialGate(entry.CredentialId);
            // Not cancellable: once the entry gate is held and cleanup is decided, a cancellation
            // would leave the flags set with nothing running them.
            await credentialGate.WaitAsync(CancellationToken.None)
                .ConfigureAwait(false);
            try
            {
                var failures = await RunCleanupAsync(entry, false).ConfigureAwait(false);
                if (failures.Count > 0)
                    throw new SshConnectionCleanupException(1, failures);
            }
            finally
            {
                credentialGate.Release();
            }
        }
        finally
        {
            entry.Gate.Release();
        }
    }

    /// <summary>
    /// Entry-level steps (config removal, identity reference) are checked first against the entry's
    /// trigger. Only when none remain is a pending agent removal checked against the identity's
    /// trigger. releaseAll matches any trigger.
    /// </summary>
    private bool EntryHasPendingCleanup(
        Entry entry,
        SshConnectionLease? trigger,
        bool releaseAll)
    {
        if (entry.ConfigRemovalPending || entry.IdentityReferencePending)
            return releaseAll || ReferenceEquals(entry.CleanupTrigger, trigger);

        var identity = entry.Identity;
        if (identity is null || !identity.AgentRemovalPending) return false;
        return releaseAll || ReferenceEquals(identity.CleanupTrigger, trigger);
    }

    /// <summary>
    /// Runs the pending steps in order: drop the entry's identity reference, remove the identity
    /// from the agent when it is unused and owned, then remove the host entry. Each step clears its
    /// flag only on success, so failed steps stay pending; the returned list is empty when every
    /// step succeeded. The caller holds entry.Gate and the credential gate.
    /// </summary>
    private async Task<List<SshConnectionCleanupFailure>> RunCleanupAsync(
        Entry entry,
        bool releaseAll)
    {
        var failures = new List<SshConnectionCleanupFailure>();
        var identity = entry.Identity;
        if (identity is not null)
        {
            await identity.Gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
            try
            {
                if (entry.IdentityReferencePending)
                {
                    // Guarded so the count never goes below zero.
                    if (identity.ActiveConnections > 0) identity.ActiveConnections--;
                    entry.IdentityReferencePending = false;
                    // Example: two aliases prepared with the same owned identity give a count of
                    // 2. Releasing the first drops it to 1 and keeps the identity; releasing the
                    // second drops it to 0 and marks removal with the second lease as trigger.
                    if (identity.ActiveConnections == 0 &&
                        identity.ManagedByVaultBridge)
                    {
                        identity.AgentRemovalPending = true;
                        identity.CleanupTrigger = entry.CleanupTrigger;
                    }
                }

                // Without releaseAll, only the cleanup whose trigger marked the removal performs
                // it.
                var releaseSelected = releaseAll ||
                    ReferenceEquals(identity.CleanupTrigger, entry.CleanupTrigger);
                if (identity.AgentRemovalPending &&
                    identity.ActiveConnections == 0 &&
                    releaseSelected)
                {
                    try
                    {
                        await _agentService.RemoveManagedIdentityAsync(
                            identity.IdentityId,
                            CancellationToken.None).ConfigureAwait(false);
                        identity.AgentRemovalPending = false;
                        identity.ManagedByVaultBridge = false;
                        identity.CleanupTrigger = null;
                    }
                    catch (SshAgentOperationException operation)
                        when (operation.Failure ==
                            SshAgentOperationFailure.IdentityNotManaged)
                    {
                        // The agent reports the identity as not managed, so nothing is left to
                        // remove; this is handled like a success.
                        identity.AgentRemovalPending = false;
                        identity.ManagedByVaultBridge = false;
                        identity.CleanupTrigger = null;
                    }
                    catch (Exception exception)
                    {
                        // Any other error leaves AgentRemovalPending set for a retry; a failure
                        // code is recorded only for SshAgentOperationException.
                        failures.Add(new SshConnectionCleanupFailure(
                            SshConnectionCleanupStage.AgentIdentity,
                            (exception as SshAgentOperationException)?.Failure));
                    }
                }
            }
            finally
            {
                identity.Gate.Release();
            }
        }

        // Runs even if agent removal failed, so the two steps succeed or fail independently.
        if (entry.ConfigRemovalPending)
        {
            try
            {
                await _configurationService.RemoveHostEntryAsync(
                    entry.HostAlias,
                    CancellationToken.None).ConfigureAwait(false);
                entry.ConfigRemovalPending = false;
            }
            catch (Exception exception)
            {
                failures.Add(new SshConnectionCleanupFailure(
                    SshConnectionCleanupStage.ConfigEntry,
                    ConfigFailure: (exception as SshClientConfigurationException)?.Failure));
            }
        }

        // The trigger is kept while any step tied to it remains, because ReleaseLeaseAsync matches
        // retries against it.
        var agentPending = identity is not null && identity.AgentRemovalPending &&
            ReferenceEquals(identity.CleanupTrigger, entry.CleanupTrigger);
        if (!entry.ConfigRemovalPending && !entry.IdentityReferencePending && !agentPending)
            entry.CleanupTrigger = null;
        return failures;
    }

    private static void ClearPendingCleanup(IdentityState identity)
    {
        identity.AgentRemovalPending = false;
        identity.CleanupTrigger = null;
    }

    /// <summary>
    /// Per-alias state guarded by Gate: the active leases and what the last prepare returned.
    /// Identity stays set after cleanup, so a later acquire can match a leftover reference against
    /// it.
    /// </summary>
    private sealed class Entry(string credentialId)
    {
        public string CredentialId { get; } = credentialId;
        public SemaphoreSlim Gate { get; } = new(1, 1);
        public HashSet<SshConnectionLease> Active { get; } = [];
        public string? IdentityId { get; set; }
        public string? HostAlias { get; set; }
        public SshManagedIdentityOwnership Ownership { get; set; }
        public IdentityState? Identity { get; set; }
        public bool IdentityReferencePending { get; set; }
        public bool ConfigRemovalPending { get; set; }
        public SshConnectionLease? CleanupTrigger { get; set; }

        /// <summary>
        /// Always marks host-entry removal pending; marks the identity reference pending only if a
        /// prepare has set Identity.
        /// </summary>
        public void BeginCleanup(SshConnectionLease? trigger)
        {
            IdentityReferencePending = Identity is not null;
            ConfigRemovalPending = true;
            CleanupTrigger = trigger;
        }
    }

    /// <summary>
    /// Shared per identity id and guarded by its Gate. ActiveConnections counts entries holding a
    /// reference, not leases. ManagedByVaultBridge means an Owned prepare occurred and agent
    /// removal is still owed.
    /// </summary>
    private sealed class IdentityState(string identityId)
    {
        public string IdentityId { get; } = identityId;
        public SemaphoreSlim Gate { get; } = new(1, 1);
        public int ActiveConnections { get; set; }
        public bool ManagedByVaultBridge { get; set; }
        public bool AgentRemovalPending { get; set; }
        public SshConnectionLease? CleanupTrigger { get; set; }
    }
}
