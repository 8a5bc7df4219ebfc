/*
 * Negates a bool in both directions; any other value passes through unchanged.
 */
using System.Globalization;
using Avalonia.Data.Converters;

namespace PhotoCleaner.Avalonia.Converters;

public sealed class InvertBoolConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is bool b ? !b : value;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is bool b ? !b : value;
}
