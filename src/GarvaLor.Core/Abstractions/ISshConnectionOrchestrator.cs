using GarvaLor.Core.Models;

namespace GarvaLor.Core.Abstractions;

/// <summary>Coordenador em processo da orquestração de conexão SSH V1.</summary>
public interface ISshConnectionOrchestrator
{
    Task<SshConnectionPreparationResult> PrepareConnectionAsync(
        SshConnectionTarget target,
        CancellationToken cancellationToken = default);
}
