/*
 * Immutable, validated description of one managed OpenSSH host. The constructor rejects nulls
 * first, then checks alias, host name, user and port against SshHostConfigurationRules, and
 * finally normalizes the public key through SshPublicKeyFormat.TryNormalize, so an instance exists
 * only with values that passed every check.
 */
namespace GarvaLor.Core.Models;

/// <summary>
/// Values that uniquely and exclusively describe a VaultBridge-managed OpenSSH host.
/// </summary>
public sealed record SshHostConfiguration
{
    /// <summary>
    /// Port defaults to 22; a value outside 1–65535 raises ArgumentOutOfRangeException rather than
    /// ArgumentException.
    /// </summary>
    public SshHostConfiguration(string hostAlias, string hostName, string user, string publicKey, int port = 22)
    {
        ArgumentNullException.ThrowIfNull(hostAlias);
        ArgumentNullException.ThrowIfNull(hostName);
        ArgumentNullException.ThrowIfNull(user);
        ArgumentNullException.ThrowIfNull(publicKey);

        if (!SshHostConfigurationRules.IsValidAlias(hostAlias))
        {
            throw new ArgumentException("O alias SSH é inválido (use o prefixo \"vaultbridge-\").", nameof(hostAlias));
        }

        if (!SshHostConfigurationRules.IsValidHostName(hostName))
        {
            throw new ArgumentException("O host SSH deve ser um nome DNS ou um endereço IP válido.", nameof(hostName));
        }

        if (!SshHostConfigurationRules.IsValidUser(user))
        {
            throw new ArgumentException("O usuário SSH é inválido.", nameof(user));
        }

        if (!SshHostConfigurationRules.IsValidPort(port))
        {
            throw new ArgumentOutOfRangeException(nameof(port), "A porta SSH deve estar entre 1 e 65535.");
        }

        if (!SshPublicKeyFormat.TryNormalize(publicKey, out var normalizedPublicKey))
        {
            throw new ArgumentException("A chave pública SSH é inválida.", nameof(publicKey));
        }

        HostAlias = hostAlias;
        HostName = hostName;
        User = user;
        // The normalized output from TryNormalize is stored, not the caller's string.
        PublicKey = normalizedPublicKey;
        Port = port;
    }

    /// <summary>Unique <c>Host</c> alias, prefixed by <see cref="SshHostConfigurationRules.AliasPrefix"/>.</summary>
    public string HostAlias { get; }

    /// <summary>Remote host name accepted by OpenSSH syntax.</summary>
    public string HostName { get; }

    /// <summary>Remote user name accepted by OpenSSH syntax.</summary>
    public string User { get; }

    /// <summary>OpenSSH-formatted complete public key.</summary>
    public string PublicKey { get; }

    /// <summary>Remote SSH port.</summary>
    public int Port { get; }

    /// <summary>
    /// Replaces the record's generated ToString so only alias and port appear; host name, user and
    /// public key stay out of logs and exception text.
    /// </summary>
    public override string ToString() => $"SshHostConfiguration(HostAlias={HostAlias}, Port={Port})";
}
