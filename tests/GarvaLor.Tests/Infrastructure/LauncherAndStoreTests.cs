using System.Diagnostics;
using System.Text.Json.Nodes;
using GarvaLor.Core.Abstractions;
using GarvaLor.Core.Models;
using GarvaLor.Infrastructure.Configuration;
using GarvaLor.Infrastructure.Licensing;
using GarvaLor.Infrastructure.Ssh;
using GarvaLor.Infrastructure.VsCode;

namespace GarvaLor.Tests.Infrastructure;

public sealed class LauncherAndStoreTests : IDisposable
{
    private const string Alias = "vaultbridge-web01-0123456789abcdef";
    private readonly string _directory = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    private string PathOf(params string[] parts) => Path.Combine([_directory, .. parts]);

    [Fact]
    public async Task VsCodeOpensTheAliasWithItsOwnSettingsOnlyWhenEverythingIsInPlace()
    {
        var diagnostics = new Diagnostics();
        var starter = new Starter();
        var launcher = new VsCodeLauncher(diagnostics, "/managed/ssh/config", starter,
            [PathOf("user-install"), PathOf("machine-install")], PathOf("extensions"), PathOf("user-data"));

        Assert.Equal(VsCodeLaunchStatus.InvalidAlias, await launcher.OpenRemoteSshAsync("github.com"));
        Assert.Equal(VsCodeLaunchStatus.VsCodeNotFound, await launcher.OpenRemoteSshAsync(Alias));

        Directory.CreateDirectory(PathOf("machine-install", "data"));
        File.WriteAllText(PathOf("machine-install", "Code.exe"), string.Empty);
        Assert.Equal(VsCodeLaunchStatus.PortableModeUnsupported, await launcher.OpenRemoteSshAsync(Alias));

        Directory.Delete(PathOf("machine-install", "data"));
        Assert.Equal(VsCodeLaunchStatus.ExtensionsDirectoryNotFound, await launcher.OpenRemoteSshAsync(Alias));

        Directory.CreateDirectory(PathOf("extensions"));
        diagnostics.SshPath = null;
        Assert.Equal(VsCodeLaunchStatus.OpenSshUnavailable, await launcher.OpenRemoteSshAsync(Alias));

        diagnostics.SshPath = @"C:\Windows\System32\OpenSSH\ssh.exe";
        File.WriteAllText(PathOf("user-data"), string.Empty);
        Assert.Equal(VsCodeLaunchStatus.SettingsUnavailable, await launcher.OpenRemoteSshAsync(Alias));

        File.Delete(PathOf("user-data"));
        starter.Accepts = false;
        Assert.Equal(VsCodeLaunchStatus.StartFailed, await launcher.OpenRemoteSshAsync(Alias));

        starter.Accepts = true;
        Assert.Equal(VsCodeLaunchStatus.Started, await launcher.OpenRemoteSshAsync(Alias));
        Assert.Equal(PathOf("machine-install", "Code.exe"), starter.Started!.FileName);
        Assert.Equal(["--user-data-dir", PathOf("user-data"), "--extensions-dir", PathOf("extensions"), "--remote", "ssh-remote+" + Alias],
            starter.Started.ArgumentList);
        var settings = JsonNode.Parse(File.ReadAllText(PathOf("user-data", "User", "settings.json")))!;
        Assert.Equal("/managed/ssh/config", (string?)settings["remote.SSH.configFile"]);
        Assert.Equal(diagnostics.SshPath, (string?)settings["remote.SSH.path"]);
    }

    [Fact]
    public async Task ElevationReRunsThisProgramAndMapsItsOutcome()
    {
        var runner = new ElevatedRunner();
        var launcher = new SshAgentElevationLauncher(runner, @"C:\Program Files\VaultBridge\VaultBridge.exe");

        foreach (var (result, expected) in new[]
                 {
                     (new ElevatedProcessResult(ElevatedProcessOutcome.Completed, 0), SshAgentElevationOutcome.Completed),
                     (new ElevatedProcessResult(ElevatedProcessOutcome.Completed, 1), SshAgentElevationOutcome.Failed),
                     (new ElevatedProcessResult(ElevatedProcessOutcome.Cancelled, -1), SshAgentElevationOutcome.Cancelled),
                     (new ElevatedProcessResult(ElevatedProcessOutcome.TimedOut, -1), SshAgentElevationOutcome.Failed),
                 })
        {
            runner.Result = result;
            Assert.Equal(expected, await launcher.RunPreparationAsync());
        }

        Assert.Equal((@"C:\Program Files\VaultBridge\VaultBridge.exe", "--prepare-ssh-agent"),
            (runner.Started!.FileName, runner.Started.Arguments));
        Assert.Equal(SshAgentElevationOutcome.Failed, await new SshAgentElevationLauncher(runner, null).RunPreparationAsync());
    }

    [Fact]
    public async Task FileStoresRoundTripAndTreatMissingOrBrokenFilesAsAbsent()
    {
        var pamStore = new PamConfigurationFileStore(PathOf("pam", "config.json"));
        Assert.Null(await pamStore.LoadAsync());
        await pamStore.SaveAsync(new PamConnectionSettings(new Uri("https://pam.lab/"), "client"));
        Assert.Equal(new PamConnectionSettings(new Uri("https://pam.lab/"), "client"), await pamStore.LoadAsync());
        File.WriteAllText(PathOf("pam", "config.json"), "{ not json");
        Assert.Null(await pamStore.LoadAsync());

        var licenseStore = new LicenseFileStore(PathOf("license", "activation.vblic"));
        Assert.Null(await licenseStore.LoadAsync());
        await licenseStore.SaveAsync([1, 2, 3]);
        Assert.Equal([1, 2, 3], await licenseStore.LoadAsync());
        Assert.Single(Directory.GetFiles(PathOf("license")));
    }

    private sealed class Diagnostics : ISshEnvironmentDiagnosticsService
    {
        public string? SshPath { get; set; }

        public Task<SshEnvironmentDiagnostics> DiagnoseAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult(new SshEnvironmentDiagnostics(SshPath, null, true, SshAgentServiceState.Running, SshAgentStartupType.Manual));
    }

    private sealed class Starter : IVsCodeProcessStarter
    {
        public bool Accepts { get; set; }

        public ProcessStartInfo? Started { get; private set; }

        public bool TryStart(ProcessStartInfo startInfo)
        {
            Started = startInfo;
            return Accepts;
        }
    }

    private sealed class ElevatedRunner : IElevatedProcessRunner
    {
        public ElevatedProcessResult Result { get; set; } = null!;

        public ProcessStartInfo? Started { get; private set; }

        public Task<ElevatedProcessResult> RunAsync(ProcessStartInfo startInfo, TimeSpan timeout, CancellationToken cancellationToken)
        {
            Started = startInfo;
            return Task.FromResult(Result);
        }
    }
}
