using GarvaLor.Core.Exceptions;
using GarvaLor.Core.Models;
using GarvaLor.Infrastructure.Ssh;

namespace GarvaLor.Tests.Infrastructure;

public sealed class SshConfigurationTests : IDisposable
{
    private const string Alias = "vaultbridge-web01-0123456789abcdef";
    private readonly string _directory = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    private static SshHostConfiguration Host(string alias = Alias, int port = 22) =>
        new(alias, "10.0.0.5", "deploy", TestKeys.Ed25519, port);

    [Fact]
    public void DocumentRendersWhatItParses()
    {
        var document = SshManagedConfigDocument.Parse(string.Empty);
        document.Set(Host(port: 2222));
        document.Set(Host("vaultbridge-db01-0123456789abcdef"));

        var text = document.Render("/home/u/100%/identities");
        var parsed = SshManagedConfigDocument.Parse("\uFEFF" + text.Replace("\n", "\r\n"));

        Assert.Equal(2, parsed.Count);
        Assert.True(parsed.Contains(Alias));
        Assert.Equal(text, parsed.Render("/home/u/100%/identities"));
        Assert.Contains($"\n\nHost {Alias}\n    HostName 10.0.0.5\n    User deploy\n    Port 2222\n"
            + $"    IdentityFile \"/home/u/100%%/identities/{Alias}.pub\"\n    IdentitiesOnly yes\n", text);
    }

    [Fact]
    public void DocumentRejectsAnythingItDidNotWrite()
    {
        var document = SshManagedConfigDocument.Parse(string.Empty);
        document.Set(Host());
        var valid = document.Render("/id");

        foreach (var text in new[]
                 {
                     "IdentitiesOnly yes\n" + valid,
                     valid.Replace($"Host {Alias}", "Host github.com"),
                     valid + "\n" + valid[valid.IndexOf("Host ", StringComparison.Ordinal)..],
                     valid.Replace("    ForwardAgent no\n", ""),
                     valid.Replace("    ForwardAgent no\n", "    ForwardAgent yes\n"),
                     valid.Replace("    User deploy", "User deploy"),
                     valid.Replace("Port 22", "Port 0"),
                     valid.Replace("    ProxyCommand none\n", "    ProxyCommand none\n    LocalCommand calc\n"),
                 })
        {
            var failure = Assert.Throws<SshClientConfigurationException>(() => SshManagedConfigDocument.Parse(text));
            Assert.Equal(SshClientConfigurationFailure.InvalidExistingConfiguration, failure.Failure);
        }
    }

    [Fact]
    public async Task ServiceWritesAndRemovesTheAliasAndItsPublicKey()
    {
        var service = new SshClientConfigurationService(
            Path.Combine(_directory, "ssh", "config"), Path.Combine(_directory, "ssh", "identities"), TimeSpan.FromSeconds(5));
        var publicKeyPath = Path.Combine(_directory, "ssh", "identities", Alias + ".pub");

        await service.UpsertHostEntryAsync(Host());

        Assert.True(await service.HostEntryExistsAsync(Alias));
        Assert.Equal(TestKeys.Ed25519 + "\n", File.ReadAllText(publicKeyPath));
        Assert.Contains($"Host {Alias}\n", File.ReadAllText(service.ConfigFilePath));
        Assert.Empty(Directory.GetFiles(Path.Combine(_directory, "ssh"), "*.tmp"));

        await service.RemoveHostEntryAsync(Alias);

        Assert.False(await service.HostEntryExistsAsync(Alias));
        Assert.False(File.Exists(publicKeyPath));
        Assert.DoesNotContain("Host ", File.ReadAllText(service.ConfigFilePath));
    }

    [Fact]
    public async Task ServiceLeavesAnUnexpectedFileUntouchedAndReportsMissingStorage()
    {
        var configPath = Path.Combine(_directory, "config");
        var original = "Host *\n    ForwardAgent yes\n"u8.ToArray();
        File.WriteAllBytes(configPath, original);
        var service = new SshClientConfigurationService(configPath, Path.Combine(_directory, "identities"), TimeSpan.FromSeconds(5));

        var invalid = await Assert.ThrowsAsync<SshClientConfigurationException>(() => service.UpsertHostEntryAsync(Host()));

        Assert.Equal(SshClientConfigurationFailure.InvalidExistingConfiguration, invalid.Failure);
        Assert.Equal(original, File.ReadAllBytes(configPath));
        Assert.Empty(Directory.GetFiles(Path.Combine(_directory, "identities")));

        var blocked = new SshClientConfigurationService(Path.Combine(configPath, "ssh", "config"), _directory, TimeSpan.FromSeconds(5));
        var unavailable = await Assert.ThrowsAsync<SshClientConfigurationException>(() => blocked.UpsertHostEntryAsync(Host()));
        Assert.Equal(SshClientConfigurationFailure.StorageUnavailable, unavailable.Failure);
    }
}
