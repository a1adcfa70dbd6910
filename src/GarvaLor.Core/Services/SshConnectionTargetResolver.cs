/*
 * Turns a credential descriptor and optional overrides into a connection target, or into an
 * unresolved result naming the first check that failed. Checks run in order: credential id, host,
 * user, port. The host is taken from a non-blank override, else the management address, else the
 * hostname. The alias comes from SshHostAliasFactory, and the display name from the first
 * descriptor field that is non-empty after sanitizing.
 */
using System.Linq;
using GarvaLor.Core.Models;

namespace GarvaLor.Core.Services;

public static class SshConnectionTargetResolver
{
    public const int DefaultPort = 22;

    public static SshConnectionTargetResolution Resolve(
        SshCredentialDescriptor descriptor,
        string? hostOverride = null,
        int? portOverride = null,
        string? aliasDisplayHost = null)
    {
        ArgumentNullException.ThrowIfNull(descriptor);

        if (string.IsNullOrWhiteSpace(descriptor.Id))
            return SshConnectionTargetResolution.Unresolved(
                SshConnectionTargetUnresolvedReason.InvalidCredentialId);

        string host;
        // A whitespace-only override counts as absent and falls back to the descriptor; a
        // non-blank but invalid override fails instead of falling back.
        if (!string.IsNullOrWhiteSpace(hostOverride))
        {
            if (!SshHostConfigurationRules.IsValidHostName(hostOverride))
                return SshConnectionTargetResolution.Unresolved(
                    SshConnectionTargetUnresolvedReason.InvalidHostOverride);
            host = hostOverride;
        }
        else if (SshHostConfigurationRules.IsValidHostName(descriptor.ManagementAddress))
        {
            host = descriptor.ManagementAddress!;
        }
        else if (SshHostConfigurationRules.IsValidHostName(descriptor.Hostname))
        {
            host = descriptor.Hostname;
        }
        else
        {
            return SshConnectionTargetResolution.Unresolved(
                SshConnectionTargetUnresolvedReason.MissingHost);
        }

        if (!SshHostConfigurationRules.IsValidUser(descriptor.Username))
            return SshConnectionTargetResolution.Unresolved(
                SshConnectionTargetUnresolvedReason.InvalidUser);

        // Port 22 is used when no override is given; an explicit override is validated like any
        // other port.
        var port = portOverride ?? DefaultPort;
        if (!SshHostConfigurationRules.IsValidPort(port))
            return SshConnectionTargetResolution.Unresolved(
                SshConnectionTargetUnresolvedReason.InvalidPort);

        var target = new SshConnectionTarget(
            descriptor.Id,
            GetDisplayName(descriptor),
            host,
            descriptor.Username,
            port,
            SshHostAliasFactory.Create(descriptor.Id, host, aliasDisplayHost));
        return SshConnectionTargetResolution.Resolved(target);
    }

    /// <summary>
    /// Tries Hostname, Identifier, then Id, even when the host came from an override or the
    /// management address. Throws only if all three are empty after sanitizing.
    /// </summary>
    private static string GetDisplayName(SshCredentialDescriptor descriptor)
    {
        foreach (var candidate in new[] { descriptor.Hostname, descriptor.Identifier, descriptor.Id })
        {
            var sanitized = SanitizeDisplayName(candidate);
            if (sanitized.Length > 0) return sanitized;
        }

        throw new InvalidOperationException("Não foi possível determinar o nome exibido do alvo.");
    }

    /// <summary>
    /// Replaces each unsafe character with a space, trims, and caps the result at 128 characters.
    /// Example: a 130-character value whose 128th character is a space is cut to 128 characters,
    /// then right-trimmed to 127.
    /// </summary>
    private static string SanitizeDisplayName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        var characters = value.Select(c =>
            SshConnectionTarget.IsUnsafeDisplayCharacter(c) ? ' ' : c);
        var sanitized = string.Concat(characters).Trim();
        return sanitized.Length <= 128
            ? sanitized
            : sanitized[..128].TrimEnd();
    }
}
