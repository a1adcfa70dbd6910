namespace GarvaLor.Infrastructure.Windows;

/// <summary>
/// Queries a Windows service's existence, state, and start mode.
/// </summary>
public interface IWindowsServiceQuery
{
    /// <summary>
    /// Queries the named service. Never mutates service state.
    /// </summary>
    WindowsServiceQueryResult Query(string serviceName);
}

/// <summary>
/// Service state as the Service Control Manager reports it; <see cref="Unknown"/> when it could not be read.
/// </summary>
public enum WindowsServiceState
{
    /// <summary>
    /// Unknown is zero, so Stopped through Paused line up with ServiceControllerStatus for the
    /// numeric cast.
    /// </summary>
    Unknown,
    Stopped,
    StartPending,
    StopPending,
    Running,
    ContinuePending,
    PausePending,
    Paused,
}

/// <summary>
/// Configured start type of a Windows service.
/// </summary>
public enum WindowsServiceStartType
{
    /// <summary>
    /// Unknown also covers Boot, System and any other unmapped start mode.
    /// </summary>
    Unknown,
    Automatic,
    Manual,
    Disabled,
}

/// <summary>
/// Result of a service query. <see cref="Exists"/> is null when existence could not be determined.
/// </summary>
public sealed record WindowsServiceQueryResult(bool? Exists, WindowsServiceState State, WindowsServiceStartType StartType)
{
    /// <summary>
    /// Shared instance. Its null Exists means the service state could not be read, not that the
    /// service is absent.
    /// </summary>
    public static WindowsServiceQueryResult Indeterminate { get; } =
        new(null, WindowsServiceState.Unknown, WindowsServiceStartType.Unknown);
}
