/*
 * Returns true only for a string holding at least one non-whitespace character; null, "", "   "
 * and non-string values give false.
 */
using Avalonia.Data.Converters;
using System;

namespace PelraLio.Converters;

public sealed class StringNotEmptyToBoolConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => !string.IsNullOrWhiteSpace(value as string);

    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}
