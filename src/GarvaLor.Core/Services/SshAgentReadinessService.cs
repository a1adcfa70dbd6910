/*
 * Reduces agent diagnostics, lifecycle results and the elevated preparation outcome to one
 * SshAgentReadinessStatus. CheckAsync only reads state. EnsureReadyAsync asks the lifecycle
 * service to bring the agent up without elevation. PrepareWithElevationAsync runs the elevated
 * re-launch and then checks again. A disabled agent is reported as Disabled rather than
 * ElevationRequired, so the confirmation flag in PrepareWithElevationAsync applies to it.
 */
using GarvaLor.Core.Abstractions;
using GarvaLor.Core.Models;

namespace GarvaLor.Core.Services;

/// <summary>
/// Traduz diagnóstico, ciclo de vida e elevação do ssh-agent numa prontidão sanitizada. Alterar o
/// tipo de inicialização de um agente desativado só acontece com confirmação explícita.
/// </summary>
public sealed class SshAgentReadinessService : ISshAgentReadinessService
{
    private readonly ISshEnvironmentDiagnosticsService _diagnostics;
    private readonly ISshAgentLifecycleService _lifecycle;
    private readonly ISshAgentElevationLauncher _elevationLauncher;

    public SshAgentReadinessService(
        ISshEnvironmentDiagnosticsService diagnostics,
        ISshAgentLifecycleService lifecycle,
        ISshAgentElevationLauncher elevationLauncher)
    {
        ArgumentNullException.ThrowIfNull(diagnostics);
        ArgumentNullException.ThrowIfNull(lifecycle);
        ArgumentNullException.ThrowIfNull(elevationLauncher);
        _diagnostics = diagnostics;
        _lifecycle = lifecycle;
        _elevationLauncher = elevationLauncher;
    }

    public async Task<SshAgentReadinessStatus> CheckAsync(CancellationToken cancellationToken = default)
    {
        var diagnostics = await _diagnostics.DiagnoseAsync(cancellationToken).ConfigureAwait(false);
        // Only an explicit false counts as not installed here; a value that is not true falls
        // through to Failed in the switch below. A missing ssh-add also counts as not installed.
        if (diagnostics.IsAgentServiceInstalled == false || !diagnostics.IsSshAddAvailable)
        {
            return SshAgentReadinessStatus.NotInstalled;
        }

        // Stopped with Manual or Automatic startup gives Stopped, Stopped with Disabled gives
        // Disabled, and any other combination gives Failed.
        return (diagnostics.IsAgentServiceInstalled, diagnostics.AgentServiceState, diagnostics.AgentStartupType) switch
        {
            (true, SshAgentServiceState.Running, _) => SshAgentReadinessStatus.Ready,
            (true, SshAgentServiceState.Stopped, SshAgentStartupType.Disabled) => SshAgentReadinessStatus.Disabled,
            (true, SshAgentServiceState.Stopped, SshAgentStartupType.Manual or SshAgentStartupType.Automatic) =>
                SshAgentReadinessStatus.Stopped,
            _ => SshAgentReadinessStatus.Failed,
        };
    }

    public async Task<SshAgentReadinessStatus> EnsureReadyAsync(CancellationToken cancellationToken = default)
    {
        var lifecycle = await _lifecycle.EnsureReadyAsync(cancellationToken).ConfigureAwait(false);
        switch (lifecycle.Status)
        {
            case SshAgentLifecycleStatus.AlreadyRunning or SshAgentLifecycleStatus.Started:
                return SshAgentReadinessStatus.Ready;
            case SshAgentLifecycleStatus.NotInstalled:
                return SshAgentReadinessStatus.NotInstalled;
            // The lifecycle result only says that elevation is needed; a fresh diagnosis picks out
            // a disabled service, whose startup change needs confirmation in
            // PrepareWithElevationAsync.
            case SshAgentLifecycleStatus.RequiresElevation:
                var diagnostics = await _diagnostics.DiagnoseAsync(cancellationToken).ConfigureAwait(false);
                return diagnostics.AgentStartupType == SshAgentStartupType.Disabled
                    ? SshAgentReadinessStatus.Disabled
                    : SshAgentReadinessStatus.ElevationRequired;
            default:
                return SshAgentReadinessStatus.Failed;
        }
    }

    public async Task<SshAgentReadinessStatus> PrepareWithElevationAsync(
        bool confirmStartupChange,
        CancellationToken cancellationToken = default)
    {
        var status = await CheckAsync(cancellationToken).ConfigureAwait(false);
        // Nothing is launched when the agent is already running, or when it is disabled and the
        // change was not confirmed. Every other status, including NotInstalled and Failed, still
        // goes on to the elevated run.
        if (status == SshAgentReadinessStatus.Ready
            || (status == SshAgentReadinessStatus.Disabled && !confirmStartupChange))
        {
            return status;
        }

        var outcome = await _elevationLauncher.RunPreparationAsync(cancellationToken).ConfigureAwait(false);
        return outcome switch
        {
            SshAgentElevationOutcome.Completed => await CheckAsync(cancellationToken).ConfigureAwait(false),
            SshAgentElevationOutcome.Cancelled => SshAgentReadinessStatus.ElevationCancelled,
            _ => SshAgentReadinessStatus.Failed,
        };
    }
}
