/*
 * Immutable records that compare by value, describing SSH credentials and authorized devices; a
 * management address is null when omitted.
 */
namespace GarvaLor.Core.Models;

public sealed record SshCredentialDescriptor(
    string Id,
    string Identifier,
    string Username,
    string Hostname,
    string Type,
    string? ManagementAddress = null
);

public sealed record SshAuthorizedDeviceDescriptor(
    string Hostname,
    string? ManagementAddress = null
);
