using GarvaLor.Core.Models;

namespace GarvaLor.Core.Abstractions;

/// <summary>Coordenador em processo do ssh-agent e do alias temporário de config por conexão.</summary>
public interface ISshConnectionSessionManager
{
    /// <summary>
    /// Each lease ties an agent identity to a temporary config alias for one connection.
    /// </summary>
    Task<SshConnectionLease> AcquireAsync(
        SshConnectionTarget target,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Cleanup failures surface as SshConnectionCleanupException; successful steps stay applied and
    /// the rest can be retried.
    /// </summary>
    Task ReleaseAllAsync(CancellationToken cancellationToken = default);
}
