/*
 * Splits PAM setup into two parts. A configuration service loads state and saves a base URL,
 * client id and secret, reporting a connection validation result. A store only loads and saves
 * PamConnectionSettings.
 */
using GarvaLor.Core.Models;

namespace GarvaLor.Core.Abstractions;

/// <summary>Serviço de configuração/validação do PAM.</summary>
public interface IPamConfigurationService
{
    Task<PamConfigurationState> LoadAsync(CancellationToken cancellationToken = default);

    Task<PamConnectionValidationResult> SaveAsync(
        string baseUrl,
        string clientId,
        string clientSecret,
        CancellationToken cancellationToken = default);
}

/// <summary>Persistência das configurações comuns do PAM.</summary>
public interface IPamConfigurationStore
{
    Task<PamConnectionSettings> LoadAsync(CancellationToken cancellationToken = default);

    Task SaveAsync(PamConnectionSettings settings, CancellationToken cancellationToken = default);
}
