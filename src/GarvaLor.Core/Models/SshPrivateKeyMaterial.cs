namespace GarvaLor.Core.Models;

/// <summary>
/// Temporary, volatile holder for a private SSH key read back from the
/// credential vault.
/// </summary>
/// <remarks>
/// <list type="bullet">
/// <item>
/// <strong>Secret-bearing object.</strong> NEVER persist an instance to disk,
/// log it, or embed it in an exception message. Converting to an immutable
/// representation such as <see langword="string"/> should be avoided because
/// it cannot be cleared deterministically.
/// </item>
/// <item>
/// Byte overwrite cannot prove removal of every runtime/kernel-backing copy.
/// Callers must still minimize how long the key is exposed.
/// </item>
/// <item>
/// <strong>Disposal contract (CWE-226).</strong> Immediately after use,
/// callers must call <see cref="Dispose"/> (directly or via <c>using</c>)
/// so the byte buffer is overwritten with <c>0x00</c> before being released,
/// minimizing the time the key remains resident in memory.
/// </item>
/// </list>
/// </remarks>
public sealed class SshPrivateKeyMaterial : IDisposable
{
    /// <summary>
    /// Nullable because Dispose drops the reference after clearing it.
    /// </summary>
    private byte[]? _privateKeyBytes;
    private bool _disposed;

    /// <summary>
    /// Initializes a new instance containing the private key for <paramref name="identityId"/>.
    /// </summary>
    /// <param name="identityId">Identifier of the source <see cref="SshIdentity"/>; must not be blank.</param>
    /// <param name="privateKeyBytes">Raw private key bytes. Ownership is transferred to this instance.</param>
    public SshPrivateKeyMaterial(string identityId, byte[] privateKeyBytes)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(identityId);
        ArgumentNullException.ThrowIfNull(privateKeyBytes);

        IdentityId = identityId;
        // The array is kept without copying, so the caller's own array is the one zeroed on
        // Dispose. The caller must not keep using it.
        _privateKeyBytes = privateKeyBytes;
    }

    /// <summary>Identifier of the <see cref="SshIdentity"/> this key belongs to.</summary>
    public string IdentityId { get; }

    /// <summary>
    /// Read-only view over the raw private key bytes, valid until
    /// <see cref="Dispose"/> is called.
    /// </summary>
    /// <exception cref="ObjectDisposedException">This instance has been disposed.</exception>
    public ReadOnlySpan<byte> AsSpan()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The span aliases the stored array. A span taken before Dispose stays valid but reads
        // zeros afterwards.
        return _privateKeyBytes;
    }

    /// <summary>
    /// Overwrites the private key buffer with <c>0x00</c> (CWE-226) and
    /// releases it. Safe to call multiple times.
    /// </summary>
    public void Dispose()
    {
        // Repeated calls return here, which makes Dispose idempotent.
        if (_disposed)
        {
            return;
        }

        // Best-effort only: overwrite the caller-controlled byte array, but
        // copies already made by the runtime or operating system are not proven absent.
        if (_privateKeyBytes is not null)
        {
            Array.Clear(_privateKeyBytes);
        }

        _privateKeyBytes = null;
        _disposed = true;
    }

    /// <summary>
    /// Deliberately non-sensitive representation: never emits key material
    /// (CWE-532 — log/exception hygiene).
    /// </summary>
    public override string ToString() => $"SshPrivateKeyMaterial(IdentityId={IdentityId})";
}

/// <summary>
/// Result of retrieving a stored SSH private key, bound to its corresponding
/// public key so the two halves of an identity can never be mixed up.
/// </summary>
public sealed class SshPrivateKeyRetrievalResult : IDisposable
{
    /// <summary>
    /// If this constructor throws, privateKey is not disposed here; the caller keeps ownership
    /// until construction succeeds.
    /// </summary>
    public SshPrivateKeyRetrievalResult(SshPrivateKeyMaterial privateKey, string publicKey)
    {
        ArgumentNullException.ThrowIfNull(privateKey);
        ArgumentNullException.ThrowIfNull(publicKey);
        if (!SshPublicKeyFormat.TryNormalize(publicKey, out var normalizedPublicKey))
        {
            throw new ArgumentException("A chave pública SSH é inválida.", nameof(publicKey));
        }

        PrivateKey = privateKey;
        PublicKey = normalizedPublicKey;
    }

    /// <summary>
    /// Temporary private-key holder; see <see cref="SshPrivateKeyMaterial"/> for
    /// the clearing and disposal contract.
    /// </summary>
    public SshPrivateKeyMaterial PrivateKey { get; }

    /// <summary>
    /// OpenSSH-format public key associated with the stored identity. Not secret.
    /// </summary>
    public string PublicKey { get; }

    /// <summary>Identifier of the corresponding <see cref="SshIdentity"/>.</summary>
    public string IdentityId => PrivateKey.IdentityId;

    /// <summary>
    /// Disposes the contained private-key material (CWE-226).
    /// </summary>
    public void Dispose() => PrivateKey.Dispose();

    /// <inheritdoc />
    public override string ToString() => $"SshPrivateKeyRetrievalResult(IdentityId={IdentityId})";
}
