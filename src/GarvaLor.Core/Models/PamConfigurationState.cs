/*
 * Pairs optional PAM connection settings with a stored-secret flag; being configured needs both.
 */
namespace GarvaLor.Core.Models;

public sealed record PamConfigurationState(
    PamConnectionSettings? Connection,
    bool HasStoredSecret)
{
    public bool IsConfigured => Connection is not null && HasStoredSecret;
}
