/*
 * Describes a partly failed SSH connection cleanup. Each failure names its stage, either agent
 * identity or config entry, and may carry an agent or config failure code. The exception also
 * counts how many credentials failed, and its message says the cleanup may be retried.
 */
namespace GarvaLor.Core.Exceptions;

public enum SshConnectionCleanupStage
{
    AgentIdentity,
    ConfigEntry
}

/// <summary>Falha de limpeza padronizada, sem IDs brutos de identidade/credencial.</summary>
public sealed record SshConnectionCleanupFailure(
    SshConnectionCleanupStage Stage,
    SshAgentOperationFailure? AgentFailure = null,
    SshClientConfigurationFailure? ConfigFailure = null);

/// <summary>Sucessos independentes ficam aplicados; somente falhas permanecem pendentes.</summary>

public sealed class SshConnectionCleanupException : Exception
{
    public SshConnectionCleanupException(
        int failedCredentialCount,
        IReadOnlyList<SshConnectionCleanupFailure> failures)
        : base("Não foi possível concluir a limpeza da conexão SSH; ela pode ser tentada novamente.")
    {
        // A count below 1, a null list or an empty list is rejected, so every instance reports at
        // least one failed credential and at least one failure.
        ArgumentOutOfRangeException.ThrowIfLessThan(failedCredentialCount, 1);
        ArgumentNullException.ThrowIfNull(failures);
        if (failures.Count == 0)
        {
            throw new ArgumentException("Deve haver ao menos uma falha de limpeza.", nameof(failures));
        }

        FailedCredentialCount = failedCredentialCount;
        // The collection expression builds a new collection, so later changes to the caller's list
        // do not change Failures.
        Failures = [.. failures];
    }

    public int FailedCredentialCount { get; }

    public IReadOnlyList<SshConnectionCleanupFailure> Failures { get; }
}
