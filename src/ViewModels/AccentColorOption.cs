/*
 * Holds one selectable accent colour with its hex text and label, plus a reactive width for the
 * swatch's ring.
 */
using Avalonia.Media;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace PelraLio.ViewModels;

public class AccentColorOption : ReactiveObject
{
    public Color Color { get; init; }
    public string Hex { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;

    [Reactive] public double BorderWidth { get; set; }
}
