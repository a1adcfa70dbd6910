using GarvaLor.Core.Models;

namespace GarvaLor.Core.Abstractions;

/// <summary>Coordenador em processo da orquestração de conexão SSH.</summary>
public interface ISshConnectionOrchestrator
{
    /// <summary>
    /// Yields the agent identity, alias and ownership that a connection lease records.
    /// </summary>
    Task<SshConnectionPreparationResult> PrepareConnectionAsync(
        SshConnectionTarget target,
        CancellationToken cancellationToken = default);
}
