/*
 * Immutable card pairing a non-blank title with a status. StatusText maps each defined
 * EnvironmentStatus to display text and throws ArgumentOutOfRangeException on read for an
 * undefined value such as (EnvironmentStatus)7.
 */
namespace GarvaLor.App.Presentation.ViewModels;

public sealed class StatusCardViewModel
{
    public StatusCardViewModel(string title, EnvironmentStatus status)
    {
        // Null, empty or whitespace titles throw at construction.
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        Title = title;
        Status = status;
    }

    public string Title { get; }

    public EnvironmentStatus Status { get; }

    public string StatusText => Status switch
    {
        EnvironmentStatus.Unknown => "A verificar",
        EnvironmentStatus.NotConfigured => "Não configurado",
        EnvironmentStatus.Configured => "Configurado",
        EnvironmentStatus.Checking => "Verificando",
        EnvironmentStatus.Ready => "Pronto",
        EnvironmentStatus.Warning => "Atenção",
        EnvironmentStatus.Error => "Erro",
        _ => throw new ArgumentOutOfRangeException(nameof(Status), Status, null)
    };
}
