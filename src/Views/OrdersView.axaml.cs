/*
 * Code-behind for the orders screen. It forwards grid double-taps, Enter in the search box and
 * device autocomplete picks to the OrdersViewModel held in DataContext, and it reformats phone,
 * CPF and IMEI text boxes as the user types. It also builds grid cell templates in code: a status
 * badge, a per-row actions menu and a plain name text. Each template is created on first access
 * and then reused. Menu items reach the view model's commands through the enclosing UserControl
 * and pass the row object as the command parameter.
 */
using System;
using System.Reactive;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;
using PelraLio.Helpers;
using PelraLio.Models;
using PelraLio.Services;
using PelraLio.ViewModels;
using Serilog;
using Symbol = FluentAvalonia.UI.Controls.FASymbol;
using SymbolIcon = FluentAvalonia.UI.Controls.FASymbolIcon;

namespace PelraLio.Views;

public partial class OrdersView : UserControl
{
    public OrdersView()
    {
        InitializeComponent();
    }

    private async void OrdersGrid_OnDoubleTapped(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not OrdersViewModel vm) return;
        // Uses the grid's current selection rather than the tapped element, so a tap that leaves a
        // non-ServiceOrder selected does nothing.
        if (OrdersGrid.SelectedItem is ServiceOrder order)
            await vm.ViewOrderAsync(order);
    }

    /// <summary>
    /// SearchCommand.Execute() returns an observable that runs nothing until it is subscribed, so
    /// the trailing Subscribe() is what actually starts the search.
    /// </summary>
    private void SearchTextBox_KeyDown(object? sender, KeyEventArgs e)
    {
        // Enter runs the same search as the Buscar button.
        if (e.Key == Key.Enter && DataContext is OrdersViewModel vm)
            vm.SearchCommand.Execute().Subscribe();
    }

    /// <summary>
    /// Re-entrancy guard for ApplyMask: writing tb.Text raises TextChanged again, and this flag
    /// makes that nested call return at once, so each edit is formatted a single time.
    /// </summary>
    private bool _masking;

    private void OrderPhone_OnTextChanged(object? sender, TextChangedEventArgs e)
        => ApplyMask(sender as TextBox, BrazilianInputs.FormatBrazilPhone);

    private void OrderCpf_OnTextChanged(object? sender, TextChangedEventArgs e)
        => ApplyMask(sender as TextBox, BrazilianInputs.FormatCpf);

    private void OrderImei_OnTextChanged(object? sender, TextChangedEventArgs e)
        => ApplyMask(sender as TextBox, BrazilianInputs.FormatImeiDigits);

    private void OrderImei2_OnTextChanged(object? sender, TextChangedEventArgs e)
        => ApplyMask(sender as TextBox, BrazilianInputs.FormatImeiDigits);

    private void DeviceSearch_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (sender is not AutoCompleteBox box) return;
        // Ignores selections that are not strings, including a null selection when the box is
        // cleared.
        if (box.SelectedItem is not string picked) return;
        if (DataContext is OrdersViewModel vm)
            vm.Editor.ApplySearchResult(picked);
    }

    /// <summary>
    /// Reformats the textbox text and moves the caret to the end when the text changes.
    /// </summary>
    private void ApplyMask(TextBox? tb, System.Func<string, string> formatter)
    {
        if (_masking || tb is null) return;
        _masking = true;
        try
        {
            var before = tb.Text;
            var after = formatter(before!);
            if (after != before)
            {
                tb.Text = after;
                // Formatting can change the text length, for example by inserting separators, so
                // the caret goes to the end of the new text; an edit made mid-text also leaves the
                // caret at the end.
                tb.CaretIndex = after.Length;
            }
        }
        finally
        {
            // Resetting in finally keeps masking active for later edits even if the formatter
            // throws.
            _masking = false;
        }
    }

    private IDataTemplate? _statusCellTemplate;
    private IDataTemplate? _actionsCellTemplate;
    private IDataTemplate? _nameItemTemplate;

    /// <summary>
    /// The ??= builds the template on first access and returns the same instance afterwards.
    /// </summary>
    public IDataTemplate StatusCellTemplate =>
        _statusCellTemplate ??= new FuncDataTemplate<object>((_, _) => BuildStatusBadge());

    public IDataTemplate ActionsCellTemplate =>
        _actionsCellTemplate ??= new FuncDataTemplate<object>((_, _) => BuildOrderActionsButton());

    public IDataTemplate NameItemTemplate =>
        _nameItemTemplate ??= new FuncDataTemplate<object>((_, _) => BuildNameText());

    private Control BuildStatusBadge()
    {
        // If the resource is missing or is not an IValueConverter, converter is null and both
        // Status bindings run without conversion.
        var converter = this.FindResource("StatusToColorConverter") as IValueConverter;

        var text = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        text.Bind(TextBlock.TextProperty, new Binding("Status"));
        // The same converter serves the text colour with parameter "fg" and the badge background
        // with no parameter, so it must tell the two cases apart by that parameter.
        text.Bind(TextBlock.ForegroundProperty, new Binding("Status")
        {
            Converter = converter,
            ConverterParameter = "fg"
        });

        var badge = new Border
        {
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(8, 2, 8, 2),
            Margin = new Thickness(4),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = text
        };
        badge.Bind(Border.BackgroundProperty, new Binding("Status") { Converter = converter });

        return badge;
    }

    private Control BuildOrderActionsButton()
    {
        var menu = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedRight };
        menu.Items.Add(CreateOrderMenuItem("Visualizar", "ViewOrderCommand", Symbol.View));
        menu.Items.Add(CreateOrderMenuItem("Editar", "EditOrderCommand", Symbol.Edit));
        // A MenuItem whose header is "-" is drawn as a separator in Avalonia.
        menu.Items.Add(new MenuItem { Header = "-" });
        menu.Items.Add(CreateOrderMenuItem("Abrir OS (PDF)", "OpenOrderPdfCommand", Symbol.Document));
        menu.Items.Add(CreateOrderMenuItem("Abrir termo (PDF)", "OpenOrderTermoPdfCommand", Symbol.ProtectedDocument));
        menu.Items.Add(CreateOrderMenuItem("Imprimir", "PrintOrderPdfCommand", Symbol.Print));
        menu.Items.Add(new MenuItem { Header = "-" });
        menu.Items.Add(CreateOrderMenuItem("WhatsApp", "SendWhatsAppCommand", Symbol.Send));

        return new Button
        {
            Padding = new Thickness(4),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Width = 28,
            Height = 28,
            Flyout = menu,
            Content = new TextBlock
            {
                Text = "⋮",
                FontSize = 14,
                FontWeight = FontWeight.Bold,
                Opacity = 0.45
            }
        };
    }

    /// <summary>
    /// Creates a menu entry whose command comes from the view model by property name; a name that
    /// matches no property leaves the entry without a command.
    /// </summary>
    private static MenuItem CreateOrderMenuItem(string header, string commandName, Symbol symbol)
    {
        var item = new MenuItem
        {
            Header = header,
            Icon = new SymbolIcon { Symbol = symbol, FontSize = 13 }
        };
        // A row's DataContext is its ServiceOrder, so the command is read from the DataContext of
        // the nearest UserControl ancestor in the logical tree, which is this view, and not from
        // the row.
        item.Bind(MenuItem.CommandProperty, new Binding("DataContext." + commandName)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl),
                Tree = TreeType.Logical
            }
        });
        // An empty binding passes the item's own DataContext, the row's order, as the command
        // parameter.
        item.Bind(MenuItem.CommandParameterProperty, new Binding());
        return item;
    }

    private static Control BuildNameText()
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("Name"));
        return text;
    }

    private void ViewPanel_DoubleTapped(object? sender, TappedEventArgs e)
    {
        // Editing acts on ViewingOrder rather than the tapped row, and runs only when an order is
        // open and the command can execute.
        if (DataContext is OrdersViewModel viewModel 
            && viewModel.ViewingOrder != null 
            && ((ICommand)viewModel.EditOrderCommand).CanExecute(viewModel.ViewingOrder))
        {
            ((ICommand)viewModel.EditOrderCommand).Execute(viewModel.ViewingOrder);
        }
    }
}
