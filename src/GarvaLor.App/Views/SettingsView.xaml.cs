/*
 * Code-behind for the settings view that handles two clicks. Save passes the secret typed into the
 * password box to the view model. License import lets the user pick a file and passes its path on.
 */
using System.Windows;
using System.Windows.Controls;
using GarvaLor.App.Presentation.ViewModels;
using Microsoft.Win32;

namespace GarvaLor.App.Views;

public partial class SettingsView : UserControl
{
    public SettingsView() => InitializeComponent();

    // O segredo sai do PasswordBox direto para o view model, sem binding.
    private async void OnSaveClick(object sender, RoutedEventArgs e)
    {
        // The box is cleared only when SaveAsync reports success, so a failed save keeps the typed
        // secret for another try.
        if (DataContext is SettingsViewModel viewModel && await viewModel.SaveAsync(ClientSecretBox.Password))
        {
            ClientSecretBox.Clear();
        }
    }

    private async void OnImportLicenseClick(object sender, RoutedEventArgs e)
    {
        // Does nothing unless the data context is a settings view model with a non-null License.
        if (DataContext is not SettingsViewModel { License: { } license })
        {
            return;
        }

        var dialog = new OpenFileDialog { Filter = "Ativação VaultBridge (*.vblic)|*.vblic" };
        // ShowDialog returns true only when a file was chosen; a cancelled dialog imports nothing.
        if (dialog.ShowDialog() == true)
        {
            await license.ImportAsync(dialog.FileName);
        }
    }
}
