namespace GarvaLor.Core.Models;

/// <summary>Estado sanitizado do Windows OpenSSH Authentication Agent; desconhecido nunca é tratado como disponível.</summary>

public enum SshAgentServiceState
{
    /// <summary>
    /// Unknown is the zero value, so an unset state counts as unavailable.
    /// </summary>
    Unknown,
    Running,
    Stopped
}
