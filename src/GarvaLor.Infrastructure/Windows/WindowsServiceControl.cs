namespace GarvaLor.Infrastructure.Windows;

/// <summary>
/// Outcome of setting a Windows service's start type through the Service Control Manager.
/// </summary>
public enum WindowsServiceConfigureOutcome
{
    /// <summary>The service is now manual start.</summary>
    Changed,
    /// <summary>Access to the service or its configuration was denied.</summary>
    AccessDenied,
    /// <summary>The service or Service Control Manager was not found.</summary>
    NotFound,
    /// <summary>Any other failure.</summary>
    Failed,
}

/// <summary>
/// Changes a service's configured start type through the Service Control Manager.
/// </summary>
public interface IWindowsServiceConfigurator
{
    /// <summary>
    /// Sets the named service to manual start.
    /// </summary>
    WindowsServiceConfigureOutcome SetManualStartType(string serviceName);
}

/// <summary>
/// Starts a Windows service through the Service Control Manager.
/// </summary>
public interface IWindowsServiceStarter
{
    /// <summary>
    /// Starts the named service.
    /// </summary>
    WindowsServiceStartOutcome Start(string serviceName);
}

/// <summary>
/// Outcome of starting a Windows service through the Service Control Manager.
/// </summary>
public enum WindowsServiceStartOutcome
{
    /// <summary>
    /// Started means the SCM accepted the start request. It does not mean the service has reached
    /// Running.
    /// </summary>
    Started,
    /// <summary>
    /// Also returned when Start fails with error 1056.
    /// </summary>
    AlreadyRunning,
    AccessDenied,
    /// <summary>
    /// Returned when the start is refused because the start type is Disabled.
    /// </summary>
    Disabled,
    NotFound,
    Failed,
}
