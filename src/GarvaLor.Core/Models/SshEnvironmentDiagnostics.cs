namespace GarvaLor.Core.Models;

/// <summary>
/// Snapshot of the host machine OpenSSH client availability and the state of
/// the OpenSSH authentication agent service.
/// </summary>
/// <param name="SshClientPath">Absolute path of the discovered <c>ssh</c> client, or <see langword="null"/> when it is not available.</param>
/// <param name="SshAddPath">Absolute path of the discovered <c>ssh-add</c> client, or <see langword="null"/> when it is not available.</param>
/// <param name="IsAgentServiceInstalled">Whether the OpenSSH authentication agent service is installed on the host, or <see langword="null"/> when it could not be determined.</param>
/// <param name="AgentServiceState">Current runtime state of the OpenSSH authentication agent service.</param>
/// <param name="AgentStartupType">Configured startup type of the OpenSSH authentication agent service.</param>
public sealed record SshEnvironmentDiagnostics(
    string? SshClientPath,
    string? SshAddPath,
    bool? IsAgentServiceInstalled,
    SshAgentServiceState AgentServiceState,
    SshAgentStartupType AgentStartupType)
{
    /// <summary>Whether the OpenSSH client executable is available.</summary>
    public bool IsSshClientAvailable => SshClientPath is not null;

    /// <summary>Whether the <c>ssh-add</c> executable is available.</summary>
    public bool IsSshAddAvailable => SshAddPath is not null;
}
