namespace GarvaLor.Core.Abstractions;

/// <summary>Acesso explícito ao segredo de cliente do PAM.</summary>
public interface IPamClientSecretAccessor
{
    /// <summary>
    /// The secret comes back as raw bytes, unlike the string IPamConfigurationService.SaveAsync
    /// accepts.
    /// </summary>
    Task<byte[]> TryGetClientSecretAsync(CancellationToken cancellationToken = default);
}
