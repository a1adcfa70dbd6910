/*
 * Three read-only PAM queries built on one base class. Each GetAsync call gets a token from the
 * authenticator, reloads the settings for the base URL, sends a bearer GET and returns the parsed
 * JSON, which the caller must dispose. Credential and device listing read an array from the
 * response and map each element to a descriptor; missing text fields become empty strings, except
 * ip, which stays null. Key retrieval reads the nested key object and accepts it only when it has
 * a private key and a public key that SshPublicKeyFormat accepts.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using GarvaLor.Core.Abstractions;
using GarvaLor.Core.Models;
using GarvaLor.Providers.Senhasegura.Authentication;

namespace GarvaLor.Providers.Senhasegura;

/// <summary>Base dos serviços A2A: GET autenticado com o token do PAM, na URL salva.</summary>
public abstract class SenhaseguraA2AService
{
    private readonly HttpClient _httpClient;
    private readonly IPamConfigurationStore _configurationStore;
    private readonly ISenhaseguraAuthenticator _authenticator;

    protected SenhaseguraA2AService(
        HttpClient httpClient,
        IPamConfigurationStore configurationStore,
        ISenhaseguraAuthenticator authenticator)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        ArgumentNullException.ThrowIfNull(configurationStore);
        ArgumentNullException.ThrowIfNull(authenticator);
        _httpClient = httpClient;
        _configurationStore = configurationStore;
        _authenticator = authenticator;
    }

    /// <summary>401/403 é falha de autenticação; 404 é <paramref name="notFoundReason"/>.</summary>
    private protected async Task<JsonDocument> GetAsync(
        string path,
        SenhaseguraProviderErrorReason notFoundReason,
        CancellationToken cancellationToken)
    {
        // The token comes first, so a missing configuration is already reported by the
        // authenticator; the check below covers settings that disappear between the two loads.
        var token = await _authenticator.GetAccessTokenAsync(cancellationToken).ConfigureAwait(false);
        var settings = await _configurationStore.LoadAsync(cancellationToken).ConfigureAwait(false)
            ?? throw SenhaseguraApi.Failure(SenhaseguraProviderErrorReason.IntegrationNotConfigured, "NOT_CONFIGURED");
        var request = new HttpRequestMessage(HttpMethod.Get, SenhaseguraApi.BuildUri(settings.BaseUrl, path));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // The caller picks the 404 reason: key lookup passes CredentialNotFound, while both
        // listings pass UnexpectedResponse, so a 404 on a list path is treated as an unexpected
        // answer.
        return await SenhaseguraApi.SendAsync(_httpClient, request, status => status switch
        {
            HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => SenhaseguraProviderErrorReason.AuthenticationFailed,
            HttpStatusCode.NotFound => notFoundReason,
            _ => SenhaseguraProviderErrorReason.UnexpectedResponse,
        }, cancellationToken).ConfigureAwait(false);
    }
}

/// <summary>Lista as credenciais SSH concedidas: <c>GET {BaseUrl}/iso/pam/credential</c>.</summary>
public sealed class SenhaseguraCredentialDiscoveryService(
    HttpClient httpClient,
    IPamConfigurationStore configurationStore,
    ISenhaseguraAuthenticator authenticator) : SenhaseguraA2AService(httpClient, configurationStore, authenticator), ISshCredentialDiscoveryService
{
    public async Task<IReadOnlyList<SshCredentialDescriptor>> GetCredentialsAsync(CancellationToken cancellationToken = default)
    {
        // A response without a "credentials" array throws InvalidResponse from ReadArray. A
        // numeric id arrives as its raw text, so 42 becomes "42".
        using var document = await GetAsync("/iso/pam/credential", SenhaseguraProviderErrorReason.UnexpectedResponse, cancellationToken).ConfigureAwait(false);
        // ReadArray enumerates lazily over the document; the collection expression builds the full
        // list here, before the using disposes the document and its elements become unreadable.
        return [.. SenhaseguraApi.ReadArray(document, "credentials").Select(credential => new SshCredentialDescriptor(
            SenhaseguraApi.ReadString(credential, "id") ?? string.Empty,
            SenhaseguraApi.ReadString(credential, "identifier") ?? string.Empty,
            SenhaseguraApi.ReadString(credential, "username") ?? string.Empty,
            SenhaseguraApi.ReadString(credential, "hostname") ?? string.Empty,
            SenhaseguraApi.ReadString(credential, "type") ?? string.Empty,
            SenhaseguraApi.ReadString(credential, "ip")))];
    }
}

/// <summary>Lista os servidores autorizados: <c>GET {BaseUrl}/iso/pam/device</c>.</summary>
public sealed class SenhaseguraDeviceDiscoveryService(
    HttpClient httpClient,
    IPamConfigurationStore configurationStore,
    ISenhaseguraAuthenticator authenticator) : SenhaseguraA2AService(httpClient, configurationStore, authenticator), ISshAuthorizedDeviceDiscoveryService
{
    public async Task<IReadOnlyList<SshAuthorizedDeviceDescriptor>> GetAuthorizedDevicesAsync(CancellationToken cancellationToken = default)
    {
        using var document = await GetAsync("/iso/pam/device", SenhaseguraProviderErrorReason.UnexpectedResponse, cancellationToken).ConfigureAwait(false);
        // The list is built before the document is disposed, as in the credential listing; a
        // device without ip gets null.
        return [.. SenhaseguraApi.ReadArray(document, "devices").Select(device => new SshAuthorizedDeviceDescriptor(
            SenhaseguraApi.ReadString(device, "hostname") ?? string.Empty,
            SenhaseguraApi.ReadString(device, "ip")))];
    }
}

/// <summary>Busca o par de chaves de uma credencial: <c>GET {BaseUrl}/iso/pam/key/{id}</c>.</summary>
public sealed class SenhaseguraKeyRetrievalService(
    HttpClient httpClient,
    IPamConfigurationStore configurationStore,
    ISenhaseguraAuthenticator authenticator) : SenhaseguraA2AService(httpClient, configurationStore, authenticator), ISshPrivateKeyRetrievalService
{
    public async Task<SshPrivateKeyMaterial> RetrievePrivateKeyAsync(string credentialId, CancellationToken cancellationToken = default)
    {
        // Only the private half is returned; the public key fetched alongside it is dropped.
        var keyPair = await RetrieveKeyPairAsync(credentialId, cancellationToken).ConfigureAwait(false);
        return keyPair.PrivateKey;
    }

    public async Task<SshPrivateKeyRetrievalResult> RetrieveKeyPairAsync(string credentialId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(credentialId);
        // Escaping keeps the id a single path segment; for example, "a/b" is sent as "a%2Fb".
        using var document = await GetAsync("/iso/pam/key/" + Uri.EscapeDataString(credentialId), SenhaseguraProviderErrorReason.CredentialNotFound,
            cancellationToken).ConfigureAwait(false);
        // A missing key gives a default JsonElement, whose kind is Undefined, so both ReadString
        // calls return null and the check below throws InvalidResponse.
        var key = document.RootElement.TryGetProperty("key", out var element) ? element : default;
        var privateKey = SenhaseguraApi.ReadString(key, "private_key");
        var publicKey = SenhaseguraApi.ReadString(key, "public_key");
        // The normalized public key is discarded; the text goes back to the caller exactly as the
        // PAM sent it.
        if (string.IsNullOrEmpty(privateKey) || !SshPublicKeyFormat.TryNormalize(publicKey, out _))
        {
            throw SenhaseguraApi.InvalidResponse();
        }

        return new SshPrivateKeyRetrievalResult(
            new SshPrivateKeyMaterial(credentialId, Encoding.UTF8.GetBytes(privateKey)),
            publicKey!);
    }
}
