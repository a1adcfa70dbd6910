/*
 * Defines the outcomes of preparing the SSH agent as an enum, plus a record that wraps it, with
 * one shared static instance per status.
 */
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

/// <summary>Resultado portável da preparação do agente.</summary>
public sealed record SshAgentPreparationResult(SshAgentPreparationStatus Status)
{
    /// <summary>
    /// Each static instance is created once and reused. Records compare by Status, so a new
    /// instance with the same status equals the shared one.
    /// </summary>
    public static SshAgentPreparationResult AlreadyReady { get; } = new(SshAgentPreparationStatus.AlreadyReady);

    public static SshAgentPreparationResult Prepared { get; } = new(SshAgentPreparationStatus.Prepared);

    public static SshAgentPreparationResult NotInstalled { get; } = new(SshAgentPreparationStatus.NotInstalled);

    public static SshAgentPreparationResult AccessDenied { get; } = new(SshAgentPreparationStatus.AccessDenied);

    public static SshAgentPreparationResult Failed { get; } = new(SshAgentPreparationStatus.Failed);
}
