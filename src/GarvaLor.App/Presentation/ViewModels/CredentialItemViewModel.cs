/*
 * Wraps a credential descriptor for display. The constructor computes a cleaned name and user text
 * once and keeps the descriptor for internal use.
 */
using GarvaLor.Core.Models;

namespace GarvaLor.App.Presentation.ViewModels;

public sealed class CredentialItemViewModel
{
    public const string UnnamedLabel = "Credencial sem nome";
    public const string UnknownUserLabel = "Usuário não informado";

    internal CredentialItemViewModel(SshCredentialDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);

        Descriptor = descriptor;
        // Whitespace-only values count as missing, so the chain moves on to Identifier and then to
        // UnnamedLabel.
        DisplayName = DisplayText.Clean(descriptor.Hostname)
            ?? DisplayText.Clean(descriptor.Identifier)
            ?? UnnamedLabel;
        UserText = DisplayText.Clean(descriptor.Username) ?? UnknownUserLabel;
    }

    public string DisplayName { get; }
    public string UserText { get; }

    internal SshCredentialDescriptor Descriptor { get; }

    /// <summary>
    /// Yields only the type name, so descriptor values do not appear in the string form.
    /// </summary>
    public override string ToString() => nameof(CredentialItemViewModel);
}
