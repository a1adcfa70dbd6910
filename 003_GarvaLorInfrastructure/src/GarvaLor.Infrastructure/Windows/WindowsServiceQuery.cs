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
