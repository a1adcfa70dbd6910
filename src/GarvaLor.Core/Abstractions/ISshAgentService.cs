using GarvaLor.Core.Models;

namespace GarvaLor.Core.Abstractions;

/// <summary>Adapta operações nativas do ssh-agent.</summary>
public interface ISshAgentService
{
    /// <summary>
    /// Returns only a bool; SshAgentServiceState.Unknown is never treated as available.
    /// </summary>
    Task<bool> IsAgentRunningAsync(CancellationToken cancellationToken = default);
    /// <summary>Adiciona uma chave em memória ao agente, com tempo de vida opcional.</summary>
    Task AddIdentityAsync(SshPrivateKeyMaterial privateKey, TimeSpan? lifetime = null, CancellationToken cancellationToken = default);
    /// <summary>Adiciona uma identidade gerenciada e informa se ela já existia no agente.</summary>
    Task<SshManagedIdentityOwnership> AddManagedIdentityAsync(SshPrivateKeyRetrievalResult key, CancellationToken cancellationToken = default);
    /// <summary>Remove uma identidade gerenciada do agente.</summary>
    Task RemoveManagedIdentityAsync(string identityId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns ids in the form RemoveManagedIdentityAsync takes; identities marked
    /// PreexistingNotOwned were not added by this management.
    /// </summary>
    Task<IReadOnlyList<string>> ListManagedIdentityIdsAsync(CancellationToken cancellationToken = default);
}
