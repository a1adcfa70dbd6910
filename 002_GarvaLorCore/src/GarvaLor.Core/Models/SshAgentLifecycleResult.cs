namespace GarvaLor.Core.Models;

/// <summary>Status não sensível do ciclo de vida do agente.</summary>
public enum SshAgentLifecycleStatus
{
    AlreadyRunning,
    Started,
    RequiresElevation,
    NotInstalled,
    Failed
}
