using GarvaLor.Core.Models;

namespace GarvaLor.Core.Abstractions;

/// <summary>Port do config adapter de aliases Host; operações transacionais preservam o resto do arquivo byte a byte.</summary>
public interface ISshClientConfigurationService
{
    Task<bool> HostEntryExistsAsync(string hostAlias, CancellationToken cancellationToken = default);

    /// <summary>
    /// Replaces the alias block if present, otherwise adds it; the rest of the file stays
    /// byte-identical.
    /// </summary>
    Task UpsertHostEntryAsync(SshHostConfiguration configuration, CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes only this alias block.
    /// </summary>
    Task RemoveHostEntryAsync(string hostAlias, CancellationToken cancellationToken = default);
}
