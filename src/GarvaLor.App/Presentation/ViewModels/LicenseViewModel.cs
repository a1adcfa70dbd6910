/*
 * Presents license state: LoadAsync reads the current status and ImportAsync imports an activation
 * file. Both pass the service result to Apply, which sets HasError and StatusMessage. Exceptions
 * from the service are not caught here and reach the caller.
 */
using GarvaLor.Core.Abstractions;

namespace GarvaLor.App.Presentation.ViewModels;

/// <summary>
/// State for the offline activation section. Holds only the (non-secret) <c>DeviceId</c>
/// and the outcome of the last import.
/// </summary>
public sealed class LicenseViewModel : ViewModelBase
{
    private readonly ILicenseService _licenseService;
    /// <summary>
    /// Placeholder text shown until the first LoadAsync or ImportAsync completes.
    /// </summary>
    private string _statusMessage = "Verificando licença…";
    private bool _hasError;

    public LicenseViewModel(ILicenseService licenseService)
    {
        ArgumentNullException.ThrowIfNull(licenseService);
        _licenseService = licenseService;
        // Read once at construction; a null device id becomes a fixed placeholder label instead of
        // an empty field.
        DeviceId = licenseService.GetDeviceId() ?? "Indisponível";
    }

    public string DeviceId { get; }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    public bool HasError
    {
        get => _hasError;
        private set => SetProperty(ref _hasError, value);
    }

    public async Task LoadAsync(CancellationToken cancellationToken = default)
        => Apply(await _licenseService.GetStatusAsync(cancellationToken));

    public async Task ImportAsync(string path, CancellationToken cancellationToken = default)
        => Apply(await _licenseService.ImportFileAsync(path, cancellationToken), importing: true);

    /// <summary>
    /// The importing flag only adds a prefix on success and picks the fallback text on failure, so
    /// one method serves both entry points.
    /// </summary>
    private void Apply(Core.Licensing.LicenseValidationResult result, bool importing = false)
    {
        // A valid result is assumed to carry Activation. The expiry date is always formatted
        // day/month/year, whatever the current culture.
        if (result.IsValid)
        {
            var activation = result.Activation!;
            HasError = false;
            StatusMessage = $"{(importing ? "Ativação importada. " : string.Empty)}" +
                $"Licença válida — {activation.OrganizationName}, até {activation.ExpiresAt:dd/MM/yyyy}.";
            return;
        }

        // A missing activation on a plain load is informational, not an error, while during import
        // every failure is an error. Example: LoadAsync returning NotActivated gives HasError
        // false, but ImportAsync returning the same reason gives true.
        HasError = importing || result.Failure != Core.Licensing.LicenseFailureReason.NotActivated;
        // An invalid result is assumed to carry a Failure reason; Value throws otherwise.
        StatusMessage = Describe(result.Failure!.Value, importing);
    }

    // Public, deliberate, PT-BR messages — no raw result, token, key, signature footprint or internal stack trace.
    private static string Describe(Core.Licensing.LicenseFailureReason reason, bool importing) => reason switch
    {
        Core.Licensing.LicenseFailureReason.NotActivated => "Nenhuma ativação importada neste computador.",
        Core.Licensing.LicenseFailureReason.InvalidFormat => "Arquivo de ativação inválido.",
        Core.Licensing.LicenseFailureReason.UnsupportedSchema => "Formato de ativação não suportado por esta versão do VaultBridge.",
        Core.Licensing.LicenseFailureReason.InvalidSignature => "Assinatura da ativação inválida.",
        Core.Licensing.LicenseFailureReason.InvalidFields => "A ativação contém dados inválidos.",
        Core.Licensing.LicenseFailureReason.DeviceMismatch => "Esta ativação foi emitida para outro dispositivo.",
        Core.Licensing.LicenseFailureReason.NotYetValid => "A ativação ainda não está em vigor.",
        Core.Licensing.LicenseFailureReason.Expired => "A ativação expirou.",
        Core.Licensing.LicenseFailureReason.DeviceIdentityUnavailable => "Não foi possível identificar este dispositivo.",
        Core.Licensing.LicenseFailureReason.PublicKeyNotConfigured => "Esta versão do VaultBridge não está configurada para verificar licenças.",
        _ => importing ? "Não foi possível importar a ativação." : "Licença inválida."
    };
}
