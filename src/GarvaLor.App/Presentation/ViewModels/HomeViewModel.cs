/*
 * Drives the home screen of a WPF app that lists PAM-authorized SSH credentials and servers,
 * prepares SSH sessions for them, and reports PAM and SSH agent status. LoadAsync refreshes agent
 * and PAM status, and LoadCredentialsAsync fills the credential, device and per-server lists from
 * two discovery services. Choosing a credential and a device runs ResolveSelection, which builds
 * the SelectedTarget used by ConnectAsync. Each server row can also take its own lease through
 * ConnectServerAsync. Any live or in-progress session, whether the main lease or a server row,
 * sets IsSessionLocked. That flag blocks selection changes and reloads until every session is
 * released.
 */
using System.Windows.Input;
using GarvaLor.App.Presentation.Commands;
using GarvaLor.Core.Abstractions;
using GarvaLor.Core.Models;
using GarvaLor.Core.Services;
using GarvaLor.Providers.Senhasegura;

namespace GarvaLor.App.Presentation.ViewModels;

public sealed class HomeViewModel : ViewModelBase
{
    public const string SessionNote = "O VS Code ainda não é aberto automaticamente nesta versão.";

    private readonly IPamConfigurationService _pamConfigurationService;
    private readonly ISshCredentialDiscoveryService _discoveryService;
    private readonly ISshAuthorizedDeviceDiscoveryService _deviceDiscoveryService;
    private readonly ISshConnectionSessionManager _sessionManager;
    private readonly IVsCodeLauncher? _vsCodeLauncher;
    private readonly ISshAgentReadinessService? _agentReadiness;
    /// <summary>
    /// Last agent status observed or applied; null means unknown, which matches neither command
    /// predicate and so disables both agent commands.
    /// </summary>
    private SshAgentReadinessStatus? _agentStatus;
    private bool _isPreparingAgent;
    private string? _sshAgentMessage;
    private bool _hasSshAgentError;
    private bool _isPamConfigured;
    private bool _isLoadingCredentials;
    private bool _hasLoadedCredentials;
    private bool _hasCredentialsError;
    private string? _credentialsStatusMessage;
    private CredentialItemViewModel? _selectedCredential;
    private DeviceItemViewModel? _selectedDevice;
    private SshConnectionTarget? _selectedTarget;
    private string? _selectionStatusMessage;
    /// <summary>
    /// Lease for the main selection-based session; IsConnected is derived from it, and per-server
    /// leases are held by the server row objects instead.
    /// </summary>
    private SshConnectionLease? _lease;
    private bool _isConnecting;
    private bool _isDisconnecting;
    private bool _hasConnectionError;
    private string? _connectionStatusMessage;
    private StatusCardViewModel _vault = new("Cofre / PAM", EnvironmentStatus.NotConfigured);
    private StatusCardViewModel _sshAgent = new("SSH Agent", EnvironmentStatus.Unknown);
    private IReadOnlyList<CredentialItemViewModel> _credentials = Array.Empty<CredentialItemViewModel>();
    private IReadOnlyList<DeviceItemViewModel> _devices = Array.Empty<DeviceItemViewModel>();
    private IReadOnlyList<ServerConnectionItemViewModel> _serverConnections = Array.Empty<ServerConnectionItemViewModel>();

    public StatusCardViewModel OpenSsh { get; } = new("OpenSSH", EnvironmentStatus.Unknown);

    /// <summary>
    /// Only the settings callback and the four core services are required. Without an agent
    /// readiness service, both agent commands stay disabled and server connects skip the readiness
    /// check. Without a VS Code launcher, server rows get no open-in-editor callback.
    /// </summary>
    public HomeViewModel(
        Action navigateToSettings,
        IPamConfigurationService pamConfigurationService,
        ISshCredentialDiscoveryService discoveryService,
        ISshAuthorizedDeviceDiscoveryService deviceDiscoveryService,
        ISshConnectionSessionManager sessionManager,
        IVsCodeLauncher? vsCodeLauncher = null,
        ISshAgentReadinessService? agentReadiness = null)
    {
        ArgumentNullException.ThrowIfNull(navigateToSettings);
        ArgumentNullException.ThrowIfNull(pamConfigurationService);
        ArgumentNullException.ThrowIfNull(discoveryService);
        ArgumentNullException.ThrowIfNull(deviceDiscoveryService);
        ArgumentNullException.ThrowIfNull(sessionManager);
        _pamConfigurationService = pamConfigurationService;
        _discoveryService = discoveryService;
        _deviceDiscoveryService = deviceDiscoveryService;
        _sessionManager = sessionManager;
        _vsCodeLauncher = vsCodeLauncher;
        _agentReadiness = agentReadiness;

        // Each command pairs an action with a predicate that reads the view model's current state,
        // so predicates are re-evaluated after the notify helpers invalidate requery.
        StartSshAgentCommand = new AsyncRelayCommand(
            StartSshAgentAsync,
            () => CanStartSshAgent);
        PrepareSshAgentCommand = new AsyncRelayCommand(
            PrepareSshAgentAsync,
            () => CanPrepareSshAgentWithPermission);

        ConfigureIntegrationCommand = new RelayCommand(navigateToSettings);
        LoadCredentialsCommand = new AsyncRelayCommand(
            () => LoadCredentialsAsync(),
            () => CanLoadCredentials);
        ConnectCommand = new AsyncRelayCommand(
            () => ConnectAsync(),
            () => CanConnect);
        DisconnectCommand = new AsyncRelayCommand(
            () => DisconnectAsync(),
            () => CanDisconnect);
    }

    public StatusCardViewModel SshAgent
    {
        get => _sshAgent;
        private set => SetProperty(ref _sshAgent, value);
    }

    public string? SshAgentMessage
    {
        get => _sshAgentMessage;
        private set
        {
            if (SetProperty(ref _sshAgentMessage, value))
            {
                OnPropertyChanged(nameof(HasSshAgentMessage));
            }
        }
    }

    public bool HasSshAgentMessage => !string.IsNullOrEmpty(SshAgentMessage);

    public bool HasSshAgentError
    {
        get => _hasSshAgentError;
        private set => SetProperty(ref _hasSshAgentError, value);
    }

    /// <summary>
    /// Start applies only to Stopped or Failed, and Prepare only to Disabled or ElevationRequired,
    /// so at most one of the two is enabled for a given status.
    /// </summary>
    public bool CanStartSshAgent =>
        _agentReadiness is not null
        && !_isPreparingAgent
        && _agentStatus is SshAgentReadinessStatus.Stopped or SshAgentReadinessStatus.Failed;

    public bool CanPrepareSshAgentWithPermission =>
        _agentReadiness is not null
        && !_isPreparingAgent
        && _agentStatus is SshAgentReadinessStatus.Disabled or SshAgentReadinessStatus.ElevationRequired;

    public bool IsPreparingSshAgent
    {
        get => _isPreparingAgent;
        private set
        {
            // Both agent predicates read this flag, so they are re-raised whenever it flips.
            if (SetProperty(ref _isPreparingAgent, value))
            {
                NotifySshAgentActionsChanged();
            }
        }
    }

    public ICommand StartSshAgentCommand { get; }

    public ICommand PrepareSshAgentCommand { get; }

    public StatusCardViewModel Vault
    {
        get => _vault;
        private set => SetProperty(ref _vault, value);
    }

    public string EmptyStateTitle => "Configure sua integração";

    public string EmptyStateDescription =>
        "Conecte o VaultBridge ao PAM da sua organização para preparar acessos SSH utilizados pelo VS Code.";

    public ICommand ConfigureIntegrationCommand { get; }

    public ICommand LoadCredentialsCommand { get; }

    public ICommand ConnectCommand { get; }

    public ICommand DisconnectCommand { get; }

    public bool IsPamConfigured
    {
        get => _isPamConfigured;
        private set
        {
            if (SetProperty(ref _isPamConfigured, value))
            {
                OnPropertyChanged(nameof(IsPamNotConfigured));
                // Loading credentials depends on this flag, so WPF is asked to re-query command
                // availability.
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public bool IsPamNotConfigured => !IsPamConfigured;

    public bool IsLoadingCredentials
    {
        get => _isLoadingCredentials;
        private set
        {
            if (SetProperty(ref _isLoadingCredentials, value))
            {
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public IReadOnlyList<CredentialItemViewModel> Credentials
    {
        get => _credentials;
        private set
        {
            if (SetProperty(ref _credentials, value))
            {
                OnPropertyChanged(nameof(HasCredentials));
                OnPropertyChanged(nameof(IsCredentialListEmpty));
            }
        }
    }

    public bool HasCredentials => Credentials.Count > 0;

    public IReadOnlyList<DeviceItemViewModel> Devices
    {
        get => _devices;
        private set
        {
            if (SetProperty(ref _devices, value))
            {
                OnPropertyChanged(nameof(HasDevices));
            }
        }
    }

    public bool HasDevices => Devices.Count > 0;

    public IReadOnlyList<ServerConnectionItemViewModel> ServerConnections
    {
        get => _serverConnections;
        private set
        {
            if (SetProperty(ref _serverConnections, value))
            {
                OnPropertyChanged(nameof(HasServerConnections));
            }
        }
    }

    public bool HasServerConnections => ServerConnections.Count > 0;

    /// <summary>
    /// True only after a successful load returned zero credentials, which tells a real empty result
    /// apart from never having loaded.
    /// </summary>
    public bool IsCredentialListEmpty => HasLoadedCredentials && Credentials.Count == 0;

    public bool HasLoadedCredentials
    {
        get => _hasLoadedCredentials;
        private set
        {
            if (SetProperty(ref _hasLoadedCredentials, value))
            {
                OnPropertyChanged(nameof(IsCredentialListEmpty));
            }
        }
    }

    public string? CredentialsStatusMessage
    {
        get => _credentialsStatusMessage;
        private set => SetProperty(ref _credentialsStatusMessage, value);
    }

    public bool HasCredentialsError
    {
        get => _hasCredentialsError;
        private set => SetProperty(ref _hasCredentialsError, value);
    }

    public CredentialItemViewModel? SelectedCredential
    {
        get => _selectedCredential;
        set
        {
            // While any session is locked, a different value is rejected. Re-raising the property
            // pushes the retained value back to a bound selector that has already moved.
            if (IsSessionLocked && !ReferenceEquals(value, _selectedCredential))
            {
                ExplainWhenIdleSession(ConnectionMessages.SelectionLocked);
                OnPropertyChanged(nameof(SelectedCredential));
                return;
            }

            // ResolveSelection runs only when the stored value actually changes.
            if (SetProperty(ref _selectedCredential, value))
            {
                ResolveSelection();
            }
        }
    }

    public DeviceItemViewModel? SelectedDevice
    {
        get => _selectedDevice;
        set
        {
            if (IsSessionLocked && !ReferenceEquals(value, _selectedDevice))
            {
                ExplainWhenIdleSession(ConnectionMessages.SelectionLocked);
                OnPropertyChanged(nameof(SelectedDevice));
                return;
            }

            if (SetProperty(ref _selectedDevice, value))
            {
                ResolveSelection();
            }
        }
    }

    public SshConnectionTarget? SelectedTarget
    {
        get => _selectedTarget;
        private set
        {
            // Connect availability depends on the target, so commands are re-queried along with
            // IsSelectionReady.
            if (SetProperty(ref _selectedTarget, value))
            {
                OnPropertyChanged(nameof(IsSelectionReady));
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public bool IsSelectionReady => SelectedTarget is not null;

    public string? SelectionStatusMessage
    {
        get => _selectionStatusMessage;
        private set => SetProperty(ref _selectionStatusMessage, value);
    }

    public bool IsConnected => _lease is not null;

    public bool IsConnecting
    {
        get => _isConnecting;
        private set
        {
            if (SetProperty(ref _isConnecting, value))
            {
                NotifySessionStateChanged();
            }
        }
    }

    public bool IsDisconnecting
    {
        get => _isDisconnecting;
        private set
        {
            if (SetProperty(ref _isDisconnecting, value))
            {
                NotifySessionStateChanged();
            }
        }
    }

    /// <summary>
    /// Combines the main lease with every server row. Loading or selecting while any of these is
    /// true would replace lists or targets that a live session still refers to.
    /// </summary>
    public bool IsSessionLocked => IsConnected || IsConnecting || IsDisconnecting
        || IsAnyServerConnected || IsAnyServerBusy;

    public bool IsSelectionEnabled => !IsSessionLocked;

    public string? ConnectionStatusMessage
    {
        get => _connectionStatusMessage;
        private set => SetProperty(ref _connectionStatusMessage, value);
    }

    public bool HasConnectionError
    {
        get => _hasConnectionError;
        private set => SetProperty(ref _hasConnectionError, value);
    }

    /// <summary>
    /// Requiring no locked session means a reload never drops server rows that still hold leases.
    /// </summary>
    private bool CanLoadCredentials => IsPamConfigured && !IsLoadingCredentials && !IsSessionLocked;

    private bool CanConnect => SelectedTarget is not null && !IsSessionLocked && !IsLoadingCredentials;

    private bool CanDisconnect => IsConnected && !IsConnecting && !IsDisconnecting;

    /// <summary>
    /// Refreshes the agent card even while sessions are locked. PAM status is re-read only when the
    /// screen is idle.
    /// </summary>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // Keep the per-credential sessions visible while they are alive, even if the main
        // PAM product context changed (re-login, configuration edit) or the saved
        // configuration could not be read at the moment.
        await RefreshSshAgentAsync(cancellationToken);

        // Stops here so a live session is not torn down by a changed or unreadable PAM
        // configuration.
        if (IsSessionLocked)
        {
            return;
        }

        var result = await _pamConfigurationService.LoadAsync(cancellationToken);
        Vault = new StatusCardViewModel("Cofre / PAM", result.IsConfigured ? EnvironmentStatus.Ready : EnvironmentStatus.NotConfigured);
        IsPamConfigured = result.IsConfigured;

        if (!result.IsConfigured)
        {
            // A sign-out must clear previous credential lists immediately.
            ResetCredentials();
        }
    }

    /// <summary>
    /// Clears the selection first, which the setters allow because CanLoadCredentials already rules
    /// out a locked session. The two discovery calls run one after the other, and the lists are
    /// assigned only after both succeed. For example, a failure in device discovery reaches
    /// FailLoading with all three lists emptied.
    /// </summary>
    public async Task LoadCredentialsAsync(CancellationToken cancellationToken = default)
    {
        // When a session is the cause of the refusal, the caller gets an explanation instead of a
        // silent no-op.
        if (!CanLoadCredentials)
        {
            if (IsSessionLocked)
            {
                ExplainWhenIdleSession(ConnectionMessages.ReloadLocked);
            }

            return;
        }

        IsLoadingCredentials = true;
        SelectedCredential = null;
        SelectedDevice = null;
        HasCredentialsError = false;
        CredentialsStatusMessage = "Carregando acessos...";

        try
        {
            var descriptors = await _discoveryService.GetCredentialsAsync(cancellationToken);
            var devices = await _deviceDiscoveryService.GetAuthorizedDevicesAsync(cancellationToken);
            Credentials = [.. descriptors.Select(descriptor => new CredentialItemViewModel(descriptor))];
            Devices = [.. devices.Select(descriptor => new DeviceItemViewModel(descriptor))];
            // Server rows come from the same device descriptors as Devices, with this view model's
            // connect, disconnect and optional VS Code handlers supplied as callbacks.
            ServerConnections = [.. devices.Select(descriptor => new ServerConnectionItemViewModel(
                    descriptor,
                    ConnectServerAsync,
                    DisconnectServerAsync,
                    _vsCodeLauncher is null ? null : OpenServerInVsCodeAsync))];
            HasLoadedCredentials = true;
            // Pluralizes the summary: 0 gives the not-found text, 1 the singular text, and 3 gives
            // "3 acessos autorizados.".
            CredentialsStatusMessage = Credentials.Count switch
            {
                0 => "Nenhum acesso autorizado foi encontrado para esta integração.",
                1 => "1 acesso autorizado.",
                var count => $"{count} acessos autorizados."
            };
        }
        catch (OperationCanceledException)
        {
            // A cancellation is reported without the error flag, unlike provider or unexpected
            // failures.
            FailLoading("Carregamento cancelado.", isError: false);
        }
        catch (SenhaseguraProviderException exception)
        {
            // Provider failures carry a reason and a diagnostic code. The reason is mapped to a
            // user message, and the code is appended to it.
            FailLoading(ConnectionMessages.WithDiagnostic(MapDiscoveryError(exception.Reason), exception.DiagnosticCode), isError: true);
        }
        catch (Exception)
        {
            FailLoading("Não foi possível carregar os acessos. Tente novamente.", isError: true);
        }
        finally
        {
            IsLoadingCredentials = false;
        }
    }

    /// <summary>
    /// Acquires the main session lease for the resolved target. The target is read before awaiting
    /// so the lease matches the selection at the moment of the click. On failure or cancellation
    /// _lease stays null, and the finally block clears the connecting flag, which re-raises the
    /// session state.
    /// </summary>
    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        if (!CanConnect)
        {
            return;
        }

        var target = SelectedTarget!;
        IsConnecting = true;
        HasConnectionError = false;
        ConnectionStatusMessage = ConnectionMessages.Preparing;

        try
        {
            // _lease is set directly rather than through a notifying setter, so the session state
            // has to be raised by hand right after.
            _lease = await _sessionManager.AcquireAsync(target, cancellationToken);
            NotifySessionStateChanged();
            ConnectionStatusMessage = ConnectionMessages.Prepared;
        }
        catch (OperationCanceledException)
        {
            ConnectionStatusMessage = ConnectionMessages.ConnectCancelled;
        }
        catch (Exception exception)
        {
            HasConnectionError = true;
            ConnectionStatusMessage = ConnectionMessages.ForAcquireFailure(exception);
        }
        finally
        {
            IsConnecting = false;
        }
    }

    /// <summary>
    /// Releases the main lease. _lease is cleared only after ReleaseAsync succeeds. On failure or
    /// cancellation it is kept, IsConnected stays true and the user can retry Disconnect.
    /// </summary>
    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        if (!CanDisconnect)
        {
            return;
        }

        var lease = _lease!;
        IsDisconnecting = true;
        HasConnectionError = false;
        ConnectionStatusMessage = ConnectionMessages.Disconnecting;

        try
        {
            await lease.ReleaseAsync(cancellationToken);
            _lease = null;
            NotifySessionStateChanged();
            ConnectionStatusMessage = ConnectionMessages.Disconnected;
        }
        catch (OperationCanceledException)
        {
            ConnectionStatusMessage = ConnectionMessages.DisconnectCancelled;
        }
        catch (Exception exception)
        {
            HasConnectionError = true;
            ConnectionStatusMessage = ConnectionMessages.ForReleaseFailure(exception);
        }
        finally
        {
            IsDisconnecting = false;
        }
    }

    /// <summary>
    /// IsConnected, IsSessionLocked and IsSelectionEnabled are computed, so they must be raised
    /// whenever _lease or the connecting and disconnecting flags change.
    /// </summary>
    private void NotifySessionStateChanged()
    {
        OnPropertyChanged(nameof(IsConnected));
        OnPropertyChanged(nameof(IsSessionLocked));
        OnPropertyChanged(nameof(IsSelectionEnabled));
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Shows the message only while the main lease is connected and idle. A lock caused only by
    /// server rows, or by an operation in progress, leaves the status text untouched.
    /// </summary>
    private void ExplainWhenIdleSession(string message)
    {
        if (IsConnected && !IsConnecting && !IsDisconnecting)
        {
            HasConnectionError = false;
            ConnectionStatusMessage = message;
        }
    }

    /// <summary>
    /// Prepares a lease for one server row using the currently selected credential. The row's
    /// management address is preferred over its hostname, and the hostname is kept as the alias
    /// display host. When an agent service exists, the agent must report Ready first. The calls use
    /// CancellationToken.None, so they cannot be cancelled from here.
    /// </summary>
    private async Task ConnectServerAsync(ServerConnectionItemViewModel server)
    {
        ArgumentNullException.ThrowIfNull(server);

        // Ignores repeated clicks on a connected or busy row, and refuses while credentials reload
        // or the agent is being prepared, since either would change the state this connect relies
        // on.
        if (server.IsConnected || server.IsBusy || IsLoadingCredentials || _isPreparingAgent)
        {
            return;
        }

        if (SelectedCredential is null)
        {
            server.HasError = true;
            server.StatusMessage = "Selecione uma credencial para conectar.";
            return;
        }

        // The ?? operator falls back only on null. An empty but non-null management address is
        // therefore not replaced by the hostname and is rejected by the whitespace check.
        var address = server.Descriptor.ManagementAddress ?? server.Descriptor.Hostname;
        if (string.IsNullOrWhiteSpace(address))
        {
            server.HasError = true;
            server.StatusMessage = "Este servidor não informa um endereço conectável.";
            return;
        }

        var resolution = SshConnectionTargetResolver.Resolve(
            SelectedCredential.Descriptor,
            address,
            aliasDisplayHost: server.Descriptor.Hostname);
        if (resolution.Target is null)
        {
            server.HasError = true;
            server.StatusMessage = MapUnresolvedReason(resolution.UnresolvedReason);
            return;
        }

        server.IsConnecting = true;
        server.HasError = false;
        server.StatusMessage = ConnectionMessages.Preparing;
        // Raising here marks the row as busy in IsSessionLocked before the first await, so
        // selection and reload stay blocked for the whole attempt.
        NotifyServerSessionStateChanged();

        try
        {
            if (_agentReadiness is not null)
            {
                var readiness = await _agentReadiness.EnsureReadyAsync(CancellationToken.None);
                // The readiness result also updates the agent card, so a blocked connect leaves
                // the header showing why.
                ApplyAgentStatus(readiness);
                if (readiness != SshAgentReadinessStatus.Ready)
                {
                    server.HasError = true;
                    server.StatusMessage = ConnectionMessages.ForAgentBlockingConnect(readiness);
                    return;
                }
            }

            var lease = await _sessionManager.AcquireAsync(resolution.Target, CancellationToken.None);
            server.SetLease(lease);
            // A lease over a key that already existed and is not owned by the session gets its own
            // message; every other ownership gets the generic prepared message.
            server.StatusMessage = lease.Ownership == SshManagedIdentityOwnership.PreexistingNotOwned
                ? ConnectionMessages.PreparedPreexistingKey
                : ConnectionMessages.Prepared;
        }
        catch (OperationCanceledException)
        {
            server.StatusMessage = ConnectionMessages.ConnectCancelled;
        }
        catch (Exception exception)
        {
            server.HasError = true;
            server.StatusMessage = ConnectionMessages.ForAcquireFailure(exception);
        }
        finally
        {
            server.IsConnecting = false;
            NotifyServerSessionStateChanged();
        }
    }

    /// <summary>
    /// Releases a server row's lease with CancellationToken.None. The lease is cleared from the row
    /// only after ReleaseAsync succeeds. On failure the row stays connected and keeps the session
    /// lock in place.
    /// </summary>
    private async Task DisconnectServerAsync(ServerConnectionItemViewModel server)
    {
        ArgumentNullException.ThrowIfNull(server);

        var lease = server.Lease;
        if (lease is null || server.IsBusy)
        {
            return;
        }

        server.IsDisconnecting = true;
        server.HasError = false;
        server.StatusMessage = ConnectionMessages.Disconnecting;
        NotifyServerSessionStateChanged();

        try
        {
            await lease.ReleaseAsync(CancellationToken.None);
            server.ClearLease();
            server.StatusMessage = ConnectionMessages.Disconnected;
        }
        catch (OperationCanceledException)
        {
            server.StatusMessage = ConnectionMessages.DisconnectCancelled;
        }
        catch (Exception exception)
        {
            server.HasError = true;
            server.StatusMessage = ConnectionMessages.ForReleaseFailure(exception);
        }
        finally
        {
            server.IsDisconnecting = false;
            NotifyServerSessionStateChanged();
        }
    }

    /// <summary>
    /// Reads the agent status without changing it. A Failed check is shown as Unknown with no
    /// message or error, which leaves _agentStatus null and both agent commands disabled. Any other
    /// result goes through ApplyAgentStatus. This does nothing while a preparation is running, so a
    /// check cannot overwrite its result.
    /// </summary>
    private async Task RefreshSshAgentAsync(CancellationToken cancellationToken)
    {
        if (_agentReadiness is null || _isPreparingAgent)
        {
            return;
        }

        var observed = await _agentReadiness.CheckAsync(cancellationToken);
        if (observed == SshAgentReadinessStatus.Failed)
        {
            _agentStatus = null;
            SshAgent = new StatusCardViewModel("SSH Agent", EnvironmentStatus.Unknown);
            SshAgentMessage = null;
            HasSshAgentError = false;
            NotifySshAgentActionsChanged();
            return;
        }

        ApplyAgentStatus(observed);
    }

    private Task StartSshAgentAsync()
    {
        // The null-forgiving operator relies on the command predicate, which requires a readiness
        // service before this can run.
        return RunAgentPreparationAsync(action: () => _agentReadiness!.EnsureReadyAsync(CancellationToken.None));
    }

    private Task PrepareSshAgentAsync()
    {
        // Passes the startup-change confirmation as already given, so the command click counts as
        // the user's consent.
        return RunAgentPreparationAsync(
            action: () => _agentReadiness!.PrepareWithElevationAsync(confirmStartupChange: true, CancellationToken.None));
    }

    /// <summary>
    /// Shared wrapper for both agent commands. It sets the preparing flag, shows a starting
    /// message, applies the returned status and always clears the flag. Cancellation and any other
    /// exception are both shown as Failed. A Ready result replaces the status message with one
    /// asking the user to connect again.
    /// </summary>
    private async Task RunAgentPreparationAsync(Func<Task<SshAgentReadinessStatus>> action)
    {
        IsPreparingSshAgent = true;
        HasSshAgentError = false;
        SshAgentMessage = ConnectionMessages.AgentStarting;

        try
        {
            var status = await action();
            ApplyAgentStatus(status);
            if (status == SshAgentReadinessStatus.Ready)
            {
                SshAgentMessage = ConnectionMessages.AgentReadyConnectAgain;
            }
        }
        catch (OperationCanceledException)
        {
            ApplyAgentStatus(SshAgentReadinessStatus.Failed);
        }
        catch (Exception)
        {
            ApplyAgentStatus(SshAgentReadinessStatus.Failed);
        }
        finally
        {
            IsPreparingSshAgent = false;
        }
    }

    /// <summary>
    /// Maps a readiness status to the card: Ready gives Ready, Failed gives Error and any other
    /// status gives Warning. ElevationCancelled keeps the previous status and card but still sets
    /// the message and clears the error flag. For example, Disabled followed by ElevationCancelled
    /// leaves a Warning card with Prepare still enabled.
    /// </summary>
    private void ApplyAgentStatus(SshAgentReadinessStatus status)
    {
        if (status != SshAgentReadinessStatus.ElevationCancelled)
        {
            _agentStatus = status;
            SshAgent = new StatusCardViewModel("SSH Agent", status switch
            {
                SshAgentReadinessStatus.Ready => EnvironmentStatus.Ready,
                SshAgentReadinessStatus.Failed => EnvironmentStatus.Error,
                _ => EnvironmentStatus.Warning
            });
        }

        SshAgentMessage = ConnectionMessages.ForAgentStatus(status);
        HasSshAgentError = status is SshAgentReadinessStatus.Failed;
        NotifySshAgentActionsChanged();
    }

    /// <summary>
    /// IsPreparingSshAgent is raised again here so changes made outside its setter also reach
    /// bindings.
    /// </summary>
    private void NotifySshAgentActionsChanged()
    {
        OnPropertyChanged(nameof(IsPreparingSshAgent));
        OnPropertyChanged(nameof(CanStartSshAgent));
        OnPropertyChanged(nameof(CanPrepareSshAgentWithPermission));
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Asks the launcher to open the lease's host alias over Remote SSH. Any status other than
    /// Started is shown as an error. Unlike connect and disconnect, this does not mark the row busy
    /// or change the session lock.
    /// </summary>
    private async Task OpenServerInVsCodeAsync(ServerConnectionItemViewModel server)
    {
        ArgumentNullException.ThrowIfNull(server);

        var lease = server.Lease;
        if (_vsCodeLauncher is null || lease is null || server.IsBusy)
        {
            return;
        }

        server.HasError = false;
        server.StatusMessage = ConnectionMessages.OpeningVsCode;

        try
        {
            var status = await _vsCodeLauncher.OpenRemoteSshAsync(lease.HostAlias, CancellationToken.None);
            server.HasError = status != VsCodeLaunchStatus.Started;
            server.StatusMessage = ConnectionMessages.ForVsCodeLaunch(status);
        }
        catch (Exception)
        {
            server.HasError = true;
            server.StatusMessage = ConnectionMessages.VsCodeFailed;
        }
    }

    /// <summary>
    /// Both aggregates scan the rows on each read, so they change only when
    /// NotifyServerSessionStateChanged re-raises them.
    /// </summary>
    public bool IsAnyServerConnected => ServerConnections.Any(server => server.IsConnected);

    public bool IsAnyServerBusy => ServerConnections.Any(server => server.IsBusy);

    /// <summary>
    /// Called around every server connect or disconnect so the lock, the selectors and the commands
    /// follow the row states.
    /// </summary>
    private void NotifyServerSessionStateChanged()
    {
        OnPropertyChanged(nameof(IsAnyServerConnected));
        OnPropertyChanged(nameof(IsAnyServerBusy));
        OnPropertyChanged(nameof(IsSessionLocked));
        OnPropertyChanged(nameof(IsSelectionEnabled));
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Used after a failed load. It empties all three lists and records the message, while the
    /// selection already cleared at load start stays cleared.
    /// </summary>
    private void FailLoading(string message, bool isError)
    {
        Credentials = Array.Empty<CredentialItemViewModel>();
        Devices = Array.Empty<DeviceItemViewModel>();
        ServerConnections = Array.Empty<ServerConnectionItemViewModel>();
        HasLoadedCredentials = false;
        HasCredentialsError = isError;
        CredentialsStatusMessage = message;
    }

    /// <summary>
    /// Unlike FailLoading, this also clears the selections and the status message, leaving the
    /// screen as if nothing had been loaded. It is reached only from LoadAsync after the
    /// locked-session check, so the selection setters accept null here.
    /// </summary>
    private void ResetCredentials()
    {
        SelectedCredential = null;
        SelectedDevice = null;
        Credentials = Array.Empty<CredentialItemViewModel>();
        Devices = Array.Empty<DeviceItemViewModel>();
        ServerConnections = Array.Empty<ServerConnectionItemViewModel>();
        HasLoadedCredentials = false;
        HasCredentialsError = false;
        CredentialsStatusMessage = null;
    }

    /// <summary>
    /// Checked in order: no credential clears the target and message, no device asks for a server,
    /// and an address that is blank after the management-address fallback is rejected. Otherwise
    /// the resolver's target becomes SelectedTarget, or its unresolved reason becomes the message.
    /// </summary>
    private void ResolveSelection()
    {
        if (SelectedCredential is null)
        {
            SelectedTarget = null;
            SelectionStatusMessage = null;
            return;
        }

        if (SelectedDevice is null)
        {
            SelectedTarget = null;
            SelectionStatusMessage = "Selecione um servidor para continuar.";
            return;
        }

        var address = SelectedDevice.Descriptor.ManagementAddress ?? SelectedDevice.Descriptor.Hostname;
        if (string.IsNullOrWhiteSpace(address))
        {
            SelectedTarget = null;
            SelectionStatusMessage = "Este servidor não informa um endereço conectável (IP ou hostname válido).";
            return;
        }

        var resolution = SshConnectionTargetResolver.Resolve(SelectedCredential.Descriptor, address, aliasDisplayHost: SelectedDevice.Descriptor.Hostname);
        SelectedTarget = resolution.Target;
        SelectionStatusMessage = resolution.Target is not null
            ? "Pronto para conexão."
            : MapUnresolvedReason(resolution.UnresolvedReason);
    }

    /// <summary>
    /// Known provider reasons map to their matching messages, and any other reason gets a generic
    /// retry message.
    /// </summary>
    private static string MapDiscoveryError(SenhaseguraProviderErrorReason reason)
    {
        return reason switch
        {
            SenhaseguraProviderErrorReason.IntegrationNotConfigured => ConnectionMessages.PamConfigurationMissing,
            SenhaseguraProviderErrorReason.AuthenticationFailed => ConnectionMessages.PamAuthenticationRejected,
            SenhaseguraProviderErrorReason.ConnectionFailed => ConnectionMessages.PamUnreachable,
            SenhaseguraProviderErrorReason.UnexpectedResponse => "O PAM respondeu de forma inesperada ao listar os acessos.",
            _ => "Não foi possível carregar os acessos. Tente novamente."
        };
    }

    /// <summary>
    /// A null reason falls to the default text, as does any reason not listed here.
    /// </summary>
    private static string MapUnresolvedReason(SshConnectionTargetUnresolvedReason? reason)
    {
        return reason switch
        {
            SshConnectionTargetUnresolvedReason.MissingHost =>
                "Esta credencial não informa um endereço conectável (IP ou hostname válido).",
            SshConnectionTargetUnresolvedReason.InvalidHostOverride =>
                "O endereço do servidor selecionado não é válido para uma conexão SSH.",
            SshConnectionTargetUnresolvedReason.InvalidUser =>
                "O usuário desta credencial não é válido para uma conexão SSH.",
            _ => "Não foi possível determinar o destino desta credencial."
        };
    }
}
