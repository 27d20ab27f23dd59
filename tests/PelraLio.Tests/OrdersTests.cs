/*
 * Drives the Ordens page of the one shared running app through its view model commands and, where
 * the behaviour sits in the view, through named controls and routed events. Each test makes its
 * own orders with a random name token and searches for it, so orders left by other tests do not
 * change the counts it checks. Work on the page runs through OnUi on the UI thread.
 * ShellOpener.CaptureAsync collects the files, folders and links the app hands to the shell, so
 * the test can check them. Several tests finish by going back to the list.
 */
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;
using FluentAvalonia.UI.Controls;
using Microsoft.EntityFrameworkCore;
using PelraLio.Data;
using PelraLio.Models;
using PelraLio.Services;
using PelraLio.ViewModels;
using PelraLio.Views;

namespace PelraLio.Tests;

/// <summary>The Ordens page: list, view and form, through its view model and its view.</summary>
[Collection(PerUserFilesCollection.Name)]
public class OrdersTests
{
    /// <summary>
    /// The view is looked up after the page is shown, since ViewAsync expects exactly one
    /// OrdersView in the main window. Tests can then act either through commands or through named
    /// controls.
    /// </summary>
    private static async Task<(RunningApp App, OrdersViewModel Page, OrdersView View)> PageAsync()
    {
        var app = await RunningApp.GetAsync();
        var page = await app.ShowPageAsync<OrdersViewModel>("Ordens");
        return (app, page, await app.ViewAsync<OrdersView>());
    }

    /// <summary>
    /// Saves an order straight through the service, skipping the page. numberGap moves OrderNumber
    /// past the next free number: if the next number is 12, a gap of 700 gives 712. Tests that name
    /// files by order number use it to keep their number apart from the ones new orders take next.
    /// </summary>
    private static async Task<ServiceOrder> AddAsync(RunningApp app, string name, OrderStatus status = OrderStatus.Aberto, decimal total = 0m, int numberGap = 0, Action<ServiceOrder>? with = null)
    {
        var orders = app.Get<IServiceOrderService>();
        var order = new ServiceOrder { OrderNumber = await orders.GetNextOrderNumberAsync() + numberGap, CustomerName = name, CustomerPhone = "(11) 98765-4321",
            DeviceBrand = "Samsung", DeviceModel = "Galaxy A32", Status = status, TotalAmount = total };
        // with runs after the defaults are set, so it can override any of them or fill fields they
        // leave empty, such as TrackingToken or CreatedAt.
        with?.Invoke(order);
        await orders.AddAsync(order);
        return order;
    }

    /// <summary>
    /// Sets the term, then runs the same command the search box uses, and waits for that command's
    /// task.
    /// </summary>
    private static Task SearchAsync(RunningApp app, OrdersViewModel page, string term) =>
        app.OnUi(() => { page.SearchTerm = term; return page.SearchCommand.Execute().ToTask(); });

    /// <summary>Runs a save on the UI thread and answers each dialog it shows with the given button.</summary>
    private static async Task SaveAnsweringAsync(RunningApp app, OrdersViewModel page, FAContentDialogResult answer)
    {
        // The save is started but not awaited yet, because it waits on dialogs that only the loop
        // below closes.
        var saving = app.OnUi(() => page.SaveOrderCommand.Execute().ToTask());
        var window = app.Desktop.MainWindow!;
        // Every 100 ms, any FAContentDialog in the main window is hidden with the chosen result,
        // which the save then receives. The loop ends when the save completes, whether it showed
        // no dialog or several.
        while (!saving.IsCompleted)
        {
            await app.OnUi(() => window.GetVisualDescendants().OfType<FAContentDialog>().FirstOrDefault()?.Hide(answer));
            await Task.WhenAny(saving, Task.Delay(100));
        }
        // Awaited again so that an exception from the save fails the test instead of being
        // dropped.
        await saving;
    }

    [Fact]
    public async Task NewOrderNeedsANameThenSavesAndOpensItsPdf()
    {
        var (app, page, _) = await PageAsync();
        var name = "Nova " + Guid.NewGuid().ToString("N")[..8];
        await app.OnUi(() => page.NewOrderCommand.Execute().ToTask());
        // Saving a blank new order must stop at validation, with an error message and the form
        // still open.
        await app.OnUi(() => page.SaveOrderCommand.Execute().ToTask());
        Assert.Equal(("Nome do cliente é obrigatório.", true, true), (page.Editor.StatusMessage, page.Editor.HasError, page.IsFormMode));

        // Read before saving, because the saved order must keep the number the form showed.
        var number = page.Editor.OrderNumber;
        await app.OnUi(() =>
        {
            page.Editor.CustomerName = name;
            // Typed as bare digits; the saved value comes back masked as (11) 98765-4321.
            page.Editor.CustomerPhone = "11987654321";
            page.Editor.ChkCamera = true;
            // A comma decimal, as typed in Brazilian format, is read as 150.
            page.Editor.TotalAmountText = "150,00";
            page.Editor.OrderStatus = OrderStatus.EmAndamento;
        });
        // Primary accepts each dialog the save shows. The captured opens then include the order
        // PDF and a wa.me link made of the phone digits with 55 in front.
        var opened = await ShellOpener.CaptureAsync(() => SaveAnsweringAsync(app, page, FAContentDialogResult.Primary));

        Assert.True(page.IsListMode);
        // The name carries a random suffix, so exactly one saved order can match.
        var saved = Assert.Single(await app.Get<IServiceOrderService>().SearchAsync(name));
        Assert.Equal((number, "(11) 98765-4321", true, 150m, OrderStatus.EmAndamento),
            (saved.OrderNumber, saved.CustomerPhone, saved.ChkCamera, saved.TotalAmount, saved.Status));
        Assert.Contains(opened, o => o == ServiceOrderPdfService.GetOrdemPathForOrderNumber(number));
        Assert.Contains(name, PdfTests.Text(ServiceOrderPdfService.GetOrdemPathForOrderNumber(number)));
        Assert.Contains(opened, o => o.StartsWith("https://wa.me/5511987654321"));

        // Saved twice from the form, a new order stays one order; a total typed with a dot is read as decimal.
        await app.OnUi(() => page.NewOrderCommand.Execute().ToTask());
        await app.OnUi(() => { (page.Editor.CustomerName, page.Editor.CustomerPhone, page.Editor.TotalAmountText) = (name + " B", "11987654321", "150.50"); return page.Editor.SaveAsync(); });
        await app.OnUi(() => page.Editor.SaveAsync());
        Assert.Equal(150.50m, Assert.Single(await app.Get<IServiceOrderService>().SearchAsync(name + " B")).TotalAmount);
        await app.OnUi(() => page.BackToListCommand.Execute().ToTask());
    }

    [Fact]
    public async Task EnterInTheSearchBoxFindsByNameAndClearBringsBackTheRest()
    {
        var (app, page, view) = await PageAsync();
        var token = "Busca" + Guid.NewGuid().ToString("N")[..8];
        await AddAsync(app, token + " A");
        await AddAsync(app, token + " B");
        await AddAsync(app, "Outro cliente");

        await app.OnUi(() =>
        {
            var box = view.FindControl<TextBox>("SearchTextBox")!;
            // Lowercased to show that the search ignores case.
            box.Text = token.ToLowerInvariant();
            // Enter is raised as a KeyDown routed event on the box, so the search goes through the
            // view's handling of that key.
            box.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
        });
        // The search may finish after the event returns, hence the polling wait. Only the two
        // orders with the token may match, not "Outro cliente".
        await app.UntilAsync(() => page.Orders.Count == 2, "busca");
        Assert.All(page.Orders, o => Assert.StartsWith(token, o.CustomerName));

        await app.OnUi(() => page.ClearFilterCommand.Execute().ToTask());
        // Clearing empties the term and lists orders beyond those with the token again.
        Assert.Equal("", page.SearchTerm);
        Assert.Contains(page.Orders, o => !o.CustomerName.StartsWith(token));
    }

    [Fact]
    public async Task StatusFilterAndMetricsFollowTheOrdersFound()
    {
        var (app, page, _) = await PageAsync();
        var token = "Filtro" + Guid.NewGuid().ToString("N")[..8];
        // One order per status, each worth 80, plus a second Finalizado worth 40: five orders and
        // 360 in all.
        foreach (var status in Enum.GetValues<OrderStatus>())
            await AddAsync(app, $"{token} {status}", status, total: 80m);
        await AddAsync(app, $"{token} Finalizado 2", OrderStatus.Finalizado, total: 40m);

        await SearchAsync(app, page, token);
        // The counts are 1 per status, except 2 for Finalizado. Revenue is R$ 120,00 = 80 + 40,
        // the two Finalizado totals only, so the open, in-progress and cancelled totals are left
        // out.
        Assert.Equal((1, 1, 2, 1, "R$ 120,00"),
            (page.MetricAbertos, page.MetricEmAndamento, page.MetricFinalizados, page.MetricCancelados, page.MetricReceita));

        // Index 2 narrows the list to the EmAndamento order, and index 0 brings back all five.
        await app.OnUi(() => page.StatusFilterIndex = 2);
        Assert.Equal($"{token} EmAndamento", Assert.Single(page.Orders).CustomerName);
        await app.OnUi(() => page.StatusFilterIndex = 0);
        Assert.Equal(5, page.Orders.Count);
    }

    [Fact]
    public async Task PagesThroughTwentyFiveOrders()
    {
        var (app, page, _) = await PageAsync();
        var token = "Pagina" + Guid.NewGuid().ToString("N")[..8];
        for (var i = 0; i < 25; i++)
            await AddAsync(app, $"{token} {i}");

        await SearchAsync(app, page, token);
        // 25 matches at 20 per page. The first page holds 1 to 20 and can only go forward; the
        // second holds 21 to 25 and can only go back.
        Assert.Equal(("Mostrando 1 a 20 de 25 ordens", 20, false, true), (page.PageInfo, page.Orders.Count, page.CanGoPrev, page.CanGoNext));
        await app.OnUi(() => page.NextPageCommand.Execute().ToTask());
        Assert.Equal(("Mostrando 21 a 25 de 25 ordens", 5, true, false), (page.PageInfo, page.Orders.Count, page.CanGoPrev, page.CanGoNext));
        // The last row of the last page is the first order added, so the list puts the most
        // recently added orders first.
        Assert.Equal($"{token} 0", page.Orders[^1].CustomerName);
        await app.OnUi(() => page.PrevPageCommand.Execute().ToTask());
        Assert.Equal("Mostrando 1 a 20 de 25 ordens", page.PageInfo);
    }

    [Fact]
    public async Task DoubleTapViewsTheOrderAndADoubleTapOnItEditsIt()
    {
        var (app, page, view) = await PageAsync();
        var name = "Ver " + Guid.NewGuid().ToString("N")[..8];
        var order = await AddAsync(app, name, numberGap: 700);
        await SearchAsync(app, page, name);

        await app.OnUi(() =>
        {
            var grid = view.FindControl<ListBox>("OrdersGrid")!;
            grid.SelectedItem = page.Orders.Single();
            // A double tap on the grid with its row selected opens that order in view mode. No
            // pointer event args are passed.
            grid.RaiseEvent(new TappedEventArgs(InputElement.DoubleTappedEvent, null!));
        });
        await app.UntilAsync(() => page.IsViewMode, "visualização");
        Assert.Equal(order.Id, page.ViewingOrder!.Id);
        // In view mode the breadcrumb carries the number and the customer name. After a double tap
        // on the view panel it carries the number and "Editar" instead.
        Assert.Equal($"Ordens de Serviço  ›  OS #{order.OrderNumber} — {name}", page.Breadcrumb);

        await app.OnUi(() => view.FindControl<ScrollViewer>("ViewPanel")!.RaiseEvent(new TappedEventArgs(InputElement.DoubleTappedEvent, null!)));
        await app.UntilAsync(() => page.IsFormMode, "edição");
        Assert.Equal($"Ordens de Serviço  ›  OS #{order.OrderNumber}  ›  Editar", page.Breadcrumb);
        await app.OnUi(() => page.BackToListCommand.Execute().ToTask());
    }

    [Fact]
    public async Task EditFromTheViewKeepsWhatTheFormDoesNotShow()
    {
        var (app, page, _) = await PageAsync();
        var orders = app.Get<IServiceOrderService>();
        // Token, creation date and payment flag are set only here, not typed into the form, and
        // the edit must carry them through the save.
        var order = await AddAsync(app, "Editar " + Guid.NewGuid().ToString("N")[..8], total: 99.9m, with: o =>
            (o.TrackingToken, o.CreatedAt, o.PayPix) = ("tok-editar", new DateTime(2020, 5, 4, 3, 2, 1), true));

        await app.OnUi(() => page.ViewOrderCommand.Execute(order).ToTask());
        await app.OnUi(() => page.EditFromViewCommand.Execute().ToTask());
        await app.OnUi(() => page.Editor.ProblemFound = "Conector de carga");
        // None closes any dialog the save shows without taking its main action.
        await SaveAnsweringAsync(app, page, FAContentDialogResult.None);

        var saved = (await orders.GetByIdAsync(order.Id))!;
        // Only ProblemFound changed. Token, creation date, Pix flag, total and number must come
        // back as stored.
        Assert.Equal(("Conector de carga", "tok-editar", order.CreatedAt, true, 99.9m, order.OrderNumber),
            (saved.ProblemFound, saved.TrackingToken, saved.CreatedAt, saved.PayPix, saved.TotalAmount, saved.OrderNumber));
    }

    [Fact]
    public async Task EveryPdfCommandWritesItsFile()
    {
        var (app, page, _) = await PageAsync();
        var order = await AddAsync(app, "Pdf " + Guid.NewGuid().ToString("N")[..8], numberGap: 900);
        var ordem = ServiceOrderPdfService.GetOrdemPathForOrderNumber(order.OrderNumber);
        var termo = ServiceOrderPdfService.GetTermoPathForOrderNumber(order.OrderNumber);
        // Run deletes both files first, so File.Exists proves that this command wrote them. The
        // termo must always exist afterwards. ordemToo false means the ordem must be absent.
        async Task<List<string>> Run(Func<Task> act, bool ordemToo = true)
        {
            File.Delete(ordem);
            File.Delete(termo);
            var opened = await ShellOpener.CaptureAsync(() => app.OnUi(act));
            Assert.True(File.Exists(termo) && File.Exists(ordem) == ordemToo);
            return opened;
        }

        // Open and Print hand the ordem to the shell, and the Termo command hands over the termo.
        // What Reveal hands over is not checked.
        Assert.Equal([ordem], await Run(() => page.OpenOrderPdfCommand.Execute(order).ToTask()));
        Assert.Equal([termo], await Run(() => page.OpenOrderTermoPdfCommand.Execute(order).ToTask(), ordemToo: false));
        Assert.Equal([ordem], await Run(() => page.PrintOrderPdfCommand.Execute(order).ToTask()));
        await Run(() => page.RevealOrderPdfCommand.Execute(order).ToTask());
        Assert.Contains(order.CustomerName, PdfTests.Text(ordem));

        // The form variants act on the order loaded into the editor, with no command parameter.
        await app.OnUi(() => page.EditOrderCommand.Execute(order).ToTask());
        Assert.Equal([ordem], await Run(() => page.FormOpenPdfCommand.Execute().ToTask()));
        Assert.Equal([termo], await Run(() => page.FormOpenTermoPdfCommand.Execute().ToTask(), ordemToo: false));
        Assert.Equal([ordem], await Run(() => page.FormPrintPdfCommand.Execute().ToTask()));
        await Run(() => page.FormRevealPdfCommand.Execute().ToTask());
        await app.OnUi(() => page.BackToListCommand.Execute().ToTask());

        var folder = await ShellOpener.CaptureAsync(() => app.OnUi(() => page.OpenDocumentsFolderCommand.Execute().ToTask()));
        Assert.Equal([ServiceOrderPdfService.GetDocumentsDirectory()], folder);
        // Id -1 matches no stored order, so the list shows the not-found error.
        await app.OnUi(() => page.OpenOrderPdfCommand.Execute(new ServiceOrder { Id = -1 }).ToTask());
        Assert.Equal(("Ordem não encontrada na base.", true), (page.ListErrorMessage, page.ListHasError));
    }

    [Fact]
    public async Task RowMenuSendsWhatsApp()
    {
        var (app, page, view) = await PageAsync();
        var name = "Zap " + Guid.NewGuid().ToString("N")[..8];
        await AddAsync(app, name, OrderStatus.Finalizado);
        await SearchAsync(app, page, name);

        var opened = await ShellOpener.CaptureAsync(() => app.OnUi(() =>
        {
            // Layout is forced first so the grid builds its row visuals, including the one button
            // that carries a menu flyout.
            view.UpdateLayout();
            var button = view.FindControl<ListBox>("OrdersGrid")!.GetVisualDescendants().OfType<Button>().Single(b => b.Flyout is MenuFlyout);
            // The flyout is opened as a user would before its WhatsApp item's command runs with
            // the item's own parameter.
            button.Flyout!.ShowAt(button);
            var item = ((MenuFlyout)button.Flyout).Items.OfType<MenuItem>().Single(i => (string?)i.Header == "WhatsApp");
            item.Command!.Execute(item.CommandParameter);
            button.Flyout.Hide();
        }));

        var url = Assert.Single(opened);
        // The link uses the phone with 55 in front, and the customer name is escaped as in a URL
        // query.
        Assert.StartsWith("https://wa.me/5511987654321?text=", url);
        Assert.Contains(Uri.EscapeDataString(name), url);
    }

    [Fact]
    public async Task EditedOrderShowsItsPhotosWhichOpenAndANewOrderShowsNone()
    {
        var (app, page, _) = await PageAsync();
        var order = await AddAsync(app, "Foto " + Guid.NewGuid().ToString("N")[..8]);
        // The file is placed in the order's photo folder and its row added straight to the
        // database, and the editor must show it as existing.
        var dir = PhotoStorageService.GetOrderPhotosDirectory(order.Id);
        Directory.CreateDirectory(dir);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Assets", "icon-main.png"), Path.Combine(dir, "frente.png"), overwrite: true);
        await using (var db = await app.Get<IDbContextFactory<ApplicationDbContext>>().CreateDbContextAsync())
        {
            db.ServiceOrderPhotos.Add(new ServiceOrderPhoto { ServiceOrderId = order.Id, FileName = "frente.png", FileSizeBytes = 10 });
            await db.SaveChangesAsync();
        }

        await app.OnUi(() => page.EditOrderCommand.Execute(order).ToTask());
        var photo = Assert.Single(page.Editor.Photos);
        Assert.True(photo.Exists);
        var opened = await ShellOpener.CaptureAsync(() => app.OnUi(() => page.Editor.OpenPhotoCommand.Execute(photo).ToTask()));
        // Opening the photo hands the shell its full path inside the order's folder.
        Assert.Equal([Path.Combine(dir, "frente.png")], opened);

        await app.OnUi(() => page.NewOrderCommand.Execute().ToTask());
        // A new order opened after an edit must not keep the previous order's photos.
        Assert.Equal((0, 0), (page.Editor.Photos.Count, page.Editor.PhotoCount));
        await app.OnUi(() => page.BackToListCommand.Execute().ToTask());
    }

    [Fact]
    public async Task FormMasksAndDeviceSearchWorkThroughTheView()
    {
        var (app, page, view) = await PageAsync();
        await app.OnUi(() => page.NewOrderCommand.Execute().ToTask());
        await app.OnUi(() =>
        {
            // Text is set on the boxes themselves so the view's masks run. Phone and CPF come back
            // punctuated, and the IMEI is stripped to its 15 digits.
            view.FindControl<TextBox>("PhoneBox")!.Text = "11987654321";
            view.FindControl<TextBox>("CpfBox")!.Text = "52998224725";
            view.FindControl<TextBox>("ImeiBox")!.Text = "35-455611-123456-7";
        });
        await app.UntilAsync(() => (page.Editor.CustomerPhone, page.Editor.CustomerDocument, page.Editor.Imei) == ("(11) 98765-4321", "529.982.247-25", "354556111234567"), "máscaras");
        // The IMEI also fills in the device model, which arrives later, hence the wait.
        await app.UntilAsync(() => page.Editor.DeviceModel == "Galaxy A32", "aparelho do IMEI");

        await app.OnUi(() => page.Editor.DeviceSearchText = "iphone 12");
        await app.UntilAsync(() => page.Editor.DeviceSearchResults.Count > 0, "busca de aparelho");
        var picked = await app.OnUi(() =>
        {
            // The last result is picked. The checks below need only that it reads "brand — model"
            // and belongs to Apple.
            var pick = page.Editor.DeviceSearchResults[^1];
            view.FindControl<AutoCompleteBox>("DeviceSearch")!.SelectedItem = pick;
            return pick;
        });
        Assert.Equal(picked, page.Editor.DeviceBrand + " — " + page.Editor.DeviceModel);
        Assert.Equal("Apple", page.Editor.DeviceBrand);

        await app.OnUi(() => page.Editor.DeviceModel = "Outro");
        // With the model changed by hand, a new IMEI gives a hint. Applying the hint sets the
        // model and clears the hint.
        await app.OnUi(() => page.Editor.Imei = "354556111234568");
        await app.UntilAsync(() => page.Editor.ImeiLookupHint == "IMEI detectado: Samsung Galaxy A32", "dica do IMEI");
        await app.OnUi(() => page.Editor.ApplyImeiLookupCommand.Execute().ToTask());
        Assert.Equal(("Galaxy A32", null), (page.Editor.DeviceModel, page.Editor.ImeiLookupHint));
        await app.OnUi(() => page.BackToListCommand.Execute().ToTask());
    }

    [Fact]
    public async Task BrandAndModelPickedFromTheirListsStay()
    {
        var (app, page, view) = await PageAsync();
        await app.OnUi(() => page.NewOrderCommand.Execute().ToTask());
        // Busca, marca e modelo, nessa ordem.
        var boxes = await app.OnUi(() => view.GetVisualDescendants().OfType<AutoCompleteBox>().ToList());
        // PickAsync takes the first suggestion for each prefix: Motorola for "Motor", then Moto
        // G54 for "G5".
        await app.PickAsync(boxes[1], "Motor");
        await app.PickAsync(boxes[2], "G5");

        Assert.Equal(("Motorola", "Moto G54"), await app.OnUi(() => (boxes[1].Text, boxes[2].Text)));
        Assert.Equal(("Motorola", "Moto G54"), (page.Editor.DeviceBrand, page.Editor.DeviceModel));
        // Specs for the picked device show up later, so the test waits for them.
        await app.UntilAsync(() => page.Editor.HasDeviceSpecs, "especificações do aparelho");
        await app.OnUi(() => page.BackToListCommand.Execute().ToTask());
    }

    [Fact]
    public async Task SavingWithTheTrackingServerOnSendsTheStoredToken()
    {
        var (app, page, _) = await PageAsync();
        // A token the tracking server does not know yet, as after the server lost its data.
        var order = await AddAsync(app, "Rastreio " + Guid.NewGuid().ToString("N")[..8], with: o => o.TrackingToken = "tok-" + Guid.NewGuid().ToString("N"));
        // found keeps the saved server settings, so the finally block can write them back and
        // reload them whether or not the save fails.
        var (sync, found) = (app.Get<StatusSyncService>(), ServerConfigStore.Load());
        ServerConfigStore.Save(new ServerConfig { ServerUrl = app.Servers.Url, ApiKey = app.Servers.TrackingApiKey, Enabled = true });
        sync.LoadFromStore();
        try
        {
            await app.OnUi(() => page.EditOrderCommand.Execute(order).ToTask());
            // Saving must send the order under its existing token, and the stored token must stay
            // the same.
            await SaveAnsweringAsync(app, page, FAContentDialogResult.None);
        }
        finally
        {
            ServerConfigStore.Save(found);
            sync.LoadFromStore();
        }

        Assert.Equal(order.TrackingToken, (await app.Get<IServiceOrderService>().GetByIdAsync(order.Id))!.TrackingToken);
        // The tracking server then serves a page for that token that carries the order number.
        var tracked = await new HttpClient().GetStringAsync($"{app.Servers.Url}/os/{order.TrackingToken}");
        Assert.Contains($"nº {order.OrderNumber}", tracked);
    }
}
