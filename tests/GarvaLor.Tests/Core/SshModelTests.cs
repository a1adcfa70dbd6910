using System.Security.Cryptography;
using GarvaLor.Core.Models;
using GarvaLor.Core.Services;

namespace GarvaLor.Tests.Core;

public sealed class SshModelTests
{
    [Fact]
    public void AliasIsDeterministicReadableAndBoundToCredentialAndDestination()
    {
        var alias = SshHostAliasFactory.Create("1001", "10.0.0.5", "Web Serviço 01");

        Assert.Equal(alias, SshHostAliasFactory.Create("1001", "10.0.0.5", "Web Serviço 01"));
        Assert.StartsWith("vaultbridge-web-servico-01-", alias);
        Assert.True(SshHostConfigurationRules.IsValidAlias(alias));
        Assert.True(SshHostAliasFactory.IsAliasFor(alias, "1001", "10.0.0.5"));
        Assert.True(SshHostAliasFactory.IsAliasFor(SshHostAliasFactory.Create("1001", "HOST.lab"), "1001", "host.lab"));
        Assert.False(SshHostAliasFactory.IsAliasFor(alias, "1002", "10.0.0.5"));
        Assert.False(SshHostAliasFactory.IsAliasFor(alias, "1001", "10.0.0.6"));
        Assert.Matches("^vaultbridge-[0-9a-f]{16}$", SshHostAliasFactory.Create("1001", "10.0.0.5", "***"));
        Assert.True(SshHostAliasFactory.Create("1001", "h", new string('a', 200)).Length <= SshHostConfigurationRules.MaxAliasLength);
    }

    [Fact]
    public void ResolverPrefersOverrideThenManagementAddressThenHostname()
    {
        var descriptor = new SshCredentialDescriptor("1001", "deploy-web", "deploy", "web01.lab", "SSH Key", "10.0.0.5");

        var overridden = SshConnectionTargetResolver.Resolve(descriptor, "192.168.1.9", aliasDisplayHost: "web01").Target!;
        Assert.Equal(("192.168.1.9", "deploy", 22, "web01.lab"), (overridden.Host, overridden.User, overridden.Port, overridden.DisplayName));
        Assert.StartsWith("vaultbridge-web01-", overridden.HostAlias);
        Assert.True(SshHostAliasFactory.IsAliasFor(overridden.HostAlias, "1001", "192.168.1.9"));

        Assert.Equal("10.0.0.5", SshConnectionTargetResolver.Resolve(descriptor).Target!.Host);
        Assert.Equal("web01.lab", SshConnectionTargetResolver.Resolve(descriptor with { ManagementAddress = "not valid" }).Target!.Host);
        Assert.Equal(2222, SshConnectionTargetResolver.Resolve(descriptor, portOverride: 2222).Target!.Port);
        Assert.Equal("deploy-web", SshConnectionTargetResolver.Resolve(descriptor with { Hostname = "\u202E\n " }).Target!.DisplayName);
    }

    [Fact]
    public void ResolverExplainsWhyATargetCannotBeResolved()
    {
        var descriptor = new SshCredentialDescriptor("1001", "deploy-web", "deploy", "web01.lab", "SSH Key");

        Assert.Equal(SshConnectionTargetUnresolvedReason.InvalidCredentialId,
            SshConnectionTargetResolver.Resolve(descriptor with { Id = " " }).UnresolvedReason);
        Assert.Equal(SshConnectionTargetUnresolvedReason.InvalidHostOverride,
            SshConnectionTargetResolver.Resolve(descriptor, "bad host").UnresolvedReason);
        Assert.Equal(SshConnectionTargetUnresolvedReason.MissingHost,
            SshConnectionTargetResolver.Resolve(descriptor with { Hostname = "-x-" }).UnresolvedReason);
        Assert.Equal(SshConnectionTargetUnresolvedReason.InvalidUser,
            SshConnectionTargetResolver.Resolve(descriptor with { Username = "root;rm" }).UnresolvedReason);
        Assert.Equal(SshConnectionTargetUnresolvedReason.InvalidPort,
            SshConnectionTargetResolver.Resolve(descriptor, portOverride: 70000).UnresolvedReason);
    }

    [Fact]
    public void PublicKeyFormsOfTheSameKeyNormalizeToOneCanonicalLine()
    {
        var ed25519Blob = Convert.FromBase64String(TestKeys.Ed25519.Split(' ')[1]);
        // RFC 8410 SubjectPublicKeyInfo prefix for Ed25519, followed by the raw 32-byte key.
        var ed25519Pem = PemEncoding.WriteString("PUBLIC KEY",
            [.. Convert.FromHexString("302a300506032b6570032100"), .. ed25519Blob[^32..]]);

        foreach (var (canonical, forms) in new[]
                 {
                     (TestKeys.Ed25519, new[] { TestKeys.Ed25519 + " user@host\n", TestKeys.Ed25519Rfc4716, ed25519Pem }),
                     (TestKeys.Rsa, [TestKeys.Rsa + " user@host", "  " + TestKeys.RsaPem.Replace("\n", "\r\n")]),
                     (TestKeys.Ecdsa384, [TestKeys.Ecdsa384.Replace(" ", "\t"), TestKeys.Ecdsa384Pem, TestKeys.Ecdsa384Rfc4716]),
                 })
        {
            foreach (var form in forms)
            {
                Assert.True(SshPublicKeyFormat.TryNormalize(form, out var normalized, out var failure), failure.ToString());
                Assert.Equal(canonical, normalized);
            }
        }
    }

    [Fact]
    public void PublicKeyFormatRejectsWithTheNamedReason()
    {
        var ed25519 = Convert.FromBase64String(TestKeys.Ed25519.Split(' ')[1]);
        var rsa = Convert.FromBase64String(TestKeys.Rsa.Split(' ')[1]);
        string Line(string type, byte[] blob) => type + " " + Convert.ToBase64String(blob);
        // ssh-rsa blob: string "ssh-rsa" (11 bytes), mpint e (4 + 3 bytes), mpint n.
        byte[] RsaWith(params byte[] tail) => [.. rsa[..11], .. tail];

        foreach (var (input, expected) in new (string?, SshPublicKeyFailure)[]
                 {
                     ("  ", SshPublicKeyFailure.Empty),
                     (new string('A', SshPublicKeyFormat.MaxLength + 1), SshPublicKeyFailure.TooLong),
                     ("-----BEGIN OPENSSH PRIVATE KEY-----\nAAAA\n-----END OPENSSH PRIVATE KEY-----", SshPublicKeyFailure.PrivateKeyMaterial),
                     (TestKeys.Ed25519 + "\u0007", SshPublicKeyFailure.ControlCharacters),
                     (TestKeys.Ed25519 + "\n" + TestKeys.Rsa, SshPublicKeyFailure.MultipleLines),
                     ("no-pty,command=\"x\" " + TestKeys.Ed25519, SshPublicKeyFailure.AuthorizedKeysOptions),
                     ("ssh-ed25519", SshPublicKeyFailure.UnsupportedFormat),
                     ("ssh-dss AAAAB3NzaC1kc3M=", SshPublicKeyFailure.InvalidType),
                     ("ssh-ed25519 not*base64", SshPublicKeyFailure.MalformedBase64),
                     (Line("ssh-rsa", ed25519), SshPublicKeyFailure.TypeMismatch),
                     (Line("ssh-ed25519", ed25519[..2]), SshPublicKeyFailure.MalformedBlob),
                     (Line("ssh-ed25519", ed25519[..^1]), SshPublicKeyFailure.BlobTruncated),
                     (Line("ssh-ed25519", [.. ed25519, 0]), SshPublicKeyFailure.TrailingBytes),
                     (Line("ssh-rsa", RsaWith(0, 0, 0, 3, 1, 0)), SshPublicKeyFailure.RsaExponentTruncated),
                     (Line("ssh-rsa", RsaWith(0, 0, 0, 0)), SshPublicKeyFailure.RsaExponentEmpty),
                     (Line("ssh-rsa", RsaWith(0, 0, 0, 1, 0x81)), SshPublicKeyFailure.RsaExponentNegativeEncoding),
                     (Line("ssh-rsa", RsaWith(0, 0, 0, 2, 0, 3)), SshPublicKeyFailure.RsaKeyFieldInvalid),
                     (Line("ssh-rsa", RsaWith(0, 0, 0, 1, 3, 0, 0)), SshPublicKeyFailure.RsaModulusTruncated),
                     (Line("ssh-rsa", RsaWith(0, 0, 0, 1, 3, 0, 0, 0, 9, 1)), SshPublicKeyFailure.RsaModulusTruncatedAfterSeparator),
                     (Line("ssh-rsa", RsaWith(0, 0, 0, 1, 3, 0, 0, 0, 0)), SshPublicKeyFailure.RsaModulusEmpty),
                     (Line("ssh-rsa", RsaWith(0, 0, 0, 1, 3, 0, 0, 0, 1, 0x80)), SshPublicKeyFailure.RsaModulusNegativeEncoding),
                     (TestKeys.Ed25519Rfc4716.Replace("---- END SSH2 PUBLIC KEY ----", ""), SshPublicKeyFailure.MalformedRfc4716),
                     (TestKeys.RsaPem.Replace("-----END PUBLIC KEY-----", "-----END CERTIFICATE-----"), SshPublicKeyFailure.MalformedPem),
                     (PemEncoding.WriteString("PUBLIC KEY", DSA.Create(1024).ExportSubjectPublicKeyInfo()),
                         SshPublicKeyFailure.UnsupportedPemAlgorithm),
                 })
        {
            Assert.False(SshPublicKeyFormat.TryNormalize(input, out var normalized, out var failure));
            Assert.Equal((expected, string.Empty), (failure, normalized));
        }
    }
}
