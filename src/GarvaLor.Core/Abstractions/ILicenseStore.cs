namespace GarvaLor.Core.Abstractions;

// Armazenamento opaco do arquivo de licença: o store só carrega e armazena bytes.
public interface ILicenseStore
{
    /// <summary>
    /// Returns raw bytes; decoding and signature checks are left to LicenseValidator.
    /// </summary>
    Task<byte[]> LoadAsync(CancellationToken cancellationToken = default);

    Task SaveAsync(byte[] content, CancellationToken cancellationToken = default);
}
