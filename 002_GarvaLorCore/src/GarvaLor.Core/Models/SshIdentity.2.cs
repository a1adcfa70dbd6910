namespace GarvaLor.Core.Models;

public enum SshPublicKeyFailure
{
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
    RsaKeyFieldInvalid,
    RsaExponentTruncated,
    RsaExponentEmpty,
    RsaExponentNegativeEncoding,
    RsaModulusTruncated,
    RsaModulusTruncatedAfterSeparator,
    RsaModulusEmpty,
    RsaModulusNegativeEncoding,
    TrailingBytes,
    MalformedRfc4716,
    MalformedPem,
    UnsupportedPemAlgorithm
}
