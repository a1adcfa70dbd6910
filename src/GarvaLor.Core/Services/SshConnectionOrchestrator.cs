/*
 * Prepares one SSH connection in a fixed order: fetch the key pair for the target's credential,
 * add it to the agent, then write the host entry that uses its public key. The ownership value
 * from the agent service says whether this call loaded the identity. Only when it did is the
 * identity removed after a failed host-entry write, so an identity that was already present stays
 * in the agent. The result carries the identity ID, host alias and ownership.
 */
using GarvaLor.Core.Abstractions;
using GarvaLor.Core.Models;

namespace GarvaLor.Core.Services;

/// <summary>
/// Prepara uma conexão: busca o par de chaves no PAM, carrega a identidade no ssh-agent e grava o
/// alias no ssh_config gerenciado. Se a gravação falhar, remove a identidade que ele mesmo carregou.
/// </summary>
public sealed class SshConnectionOrchestrator : ISshConnectionOrchestrator
{
    private readonly ISshPrivateKeyRetrievalService _keyRetrievalService;
    private readonly ISshAgentService _agentService;
    private readonly ISshClientConfigurationService _configurationService;

    public SshConnectionOrchestrator(
        ISshPrivateKeyRetrievalService keyRetrievalService,
        ISshAgentService agentService,
        ISshClientConfigurationService configurationService)
    {
        ArgumentNullException.ThrowIfNull(keyRetrievalService);
        ArgumentNullException.ThrowIfNull(agentService);
        ArgumentNullException.ThrowIfNull(configurationService);
        _keyRetrievalService = keyRetrievalService;
        _agentService = agentService;
        _configurationService = configurationService;
    }

    public async Task<SshConnectionPreparationResult> PrepareConnectionAsync(
        SshConnectionTarget target,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(target);
        // The key pair is disposed when the method ends, on success or failure, after the agent
        // and the config entry have used it.
        using var key = await _keyRetrievalService.RetrieveKeyPairAsync(target.CredentialId, cancellationToken)
            .ConfigureAwait(false);
        var ownership = await _agentService.AddManagedIdentityAsync(key, cancellationToken).ConfigureAwait(false);
        try
        {
            await _configurationService.UpsertHostEntryAsync(
                new SshHostConfiguration(target.HostAlias, target.Host, target.User, key.PublicKey, target.Port),
                cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            if (ownership == SshManagedIdentityOwnership.Owned)
            {
                try
                {
                    // CancellationToken.None lets the cleanup run even when the original failure
                    // was a cancellation.
                    await _agentService.RemoveManagedIdentityAsync(key.IdentityId, CancellationToken.None)
                        .ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // A falha original da configuração prevalece.
                }
            }

            // Rethrows the configuration failure with its original stack, whatever happened during
            // cleanup.
            throw;
        }

        return new SshConnectionPreparationResult(key.IdentityId, target.HostAlias, ownership);
    }
}
