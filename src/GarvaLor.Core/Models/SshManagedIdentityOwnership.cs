namespace GarvaLor.Core.Models;

/// <summary>Indica se a identidade no agente foi adicionada por este gerenciamento ou já existia.</summary>

public enum SshManagedIdentityOwnership
{
    /// <summary>
    /// Owned is the zero value, so a default value claims ownership.
    /// </summary>
    Owned,
    PreexistingNotOwned
}
