using GarvaLor.Core.Models;

namespace GarvaLor.Core.Abstractions;

/// <summary>Avalia e garante a prontidão do agente SSH; alterar o startup exige confirmação explícita.</summary>
public interface ISshAgentReadinessService
{
    Task<SshAgentReadinessStatus> CheckAsync(CancellationToken cancellationToken = default);

    Task<SshAgentReadinessStatus> EnsureReadyAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The startup type may be altered only when confirmStartupChange is true; otherwise no change
    /// is confirmed.
    /// </summary>
    Task<SshAgentReadinessStatus> PrepareWithElevationAsync(
        bool confirmStartupChange,
        CancellationToken cancellationToken = default);
}
