/*
 * Builds and recognizes managed OpenSSH host aliases made of the prefix, an optional readable
 * slug, a hyphen and a 16-hex-digit hash. Create hashes the credential id with the lower-cased
 * destination, slugifies the display host or the destination, joins the parts and checks the
 * result with IsValidAlias. IsAliasFor recomputes the hash and matches only the suffix.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace GarvaLor.Core.Models;

/// <summary>Derives deterministic OpenSSH host aliases for saved credentials.</summary>
public static class SshHostAliasFactory
{
    /// <summary>Length of the persisted hash suffix.</summary>
    public const int HashLength = 16;
    /// <summary>
    /// Prepended to every hashed input; changing it changes every derived alias and makes
    /// IsAliasFor reject existing ones.
    /// </summary>
    private const string HashDomain = "vaultbridge-alias-v2\n";

    /// <summary>
    /// Builds a client alias. The credential identifier and the lower-case
    /// destination are hashed into the suffix; the display host, when given,
    /// otherwise the destination, supplies the readable part.
    /// </summary>
    public static string Create(string credentialId, string destinationHost, string? displayHost = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(credentialId);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationHost);

        var hash = ComputeHash(credentialId, destinationHost);
        var slugSource = string.IsNullOrWhiteSpace(displayHost) ? destinationHost : displayHost;
        var slug = Slugify(slugSource);
        // An all-punctuation source gives an empty slug, which drops the separator and leaves
        // prefix plus hash; "db.example" yields "vaultbridge-db-example-" plus the hash.
        var alias = slug.Length == 0
            ? $"{SshHostConfigurationRules.AliasPrefix}{hash}"
            : $"{SshHostConfigurationRules.AliasPrefix}{slug}-{hash}";
        if (!SshHostConfigurationRules.IsValidAlias(alias)) throw new InvalidOperationException("Não foi possível gerar um alias SSH válido.");
        return alias;
    }

    /// <summary>Checks alias ownership without inspecting password material.</summary>
    public static bool IsAliasFor(string? alias, string credentialId, string destinationHost)
    {
        if (alias is null || string.IsNullOrWhiteSpace(credentialId) || string.IsNullOrWhiteSpace(destinationHost)
            || !SshHostConfigurationRules.IsValidAlias(alias))
        {
            return false;
        }

        var hash = ComputeHash(credentialId, destinationHost);
        // The slug is not compared, so an alias still matches after the display host changes.
        return string.Equals(alias, $"{SshHostConfigurationRules.AliasPrefix}{hash}", StringComparison.Ordinal)
               || alias.EndsWith($"-{hash}", StringComparison.Ordinal);
    }

    private static string ComputeHash(string credentialId, string destinationHost)
    {
        var normalizedDestination = destinationHost.ToLowerInvariant();
        // Length-prefixing the id ("abc" becomes "3:abc\n") keeps the id/destination boundary
        // unambiguous; lower-casing makes "Host.Example" and "host.example" hash alike.
        var bytes = Encoding.UTF8.GetBytes(
            HashDomain
            + credentialId.Length.ToString(CultureInfo.InvariantCulture) + ":" + credentialId + "\n"
            + normalizedDestination);
        // The first 8 of 32 SHA-256 bytes give HashLength (16) lower-case hex characters.
        return Convert.ToHexString(SHA256.HashData(bytes).AsSpan(0, 8)).ToLowerInvariant();
    }

    private static string Slugify(string value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        string normalized;
        // FormD splits accented letters into a base letter plus a combining mark, which the loop
        // drops, so "São" gives "sao"; if Normalize throws on invalid Unicode, the raw text is
        // used.
        try { normalized = value.Normalize(NormalizationForm.FormD); }
        catch (ArgumentException) { normalized = value; }
        var builder = new StringBuilder();
        // Starting true drops leading separators; each run of other characters becomes one hyphen,
        // so "My  Host!" builds "my-host-", trimmed to "my-host".
        var previousHyphen = true;
        foreach (var character in normalized)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(character) == UnicodeCategory.NonSpacingMark) continue;
            if (character is >= 'a' and <= 'z' or >= '0' and <= '9')
            {
                builder.Append(character);
                previousHyphen = false;
            }
            else if (character is >= 'A' and <= 'Z')
            {
                builder.Append((char)(character + 32));
                previousHyphen = false;
            }
            else if (!previousHyphen)
            {
                builder.Append('-');
                previousHyphen = true;
            }
            if (builder.Length >= MaxSlugLength) break;
        }
        var slug = builder.ToString();
        if (slug.Length > MaxSlugLength) slug = slug[..MaxSlugLength];
        return slug.Trim('-');
    }

    /// <summary>
    /// 64 - 12 - 1 - 16 = 35, so prefix, slug, hyphen and hash fit MaxAliasLength.
    /// </summary>
    private static readonly int MaxSlugLength = SshHostConfigurationRules.MaxAliasLength
        - "vaultbridge-".Length - 1 - HashLength;
}
