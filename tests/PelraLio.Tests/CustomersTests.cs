/*
 * Drives the customers page of the running headless app end to end. Each test opens the page
 * through the menu, acts on the view model on the UI thread, and checks the result both on the
 * page and through the customer service behind it. The helpers chain together: OpenAsync returns
 * the app, page and service; ListAsync goes back to the list, waits for the reload, searches and
 * returns the laid-out grid; Row then picks a visible row of that grid. Other customers can be in
 * the same store, so names carry a random tag that a search can single out.
 */
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using FluentAvalonia.UI.Controls;
using PelraLio.Models;
using PelraLio.Services;
using PelraLio.ViewModels;
using PelraLio.Views;

namespace PelraLio.Tests;

/// <summary>The Clientes page: its list, detail and form modes, as the menu shows it.</summary>
[Collection(PerUserFilesCollection.Name)]
public class CustomersTests
{
    /// <summary>
    /// Eight hex characters of a fresh GUID, appended to test names so that searching for them
    /// finds only this test's records.
    /// </summary>
    private static string Tag() => Guid.NewGuid().ToString("N")[..8];

    private static async Task<(RunningApp App, CustomersViewModel Page, ICustomerService Service)> OpenAsync()
    {
        var app = await RunningApp.GetAsync();
        // ShowPageAsync picks the menu entry by its label and returns that page's view model. The
        // service comes from the same app, so its records are the ones the page lists.
        var page = await app.ShowPageAsync<CustomersViewModel>("Clientes");
        return (app, page, app.Get<ICustomerService>());
    }

    /// <summary>Runs the form's Salvar and waits until the save (with its 3 s message) is over.</summary>
    private static async Task SaveAsync(RunningApp app, CustomersViewModel page)
    {
        await app.OnUi(() => page.NewCustomer.SaveCommand.Execute(null));
        // IsSaving stays true until the save and its message are finished, so the checks after
        // this call see the stored record and the form's final state.
        await app.UntilAsync(() => !page.NewCustomer.IsSaving, "fim do salvamento");
    }

    /// <summary>The grid's row showing <paramref name="name"/> (the grid also keeps hidden, recycled rows).</summary>
    private static DataGridRow Row(DataGrid grid, string name) =>
        grid.GetVisualDescendants().OfType<DataGridRow>().Single(r => r.IsVisible && (r.DataContext as Customer)?.Name == name);

    /// <summary>Shows the list searched for <paramref name="term"/> and returns the page's grid.</summary>
    private static async Task<DataGrid> ListAsync(RunningApp app, CustomersViewModel page, string term)
    {
        var window = await app.MainWindowAsync();
        // Back to the list, which reloads it; a search while that load runs would be skipped.
        await app.OnUi(() => page.ListCustomersCommand.Execute().Subscribe());
        await app.UntilAsync(() => !page.IsLoading, "lista recarregada");
        // The search command is awaited inside the UI call, so Customers holds the filtered
        // results by the time ListAsync returns.
        await app.OnUi(async () =>
        {
            page.SearchTerm = term;
            await page.PerformSearchCommand.Execute().ToTask();
        });
        return await app.OnUi(() =>
        {
            // Forces a layout pass so the grid has built its rows before the visual tree is
            // searched for them.
            window.UpdateLayout();
            return window.GetVisualDescendants().OfType<CustomersView>().Single().FindControl<DataGrid>("CustomersList")!;
        });
    }

    [Fact]
    public async Task AddChecksTheFormThenSavesACompanyWithItsCnpj()
    {
        var (app, page, service) = await OpenAsync();
        var name = "Oficina " + Tag();
        // Everything runs in one UI call, and ErrorMessage is read right after each Save, so
        // validation reports before any save starts. The empty form reports the missing name
        // first; then, with a name filled in, the CPF value shown is rejected.
        var errors = await app.OnUi(() =>
        {
            page.AddCustomerCommand.Execute().Subscribe();
            page.NewCustomer.SaveCommand.Execute(null);
            var noName = page.NewCustomer.ErrorMessage;
            page.NewCustomer.Name = name;
            page.NewCustomer.Phone = "81987654321";
            page.NewCustomer.Document = "111.111.111-11";
            page.NewCustomer.SaveCommand.Execute(null);
            return (noName, page.NewCustomer.ErrorMessage, page.NewCustomer.HasError);
        });
        Assert.Equal(("Nome do cliente é obrigatório.", "CPF inválido.", true), errors);

        // Switching the type to Company makes the same Document field take a CNPJ, and this
        // punctuated value is accepted.
        await app.OnUi(() => { page.NewCustomer.Type = CustomerType.Company; page.NewCustomer.Document = "12.345.678/0001-90"; });
        await SaveAsync(app, page);

        var saved = (await service.SearchCustomersAsync(name)).Single();
        // Stored values are normalised: the CNPJ keeps only digits (12.345.678/0001-90 becomes
        // 12345678000190), and the bare phone 81987654321 gets the mask (81) 98765-4321.
        Assert.Equal((CustomerType.Company, "12345678000190", "(81) 98765-4321"), (saved.Type, saved.Document, saved.Phone));
        // A successful add empties the form.
        Assert.Equal("", page.NewCustomer.Name);
    }

    [Fact]
    public async Task EditSavesTheChangesAndKeepsCreatedAt()
    {
        var (app, page, service) = await OpenAsync();
        var name = "Editar " + Tag();
        var created = new DateTime(2020, 1, 2, 9, 0, 0);
        // The record is stored with a fixed 2020 CreatedAt, so a value replaced by the save time
        // would show.
        var id = await service.AddCustomerAsync(new Customer { Name = name, Phone = "(11) 3456-7890", CreatedAt = created });

        await app.OnUi(() =>
        {
            // The customer handed to Edit has no CreatedAt. Keeping the 2020 value proves that the
            // update writes City and sets UpdatedAt but leaves the stored creation time alone.
            page.EditCustomerCommand.Execute(new Customer { Id = id, Name = name, Phone = "(11) 3456-7890" }).Subscribe();
            page.NewCustomer.City = "Olinda";
        });
        await SaveAsync(app, page);

        var saved = (await service.GetCustomerByIdAsync(id))!;
        Assert.Equal(("Olinda", created), (saved.City, saved.CreatedAt));
        Assert.NotNull(saved.UpdatedAt);

        // A customer deleted meanwhile is not updated, and the form keeps what was typed.
        await app.OnUi(() =>
        {
            page.EditCustomerCommand.Execute(saved).Subscribe();
            page.NewCustomer.City = "Recife";
        });
        // Deleting through the service after the form is loaded means the update finds no row.
        await service.DeleteCustomerAsync(id);
        await SaveAsync(app, page);
        // The failed update leaves the form in edit mode with the typed city and an error, so the
        // user can retry without retyping.
        Assert.Equal(("Falha ao atualizar cliente.", "Recife", true), await app.OnUi(() =>
            (page.NewCustomer.ErrorMessage, page.NewCustomer.City, page.NewCustomer.IsEditing)));
    }

    [Fact]
    public async Task NewAfterAnEditAddsAnotherCustomer()
    {
        var (app, page, service) = await OpenAsync();
        var tag = Tag();
        var id = await service.AddCustomerAsync(new Customer { Name = "Antigo " + tag, Phone = "(11) 3456-7890" });

        var form = await app.OnUi(() =>
        {
            page.EditCustomerCommand.Execute(new Customer { Id = id, Name = "Antigo " + tag, Phone = "(11) 3456-7890" }).Subscribe();
            page.AddCustomerCommand.Execute().Subscribe();
            // Add after Edit must reset the form: the name is cleared, edit mode is off, and the
            // breadcrumb shows the new-customer trail.
            var shown = (page.NewCustomer.Name, page.NewCustomer.IsEditing, page.Breadcrumb);
            page.NewCustomer.Name = "Novo " + tag;
            page.NewCustomer.Phone = "(11) 2222-3333";
            return shown;
        });
        Assert.Equal(("", false, "Clientes  ›  Novo cliente"), form);
        await SaveAsync(app, page);

        // Both names carry the tag, so the search returns exactly these two, in this order. A
        // single result here would mean the save overwrote the edited customer.
        Assert.Equal(["Antigo " + tag, "Novo " + tag], (await service.SearchCustomersAsync(tag)).Select(c => c.Name));
    }

    [Fact]
    public async Task SearchFiltersTheListAndClearShowsEveryone()
    {
        var (app, page, service) = await OpenAsync();
        var city = "Cidade " + Tag();
        // Only Busca A is in the tagged city. The second customer is there to show that the filter
        // excludes it.
        await service.AddCustomerAsync(new Customer { Name = "Busca A", City = city, CreatedAt = new DateTime(2020, 1, 2) });
        await service.AddCustomerAsync(new Customer { Name = "Busca B", City = "Outra" });

        // The grid shows the row; its text columns must not write their labels back into it.
        await ListAsync(app, page, city.ToUpper());
        // The city was searched in upper case, so the match ignores case. Active comes back true
        // and CreatedAt keeps its 2020 value.
        var found = Assert.Single(page.Customers);
        Assert.Equal(("Busca A", true, new DateTime(2020, 1, 2)), (found.Name, found.Active, found.CreatedAt));

        await app.OnUi(() => page.ClearFilterCommand.Execute().ToTask());
        Assert.Equal("", page.SearchTerm);
        // After clearing, the list shows the first page of everyone: the full count capped at 20,
        // for example 20 when MetricTotal is 35.
        Assert.Equal(Math.Min(20, page.MetricTotal), page.Customers.Count);
    }

    [Fact]
    public async Task PagesGoTwentyAtATime()
    {
        var (app, page, service) = await OpenAsync();
        var tag = Tag();
        // 21 tagged customers, one more than a page holds. The two-digit suffix makes number 21
        // the one expected alone on page 2.
        for (var i = 1; i <= 21; i++)
            await service.AddCustomerAsync(new Customer { Name = $"Página {tag} {i:00}" });

        await ListAsync(app, page, tag);
        // 21 results at 20 per page give 2 pages: page 1 shows items 1 to 20, Next is enabled and
        // Prev is not.
        Assert.Equal(("Mostrando 1 a 20 de 21 clientes", 2, true, false), (page.PageInfo, page.TotalPages, page.CanGoNext, page.CanGoPrev));

        await app.OnUi(() => page.NextPageCommand.Execute().ToTask());
        // Page 2 holds only the remaining item, shown as 21 to 21, and the two buttons swap their
        // states.
        Assert.Equal(("Mostrando 21 a 21 de 21 clientes", 2, false, true), (page.PageInfo, page.CurrentPage, page.CanGoNext, page.CanGoPrev));
        Assert.Equal($"Página {tag} 21", Assert.Single(page.Customers).Name);

        await app.OnUi(() => page.PrevPageCommand.Execute().ToTask());
        // Going back restores page 1 with a full 20 rows.
        Assert.Equal((1, 20), (page.CurrentPage, page.Customers.Count));
    }

    [Fact]
    public async Task DoubleClickOnARowShowsTheCustomerWithItsOrders()
    {
        var (app, page, service) = await OpenAsync();
        var name = "Histórico " + Tag();
        var id = await service.AddCustomerAsync(new Customer { Name = name });
        var orders = app.Get<IServiceOrderService>();
        // Two orders for the customer, each numbered by the service before it is added. 150 +
        // 1234.5 gives the total 1384.50, formatted as R$ 1.384,50.
        foreach (var amount in new[] { 150m, 1234.5m })
            await orders.AddAsync(new ServiceOrder { OrderNumber = await orders.GetNextOrderNumberAsync(), CustomerId = id, CustomerName = name, TotalAmount = amount });

        var grid = await ListAsync(app, page, name);
        var window = await app.MainWindowAsync();
        await app.OnUi(() =>
        {
            var row = Row(grid, name);
            // A point 20 px in from the row's left edge at half its height, converted to window
            // coordinates, so the pointer events land on the row.
            var at = row.TranslatePoint(new Point(20, row.Bounds.Height / 2), window)!.Value;
            // Two press-release pairs at the same point make the grid see a double click.
            for (var i = 0; i < 2; i++)
            {
                window.MouseDown(at, MouseButton.Left);
                window.MouseUp(at, MouseButton.Left);
            }
        });

        // The history arrives after the double click, so the test waits for both orders before it
        // reads view mode and the formatted total.
        await app.UntilAsync(() => page.CustomerHistoryCount == 2, "histórico do cliente");
        Assert.Equal((true, name, "R$ 1.384,50"), (page.IsViewMode, page.ViewingCustomer!.Name, page.CustomerHistoryTotal));
    }

    [Fact]
    public async Task TheRowMenuReachesTheScreenCommands()
    {
        var (app, page, service) = await OpenAsync();
        var name = "Menu " + Tag();
        await service.AddCustomerAsync(new Customer { Name = name });
        var grid = await ListAsync(app, page, name);

        var items = await app.OnUi(() =>
        {
            // The row's action button is the one whose flyout is a MenuFlyout. The flyout is
            // opened before its items are read and clicked.
            var button = Row(grid, name).GetVisualDescendants().OfType<Button>().Single(b => b.Flyout is MenuFlyout);
            button.Flyout!.ShowAt(button);
            // Only items that carry a command are kept, so the list lines up with the four
            // expected commands.
            var menu = ((MenuFlyout)button.Flyout).Items.OfType<MenuItem>().Where(i => i.Command != null).ToList();
            var shown = menu.Select(i => (Header: (string)i.Header!, Command: (object)i.Command!, ((Customer)i.CommandParameter!).Name)).ToList();
            // Clicking the first item, Visualizar, must switch the page to view mode for this
            // row's customer.
            menu[0].RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            // The flyout is closed again so it does not stay open in the shared window.
            button.Flyout.Hide();
            return shown;
        });

        Assert.Equal(["Visualizar", "Editar", "Excluir", "WhatsApp"], items.Select(i => i.Header));
        Assert.Equal([page.ViewCustomerCommand, page.EditCustomerCommand, page.DeleteCustomerCommand, page.SendWhatsAppCommand], items.Select(i => i.Command));
        Assert.All(items, i => Assert.Equal(name, i.Name));
        Assert.Equal((true, name), (page.IsViewMode, page.ViewingCustomer?.Name));
    }

    [Fact]
    public async Task DeleteFromTheDetailAsksThenGoesBackToTheList()
    {
        var (app, page, service) = await OpenAsync();
        var name = "Excluir " + Tag();
        var id = await service.AddCustomerAsync(new Customer { Name = name });
        await ListAsync(app, page, name);
        var window = await app.MainWindowAsync();

        // Not awaited yet: the delete waits for the confirmation dialog to be answered, so
        // awaiting here would block the test.
        var deleting = app.OnUi(() =>
        {
            page.ViewCustomer(page.Customers.Single());
            return page.DeleteCustomerCommand.Execute(page.ViewingCustomer!).ToTask();
        });
        await app.UntilAsync(() => window.GetVisualDescendants().OfType<FAContentDialog>().Any(), "confirmação");
        // Hiding the dialog with the Primary result answers it as a confirmation, which lets the
        // delete go on.
        await app.OnUi(() => window.GetVisualDescendants().OfType<FAContentDialog>().Single().Hide(FAContentDialogResult.Primary));
        await deleting;

        // The record is gone from the service, the page is back in list mode, and the list no
        // longer holds it.
        Assert.Null(await service.GetCustomerByIdAsync(id));
        Assert.True(page.IsListMode);
        Assert.DoesNotContain(page.Customers, c => c.Id == id);
    }

    [Fact]
    public async Task WhatsAppOpensAConversationWithTheCustomer()
    {
        var (app, page, _) = await OpenAsync();
        // CaptureAsync collects what the app asks the shell to open while the command runs. The
        // masked phone (81) 98765-4321 becomes its digits with 55 in front, 5581987654321, in the
        // wa.me link.
        var opened = await ShellOpener.CaptureAsync(() =>
            app.OnUi(() => page.SendWhatsAppCommand.Execute(new Customer { Name = "Zap", Phone = "(81) 98765-4321" }).ToTask()));
        Assert.Equal("https://wa.me/5581987654321", Assert.Single(opened));
    }
}
