/*
 * Picks a light background brush or a darker text brush for each order status, using the text
 * colours only when the parameter is exactly "fg".
 */
using Avalonia.Data.Converters;
using Avalonia.Media;
using System;
using PelraLio.Models;

namespace PelraLio.Converters;

/// <summary>Mapeia <see cref="OrderStatus"/> (0–3) para fundo ou texto (badges e cartões).</summary>
public class StatusToColorConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // An int outside the enum's defined values still casts but matches no case below, so it
        // gets the gray fallback; null or an unparseable string such as "x" becomes Aberto
        // instead.
        var status = value switch
        {
            OrderStatus os => os,
            int i => (OrderStatus)i,
            string s when Enum.TryParse<OrderStatus>(s, out var parsed) => parsed,
            _ => OrderStatus.Aberto
        };

        // Any parameter other than "fg", including null or "FG", yields the background colour.
        var mode = (parameter as string) ?? "bg";
        if (mode == "fg")
        {
            string fg = status switch
            {
                OrderStatus.Aberto => "#0369a1",
                OrderStatus.EmAndamento => "#b45309",
                OrderStatus.Finalizado => "#15803d",
                OrderStatus.Cancelado => "#b91c1c",
                _ => "#4b5563"
            };
            return SolidColorBrush.Parse(fg);
        }

        string bg = status switch
        {
            OrderStatus.Aberto => "#dbeafe",
            OrderStatus.EmAndamento => "#fef3c7",
            OrderStatus.Finalizado => "#dcfce7",
            OrderStatus.Cancelado => "#fee2e2",
            _ => "#f3f4f6"
        };
        return SolidColorBrush.Parse(bg);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}
