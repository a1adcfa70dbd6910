/*
 * Lists the SSH identities available to the caller and retrieves the private key material for one
 * identity by its id.
 */
using GarvaLor.Core.Models;

namespace GarvaLor.Core.Abstractions;

public interface ISshCredentialProvider
{
    Task<IReadOnlyList<SshIdentity>> ListAvailableIdentitiesAsync(CancellationToken cancellationToken = default);

    Task<SshPrivateKeyMaterial> RetrievePrivateKeyAsync(string identityId, CancellationToken cancellationToken = default);
}
