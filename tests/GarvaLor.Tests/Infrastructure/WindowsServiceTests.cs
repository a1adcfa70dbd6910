using GarvaLor.Core.Models;
using GarvaLor.Infrastructure.Ssh;
using GarvaLor.Infrastructure.Windows;

namespace GarvaLor.Tests.Infrastructure;

public sealed class WindowsServiceTests
{
    private static (WindowsSshAgentLifecycleService Lifecycle, WindowsSshAgentPreparationService Preparation) Services(FakeScm scm)
    {
        var lifecycle = new WindowsSshAgentLifecycleService(scm, scm, TimeSpan.Zero, 3);
        return (lifecycle, new WindowsSshAgentPreparationService(scm, scm, lifecycle));
    }

    [Fact]
    public async Task LifecycleStartsAStoppedAgentAndReportsWhatItCannotDo()
    {
        foreach (var (scm, expected) in new[]
                 {
                     (new FakeScm(false, WindowsServiceState.Unknown, WindowsServiceStartType.Unknown), SshAgentLifecycleStatus.NotInstalled),
                     (new FakeScm(null, WindowsServiceState.Unknown, WindowsServiceStartType.Unknown), SshAgentLifecycleStatus.Failed),
                     (new FakeScm(true, WindowsServiceState.Running, WindowsServiceStartType.Manual), SshAgentLifecycleStatus.AlreadyRunning),
                     (new FakeScm(true, WindowsServiceState.Stopped, WindowsServiceStartType.Disabled), SshAgentLifecycleStatus.RequiresElevation),
                     (new FakeScm(true, WindowsServiceState.Stopped, WindowsServiceStartType.Unknown), SshAgentLifecycleStatus.Failed),
                     (new FakeScm(true, WindowsServiceState.Stopped, WindowsServiceStartType.Manual) { PendingPolls = 2 }, SshAgentLifecycleStatus.Started),
                     (new FakeScm(true, WindowsServiceState.Stopped, WindowsServiceStartType.Automatic) { PendingPolls = 3 }, SshAgentLifecycleStatus.Failed),
                     (new FakeScm(true, WindowsServiceState.Stopped, WindowsServiceStartType.Manual) { StartOutcome = WindowsServiceStartOutcome.AccessDenied },
                         SshAgentLifecycleStatus.RequiresElevation),
                     (new FakeScm(true, WindowsServiceState.Stopped, WindowsServiceStartType.Manual) { StartOutcome = WindowsServiceStartOutcome.Failed },
                         SshAgentLifecycleStatus.Failed),
                 })
        {
            Assert.Equal(expected, (await Services(scm).Lifecycle.EnsureReadyAsync()).Status);
        }
    }

    [Fact]
    public async Task PreparationSetsADisabledAgentToManualAndStartsIt()
    {
        foreach (var (scm, expected, startType) in new[]
                 {
                     (new FakeScm(false, WindowsServiceState.Unknown, WindowsServiceStartType.Unknown), SshAgentPreparationStatus.NotInstalled, WindowsServiceStartType.Unknown),
                     (new FakeScm(true, WindowsServiceState.Running, WindowsServiceStartType.Automatic), SshAgentPreparationStatus.AlreadyReady, WindowsServiceStartType.Automatic),
                     (new FakeScm(true, WindowsServiceState.Stopped, WindowsServiceStartType.Manual), SshAgentPreparationStatus.Prepared, WindowsServiceStartType.Manual),
                     (new FakeScm(true, WindowsServiceState.Running, WindowsServiceStartType.Disabled), SshAgentPreparationStatus.Prepared, WindowsServiceStartType.Manual),
                     (new FakeScm(true, WindowsServiceState.Stopped, WindowsServiceStartType.Disabled), SshAgentPreparationStatus.Prepared, WindowsServiceStartType.Manual),
                     (new FakeScm(true, WindowsServiceState.Stopped, WindowsServiceStartType.Disabled) { ConfigureOutcome = WindowsServiceConfigureOutcome.AccessDenied },
                         SshAgentPreparationStatus.AccessDenied, WindowsServiceStartType.Disabled),
                     (new FakeScm(true, WindowsServiceState.Stopped, WindowsServiceStartType.Disabled) { StartOutcome = WindowsServiceStartOutcome.AccessDenied },
                         SshAgentPreparationStatus.AccessDenied, WindowsServiceStartType.Manual),
                     (new FakeScm(true, WindowsServiceState.Paused, WindowsServiceStartType.Manual), SshAgentPreparationStatus.Failed, WindowsServiceStartType.Manual),
                 })
        {
            Assert.Equal(expected, (await Services(scm).Preparation.PrepareAsync()).Status);
            Assert.Equal(startType, scm.StartType);
        }
    }

    /// <summary>In-memory Service Control Manager holding one service.</summary>
    private sealed class FakeScm(bool? exists, WindowsServiceState state, WindowsServiceStartType startType)
        : IWindowsServiceQuery, IWindowsServiceStarter, IWindowsServiceConfigurator
    {
        public WindowsServiceState State { get; private set; } = state;

        public WindowsServiceStartType StartType { get; private set; } = startType;

        public int PendingPolls { get; set; }

        public WindowsServiceStartOutcome StartOutcome { get; set; } = WindowsServiceStartOutcome.Started;

        public WindowsServiceConfigureOutcome ConfigureOutcome { get; set; } = WindowsServiceConfigureOutcome.Changed;

        public WindowsServiceQueryResult Query(string serviceName)
        {
            Assert.Equal("ssh-agent", serviceName);
            if (State == WindowsServiceState.StartPending && PendingPolls-- <= 0)
            {
                State = WindowsServiceState.Running;
            }

            return exists is null ? WindowsServiceQueryResult.Indeterminate : new WindowsServiceQueryResult(exists, State, StartType);
        }

        public WindowsServiceStartOutcome Start(string serviceName)
        {
            if (StartOutcome == WindowsServiceStartOutcome.Started)
            {
                State = WindowsServiceState.StartPending;
            }

            return StartOutcome;
        }

        public WindowsServiceConfigureOutcome SetManualStartType(string serviceName)
        {
            if (ConfigureOutcome == WindowsServiceConfigureOutcome.Changed)
            {
                StartType = WindowsServiceStartType.Manual;
            }

            return ConfigureOutcome;
        }
    }
}
