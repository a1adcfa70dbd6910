namespace GarvaLor.Core.Models;

/// <summary>Status resumido da abertura do VS Code; stdout, stderr e caminhos internos não cruzam a fronteira.</summary>

public enum VsCodeLaunchStatus
{
    /// <summary>
    /// Started is the zero value, so a default-initialized status reads as a successful launch.
    /// </summary>
    Started,
    InvalidAlias,
    VsCodeNotFound,
    PortableModeUnsupported,
    ExtensionsDirectoryNotFound,
    OpenSshUnavailable,
    SettingsUnavailable,
    StartFailed
}
