/*
 * Upper-cases string values with the binding's culture for display; any other value passes through
 * unchanged, and converting back throws.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace PhotoCleaner.Avalonia.Converters;

public sealed class UpperCaseConverter :
    IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is string text ? text.ToUpper(culture) : value;

    public object? ConvertBack(
        object? value,
        Type targetType,
        object? parameter,
        CultureInfo culture
    ) =>
        throw new NotSupportedException();
}
