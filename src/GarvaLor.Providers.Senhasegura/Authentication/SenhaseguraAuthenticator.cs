/*
 * Gets an OAuth2 client-credentials token from the PAM and caches one token per instance. Each
 * call reloads the settings and the client secret and builds a scope string from the base URL, the
 * client ID and a SHA-256 of the secret. It returns the cached token when that scope matches and
 * the renewal time has not passed; otherwise it posts the form and stores the new token. A
 * one-slot semaphore stops concurrent callers from requesting tokens at the same time, and the
 * secret bytes are zeroed before the method returns.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GarvaLor.Core.Abstractions;

namespace GarvaLor.Providers.Senhasegura.Authentication;

/// <summary>Obtém o token OAuth2 (client_credentials) da API A2A do PAM.</summary>
public interface ISenhaseguraAuthenticator
{
    Task<string> GetAccessTokenAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// <c>POST {BaseUrl}/iso/oauth2/token</c> com Client ID e Client Secret salvos. O token é
/// reutilizado, para as mesmas URL, Client ID e segredo, até pouco antes de expirar.
/// </summary>
public sealed class SenhaseguraAuthenticator : ISenhaseguraAuthenticator
{
    /// <summary>
    /// Renewal comes this far before expiry; with expires_in 300, a token is reused for 270
    /// seconds.
    /// </summary>
    private static readonly TimeSpan RenewalMargin = TimeSpan.FromSeconds(30);

    private readonly HttpClient _httpClient;
    private readonly IPamConfigurationStore _configurationStore;
    private readonly IPamClientSecretAccessor _secretAccessor;
    private readonly TimeProvider _timeProvider;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// _token, _tokenScope and _renewAt form one cache entry and are read and written only while
    /// _gate is held.
    /// </summary>
    private string? _token;
    private string? _tokenScope;
    private DateTimeOffset _renewAt;

    public SenhaseguraAuthenticator(
        HttpClient httpClient,
        IPamConfigurationStore configurationStore,
        IPamClientSecretAccessor secretAccessor,
        TimeProvider timeProvider)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        ArgumentNullException.ThrowIfNull(configurationStore);
        ArgumentNullException.ThrowIfNull(secretAccessor);
        ArgumentNullException.ThrowIfNull(timeProvider);
        _httpClient = httpClient;
        _configurationStore = configurationStore;
        _secretAccessor = secretAccessor;
        _timeProvider = timeProvider;
    }

    public async Task<string> GetAccessTokenAsync(CancellationToken cancellationToken = default)
    {
        var settings = await _configurationStore.LoadAsync(cancellationToken).ConfigureAwait(false);
        var secret = await _secretAccessor.TryGetClientSecretAsync(cancellationToken).ConfigureAwait(false);
        // An empty secret counts as not configured, just like missing settings.
        if (settings is null || secret is null || secret.Length == 0)
        {
            throw SenhaseguraApi.Failure(SenhaseguraProviderErrorReason.IntegrationNotConfigured, "NOT_CONFIGURED");
        }

        try
        {
            // Hashing keeps the raw secret out of the stored scope while still invalidating the
            // cache when the secret changes. Changing only the Client ID or the URL also gives a
            // new scope, so the next call fetches a fresh token.
            var scope = $"{settings.BaseUrl.AbsoluteUri}\n{settings.ClientId}\n{Convert.ToHexString(SHA256.HashData(secret))}";
            // This wait has no timeout; cancelling the token throws OperationCanceledException,
            // and the outer finally still clears the secret.
            await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                if (_token is not null && _tokenScope == scope && _timeProvider.GetUtcNow() < _renewAt)
                {
                    return _token;
                }

                var request = new HttpRequestMessage(HttpMethod.Post, SenhaseguraApi.BuildUri(settings.BaseUrl, "/iso/oauth2/token"))
                {
                    Content = new FormUrlEncodedContent(new Dictionary<string, string>
                    {
                        ["grant_type"] = "client_credentials",
                        ["client_id"] = settings.ClientId,
                        ["client_secret"] = Encoding.UTF8.GetString(secret),
                    }),
                };
                // A 400 or 401 means the credentials were rejected; any other failure status is
                // reported as UnexpectedResponse.
                using var document = await SenhaseguraApi.SendAsync(_httpClient, request, status => status
                        is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized
                        ? SenhaseguraProviderErrorReason.AuthenticationFailed
                        : SenhaseguraProviderErrorReason.UnexpectedResponse,
                    cancellationToken).ConfigureAwait(false);

                var token = SenhaseguraApi.ReadString(document.RootElement, "access_token");
                if (string.IsNullOrEmpty(token))
                {
                    throw SenhaseguraApi.InvalidResponse();
                }

                // A missing, non-numeric or out-of-range expires_in gives a zero lifetime, so
                // _renewAt lands 30 seconds in the past: the token is returned now and the next
                // call fetches a new one.
                var lifetime = document.RootElement.TryGetProperty("expires_in", out var expiresIn)
                    && expiresIn.ValueKind == JsonValueKind.Number
                    && expiresIn.TryGetInt32(out var seconds)
                        ? TimeSpan.FromSeconds(seconds)
                        : TimeSpan.Zero;
                _token = token;
                _tokenScope = scope;
                _renewAt = _timeProvider.GetUtcNow() + lifetime - RenewalMargin;
                return token;
            }
            finally
            {
                _gate.Release();
            }
        }
        finally
        {
            // Runs whether the request succeeds or throws. The not-configured throw above happens
            // before this try, so an empty or null secret never reaches it.
            Array.Clear(secret);
        }
    }
}
