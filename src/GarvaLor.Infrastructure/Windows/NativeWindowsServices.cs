/*
 * Wraps Windows service control for three tasks: reading a service's state and start type,
 * starting it, and switching it to demand start. Query and start go through ServiceController and
 * turn its exceptions into result values. The configurator calls advapi32 directly: it opens the
 * service control manager, then the service, then changes the configuration, and closes both
 * handles in reverse order. NativeServiceErrors holds the Win32 codes all three map; it reads them
 * from the Win32Exception that ServiceController wraps in InvalidOperationException. None of the
 * classes keep state between calls.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace GarvaLor.Infrastructure.Windows;

/// <summary>
/// Queries a service through <see cref="ServiceController"/>. A missing service is reported as
/// not existing; any other failure is indeterminate.
/// </summary>
public sealed class NativeWindowsServiceQuery : IWindowsServiceQuery
{
    public WindowsServiceQueryResult Query(string serviceName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serviceName);
        try
        {
            // Constructing the controller does not check the name; a missing service first throws
            // on the StartType or Status read below.
            using var controller = new ServiceController(serviceName);
            // Boot and System start modes have no counterpart here and map to Unknown.
            var startType = controller.StartType switch
            {
                ServiceStartMode.Automatic => WindowsServiceStartType.Automatic,
                ServiceStartMode.Manual => WindowsServiceStartType.Manual,
                ServiceStartMode.Disabled => WindowsServiceStartType.Disabled,
                _ => WindowsServiceStartType.Unknown,
            };

            // ServiceControllerStatus values match WindowsServiceState (Stopped = 1 ... Paused = 7).
            return new WindowsServiceQueryResult(true, (WindowsServiceState)(int)controller.Status, startType);
        }
        catch (InvalidOperationException exception)
            when (NativeServiceErrors.Code(exception) == NativeServiceErrors.ServiceDoesNotExist)
        {
            // Only error 1060 yields "does not exist". This filtered catch must stay ahead of the
            // broader one below, or a missing service would become Indeterminate.
            return new WindowsServiceQueryResult(false, WindowsServiceState.Unknown, WindowsServiceStartType.Unknown);
        }
        catch (Exception exception) when (exception is InvalidOperationException or Win32Exception or PlatformNotSupportedException)
        {
            // Other InvalidOperationException codes (for example access denied), Win32Exception
            // and PlatformNotSupportedException all give Indeterminate rather than a guess.
            return WindowsServiceQueryResult.Indeterminate;
        }
    }
}

/// <summary>
/// Starts a service through <see cref="ServiceController"/>; the caller polls for Running.
/// </summary>
public sealed class NativeWindowsServiceStarter : IWindowsServiceStarter
{
    public WindowsServiceStartOutcome Start(string serviceName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serviceName);
        try
        {
            using var controller = new ServiceController(serviceName);
            // Status is read once. If the service starts between this read and Start, the call
            // fails with 1056, which the catch maps back to AlreadyRunning.
            if (controller.Status == ServiceControllerStatus.Running)
            {
                return WindowsServiceStartOutcome.AlreadyRunning;
            }

            // No wait follows, so Started means the start request was accepted, not that the
            // service is Running.
            controller.Start();
            return WindowsServiceStartOutcome.Started;
        }
        catch (InvalidOperationException exception)
        {
            // The wrapped Win32 code decides the outcome; for example, 1058 gives Disabled. An
            // exception with no Win32Exception inside has a null code and gives Failed.
            return NativeServiceErrors.Code(exception) switch
            {
                NativeServiceErrors.AccessDenied => WindowsServiceStartOutcome.AccessDenied,
                NativeServiceErrors.ServiceDisabled => WindowsServiceStartOutcome.Disabled,
                NativeServiceErrors.ServiceDoesNotExist => WindowsServiceStartOutcome.NotFound,
                NativeServiceErrors.ServiceAlreadyRunning => WindowsServiceStartOutcome.AlreadyRunning,
                _ => WindowsServiceStartOutcome.Failed,
            };
        }
        catch (Exception exception) when (exception is Win32Exception or PlatformNotSupportedException)
        {
            return WindowsServiceStartOutcome.Failed;
        }
    }
}

/// <summary>
/// Sets a service to manual start with <c>ChangeServiceConfig</c>; nothing else is changed.
/// </summary>
public sealed class NativeWindowsServiceConfigurator : IWindowsServiceConfigurator
{
    /// <summary>
    /// The manager is opened with connect rights only and the service with change-config rights
    /// only. ServiceNoChange keeps the service type and error control as they are, and
    /// ServiceDemandStart is the manual start type.
    /// </summary>
    private const uint ScManagerConnect = 0x0001;
    private const uint ServiceChangeConfig = 0x0002;
    private const uint ServiceNoChange = 0xFFFFFFFF;
    private const uint ServiceDemandStart = 0x00000003;

    public WindowsServiceConfigureOutcome SetManualStartType(string serviceName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serviceName);
        // Checked before any P/Invoke, so on other platforms the method returns Failed instead of
        // throwing DllNotFoundException.
        if (!OperatingSystem.IsWindows())
        {
            return WindowsServiceConfigureOutcome.Failed;
        }

        var manager = OpenSCManager(null, null, ScManagerConnect);
        if (manager == IntPtr.Zero)
        {
            // GetLastPInvokeError reads the error saved by SetLastError = true, so it has to run
            // before any other P/Invoke call.
            return MapError(Marshal.GetLastPInvokeError());
        }

        try
        {
            var service = OpenService(manager, serviceName, ServiceChangeConfig);
            if (service == IntPtr.Zero)
            {
                return MapError(Marshal.GetLastPInvokeError());
            }

            try
            {
                // The null strings and IntPtr.Zero tag leave the binary path, load-order group,
                // tag, dependencies, account, password and display name unchanged; only the start
                // type is set.
                return ChangeServiceConfig(service, ServiceNoChange, ServiceDemandStart, ServiceNoChange,
                        null, null, IntPtr.Zero, null, null, null, null)
                    ? WindowsServiceConfigureOutcome.Changed
                    : MapError(Marshal.GetLastPInvokeError());
            }
            finally
            {
                // MapError and GetLastPInvokeError are evaluated before this finally runs, so
                // closing the handle cannot overwrite the error code being mapped.
                CloseServiceHandle(service);
            }
        }
        finally
        {
            CloseServiceHandle(manager);
        }
    }

    /// <summary>
    /// Only access denied and a missing service get outcomes of their own; a disabled service or
    /// any other code gives Failed.
    /// </summary>
    private static WindowsServiceConfigureOutcome MapError(int error) => error switch
    {
        NativeServiceErrors.AccessDenied => WindowsServiceConfigureOutcome.AccessDenied,
        NativeServiceErrors.ServiceDoesNotExist => WindowsServiceConfigureOutcome.NotFound,
        _ => WindowsServiceConfigureOutcome.Failed,
    };

    [DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenSCManager(string? machineName, string? databaseName, uint desiredAccess);

    [DllImport("advapi32.dll", EntryPoint = "OpenServiceW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenService(IntPtr manager, string serviceName, uint desiredAccess);

    [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfigW", SetLastError = true, CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ChangeServiceConfig(
        IntPtr service,
        uint serviceType,
        uint startType,
        uint errorControl,
        string? binaryPathName,
        string? loadOrderGroup,
        IntPtr tagId,
        string? dependencies,
        string? serviceStartName,
        string? password,
        string? displayName);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseServiceHandle(IntPtr handle);
}

/// <summary>
/// Win32 system error codes shared by the three classes; Code returns null when the
/// InvalidOperationException has no Win32Exception inside it.
/// </summary>
internal static class NativeServiceErrors
{
    public const int AccessDenied = 5;
    public const int ServiceAlreadyRunning = 1056;
    public const int ServiceDisabled = 1058;
    public const int ServiceDoesNotExist = 1060;

    public static int? Code(InvalidOperationException exception) =>
        (exception.InnerException as Win32Exception)?.NativeErrorCode;
}
