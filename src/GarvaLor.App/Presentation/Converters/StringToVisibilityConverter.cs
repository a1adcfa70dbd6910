/*
 * Shows an element only when the bound value is a non-empty string. Null, "" and any non-string
 * value collapse it, while whitespace such as " " stays visible.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace GarvaLor.App.Presentation.Converters;

public sealed class StringToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => string.IsNullOrEmpty(value as string) ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
