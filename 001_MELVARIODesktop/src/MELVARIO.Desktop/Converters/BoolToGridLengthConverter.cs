using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace MELVARIO.Desktop.Converters;

/// <summary>
/// Returns one GridLength when a bool is true, another when false.
/// ConverterParameter is "trueValue|falseValue" in GridLengthConverter format,
/// e.g. "*|0" — stretch when shown, collapse to zero when not.
/// </summary>
[ValueConversion(typeof(bool), typeof(GridLength))]
public class BoolToGridLengthConverter : IValueConverter
{
    private static readonly GridLengthConverter Lengths = new();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Without a parameter the default "*|0" applies: true stretches, anything else collapses
        // to zero.
        var text = (parameter as string ?? "*|0").Split('|');
        // A parameter with no '|' gives one element, so true and false get the same length. A
        // non-bool value takes the false side.
        var chosen = value is bool b && b ? text[0] : text[^1];
        // If the converter returns null, the result falls back to one star.
        return (GridLength?)Lengths.ConvertFromString(chosen.Trim()) ?? new GridLength(1, GridUnitType.Star);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
