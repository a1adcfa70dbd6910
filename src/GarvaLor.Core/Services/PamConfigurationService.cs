/*
 * Checks and saves the PAM connection settings. The URL and client ID go to the configuration
 * store, and the client secret goes to a separate secret store under one fixed key. LoadAsync
 * reports only whether a secret exists, never its value; TryGetClientSecretAsync is the path that
 * reads it back. SaveAsync collects every validation error before writing anything, so a save that
 * fails validation changes neither store.
 */
using System.Text;
using GarvaLor.Core.Abstractions;
using GarvaLor.Core.Models;

namespace GarvaLor.Core.Services;

/// <summary>
/// Valida e persiste a configuração do PAM: URL e Client ID no store comum, Client Secret no
/// armazenamento protegido. O segredo nunca volta à tela; só o autenticador o lê.
/// </summary>
public sealed class PamConfigurationService : IPamConfigurationService, IPamClientSecretAccessor
{
    private const string ClientSecretKey = "GarvaLor.Pam.ClientSecret";

    private readonly IPamConfigurationStore _configurationStore;
    private readonly ISecureSecretStore _secretStore;

    public PamConfigurationService(IPamConfigurationStore configurationStore, ISecureSecretStore secretStore)
    {
        ArgumentNullException.ThrowIfNull(configurationStore);
        ArgumentNullException.ThrowIfNull(secretStore);
        _configurationStore = configurationStore;
        _secretStore = secretStore;
    }

    public async Task<PamConfigurationState> LoadAsync(CancellationToken cancellationToken = default)
    {
        var settings = await _configurationStore.LoadAsync(cancellationToken).ConfigureAwait(false);
        var hasSecret = await _secretStore.HasSecretAsync(ClientSecretKey, cancellationToken).ConfigureAwait(false);
        return new PamConfigurationState(settings, hasSecret);
    }

    public async Task<PamConnectionValidationResult> SaveAsync(
        string baseUrl,
        string clientId,
        string clientSecret,
        CancellationToken cancellationToken = default)
    {
        var errors = new List<string>();
        // Only absolute http or https URLs pass; for example, a bare host name without a scheme or
        // an ftp URL fails. The trimmed value is the one stored.
        if (!Uri.TryCreate(baseUrl?.Trim(), UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            errors.Add("Informe uma URL válida do PAM (http ou https).");
        }

        if (string.IsNullOrWhiteSpace(clientId))
        {
            errors.Add("Informe o Client ID.");
        }

        // A blank secret means the stored one is kept; this is an error only when no secret is
        // stored yet.
        var keepStoredSecret = string.IsNullOrWhiteSpace(clientSecret);
        if (keepStoredSecret
            && !await _secretStore.HasSecretAsync(ClientSecretKey, cancellationToken).ConfigureAwait(false))
        {
            errors.Add("Informe o Client Secret.");
        }

        if (errors.Count > 0)
        {
            return PamConnectionValidationResult.Failure(errors);
        }

        // uri is non-null here, because a failed parse added an error and returned above. The
        // settings are written before the secret, so a failure while storing the secret leaves the
        // new URL and client ID saved.
        await _configurationStore.SaveAsync(new PamConnectionSettings(uri!, clientId.Trim()), cancellationToken)
            .ConfigureAwait(false);
        if (!keepStoredSecret)
        {
            // The UTF-8 copy of the secret is zeroed in the finally block, whether or not storing
            // succeeds.
            var secret = Encoding.UTF8.GetBytes(clientSecret);
            try
            {
                await _secretStore.StoreAsync(ClientSecretKey, secret, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                Array.Clear(secret);
            }
        }

        return PamConnectionValidationResult.Success();
    }

    public Task<byte[]> TryGetClientSecretAsync(CancellationToken cancellationToken = default) =>
        _secretStore.TryRetrieveAsync(ClientSecretKey, cancellationToken);
}
