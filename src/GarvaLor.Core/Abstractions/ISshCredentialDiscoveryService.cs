using GarvaLor.Core.Models;

namespace GarvaLor.Core.Abstractions;

/// <summary>Abstração para descoberta segura de credenciais PAM VPN disponíveis para o usuário.</summary>
public interface ISshCredentialDiscoveryService
{
    /// <summary>
    /// Returns the descriptors from which SSH connection targets are resolved.
    /// </summary>
    Task<IReadOnlyList<SshCredentialDescriptor>> GetCredentialsAsync(CancellationToken cancellationToken = default);
}
