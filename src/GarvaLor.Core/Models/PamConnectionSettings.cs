/*
 * Immutable PAM connection settings: the service base URL and a client identifier.
 */
namespace GarvaLor.Core.Models;

public sealed record PamConnectionSettings(
    Uri BaseUrl,
    string ClientId);
