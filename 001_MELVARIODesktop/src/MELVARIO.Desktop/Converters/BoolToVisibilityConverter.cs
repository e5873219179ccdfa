/*
 * Maps a bool to Visibility: only a boxed true shows, and null or any non-bool collapses.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace MELVARIO.Desktop.Converters;

[ValueConversion(typeof(bool), typeof(Visibility))]
public class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is true ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Returns true only for Visible, so Hidden and Collapsed both read back as false.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is Visibility.Visible;
}
