/*
 * Builds a financial summary of service orders and budgets for a date range typed as dd/MM/yyyy
 * text, and exposes it as bindable strings and counts. It can turn that summary into a PDF, print
 * it, or send a text version through WhatsApp. GenerateReportAsync is the single loader: it parses
 * the date fields, queries a fresh database context, and writes every total property plus
 * OrderRows. The PDF, print and share paths read those same properties, so they reflect the most
 * recent load, and the PDF path reruns the load first. The saved print configuration picks the
 * layout: a full A4 report or a narrow receipt-style strip.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using PelraLio.Data;
using PelraLio.Helpers;
using PelraLio.Models;
using PelraLio.Services;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System.IO;
using Unit = System.Reactive.Unit;

namespace PelraLio.ViewModels;

public class ReportsViewModel : ViewModelBase
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<ReportsViewModel> _logger;
    /// <summary>
    /// Shared across all instances: 0 means the PDF license has not been set yet and 1 means it
    /// has, switched once by EnsureLicense.
    /// </summary>
    private static int _licenseInitialized;
    /// <summary>
    /// Every date parse and money format here uses this culture, so dates read day first and
    /// amounts use a dot for thousands and a comma for decimals, e.g. 1234.5 becomes "1.234,50".
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    public ReportsViewModel(ILogger<ReportsViewModel> logger, IServiceProvider serviceProvider)
    {
        // Seeded with zero-value strings so bindings show a formatted amount before the first load
        // completes.
        TotalRevenue = "R$ 0,00";
        AverageTicket = "R$ 0,00";
        CashTotal = "R$ 0,00";
        CardTotal = "R$ 0,00";
        PixTotal = "R$ 0,00";
        BudgetsRevenue = "R$ 0,00";
        StatusMessage = string.Empty;
        OrderRows = new ObservableCollection<ReportOrderRow>();
        _logger = logger;
        _serviceProvider = serviceProvider;

        // The default range runs from the first day of the current month to today.
        StartDateText = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1).ToString("dd/MM/yyyy");
        EndDateText = DateTime.Today.ToString("dd/MM/yyyy");

        GenerateReportCommand = ReactiveCommand.CreateFromTask(GenerateReportAsync);
        OpenPdfCommand = ReactiveCommand.CreateFromTask(GenerateAndOpenPdfAsync);
        PrintCommand = ReactiveCommand.CreateFromTask(GenerateAndPrintAsync);
        SendWhatsAppCommand = ReactiveCommand.Create(SendWhatsAppSummary);

        // The returned task is not awaited, so the constructor returns while the first load runs,
        // and the properties fill in as it proceeds.
        GenerateReportAsync();
    }

    // ---- Bindable ----

    [Reactive] public string StartDateText { get; set; }
    [Reactive] public string EndDateText { get; set; }
    /// <summary>
    /// True for the whole of GenerateReportAsync, including the nested run started by the PDF path.
    /// </summary>
    [Reactive] public bool IsLoading { get; set; }

    [Reactive] public string TotalRevenue { get; set; }
    [Reactive] public int CompletedOrdersCount { get; set; }
    [Reactive] public string AverageTicket { get; set; }
    [Reactive] public string CashTotal { get; set; }
    [Reactive] public string CardTotal { get; set; }
    [Reactive] public string PixTotal { get; set; }
    [Reactive] public int TotalOrdersInPeriod { get; set; }
    [Reactive] public int OpenOrders { get; set; }
    [Reactive] public int InProgressOrders { get; set; }
    [Reactive] public int CancelledOrders { get; set; }
    [Reactive] public int TotalBudgets { get; set; }
    [Reactive] public int ApprovedBudgets { get; set; }
    [Reactive] public string BudgetsRevenue { get; set; }
    [Reactive] public string StatusMessage { get; set; }

    /// <summary>
    /// Rebuilt on each load with the newest order first; the A4 PDF detail table reads straight
    /// from it.
    /// </summary>
    public ObservableCollection<ReportOrderRow> OrderRows { get; }

    // ---- Commands ----

    public ReactiveCommand<Unit, Unit> GenerateReportCommand { get; }
    public ReactiveCommand<Unit, Unit> OpenPdfCommand { get; }
    public ReactiveCommand<Unit, Unit> PrintCommand { get; }
    public ReactiveCommand<Unit, Unit> SendWhatsAppCommand { get; }

    // ---- Report generation ----

    private (DateTime start, DateTime end) ParseDates()
    {
        // If the start text fails to parse, st keeps default(DateTime), the minimum value, so the
        // query then has no lower bound.
        DateTime.TryParse(StartDateText, PtBr, DateTimeStyles.None, out var st);
        if (!DateTime.TryParse(EndDateText, PtBr, DateTimeStyles.None, out var en))
            en = DateTime.Today;

        var start = st;
        // The end is stretched to the last tick of its day so orders created at any time that day
        // pass the <= filter; an end text for a day D yields D at 23:59:59.9999999, and an
        // unparseable end falls back to today.
        var end = en.Date.AddDays(1).AddTicks(-1);
        return (start, end);
    }

    private async Task GenerateReportAsync()
    {
        IsLoading = true;
        StatusMessage = string.Empty;

        try
        {
            var (start, end) = ParseDates();
            // Each call gets a new context from the factory, disposed when the try block exits, so
            // repeated runs do not share tracked entities.
            await using var ctx = await _serviceProvider.GetRequiredService<IDbContextFactory<ApplicationDbContext>>().CreateDbContextAsync();

            var orders = await ctx.ServiceOrders
                .Where(o => o.CreatedAt >= start && o.CreatedAt <= end)
                .OrderByDescending(o => o.CreatedAt)
                .ToListAsync();

            int completed = 0, open = 0, inProg = 0, cancelled = 0;
            decimal total = 0, cash = 0, card = 0, pix = 0;

            // Cleared before filling so a rerun replaces rows instead of appending; if the query
            // throws first, the previous rows stay.
            OrderRows.Clear();
            foreach (var o in orders)
            {
                // Only finalized orders add to revenue; a status outside these four cases gets no
                // bucket but still counts in TotalOrdersInPeriod and still gets a row.
                switch (o.Status)
                {
                    case OrderStatus.Aberto: open++; break;
                    case OrderStatus.EmAndamento: inProg++; break;
                    case OrderStatus.Finalizado:
                        completed++;
                        total += o.TotalAmount;
                        // The payment flags are checked independently, so an order marked for both
                        // cash and Pix adds its full amount to each, and the three method totals
                        // together can exceed TotalRevenue.
                        if (o.PayCash) cash += o.TotalAmount;
                        if (o.PayCard) card += o.TotalAmount;
                        if (o.PayPix) pix += o.TotalAmount;
                        break;
                    case OrderStatus.Cancelado: cancelled++; break;
                }

                OrderRows.Add(new ReportOrderRow
                {
                    OrderNumber = o.OrderNumber,
                    Date = o.CreatedAt.ToString("dd/MM/yyyy"),
                    Customer = o.CustomerName,
                    Device = o.DeviceModel,
                    Status = o.Status.ToString(),
                    Amount = "R$ " + o.TotalAmount.ToString("N2", PtBr)
                });
            }

            TotalOrdersInPeriod = orders.Count;
            CompletedOrdersCount = completed;
            OpenOrders = open;
            InProgressOrders = inProg;
            CancelledOrders = cancelled;
            TotalRevenue = "R$ " + total.ToString("N2", PtBr);
            // The average covers finalized orders only; e.g. revenue 300 over 3 finalized orders
            // gives "R$ 100,00", and zero finalized orders yields the zero string instead of
            // dividing by zero.
            AverageTicket = completed > 0
                ? "R$ " + (total / completed).ToString("N2", PtBr)
                : "R$ 0,00";
            CashTotal = "R$ " + cash.ToString("N2", PtBr);
            CardTotal = "R$ " + card.ToString("N2", PtBr);
            PixTotal = "R$ " + pix.ToString("N2", PtBr);

            // Budgets use the same inclusive range on the same context, queried after the order
            // figures are already published.
            var budgets = await ctx.Budgets
                .Where(b => b.CreatedAt >= start && b.CreatedAt <= end)
                .ToListAsync();

            TotalBudgets = budgets.Count;
            // TotalBudgets counts every status, while ApprovedBudgets counts only the approved
            // ones.
            ApprovedBudgets = budgets.Count(b => b.Status == BudgetStatus.Aprovado);
            var budgetsOrderIds = budgets.Where(b => b.Status == BudgetStatus.Aprovado && b.ServiceOrderId.HasValue)
                .Select(b => b.ServiceOrderId!.Value).ToHashSet();

            // GeneratePdfInternalAsync detects failure by the "Erro" prefix, which only the catch
            // block below produces.
            StatusMessage = $"Relatório gerado: {start:dd/MM/yyyy} a {end:dd/MM/yyyy}";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao gerar relatório");
            // Errors are shown rather than rethrown, so the command does not fault and callers
            // read failure from this prefix.
            StatusMessage = "Erro: " + ex.Message;
        }
        finally
        {
            // Runs on success and failure alike, so the loading flag cannot stay on.
            IsLoading = false;
        }
    }

    // ================================================================
    // PDF generation
    // ================================================================

    private async Task GenerateAndOpenPdfAsync()
    {
        // A null path means generation failed and StatusMessage already holds the reason, so
        // nothing is opened.
        var p = await GeneratePdfInternalAsync();
        if (p != null)
            ServiceOrderPdfService.OpenWithDefaultApp(p);
    }

    private async Task GenerateAndPrintAsync()
    {
        // Same flow as opening, but the file goes to the printer helper instead.
        var p = await GeneratePdfInternalAsync();
        if (p != null)
            ServiceOrderPdfService.TrySendToPrint(p);
    }

    private async Task<string?> GenerateAndSendAsync()
    {
        // Returns the generated file path, or null when the report or PDF step failed.
        return await GeneratePdfInternalAsync();
    }

    private void SendWhatsAppSummary()
    {
        // Dates are reparsed from the current text, while the figures are whatever the last load
        // left in the properties, so the two match only if the fields were not edited since that
        // load.
        var (start, end) = ParseDates();
        var text =
            $"*Relatório financeiro — {"Loja Exemplo"}*\n" +
            $"Período: {start:dd/MM/yyyy} a {end:dd/MM/yyyy}\n\n" +
            $"📊 *Resumo:*\n" +
            $"• OS no período: {TotalOrdersInPeriod}\n" +
            $"• Finalizadas: {CompletedOrdersCount}\n" +
            $"• Ticket médio: {AverageTicket}\n\n" +
            $"💰 *Faturamento: {TotalRevenue}*\n" +
            $"  Dinheiro: {CashTotal}\n" +
            $"  Cartão: {CardTotal}\n" +
            $"  Pix: {PixTotal}\n\n" +
            $"📋 Orçamentos: {TotalBudgets} (aprovados: {ApprovedBudgets})";

        // Digits are taken from the fixed number; with fewer than ten digits nothing is sent.
        var phone = BrazilianInputs.DigitsOnly("(11) 90000-0000");
        if (phone.Length >= 10)
        {
            // The "55" prefix is added only when missing, so a number that already starts with it
            // is not doubled.
            if (!phone.StartsWith("55")) phone = "55" + phone;
            WhatsAppService.OpenWhatsApp(phone, text);
        }
    }

    private async Task<string?> GeneratePdfInternalAsync()
    {
        try
        {
            // GenerateReportAsync overwrites this at once, clearing it and then setting its own
            // message.
            StatusMessage = "Gerando PDF…";
            // The report is rebuilt first so the PDF reflects the current date fields rather than
            // whatever was last shown on screen; an error there stays in StatusMessage and no PDF
            // is produced from the stale fields.
            await GenerateReportAsync();
            if (StatusMessage.StartsWith("Erro")) return null;

            // Must run before the first Document.Create call below.
            EnsureLicense();

            var info = PrintConfigStore.Load();
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PelraLio", "Relatorios");
            // CreateDirectory does nothing when the folder already exists, so no existence check
            // is needed.
            Directory.CreateDirectory(dir);

            var (start, end) = ParseDates();
            // The name depends only on the period, so generating the same range again overwrites
            // the earlier file.
            var fileName = $"Relatorio_{start:yyyyMMdd}_{end:yyyyMMdd}.pdf";
            var path = Path.Combine(dir, fileName);

            if (info.PaperFormat == PaperFormat.Thermal)
            {
                // A zero or negative configured width falls back to 80 mm.
                var w = info.ThermalWidthMm > 0 ? (float)info.ThermalWidthMm : 80f;
                Document.Create(c => c.Page(p =>
                {
                    ComposeReportThermal(p, start, end, w);
                })).GeneratePdf(path);
            }
            else
            {
                Document.Create(c => c.Page(p =>
                {
                    ComposeReportA4(p, start, end);
                })).GeneratePdf(path);
            }

            StatusMessage = "PDF gerado: " + path;
            return path;
        }
        catch (Exception ex)
        {
            // Any failure in configuration, layout or file writing ends here with a null return
            // and a display message.
            StatusMessage = "Erro ao gerar PDF: " + ex.Message;
            return null;
        }
    }

    /// <summary>
    /// Lays out the A4 report: a header with the store name and period, three summary cells, the
    /// payment-method cells, then one detail row per OrderRows entry.
    /// </summary>
    private void ComposeReportA4(PageDescriptor page, DateTime start, DateTime end)
    {
        page.Size(PageSizes.A4);
        page.MarginHorizontal(36);
        page.MarginVertical(32);
        page.DefaultTextStyle(x => x.FontSize(10).FontFamily("Inter"));

        page.Header().Column(col =>
        {
            col.Item().Row(row =>
            {
                row.RelativeItem().Column(c =>
                {
                    c.Item().Text("Loja Exemplo").FontSize(18).Bold();
                    c.Item().Text("Rua Exemplo, Nº 100").FontSize(8);
                });
                row.ConstantItem(200).AlignRight().Column(c =>
                {
                    c.Item().Text("RELATÓRIO FINANCEIRO").FontSize(14).Bold();
                    c.Item().Text($"{start:dd/MM/yyyy} a {end:dd/MM/yyyy}").FontSize(9);
                });
            });
            col.Item().PaddingTop(8).LineHorizontal(1);
        });

        page.Content().PaddingTop(12).Column(col =>
        {
            col.Item().Table(t =>
            {
                t.ColumnsDefinition(cd =>
                {
                    cd.RelativeColumn();
                    cd.RelativeColumn();
                    cd.RelativeColumn();
                });
                AddSumCell(t, "FATURAMENTO", TotalRevenue);
                AddSumCell(t, "Ticket médio", AverageTicket);
                // Each AddSumCell fills one cell, so three calls across three relative columns
                // make exactly one row.
                AddSumCell(t, "OS finalizadas", CompletedOrdersCount.ToString());
            });

            col.Item().PaddingTop(12).Text("POR FORMA DE PAGAMENTO").FontSize(11).Bold();
            col.Item().PaddingTop(4).Table(t =>
            {
                t.ColumnsDefinition(cd =>
                {
                    cd.RelativeColumn();
                    cd.RelativeColumn();
                    cd.RelativeColumn();
                });
                AddSumCell(t, "Dinheiro", CashTotal);
                AddSumCell(t, "Cartão", CardTotal);
                AddSumCell(t, "Pix", PixTotal);
            });

            col.Item().PaddingTop(12).Text("DETALHAMENTO").FontSize(11).Bold();
            col.Item().PaddingTop(6).Table(table =>
            {
                table.ColumnsDefinition(cd =>
                {
                    // Number, date, status and amount get fixed widths in points; customer and
                    // device split the remaining width three to two.
                    cd.ConstantColumn(50);
                    cd.ConstantColumn(75);
                    cd.RelativeColumn(3);
                    cd.RelativeColumn(2);
                    cd.ConstantColumn(80);
                    cd.ConstantColumn(80);
                });
                // QuestPDF repeats a table header on every page the table spans, so long detail
                // lists keep their column titles.
                table.Header(h =>
                {
                    h.Cell().BorderBottom(1).Padding(4).Text("Nº").Bold().FontSize(8);
                    h.Cell().BorderBottom(1).Padding(4).Text("Data").Bold().FontSize(8);
                    h.Cell().BorderBottom(1).Padding(4).Text("Cliente").Bold().FontSize(8);
                    h.Cell().BorderBottom(1).Padding(4).Text("Aparelho").Bold().FontSize(8);
                    h.Cell().BorderBottom(1).Padding(4).Text("Status").Bold().FontSize(8);
                    h.Cell().BorderBottom(1).Padding(4).AlignRight().Text("Valor").Bold().FontSize(8);
                });
                foreach (var o in OrderRows)
                {
                    table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).Padding(3).Text(o.OrderNumber.ToString()).FontSize(8);
                    table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).Padding(3).Text(o.Date).FontSize(8);
                    table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).Padding(3).Text(o.Customer).FontSize(8);
                    table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).Padding(3).Text(o.Device).FontSize(8);
                    table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).Padding(3).Text(o.Status).FontSize(8);
                    table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).Padding(3).AlignRight().Text(o.Amount).FontSize(8);
                }
            });

            col.Item().PaddingTop(16).AlignCenter()
                .Text($"Gerado em {DateTime.Now:dd/MM/yyyy HH:mm} · {"Loja Exemplo"}")
                .FontSize(7).Italic();
        });
    }

    /// <summary>
    /// Builds a single-column receipt layout for a roll widthMm millimetres wide, showing only the
    /// totals and no per-order rows.
    /// </summary>
    private void ComposeReportThermal(PageDescriptor page, DateTime start, DateTime end, float widthMm)
    {
        // Converts millimetres to PDF points at 72/25.4, about 2.8346 per mm, so an 80 mm roll
        // gives about 226.8 pt.
        float wPt = widthMm * 2.8346f;
        // The width follows the roll, while the height stays fixed at 5000 pt whatever the
        // content.
        page.Size(wPt, 5000);
        // Each side margin is 4% of the width, about 9.1 pt for an 80 mm roll.
        page.MarginHorizontal(widthMm * 2.8346f * 0.04f);
        page.MarginVertical(6);
        page.DefaultTextStyle(x => x.FontSize(8).FontFamily("Inter"));

        page.Content().Column(col =>
        {
            col.Item().AlignCenter().Text("Loja Exemplo").FontSize(11).Bold();
            col.Item().AlignCenter().Text("RELATÓRIO FINANCEIRO").FontSize(9).Bold();
            col.Item().AlignCenter().Text($"{start:dd/MM/yyyy} a {end:dd/MM/yyyy}").FontSize(7);
            Sep(col);
            col.Item().Text("Faturamento: " + TotalRevenue).FontSize(9).Bold();
            col.Item().Text("Ticket médio: " + AverageTicket).FontSize(8);
            col.Item().Text($"OS finalizadas: {CompletedOrdersCount}").FontSize(8);
            Sep(col);
            col.Item().Text("Dinheiro: " + CashTotal).FontSize(8);
            col.Item().Text("Cartão: " + CardTotal).FontSize(8);
            col.Item().Text("Pix: " + PixTotal).FontSize(8);
            Sep(col);
            col.Item().AlignCenter().Text($"Total OS período: {TotalOrdersInPeriod}").FontSize(8);
            // The trailing padding leaves blank space after the last line.
            col.Item().PaddingTop(8);
        });
    }

    /// <summary>
    /// Puts the label in small grey text above the value in large bold, padded 8 pt inside one
    /// table cell.
    /// </summary>
    private static void AddSumCell(TableDescriptor table, string label, string value)
    {
        table.Cell().Padding(8).Column(c =>
        {
            c.Item().Text(label).FontSize(9).FontColor(Colors.Grey.Medium);
            c.Item().PaddingTop(4).Text(value).FontSize(16).Bold();
        });
    }

    /// <summary>
    /// Draws a thin grey rule with 4 pt of padding above and below, separating the thermal
    /// sections.
    /// </summary>
    private static void Sep(ColumnDescriptor col) =>
        col.Item().PaddingVertical(4).LineHorizontal(0.5f).LineColor(Colors.Grey.Medium);

    private static void EnsureLicense()
    {
        // The atomic swap from 0 to 1 lets only the first caller, across all instances and
        // threads, assign the license; later calls see 1 and skip it.
        if (Interlocked.CompareExchange(ref _licenseInitialized, 1, 0) == 0)
            QuestPDF.Settings.License = LicenseType.Community;
    }
}
