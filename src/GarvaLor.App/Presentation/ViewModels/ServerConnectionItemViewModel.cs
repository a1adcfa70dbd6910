/*
 * One row per authorized device, tracking its SSH connection. The owner supplies connect,
 * disconnect and optional open callbacks that receive this item, and it drives the item's state
 * through the internal setters, SetLease and ClearLease. The item counts as connected exactly
 * while it holds a lease. The Can* properties combine connection and busy state to gate the
 * commands, and NotifyStateChanged re-raises them all and requeries commands after each change.
 */
using System.Windows.Input;
using GarvaLor.App.Presentation.Commands;
using GarvaLor.Core.Models;

namespace GarvaLor.App.Presentation.ViewModels;

public sealed class ServerConnectionItemViewModel : ViewModelBase
{
    private readonly AsyncRelayCommand _connectCommand;
    private readonly AsyncRelayCommand _disconnectCommand;
    private readonly AsyncRelayCommand _openInVsCodeCommand;
    private readonly bool _canOpenInVsCode;
    private SshConnectionLease? _lease;
    private bool _isConnecting;
    private bool _isDisconnecting;
    private bool _hasError;
    private string? _statusMessage;

    internal ServerConnectionItemViewModel(
        SshAuthorizedDeviceDescriptor descriptor,
        Func<ServerConnectionItemViewModel, Task> connect,
        Func<ServerConnectionItemViewModel, Task> disconnect,
        Func<ServerConnectionItemViewModel, Task>? openInVsCode = null)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        ArgumentNullException.ThrowIfNull(connect);
        ArgumentNullException.ThrowIfNull(disconnect);
        Descriptor = descriptor;
        // Falls back from hostname to management address to a shared unnamed label whenever
        // DisplayText.Clean yields null.
        DisplayName = DisplayText.Clean(descriptor.Hostname)
            ?? DisplayText.Clean(descriptor.ManagementAddress)
            ?? DeviceItemViewModel.UnnamedLabel;
        // Each predicate reads the live Can* property, and AsyncRelayCommand also blocks re-entry
        // while its own delegate runs.
        _connectCommand = new AsyncRelayCommand(() => connect(this), () => CanConnect);
        _disconnectCommand = new AsyncRelayCommand(() => disconnect(this), () => CanDisconnect);
        // Fixed at construction: without an open callback the command is permanently disabled and
        // its delegate completes immediately.
        _canOpenInVsCode = openInVsCode is not null;
        _openInVsCodeCommand = new AsyncRelayCommand(
            () => openInVsCode is null ? Task.CompletedTask : openInVsCode(this),
            () => CanOpenInVsCode);
    }

    public string DisplayName { get; }
    public ICommand ConnectCommand => _connectCommand;
    public ICommand DisconnectCommand => _disconnectCommand;
    public ICommand OpenInVsCodeCommand => _openInVsCodeCommand;

    public bool IsConnected => _lease is not null;

    public bool IsConnecting
    {
        get => _isConnecting;
        internal set
        {
            if (SetProperty(ref _isConnecting, value))
                NotifyStateChanged();
        }
    }

    public bool IsDisconnecting
    {
        get => _isDisconnecting;
        internal set
        {
            if (SetProperty(ref _isDisconnecting, value))
                NotifyStateChanged();
        }
    }

    public bool IsBusy => IsConnecting || IsDisconnecting;
    public bool CanConnect => !IsConnected && !IsBusy;
    public bool CanDisconnect => IsConnected && !IsBusy;
    /// <summary>
    /// Example: with a callback, a lease set and no connect or disconnect in progress, this is
    /// true; setting IsDisconnecting to true makes it false.
    /// </summary>
    public bool CanOpenInVsCode => _canOpenInVsCode && IsConnected && !IsBusy;

    /// <summary>
    /// HasError and StatusMessage feed no derived property, so their setters skip
    /// NotifyStateChanged.
    /// </summary>
    public bool HasError
    {
        get => _hasError;
        internal set => SetProperty(ref _hasError, value);
    }

    public string? StatusMessage
    {
        get => _statusMessage;
        internal set => SetProperty(ref _statusMessage, value);
    }

    internal SshAuthorizedDeviceDescriptor Descriptor { get; }
    internal SshConnectionLease? Lease => _lease;

    internal void SetLease(SshConnectionLease lease)
    {
        // Null is rejected here; ClearLease is the way to mark the item disconnected.
        ArgumentNullException.ThrowIfNull(lease);
        _lease = lease;
        NotifyStateChanged();
    }

    internal void ClearLease()
    {
        // Notifies even when no lease was held, so it can be called twice without error.
        _lease = null;
        NotifyStateChanged();
    }

    private void NotifyStateChanged()
    {
        OnPropertyChanged(nameof(IsConnected));
        OnPropertyChanged(nameof(IsBusy));
        OnPropertyChanged(nameof(CanConnect));
        OnPropertyChanged(nameof(CanDisconnect));
        OnPropertyChanged(nameof(CanOpenInVsCode));
        CommandManager.InvalidateRequerySuggested();
    }

    // Never exposes the lease, the SSH username or the private key.
    public override string ToString() => nameof(ServerConnectionItemViewModel);
}
