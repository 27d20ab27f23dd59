using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.VisualTree;
using PelraLio.Data;
using PelraLio.Models;
using PelraLio.Services;
using PelraLio.ViewModels;

namespace PelraLio.Tests;

/// <summary>The budgets screen (Orçamentos) through its view model and the running program.</summary>
[Collection(PerUserFilesCollection.Name)]
public class BudgetsTests
{
    private static string Unique(string name) => $"{name} {Guid.NewGuid().ToString("N")[..6]}";

    /// <summary>A budget stored through the service, as another session would have saved it.</summary>
    private static async Task<Budget> StoredAsync(RunningApp app, string customer, string phone = "(11) 98765-4321")
    {
        var svc = app.Get<IBudgetService>();
        var budget = new Budget
        {
            BudgetNumber = await svc.GetNextBudgetNumberAsync(), CustomerName = customer, CustomerPhone = phone,
            DeviceBrand = "Samsung", DeviceModel = "Galaxy A32", ProblemDescription = "Tela trincada",
            Items = [new BudgetItem { Description = "Tela", Quantity = 2, UnitPrice = 150m }],
        };
        await svc.AddAsync(budget);
        return budget;
    }

    private static async Task<BudgetsViewModel> PageAsync(RunningApp app)
    {
        var vm = await app.ShowPageAsync<BudgetsViewModel>("Orçamentos");
        await app.OnUi(() => vm.BackToListCommand.Execute().ToTask());
        return vm;
    }

    private static Task Run<T>(RunningApp app, Func<IObservable<T>> command) => app.OnUi(() => command().ToTask());

    [Fact]
    public async Task ListRefreshesSearchesByNameOrNumberAndClears()
    {
        var app = await RunningApp.GetAsync();
        var vm = await PageAsync(app);
        var name = Unique("Lista");
        var budget = await StoredAsync(app, name);

        await Run(app, () => vm.RefreshCommand.Execute());
        Assert.True(await app.OnUi(() => vm.Budgets.Any(b => b.CustomerName == name && b.TotalAmount == 300m)));

        await app.OnUi(() => vm.SearchTerm = name.ToUpperInvariant());
        await Run(app, () => vm.SearchCommand.Execute());
        Assert.Equal([budget.Id], await app.OnUi(() => vm.Budgets.Select(b => b.Id).ToList()));
        await app.OnUi(() => vm.SearchTerm = $" {budget.BudgetNumber} ");
        await Run(app, () => vm.SearchCommand.Execute());
        Assert.Equal([name], await app.OnUi(() => vm.Budgets.Select(b => b.CustomerName).ToList()));

        await StoredAsync(app, Unique("Outro"));
        await Run(app, () => vm.ClearFilterCommand.Execute());
        var all = (await app.Get<IBudgetService>().GetAllAsync()).Count;
        Assert.Equal(("", all), await app.OnUi(() => (vm.SearchTerm, vm.Budgets.Count)));
    }

    [Fact]
    public async Task NewBudgetShowsItsNumberAndBackReturnsToTheList()
    {
        var app = await RunningApp.GetAsync();
        var vm = await PageAsync(app);
        var next = await app.Get<IBudgetService>().GetNextBudgetNumberAsync();

        await Run(app, () => vm.NewBudgetCommand.Execute());
        Assert.Equal((true, false, next, $"Novo orçamento Nº {next}"), await app.OnUi(() => (vm.IsFormMode, vm.IsListMode, vm.BudgetNumber, vm.FormTitle)));

        await Run(app, () => vm.BackToListCommand.Execute());
        Assert.Equal((true, false), await app.OnUi(() => (vm.IsListMode, vm.IsFormMode)));
    }

    [Fact]
    public async Task DeviceSearchFillsBrandAndModelWithSuggestionsAndTheSpecSheet()
    {
        var app = await RunningApp.GetAsync();
        var vm = await PageAsync(app);
        await Run(app, () => vm.NewBudgetCommand.Execute());

        await app.OnUi(() => vm.DeviceSearchText = "a32 sam");
        await app.UntilAsync(() => vm.DeviceSearchResults.Contains("Samsung — Galaxy A32"), "resultado da busca");
        await app.OnUi(() => vm.ApplySearchResult("Samsung — Galaxy A32"));
        Assert.Equal(("Samsung", "Galaxy A32"), await app.OnUi(() => (vm.DeviceBrand, vm.DeviceModel)));
        await app.UntilAsync(() => vm.DeviceSearchText == "" && vm.DeviceSpecsList.Any(s => s.Label == "Memória RAM" && s.Value == "4 GB"), "ficha técnica");

        await app.OnUi(() => { vm.DeviceBrand = "Motorola"; vm.DeviceModel = "g2"; });
        await app.UntilAsync(() => vm.ModelSuggestions.Contains("Moto G22"), "sugestão de modelo");
        await app.OnUi(() => vm.DeviceBrand = "xia");
        await app.UntilAsync(() => vm.BrandSuggestions.Contains("Xiaomi"), "sugestão de marca");
    }

    [Fact]
    public async Task ItemsFromTheCatalogueOrBlankUpdateSubtotalsAndTotal()
    {
        var app = await RunningApp.GetAsync();
        var service = Unique("Troca de conector");
        await using (var ctx = await app.Get<Microsoft.EntityFrameworkCore.IDbContextFactory<ApplicationDbContext>>().CreateDbContextAsync())
        {
            ctx.ServiceCatalogItems.Add(new ServiceCatalogItem { Name = service, DefaultPrice = 120m, Type = ItemType.MaoDeObra });
            await ctx.SaveChangesAsync();
        }
        var vm = await PageAsync(app);
        await Run(app, () => vm.NewBudgetCommand.Execute());

        await app.OnUi(() =>
        {
            vm.SelectedCatalogItem = vm.CatalogItems.Single(c => c.Name == service);
            vm.AddItemCommand.Execute().Subscribe();
            var blank = vm.Items[1];
            blank.Description = "Película";
            blank.TypeIndex = 2;
            blank.Quantity = 3;
            blank.UnitPriceText = "25,50";
        });
        Assert.Equal((null, service, ItemType.MaoDeObra, "R$ 120,00", ItemType.Outro, "R$ 76,50", "R$ 196,50"), await app.OnUi(() =>
            (vm.SelectedCatalogItem, vm.Items[0].Description, vm.Items[0].Type, vm.Items[0].SubtotalDisplay, vm.Items[1].Type, vm.Items[1].SubtotalDisplay, vm.TotalDisplay)));

        await app.OnUi(() => vm.RemoveItemCommand.Execute(vm.Items[0]).ToTask());
        Assert.Equal((1, "Película", "R$ 76,50"), await app.OnUi(() => (vm.Items.Count, vm.Items[0].Description, vm.TotalDisplay)));

        await app.OnUi(() => vm.Items[0].UnitPriceText = "25.50");
        Assert.Equal("R$ 76,50", await app.OnUi(() => vm.TotalDisplay));
    }

    [Fact]
    public async Task SaveRefusesAnEmptyCustomerOrNoItemsAndSavingTwiceKeepsOneBudget()
    {
        var app = await RunningApp.GetAsync();
        var name = Unique("Cliente Cadastrado");
        var customerId = await app.Get<ICustomerService>().AddCustomerAsync(new Customer { Name = name, Phone = "(21) 99999-0000" });
        var vm = await PageAsync(app);
        await Run(app, () => vm.NewBudgetCommand.Execute());
        var number = await app.OnUi(() => vm.BudgetNumber);

        await app.OnUi(() => vm.AddItemCommand.Execute().ToTask());
        await Run(app, () => vm.SaveBudgetCommand.Execute());
        Assert.Equal(("Nome do cliente é obrigatório.", true), await app.OnUi(() => (vm.StatusMessage, vm.HasError)));

        await app.OnUi(() =>
        {
            vm.SelectedCustomer = vm.RegisteredCustomers.Single(c => c.Id == customerId);
            vm.Items.Clear();
        });
        Assert.Equal((name, "(21) 99999-0000"), await app.OnUi(() => (vm.CustomerName, vm.CustomerPhone)));
        await Run(app, () => vm.SaveBudgetCommand.Execute());
        Assert.Equal("Adicione ao menos um item ao orçamento.", await app.OnUi(() => vm.StatusMessage));

        await app.OnUi(() =>
        {
            vm.AddItemCommand.Execute().Subscribe();
            vm.Items[0].Description = "Bateria";
            vm.Items[0].UnitPriceText = "90,00";
            vm.Items[0].TypeIndex = 2;
            vm.StatusIndex = 2;
            vm.ValidUntilText = "31/12/2030";
        });
        await Run(app, () => vm.SaveBudgetCommand.Execute());
        Assert.Equal(("Orçamento salvo.", false), await app.OnUi(() => (vm.StatusMessage, vm.HasError)));
        await app.OnUi(() => vm.Items[0].Quantity = 2);
        await Run(app, () => vm.SaveBudgetCommand.Execute());
        Assert.Equal(("Orçamento atualizado.", false), await app.OnUi(() => (vm.StatusMessage, vm.HasError)));

        var saved = Assert.Single(await app.Get<IBudgetService>().SearchAsync(name));
        Assert.Equal((number, customerId, BudgetStatus.Recusado, new DateTime(2030, 12, 31)),
            (saved.BudgetNumber, saved.CustomerId, saved.Status, saved.ValidUntil));
        var item = Assert.Single(saved.Items);
        Assert.Equal((2, 90m, ItemType.Outro), (item.Quantity, item.UnitPrice, item.Type));
    }

    [Fact]
    public async Task EditLoadsTheBudgetAndItsChangesAreSaved()
    {
        var app = await RunningApp.GetAsync();
        var budget = await StoredAsync(app, Unique("Edição"));
        var vm = await PageAsync(app);

        await app.OnUi(() => vm.EditBudgetCommand.Execute(budget).ToTask());
        Assert.Equal(($"Editar orçamento Nº {budget.BudgetNumber}", budget.CustomerName, "Galaxy A32", "R$ 300,00"),
            await app.OnUi(() => (vm.FormTitle, vm.CustomerName, vm.DeviceModel, vm.TotalDisplay)));
        await app.OnUi(() => { vm.Items[0].UnitPriceText = "100,00"; vm.StatusIndex = 1; });
        await Run(app, () => vm.SaveBudgetCommand.Execute());

        var saved = (await app.Get<IBudgetService>().GetByIdAsync(budget.Id))!;
        Assert.Equal((200m, BudgetStatus.Aprovado, budget.CreatedAt), (saved.TotalAmount, saved.Status, saved.CreatedAt));
    }

    [Fact]
    public async Task ListRowButtonsReachTheirCommandsAndTheItemRowEditsTheItem()
    {
        var app = await RunningApp.GetAsync();
        var window = await app.MainWindowAsync();
        var budget = await StoredAsync(app, Unique("Linha"));
        var vm = await PageAsync(app);
        await app.OnUi(() => vm.SearchTerm = budget.CustomerName);
        await Run(app, () => vm.SearchCommand.Execute());

        var buttons = await app.OnUi(() =>
        {
            window.UpdateLayout();
            return window.GetVisualDescendants().OfType<DataGrid>().Single(g => g.ItemsSource == vm.Budgets)
                .GetVisualDescendants().OfType<Button>().Where(b => b.CommandParameter is Budget x && x.Id == budget.Id).ToList();
        });
        Assert.Equal(new object[] { vm.EditBudgetCommand, vm.OpenPdfCommand, vm.PrintPdfCommand, vm.SendWhatsAppCommand, vm.ConvertToOrderCommand, vm.DeleteBudgetCommand },
            await app.OnUi(() => buttons.Select(b => b.Command!).ToList<object>()));

        await app.OnUi(() => buttons[0].Command!.Execute(buttons[0].CommandParameter));
        await app.UntilAsync(() => vm.IsFormMode && vm.EditingId == budget.Id, "edição pela linha");
        var (type, quantity) = await app.OnUi(() =>
        {
            window.UpdateLayout();
            var row = window.GetVisualDescendants().OfType<Control>().Where(c => c.DataContext == vm.Items[0]).ToList();
            return (row.OfType<ComboBox>().Single(), row.OfType<TextBox>().Single(t => t.Text == "2"));
        });
        await app.OnUi(() => { type.SelectedItem = "M.O."; quantity.Text = "3"; });
        Assert.Equal((ItemType.MaoDeObra, "R$ 450,00", "R$ 450,00"), await app.OnUi(() => (vm.Items[0].Type, vm.Items[0].SubtotalDisplay, vm.TotalDisplay)));
    }

    [Fact]
    public async Task PdfPrintAndWhatsAppOpenTheBudget()
    {
        var app = await RunningApp.GetAsync();
        PdfTests.UsePaper(PaperFormat.A4);
        var budget = await StoredAsync(app, Unique("Documento"));
        var vm = await PageAsync(app);

        var pdf = Assert.Single(await ShellOpener.CaptureAsync(() => app.OnUi(() => vm.OpenPdfCommand.Execute(budget).ToTask())));
        Assert.EndsWith($"ORC_{budget.BudgetNumber}.pdf", pdf);
        Assert.Contains(budget.CustomerName, PdfTests.Text(pdf));
        File.Delete(pdf);
        Assert.Equal(pdf, Assert.Single(await ShellOpener.CaptureAsync(() => app.OnUi(() => vm.PrintPdfCommand.Execute(budget).ToTask()))));
        Assert.True(File.Exists(pdf));

        var url = Assert.Single(await ShellOpener.CaptureAsync(() => app.OnUi(() => vm.SendWhatsAppCommand.Execute(budget).ToTask())));
        Assert.StartsWith("https://wa.me/5511987654321?text=", url);
        Assert.Contains($"orçamento nº {budget.BudgetNumber}", Uri.UnescapeDataString(url));
    }

    [Fact]
    public async Task ConvertCreatesTheOrderWithTheBudgetsCustomerAndDeviceAndDeleteRemovesIt()
    {
        var app = await RunningApp.GetAsync();
        var name = Unique("Conversão");
        var customerId = await app.Get<ICustomerService>().AddCustomerAsync(new Customer { Name = name, Phone = "(31) 98888-7777" });
        var budget = await StoredAsync(app, name, "(31) 98888-7777");
        budget.CustomerId = customerId;
        await app.Get<IBudgetService>().UpdateAsync(budget);
        var vm = await PageAsync(app);

        await app.OnUi(() => vm.ConvertToOrderCommand.Execute(budget).ToTask());
        var converted = (await app.Get<IBudgetService>().GetByIdAsync(budget.Id))!;
        Assert.Equal(BudgetStatus.Aprovado, converted.Status);
        var order = (await app.Get<IServiceOrderService>().GetByIdAsync(converted.ServiceOrderId!.Value))!;
        Assert.Equal((name, "(31) 98888-7777", customerId, "Samsung", "Galaxy A32", "Tela trincada", 300m, OrderStatus.Aberto),
            (order.CustomerName, order.CustomerPhone, order.CustomerId, order.DeviceBrand, order.DeviceModel, order.ProblemReported, order.TotalAmount, order.Status));
        Assert.True(await app.OnUi(() => vm.Budgets.Any(b => b.Id == budget.Id && b.Status == BudgetStatus.Aprovado)));

        await app.OnUi(() => vm.DeleteBudgetCommand.Execute(budget).ToTask());
        Assert.Null(await app.Get<IBudgetService>().GetByIdAsync(budget.Id));
        Assert.False(await app.OnUi(() => vm.Budgets.Any(b => b.Id == budget.Id)));
    }

    [Fact]
    public async Task BrandAndModelPickedFromTheirListsStay()
    {
        var app = await RunningApp.GetAsync();
        var vm = await PageAsync(app);
        await Run(app, () => vm.NewBudgetCommand.Execute());
        // Busca, marca e modelo, nessa ordem.
        var view = await app.ViewAsync<PelraLio.Views.BudgetsView>();
        var boxes = await app.OnUi(() => view.GetVisualDescendants().OfType<AutoCompleteBox>().ToList());
        await app.PickAsync(boxes[1], "Motor");
        await app.PickAsync(boxes[2], "G5");

        Assert.Equal(("Motorola", "Moto G54"), await app.OnUi(() => (boxes[1].Text, boxes[2].Text)));
        Assert.Equal(("Motorola", "Moto G54"), (vm.DeviceBrand, vm.DeviceModel));
        await app.UntilAsync(() => vm.HasDeviceSpecs, "especificações do aparelho");
        await Run(app, () => vm.BackToListCommand.Execute());
    }
}
