/*
 * Code-behind for the home view; its constructor only loads the XAML.
 */
using System.Windows.Controls;

namespace GarvaLor.App.Views;

public partial class HomeView : UserControl
{
    public HomeView() => InitializeComponent();
}
