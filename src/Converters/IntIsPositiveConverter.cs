/*
 * Yields true only for an int above zero; null, zero, negatives and any non-int value such as a
 * long give false.
 */
using Avalonia.Data.Converters;
using System;

namespace PelraLio.Converters;

public sealed class IntIsPositiveConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => value is int i && i > 0;

    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}
