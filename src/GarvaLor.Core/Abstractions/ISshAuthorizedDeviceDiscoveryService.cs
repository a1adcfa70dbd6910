using GarvaLor.Core.Models;

namespace GarvaLor.Core.Abstractions;

/// <summary>Abstração para descoberta segura de fingerprints autorizados PAM VPN, sem leitura de chaves OpenSSH.</summary>
public interface ISshAuthorizedDeviceDiscoveryService
{
    /// <summary>
    /// Returns a read-only list of descriptors, from which the connection rows are built.
    /// </summary>
    Task<IReadOnlyList<SshAuthorizedDeviceDescriptor>> GetAuthorizedDevicesAsync(
        CancellationToken cancellationToken = default);
}
