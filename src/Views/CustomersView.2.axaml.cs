using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using PelraLio.Converters;
using Symbol = FluentAvalonia.UI.Controls.FASymbol;
using SymbolIcon = FluentAvalonia.UI.Controls.FASymbolIcon;

namespace PelraLio.Views;

public partial class CustomersView : UserControl
{
    private static EnumToIntConverter BuildEnumToIntConverter()
    {
        return new EnumToIntConverter();
    }

    /// <summary>
    /// Each call builds a fresh menu and button, so rows never share one flyout instance.
    /// </summary>
    private static Button BuildActionsButton()
    {
        var menu = new MenuFlyout
        {
            Placement = PlacementMode.BottomEdgeAlignedRight
        };
        menu.Items.Add(BuildActionItem("Visualizar", "ViewCustomerCommand", Symbol.View));
        menu.Items.Add(BuildActionItem("Editar", "EditCustomerCommand", Symbol.Edit));
        // A "-" header renders as a separator line in Avalonia menus, splitting the destructive
        // and messaging actions from view and edit.
        menu.Items.Add(new MenuItem { Header = "-" });
        menu.Items.Add(BuildActionItem("Excluir", "DeleteCustomerCommand", Symbol.Delete));
        menu.Items.Add(BuildActionItem("WhatsApp", "SendWhatsAppCommand", Symbol.Send));

        return new Button
        {
            Padding = new Thickness(4.0, 4.0, 4.0, 4.0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0.0, 0.0, 0.0, 0.0),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Width = 28.0,
            Height = 28.0,
            Flyout = menu,
            Content = new TextBlock
            {
                Text = "⋮",
                FontSize = 14.0,
                FontWeight = FontWeight.Bold,
                Opacity = 0.45
            }
        };
    }

    private static MenuItem BuildActionItem(string header, string commandName, Symbol symbol)
    {
        var item = new MenuItem
        {
            Header = header
        };
        // The binding looks up to the enclosing UserControl so every row uses the screen's
        // view-model command, not a command on the row's own data, which has no such member.
        item.Bind(MenuItem.CommandProperty, new Binding("DataContext." + commandName)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        });
        // An empty Binding passes the row's own DataContext, the customer, as the command
        // parameter.
        item.Bind(MenuItem.CommandParameterProperty, new Binding());
        item.Icon = new SymbolIcon
        {
            Symbol = symbol,
            FontSize = 13.0
        };
        return item;
    }
}
