using System.Diagnostics;

namespace GarvaLor.Infrastructure.VsCode;

/// <summary>
/// Starts a <see cref="ProcessStartInfo"/> for the editor. Abstracted here (Infrastructure only)
/// so launching is unit-testable without starting a real editor.
/// </summary>
public interface IVsCodeProcessStarter
{
    /// <summary>
    /// Attempts to start the process described by <paramref name="startInfo"/>.
    /// </summary>
    bool TryStart(ProcessStartInfo startInfo);
}
