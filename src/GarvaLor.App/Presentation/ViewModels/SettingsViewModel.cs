/*
 * Edits the saved connection settings, persists them and tests authentication against them.
 * LoadAsync fills the URL and client id from the configuration service, then loads license state.
 * SaveAsync sends those fields plus a client secret passed per call and never held in a field.
 * TestConfigurationAsync requests an access token. Save and test both report only through HasError
 * and StatusMessage, and IsTesting keeps tests from overlapping.
 */
using System.Windows.Input;
using GarvaLor.App.Presentation.Commands;
using GarvaLor.Core.Abstractions;
using GarvaLor.Core.Models;
using GarvaLor.Providers.Senhasegura;
using GarvaLor.Providers.Senhasegura.Authentication;

namespace GarvaLor.App.Presentation.ViewModels;

public sealed class SettingsViewModel : ViewModelBase
{
    private readonly IPamConfigurationService _pamConfigurationService;
    private readonly ISenhaseguraAuthenticator _authenticator;
    private string _pamServerUrl = string.Empty;
    private string _clientId = string.Empty;
    private string? _statusMessage;
    private bool _hasError;
    private bool _isTesting;

    public SettingsViewModel(IPamConfigurationService pamConfigurationService, ISenhaseguraAuthenticator authenticator,
        LicenseViewModel? license = null)
    {
        ArgumentNullException.ThrowIfNull(pamConfigurationService);
        ArgumentNullException.ThrowIfNull(authenticator);
        _pamConfigurationService = pamConfigurationService;
        _authenticator = authenticator;
        License = license;
        // The predicate reads IsTesting, so the command is disabled while a test started by any
        // caller runs. The command passes no cancellation token.
        TestConfigurationCommand = new AsyncRelayCommand(() => TestConfigurationAsync(), () => !IsTesting);
    }

    /// <summary>Offline activation status and import; <c>null</c> when no license service is available.</summary>
    public LicenseViewModel? License { get; }

    public string PamServerUrl
    {
        get => _pamServerUrl;
        set => SetProperty(ref _pamServerUrl, value);
    }

    public string ClientId
    {
        get => _clientId;
        set => SetProperty(ref _clientId, value);
    }

    public string? StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    public bool HasError
    {
        get => _hasError;
        private set => SetProperty(ref _hasError, value);
    }

    public bool IsTesting
    {
        get => _isTesting;
        private set
        {
            if (SetProperty(ref _isTesting, value))
            {
                // WPF command managers do not reliably invalidate both the initial
                // can-execute state and a property transition between two async commands.
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public ICommand TestConfigurationCommand { get; }

    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        var state = await _pamConfigurationService.LoadAsync(cancellationToken);
        // With no saved connection, the current field values are left as they are.
        if (state.Connection is not null)
        {
            PamServerUrl = state.Connection.BaseUrl.ToString();
            ClientId = state.Connection.ClientId;
        }
        // License is optional and is loaded after the configuration, so one LoadAsync call
        // populates both sections.
        if (License is not null)
            await License.LoadAsync(cancellationToken);
    }

    public async Task<bool> SaveAsync(string? clientSecret, CancellationToken cancellationToken = default)
    {
        try
        {
            var validationResult = await _pamConfigurationService.SaveAsync(
                PamServerUrl,
                ClientId,
                clientSecret,
                cancellationToken);
            if (validationResult.IsValid)
            {
                HasError = false;
                StatusMessage = "Configuração salva.";
                return true;
            }

            // Error texts are joined by single spaces; for example, two errors "A." and "B."
            // become the message "A. B.".
            HasError = true;
            StatusMessage = string.Join(" ", validationResult.Errors);
            return false;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Any other failure becomes a generic message and false. Cancellation is excluded by
            // the filter and propagates to the caller.
            HasError = true;
            StatusMessage = "Não foi possível salvar a configuração. Tente novamente.";
            return false;
        }
    }

    public async Task TestConfigurationAsync(CancellationToken cancellationToken = default)
    {
        // Guard for direct callers; the command itself is already disabled while IsTesting is
        // true.
        if (IsTesting)
        {
            return;
        }

        IsTesting = true;
        // Clears any earlier error before the attempt, so a stale failure is not shown while
        // testing.
        HasError = false;
        StatusMessage = "Testando...";
        try
        {
            await _authenticator.GetAccessTokenAsync(cancellationToken);
            HasError = false;
            StatusMessage = "Autenticação realizada com sucesso.";
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported as a neutral outcome, not an error.
            HasError = false;
            StatusMessage = "Teste cancelado.";
        }
        catch (SenhaseguraProviderException exception)
        {
            HasError = true;
            // The reason picks a user message, and ConnectionMessages combines it with the
            // exception's diagnostic code.
            StatusMessage = ConnectionMessages.WithDiagnostic(
                MapErrorMessage(exception.Reason),
                exception.DiagnosticCode);
        }
        catch (Exception)
        {
            // Unclassified failures get a generic message, so no exception text reaches the UI.
            HasError = true;
            StatusMessage = "Não foi possível testar a configuração. Tente novamente.";
        }
        finally
        {
            // Always runs, re-enabling the command after success, cancellation or any failure.
            IsTesting = false;
        }
    }

    /// <summary>
    /// Reasons without a dedicated entry fall back to the same generic message used for unexpected
    /// exceptions.
    /// </summary>
    private static string MapErrorMessage(SenhaseguraProviderErrorReason reason) => reason switch
    {
        SenhaseguraProviderErrorReason.IntegrationNotConfigured =>
            "Configuração incompleta. Preencha e salve a URL, o Client ID e o Client Secret antes de testar.",
        SenhaseguraProviderErrorReason.AuthenticationFailed =>
            ConnectionMessages.PamAuthenticationRejected,
        SenhaseguraProviderErrorReason.ConnectionFailed =>
            ConnectionMessages.PamUnreachable,
        SenhaseguraProviderErrorReason.UnexpectedResponse =>
            "O PAM respondeu de forma inesperada.",
        _ => "Não foi possível testar a configuração. Tente novamente."
    };
}
