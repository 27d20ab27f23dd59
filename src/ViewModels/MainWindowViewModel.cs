/*
 * Runs the main shell window. It builds a main and a footer navigation list from page view models
 * taken from the service provider, keeps only one of the two selections set, and shows the chosen
 * item's page as CurrentPage. Setting CurrentUser fills the name, email, role label, admin flag
 * and initials that the shell displays. Logout swaps the main window for a login window, and a
 * successful login opens a new main window. The selection subscriptions are created before
 * SetupMenuItems, so the default selection it makes already navigates.
 */
using System;
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using PelraLio.Models;
using PelraLio.Views;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using FluentAvalonia.UI.Controls;

namespace PelraLio.ViewModels;

public class MainWindowViewModel : ViewModelBase
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<MainWindowViewModel> _logger;
    /// <summary>
    /// Set while one selection handler runs, so that the other handler ignores the change this
    /// handler makes to the other list's selection.
    /// </summary>
    private bool _syncing;

    [Reactive] public NavMenuItem? SelectedMenuItem { get; set; }
    [Reactive] public NavMenuItem? SelectedFooterItem { get; set; }
    [Reactive] public ViewModelBase? CurrentPage { get; set; }
    [Reactive] public User? CurrentUser { get; set; }

    // User display properties
    [Reactive] public string UserName { get; set; }
    [Reactive] public string UserRole { get; set; }
    [Reactive] public string UserInitials { get; set; }
    [Reactive] public string UserEmail { get; set; }
    [Reactive] public bool IsAdmin { get; set; }

    // Breadcrumb
    [Reactive] public string Breadcrumb { get; set; }

    public ObservableCollection<NavMenuItem> MenuItems { get; }
    public ObservableCollection<NavMenuItem> FooterMenuItems { get; }

    // Commands
    public ReactiveCommand<Unit, Unit> LogoutCommand { get; }

    public MainWindowViewModel(
        IServiceProvider serviceProvider,
        ILogger<MainWindowViewModel> logger)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;

        UserName = string.Empty;
        UserRole = string.Empty;
        UserInitials = string.Empty;
        UserEmail = string.Empty;
        Breadcrumb = string.Empty;
        MenuItems = new ObservableCollection<NavMenuItem>();
        FooterMenuItems = new ObservableCollection<NavMenuItem>();
        // Initialize commands
        LogoutCommand = ReactiveCommand.Create(Logout);

        // Subscribe to menu selection changes
        this.WhenAnyValue(x => x.SelectedMenuItem)
            .Subscribe(item =>
            {
                // WhenAnyValue also emits the current value when subscribing, which is null at
                // this point, so that first emission is skipped here.
                if (_syncing || item == null) return;
                _syncing = true;

                // Clearing the footer selection leaves at most one highlighted item across both
                // lists.
                SelectedFooterItem = null;
                NavigateToItem(item);
                _syncing = false;
            });

        // Subscribe to footer menu selection changes
        this.WhenAnyValue(x => x.SelectedFooterItem)
            .Subscribe(item =>
            {
                if (_syncing || item == null) return;
                _syncing = true;

                SelectedMenuItem = null;
                NavigateToItem(item);
                _syncing = false;
            });

        // Update user info when CurrentUser changes
        this.WhenAnyValue(x => x.CurrentUser)
            .Subscribe(user =>
            {
                // A null user changes nothing, so the display fields keep whatever values they
                // last had.
                if (user == null)
                {
                    return;
                }

                UserName = user.Nome;
                UserEmail = user.Email;
                // Roles with no Portuguese label fall back to the enum member's name.
                UserRole = user.Cargo switch
                {
                    PelraLio.Models.UserRole.Admin => "Administrador",
                    PelraLio.Models.UserRole.Gerente => "Gerente",
                    PelraLio.Models.UserRole.Atendente => "Atendente",
                    PelraLio.Models.UserRole.Tecnico => "Técnico",
                    _ => user.Cargo.ToString()
                };
                IsAdmin = user.Cargo == PelraLio.Models.UserRole.Admin;
                UserInitials = GetInitials(user.Nome);
            });

        SetupMenuItems();
    }

    private void NavigateToItem(NavMenuItem item)
    {
        // This is a reference comparison. Picking the item whose page is already shown does not
        // reassign CurrentPage and only resets that page back to its list.
        if (CurrentPage == item.TargetPage)
        {
            // Same page — reset sub-views
            if (CurrentPage is IResettableView resettableCurrent)
                resettableCurrent.ResetToList();
            return;
        }

        CurrentPage = item.TargetPage;

        // A newly shown page is also reset, so it always opens on its list view rather than on a
        // sub-view left open earlier.
        if (CurrentPage is IResettableView resettable)
            resettable.ResetToList();
    }

    /// <summary>
    /// Resets the tapped item's page to its list whether or not that page is the current one. A
    /// null item or an item without a page does nothing.
    /// </summary>
    public void HandleMenuItemTapped(NavMenuItem item)
    {
        if (item?.TargetPage == null)
        {
            return;
        }

        if (item.TargetPage is IResettableView resettable)
        {
            resettable.ResetToList();
        }
    }

    /// <summary>
    /// Example: "Ana Maria Souza" splits into three parts and gives "AS". "joao" gives "J". A name
    /// of only spaces gives "?". Repeated spaces are dropped by RemoveEmptyEntries.
    /// </summary>
    private static string GetInitials(string name)
    {
        var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return "?";
        if (parts.Length == 1) return parts[0][..1].ToUpper();
        return $"{parts[0][0]}{parts[^1][0]}".ToUpper();
    }

    private void Logout()
    {
        _logger.LogInformation("Logout solicitado pelo usuário {Email}", CurrentUser?.Email);

        // Window swapping is only possible under the classic desktop lifetime. Under any other
        // lifetime, logout only writes the log line.
        var desktop = Application.Current?.ApplicationLifetime
            as IClassicDesktopStyleApplicationLifetime;
        if (desktop == null) return;

        // Fecha a MainWindow atual
        var currentMain = desktop.MainWindow;

        // Reabre a tela de login
        var loginVm = _serviceProvider.GetRequiredService<LoginViewModel>();
        var loginWindow = new LoginWindow { DataContext = loginVm };

        // The new main window's view model comes from the container and receives the user, and its
        // CurrentUser subscription then fills the display fields.
        loginVm.LoginSuccess += (_, user) =>
        {
            var mainVm = _serviceProvider.GetRequiredService<MainWindowViewModel>();
            mainVm.CurrentUser = user;
            var newMain = new MainWindow { DataContext = mainVm };
            // As App does for the first main window: closing it runs App's shutdown cleanup and
            // ends the program.
            newMain.Closing += (_, _) =>
            {
                // Closing this window only shuts the app down while it is still the main window.
                // If a later logout has already replaced it, the close is ignored.
                if (desktop.MainWindow != newMain) return;
                (Application.Current as App)?.OnShutdownRequested(desktop, new ShutdownRequestedEventArgs());
                Environment.Exit(0);
            };
            // MainWindow is reassigned before the login window is closed, so the login window's
            // Closing check sees it is no longer main and does not exit.
            desktop.MainWindow = newMain;
            newMain.Show();
            loginWindow.Close();
        };

        // Closing the login window while it is still the main window exits the process; after a
        // successful login MainWindow has moved on and the window closes alone.
        loginWindow.Closing += (_, _) =>
        {
            if (desktop.MainWindow == loginWindow)
                Environment.Exit(0);
        };

        // Making the login window main before closing the old one means the old window's own
        // Closing guard, if it has one, returns early instead of ending the process.
        desktop.MainWindow = loginWindow;
        loginWindow.Show();
        currentMain?.Close();
    }

    /// <summary>
    /// Items appear in the order they are added. Each page view model is resolved once here and
    /// stays tied to its item.
    /// </summary>
    private void SetupMenuItems()
    {
        _logger.LogDebug("Configurando itens do menu principal");

        // Get ViewModels from DI container
        var homeVm = _serviceProvider.GetRequiredService<HomeViewModel>();
        var ordersVm = _serviceProvider.GetRequiredService<OrdersViewModel>();
        var budgetsVm = _serviceProvider.GetRequiredService<BudgetsViewModel>();
        var customersVm = _serviceProvider.GetRequiredService<CustomersViewModel>();
        var reportsVm = _serviceProvider.GetRequiredService<ReportsViewModel>();
        var screenProtectorsVm = _serviceProvider.GetRequiredService<ScreenProtectorViewModel>();
        var settingsVm = _serviceProvider.GetRequiredService<SettingsViewModel>();

        // Main menu items
        MenuItems.Add(new NavMenuItem
        {
            Name = "Início",
            IconSymbol = FASymbol.Home,
            TargetPage = homeVm
        });

        MenuItems.Add(new NavMenuItem
        {
            Name = "Ordens",
            IconSymbol = FASymbol.Library,
            TargetPage = ordersVm
        });

        MenuItems.Add(new NavMenuItem
        {
            Name = "Orçamentos",
            IconSymbol = FASymbol.Calculator,
            TargetPage = budgetsVm
        });

        MenuItems.Add(new NavMenuItem
        {
            Name = "Clientes",
            IconSymbol = FASymbol.People,
            TargetPage = customersVm
        });

        // Inventory — visível para todos
        MenuItems.Add(new NavMenuItem
        {
            Name = "Películas",
            IconSymbol = FASymbol.CellPhone,
            TargetPage = screenProtectorsVm
        });

        // After this last main item and the footer item are added, selecting MenuItems[0] fires
        // the selection subscription and opens the home page as the first CurrentPage.
        MenuItems.Add(new NavMenuItem
        {
            Name = "Relatórios",
            IconSymbol = FASymbol.Document,
            TargetPage = reportsVm
        });

        // Footer menu items
        FooterMenuItems.Add(new NavMenuItem
        {
            Name = "Configurações",
            IconSymbol = FASymbol.Setting,
            TargetPage = settingsVm
        });

        // Select first item by default
        SelectedMenuItem = MenuItems[0];
    }
}
