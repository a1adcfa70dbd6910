namespace GarvaLor.Core.Models;

/// <summary>Status não sensível do ciclo de vida do agente.</summary>
public enum SshAgentLifecycleStatus
{
    AlreadyRunning,
    Started,
    /// <summary>
    /// Kept apart from Failed, so callers can ask for elevated rights instead of reporting an
    /// error.
    /// </summary>
    RequiresElevation,
    NotInstalled,
    Failed
}

/// <summary>Resultado não sensível do ciclo de vida do agente.</summary>
public sealed record SshAgentLifecycleResult(SshAgentLifecycleStatus Status)
{
    /// <summary>
    /// Shared instances. Being a record, equality compares Status, so new instances with the same
    /// status are equal to these.
    /// </summary>
    public static SshAgentLifecycleResult AlreadyRunning { get; } = new(SshAgentLifecycleStatus.AlreadyRunning);

    public static SshAgentLifecycleResult Started { get; } = new(SshAgentLifecycleStatus.Started);

    public static SshAgentLifecycleResult RequiresElevation { get; } = new(SshAgentLifecycleStatus.RequiresElevation);

    public static SshAgentLifecycleResult NotInstalled { get; } = new(SshAgentLifecycleStatus.NotInstalled);

    public static SshAgentLifecycleResult Failed { get; } = new(SshAgentLifecycleStatus.Failed);
}
