/*
 * Code-behind for the main window; its constructor only loads the XAML markup.
 */
using System.Windows;

namespace GarvaLor.App;

public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();
}
