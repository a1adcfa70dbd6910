using GarvaLor.Core.Abstractions;
using GarvaLor.Core.Models;
using GarvaLor.Infrastructure.Windows;

namespace GarvaLor.Infrastructure.Ssh;

/// <summary>
/// Prepares the Windows OpenSSH Authentication Agent host service through narrow service primitives.
/// It does not install OpenSSH Client and does not manipulate SYSTEM-owned agent process state.
/// </summary>
public sealed class WindowsSshAgentPreparationService : ISshAgentPreparationService
{
    /// <summary>
    /// The three fields are assigned only in the constructor and are never null after it.
    /// </summary>
    private readonly IWindowsServiceQuery _serviceQuery;
    private readonly IWindowsServiceConfigurator _serviceConfigurator;
    private readonly ISshAgentLifecycleService _lifecycleService;

    /// <summary>
    /// Creates a service wired to native SCM primitives.
    /// </summary>
    public WindowsSshAgentPreparationService()
        : this(
            new NativeWindowsServiceQuery(),
            new NativeWindowsServiceConfigurator(),
            new WindowsSshAgentLifecycleService())
    {
    }

    /// <summary>
    /// Creates a service with injected seams for deterministic in-memory tests.
    /// </summary>
    public WindowsSshAgentPreparationService(
        IWindowsServiceQuery serviceQuery,
        IWindowsServiceConfigurator serviceConfigurator,
        ISshAgentLifecycleService lifecycleService)
    {
        ArgumentNullException.ThrowIfNull(serviceQuery);
        ArgumentNullException.ThrowIfNull(serviceConfigurator);
        ArgumentNullException.ThrowIfNull(lifecycleService);

        _serviceQuery = serviceQuery;
        _serviceConfigurator = serviceConfigurator;
        _lifecycleService = lifecycleService;
    }

    /// <inheritdoc />
    public async Task<SshAgentPreparationResult> PrepareAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Exists has three states. False means the service is absent. Null means the query failed,
        // and an absent service is never assumed in that case.
        var query = QueryAgentService();
        if (query.Exists == false)
        {
            return SshAgentPreparationResult.NotInstalled;
        }

        if (query.Exists is null)
        {
            return SshAgentPreparationResult.Failed;
        }

        // Only Stopped and Running are acted on. Pending and paused states return Failed rather
        // than waiting.
        return query.State switch
        {
            WindowsServiceState.Stopped => await PrepareStoppedAgentAsync(query.StartType, cancellationToken).ConfigureAwait(false),
            WindowsServiceState.Running => PrepareRunningAgent(query.StartType, cancellationToken),
            _ => SshAgentPreparationResult.Failed,
        };
    }

    /// <summary>
    /// A running agent needs no start. Only a Disabled start type is changed, and the service must
    /// still be Running after the change.
    /// </summary>
    private SshAgentPreparationResult PrepareRunningAgent(
        WindowsServiceStartType startType,
        CancellationToken cancellationToken)
    {
        // Unknown also covers Boot and System start modes, so those are reported as Failed.
        return startType switch
        {
            WindowsServiceStartType.Automatic or WindowsServiceStartType.Manual
                => SshAgentPreparationResult.AlreadyReady,
            WindowsServiceStartType.Disabled =>
                ChangeStartupToManual(requireRunning: true, cancellationToken)
                    ?? SshAgentPreparationResult.Prepared,
            _ => SshAgentPreparationResult.Failed,
        };
    }

    private async Task<SshAgentPreparationResult> PrepareStoppedAgentAsync(
        WindowsServiceStartType startType,
        CancellationToken cancellationToken)
    {
        // Records a startup change so an agent found already running still reports Prepared rather
        // than AlreadyReady.
        var startupChanged = false;

        switch (startType)
        {
            case WindowsServiceStartType.Automatic:
            case WindowsServiceStartType.Manual:
                break;
            case WindowsServiceStartType.Disabled:
                // A null result means the change was applied and verified. Any other value is the
                // final result.
                var changeResult = ChangeStartupToManual(requireRunning: false, cancellationToken);
                if (changeResult is not null)
                {
                    return changeResult;
                }

                startupChanged = true;
                break;
            default:
                return SshAgentPreparationResult.Failed;
        }

        cancellationToken.ThrowIfCancellationRequested();

        // Starting is left to the lifecycle service. This class only changes the startup
        // configuration.
        SshAgentLifecycleResult lifecycle;
        try
        {
            // Exceptions become Failed, but OperationCanceledException is excluded so cancellation
            // still reaches the caller.
            lifecycle = await _lifecycleService
                .EnsureReadyAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return SshAgentPreparationResult.Failed;
        }

        return lifecycle.Status switch
        {
            SshAgentLifecycleStatus.Started => SshAgentPreparationResult.Prepared,
            SshAgentLifecycleStatus.AlreadyRunning =>
                startupChanged ? SshAgentPreparationResult.Prepared : SshAgentPreparationResult.AlreadyReady,
            SshAgentLifecycleStatus.RequiresElevation => SshAgentPreparationResult.AccessDenied,
            SshAgentLifecycleStatus.NotInstalled => SshAgentPreparationResult.NotInstalled,
            _ => SshAgentPreparationResult.Failed,
        };
    }

    /// <summary>
    /// Applies SCM-only manual startup configuration and verifies it. <paramref name="requireRunning"/>
    /// is true when the service was running before the change and must still be running afterwards.
    /// Returns null on success.
    /// </summary>
    private SshAgentPreparationResult? ChangeStartupToManual(bool requireRunning, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // A denied change maps to AccessDenied and a vanished service maps to NotInstalled, so the
        // caller sees the same results as for a query.
        var configure = ConfigureAgentService();
        switch (configure)
        {
            case WindowsServiceConfigureOutcome.AccessDenied:
                return SshAgentPreparationResult.AccessDenied;
            case WindowsServiceConfigureOutcome.NotFound:
                return SshAgentPreparationResult.NotInstalled;
            case WindowsServiceConfigureOutcome.Changed:
                break;
            default:
                return SshAgentPreparationResult.Failed;
        }

        cancellationToken.ThrowIfCancellationRequested();

        // A success from the configurator is not trusted on its own. The service is queried again,
        // and it must exist and report Manual.
        var verify = QueryAgentService();
        if (verify.Exists != true || verify.StartType != WindowsServiceStartType.Manual)
        {
            return SshAgentPreparationResult.Failed;
        }

        // A stopped agent is started afterwards, so either state is acceptable on that path.
        var verified = requireRunning
            ? verify.State == WindowsServiceState.Running
            : verify.State is WindowsServiceState.Stopped or WindowsServiceState.Running;
        return verified ? null : SshAgentPreparationResult.Failed;
    }

    /// <summary>
    /// Every query failure except cancellation becomes Indeterminate, whose null Exists turns into
    /// Failed upstream.
    /// </summary>
    private WindowsServiceQueryResult QueryAgentService()
    {
        try
        {
            return _serviceQuery.Query(WindowsOpenSshEnvironmentDiagnosticsService.AgentServiceName);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Any query failure: never infer a result.
            return WindowsServiceQueryResult.Indeterminate;
        }
    }

    private WindowsServiceConfigureOutcome ConfigureAgentService()
    {
        try
        {
            return _serviceConfigurator.SetManualStartType(WindowsOpenSshEnvironmentDiagnosticsService.AgentServiceName);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return WindowsServiceConfigureOutcome.Failed;
        }
    }
}
