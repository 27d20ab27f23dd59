using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;
using System;

namespace PelraLio.Converters
{
    /// <summary>
    /// Turns a bool into a brush taken from the parameter "trueColor|falseColor", where ',' also
    /// works as the separator. A value that is not a bool, or a target that is not a brush type,
    /// gives null.
    /// </summary>
    public class BoolToColorConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            if (value is bool isTrue)
            {
                // O parâmetro vem do XAML como string, ex: "Yellow|Blue"
                string colors = parameter as string ?? "Red|Green";
                var parts = colors.Split(new[] { '|', ',' });

                // With a single entry both states use it, e.g. "Yellow|Blue" gives Yellow for true
                // and Blue for false, while "Gold" gives Gold for both.
                string colorKey = isTrue ? parts[0] : (parts.Length > 1 ? parts[1] : parts[0]);

                // Se o alvo for um Brush (Fundo, Foreground, BorderBrush)
                if (targetType == typeof(IBrush) || targetType == typeof(Brush))
                {
                    // Tentar resolver a chave de Recurso: ex: "YellowBrush"
                    if (Application.Current?.Resources.TryGetResource(colorKey + "Brush", null, out var brush) == true)
                    {
                        return brush;
                    }
                    // Fallback: tentar a chave sem sufixo (ex: "Gold")
                    if (Application.Current?.Resources.TryGetResource(colorKey, null, out var fallback) == true)
                    {
                        return fallback;
                    }

                    // Fallback manual seguro: se não achar no dicionário, tenta fazer o parse da string hex
                    try
                    {
                        return new SolidColorBrush(Color.Parse(colorKey));
                    }
                    catch
                    {
                        // If the text cannot be parsed, the result follows the default "Red|Green"
                        // order.
                        return isTrue ? Brushes.Red : Brushes.Green;
                    }
                }
            }
            return null;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
