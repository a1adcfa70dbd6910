using System.Text;
using GarvaLor.Core.Abstractions;
using GarvaLor.Core.Exceptions;
using GarvaLor.Core.Models;
using GarvaLor.Core.Services;
using GarvaLor.Infrastructure.Configuration;

namespace GarvaLor.Tests.Core;

public sealed class ConnectionSessionTests
{
    private readonly FakeKeys _keys = new();
    private readonly FakeAgent _agent = new();
    private readonly FakeConfig _config = new();
    private readonly SshConnectionSessionManager _sessions;

    public ConnectionSessionTests() =>
        _sessions = new SshConnectionSessionManager(new SshConnectionOrchestrator(_keys, _agent, _config), _agent, _config);

    /// <summary>
    /// The descriptor's hostname is overridden by host. The resolver derives the host alias.
    /// </summary>
    private static SshConnectionTarget Target(string credentialId = "1001", string host = "10.0.0.5") =>
        SshConnectionTargetResolver.Resolve(new SshCredentialDescriptor(credentialId, "id", "deploy", "web01.lab", "SSH Key"), host).Target!;

    [Fact]
    public async Task ConnectLoadsTheKeyWritesTheAliasAndTheLastReleaseRemovesBoth()
    {
        var target = Target();

        // Two acquisitions of the same target share one session, so the key reaches the agent only
        // once.
        var first = await _sessions.AcquireAsync(target);
        var second = await _sessions.AcquireAsync(target);

        Assert.Equal(["identity-1001"], _agent.Added);
        Assert.Equal((SshManagedIdentityOwnership.Owned, target.HostAlias), (first.Ownership, first.HostAlias));
        var entry = _config.Entries[target.HostAlias];
        Assert.Equal(("10.0.0.5", "deploy", 22, TestKeys.Ed25519), (entry.HostName, entry.User, entry.Port, entry.PublicKey));
        // Every private key handed out must be disposed once loaded, so no key bytes stay readable
        // after acquisition.
        Assert.All(_keys.Issued, key => Assert.Throws<ObjectDisposedException>(() => key.PrivateKey.AsSpan().Length));

        // Releasing a lease that is not the last one keeps both the agent identity and the config
        // entry.
        await first.ReleaseAsync();
        Assert.Empty(_agent.Removed);
        Assert.True(_config.Entries.ContainsKey(target.HostAlias));

        await second.ReleaseAsync();
        Assert.Equal(["identity-1001"], _agent.Removed);
        Assert.Empty(_config.Entries);
    }

    [Fact]
    public async Task APreexistingKeyIsNeverRemovedFromTheAgent()
    {
        // An identity that was already in the agent is not owned. Release then removes only the
        // config entry.
        _agent.Ownership = SshManagedIdentityOwnership.PreexistingNotOwned;

        var lease = await _sessions.AcquireAsync(Target());
        await lease.ReleaseAsync();

        Assert.Equal(SshManagedIdentityOwnership.PreexistingNotOwned, lease.Ownership);
        Assert.Empty(_agent.Removed);
        Assert.Empty(_config.Entries);
    }

    [Fact]
    public async Task AFailedConfigWriteRemovesOnlyAnIdentityItLoadedAndKeepsTheError()
    {
        _config.FailUpsert = true;

        // When the config write fails, the identity loaded for this attempt is removed and the
        // original write error surfaces.
        var owned = await Assert.ThrowsAsync<SshClientConfigurationException>(() => _sessions.AcquireAsync(Target()));
        Assert.Equal(SshClientConfigurationFailure.WriteFailed, owned.Failure);
        Assert.Equal(["identity-1001"], _agent.Removed);

        // With a non-owned identity no removal is attempted. FailRemovals therefore stays 1, and
        // no agent error replaces the config error.
        _agent.Ownership = SshManagedIdentityOwnership.PreexistingNotOwned;
        _agent.FailRemovals = 1;
        await Assert.ThrowsAsync<SshClientConfigurationException>(() => _sessions.AcquireAsync(Target("1002")));
        Assert.Equal(["identity-1001"], _agent.Removed);
        Assert.Equal(1, _agent.FailRemovals);
    }

    [Fact]
    public async Task ReleaseAllCleansEverySessionAndAFailedRemovalCanBeRetried()
    {
        var web = await _sessions.AcquireAsync(Target());
        await _sessions.AcquireAsync(Target("1002", "10.0.0.6"));
        // Only the next removal fails; later ones succeed.
        _agent.FailRemovals = 1;

        // The failed agent removal is reported as a single AgentIdentity failure. The single
        // remaining entry shows that this session's alias was still removed.
        var failure = await Assert.ThrowsAsync<SshConnectionCleanupException>(() => web.ReleaseAsync());
        Assert.Equal(SshConnectionCleanupStage.AgentIdentity, Assert.Single(failure.Failures).Stage);
        Assert.Single(_config.Entries);

        // Releasing the same lease again retries only the agent removal that failed.
        await web.ReleaseAsync();
        Assert.Equal(["identity-1001"], _agent.Removed);

        // ReleaseAll cleans the remaining session without repeating the removal already done for
        // 1001.
        await _sessions.ReleaseAllAsync();
        Assert.Equal(["identity-1001", "identity-1002"], _agent.Removed);
        Assert.Empty(_config.Entries);
    }

    private sealed class FakeKeys : ISshPrivateKeyRetrievalService
    {
        public List<SshPrivateKeyRetrievalResult> Issued { get; } = [];

        public Task<SshPrivateKeyRetrievalResult> RetrieveKeyPairAsync(string credentialId, CancellationToken cancellationToken = default)
        {
            // Each call returns new key material with identity "identity-{credentialId}", so the
            // disposal check can cover every key handed out.
            var key = new SshPrivateKeyRetrievalResult(new SshPrivateKeyMaterial("identity-" + credentialId, [1, 2, 3]), TestKeys.Ed25519);
            Issued.Add(key);
            return Task.FromResult(key);
        }

        public Task<SshPrivateKeyMaterial> RetrievePrivateKeyAsync(string credentialId, CancellationToken cancellationToken = default) =>
            throw new NotSupportedException();
    }

    private sealed class FakeAgent : ISshAgentService
    {
        public SshManagedIdentityOwnership Ownership { get; set; } = SshManagedIdentityOwnership.Owned;

        public int FailRemovals { get; set; }

        public List<string> Added { get; } = [];

        public List<string> Removed { get; } = [];

        public Task<SshManagedIdentityOwnership> AddManagedIdentityAsync(SshPrivateKeyRetrievalResult key, CancellationToken cancellationToken = default)
        {
            Added.Add(key.IdentityId);
            return Task.FromResult(Ownership);
        }

        public Task RemoveManagedIdentityAsync(string identityId, CancellationToken cancellationToken = default)
        {
            // Each thrown removal uses up one count, and the removal is not recorded.
            if (FailRemovals > 0)
            {
                FailRemovals--;
                throw new SshAgentOperationException(SshAgentOperationFailure.TimedOut, "ssh-add excedeu o tempo.");
            }

            Removed.Add(identityId);
            return Task.CompletedTask;
        }

        public Task<bool> IsAgentRunningAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();

        public Task AddIdentityAsync(SshPrivateKeyMaterial privateKey, TimeSpan? lifetime = null, CancellationToken cancellationToken = default) =>
            throw new NotSupportedException();

        public Task<IReadOnlyList<string>> ListManagedIdentityIdsAsync(CancellationToken cancellationToken = default) =>
            throw new NotSupportedException();
    }

    private sealed class FakeConfig : ISshClientConfigurationService
    {
        public bool FailUpsert { get; set; }

        public Dictionary<string, SshHostConfiguration> Entries { get; } = [];

        public Task<bool> HostEntryExistsAsync(string hostAlias, CancellationToken cancellationToken = default) =>
            Task.FromResult(Entries.ContainsKey(hostAlias));

        public Task UpsertHostEntryAsync(SshHostConfiguration configuration, CancellationToken cancellationToken = default)
        {
            if (FailUpsert)
            {
                throw new SshClientConfigurationException(SshClientConfigurationFailure.WriteFailed, "falha de escrita");
            }

            Entries[configuration.HostAlias] = configuration;
            return Task.CompletedTask;
        }

        public Task RemoveHostEntryAsync(string hostAlias, CancellationToken cancellationToken = default)
        {
            Entries.Remove(hostAlias);
            return Task.CompletedTask;
        }
    }
}

public sealed class AgentReadinessTests
{
    private readonly FakeDiagnostics _diagnostics = new();
    private readonly FakeLifecycle _lifecycle = new();
    private readonly FakeLauncher _launcher = new();
    private readonly SshAgentReadinessService _readiness;

    public AgentReadinessTests() => _readiness = new SshAgentReadinessService(_diagnostics, _lifecycle, _launcher);

    private static SshEnvironmentDiagnostics Diagnostics(
        SshAgentServiceState state,
        SshAgentStartupType startup,
        bool? installed = true,
        string? sshAdd = @"C:\Windows\System32\OpenSSH\ssh-add.exe") =>
        new(@"C:\Windows\System32\OpenSSH\ssh.exe", sshAdd, installed, state, startup);

    [Fact]
    public async Task CheckMapsTheServiceDiagnostics()
    {
        // Without ssh-add, or when installed is false, the status is NotInstalled even while
        // running. A running service is Ready even with Disabled startup. An unknown installed
        // flag, or an unknown startup type on a stopped service, is Failed.
        foreach (var (diagnostics, expected) in new[]
                 {
                     (Diagnostics(SshAgentServiceState.Unknown, SshAgentStartupType.Unknown, installed: false), SshAgentReadinessStatus.NotInstalled),
                     (Diagnostics(SshAgentServiceState.Running, SshAgentStartupType.Manual, sshAdd: null), SshAgentReadinessStatus.NotInstalled),
                     (Diagnostics(SshAgentServiceState.Running, SshAgentStartupType.Disabled), SshAgentReadinessStatus.Ready),
                     (Diagnostics(SshAgentServiceState.Stopped, SshAgentStartupType.Disabled), SshAgentReadinessStatus.Disabled),
                     (Diagnostics(SshAgentServiceState.Stopped, SshAgentStartupType.Automatic), SshAgentReadinessStatus.Stopped),
                     (Diagnostics(SshAgentServiceState.Stopped, SshAgentStartupType.Unknown), SshAgentReadinessStatus.Failed),
                     (Diagnostics(SshAgentServiceState.Running, SshAgentStartupType.Manual, installed: null), SshAgentReadinessStatus.Failed),
                 })
        {
            _diagnostics.Current = diagnostics;
            Assert.Equal(expected, await _readiness.CheckAsync());
        }
    }

    [Fact]
    public async Task EnsureReadyMapsTheLifecycleResult()
    {
        _diagnostics.Current = Diagnostics(SshAgentServiceState.Stopped, SshAgentStartupType.Manual);
        foreach (var (result, expected) in new[]
                 {
                     (SshAgentLifecycleResult.Started, SshAgentReadinessStatus.Ready),
                     (SshAgentLifecycleResult.AlreadyRunning, SshAgentReadinessStatus.Ready),
                     (SshAgentLifecycleResult.NotInstalled, SshAgentReadinessStatus.NotInstalled),
                     (SshAgentLifecycleResult.RequiresElevation, SshAgentReadinessStatus.ElevationRequired),
                     (SshAgentLifecycleResult.Failed, SshAgentReadinessStatus.Failed),
                 })
        {
            _lifecycle.Result = result;
            Assert.Equal(expected, await _readiness.EnsureReadyAsync());
        }

        // Disabled startup is reported as Disabled whatever the lifecycle result, here
        // RequiresElevation.
        _diagnostics.Current = Diagnostics(SshAgentServiceState.Stopped, SshAgentStartupType.Disabled);
        _lifecycle.Result = SshAgentLifecycleResult.RequiresElevation;
        Assert.Equal(SshAgentReadinessStatus.Disabled, await _readiness.EnsureReadyAsync());
    }

    [Fact]
    public async Task ElevationRunsOnlyWhenNeededAndConfirmed()
    {
        // A service that is already running is Ready without launching elevation. The Runs check
        // below also covers this call.
        _diagnostics.Current = Diagnostics(SshAgentServiceState.Running, SshAgentStartupType.Manual);
        Assert.Equal(SshAgentReadinessStatus.Ready, await _readiness.PrepareWithElevationAsync(confirmStartupChange: true));

        _diagnostics.Current = Diagnostics(SshAgentServiceState.Stopped, SshAgentStartupType.Disabled);
        // Without confirmation the launcher never runs.
        Assert.Equal(SshAgentReadinessStatus.Disabled, await _readiness.PrepareWithElevationAsync(confirmStartupChange: false));
        Assert.Equal(0, _launcher.Runs);

        // Cancelled and Failed outcomes each count as a run, which accounts for the 3 runs
        // asserted below together with Completed.
        _launcher.Outcome = SshAgentElevationOutcome.Cancelled;
        Assert.Equal(SshAgentReadinessStatus.ElevationCancelled, await _readiness.PrepareWithElevationAsync(confirmStartupChange: true));
        _launcher.Outcome = SshAgentElevationOutcome.Failed;
        Assert.Equal(SshAgentReadinessStatus.Failed, await _readiness.PrepareWithElevationAsync(confirmStartupChange: true));

        _launcher.Outcome = SshAgentElevationOutcome.Completed;
        // After a completed run the status comes from fresh diagnostics, which OnRun switches to
        // Running.
        _launcher.OnRun = () => _diagnostics.Current = Diagnostics(SshAgentServiceState.Running, SshAgentStartupType.Manual);
        Assert.Equal(SshAgentReadinessStatus.Ready, await _readiness.PrepareWithElevationAsync(confirmStartupChange: true));
        Assert.Equal(3, _launcher.Runs);
    }

    private sealed class FakeDiagnostics : ISshEnvironmentDiagnosticsService
    {
        /// <summary>
        /// Each test must set Current before the service diagnoses; until then it is null.
        /// </summary>
        public SshEnvironmentDiagnostics Current { get; set; } = null!;

        public Task<SshEnvironmentDiagnostics> DiagnoseAsync(CancellationToken cancellationToken = default) => Task.FromResult(Current);
    }

    private sealed class FakeLifecycle : ISshAgentLifecycleService
    {
        /// <summary>
        /// Failed is the default, so a test that forgets to set Result cannot pass as Ready.
        /// </summary>
        public SshAgentLifecycleResult Result { get; set; } = SshAgentLifecycleResult.Failed;

        public Task<SshAgentLifecycleResult> EnsureReadyAsync(CancellationToken cancellationToken = default) => Task.FromResult(Result);
    }

    private sealed class FakeLauncher : ISshAgentElevationLauncher
    {
        public SshAgentElevationOutcome Outcome { get; set; }

        public Action? OnRun { get; set; }

        public int Runs { get; private set; }

        public Task<SshAgentElevationOutcome> RunPreparationAsync(CancellationToken cancellationToken = default)
        {
            Runs++;
            OnRun?.Invoke();
            return Task.FromResult(Outcome);
        }
    }
}

public sealed class PamConfigurationTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary directory, which Dispose deletes recursively.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory().FullName;
    private readonly MemorySecretStore _secrets = new();
    private readonly PamConfigurationService _service;

    public PamConfigurationTests() =>
        _service = new PamConfigurationService(new PamConfigurationFileStore(Path.Combine(_directory, "config.json")), _secrets);

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    [Fact]
    public async Task SaveRejectsInvalidInputAndKeepsTheStoredSecretWhenLeftBlank()
    {
        // All errors are returned together in field order: URL, Client ID, Client Secret. An ftp
        // scheme is rejected, and whitespace counts as empty.
        var invalid = await _service.SaveAsync("ftp://pam.lab", " ", "");
        Assert.Equal(
            ["Informe uma URL válida do PAM (http ou https).", "Informe o Client ID.", "Informe o Client Secret."],
            invalid.Errors);
        // A rejected save writes nothing.
        Assert.False((await _service.LoadAsync()).IsConfigured);

        Assert.True((await _service.SaveAsync("https://pam.lab/", "client", "s3cret")).IsValid);
        // Inputs are trimmed, and a blank secret keeps the one already stored.
        Assert.True((await _service.SaveAsync(" http://127.0.0.1:5080 ", " client-2 ", "  ")).IsValid);

        var state = await _service.LoadAsync();
        Assert.True(state.IsConfigured);
        Assert.Equal(("http://127.0.0.1:5080/", "client-2"), (state.Connection!.BaseUrl.AbsoluteUri, state.Connection.ClientId));
        Assert.Equal("s3cret", Encoding.UTF8.GetString(await _service.TryGetClientSecretAsync()));
    }

    internal sealed class MemorySecretStore : ISecureSecretStore
    {
        private readonly Dictionary<string, byte[]> _secrets = [];

        public Task StoreAsync(string key, ReadOnlyMemory<byte> secret, CancellationToken cancellationToken = default)
        {
            // The secret is copied, so the caller may clear its own buffer afterwards.
            _secrets[key] = secret.ToArray();
            return Task.CompletedTask;
        }

        public Task<bool> HasSecretAsync(string key, CancellationToken cancellationToken = default) =>
            Task.FromResult(_secrets.ContainsKey(key));

        /// <summary>
        /// The result is a clone, so clearing it leaves the stored secret intact. A missing key
        /// gives null.
        /// </summary>
        public Task<byte[]> TryRetrieveAsync(string key, CancellationToken cancellationToken = default) =>
            Task.FromResult(_secrets.TryGetValue(key, out var secret) ? (byte[])secret.Clone() : null!);

        public Task DeleteAsync(string key, CancellationToken cancellationToken = default)
        {
            _secrets.Remove(key);
            return Task.CompletedTask;
        }
    }
}
