/*
 * Checks and stores an offline license tied to this machine's device ID. GetStatusAsync validates
 * whatever the store holds. The import methods validate new content and save it only when it is
 * valid, so an invalid import leaves the stored license untouched. Both paths share Validate,
 * which needs a device ID and a configured public key before it passes the bytes to
 * LicenseValidator. LicenseValidator receives the current UTC time from the injected TimeProvider.
 */
using GarvaLor.Core.Abstractions;
using GarvaLor.Core.Licensing;

namespace GarvaLor.Core.Services;

/// <summary>
/// Estado e importação da licença offline deste dispositivo. Só uma ativação válida para este
/// Device ID, assinada pela chave configurada e dentro da validade, é gravada.
/// </summary>
public sealed class LicenseService : ILicenseService
{
    private readonly IDeviceIdentityProvider _deviceIdentityProvider;
    private readonly ILicensePublicKeyProvider _publicKeyProvider;
    private readonly ILicenseStore _store;
    private readonly TimeProvider _timeProvider;

    public LicenseService(
        IDeviceIdentityProvider deviceIdentityProvider,
        ILicensePublicKeyProvider publicKeyProvider,
        ILicenseStore store,
        TimeProvider timeProvider)
    {
        ArgumentNullException.ThrowIfNull(deviceIdentityProvider);
        ArgumentNullException.ThrowIfNull(publicKeyProvider);
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(timeProvider);
        _deviceIdentityProvider = deviceIdentityProvider;
        _publicKeyProvider = publicKeyProvider;
        _store = store;
        _timeProvider = timeProvider;
    }

    public string? GetDeviceId() => _deviceIdentityProvider.TryGetDeviceId();

    public async Task<LicenseValidationResult> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        var stored = await _store.LoadAsync(cancellationToken).ConfigureAwait(false);
        // An empty or missing stored license is treated as none, which gives NotActivated once the
        // device ID and key are available.
        return Validate(stored is { Length: > 0 } ? stored : null);
    }

    public async Task<LicenseValidationResult> ImportAsync(byte[] content, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(content);
        // Validation runs before anything is written, so the store only ever receives content that
        // passed.
        var result = Validate(content);
        if (result.IsValid)
        {
            await _store.SaveAsync(content, cancellationToken).ConfigureAwait(false);
        }

        return result;
    }

    public async Task<LicenseValidationResult> ImportFileAsync(string path, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        byte[] content;
        try
        {
            // The size is checked before reading, so an oversized file is never loaded. A missing
            // file makes Length throw FileNotFoundException, an IOException, which also ends as
            // InvalidFormat.
            if (new FileInfo(path).Length > LicenseFormat.MaxFileSize)
            {
                return LicenseValidationResult.Invalid(LicenseFailureReason.InvalidFormat);
            }

            content = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException)
        {
            return LicenseValidationResult.Invalid(LicenseFailureReason.InvalidFormat);
        }

        return await ImportAsync(content, cancellationToken).ConfigureAwait(false);
    }

    private LicenseValidationResult Validate(byte[]? content)
    {
        // Checked in this order: device identity, then public key, then content. For example, a
        // machine without a device ID reports DeviceIdentityUnavailable even when no license is
        // stored.
        var deviceId = _deviceIdentityProvider.TryGetDeviceId();
        if (deviceId is null)
        {
            return LicenseValidationResult.Invalid(LicenseFailureReason.DeviceIdentityUnavailable);
        }

        var publicKey = _publicKeyProvider.GetPublicKey();
        if (publicKey is null)
        {
            return LicenseValidationResult.Invalid(LicenseFailureReason.PublicKeyNotConfigured);
        }

        return content is null
            ? LicenseValidationResult.Invalid(LicenseFailureReason.NotActivated)
            : new LicenseValidator(publicKey).Validate(content, deviceId, _timeProvider.GetUtcNow());
    }
}
