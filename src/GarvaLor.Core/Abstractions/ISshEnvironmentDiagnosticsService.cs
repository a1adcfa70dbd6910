using GarvaLor.Core.Models;

namespace GarvaLor.Core.Abstractions;

/// <summary>Abstração para diagnóstico do ambiente OpenSSH, sem garantia de funcionalidade SSH.</summary>
public interface ISshEnvironmentDiagnosticsService
{
    /// <summary>
    /// A clean diagnosis does not mean SSH connections will succeed.
    /// </summary>
    Task<SshEnvironmentDiagnostics> DiagnoseAsync(CancellationToken cancellationToken = default);
}
