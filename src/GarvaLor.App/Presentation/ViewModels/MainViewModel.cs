/*
 * Root view model that builds the dashboard and settings view models once, from injected services,
 * and switches between them through CurrentView. The navigation commands change CurrentView, whose
 * setter re-raises the derived IsHomeActive and IsSettingsActive flags. Returning home also
 * reloads the dashboard. InitializeAsync loads the dashboard first, then the settings.
 */
using System.Reflection;
using System.Windows.Input;
using GarvaLor.App.Presentation.Commands;
using GarvaLor.Core.Abstractions;
using GarvaLor.Providers.Senhasegura.Authentication;

namespace GarvaLor.App.Presentation.ViewModels;

public sealed class MainViewModel : ViewModelBase
{
    private ViewModelBase _currentView;

    public MainViewModel(
        IPamConfigurationService pamConfigurationService,
        ISenhaseguraAuthenticator authenticator,
        ISshCredentialDiscoveryService discoveryService,
        ISshAuthorizedDeviceDiscoveryService deviceDiscoveryService,
        ISshConnectionSessionManager sessionManager,
        IVsCodeLauncher? vsCodeLauncher = null,
        ISshAgentReadinessService? agentReadiness = null,
        ILicenseService? licenseService = null)
    {
        // Only the five required services are checked; the last three are optional and are passed
        // through as null when absent.
        ArgumentNullException.ThrowIfNull(pamConfigurationService);
        ArgumentNullException.ThrowIfNull(authenticator);
        ArgumentNullException.ThrowIfNull(discoveryService);
        ArgumentNullException.ThrowIfNull(deviceDiscoveryService);
        ArgumentNullException.ThrowIfNull(sessionManager);

        // Home receives NavigateToSettings as a callback, so it can switch the visible view
        // itself.
        Home = new HomeViewModel(
            NavigateToSettings,
            pamConfigurationService,
            discoveryService,
            deviceDiscoveryService,
            sessionManager,
            vsCodeLauncher,
            agentReadiness);
        // Without a license service, Settings gets no LicenseViewModel and its License property
        // stays null.
        Settings = new SettingsViewModel(
            pamConfigurationService,
            authenticator,
            licenseService is null ? null : new LicenseViewModel(licenseService));
        _currentView = Home;

        // Async so the dashboard reload can be awaited. The command stays disabled while the
        // reload runs, and any exception from it is absorbed by AsyncRelayCommand.
        NavigateHomeCommand = new AsyncRelayCommand(NavigateToHomeAsync);
        NavigateSettingsCommand = new RelayCommand(NavigateToSettings);
    }

    /// <summary>UI label like "v1.0.0", sourced from the assembly version (no manual maintenance).</summary>
    public string VersionLabel => "v" + (Assembly.GetExecutingAssembly()
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0.0.0");

    public HomeViewModel Home { get; }

    public SettingsViewModel Settings { get; }

    public ViewModelBase CurrentView
    {
        get => _currentView;
        private set
        {
            // SetProperty returns false when the same view is assigned again, so the flags are
            // re-raised only on a real switch.
            if (SetProperty(ref _currentView, value))
            {
                OnPropertyChanged(nameof(IsHomeActive));
                OnPropertyChanged(nameof(IsSettingsActive));
            }
        }
    }

    public bool IsHomeActive => ReferenceEquals(CurrentView, Home);

    public bool IsSettingsActive => ReferenceEquals(CurrentView, Settings);

    public ICommand NavigateHomeCommand { get; }

    public ICommand NavigateSettingsCommand { get; }

    /// <summary>Populates the dashboard and the editable configuration with already-saved values.</summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        await Home.LoadAsync(cancellationToken);
        await Settings.LoadAsync(cancellationToken);
    }

    private async Task NavigateToHomeAsync()
    {
        // Switches first, so the view appears before the reload finishes; the reload runs with no
        // cancellation token.
        CurrentView = Home;
        await Home.LoadAsync();
    }

    private void NavigateToSettings() => CurrentView = Settings;
}
