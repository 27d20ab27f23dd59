/*
 * Generates order, term, budget and report PDFs and reads them back with PdfPig to check their
 * text, image count and page width. Paper format and tracking settings come from the per-user
 * stores, so each test saves the settings it needs before generating. Text joins words with spaces
 * and pages with newlines, so an expected phrase must sit on a single page.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using PelraLio.Data;
using PelraLio.Models;
using PelraLio.Services;
using PelraLio.ViewModels;
using System.Reactive.Linq;
using UglyToad.PdfPig;

namespace PelraLio.Tests;

[Collection(PerUserFilesCollection.Name)]
public class PdfTests
{
    internal static string Text(string path)
    {
        using var doc = PdfDocument.Open(path);
        return string.Join("\n", doc.GetPages().Select(p => string.Join(" ", p.GetWords().Select(w => w.Text))));
    }

    /// <summary>
    /// Sums the images over all pages, so added photos and a QR code show up as a difference in the
    /// count.
    /// </summary>
    internal static int Images(string path)
    {
        using var doc = PdfDocument.Open(path);
        return doc.GetPages().Sum(p => p.GetImages().Count());
    }

    internal static void UsePaper(PaperFormat format) =>
        PrintConfigStore.Save(new PrintConfig { PaperFormat = format, ThermalWidthMm = 58 });

    private static readonly ServiceOrderPdfService OrderPdf = new(NullLogger<ServiceOrderPdfService>.Instance);

    /// <summary>
    /// The order is built in memory and is not saved to any database; the PDF services work from it
    /// as given.
    /// </summary>
    private static ServiceOrder Order(int number) => new()
    {
        Id = 500 + number, OrderNumber = number, CustomerName = "Maria Pereira", CustomerPhone = "(11) 98765-4321",
        DeviceBrand = "Samsung", DeviceModel = "Galaxy A32", Imei = "354556111234567", ChkCrackedGlass = true,
        ChkNoAudio = true, ProblemReported = "Tela trincada", TotalAmount = 350.5m, PayPix = true,
    };

    [Theory]
    [InlineData(PaperFormat.A4)]
    [InlineData(PaperFormat.Thermal)]
    public void OrderSheetAndTermCarryTheOrder(PaperFormat format)
    {
        UsePaper(format);
        // Each format gets its own order number, and with it its own file paths.
        var number = 9100 + (int)format;
        var (termo, ordem) = OrderPdf.GenerateBothPdfFiles(Order(number));

        var sheet = Text(ordem);
        // ChkCrackedGlass and ChkNoAudio print as [X], and an unset box such as the display one
        // prints as [ ].
        foreach (var expected in new[] { $"Nº {number}", "Maria Pereira", "Galaxy A32", "354556111234567",
                     "[X] Vidro trincado", "[ ] Display queimado", "[X] Sem áudio", "[X] Pix", "Tela trincada", "R$ 350,50" })
            Assert.Contains(expected, sheet);
        Assert.Contains("Maria Pereira", Text(termo));
        // A4 is 595 pt wide. 58 mm of thermal roll is 58 / 25.4 × 72 ≈ 164.4 pt, which the cast
        // truncates to 164.
        Assert.Equal(format == PaperFormat.A4 ? 595 : 164, (int)PdfDocument.Open(ordem).GetPage(1).Width);
    }

    [Fact]
    public void OrderSheetShowsPhotosAndTheTrackingQrWhenAnAddressIsSaved()
    {
        UsePaper(PaperFormat.A4);
        var photo = Path.Combine(TestEnvironment.Root, "foto.png");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Assets", "icon-main.png"), photo, overwrite: true);
        var order = Order(9200);
        order.TrackingToken = "tok9200";

        // An empty ServerConfig has no tracking address, so neither the tracking link nor its QR
        // code is printed.
        ServerConfigStore.Save(new ServerConfig());
        var plain = OrderPdf.GeneratePdfFile(order);
        Assert.DoesNotContain("/os/tok9200", Text(plain));
        var withoutQr = Images(plain);

        ServerConfigStore.Save(new ServerConfig { ServerUrl = "http://127.0.0.1:5180/", ApiKey = "k", Enabled = true });
        var full = OrderPdf.GeneratePdfFile(order, [photo, photo]);
        Assert.Contains("http://127.0.0.1:5180/os/tok9200", Text(full));
        // Two photos plus the QR code: the same photo path given twice still yields three images
        // more than the plain sheet.
        Assert.Equal(withoutQr + 3, Images(full));
        // Reset so that later tests start with no tracking server.
        ServerConfigStore.Save(new ServerConfig());
    }

    [Theory]
    [InlineData(PaperFormat.A4)]
    [InlineData(PaperFormat.Thermal)]
    public void BudgetPdfListsItemsAndTotal(PaperFormat format)
    {
        UsePaper(format);
        var budget = new Budget
        {
            BudgetNumber = 700 + (int)format, CustomerName = "João Lima", DeviceModel = "iPhone 12",
            Items =
            [
                new BudgetItem { Description = "Tela OLED", UnitPrice = 480m },
                new BudgetItem { Description = "Mão de obra", UnitPrice = 120m, Type = ItemType.MaoDeObra },
                new BudgetItem { Description = "Película", Quantity = 2, UnitPrice = 25m, Type = ItemType.Outro },
            ],
        };
        // 480 + 120 + 2 × 25 = 650, the total the text must show.
        var text = Text(new BudgetPdfService(NullLogger<BudgetPdfService>.Instance).GeneratePdfFile(budget));
        foreach (var expected in new[] { budget.BudgetNumber.ToString(), "João Lima", "iPhone 12", "Tela OLED", "Mão de obra", "Película", "650,00" })
            Assert.Contains(expected, text);
    }

    [Theory]
    [InlineData(PaperFormat.A4)]
    [InlineData(PaperFormat.Thermal)]
    public async Task ReportPdfListsThePeriodsOrdersAndSums(PaperFormat format)
    {
        UsePaper(format);
        // A fresh SQLite file under its own service provider, so the report sees only these four
        // orders.
        var dbPath = Path.Combine(TestEnvironment.Root, $"report-{Guid.NewGuid():N}.db");
        var provider = new ServiceCollection()
            .AddDbContextFactory<ApplicationDbContext>(o => o.UseSqlite($"Data Source={dbPath}"))
            .BuildServiceProvider();
        await using (var ctx = await provider.GetRequiredService<IDbContextFactory<ApplicationDbContext>>().CreateDbContextAsync())
        {
            await ctx.Database.EnsureCreatedAsync();
            // Orders 1 to 3 fall in March. Order 4, in April, lies outside the period.
            ctx.ServiceOrders.AddRange(
                new ServiceOrder { OrderNumber = 1, CustomerName = "Ana", DeviceModel = "Moto G54", Status = OrderStatus.Finalizado, TotalAmount = 200m, PayCash = true, CreatedAt = new DateTime(2026, 3, 10) },
                new ServiceOrder { OrderNumber = 2, CustomerName = "Bia", DeviceModel = "iPhone 13", Status = OrderStatus.Finalizado, TotalAmount = 100m, PayPix = true, CreatedAt = new DateTime(2026, 3, 20) },
                new ServiceOrder { OrderNumber = 3, CustomerName = "Caio", DeviceModel = "Galaxy S23", Status = OrderStatus.Aberto, CreatedAt = new DateTime(2026, 3, 21) },
                new ServiceOrder { OrderNumber = 4, CustomerName = "Fora", DeviceModel = "Poco X5", Status = OrderStatus.Finalizado, TotalAmount = 999m, CreatedAt = new DateTime(2026, 4, 2) });
            await ctx.SaveChangesAsync();
        }

        var vm = new ReportsViewModel(NullLogger<ReportsViewModel>.Instance, provider)
        {
            StartDateText = "01/03/2026",
            EndDateText = "31/03/2026",
        };
        // The view model opens the generated PDF through the shell, so the captured path is the
        // report file.
        var opened = await ShellOpener.CaptureAsync(async () => await vm.OpenPdfCommand.Execute());

        // Revenue is R$ 300 = 200 + 100 from the two Finalizado orders, and the average ticket is
        // 300 / 2 = 150. The period count of 3 also takes in the open order.
        Assert.Equal(("R$ 300,00", "R$ 150,00", 3), (vm.TotalRevenue, vm.AverageTicket, vm.TotalOrdersInPeriod));
        var pdf = Assert.Single(opened);
        // The file name carries the start and end dates as year, month and day.
        Assert.EndsWith("Relatorio_20260301_20260331.pdf", pdf);
        var text = Text(pdf);
        // The thermal roll carries only the sums; A4 also lists the rows.
        string[] expected = format == PaperFormat.A4
            ? ["R$ 300,00", "R$ 150,00", "Ana", "Moto G54", "Bia", "Caio", "Aberto", "R$ 200,00"]
            : ["Faturamento: R$ 300,00", "Ticket médio: R$ 150,00", "Dinheiro: R$ 200,00", "Pix: R$ 100,00", "Total OS período: 3"];
        // Cash 200 and Pix 100 come from the payment flags of the two finished orders.
        foreach (var e in expected)
            Assert.Contains(e, text);
        // The April order must not appear in either layout.
        Assert.DoesNotContain("Poco X5", text);
    }
}
