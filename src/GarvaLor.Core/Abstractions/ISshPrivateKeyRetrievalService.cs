using GarvaLor.Core.Models;

namespace GarvaLor.Core.Abstractions;

/// <summary>Abstração para recuperar material lógico de conexão SSH.</summary>
public interface ISshPrivateKeyRetrievalService
{
    /// <summary>
    /// Returns the material alone; use RetrieveKeyPairAsync to get the result type
    /// AddManagedIdentityAsync takes.
    /// </summary>
    Task<SshPrivateKeyMaterial> RetrievePrivateKeyAsync(string credentialId, CancellationToken cancellationToken = default);

    // Busca o par de chaves da credencial para entregá-lo ao gestor de identidades do ssh-agent.
    Task<SshPrivateKeyRetrievalResult> RetrieveKeyPairAsync(
        string credentialId,
        CancellationToken cancellationToken = default);
}
