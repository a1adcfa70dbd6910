using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using GarvaLor.Core.Services;
using GarvaLor.Infrastructure.Configuration;
using GarvaLor.Infrastructure.Http;
using GarvaLor.Providers.Senhasegura;
using GarvaLor.Providers.Senhasegura.Authentication;
using GarvaLor.Tests.Core;
using Microsoft.AspNetCore.Builder;

namespace GarvaLor.Tests.Providers;

/// <summary>The provider classes, joined as the App joins them, against the PAM stand-in on 127.0.0.1.</summary>
public sealed class SenhaseguraProviderTests : IAsyncLifetime
{
    private readonly string _directory = Directory.CreateTempSubdirectory().FullName;
    private readonly HttpClient _httpClient = new(new SocketsHttpHandler { ConnectCallback = Ipv4OnlyConnectCallback.ConnectAsync });
    private readonly PamConfigurationFileStore _store;
    private readonly PamConfigurationService _configuration;
    private readonly SenhaseguraAuthenticator _authenticator;
    private WebApplication _pam = null!;

    public SenhaseguraProviderTests()
    {
        _store = new PamConfigurationFileStore(Path.Combine(_directory, "config.json"));
        _configuration = new PamConfigurationService(_store, new PamConfigurationTests.MemorySecretStore());
        _authenticator = new SenhaseguraAuthenticator(_httpClient, _store, _configuration, TimeProvider.System);
    }

    public async Task InitializeAsync()
    {
        var data = Path.Combine(_directory, "pam-data.json");
        File.WriteAllText(data, JsonSerializer.Serialize(new
        {
            client_id = "vaultbridge-test",
            client_secret = "s3cret",
            token_lifetime_seconds = 300,
            credentials = new[]
            {
                new { id = "1001", identifier = "deploy-web01", username = "deploy", hostname = "web01.lab", ip = "127.0.0.1",
                    type = "SSH Key", private_key = "-----BEGIN OPENSSH PRIVATE KEY-----\n...\n", public_key = TestKeys.Ed25519 + " deploy@web01" },
            },
            devices = new[] { new { hostname = "web01.lab", ip = "127.0.0.1" } },
        }));
        _pam = SenhaseguraPamStub.Create(["--urls", "http://127.0.0.1:0", "--data", data, "--Logging:LogLevel:Default", "Warning"]);
        await _pam.StartAsync();
    }

    public async Task DisposeAsync()
    {
        await _pam.DisposeAsync();
        _httpClient.Dispose();
        Directory.Delete(_directory, recursive: true);
    }

    private Task SaveSettingsAsync(string url, string secret = "s3cret") =>
        _configuration.SaveAsync(url, "vaultbridge-test", secret);

    [Fact]
    public async Task ProviderListsCredentialsAndDevicesAndRetrievesTheKeyPair()
    {
        await SaveSettingsAsync(_pam.Urls.Single());

        var token = await _authenticator.GetAccessTokenAsync();
        Assert.Equal(token, await _authenticator.GetAccessTokenAsync());

        var credential = Assert.Single(await new SenhaseguraCredentialDiscoveryService(_httpClient, _store, _authenticator).GetCredentialsAsync());
        Assert.Equal(new GarvaLor.Core.Models.SshCredentialDescriptor("1001", "deploy-web01", "deploy", "web01.lab", "SSH Key", "127.0.0.1"), credential);
        var device = Assert.Single(await new SenhaseguraDeviceDiscoveryService(_httpClient, _store, _authenticator).GetAuthorizedDevicesAsync());
        Assert.Equal(("web01.lab", "127.0.0.1"), (device.Hostname, device.ManagementAddress));

        using var key = await new SenhaseguraKeyRetrievalService(_httpClient, _store, _authenticator).RetrieveKeyPairAsync("1001");
        Assert.Equal(("1001", TestKeys.Ed25519), (key.IdentityId, key.PublicKey));
        Assert.Equal("-----BEGIN OPENSSH PRIVATE KEY-----\n...\n", Encoding.UTF8.GetString(key.PrivateKey.AsSpan()));
    }

    [Fact]
    public async Task ProviderFailuresAreSanitizedAndTyped()
    {
        var keys = new SenhaseguraKeyRetrievalService(_httpClient, _store, _authenticator);
        await AssertFailure(SenhaseguraProviderErrorReason.IntegrationNotConfigured, "NOT_CONFIGURED", () => keys.RetrieveKeyPairAsync("1001"));

        await SaveSettingsAsync(_pam.Urls.Single());
        await AssertFailure(SenhaseguraProviderErrorReason.CredentialNotFound, "HTTP_404", () => keys.RetrieveKeyPairAsync("9999"));

        await SaveSettingsAsync(_pam.Urls.Single(), "wrong");
        await AssertFailure(SenhaseguraProviderErrorReason.AuthenticationFailed, "HTTP_401", () => _authenticator.GetAccessTokenAsync());

        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        await SaveSettingsAsync($"http://127.0.0.1:{closedPort}");
        await AssertFailure(SenhaseguraProviderErrorReason.ConnectionFailed, "CONNECTION_FAILED", () => _authenticator.GetAccessTokenAsync());
    }

    private static async Task AssertFailure(SenhaseguraProviderErrorReason reason, string code, Func<Task> action)
    {
        var failure = await Assert.ThrowsAsync<SenhaseguraProviderException>(action);
        Assert.Equal((reason, code), (failure.Reason, failure.DiagnosticCode));
        Assert.DoesNotContain("127.0.0.1", failure.Message);
    }
}
