/*
 * Shared HTTP and JSON helpers for the PAM provider: building URLs from the saved base, sending a
 * request and parsing its JSON body, and reading fields leniently. HTTP error statuses, connection
 * failures, timeouts and bad JSON all become SenhaseguraProviderException with a fixed message per
 * reason and a short diagnostic code. The caller chooses how error statuses map to reasons.
 */
using System.Net;
using System.Text.Json;

namespace GarvaLor.Providers.Senhasegura;

/// <summary>Chamadas HTTP comuns à API A2A, com falhas já sanitizadas.</summary>
internal static class SenhaseguraApi
{
    /// <summary>
    /// Trimming the trailing slash keeps a single slash: a base ending in ".../pam/" with path
    /// "/iso/oauth2/token" gives ".../pam/iso/oauth2/token".
    /// </summary>
    public static Uri BuildUri(Uri baseUrl, string path) => new(baseUrl.AbsoluteUri.TrimEnd('/') + path);

    public static SenhaseguraProviderException Failure(SenhaseguraProviderErrorReason reason, string diagnosticCode) =>
        new(reason, reason switch
        {
            SenhaseguraProviderErrorReason.IntegrationNotConfigured => "A integração com o PAM não está configurada.",
            SenhaseguraProviderErrorReason.AuthenticationFailed => "O PAM rejeitou a autenticação.",
            SenhaseguraProviderErrorReason.ConnectionFailed => "Não foi possível se comunicar com o PAM.",
            SenhaseguraProviderErrorReason.CredentialNotFound => "O PAM não encontrou a credencial.",
            _ => "O PAM respondeu de forma inesperada.",
        }, diagnosticCode);

    public static SenhaseguraProviderException InvalidResponse() =>
        Failure(SenhaseguraProviderErrorReason.UnexpectedResponse, "INVALID_RESPONSE");

    public static async Task<JsonDocument> SendAsync(
        HttpClient httpClient,
        HttpRequestMessage request,
        Func<HttpStatusCode, SenhaseguraProviderErrorReason> failureFor,
        CancellationToken cancellationToken)
    {
        // The request is disposed here in every case, so callers hand it over and must not reuse
        // it.
        using (request)
        {
            try
            {
                using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    // For example, a 403 gives code HTTP_403 with whatever reason the caller's
                    // mapping picks; it is not a type any catch below handles, so it passes
                    // through.
                    throw Failure(failureFor(response.StatusCode), $"HTTP_{(int)response.StatusCode}");
                }

                await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                // The body is fully parsed before the response is disposed; the returned document
                // belongs to the caller.
                return await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
            }
            catch (HttpRequestException)
            {
                throw Failure(SenhaseguraProviderErrorReason.ConnectionFailed, "CONNECTION_FAILED");
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // A cancellation the caller did not request, such as the HttpClient timeout,
                // becomes TIMEOUT; a cancellation the caller did request passes through unchanged.
                throw Failure(SenhaseguraProviderErrorReason.ConnectionFailed, "TIMEOUT");
            }
            catch (JsonException)
            {
                throw InvalidResponse();
            }
        }
    }

    /// <summary>Lê um campo texto (ou número, como texto); nulo quando ausente.</summary>
    public static string? ReadString(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var property)
            ? property.ValueKind switch
            {
                JsonValueKind.String => property.GetString(),
                JsonValueKind.Number => property.GetRawText(),
                _ => null,
            }
            : null;

    /// <summary>
    /// Unlike ReadString, a missing or non-array field throws InvalidResponse immediately. The
    /// elements are read lazily from the document, so they must be consumed before it is disposed.
    /// </summary>
    public static IEnumerable<JsonElement> ReadArray(JsonDocument document, string name) =>
        document.RootElement.ValueKind == JsonValueKind.Object
        && document.RootElement.TryGetProperty(name, out var array)
        && array.ValueKind == JsonValueKind.Array
            ? array.EnumerateArray()
            : throw InvalidResponse();
}
