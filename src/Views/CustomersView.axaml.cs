using Avalonia.Controls;
using Avalonia.Interactivity;
using PelraLio.ViewModels;
using PelraLio.Helpers;

namespace PelraLio.Views;

public partial class CustomersView : UserControl
{
    private bool _masking;

    public CustomersView()
    {
        InitializeComponent();
    }

    private void CustomersList_OnDoubleTapped(object? sender, RoutedEventArgs e)
    {
        // Double-clicks before a CustomersViewModel is bound are ignored.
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
        // Setting tb.Text below raises TextChanged again on the same box; the flag makes that
        // nested call return at once instead of re-running the formatter on its own output.
        if (_masking || tb is null) return;
        _masking = true;
        try
        {
            var text = tb.Text;
            var masked = formatter(text);
            if (masked != text)
            {
                tb.Text = masked;
                // The caret goes to the end because masking can insert separators, shifting
                // character positions; an edit in mid-text therefore leaves the caret at the end.
                tb.CaretIndex = masked.Length;
            }
        }
        finally
        {
            // Reset in finally so a throwing formatter does not leave every later mask disabled.
            _masking = false;
        }
    }
}
