namespace GarvaLor.Core.Models;

/// <summary>Tipo de inicialização do serviço; unknown falha fechado antes de qualquer escrita ou confirmação de preparação.</summary>

public enum SshAgentStartupType
{
    /// <summary>
    /// Unknown is the zero value, so an unset startup type fails closed.
    /// </summary>
    Unknown,
    Disabled,
    Manual,
    Automatic
}
