/*
 * Maps a bool, int or enum value to one of the comma-separated labels passed as the parameter,
 * falling back to the value's own text.
 */
using Avalonia.Data.Converters;
using System;

namespace PelraLio.Converters;

public class StringConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        if (parameter is string param)
        {
            // Split does not trim, so "Fechar, Abrir" gives " Abrir", leading space included, for
            // false.
            var options = param.Split(',');

            // Caso BOOL: "Fechar, Abrir"
            if (value is bool boolValue)
            {
                if (!boolValue && options.Length > 1) return options[1];
                if (!boolValue) return string.Empty;
                return options.Length > 0 ? options[0] : string.Empty;
            }

            // Caso INT ou ENUM: "Aberto,EmAndamento,Finalizado"
            if (value is int intValue)
            {
                // With "Aberto,EmAndamento,Finalizado", 1 gives "EmAndamento"; 3 or -1 fall
                // through to the number's text.
                if (intValue >= 0 && options.Length > intValue) return options[intValue];
            }
            else if (value is Enum enumValue)
            {
                // An enum uses its underlying number as the index and its name when that index is
                // past the list.
                int idx = System.Convert.ToInt32(enumValue);
                return (idx < options.Length) ? options[idx] : enumValue.ToString();
            }
        }
        return value?.ToString() ?? string.Empty;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
