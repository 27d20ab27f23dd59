/*
 * Code-behind for the budgets screen. It gives the markup two data templates that are built in
 * code, and it passes a search pick to the view model. The Budget row template builds a strip of
 * icon buttons. Their commands live on the view model of the enclosing UserControl, and each
 * command gets the row's Budget as its parameter. The Customer template shows name and phone as
 * bound inline runs.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using FluentAvalonia.UI.Controls;
using PelraLio.Models;
using PelraLio.ViewModels;

namespace PelraLio.Views;

public partial class BudgetsView : UserControl
{
    // The markup reaches the code-built row templates below through these ({x:Static}).
    public static IDataTemplate ActionsCellTemplate { get; } = new FuncDataTemplate<Budget>((_, _) => BudgetTemplates.BuildActionButtons());
    /// <summary>
    /// The build function ignores its item argument, so the runs resolve Name and Phone against the
    /// DataContext of the generated TextBlock.
    /// </summary>
    public static IDataTemplate ClientSummaryTemplate { get; } = new FuncDataTemplate<Customer>((_, _) => BudgetTemplates.BuildClientSummary());

    public BudgetsView()
    {
        InitializeComponent();
    }

    private void BudgetDeviceSearch_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // If the sender is not an AutoCompleteBox, the selection is not a string, or the
        // DataContext is not a BudgetsViewModel, the event is ignored.
        if (sender is not AutoCompleteBox box) return;
        if (box.SelectedItem is not string selected) return;
        if (DataContext is BudgetsViewModel vm)
            vm.ApplySearchResult(selected);
    }

    internal static class BudgetTemplates
    {
        // Acciones rápidas
        public static Control BuildActionButtons()
        {
            // The order of the Add calls below is the left-to-right order of the buttons.
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 4, 0)
            };

            panel.Children.Add(CreateActionButton("EditBudgetCommand", "Editar", FASymbol.Edit, null));
            panel.Children.Add(CreateActionButton("OpenPdfCommand", "Ver PDF", FASymbol.OpenFile, null));
            panel.Children.Add(CreateActionButton("PrintPdfCommand", "Imprimir", FASymbol.Print, null));
            panel.Children.Add(CreateActionButton("SendWhatsAppCommand", "Enviar WhatsApp", FASymbol.Send,
                new ImmutableSolidColorBrush(Color.FromUInt32(0xFF25D366))));
            panel.Children.Add(CreateActionButton("ConvertToOrderCommand", "Converter em OS", FASymbol.Accept, null));
            panel.Children.Add(CreateActionButton("DeleteBudgetCommand", "Excluir", FASymbol.Delete,
                new ImmutableSolidColorBrush(Color.FromUInt32(0xFFC42B1C))));

            return panel;
        }

        private static Button CreateActionButton(string commandName, string tip, FASymbol symbol, IBrush? foreground)
        {
            var button = new Button
            {
                Padding = new Thickness(6, 6, 6, 6),
                Content = new FASymbolIcon
                {
                    Symbol = symbol,
                    FontSize = 14
                }
            };

            // The button's DataContext is the row's Budget, so the command is taken from the
            // nearest UserControl ancestor's DataContext; for example, "EditBudgetCommand" becomes
            // the path DataContext.EditBudgetCommand.
            button.Bind(Button.CommandProperty, new Binding("DataContext." + commandName)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            });
            // A path-less Binding passes the button's own DataContext, the row's Budget, so one
            // command serves every row.
            button.Bind(Button.CommandParameterProperty, new Binding());
            ToolTip.SetTip(button, tip);

            // With a null foreground, the button keeps its theme brush.
            if (foreground != null)
            {
                button.Foreground = foreground;
            }

            return button;
        }

        public static Control BuildClientSummary()
        {
            var gray = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF808080));
            var textBlock = new TextBlock();
            var inlines = textBlock.Inlines!;

            var name = new Run();
            name.Bind(Run.TextProperty, new Binding("Name"));
            inlines.Add(name);
            inlines.Add(" ");

            inlines.Add(new Run(" — ") { Foreground = gray });
            inlines.Add(" ");

            var phone = new Run { Foreground = gray };
            phone.Bind(Run.TextProperty, new Binding("Phone"));
            inlines.Add(phone);

            return textBlock;
        }
    }
}
