namespace GarvaLor.Core.Models;

/// <summary>Prontidão sanitizada do ssh-agent; nenhum detalhe de ambiente aparece no tipo.</summary>
public enum SshAgentReadinessStatus
{
    /// <summary>
    /// Ready is the zero value, so a default-initialized status reads as Ready.
    /// </summary>
    Ready,
    Stopped,
    Disabled,
    ElevationRequired,
    NotInstalled,
    ElevationCancelled,
    Failed
}
