namespace GarvaLor.Core.Models;

/// <summary>
/// Public metadata describing a stored OpenSSH identity.
/// </summary>
/// <remarks>
/// Values of this type carry no secret material: the key fingerprint is a
/// non-reversible digest of the public key, and the private key itself is
/// retrieved separately.
/// </remarks>
/// <param name="Id">Stable, unique identifier of the identity.</param>
/// <param name="Label">Human-readable label chosen by the user (for example, "Production server").</param>
/// <param name="PublicKeyFingerprint">
/// Public-key fingerprint, prefixed by its hash algorithm as produced by
/// OpenSSH key tools. Not secret in itself (derived from a public key), but it
/// is treated as non-essential identifying metadata (CWE-532).
/// </param>
/// <param name="CreatedAtUtc">Creation timestamp of the identity, in UTC.</param>
public sealed record SshIdentity(
    string Id,
    string Label,
    string PublicKeyFingerprint,
    DateTimeOffset CreatedAtUtc);

/// <summary>
/// Why TryNormalize rejected an input.
/// </summary>
public enum SshPublicKeyFailure
{
    /// <summary>
    /// The only success value; every other member makes TryNormalize return false.
    /// </summary>
    None,
    Empty,
    TooLong,
    PrivateKeyMaterial,
    ControlCharacters,
    MultipleLines,
    AuthorizedKeysOptions,
    UnsupportedFormat,
    InvalidType,
    MalformedBase64,
    TypeMismatch,
    MalformedBlob,
    BlobTruncated,
    /// <summary>
    /// Returned for a non-minimal mpint in either RSA field, such as a needless leading zero byte.
    /// </summary>
    RsaKeyFieldInvalid,
    RsaExponentTruncated,
    RsaExponentEmpty,
    RsaExponentNegativeEncoding,
    RsaModulusTruncated,
    /// <summary>
    /// Modulus length read, but fewer bytes follow than it declares. The exponent reports
    /// RsaExponentTruncated for both cases.
    /// </summary>
    RsaModulusTruncatedAfterSeparator,
    RsaModulusEmpty,
    RsaModulusNegativeEncoding,
    TrailingBytes,
    MalformedRfc4716,
    MalformedPem,
    UnsupportedPemAlgorithm
}
