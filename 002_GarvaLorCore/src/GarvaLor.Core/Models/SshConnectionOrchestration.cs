namespace GarvaLor.Core.Models;

/// <summary>Motivo pelo qual o alvo de conexão SSH não pôde ser resolvido.</summary>
public enum SshConnectionTargetUnresolvedReason
{
    MissingHost,
    InvalidHostOverride,
    InvalidUser,
    InvalidPort,
    InvalidCredentialId
}
