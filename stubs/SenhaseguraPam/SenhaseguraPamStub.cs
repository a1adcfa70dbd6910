/*
 * Minimal ASP.NET Core app that reads the data file once at start-up. It issues random
 * 64-hex-digit tokens, which it keeps with their expiry in an in-memory dictionary, and lets
 * /iso/pam requests through only with an unexpired bearer token from that dictionary. Client
 * credentials may come from Basic authentication or the form, but grant_type is read only from the
 * form.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

/// <summary>
/// Stand-in for the senhasegura PAM's A2A API: client_credentials tokens with an expiry, and the
/// credentials, devices and key pairs of the data file, each only for a valid bearer token.
/// </summary>
public static class SenhaseguraPamStub
{
    private static readonly JsonSerializerOptions DataOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var dataPath = builder.Configuration["data"]
            ?? throw new InvalidOperationException("Informe o arquivo de dados com --data <pam-data.json>.");
        var data = JsonSerializer.Deserialize<PamData>(File.ReadAllText(dataPath), DataOptions)
            ?? throw new InvalidOperationException("Arquivo de dados vazio.");
        var tokens = new ConcurrentDictionary<string, DateTimeOffset>(StringComparer.Ordinal);

        var app = builder.Build();
        app.MapPost("/iso/oauth2/token", async (HttpRequest request) =>
        {
            var form = request.HasFormContentType ? await request.ReadFormAsync() : null;
            var (clientId, clientSecret) = ReadBasicAuth(request)
                ?? (form?["client_id"].ToString(), form?["client_secret"].ToString());
            if (form?["grant_type"].ToString() != "client_credentials")
            {
                return Results.BadRequest(new { error = "unsupported_grant_type" });
            }

            if (clientId != data.ClientId || clientSecret != data.ClientSecret)
            {
                return Results.Json(new { error = "invalid_client" }, statusCode: StatusCodes.Status401Unauthorized);
            }

            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            tokens[token] = DateTimeOffset.UtcNow.AddSeconds(data.TokenLifetimeSeconds);
            return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = data.TokenLifetimeSeconds });
        });

        var pam = app.MapGroup("/iso/pam").AddEndpointFilter(async (context, next) =>
            AuthenticationHeaderValue.TryParse(context.HttpContext.Request.Headers.Authorization, out var header)
            && header.Scheme == "Bearer" && header.Parameter is { } token
            && tokens.TryGetValue(token, out var expiresAt) && DateTimeOffset.UtcNow < expiresAt
                ? await next(context)
                : Results.Unauthorized());
        pam.MapGet("/credential", () => Results.Json(new
        {
            credentials = data.Credentials.Select(c => new
            {
                id = c.Id, identifier = c.Identifier, username = c.Username, hostname = c.Hostname, ip = c.Ip, type = c.Type,
            }),
        }));
        pam.MapGet("/device", () => Results.Json(new
        {
            devices = data.Devices.Select(d => new { hostname = d.Hostname, ip = d.Ip }),
        }));
        pam.MapGet("/key/{id}", (string id) => data.Credentials.FirstOrDefault(c => c.Id == id) is { } c
            ? Results.Json(new
            {
                key = new
                {
                    id = c.Id, username = c.Username, hostname = c.Hostname, ip = c.Ip,
                    private_key = c.PrivateKey, public_key = c.PublicKey,
                },
            })
            : Results.NotFound());
        return app;
    }

    private static (string? ClientId, string? ClientSecret)? ReadBasicAuth(HttpRequest request)
    {
        if (!AuthenticationHeaderValue.TryParse(request.Headers.Authorization, out var header)
            || header.Scheme != "Basic" || header.Parameter is null)
        {
            return null;
        }

        try
        {
            var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Parameter)).Split(':', 2);
            return pair.Length == 2 ? (Uri.UnescapeDataString(pair[0]), Uri.UnescapeDataString(pair[1])) : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    private sealed record PamData(
        string ClientId,
        string ClientSecret,
        int TokenLifetimeSeconds,
        List<PamCredential> Credentials,
        List<PamDevice> Devices);

    private sealed record PamCredential(
        string Id,
        string Identifier,
        string Username,
        string Hostname,
        string Ip,
        string Type,
        string PrivateKey,
        string PublicKey);

    private sealed record PamDevice(string Hostname, string Ip);
}
