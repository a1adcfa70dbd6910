/*
 * Health states shown on status cards and colored by the brush converter.
 */
namespace GarvaLor.App.Presentation.ViewModels;

public enum EnvironmentStatus
{
    Unknown = 0,
    NotConfigured = 1,
    Configured = 2,
    Checking = 3,
    Ready = 4,
    Warning = 5,
    Error = 6
}
