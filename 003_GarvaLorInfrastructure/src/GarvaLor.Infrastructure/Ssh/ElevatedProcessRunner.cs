using System.Diagnostics;

namespace GarvaLor.Infrastructure.Ssh;

/// <summary>
/// Outcome of one elevated process invocation.
/// </summary>
public enum ElevatedProcessOutcome
{
    Completed,
    Cancelled,
    StartFailed,
    TimedOut,
}

/// <summary>
/// Runs one elevated process invocation within a deadline. Abstracted so commands are tested
/// without real elevation.
/// </summary>
public interface IElevatedProcessRunner
{
    Task<ElevatedProcessResult> RunAsync(ProcessStartInfo startInfo, TimeSpan timeout, CancellationToken cancellationToken);
}
