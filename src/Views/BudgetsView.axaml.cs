using Avalonia.Controls;
using PelraLio.ViewModels;

namespace PelraLio.Views;

public partial class BudgetsView : UserControl
{
    public BudgetsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Forwards the picked device text to the view model; ignores events from other senders or
    /// non-string selections.
    /// </summary>
    private void BudgetDeviceSearch_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (sender is not AutoCompleteBox box) return;
        // Clearing the box raises this with a null item, which is skipped here.
        if (box.SelectedItem is not string selected) return;
        if (DataContext is BudgetsViewModel vm)
            vm.ApplySearchResult(selected);
    }
}
