/*
 * Runs ssh-add as a child process for three uses: adding an identity file, removing one with -d,
 * and listing loaded keys with -L. Both public classes go through SshAddProcess.RunAsync. That
 * method starts the process without a shell, closes stdin, reads stdout and stderr concurrently
 * and enforces a timeout. The runner keeps only the outcome and exit code, while the lister turns
 * stdout into a set of normalized public keys.
 */
using System.ComponentModel;
using System.Diagnostics;
using GarvaLor.Core.Models;

namespace GarvaLor.Infrastructure.Ssh;

/// <summary>
/// Runs <c>ssh-add &lt;file&gt;</c> or <c>ssh-add -d &lt;file.pub&gt;</c> without a shell or window,
/// with stdin closed. The output is drained but never surfaced.
/// </summary>
public sealed class SshAddProcessRunner : ISshAddProcessRunner
{
    public async Task<SshAddRunResult> RunAsync(SshAddInvocation invocation, TimeSpan timeout, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(invocation);
        // The add and remove forms differ only by the -d flag; any operation other than
        // RemoveIdentity adds the file.
        string[] arguments = invocation.Operation == SshAddOperation.RemoveIdentity
            ? ["-d", invocation.IdentityFilePath]
            : [invocation.IdentityFilePath];
        var (outcome, exitCode, _) = await SshAddProcess.RunAsync(invocation.SshAddPath, arguments, timeout, cancellationToken)
            .ConfigureAwait(false);
        return new SshAddRunResult(outcome, exitCode);
    }
}

/// <summary>
/// Lists the agent's identities with <c>ssh-add -L</c>; every line is normalized with
/// <see cref="SshPublicKeyFormat"/>. Exit code 1 means the agent has no identities.
/// </summary>
public sealed class SshAddPublicKeyLister : ISshAgentPublicKeyLister
{
    public async Task<SshAgentPublicKeyListResult> ListAsync(string sshAddPath, TimeSpan timeout, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sshAddPath);
        var (outcome, exitCode, output) = await SshAddProcess.RunAsync(sshAddPath, ["-L"], timeout, cancellationToken)
            .ConfigureAwait(false);
        return (outcome, exitCode) switch
        {
            (SshAddRunOutcome.StartFailed, _) => new(SshAgentPublicKeyListOutcome.StartFailed, null),
            (SshAddRunOutcome.TimedOut, _) => new(SshAgentPublicKeyListOutcome.TimedOut, null),
            (_, 0) => new(SshAgentPublicKeyListOutcome.Listed, output
                .Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(line => SshPublicKeyFormat.TryNormalize(line, out var key) ? key : null)
                .OfType<string>()
                .ToHashSet(StringComparer.Ordinal)),
            (_, 1) => new(SshAgentPublicKeyListOutcome.Listed, new HashSet<string>(StringComparer.Ordinal)),
            _ => new(SshAgentPublicKeyListOutcome.Failed, null),
        };
    }
}

internal static class SshAddProcess
{
    public static async Task<(SshAddRunOutcome Outcome, int ExitCode, string Output)> RunAsync(
        string fileName,
        IEnumerable<string> arguments,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        // All three streams are redirected; stdin is redirected so it can be closed at once,
        // leaving ssh-add nothing to wait on.
        var startInfo = new ProcessStartInfo(fileName)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // ArgumentList passes each argument separately, so an identity path with spaces needs no
        // quoting.
        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        using var process = new Process { StartInfo = startInfo };
        try
        {
            if (!process.Start())
            {
                return (SshAddRunOutcome.StartFailed, -1, string.Empty);
            }
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or PlatformNotSupportedException)
        {
            return (SshAddRunOutcome.StartFailed, -1, string.Empty);
        }

        process.StandardInput.Close();
        // Both streams are read at once and without the caller's token, so a full pipe cannot
        // stall the process, and the reads end once the process exits or is killed.
        var output = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
        var error = process.StandardError.ReadToEndAsync(CancellationToken.None);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The linked source fires on the caller's token or when the timeout passes.
        deadline.CancelAfter(timeout);
        try
        {
            await process.WaitForExitAsync(deadline.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // The process tree is killed in both cases. A caller cancellation is then rethrown,
            // and only an expired timeout becomes TimedOut.
            process.Kill(entireProcessTree: true);
            cancellationToken.ThrowIfCancellationRequested();
            return (SshAddRunOutcome.TimedOut, -1, string.Empty);
        }

        // Waits for both readers so the returned output is complete; stderr is read only to keep
        // its pipe drained.
        await Task.WhenAll(output, error).ConfigureAwait(false);
        return (SshAddRunOutcome.Completed, process.ExitCode, output.Result);
    }
}
