/*
 * Wraps an authorized device descriptor for display. The name is derived once: the hostname first,
 * then the management address, then a fixed label.
 */
using GarvaLor.Core.Models;

namespace GarvaLor.App.Presentation.ViewModels;

public sealed class DeviceItemViewModel
{
    public const string UnnamedLabel = "Servidor sem nome";

    internal DeviceItemViewModel(SshAuthorizedDeviceDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);

        Descriptor = descriptor;
        // Each candidate goes through DisplayText.Clean, so blank values are skipped and long ones
        // are cut to 80 characters.
        DisplayName = DisplayText.Clean(descriptor.Hostname)
            ?? DisplayText.Clean(descriptor.ManagementAddress)
            ?? UnnamedLabel;
    }

    public string DisplayName { get; }

    internal SshAuthorizedDeviceDescriptor Descriptor { get; }

    public override string ToString() => nameof(DeviceItemViewModel);
}
