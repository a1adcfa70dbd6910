using System.Security.Cryptography;

namespace GarvaLor.Infrastructure.Ssh;

/// <summary>
/// Operation selected by a bounded internal <c>ssh-add.exe</c> invocation.
/// </summary>
public enum SshAddOperation
{
    AddIdentity,
    RemoveIdentity,
}

/// <summary>
/// Outcome of one bounded internal <c>ssh-add.exe</c> invocation.
/// </summary>
public enum SshAddRunOutcome { Completed, StartFailed, TimedOut }

/// <summary>
/// Runs one internal <c>ssh-add.exe</c> invocation within a bounded timeout.
/// </summary>
public interface ISshAddProcessRunner
{
    Task<SshAddRunResult> RunAsync(SshAddInvocation invocation, TimeSpan timeout, CancellationToken cancellationToken);
}

/// <summary>
/// Outcome of a bounded listing of the agent's public identities.
/// </summary>
public enum SshAgentPublicKeyListOutcome { Listed, StartFailed, TimedOut, Failed }

/// <summary>
/// Lists public identities from the Authentication Agent through the given <c>ssh-add.exe</c>.
/// </summary>
public interface ISshAgentPublicKeyLister
{
    Task<SshAgentPublicKeyListResult> ListAsync(string sshAddPath, TimeSpan timeout, CancellationToken cancellationToken);
}

/// <summary>
/// One internal <c>ssh-add.exe</c> invocation: the executable, the identity file and the operation.
/// </summary>
public sealed record SshAddInvocation(string SshAddPath, string IdentityFilePath, SshAddOperation Operation);

/// <summary>
/// Outcome and exit code (-1 when the process did not complete) of one <c>ssh-add.exe</c> run.
/// </summary>
public sealed record SshAddRunResult(SshAddRunOutcome Outcome, int ExitCode);

/// <summary>
/// Normalized public keys listed by the agent; null unless <see cref="Outcome"/> is Listed.
/// </summary>
public sealed record SshAgentPublicKeyListResult(SshAgentPublicKeyListOutcome Outcome, IReadOnlySet<string>? PublicKeys);
