/*
 * Pairs a fixed failure category with a message for native ssh-agent adapter errors, so callers
 * can branch on Failure instead of parsing text.
 */
namespace GarvaLor.Core.Exceptions;

public enum SshAgentOperationFailure
{
    SshAddUnavailable,
    TemporaryFileFailed,
    ProcessStartFailed,
    IdentityRejected,
    TimedOut,
    ProcessFailed,
    IdentityRemovalFailed,
    IdentityNotManaged,
    IdentityConflict,
    AgentListingFailed
}

/// <summary>Falha fixa do adaptador nativo, sem stdout/stderr/caminhos/chave.</summary>

public sealed class SshAgentOperationException : Exception
{
    public SshAgentOperationException(SshAgentOperationFailure failure, string message)
        : base(message)
    {
        Failure = failure;
    }

    /// <summary>
    /// Set only in the constructor, this enum value is the stable signal for error handling.
    /// </summary>
    public SshAgentOperationFailure Failure { get; }
}
