/*
 * Declares the licensing contract: reading the device identifier, checking the current license
 * status, and importing a license from raw bytes or from a file path.
 */
using GarvaLor.Core.Licensing;

namespace GarvaLor.Core.Abstractions;

public interface ILicenseService
{
    string GetDeviceId();

    Task<LicenseValidationResult> GetStatusAsync(CancellationToken cancellationToken = default);

    Task<LicenseValidationResult> ImportAsync(byte[] content, CancellationToken cancellationToken = default);

    Task<LicenseValidationResult> ImportFileAsync(string path, CancellationToken cancellationToken = default);
}
