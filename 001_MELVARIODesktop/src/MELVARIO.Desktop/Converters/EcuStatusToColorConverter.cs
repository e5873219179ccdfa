/*
 * Turns an ECU status into a colour for WPF bindings, building a new SolidColorBrush for each
 * EcuStatus value.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using MELVARIO.Shared.Enums;

namespace MELVARIO.Desktop.Converters;

[ValueConversion(typeof(EcuStatus), typeof(Brush))]
public class EcuStatusToColorConverter : IValueConverter
{
    /// <summary>
    /// An unlisted enum value gets Colors.Gray, which differs from the DimGray used for
    /// Unverifiable; a non-EcuStatus input gets the static Brushes.Gray.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is EcuStatus status
            ? new SolidColorBrush(status switch
            {
                EcuStatus.Licensed => Color.FromRgb(0x3F, 0xA3, 0x4D),   // green
                EcuStatus.Unlicensed => Color.FromRgb(0xE0, 0xA9, 0x3B),             // amber
                EcuStatus.LostRecord => Color.FromRgb(0xD0, 0x5A, 0x4E),                  // red
                EcuStatus.Unverifiable => Colors.DimGray,
                               _ => Colors.Gray
            })
            : Brushes.Gray;

    /// <summary>
    /// One-way only: binding back to EcuStatus throws NotSupportedException.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
