/*
 * Reports where the Windows OpenSSH client executables are and what state the ssh-agent Windows
 * service is in, without starting anything. Each executable is looked for only at one fixed path
 * under the system directory. The service query result is translated into the Core model's state
 * and startup-type enums, with anything unrecognised mapped to Unknown.
 */
using GarvaLor.Core.Abstractions;
using GarvaLor.Core.Models;
using GarvaLor.Infrastructure.Windows;

namespace GarvaLor.Infrastructure.Ssh;

public sealed class WindowsOpenSshEnvironmentDiagnosticsService : ISshEnvironmentDiagnosticsService
{
    /// <summary>
    /// Public so the lifecycle service queries and starts the same service name.
    /// </summary>
    public const string AgentServiceName = "ssh-agent";
    private const string OpenSshDirectoryName = "OpenSSH";
    private const string SshExecutableName = "ssh.exe";
    private const string SshAddExecutableName = "ssh-add.exe";

    private readonly IWindowsServiceQuery _serviceQuery;
    private readonly string _systemDirectory;
    /// <summary>
    /// Injected file-existence check; the default constructor supplies File.Exists.
    /// </summary>
    private readonly Func<string, bool> _fileExists;

    public WindowsOpenSshEnvironmentDiagnosticsService()
        : this(
            new NativeWindowsServiceQuery(),
            Environment.GetFolderPath(Environment.SpecialFolder.System),
            File.Exists)
    {
    }

    public WindowsOpenSshEnvironmentDiagnosticsService(
        IWindowsServiceQuery serviceQuery,
        string systemDirectory,
        Func<string, bool> fileExists)
    {
        ArgumentNullException.ThrowIfNull(serviceQuery);
        ArgumentException.ThrowIfNullOrWhiteSpace(systemDirectory);
        ArgumentNullException.ThrowIfNull(fileExists);

        _serviceQuery = serviceQuery;
        _systemDirectory = systemDirectory;
        _fileExists = fileExists;
    }

    /// <summary>
    /// Does all its work synchronously and returns a completed task; a missing executable yields a
    /// null path rather than an exception.
    /// </summary>
    public Task<SshEnvironmentDiagnostics> DiagnoseAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var sshPath = FindExecutable(SshExecutableName);
        var sshAddPath = FindExecutable(SshAddExecutableName);

        var serviceQuery = QueryAgentService();

        return Task.FromResult(new SshEnvironmentDiagnostics(
            sshPath,
            sshAddPath,
            serviceQuery.Exists,
            MapState(serviceQuery.State),
            MapStartType(serviceQuery.StartType)));
    }

    private string? FindExecutable(string executableName)
    {
        // Example: with system directory C:\Windows\System32, ssh-add resolves to
        // C:\Windows\System32\OpenSSH\ssh-add.exe, and no PATH search is made.
        var candidatePath = Path.Combine(_systemDirectory, OpenSshDirectoryName, executableName);
        return _fileExists(candidatePath) ? candidatePath : null;
    }

    /// <summary>
    /// Catches every exception, cancellation included, and reports Indeterminate so that
    /// diagnostics still return the executable paths.
    /// </summary>
    private WindowsServiceQueryResult QueryAgentService()
    {
        try
        {
            return _serviceQuery.Query(AgentServiceName);
        }
        catch (Exception)
        {
            return WindowsServiceQueryResult.Indeterminate;
        }
    }

    /// <summary>
    /// States such as StartPending have no counterpart here and become Unknown.
    /// </summary>
    private static SshAgentServiceState MapState(WindowsServiceState state) =>
        state switch
        {
            WindowsServiceState.Stopped => SshAgentServiceState.Stopped,
            WindowsServiceState.Running => SshAgentServiceState.Running,
            _ => SshAgentServiceState.Unknown
        };

    private static SshAgentStartupType MapStartType(WindowsServiceStartType startType) =>
        startType switch
        {
            WindowsServiceStartType.Automatic => SshAgentStartupType.Automatic,
            WindowsServiceStartType.Manual => SshAgentStartupType.Manual,
            WindowsServiceStartType.Disabled => SshAgentStartupType.Disabled,
            _ => SshAgentStartupType.Unknown
        };
}
