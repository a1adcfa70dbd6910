using System.ComponentModel;
using System.Diagnostics;
using GarvaLor.Core.Abstractions;
using GarvaLor.Core.Models;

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

/// <summary>
/// Outcome and exit code (-1 unless completed) of one elevated process invocation.
/// </summary>
public sealed record ElevatedProcessResult(ElevatedProcessOutcome Outcome, int ExitCode);

/// <summary>
/// Starts a process through the shell with the <c>runas</c> verb, so Windows asks for administrator
/// consent, and waits for it within the deadline. A declined prompt is <see cref="ElevatedProcessOutcome.Cancelled"/>.
/// </summary>
public sealed class ElevatedProcessRunner : IElevatedProcessRunner
{
    private const int ErrorCancelled = 1223;

    public async Task<ElevatedProcessResult> RunAsync(ProcessStartInfo startInfo, TimeSpan timeout, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(startInfo);
        startInfo.UseShellExecute = true;
        startInfo.Verb = "runas";

        Process? process;
        try
        {
            process = Process.Start(startInfo);
        }
        catch (Win32Exception exception) when (exception.NativeErrorCode == ErrorCancelled)
        {
            return new ElevatedProcessResult(ElevatedProcessOutcome.Cancelled, -1);
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or PlatformNotSupportedException)
        {
            return new ElevatedProcessResult(ElevatedProcessOutcome.StartFailed, -1);
        }

        if (process is null)
        {
            return new ElevatedProcessResult(ElevatedProcessOutcome.StartFailed, -1);
        }

        using (process)
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            deadline.CancelAfter(timeout);
            try
            {
                await process.WaitForExitAsync(deadline.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                return new ElevatedProcessResult(ElevatedProcessOutcome.TimedOut, -1);
            }

            return new ElevatedProcessResult(ElevatedProcessOutcome.Completed, process.ExitCode);
        }
    }
}

/// <summary>
/// Re-runs this program's own executable elevated with <see cref="PrepareArgument"/>, which sets the
/// agent to Manual and starts it. Exit code 0 is success; a declined prompt is Cancelled.
/// </summary>
public sealed class SshAgentElevationLauncher : ISshAgentElevationLauncher
{
    public const string PrepareArgument = "--prepare-ssh-agent";
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromMinutes(2);

    private readonly IElevatedProcessRunner _runner;
    private readonly string? _executablePath;

    public SshAgentElevationLauncher()
        : this(new ElevatedProcessRunner(), Environment.ProcessPath)
    {
    }

    internal SshAgentElevationLauncher(IElevatedProcessRunner runner, string? executablePath)
    {
        ArgumentNullException.ThrowIfNull(runner);
        _runner = runner;
        _executablePath = executablePath;
    }

    public async Task<SshAgentElevationOutcome> RunPreparationAsync(CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(_executablePath))
        {
            return SshAgentElevationOutcome.Failed;
        }

        var result = await _runner.RunAsync(
                new ProcessStartInfo(_executablePath) { Arguments = PrepareArgument },
                DefaultTimeout,
                cancellationToken)
            .ConfigureAwait(false);
        return result switch
        {
            { Outcome: ElevatedProcessOutcome.Completed, ExitCode: 0 } => SshAgentElevationOutcome.Completed,
            { Outcome: ElevatedProcessOutcome.Cancelled } => SshAgentElevationOutcome.Cancelled,
            _ => SshAgentElevationOutcome.Failed,
        };
    }
}
