namespace GarvaLor.Core.Models;

/// <summary>Status portável da preparação do agente.</summary>

public enum SshAgentPreparationStatus
{
    AlreadyReady,
    Prepared,
    NotInstalled,
    AccessDenied,
    Failed
}
