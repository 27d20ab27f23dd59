/*
 * Renders a budget as a PDF file with QuestPDF and returns the path of the file. GeneratePdfFile
 * sets the library license once per process and loads the print configuration. It then derives the
 * file name from the budget number and builds the document with either a narrow thermal-receipt
 * layout or an A4 layout. Both layouts share the helpers for device text, item type labels, pt-BR
 * money formatting and millimetre-to-point conversion. GenerateAndOpen is the same generation step
 * followed by opening the resulting file.
 */
using Microsoft.Extensions.Logging;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using PelraLio.Models;

namespace PelraLio.Services;

public sealed class BudgetPdfService
{
    /// <summary>
    /// Every money value is formatted with this culture and "N2", which gives two decimals with "."
    /// for thousands and "," for decimals. For example, 1234.5 becomes "1.234,50", and the layouts
    /// put "R$ " in front of it.
    /// </summary>
    private static readonly System.Globalization.CultureInfo PtBr =
        System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// Holds 0 until EnsureLicense first runs and 1 afterwards. It is static, so all instances in
    /// the process share it, and it is only changed through Interlocked so concurrent first calls
    /// cannot both act on it.
    /// </summary>
    private static int _licenseInitialized;

    private readonly ILogger<BudgetPdfService> _logger;

    public BudgetPdfService(ILogger<BudgetPdfService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// The license must be set before Document.Create runs, so EnsureLicense comes first. The
    /// method returns the same path it wrote to, which callers such as GenerateAndOpen rely on to
    /// find the file.
    /// </summary>
    public string GeneratePdfFile(Budget budget)
    {
        EnsureLicense();

        // The configuration is loaded on each call rather than kept in a field. The chosen
        // PaperFormat therefore decides the layout per generated file.
        PrintConfig config = PrintConfigStore.Load();
        string path = GetPdfPath(budget.BudgetNumber);

        if (config.PaperFormat == PaperFormat.Thermal)
        {
            // A thermal width of zero or less falls back to 80 mm. For example, a configured 58
            // gives a 58 mm page, while 0 or -5 gives 80 mm.
            float widthMm = config.ThermalWidthMm > 0 ? (float)config.ThermalWidthMm : 80f;
            Document
                .Create(container =>
                {
                    container.Page(page =>
                    {
                        ComposeThermal(page, budget, widthMm);
                    });
                })
                .GeneratePdf(path);
        }
        else
        {
            Document
                .Create(container =>
                {
                    container.Page(page =>
                    {
                        ComposeA4(page, budget);
                    });
                })
                .GeneratePdf(path);
        }

        // Logs the budget number and the path as structured parameters after the file has been
        // written. It is not reached if generation throws.
        _logger.LogInformation("PDF orçamento {N} gerado: {P}", budget.BudgetNumber, path);
        return path;
    }

    // Gera o PDF e abre no Visualizador de PDFs do sistema operacional (caminho rápido sem impressora).
    public void GenerateAndOpen(Budget budget)
    {
        string path = GeneratePdfFile(budget);
        ServiceOrderPdfService.OpenWithDefaultApp(path);
    }

    /// <summary>
    /// Builds the folder under the user's local application data with two fixed subfolders.
    /// Directory.CreateDirectory does nothing when the folder already exists, so calling this
    /// before every write is harmless and guarantees the target exists.
    /// </summary>
    public static string GetDocumentsDirectory()
    {
        string dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PelraLio",
            "Orcamentos"
        );
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// The file name depends only on the budget number, so the same budget always maps to the same
    /// path. For example, budget 42 gives ORC_42.pdf in the documents directory.
    /// </summary>
    public static string GetPdfPath(int budgetNumber)
    {
        return Path.Combine(GetDocumentsDirectory(), $"ORC_{budgetNumber}.pdf");
    }

    // ========================== A4 ==========================

    private static void ComposeA4(PageDescriptor page, Budget b)
    {
        // A4 is about 595 by 842 points. With 36 pt on each side, about 523 pt of width remains
        // for content, and the item table's column widths are shared out of that.
        page.Size(PageSizes.A4);
        page.MarginHorizontal(36, Unit.Point);
        page.MarginVertical(32, Unit.Point);
        page.DefaultTextStyle(x => x.FontSize(10).FontFamily("Inter"));

        // The header holds the shop block on the left and the budget number and dates on the
        // right, with a rule underneath. QuestPDF draws page headers on every page, so long item
        // lists repeat it.
        page.Header().Column(col =>
        {
            col.Item().Row(row =>
            {
                row.RelativeItem().Column(c =>
                {
                    c.Item().Text("ObveNex").Bold().FontSize(18);
                    c.Item().Text("Rua Exemplo, Nº 100").FontSize(8);
                    c.Item().Text("(00) 90000-0000 · @obvenex_loja").FontSize(8);
                });

                // The right block is fixed at 140 pt so the number and dates keep their width, and
                // the shop block takes whatever remains.
                row.ConstantItem(140).AlignRight().Column(c =>
                {
                    c.Item().Text($"ORÇAMENTO Nº {b.BudgetNumber}").Bold().FontSize(14);
                    c.Item().Text($"Data: {b.CreatedAt:dd/MM/yyyy}").FontSize(9);
                    c.Item().Text($"Válido até: {b.ValidUntil:dd/MM/yyyy}").FontSize(9);
                });
            });

            col.Item().PaddingTop(8).LineHorizontal(1);
        });

        page.Content()
            .PaddingTop(12)
            .Column(inner =>
                {
                    inner.Item().Text("DADOS DO CLIENTE").Bold().FontSize(11);

                    // Two equal relative columns with exactly two cells, so name and phone fill a
                    // single row side by side.
                    inner
                        .Item()
                        .PaddingTop(4)
                        .Table(t =>
                        {
                            t.ColumnsDefinition(cd =>
                            {
                                cd.RelativeColumn();
                                cd.RelativeColumn();
                            });

                            t.Cell().Text($"Nome: {b.CustomerName}").FontSize(10);
                            t.Cell().Text($"Telefone: {b.CustomerPhone}").FontSize(10);
                        });

                    // FormatDevice returns an empty string when brand and model are both blank,
                    // and in that case the whole APARELHO section is skipped.
                    string device = FormatDevice(b.DeviceBrand, b.DeviceModel);
                    if (!string.IsNullOrWhiteSpace(device))
                    {
                        inner.Item().PaddingTop(8).Text("APARELHO").Bold().FontSize(11);
                        inner.Item().PaddingTop(4).Text(device).FontSize(10);
                    }

                    if (!string.IsNullOrWhiteSpace(b.ProblemDescription))
                    {
                        inner.Item().PaddingTop(8).Text("PROBLEMA RELATADO").Bold().FontSize(11);
                        inner.Item().PaddingTop(4).Text(b.ProblemDescription).FontSize(10);
                    }

                    inner.Item().PaddingTop(12).Text("ITENS DO ORÇAMENTO").Bold().FontSize(11);
                    inner
                        .Item()
                        .PaddingTop(6)
                        .Table(table =>
                        {
                            // The four constant columns use 40 + 80 + 80 + 80 = 280 pt. The
                            // description column gets the rest of the width, about 523 - 280 = 243
                            // pt on A4.
                            table.ColumnsDefinition(cd =>
                            {
                                cd.RelativeColumn(4);
                                cd.ConstantColumn(40);
                                cd.ConstantColumn(80);
                                cd.ConstantColumn(80);
                                cd.ConstantColumn(80);
                            });

                            // Five header cells match the five defined columns. QuestPDF repeats a
                            // table header when the table continues onto another page.
                            table.Header(h =>
                            {
                                h.Cell()
                                    .BorderBottom(1)
                                    .Padding(4)
                                    .Text("Descrição")
                                    .Bold()
                                    .FontSize(9);
                                h.Cell()
                                    .BorderBottom(1)
                                    .Padding(4)
                                    .AlignCenter()
                                    .Text("Tipo")
                                    .Bold()
                                    .FontSize(9);
                                h.Cell()
                                    .BorderBottom(1)
                                    .Padding(4)
                                    .AlignRight()
                                    .Text("Qtd")
                                    .Bold()
                                    .FontSize(9);
                                h.Cell()
                                    .BorderBottom(1)
                                    .Padding(4)
                                    .AlignRight()
                                    .Text("Valor Unit.")
                                    .Bold()
                                    .FontSize(9);
                                h.Cell()
                                    .BorderBottom(1)
                                    .Padding(4)
                                    .AlignRight()
                                    .Text("Subtotal")
                                    .Bold()
                                    .FontSize(9);
                            });

                            // Each item adds exactly five cells in column order, which keeps every
                            // value under its header. Adding or removing a cell here without
                            // changing the column definitions would shift all later cells. A null
                            // Items list leaves only the header row.
                            if (b.Items is not null)
                            {
                                foreach (BudgetItem item in b.Items)
                                {
                                    // The line subtotal is computed here and is not stored on the
                                    // item. For example, quantity 2 at 35.50 gives 71.00, printed
                                    // as "R$ 71,00".
                                    decimal total = item.Quantity * item.UnitPrice;
                                    table
                                        .Cell()
                                        .BorderBottom(0.5f)
                                        .BorderColor(Colors.Grey.Lighten2)
                                        .Padding(4)
                                        .Text(item.Description)
                                        .FontSize(9);
                                    table
                                        .Cell()
                                        .BorderBottom(0.5f)
                                        .BorderColor(Colors.Grey.Lighten2)
                                        .Padding(4)
                                        .AlignCenter()
                                        .Text(ItemTypeLabel(item.Type))
                                        .FontSize(8);
                                    table
                                        .Cell()
                                        .BorderBottom(0.5f)
                                        .BorderColor(Colors.Grey.Lighten2)
                                        .Padding(4)
                                        .AlignRight()
                                        .Text($"{item.Quantity}")
                                        .FontSize(9);
                                    table
                                        .Cell()
                                        .BorderBottom(0.5f)
                                        .BorderColor(Colors.Grey.Lighten2)
                                        .Padding(4)
                                        .AlignRight()
                                        .Text("R$ " + item.UnitPrice.ToString("N2", PtBr))
                                        .FontSize(9);
                                    table
                                        .Cell()
                                        .BorderBottom(0.5f)
                                        .BorderColor(Colors.Grey.Lighten2)
                                        .Padding(4)
                                        .AlignRight()
                                        .Text("R$ " + total.ToString("N2", PtBr))
                                        .FontSize(9)
                                        .Bold();
                                }
                            }
                        });

                    // The grand total is printed as stored on the budget, and the subtotals above
                    // are not summed in this method.
                    inner
                        .Item()
                        .PaddingTop(8)
                        .AlignRight()
                        .Text("TOTAL: R$ " + b.TotalAmount.ToString("N2", PtBr))
                        .FontSize(14)
                        .Bold();

                    if (!string.IsNullOrWhiteSpace(b.Observations))
                    {
                        inner.Item().PaddingTop(12).Text("OBSERVAÇÕES").Bold().FontSize(11);
                        inner.Item().PaddingTop(4).Text(b.Observations).FontSize(9);
                    }

                    inner
                        .Item()
                        .PaddingTop(24)
                        .Text("Este orçamento é válido por 7 dias úteis a partir da data de emissão.")
                        .FontSize(8)
                        .Italic();

                    // The signature row has two equal-width columns, each with a line and a
                    // caption, pushed 40 pt below the validity note.
                    inner
                        .Item()
                        .PaddingTop(40)
                        .Row(row =>
                        {
                            row.RelativeItem()
                                .Column(c =>
                                {
                                    c.Item().LineHorizontal(0.5f);
                                    c.Item()
                                        .PaddingTop(4)
                                        .AlignCenter()
                                        .Text("Assinatura do cliente")
                                        .FontSize(8);
                                });
                            // An empty 40 pt item that only separates the two signature lines.
                            row.ConstantItem(40);
                            row.RelativeItem()
                                .Column(c =>
                                {
                                    c.Item().LineHorizontal(0.5f);
                                    c.Item()
                                        .PaddingTop(4)
                                        .AlignCenter()
                                        .Text("Assinatura da loja")
                                        .FontSize(8);
                                });
                        });

                    inner
                        .Item()
                        .PaddingTop(16)
                        .AlignCenter()
                        .Text("ObveNex · (00) 90000-0000")
                        .FontSize(8)
                        .Italic();
                });
    }

    // ========================== Térmica ==========================

    private static void ComposeThermal(PageDescriptor page, Budget b, float widthMm)
    {
        // The page width comes from millimetres, for example 80 mm × 2.8346 ≈ 226.8 pt, and 58 mm
        // ≈ 164.4 pt. The horizontal margin of 3 mm is about 8.5 pt per side.
        float widthPt = MmToPt(widthMm);
        // The height is a fixed 5000 pt, about 1.76 m, so a receipt of normal length fits on one
        // long page instead of being split into receipt-sized pages.
        page.Size(widthPt, 5000, Unit.Point);
        page.MarginHorizontal(MmToPt(3), Unit.Point);
        page.MarginVertical(MmToPt(2), Unit.Point);
        page.DefaultTextStyle(x => x.FontSize(8).FontFamily("Inter"));

        page.Content()
            .Column(col =>
            {
                col.Item().AlignCenter().Text("ObveNex").Bold().FontSize(12);
                col.Item().AlignCenter().Text("(00) 90000-0000").FontSize(7);
                Separator(col);

                col.Item()
                    .AlignCenter()
                    .Text($"ORÇAMENTO Nº {b.BudgetNumber}")
                    .Bold()
                    .FontSize(10);
                col.Item()
                    .AlignCenter()
                    .Text($"{b.CreatedAt:dd/MM/yyyy} · Válido: {b.ValidUntil:dd/MM/yyyy}")
                    .FontSize(7);
                Separator(col);

                col.Item().Text($"Cliente: {b.CustomerName}").FontSize(8);
                col.Item().Text($"Tel: {b.CustomerPhone}").FontSize(8);
                string device = FormatDevice(b.DeviceBrand, b.DeviceModel);
                if (!string.IsNullOrWhiteSpace(device))
                {
                    col.Item().Text($"Aparelho: {device}").FontSize(8);
                }

                // The separator is drawn inside each optional block, so an absent problem
                // description or absent observations leave no empty divider behind.
                if (!string.IsNullOrWhiteSpace(b.ProblemDescription))
                {
                    Separator(col);
                    col.Item().Text("PROBLEMA:").Bold().FontSize(7);
                    col.Item().Text(b.ProblemDescription).FontSize(7);
                }

                Separator(col);
                col.Item().Text("ITENS:").Bold().FontSize(8);
                // Each item takes two lines: a bulleted description, then an indented calculation.
                // For example, quantity 2 at 35.50 prints "  2x R$ 35,50 = R$ 71,00".
                if (b.Items is not null)
                {
                    foreach (BudgetItem item in b.Items)
                    {
                        decimal total = item.Quantity * item.UnitPrice;
                        col.Item()
                            .PaddingTop(2)
                            .Text($"• {item.Description}")
                            .FontSize(7);
                        col.Item()
                            .Text($"  {item.Quantity}x R$ {item.UnitPrice.ToString("N2", PtBr)} = R$ {total.ToString("N2", PtBr)}")
                            .FontSize(7);
                    }
                }
                Separator(col);
                col.Item()
                    .AlignCenter()
                    .Text("TOTAL: R$ " + b.TotalAmount.ToString("N2", PtBr))
                    .Bold()
                    .FontSize(11);

                if (!string.IsNullOrWhiteSpace(b.Observations))
                {
                    Separator(col);
                    col.Item().Text($"Obs: {b.Observations}").FontSize(7);
                }

                Separator(col);
                col.Item()
                    .AlignCenter()
                    .Text("Obrigado pela preferência!")
                    .FontSize(7)
                    .Italic();
                // An empty item that adds 3 mm, about 8.5 pt, of blank space after the closing
                // message.
                col.Item().PaddingTop(MmToPt(3));
            });
    }

    /// <summary>
    /// One point is 1/72 inch and one inch is 25.4 mm, so 72 / 25.4 ≈ 2.8346 points per millimetre.
    /// </summary>
    private static float MmToPt(float mm) => mm * 2.8346f;

    /// <summary>
    /// A thin grey rule with 4 pt of space above and below. It is used between every section of the
    /// thermal layout.
    /// </summary>
    private static void Separator(ColumnDescriptor col)
    {
        col.Item()
            .PaddingVertical(4)
            .LineHorizontal(0.5f)
            .LineColor(Colors.Grey.Medium);
    }

    // ========================== Helpers ==========================

    private static string FormatDevice(string? brand, string? model)
    {
        // Trims each part, drops null or blank ones and joins the rest with a single space. For
        // example, (" Moto ", null) gives "Moto", ("A", "B") gives "A B", and two blanks give "".
        IEnumerable<string> parts = new[] { brand?.Trim(), model?.Trim() }
            .Where(s => !string.IsNullOrWhiteSpace(s))!;
        return string.Join(" ", parts);
    }

    /// <summary>
    /// Any enum value without a listed case gets an empty label, so its Tipo cell in the A4 table
    /// stays blank.
    /// </summary>
    private static string ItemTypeLabel(ItemType t) => t switch
    {
        ItemType.Peca => "Peça",
        ItemType.MaoDeObra => "M.O.",
        ItemType.Outro => "Outro",
        _ => "",
    };

    private static void EnsureLicense()
    {
        // Only the call that swaps the flag from 0 to 1 sets the license, so every later call,
        // from any thread, returns without touching the global setting again.
        if (Interlocked.CompareExchange(ref _licenseInitialized, 1, 0) == 0)
        {
            QuestPDF.Settings.License = LicenseType.Community;
        }
    }
}
