using GarvaLor.Core.Models;

namespace GarvaLor.Core.Abstractions;

/// <summary>Abstração do ponto de elevação explícita; retorna um resultado já sanitizado.</summary>

public interface ISshAgentElevationLauncher
{
    /// <summary>
    /// Callers must handle Cancelled apart from Failed, since readiness has a distinct
    /// ElevationCancelled.
    /// </summary>
    Task<SshAgentElevationOutcome> RunPreparationAsync(CancellationToken cancellationToken = default);
}
