using System.Security;
using Microsoft.Win32;
using GarvaLor.Core.Abstractions;
using GarvaLor.Core.Licensing;

namespace GarvaLor.Infrastructure.Licensing;

/// <summary>
/// Provides the device id derived from the Windows MachineGuid value. The MachineGuid is hashed
/// in memory and never persisted or logged.
/// </summary>
public sealed class WindowsDeviceIdentityProvider : IDeviceIdentityProvider
{
    private readonly Func<string?> _readMachineGuid;

    /// <summary>
    /// Creates a provider backed by the 64-bit machine registry hive.
    /// </summary>
    public WindowsDeviceIdentityProvider()
        : this(ReadMachineGuidFromRegistry)
    {
    }

    /// <summary>
    /// Creates a provider backed by an injectable MachineGuid source (testing hook).
    /// </summary>
    internal WindowsDeviceIdentityProvider(Func<string?> readMachineGuid)
    {
        ArgumentNullException.ThrowIfNull(readMachineGuid);

        _readMachineGuid = readMachineGuid;
    }

    /// <inheritdoc />
    public string? TryGetDeviceId()
    {
        string? machineGuid;
        try
        {
            machineGuid = _readMachineGuid();
        }
        catch (Exception exception) when (exception is SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }

        // A missing or blank value yields null, so only non-blank input reaches
        // DeviceId.FromMachineGuid.
        return string.IsNullOrWhiteSpace(machineGuid) ? null : DeviceId.FromMachineGuid(machineGuid);
    }

    private static string? ReadMachineGuidFromRegistry()
    {
        // The 64-bit view is forced so that a 32-bit process does not get the WOW64-redirected
        // key.
        using var under64Bit = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var cryptography = under64Bit.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        // A missing subkey, a missing value, or a value that is not a string all give null.
        return cryptography?.GetValue("MachineGuid") as string;
    }
}
