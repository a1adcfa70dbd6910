namespace GarvaLor.Core.Models;

/// <summary>Resultado já sanitizado da elevação; conclusão, cancelamento e erro ficam distintos.</summary>

public enum SshAgentElevationOutcome
{
    /// <summary>
    /// Cancelled is kept separate so that a user refusal is not reported as Failed.
    /// </summary>
    Completed,
    Cancelled,
    Failed
}
