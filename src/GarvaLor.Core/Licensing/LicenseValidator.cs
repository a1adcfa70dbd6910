/*
 * Checks a license file in a fixed order: decode the format, verify the signature over the signing
 * input, deserialize the payload, then check the device, the start time and the expiry against the
 * given time. The first failing check decides the result. Failures found after deserialization
 * also carry the parsed activation.
 */
namespace GarvaLor.Core.Licensing;

public enum LicenseFailureReason
{
    NotActivated,
    InvalidFormat,
    UnsupportedSchema,
    InvalidSignature,
    InvalidFields,
    DeviceMismatch,
    NotYetValid,
    Expired,
    DeviceIdentityUnavailable,
    PublicKeyNotConfigured
}

public sealed class LicenseValidator
{
    private readonly LicensePublicKey _publicKey;

    public LicenseValidator(LicensePublicKey publicKey)
    {
        ArgumentNullException.ThrowIfNull(publicKey);
        _publicKey = publicKey;
    }

    public LicenseValidationResult Validate(byte[] content, string currentDeviceId, DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(currentDeviceId);
        // TryDecode returns a failure reason or null; the { } pattern matches only a non-null
        // reason, which is returned unchanged.
        if (LicenseFormat.TryDecode(content, out byte[] payloadBytes, out byte[] signature) is { } format)
        {
            return LicenseValidationResult.Invalid(format);
        }

        // The signature is verified before the payload is parsed, so an altered payload never
        // reaches the deserializer.
        if (!_publicKey.Verify(LicenseFormat.BuildSigningInput(payloadBytes), signature))
        {
            return LicenseValidationResult.Invalid(LicenseFailureReason.InvalidSignature);
        }

        if (LicensePayloadSerializer.TryDeserialize(payloadBytes, out LicenseActivation activation) is { } payload)
        {
            return LicenseValidationResult.Invalid(payload);
        }

        if (!string.Equals(activation.DeviceId, DeviceId.TryNormalize(currentDeviceId), StringComparison.Ordinal))
        {
            return LicenseValidationResult.Invalid(LicenseFailureReason.DeviceMismatch, activation);
        }

        if (nowUtc < activation.NotBefore)
        {
            return LicenseValidationResult.Invalid(LicenseFailureReason.NotYetValid, activation);
        }

        // NotBefore is inclusive and ExpiresAt is exclusive, so a time exactly equal to ExpiresAt
        // yields Expired.
        if (nowUtc >= activation.ExpiresAt)
        {
            return LicenseValidationResult.Invalid(LicenseFailureReason.Expired, activation);
        }

        return LicenseValidationResult.Valid(activation);
    }
}
