/*
 * Code-behind for a customer list screen. Double-tapping a row passes the selected customer to the
 * view model's ViewCustomer. Text-changed handlers reformat phone, CPF, CEP and UF boxes through
 * BrazilianInputs formatters. A static data template builds a ⋮ button per row, whose menu items
 * bind to commands on the enclosing control's view model. The masking handlers share one flag,
 * because writing formatted text back raises TextChanged again.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using PelraLio.Converters;
using PelraLio.ViewModels;
using PelraLio.Helpers;
using Symbol = FluentAvalonia.UI.Controls.FASymbol;
using SymbolIcon = FluentAvalonia.UI.Controls.FASymbolIcon;

namespace PelraLio.Views;

public partial class CustomersView : UserControl
{
    /// <summary>
    /// True only while ApplyMask is writing text back, so the nested TextChanged returns at once
    /// and the formatter runs once per edit.
    /// </summary>
    private bool _masking;

    public CustomersView()
    {
        InitializeComponent();
    }

    private void CustomersList_OnDoubleTapped(object? sender, RoutedEventArgs e)
    {
        // Nothing happens without a CustomersViewModel data context, or when the selection is
        // empty or not a Customer.
        if (DataContext is not CustomersViewModel vm) return;
        if (CustomersList.SelectedItem is Models.Customer customer)
        {
            vm.ViewCustomer(customer);
        }
    }


    private void CustomerPhone_OnTextChanged(object? sender, TextChangedEventArgs e)
        => ApplyMask(sender as TextBox, BrazilianInputs.FormatBrazilPhone);

    private void CustomerCpf_OnTextChanged(object? sender, TextChangedEventArgs e)
        => ApplyMask(sender as TextBox, BrazilianInputs.FormatCpf);

    private void CustomerCep_OnTextChanged(object? sender, TextChangedEventArgs e)
        => ApplyMask(sender as TextBox, BrazilianInputs.FormatCep);

    private void CustomerUf_OnTextChanged(object? sender, TextChangedEventArgs e)
        => ApplyMask(sender as TextBox, BrazilianInputs.NormalizeUf);

    private void ApplyMask(TextBox? tb, System.Func<string?, string> formatter)
    {
        // Also skips a handler whose sender is not a TextBox.
        if (_masking || tb is null) return;
        _masking = true;
        try
        {
            var text = tb.Text;
            var masked = formatter(text);
            // Text is reassigned only when the formatter changed it. Skipping unchanged text
            // avoids an extra TextChanged round trip.
            if (masked != text)
            {
                tb.Text = masked;
                // The caret goes to the end of the masked text, so an edit in the middle of the
                // field leaves the caret after the last character.
                tb.CaretIndex = masked.Length;
            }
        }
        finally
        {
            // Runs even if a formatter throws; otherwise the flag would stay set and every later
            // edit in this view would skip masking.
            _masking = false;
        }
    }

    private static EnumToIntConverter BuildEnumToIntConverter()
    {
        return new EnumToIntConverter();
    }

    /// <summary>The ⋮ cell of the customers list (CustomersView.axaml reaches it through x:Static).</summary>
    public static IDataTemplate ActionsCellTemplate { get; } = new FuncDataTemplate<object>((_, _) => BuildActionsButton());

    /// <summary>
    /// Called once per row by the template, so each row gets its own button and flyout instance.
    /// </summary>
    private static Button BuildActionsButton()
    {
        var menu = new MenuFlyout
        {
            Placement = PlacementMode.BottomEdgeAlignedRight
        };
        menu.Items.Add(BuildActionItem("Visualizar", "ViewCustomerCommand", Symbol.View));
        menu.Items.Add(BuildActionItem("Editar", "EditCustomerCommand", Symbol.Edit));
        // Avalonia renders a MenuItem whose header is "-" as a separator line.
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
        // It walks the logical tree: the flyout's popup has no visual parent, but its logical
        // parent is the ⋮ button in the row.
        item.Bind(MenuItem.CommandProperty, new Binding("DataContext." + commandName)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl),
                Tree = TreeType.Logical
            }
        });
        // The empty path binds to the item's own DataContext, taken from the row, so the command
        // receives that row's customer as its parameter.
        item.Bind(MenuItem.CommandParameterProperty, new Binding());
        item.Icon = new SymbolIcon
        {
            Symbol = symbol,
            FontSize = 13.0
        };
        return item;
    }
}
