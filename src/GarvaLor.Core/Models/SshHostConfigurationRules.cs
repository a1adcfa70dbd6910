/*
 * Validators for the values written into OpenSSH host entries: managed aliases, host names, users
 * and ports, each returning false rather than throwing. IsValidHostName dispatches by shape: any
 * colon goes to IPv6 parsing, an all-digit final dot label goes to strict dotted-quad IPv4, and
 * anything else must be DNS labels. All checks accept ASCII characters only.
 */
using System.Globalization;
using System.Net;

namespace GarvaLor.Core.Models;

/// <summary>
/// Bounded OpenSSH-syntax validation.
/// </summary>
public static class SshHostConfigurationRules
{
    private const int MaxDnsLabelLength = 63;
    public const string AliasPrefix = "vaultbridge-";
    public const int MaxAliasLength = 64;
    public const int MaxHostNameLength = 253;
    public const int MaxUserLength = 64;

    /// <summary>
    /// Validates a normalized lower-case alias. Starting and ending hyphens are
    /// rejected because removing the managed prefix must leave a clean hostname-like token.
    /// </summary>
    public static bool IsValidAlias(string? alias)
    {
        // Requiring more characters than the prefix keeps the body non-empty, so body[0] is safe;
        // "vaultbridge-" fails, "vaultbridge-a" passes.
        if (alias is null || alias.Length <= AliasPrefix.Length || alias.Length > MaxAliasLength
            || !alias.StartsWith(AliasPrefix, StringComparison.Ordinal))
        {
            return false;
        }

        var body = alias.AsSpan(AliasPrefix.Length);
        // "vaultbridge-Ab" and "vaultbridge-a-" fail; repeated inner hyphens pass.
        if (!IsLowerAlphaNumeric(body[0]) || !IsLowerAlphaNumeric(body[^1])) return false;
        foreach (var character in body)
        {
            if (!IsLowerAlphaNumeric(character) && character != '-') return false;
        }

        return true;
    }

    /// <summary>Validates a DNS host or address without accepting prefix characters such as "@".</summary>
    public static bool IsValidHostName(string? hostName)
    {
        if (string.IsNullOrEmpty(hostName) || hostName.Length > MaxHostNameLength)
        {
            return false;
        }

        // IPv6 zone suffixes (%scope) are not accepted to keep submitted values
        // unambiguous when serialized into ssh-config lines.
        if (hostName.Contains(':'))
        {
            return IsValidIPv6(hostName);
        }

        var labels = hostName.Split('.');
        // An all-digit last label commits to IPv4, so "1.2.3" and "host.123" are rejected; a
        // trailing dot leaves an empty last label that fails the DNS path.
        if (IsAllAsciiDigits(labels[^1]))
        {
            return IsValidIPv4(labels);
        }

        return labels.All(IsValidDnsLabel);
    }

    public static bool IsValidUser(string? user)
    {
        if (string.IsNullOrEmpty(user) || user.Length > MaxUserLength)
        {
            return false;
        }

        // A user starting with '-' or '.' is rejected.
        if (!IsAsciiLetterOrDigit(user[0]) && user[0] != '_')
        {
            return false;
        }

        foreach (var character in user)
        {
            if (!IsAsciiLetterOrDigit(character) && character is not ('-' or '.' or '_'))
            {
                return false;
            }
        }

        return true;
    }

    public static bool IsValidPort(int port) => port is >= 1 and <= 65535;

    private static bool IsValidIPv4(string[] labels)
    {
        if (labels.Length != 4)
        {
            return false;
        }

        foreach (var label in labels)
        {
            // Octets are 1–3 digits, no leading zero, at most 255: "0" passes, "010" and "256"
            // fail; three digits keep int.Parse in range.
            if (label.Length is < 1 or > 3 || !IsAllAsciiDigits(label)
                || (label.Length > 1 && label[0] == '0')
                || int.Parse(label, NumberStyles.None, CultureInfo.InvariantCulture) > 255)
            {
                return false;
            }
        }

        return true;
    }

    private static bool IsValidIPv6(string hostName)
    {
        // Only hex digits, colons and dots are allowed, which rules out
        // brackets, zones and prefixes that IPAddress.TryParse alone accepts.
        foreach (var character in hostName)
        {
            if (!Uri.IsHexDigit(character) && character is not (':' or '.'))
            {
                return false;
            }
        }

        return IPAddress.TryParse(hostName, out var address)
               && address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6;
    }

    private static bool IsValidDnsLabel(string label)
    {
        // Labels run 1–63 characters and begin and end with a letter or digit, so the empty label
        // in "a..b" fails.
        if (label.Length is < 1 or > MaxDnsLabelLength
            || !IsAsciiLetterOrDigit(label[0])
            || !IsAsciiLetterOrDigit(label[^1]))
        {
            return false;
        }

        foreach (var character in label)
        {
            if (!IsAsciiLetterOrDigit(character) && character != '-')
            {
                return false;
            }
        }

        return true;
    }

    private static bool IsAllAsciiDigits(string value)
    {
        if (value.Length == 0)
        {
            return false;
        }

        foreach (var character in value)
        {
            if (character is < '0' or > '9')
            {
                return false;
            }
        }

        return true;
    }

    private static bool IsLowerAlphaNumeric(char c) => c is (>= 'a' and <= 'z') or (>= '0' and <= '9');

    private static bool IsAsciiLetterOrDigit(char c) => c is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9');
}
