using Avalonia.Controls;
using Avalonia.Interactivity;
using PelraLio.Helpers;
using PelraLio.Models;
using PelraLio.ViewModels;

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
        if (OrdersGrid.SelectedItem is ServiceOrder order)
            await vm.ViewOrderAsync(order);
    }

    /// <summary>
    /// Shared by all four masked fields, since each handler routes through ApplyMask on the UI
    /// thread.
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
        // Ignores clears and non-string items, so the editor only receives an actual pick.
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
        // Setting tb.Text below raises TextChanged again and re-enters this method; the flag turns
        // that nested call into a no-op, so the formatter runs once per edit.
        _masking = true;
        try
        {
            var before = tb.Text;
            var after = formatter(before!);
            // Assigning only on change stops an unchanged value from resetting the caret while the
            // user edits mid-text.
            if (after != before)
            {
                tb.Text = after;
                tb.CaretIndex = after.Length;
            }
        }
        finally
        {
            // Cleared in finally so a throwing formatter cannot leave every later mask permanently
            // disabled.
            _masking = false;
        }
    }
}
