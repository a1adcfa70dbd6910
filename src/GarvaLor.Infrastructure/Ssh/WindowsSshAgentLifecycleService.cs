/*
 * Brings the ssh-agent Windows service to a running state when that can be done without elevation,
 * and otherwise classifies why it could not. EnsureReadyAsync reads the service once and decides
 * from existence, state and start type whether a start is worth trying. It then calls the starter,
 * and after a reported start polls the service until it reports Running or the attempt budget runs
 * out. Query and start exceptions become indeterminate or failed outcomes, so callers see only
 * result values or cancellation.
 */
using GarvaLor.Core.Abstractions;
using GarvaLor.Core.Models;
using GarvaLor.Infrastructure.Windows;

namespace GarvaLor.Infrastructure.Ssh;

/// <summary>
/// Checks and starts the Windows OpenSSH Authentication Agent (<c>ssh-agent</c>).
/// The service queries and starts the service only: it never reads, stores,
/// loads or removes SSH keys.
/// </summary>
public sealed class WindowsSshAgentLifecycleService : ISshAgentLifecycleService
{
    private static readonly TimeSpan DefaultPollInterval = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// With 40 attempts, up to 39 waits of 250 ms follow a start, about 9.75 seconds of delay
    /// before Failed is returned.
    /// </summary>
    private const int DefaultMaxPollAttempts = 40;

    private readonly IWindowsServiceQuery _serviceQuery;
    private readonly IWindowsServiceStarter _serviceStarter;
    private readonly TimeSpan _pollInterval;
    private readonly int _maxPollAttempts;

    public WindowsSshAgentLifecycleService()
        : this(
            new NativeWindowsServiceQuery(),
            new NativeWindowsServiceStarter(),
            DefaultPollInterval,
            DefaultMaxPollAttempts)
    {
    }

    public WindowsSshAgentLifecycleService(
        IWindowsServiceQuery serviceQuery,
        IWindowsServiceStarter serviceStarter,
        TimeSpan pollInterval,
        int maxPollAttempts)
    {
        ArgumentNullException.ThrowIfNull(serviceQuery);
        ArgumentNullException.ThrowIfNull(serviceStarter);
        // A zero interval is allowed and polls back to back; at least one attempt is required, so
        // a start is always checked once.
        ArgumentOutOfRangeException.ThrowIfLessThan(pollInterval, TimeSpan.Zero);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxPollAttempts, 1);

        _serviceQuery = serviceQuery;
        _serviceStarter = serviceStarter;
        _pollInterval = pollInterval;
        _maxPollAttempts = maxPollAttempts;
    }

    /// <summary>
    /// Example: a stopped service with Manual start is started. A stopped Disabled service returns
    /// RequiresElevation without calling the starter. A running one returns AlreadyRunning with no
    /// start call.
    /// </summary>
    public async Task<SshAgentLifecycleResult> EnsureReadyAsync(
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var initial = QueryAgentService();

        // Exists is a nullable flag: false means the service is absent, null means the query could
        // not tell, and only true continues.
        if (initial.Exists == false)
        {
            return SshAgentLifecycleResult.NotInstalled;
        }

        if (initial.Exists is null)
        {
            return SshAgentLifecycleResult.Failed;
        }
        switch (initial.State)
        {
            case WindowsServiceState.Running:
                return SshAgentLifecycleResult.AlreadyRunning;
            case WindowsServiceState.Stopped:
                break;
            // StartPending, like any other state, is not waited on here and counts as Failed.
            default:
                return SshAgentLifecycleResult.Failed;
        }

        switch (initial.StartType)
        {
            case WindowsServiceStartType.Disabled:
                return SshAgentLifecycleResult.RequiresElevation;
            case WindowsServiceStartType.Automatic or WindowsServiceStartType.Manual:
                break;
            default:
                return SshAgentLifecycleResult.Failed;
        }

        // Last cancellation point before the start request; the starter receives no token.
        cancellationToken.ThrowIfCancellationRequested();
        var startOutcome = StartAgentService();

        switch (startOutcome)
        {
            case WindowsServiceStartOutcome.Started:
                return await WaitUntilRunningAsync(cancellationToken).ConfigureAwait(false);
            // The service came up between the first query and the start call.
            case WindowsServiceStartOutcome.AlreadyRunning:
                return SshAgentLifecycleResult.AlreadyRunning;
            // Both a denial and a disabled report from the starter map to RequiresElevation.
            case WindowsServiceStartOutcome.AccessDenied:
            case WindowsServiceStartOutcome.Disabled:
                return SshAgentLifecycleResult.RequiresElevation;
            default:
                return SshAgentLifecycleResult.Failed;
        }
    }

    private async Task<SshAgentLifecycleResult> WaitUntilRunningAsync(
        CancellationToken cancellationToken)
    {
        // Each pass queries afresh; the loop ends early on Running or on any state other than
        // StartPending.
        for (var attempt = 1; attempt <= _maxPollAttempts; attempt++)
        {
            var result = QueryAgentService();

            // Covers both a vanished service and an indeterminate query.
            if (result.Exists != true)
            {
                return SshAgentLifecycleResult.Failed;
            }

            switch (result.State)
            {
                case WindowsServiceState.Running:
                    return SshAgentLifecycleResult.Started;
                case WindowsServiceState.StartPending:
                    // No delay follows the last attempt, so the loop falls through to Failed at
                    // once.
                    if (attempt < _maxPollAttempts)
                    {
                        // Cancellation during the delay throws out of EnsureReadyAsync instead of
                        // returning a result.
                        await Task.Delay(_pollInterval, cancellationToken)
                            .ConfigureAwait(false);
                    }

                    break;
                default:
                    return SshAgentLifecycleResult.Failed;
            }
        }

        return SshAgentLifecycleResult.Failed;
    }

    /// <summary>
    /// Queries failures are mapped to an indeterminate result to keep this
    /// service from leaking infrastructure exceptions. Operation cancellation is the
    /// one exception: it remains part of the caller's control flow.
    /// </summary>
    private WindowsServiceQueryResult QueryAgentService()
    {
        try
        {
            return _serviceQuery.Query(
                WindowsOpenSshEnvironmentDiagnosticsService.AgentServiceName);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return WindowsServiceQueryResult.Indeterminate;
        }
    }

    /// <summary>
    /// Any starter exception except cancellation becomes Failed, which EnsureReadyAsync reports as
    /// a Failed result.
    /// </summary>
    private WindowsServiceStartOutcome StartAgentService()
    {
        try
        {
            return _serviceStarter.Start(WindowsOpenSshEnvironmentDiagnosticsService.AgentServiceName);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return WindowsServiceStartOutcome.Failed;
        }
    }
}
