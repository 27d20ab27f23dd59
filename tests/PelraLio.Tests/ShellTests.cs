/*
 * Exercises the desktop shell of the shared headless app: the licence window, login, navigation
 * from the main menu, keyboard shortcuts, logout, and the home, reports and screen-protector
 * pages. Each test fetches the same running app and does its UI work through app.OnUi. Where the
 * result arrives later, app.UntilAsync polls for a condition. Data added here uses distinctive
 * names, and tests that change the accent or a page's mode set them back before ending.
 */
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PelraLio.Models;
using PelraLio.Services;
using PelraLio.ViewModels;
using PelraLio.Views;

namespace PelraLio.Tests;

/// <summary>The running program: licence window, login, main window and its pages.</summary>
[Collection(PerUserFilesCollection.Name)]
public class ShellTests
{
    [Fact]
    public async Task LicenceWindowAsksForAKeyAndTheServerRefusesIt()
    {
        var app = await RunningApp.GetAsync();
        var window = app.LicenseWindow;
        // Reads the error label, treating a null text as empty.
        string Error() => window.FindControl<TextBlock>("ErrorText")!.Text ?? "";
        void Submit(string key)
        {
            window.FindControl<TextBox>("LicenseKeyBox")!.Text = key;
            // Raising Click on the button runs the same handler a real click would.
            window.FindControl<Button>("ValidateButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        }

        Assert.Equal("Insira sua chave de licença para começar.", await app.OnUi(Error));
        // A key made only of spaces counts as missing.
        await app.OnUi(() => Submit("   "));
        Assert.Equal("Informe a chave de licença.", await app.OnUi(Error));

        // Counts login windows before submitting, so the test can show that a refused key opens
        // none.
        var logins = await app.OnUi(() => app.Desktop.Windows.Count(w => w is LoginWindow));
        await app.OnUi(() => Submit("AAAA-BBBB-CCCC"));
        // The licence server answers asynchronously, so the test waits for its refusal message.
        await app.UntilAsync(() => Error().StartsWith("Chave recusada"), "recusa do servidor de licenças");
        Assert.Equal(logins, await app.OnUi(() => app.Desktop.Windows.Count(w => w is LoginWindow)));
        // A refused key is not saved.
        Assert.Equal("", LicenseConfigStore.Load().LicenseKey);
    }

    [Fact]
    public async Task LoginWithTheInitialPasswordOpensTheMainWindow()
    {
        var app = await RunningApp.GetAsync();
        var window = await app.MainWindowAsync();
        var vm = await app.OnUi(() => (MainWindowViewModel)window.DataContext!);
        // The header shows the initial administrator's name, e-mail and initials.
        Assert.Equal(("Administrador", "admin@example.com", "A"), (vm.UserName, vm.UserEmail, vm.UserInitials));
    }

    [Fact]
    public async Task LoginRefusesAWrongPasswordAndEmptyFields()
    {
        var app = await RunningApp.GetAsync();
        var vm = await app.OnUi(() =>
        {
            // CreateLoginWindow is not public, so reflection builds a fresh login window on the
            // app's desktop.
            var login = (LoginWindow)typeof(App).GetMethod("CreateLoginWindow", BindingFlags.Instance | BindingFlags.NonPublic)!
                .Invoke(Application.Current, [app.Desktop])!;
            return (LoginViewModel)login.DataContext!;
        });
        var opened = false;
        // LoginSuccess would fire on any accepted login, so the flag must stay false.
        vm.LoginSuccess += (_, _) => opened = true;

        // Only the password is emptied, and the form refuses it with the fill-in message.
        await app.OnUi(() => { vm.Senha = ""; return vm.LoginCommand.Execute().ToTask(); });
        Assert.Equal("Preencha email e senha.", vm.ErrorMessage);
        // A non-empty but wrong password gets the invalid-credentials message instead.
        await app.OnUi(() => { vm.Senha = "senha-errada"; return vm.LoginCommand.Execute().ToTask(); });
        Assert.Equal("Email ou senha inválidos.", vm.ErrorMessage);
        Assert.False(opened);
    }

    [Fact]
    public async Task EveryMenuEntryShowsItsPage()
    {
        var app = await RunningApp.GetAsync();
        var window = await app.MainWindowAsync();
        var pages = new (string Name, Type View)[]
        {
            ("Ordens", typeof(OrdersView)), ("Orçamentos", typeof(BudgetsView)), ("Clientes", typeof(CustomersView)),
            ("Películas", typeof(ScreenProtectorView)), ("Relatórios", typeof(ReportsView)),
            ("Configurações", typeof(SettingsView)), ("Início", typeof(HomeView)),
        };
        foreach (var (name, view) in pages)
        {
            // Pages have different view models, so only the base type is asked for here. What
            // counts is which view gets shown.
            await app.ShowPageAsync<ViewModelBase>(name);
            var shown = await app.OnUi(() =>
            {
                // Layout runs so the newly shown page's view is in the visual tree.
                window.UpdateLayout();
                // The check uses an exact type match, so a view derived from the expected type
                // would not count.
                return window.GetVisualDescendants().Any(v => v.GetType() == view);
            });
            // The page name is the failure message.
            Assert.True(shown, name);
        }
    }

    [Fact]
    public async Task TheTitleBarTakesTheSavedAccent()
    {
        var app = await RunningApp.GetAsync();
        var window = await app.MainWindowAsync();
        // One call both applies and saves the accent, and the title bar must follow.
        await app.OnUi(() => App.ApplyAccentColorAndPersist("#107C10"));
        Assert.Equal(Avalonia.Media.Color.Parse("#107C10"), await app.OnUi(() => window.TitleBar.BackgroundColor));
        Assert.Equal("#107C10", ThemePreferenceStore.LoadAccentColor());
        // The default accent is set back for later tests.
        await app.OnUi(() => App.ApplyAccentColorAndPersist("#0078D4"));
    }

    [Fact]
    public async Task ShortcutsAndTheMenuActOnThePageShown()
    {
        var app = await RunningApp.GetAsync();
        var window = await app.MainWindowAsync();
        var page = await app.ShowPageAsync<ScreenProtectorViewModel>("Películas");
        await app.OnUi(() => page.NewGroupCommand.Execute().ToTask());
        Assert.True(page.IsEditing);

        // Escape must leave the open editor.
        await app.OnUi(() => window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null));
        Assert.False(page.IsEditing);

        // Tapping the menu entry already shown does the same.
        await app.OnUi(() => page.NewGroupCommand.Execute().ToTask());
        await app.OnUi(() =>
        {
            var shell = (MainWindowViewModel)window.DataContext!;
            // Taps the menu entry that is already selected.
            shell.HandleMenuItemTapped(shell.SelectedMenuItem!);
        });
        Assert.False(page.IsEditing);

        // Ctrl+N opens a new customer's form on the customers page.
        var customers = await app.ShowPageAsync<CustomersViewModel>("Clientes");
        await app.OnUi(() => window.KeyPress(Key.N, RawInputModifiers.Control, PhysicalKey.N, "n"));
        Assert.True(await app.OnUi(() => customers.IsAddMode));
        // Back to the list, so later tests find the page in its usual state.
        await app.OnUi(() => customers.ResetToList());
    }

    [Fact]
    public async Task LogoutReturnsToTheLoginWindowAndLoginComesBack()
    {
        var app = await RunningApp.GetAsync();
        var window = await app.MainWindowAsync();
        await app.OnUi(() => ((MainWindowViewModel)window.DataContext!).LogoutCommand.Execute().ToTask());

        var login = await app.OnUi(() => app.Desktop.MainWindow as LoginWindow);
        Assert.NotNull(login);
        // The old main window is hidden after logout.
        Assert.False(await app.OnUi(() => window.IsVisible));

        await app.OnUi(() =>
        {
            var vm = (LoginViewModel)login.DataContext!;
            vm.Senha = RunningApp.AdminPassword;
            return vm.LoginCommand.Execute().ToTask();
        });
        // A new main window appears once the login succeeds.
        await app.UntilAsync(() => app.Desktop.MainWindow is MainWindow, "nova janela principal");
    }

    [Fact]
    public async Task HomeCountsTheOrdersMadeHere()
    {
        var app = await RunningApp.GetAsync();
        var home = await app.ShowPageAsync<HomeViewModel>("Início");
        await app.OnUi(() => home.RefreshCommand.Execute().ToTask());
        // The baseline counts are needed because other tests add orders to the shared database.
        var before = (home.TotalOrdersCount, home.CompletedCount, home.OpenOrdersCount);

        var orders = app.Get<IServiceOrderService>();
        // A finished order should add to the completed count. The second order, with the default
        // status, should add to the open count.
        await orders.AddAsync(new ServiceOrder { OrderNumber = await orders.GetNextOrderNumberAsync(), CustomerName = "Home A", Status = OrderStatus.Finalizado, TotalAmount = 10m, PayCash = true });
        await orders.AddAsync(new ServiceOrder { OrderNumber = await orders.GetNextOrderNumberAsync(), CustomerName = "Home B" });
        await app.OnUi(() => home.RefreshCommand.Execute().ToTask());

        Assert.Equal((before.TotalOrdersCount + 2, before.CompletedCount + 1, before.OpenOrdersCount + 1),
            (home.TotalOrdersCount, home.CompletedCount, home.OpenOrdersCount));
        // The newer order appears in recent activity, matched by name in either its title or its
        // subtitle.
        Assert.Contains(home.RecentActivities, a => a.Subtitle.Contains("Home B") || a.Title.Contains("Home B"));
    }

    [Fact]
    public async Task ReportsTotalAPeriodAndWriteItsPdf()
    {
        var app = await RunningApp.GetAsync();
        // A4 is the paper format for the PDF generated below.
        PdfTests.UsePaper(PaperFormat.A4);
        var orders = app.Get<IServiceOrderService>();
        // Two finished card payments dated in June 2019, which the period filter below must select
        // as exactly two orders worth 120 + 80 = 200.
        foreach (var (amount, day) in new[] { (120m, 3), (80m, 17) })
            await orders.AddAsync(new ServiceOrder { OrderNumber = await orders.GetNextOrderNumberAsync(), CustomerName = $"Relatório {day}",
                Status = OrderStatus.Finalizado, TotalAmount = amount, PayCard = true, CreatedAt = new DateTime(2019, 6, day, 10, 0, 0) });

        var reports = await app.ShowPageAsync<ReportsViewModel>("Relatórios");
        // Dates are typed day first and cover the whole month.
        await app.OnUi(() => { reports.StartDateText = "01/06/2019"; reports.EndDateText = "30/06/2019"; });
        var opened = await ShellOpener.CaptureAsync(() => app.OnUi(() => reports.OpenPdfCommand.Execute().ToTask()));

        // All revenue was paid by card, so the total and the card total both show "R$ 200,00".
        Assert.Equal(("R$ 200,00", "R$ 200,00", 2), (reports.TotalRevenue, reports.CardTotal, reports.OrderRows.Count));
        var pdf = Assert.Single(opened);
        Assert.Contains("Relatório 17", PdfTests.Text(pdf));
    }

    [Fact]
    public async Task ScreenProtectorGroupIsAddedFoundByAModelAndDeleted()
    {
        var app = await RunningApp.GetAsync();
        var page = await app.ShowPageAsync<ScreenProtectorViewModel>("Películas");
        await app.OnUi(() =>
        {
            page.NewGroupCommand.Execute().Subscribe();
            page.EditModels = "Zeta Fone 1";
            page.SaveGroupCommand.Execute().Subscribe();
        });
        // A single model is refused, because a group needs at least two.
        Assert.Equal("Informe pelo menos 2 modelos compatíveis.", page.EditError);

        var code = await app.OnUi(() =>
        {
            // Models are split by newline and by semicolon, giving three.
            page.EditModels = "Zeta Fone 1\nZeta Fone 1 Plus; Zeta Fone 1 Max";
            page.SaveGroupCommand.Execute().Subscribe();
            // A partial, lower-case search must return exactly the new group.
            page.SearchTerm = "fone 1 plus";
            return page.Results.Single().Code;
        });
        Assert.Equal(3, page.Results.Single().ModelCount);

        await app.OnUi(() => page.DeleteGroupCommand.Execute(code).ToTask());
        // After deletion the results are refreshed with the search still applied.
        Assert.Empty(page.Results);
        Assert.Equal("Nenhum resultado para \"fone 1 plus\"", page.StatusMessage);
    }

    [Fact]
    public async Task NewScreenProtectorGroupGetsACodeNoGroupHas()
    {
        var app = await RunningApp.GetAsync();
        var page = await app.ShowPageAsync<ScreenProtectorViewModel>("Películas");
        await app.OnUi(() => page.ResetToList());
        string Add(string models)
        {
            page.NewGroupCommand.Execute().Subscribe();
            page.EditModels = models;
            var code = page.EditCode;
            page.SaveGroupCommand.Execute().Subscribe();
            return code;
        }
        // Saves two groups one after the other, keeping the code each was proposed.
        var (first, second) = await app.OnUi(() => (Add("Zeta X1\nZeta X1 Plus"), Add("Zeta X2\nZeta X2 Plus")));

        // With the first deleted there is one group fewer, and the count alone proposes the second's code.
        await app.OnUi(() => page.DeleteGroupCommand.Execute(first).ToTask());
        await app.OnUi(() => page.NewGroupCommand.Execute().ToTask());
        // The proposed code must differ from every code already listed.
        Assert.DoesNotContain(page.EditCode, await app.OnUi(() => page.Results.Select(r => r.Code).ToList()));

        // Cancels the open editor and removes the second group, leaving the data as it was found.
        await app.OnUi(() => { page.CancelEditCommand.Execute().Subscribe(); return page.DeleteGroupCommand.Execute(second).ToTask(); });
    }
}
