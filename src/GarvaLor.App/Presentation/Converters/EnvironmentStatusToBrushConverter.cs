/*
 * Converts an EnvironmentStatus into a brush looked up by key in the application resources, for
 * one-way bindings.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using GarvaLor.App.Presentation.ViewModels;

namespace GarvaLor.App.Presentation.Converters;

public sealed class EnvironmentStatusToBrushConverter : IValueConverter
{
    /// <summary>
    /// A non-status value, a key missing from the resources, or a resource that is not a Brush all
    /// end as Brushes.Transparent. An undefined enum value such as (EnvironmentStatus)9 asks for
    /// the border brush instead.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => (value is EnvironmentStatus status
            ? Application.Current.TryFindResource(status switch
            {
                EnvironmentStatus.Ready => "PremiumStatusReadyBrush",
                EnvironmentStatus.Error => "PremiumStatusErrorBrush",
                EnvironmentStatus.Warning => "PremiumStatusWarningBrush",
                EnvironmentStatus.Configured => "PremiumStatusInfoBrush",
                EnvironmentStatus.NotConfigured or EnvironmentStatus.Unknown or EnvironmentStatus.Checking => "PremiumStatusNeutralBrush",
                _ => "PremiumBorderBrush"
            })
            : null) as Brush ?? Brushes.Transparent;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
