/*
 * Builds the whole object graph by hand at startup and gives it to the main window's view model.
 * When started with the preparation argument, it instead runs only the ssh-agent preparation and
 * exits with a status code. One HttpClient and one configuration store are shared by the
 * authenticator and the PAM discovery and key-retrieval services. The same agent and
 * client-configuration instances go both to the orchestrator and to the session manager. On exit,
 * open sessions are released synchronously before the HTTP client is disposed.
 */
using System.Net.Http;
using System.Windows;
using GarvaLor.App.Presentation.ViewModels;
using GarvaLor.Core.Models;
using GarvaLor.Core.Services;
using GarvaLor.Infrastructure.Configuration;
using GarvaLor.Infrastructure.Http;
using GarvaLor.Infrastructure.Licensing;
using GarvaLor.Infrastructure.Security;
using GarvaLor.Infrastructure.Ssh;
using GarvaLor.Infrastructure.VsCode;
using GarvaLor.Providers.Senhasegura;
using GarvaLor.Providers.Senhasegura.Authentication;

namespace GarvaLor.App;

/// <summary>
/// Raiz de composição. Com <c>--prepare-ssh-agent</c> (a reexecução elevada) só prepara o
/// ssh-agent e sai com 0 quando ele fica pronto, sem janela.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Held in fields so OnExit can release sessions and dispose the client; both stay null when
    /// the process ran in preparation mode.
    /// </summary>
    private HttpClient? _httpClient;
    private SshConnectionSessionManager? _sessionManager;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The elevated re-run stops here: exit code 0 for AlreadyReady or Prepared, 1 for any
        // other preparation status.
        if (e.Args.Contains(SshAgentElevationLauncher.PrepareArgument))
        {
            var preparation = await new WindowsSshAgentPreparationService().PrepareAsync();
            Shutdown(preparation.Status is SshAgentPreparationStatus.AlreadyReady or SshAgentPreparationStatus.Prepared ? 0 : 1);
            return;
        }

        var configurationStore = new PamConfigurationFileStore();
        var pamConfiguration = new PamConfigurationService(configurationStore, new WindowsSecureSecretStore());
        // Every connection this client opens goes through the IPv4-only connect callback; the one
        // instance serves all PAM services below and is disposed in OnExit.
        _httpClient = new HttpClient(new SocketsHttpHandler { ConnectCallback = Ipv4OnlyConnectCallback.ConnectAsync });
        var authenticator = new SenhaseguraAuthenticator(_httpClient, configurationStore, pamConfiguration, TimeProvider.System);
        var agentService = new Win32OpenSshAgentService();
        var clientConfiguration = new SshClientConfigurationService();
        // The orchestrator and the session manager receive the same agent and client-configuration
        // instances.
        _sessionManager = new SshConnectionSessionManager(
            new SshConnectionOrchestrator(
                new SenhaseguraKeyRetrievalService(_httpClient, configurationStore, authenticator),
                agentService,
                clientConfiguration),
            agentService,
            clientConfiguration);
        var diagnostics = new WindowsOpenSshEnvironmentDiagnosticsService();

        var mainViewModel = new MainViewModel(
            pamConfiguration,
            authenticator,
            new SenhaseguraCredentialDiscoveryService(_httpClient, configurationStore, authenticator),
            new SenhaseguraDeviceDiscoveryService(_httpClient, configurationStore, authenticator),
            _sessionManager,
            new VsCodeLauncher(diagnostics, clientConfiguration.ConfigFilePath),
            new SshAgentReadinessService(diagnostics, new WindowsSshAgentLifecycleService(), new SshAgentElevationLauncher()),
            new LicenseService(
                new WindowsDeviceIdentityProvider(),
                new EmbeddedLicensePublicKeyProvider(),
                new LicenseFileStore(),
                TimeProvider.System));
        MainWindow = new MainWindow { DataContext = mainViewModel };
        MainWindow.Show();
        // Awaited only after Show, so the window is already visible while initialization runs.
        await mainViewModel.InitializeAsync();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Null when startup took the preparation path, so there is nothing to release then.
        if (_sessionManager is { } sessionManager)
        {
            // ReleaseAllAsync runs on a pool thread and is blocked on from there, so its
            // continuations do not need the UI thread that this wait is holding.
            try
            {
                // Remove as identidades carregadas e os aliases de todas as sessões ainda abertas.
                Task.Run(() => sessionManager.ReleaseAllAsync()).GetAwaiter().GetResult();
            }
            catch (Exception)
            {
                // Na saída não há onde mostrar a falha; a limpeza não impede o encerramento.
            }
        }

        // Null-conditional because the preparation path never creates the client.
        _httpClient?.Dispose();
        base.OnExit(e);
    }
}
