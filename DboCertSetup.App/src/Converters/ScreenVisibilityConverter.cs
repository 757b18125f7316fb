using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace DboCertSetup.App.Converters;

/// <summary>Visible when the bound screen equals the ScreenId given as the converter parameter.</summary>
public sealed class ScreenVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        Equals(value, parameter) ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
