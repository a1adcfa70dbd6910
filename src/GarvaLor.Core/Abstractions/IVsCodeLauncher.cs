using GarvaLor.Core.Models;

namespace GarvaLor.Core.Abstractions;

/// <summary>Abstração para iniciar o Visual Studio Code com o alias SSH gerenciado, sem instalar extensões.</summary>

public interface IVsCodeLauncher
{
    /// <summary>
    /// An unusable alias yields InvalidAlias rather than an exception.
    /// </summary>
    Task<VsCodeLaunchStatus> OpenRemoteSshAsync(string hostAlias, CancellationToken cancellationToken = default);
}
