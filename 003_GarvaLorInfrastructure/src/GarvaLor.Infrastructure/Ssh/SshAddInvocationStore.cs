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
