/*
 * Builds in code the settings screen's accent-colour picker and its catalogue row actions, and
 * exposes them as static templates for the markup. Accent items sit in a horizontal wrap panel.
 * Each accent item is a round button whose swatch and ring bind to the item's Color and
 * BorderWidth. Every button gets its command from the DataContext of the nearest UserControl
 * ancestor through ParentCommand. Accent buttons pass the item's Hex, and the edit and delete
 * buttons pass the row item itself.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using System.Runtime.Versioning;
using Symbol = FluentAvalonia.UI.Controls.FASymbol;
using SymbolIcon = FluentAvalonia.UI.Controls.FASymbolIcon;

namespace PelraLio.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }

    // The markup reaches the code-built templates below through these.
    public static ITemplate<Panel?> AccentPanelTemplate { get; } = new FuncTemplate<Panel?>(BuildAccentColorsPanel);
    /// <summary>
    /// Each call builds new controls, and their bindings resolve against the item set as their
    /// DataContext.
    /// </summary>
    public static IDataTemplate AccentItemTemplate { get; } = new FuncDataTemplate<object>((_, _) => BuildAccentColorButton());
    public static IDataTemplate CatalogActionsTemplate { get; } = new FuncDataTemplate<object>((_, _) => BuildCatalogItemActions());

    // ── Accent colour list: items panel ──
    private static Panel BuildAccentColorsPanel() => new WrapPanel
    {
        Orientation = Orientation.Horizontal
    };

    // ── Accent colour list: item ──
    private static Control BuildAccentColorButton()
    {
        var button = new Button
        {
            Width        = 36,
            Height       = 36,
            Margin       = new Thickness(4),
            Padding      = new Thickness(0),
            CornerRadius = new CornerRadius(18)
        };

        // The command comes from the view's DataContext, not the AccentColorOption; the parameter
        // is that option's Hex string.
        button.Bind(Button.CommandProperty, ParentCommand("ApplyAccentColorCommand"));
        button.Bind(Button.CommandParameterProperty, new Binding("Hex"));
        button.Bind(ToolTip.TipProperty, new Binding("Label"));
        // A replacement template drops the default button chrome, so only the circular swatch is
        // drawn.
        button.Template = new FuncControlTemplate<Button>((_, _) => BuildAccentColorSwatch());

        return button;
    }

    private static Control BuildAccentColorSwatch()
    {
        var fill = new SolidColorBrush();

        var swatch = new Ellipse
        {
            Width               = 32,
            Height              = 32,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment   = VerticalAlignment.Center,
            Fill                = fill
        };
        // A brush has no DataContext of its own: the colour is read through the swatch it fills.
        fill.Bind(SolidColorBrush.ColorProperty, new Binding("DataContext.Color") { Source = swatch });

        var ring = new Ellipse
        {
            Width               = 32,
            Height              = 32,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment   = VerticalAlignment.Center,
            Stroke              = new SolidColorBrush(Colors.White)
        };
        // Stroke width follows AccentColorOption.BorderWidth; at 0 the white ring is invisible.
        ring.Bind(Shape.StrokeThicknessProperty, new Binding("BorderWidth"));

        // The ring is added after the swatch so it draws on top of the fill.
        var panel = new Panel();
        panel.Children.Add(swatch);
        panel.Children.Add(ring);

        // A 36x36 border with radius 18 clips both ellipses to a circle the size of the button.
        return new Border
        {
            Width        = 36,
            Height       = 36,
            CornerRadius = new CornerRadius(18),
            ClipToBounds = true,
            Cursor       = new Cursor(StandardCursorType.Hand),
            Child        = panel
        };
    }

    // ── Catalogue list: row actions ──
    private static Control BuildCatalogItemActions()
    {
        var panel = new StackPanel
        {
            Orientation       = Orientation.Horizontal,
            Spacing           = 4,
            VerticalAlignment = VerticalAlignment.Center,
            Margin            = new Thickness(4, 0, 4, 0)
        };

        var edit = new Button
        {
            Padding = new Thickness(6),
            Content = new SymbolIcon { Symbol = Symbol.Edit, FontSize = 14 }
        };
        edit.Bind(Button.CommandProperty, ParentCommand("EditCatalogItemCommand"));
        // An empty Binding passes the row's own data item to the command.
        edit.Bind(Button.CommandParameterProperty, new Binding());
        ToolTip.SetTip(edit, "Editar");
        panel.Children.Add(edit);

        var delete = new Button
        {
            Padding    = new Thickness(6),
            Foreground = new SolidColorBrush(Color.Parse("#C42B1C")),
            Content    = new SymbolIcon { Symbol = Symbol.Delete, FontSize = 14 }
        };
        delete.Bind(Button.CommandProperty, ParentCommand("DeleteCatalogItemCommand"));
        // As with edit, the parameter is the row item, so the command knows which entry to remove.
        delete.Bind(Button.CommandParameterProperty, new Binding());
        ToolTip.SetTip(delete, "Excluir");
        panel.Children.Add(delete);

        return panel;
    }

    /// <summary>
    /// Binds to a member of the nearest UserControl ancestor's DataContext, so
    /// "EditCatalogItemCommand" becomes the path "DataContext.EditCatalogItemCommand".
    /// </summary>
    private static Binding ParentCommand(string command) => new Binding("DataContext." + command)
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
        {
            AncestorType = typeof(UserControl)
        }
    };
}
