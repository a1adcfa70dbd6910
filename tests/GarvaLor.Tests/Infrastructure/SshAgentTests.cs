using System.Diagnostics;
using System.Text;
using GarvaLor.Core.Abstractions;
using GarvaLor.Core.Exceptions;
using GarvaLor.Core.Models;
using GarvaLor.Infrastructure.Ssh;

namespace GarvaLor.Tests.Infrastructure;

public sealed class Win32OpenSshAgentServiceTests
{
    private readonly FakeOpenSsh _openSsh = new();
    private readonly Win32OpenSshAgentService _service;

    public Win32OpenSshAgentServiceTests() =>
        _service = new Win32OpenSshAgentService(_openSsh, _openSsh, _openSsh, _openSsh, TimeSpan.FromSeconds(5));

    // The fake agent takes the key file's text as the key it holds.
    private static SshPrivateKeyRetrievalResult Key(string id, string publicKey = TestKeys.Ed25519) =>
        new(new SshPrivateKeyMaterial(id, Encoding.UTF8.GetBytes(publicKey)), publicKey + " comment");

    [Fact]
    public async Task AnIdentityItLoadsIsOwnedAndRemovedAgain()
    {
        Assert.Equal(SshManagedIdentityOwnership.Owned, await _service.AddManagedIdentityAsync(Key("1001")));
        Assert.Equal([TestKeys.Ed25519], _openSsh.Loaded);
        Assert.Equal(["1001"], await _service.ListManagedIdentityIdsAsync());

        await _service.RemoveManagedIdentityAsync("1001");

        Assert.Empty(_openSsh.Loaded);
        Assert.Empty(await _service.ListManagedIdentityIdsAsync());
        Assert.Equal([SshAddOperation.AddIdentity, SshAddOperation.RemoveIdentity], _openSsh.Operations);
        Assert.Empty(_openSsh.Files);
    }

    [Fact]
    public async Task AKeyAlreadyInTheAgentIsNeitherLoadedNorRemoved()
    {
        _openSsh.Loaded.Add(TestKeys.Ed25519);

        Assert.Equal(SshManagedIdentityOwnership.PreexistingNotOwned, await _service.AddManagedIdentityAsync(Key("1001")));
        var notManaged = await Assert.ThrowsAsync<SshAgentOperationException>(() => _service.RemoveManagedIdentityAsync("1001"));

        Assert.Equal(SshAgentOperationFailure.IdentityNotManaged, notManaged.Failure);
        Assert.Equal([TestKeys.Ed25519], _openSsh.Loaded);
        Assert.Empty(_openSsh.Operations);
    }

    [Fact]
    public async Task FailuresAreTypedAndNeverLeaveTheKeyFileBehind()
    {
        await _service.AddManagedIdentityAsync(Key("1001"));
        await AssertFailure(SshAgentOperationFailure.IdentityConflict, () => _service.AddManagedIdentityAsync(Key("1001", TestKeys.Rsa)));

        _openSsh.ExitCode = 1;
        await AssertFailure(SshAgentOperationFailure.IdentityRejected, () => _service.AddManagedIdentityAsync(Key("1002", TestKeys.Rsa)));
        Assert.Empty(_openSsh.Files);

        foreach (var (outcome, expected) in new[]
                 {
                     (SshAgentPublicKeyListOutcome.Failed, SshAgentOperationFailure.AgentListingFailed),
                     (SshAgentPublicKeyListOutcome.TimedOut, SshAgentOperationFailure.TimedOut),
                     (SshAgentPublicKeyListOutcome.StartFailed, SshAgentOperationFailure.ProcessStartFailed),
                 })
        {
            _openSsh.ListOutcome = outcome;
            await AssertFailure(expected, () => _service.AddManagedIdentityAsync(Key("1003", TestKeys.Ecdsa384)));
        }

        _openSsh.SshAddPath = "ssh-add.exe";
        await AssertFailure(SshAgentOperationFailure.SshAddUnavailable, () => _service.RemoveManagedIdentityAsync("1001"));
        Assert.Equal([TestKeys.Ed25519], _openSsh.Loaded);
    }

    private static async Task AssertFailure(SshAgentOperationFailure expected, Func<Task> action) =>
        Assert.Equal(expected, (await Assert.ThrowsAsync<SshAgentOperationException>(action)).Failure);

    private sealed class FakeOpenSsh : ITempKeyFileStore, ISshAddProcessRunner, ISshAgentPublicKeyLister, ISshEnvironmentDiagnosticsService
    {
        public List<string> Loaded { get; } = [];

        public Dictionary<string, string> Files { get; } = [];

        public List<SshAddOperation> Operations { get; } = [];

        public int ExitCode { get; set; }

        public SshAgentPublicKeyListOutcome ListOutcome { get; set; } = SshAgentPublicKeyListOutcome.Listed;

        public string SshAddPath { get; set; } = "/opt/openssh/ssh-add.exe";

        public ITempKeyFile Create(ReadOnlySpan<byte> privateKey)
        {
            var path = "/fake/key" + Files.Count;
            Files[path] = Encoding.UTF8.GetString(privateKey).Trim();
            return new File(path, Files);
        }

        public Task<SshAddRunResult> RunAsync(SshAddInvocation invocation, TimeSpan timeout, CancellationToken cancellationToken)
        {
            Operations.Add(invocation.Operation);
            if (ExitCode == 0 && invocation.Operation == SshAddOperation.AddIdentity)
            {
                Loaded.Add(Files[invocation.IdentityFilePath]);
            }
            else if (ExitCode == 0)
            {
                Loaded.Remove(Files[invocation.IdentityFilePath]);
            }

            return Task.FromResult(new SshAddRunResult(SshAddRunOutcome.Completed, ExitCode));
        }

        public Task<SshAgentPublicKeyListResult> ListAsync(string sshAddPath, TimeSpan timeout, CancellationToken cancellationToken) =>
            Task.FromResult(new SshAgentPublicKeyListResult(ListOutcome,
                ListOutcome == SshAgentPublicKeyListOutcome.Listed ? Loaded.ToHashSet() : null));

        public Task<SshEnvironmentDiagnostics> DiagnoseAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult(new SshEnvironmentDiagnostics("/opt/openssh/ssh.exe", SshAddPath, true,
                SshAgentServiceState.Running, SshAgentStartupType.Manual));

        private sealed class File(string path, Dictionary<string, string> files) : ITempKeyFile
        {
            public string Path { get; } = path;

            public void Dispose() => files.Remove(Path);
        }
    }
}

/// <summary>The real ssh-add runner and lister against Debian's OpenSSH agent.</summary>
public sealed class SshAddProcessTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory().FullName;
    private Process? _agent;

    public void Dispose()
    {
        _agent?.Kill();
        _agent?.Dispose();
        Directory.Delete(_directory, recursive: true);
    }

    [Fact]
    public async Task RunnerAddsAndRemovesAKeyThatTheListerSees()
    {
        var socket = Path.Combine(_directory, "agent.sock");
        _agent = Process.Start("ssh-agent", ["-D", "-a", socket]);
        for (var attempt = 0; attempt < 100 && !File.Exists(socket); attempt++)
        {
            await Task.Delay(50);
        }

        Environment.SetEnvironmentVariable("SSH_AUTH_SOCK", socket);
        var keyFile = Path.Combine(_directory, "id");
        using (var keygen = Process.Start("ssh-keygen", ["-q", "-t", "ed25519", "-N", "", "-C", "test", "-f", keyFile]))
        {
            await keygen.WaitForExitAsync();
        }

        var sshAdd = Path.Combine(_directory, "ssh-add.exe");
        File.CreateSymbolicLink(sshAdd, "/usr/bin/ssh-add");
        SshPublicKeyFormat.TryNormalize(File.ReadAllText(keyFile + ".pub"), out var publicKey);
        var runner = new SshAddProcessRunner();
        var lister = new SshAddPublicKeyLister();
        var timeout = TimeSpan.FromSeconds(10);

        Assert.Equal(new SshAddRunResult(SshAddRunOutcome.Completed, 0),
            await runner.RunAsync(new SshAddInvocation(sshAdd, keyFile, SshAddOperation.AddIdentity), timeout, default));
        var listed = await lister.ListAsync(sshAdd, timeout, default);
        Assert.Equal(SshAgentPublicKeyListOutcome.Listed, listed.Outcome);
        Assert.Equal([publicKey], listed.PublicKeys!);

        Assert.Equal(new SshAddRunResult(SshAddRunOutcome.Completed, 0),
            await runner.RunAsync(new SshAddInvocation(sshAdd, keyFile + ".pub", SshAddOperation.RemoveIdentity), timeout, default));
        Assert.Empty((await lister.ListAsync(sshAdd, timeout, default)).PublicKeys!);

        Assert.Equal(SshAddRunOutcome.StartFailed,
            (await runner.RunAsync(new SshAddInvocation(sshAdd + ".missing", keyFile, SshAddOperation.AddIdentity), timeout, default)).Outcome);
        Environment.SetEnvironmentVariable("SSH_AUTH_SOCK", Path.Combine(_directory, "none.sock"));
        Assert.Equal(SshAgentPublicKeyListOutcome.Failed, (await lister.ListAsync(sshAdd, timeout, default)).Outcome);
    }
}
