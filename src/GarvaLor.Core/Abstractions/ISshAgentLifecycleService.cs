using GarvaLor.Core.Models;

namespace GarvaLor.Core.Abstractions;

/// <summary>Abstração para garantir prontidão do agente SSH.</summary>
public interface ISshAgentLifecycleService
{
    /// <summary>
    /// Returns a lifecycle result, unlike ISshAgentReadinessService.EnsureReadyAsync, which returns
    /// a status enum.
    /// </summary>
    Task<SshAgentLifecycleResult> EnsureReadyAsync(CancellationToken cancellationToken = default);
}
