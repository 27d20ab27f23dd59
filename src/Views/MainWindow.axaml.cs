/*
 * Code-behind for the main application window: it colours the custom title bar from the saved
 * accent colour, loads the window icon, and maps keyboard shortcuts and navigation-list taps onto
 * the main view model. Shortcuts act on whichever page view model is currently shown
 * (`vm.CurrentPage`), matched by its concrete type, so pages other than orders and customers
 * mostly ignore them. Nothing happens until `DataContext` holds a `MainWindowViewModel`.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.Styling;
using FluentAvalonia.UI.Windowing;
using ReactiveUI;
using PelraLio.Models;
using PelraLio.Services;
using PelraLio.ViewModels;
using System;

namespace PelraLio.Views;

public partial class MainWindow : FAAppWindow
{
    public MainWindow()
    {
        InitializeComponent();
        // Runs after `InitializeComponent`, so the stored accent is applied before the window
        // first appears; the public method can be called again later to recolour the title bar.
        ApplyAccentToTitleBar(ThemePreferenceStore.LoadAccentColor());
        TrySetWindowIcon();
        KeyDown += OnGlobalKeyDown;
    }

    /// <summary>
    /// Shortcuts: Ctrl+N, F5, Escape, Ctrl+F and Ctrl+P. F5 and Escape match with any modifiers,
    /// and every matched key is marked handled even when the current page has no matching action.
    /// </summary>
    private void OnGlobalKeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm) return;

        bool ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control);

        switch (e.Key)
        {
            case Key.N when ctrl:
                HandleNewAction(vm.CurrentPage);
                e.Handled = true;
                break;
            case Key.F5:
                HandleRefreshAction(vm.CurrentPage);
                e.Handled = true;
                break;
            case Key.Escape:
                HandleEscapeAction(vm.CurrentPage);
                e.Handled = true;
                break;
            case Key.F when ctrl:
                HandleFocusSearch(vm.CurrentPage);
                e.Handled = true;
                break;
            case Key.P when ctrl:
                HandlePrintAction(vm.CurrentPage);
                e.Handled = true;
                break;
        }
    }

    private static void HandleNewAction(ViewModelBase page)
    {
        switch (page)
        {
            case OrdersViewModel orders:
                // A ReactiveUI command's `Execute` returns an observable that does no work until
                // subscribed, so the `Subscribe` call is what actually runs the command.
                orders.NewOrderCommand.Execute().Subscribe();
                break;
            case CustomersViewModel customers:
                customers.AddCustomerCommand.Execute().Subscribe();
                break;
        }
    }

    private static void HandleRefreshAction(ViewModelBase page)
    {
        switch (page)
        {
            case OrdersViewModel orders:
                orders.RefreshCommand.Execute().Subscribe();
                break;
            case CustomersViewModel customers:
                customers.RefreshCommand.Execute().Subscribe();
                break;
        }
    }

    /// <summary>
    /// Escape works on any page that implements `IResettableView`, not only on the orders or
    /// customers pages.
    /// </summary>
    private static void HandleEscapeAction(ViewModelBase page)
    {
        if (page is IResettableView resettable)
            resettable.ResetToList();
    }

    /// <summary>
    /// Ctrl+F does not move keyboard focus; it only clears the current page's `SearchTerm`.
    /// </summary>
    private static void HandleFocusSearch(ViewModelBase page)
    {
        switch (page)
        {
            case OrdersViewModel orders:
                orders.SearchTerm = string.Empty;
                break;
            case CustomersViewModel customers:
                customers.SearchTerm = string.Empty;
                break;
        }
    }

    private static void HandlePrintAction(ViewModelBase page)
    {
        // Printing needs an order open for viewing; on the list view Ctrl+P does nothing.
        if (page is OrdersViewModel orders && orders.ViewingOrder is not null)
        {
            orders.PrintOrderPdfCommand.Execute(orders.ViewingOrder).Subscribe();
        }
    }

    /// <summary>
    /// `hex` must be a string that `Color.Parse` accepts, or it throws. The inactive background is
    /// the same colour darkened by 20%.
    /// </summary>
    public void ApplyAccentToTitleBar(string hex)
    {
        var primary = Avalonia.Media.Color.Parse(hex);
        var inactive = DarkenColor(primary, 0.2);
        TitleBar.BackgroundColor = primary;
        TitleBar.ForegroundColor = Avalonia.Media.Colors.White;
        TitleBar.InactiveBackgroundColor = inactive;
        TitleBar.InactiveForegroundColor = Avalonia.Media.Color.FromUInt32(0xFFE8E8E8);
        TitleBar.ButtonForegroundColor = Avalonia.Media.Colors.White;
        TitleBar.ButtonHoverBackgroundColor = Avalonia.Media.Color.FromUInt32(0x33FFFFFF);
        TitleBar.ButtonHoverForegroundColor = Avalonia.Media.Colors.White;
        TitleBar.ButtonPressedBackgroundColor = Avalonia.Media.Color.FromUInt32(0x4DFFFFFF);
        TitleBar.ButtonPressedForegroundColor = Avalonia.Media.Colors.White;
        TitleBar.ButtonInactiveBackgroundColor = Avalonia.Media.Colors.Transparent;
        TitleBar.ButtonInactiveForegroundColor = Avalonia.Media.Color.FromUInt32(0xB3FFFFFF);
    }

    /// <summary>
    /// Scales each RGB channel by (1 - factor) and truncates; alpha is kept. For example, with
    /// factor 0.2, a channel of 200 becomes 160 and 255 becomes 204.
    /// </summary>
    private static Avalonia.Media.Color DarkenColor(Avalonia.Media.Color c, double factor)
    {
        return Avalonia.Media.Color.FromArgb(
            c.A,
            (byte)(c.R * (1 - factor)),
            (byte)(c.G * (1 - factor)),
            (byte)(c.B * (1 - factor)));
    }

    private void TrySetWindowIcon()
    {
        // If the asset is missing or unreadable, the error is logged and the window keeps its
        // default icon.
        try
        {
            using var icon = AssetLoader.Open(new Uri("avares://PelraLio/Assets/icon-main.png"));
            Icon = new Avalonia.Media.Imaging.Bitmap(icon);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Não foi possível carregar o ícone da janela principal");
        }
    }

    /// <summary>
    /// Reads `SelectedItem` at tap time, so tapping an item that is already selected is still
    /// passed to the view model. The footer handler below does the same.
    /// </summary>
    private void MainMenuList_Tapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is MainWindowViewModel vm && sender is ListBox listBox)
        {
            if (listBox.SelectedItem is NavMenuItem item)
                vm.HandleMenuItemTapped(item);
        }
    }

    private void FooterMenuList_Tapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is MainWindowViewModel vm && sender is ListBox listBox)
        {
            if (listBox.SelectedItem is NavMenuItem item)
                vm.HandleMenuItemTapped(item);
        }
    }
}
