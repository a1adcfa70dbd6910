using GarvaLor.Core.Models;

namespace GarvaLor.Core.Abstractions;

/// <summary>Abstração da preparação do agente SSH.</summary>

public interface ISshAgentPreparationService
{
    /// <summary>
    /// Unlike PrepareWithElevationAsync, this takes no startup-change confirmation flag.
    /// </summary>
    Task<SshAgentPreparationResult> PrepareAsync(CancellationToken cancellationToken = default);
}
