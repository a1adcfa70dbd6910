using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using GarvaLor.Core.Abstractions;
using GarvaLor.Core.Models;

namespace GarvaLor.Infrastructure.VsCode;

/// <summary>
/// Starts a <see cref="ProcessStartInfo"/> for the editor. Abstracted here (Infrastructure only)
/// so launching is unit-testable without starting a real editor.
/// </summary>
public interface IVsCodeProcessStarter
{
    /// <summary>
    /// Attempts to start the process described by <paramref name="startInfo"/>.
    /// </summary>
    bool TryStart(ProcessStartInfo startInfo);
}

/// <summary>
/// Starts the editor with <see cref="Process.Start(ProcessStartInfo)"/>.
/// </summary>
public sealed class ProcessVsCodeStarter : IVsCodeProcessStarter
{
    /// <summary>
    /// The using disposes only the Process object. The started editor keeps running.
    /// </summary>
    public bool TryStart(ProcessStartInfo startInfo)
    {
        ArgumentNullException.ThrowIfNull(startInfo);
        try
        {
            using var process = Process.Start(startInfo);
            // Process.Start can return null when no new process was started. That counts as a
            // failed start.
            return process is not null;
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or PlatformNotSupportedException)
        {
            return false;
        }
    }
}

/// <summary>
/// Opens VS Code Remote-SSH on a managed alias, in the application's own VS Code user-data folder
/// whose settings point Remote-SSH at the managed ssh_config and the Windows OpenSSH client.
/// Installs nothing; a portable VS Code is refused.
/// </summary>
public sealed class VsCodeLauncher : IVsCodeLauncher
{
    /// <summary>
    /// Dispatch order is cheap file checks first, then diagnostics, then the settings write, then
    /// the launch. Nothing is written when an earlier check fails.
    /// </summary>
    private const string ExecutableName = "Code.exe";

    private readonly ISshEnvironmentDiagnosticsService _diagnostics;
    private readonly string _managedConfigFilePath;
    private readonly IVsCodeProcessStarter _starter;
    private readonly IReadOnlyList<string> _installDirectories;
    private readonly string _extensionsDirectory;
    private readonly string _userDataDirectory;

    public VsCodeLauncher(ISshEnvironmentDiagnosticsService diagnostics, string managedConfigFilePath)
        : this(
            diagnostics,
            managedConfigFilePath,
            new ProcessVsCodeStarter(),
            [
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Microsoft VS Code"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft VS Code"),
            ],
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".vscode", "extensions"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarvaLor", "vscode"))
    {
    }

    internal VsCodeLauncher(
        ISshEnvironmentDiagnosticsService diagnostics,
        string managedConfigFilePath,
        IVsCodeProcessStarter starter,
        IReadOnlyList<string> installDirectories,
        string extensionsDirectory,
        string userDataDirectory)
    {
        ArgumentNullException.ThrowIfNull(diagnostics);
        ArgumentException.ThrowIfNullOrWhiteSpace(managedConfigFilePath);
        ArgumentNullException.ThrowIfNull(starter);
        ArgumentNullException.ThrowIfNull(installDirectories);
        _diagnostics = diagnostics;
        _managedConfigFilePath = managedConfigFilePath;
        _starter = starter;
        _installDirectories = installDirectories;
        _extensionsDirectory = extensionsDirectory;
        _userDataDirectory = userDataDirectory;
    }

    public async Task<VsCodeLaunchStatus> OpenRemoteSshAsync(string hostAlias, CancellationToken cancellationToken = default)
    {
        // The alias is checked first because it is joined into the "ssh-remote+" argument.
        if (!SshHostConfigurationRules.IsValidAlias(hostAlias))
        {
            return VsCodeLaunchStatus.InvalidAlias;
        }

        // The per-user install folder is listed before Program Files, and the first folder
        // containing Code.exe wins.
        var installDirectory = _installDirectories.FirstOrDefault(directory => File.Exists(Path.Combine(directory, ExecutableName)));
        if (installDirectory is null)
        {
            return VsCodeLaunchStatus.VsCodeNotFound;
        }

        // A "data" folder next to the executable marks a portable install. That install would
        // ignore the separate user-data folder, so it is refused.
        if (Directory.Exists(Path.Combine(installDirectory, "data")))
        {
            return VsCodeLaunchStatus.PortableModeUnsupported;
        }

        if (!Directory.Exists(_extensionsDirectory))
        {
            return VsCodeLaunchStatus.ExtensionsDirectoryNotFound;
        }

        // Remote-SSH is pointed at this exact ssh client path. Without a client path nothing is
        // launched.
        var diagnostics = await _diagnostics.DiagnoseAsync(cancellationToken).ConfigureAwait(false);
        if (diagnostics.SshClientPath is null)
        {
            return VsCodeLaunchStatus.OpenSshUnavailable;
        }

        try
        {
            // settings.json is replaced on every launch, so only these two keys survive in the
            // managed profile.
            var settingsDirectory = Directory.CreateDirectory(Path.Combine(_userDataDirectory, "User"));
            var settings = new JsonObject
            {
                ["remote.SSH.configFile"] = _managedConfigFilePath,
                ["remote.SSH.path"] = diagnostics.SshClientPath,
            };
            await File.WriteAllTextAsync(
                    Path.Combine(settingsDirectory.FullName, "settings.json"),
                    settings.ToJsonString(new JsonSerializerOptions { WriteIndented = true }),
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return VsCodeLaunchStatus.SettingsUnavailable;
        }

        // ArgumentList passes each value as one argument with its own quoting, so paths with
        // spaces are not split.
        var startInfo = new ProcessStartInfo(Path.Combine(installDirectory, ExecutableName)) { UseShellExecute = false };
        foreach (var argument in new[]
                 {
                     "--user-data-dir", _userDataDirectory,
                     "--extensions-dir", _extensionsDirectory,
                     "--remote", "ssh-remote+" + hostAlias,
                 })
        {
            startInfo.ArgumentList.Add(argument);
        }

        return _starter.TryStart(startInfo) ? VsCodeLaunchStatus.Started : VsCodeLaunchStatus.StartFailed;
    }
}
