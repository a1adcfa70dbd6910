using System.Globalization;

namespace GarvaLor.Core.Models;

/// <summary>Motivo pelo qual o alvo de conexão SSH não pôde ser resolvido.</summary>
public enum SshConnectionTargetUnresolvedReason
{
    MissingHost,
    InvalidHostOverride,
    InvalidUser,
    InvalidPort,
    InvalidCredentialId
}

/// <summary>Destino SSH resolvido a partir de uma credencial; não carrega material secreto.</summary>
public sealed record SshConnectionTarget(
    string CredentialId,
    string DisplayName,
    string Host,
    string User,
    int Port,
    string HostAlias)
{
    /// <summary>Caracteres que não podem aparecer num nome exibido: controle, formato e separadores de linha/parágrafo.</summary>
    public static bool IsUnsafeDisplayCharacter(char character) =>
        char.GetUnicodeCategory(character) is UnicodeCategory.Control or UnicodeCategory.Format
            or UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator;
}

/// <summary>Resultado da resolução do destino: um alvo, ou o motivo pelo qual não foi resolvido.</summary>
public sealed record SshConnectionTargetResolution
{
    /// <summary>
    /// Private so that only the factories build it. Exactly one of Target or UnresolvedReason is
    /// set.
    /// </summary>
    private SshConnectionTargetResolution(SshConnectionTarget? target, SshConnectionTargetUnresolvedReason? unresolvedReason)
    {
        Target = target;
        UnresolvedReason = unresolvedReason;
    }

    public SshConnectionTarget? Target { get; }

    public SshConnectionTargetUnresolvedReason? UnresolvedReason { get; }

    public static SshConnectionTargetResolution Resolved(SshConnectionTarget target)
    {
        // Rejects null, so a resolved result always has a target.
        ArgumentNullException.ThrowIfNull(target);
        return new(target, null);
    }

    public static SshConnectionTargetResolution Unresolved(SshConnectionTargetUnresolvedReason reason) => new(null, reason);
}

/// <summary>Resultado da preparação: identidade no ssh-agent e alias gravado no ssh_config.</summary>
public sealed record SshConnectionPreparationResult(
    string IdentityId,
    string HostAlias,
    SshManagedIdentityOwnership Ownership);

/// <summary>Posse de uma conexão preparada; liberar a última posse limpa o agente e o alias.</summary>
public sealed class SshConnectionLease
{
    /// <summary>
    /// Issuer-supplied callback. It receives the lease itself, so it can tell which holder is
    /// releasing.
    /// </summary>
    private readonly Func<SshConnectionLease, CancellationToken, Task> _release;

    public SshConnectionLease(
        object owner,
        string hostAlias,
        string identityId,
        SshManagedIdentityOwnership ownership,
        Func<SshConnectionLease, CancellationToken, Task> release)
    {
        // Only owner and release are checked. Alias and identity id are stored as given.
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(release);
        Owner = owner;
        HostAlias = hostAlias;
        IdentityId = identityId;
        Ownership = ownership;
        _release = release;
    }

    public object Owner { get; }

    public string HostAlias { get; }

    public string IdentityId { get; }

    public SshManagedIdentityOwnership Ownership { get; }

    /// <summary>
    /// Every call invokes the callback again. The lease does not track whether it was already
    /// released.
    /// </summary>
    public Task ReleaseAsync(CancellationToken cancellationToken = default) => _release(this, cancellationToken);

    /// <summary>
    /// Shows only the alias, never the identity id or owner.
    /// </summary>
    public override string ToString() => $"SshConnectionLease(HostAlias={HostAlias})";
}
