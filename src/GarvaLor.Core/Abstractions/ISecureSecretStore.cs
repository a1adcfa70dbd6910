namespace GarvaLor.Core.Abstractions;

/// <summary>Armazenamento protegido de segredos por chave.</summary>
public interface ISecureSecretStore
{
    /// <summary>Protege o segredo e o persiste sob a chave.</summary>
    Task StoreAsync(string key, ReadOnlyMemory<byte> secret, CancellationToken cancellationToken = default);

    /// <summary>Indica se existe segredo armazenado sob a chave.</summary>
    Task<bool> HasSecretAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>Recupera o segredo; chave ausente retorna nulo.</summary>
    Task<byte[]> TryRetrieveAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>Remove a entrada; remover entrada ausente é idempotente.</summary>
    Task DeleteAsync(string key, CancellationToken cancellationToken = default);
}
