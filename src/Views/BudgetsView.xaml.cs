using System;
using Avalonia.Controls;
using Avalonia.Threading;

namespace PelraLio.Views;

public partial class BudgetsView : UserControl
{
    public BudgetsView()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);

        // Only a BudgetsViewModel gets an adapter; any other DataContext leaves the saved list
        // unwired.
        if (DataContext is ViewModels.BudgetsViewModel vm)
        {
            Loaded += async (_, _) =>
            {
                var window = TopLevel.GetTopLevel(this) ?? Parent as Window;
                if (LayoutRoot == null)
                {
                    // Yields one dispatcher pass so queued UI work can run before LayoutRoot is
                    // passed to the adapter.
                    await Dispatcher.UIThread.InvokeAsync(() => { });
                }
                var adapter = new AvaloniaListBoxAdapter(vm.SavedList, SavedListBox, LayoutRoot, SavedResultsText, window);
                vm.AvaloniaAdapter = adapter;
                adapter.ApplyRules(vm.FinancialRules, vm.ListConfig);
            };
        }
    }
}
