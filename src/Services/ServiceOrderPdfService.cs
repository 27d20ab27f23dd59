/*
 * Builds the paperwork for a service order with QuestPDF: a customer-facing warranty term and a
 * store-side order sheet, written as PDFs under a per-user local application data folder and named
 * by order number. GenerateBothPdfFiles reads the print configuration, picks either the A4 or the
 * thermal compose methods, and logs and returns both paths. The generate-and-open methods go
 * through it, while the static helpers resolve paths and pass finished files to the Windows shell
 * to open, reveal or print. Compose methods fill one page each, using shared helpers for the
 * header, separators, key/value rows, checklists, photo grid and tracking QR code. The QuestPDF
 * community license is set once per process, before any document is generated.
 */
using System.Diagnostics;
using System.Globalization;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using QRCoder;
using PelraLio.Models;
using Microsoft.Extensions.Logging;

namespace PelraLio.Services;

/// <summary>
/// Stateless apart from the static license flag and the injected logger, so one instance can serve
/// any number of orders; output paths depend only on the order number.
/// </summary>
public sealed class ServiceOrderPdfService
{
    /// <summary>
    /// Starts at 0 and becomes 1 on the first EnsureLicense call. It is static, so the flag is
    /// shared by every instance in the process.
    /// </summary>
    private static int _licenseInitialized;
    private readonly ILogger<ServiceOrderPdfService> _logger;

    public ServiceOrderPdfService(ILogger<ServiceOrderPdfService> logger)
    {
        _logger = logger;
    }

    /// <summary>Gera Termo (cliente) e Ordem (loja). Layout depende do formato de impressão (A4 ou térmica).
    /// With writeOrdem false only the term is written and the stored order sheet is kept.</summary>
    public (string TermoPath, string OrdemPath) GenerateBothPdfFiles(ServiceOrder order, IReadOnlyList<string>? photoPaths = null, bool writeOrdem = true)
    {
        // Must run before Document.Create/GeneratePdf below. After the first call it returns
        // immediately.
        EnsureLicense();

        // The configuration is read on every call and not cached here, so a format change made
        // between two generations applies to the next one.
        var printConfig = PrintConfigStore.Load();
        // Both paths are resolved even when writeOrdem is false, so the returned OrdemPath and the
        // log line still name the order file, which may be an older copy.
        var termoPath = GetTermoPathForOrderNumber(order.OrderNumber);
        var ordemPath = GetOrdemPathForOrderNumber(order.OrderNumber);

        if (printConfig.PaperFormat == PaperFormat.Thermal)
        {
            // A width of zero or below falls back to 80 mm. For example, 58 stays 58f, while 0 or
            // -1 becomes 80f.
            var widthMm = printConfig.ThermalWidthMm > 0 ? (float)printConfig.ThermalWidthMm : 80f;
            // The thermal order sheet is built without photoPaths, so photos only appear on the A4
            // layout.
            Document.Create(c => c.Page(p => ComposeTermoThermal(p, order, widthMm))).GeneratePdf(termoPath);
            if (writeOrdem)
                Document.Create(c => c.Page(p => ComposeOrdemThermal(p, order, widthMm))).GeneratePdf(ordemPath);
        }
        else
        {
            // In A4 mode only the order sheet receives the photo list. The term never shows
            // photos.
            Document.Create(c => c.Page(p => ComposeTermo(p, order))).GeneratePdf(termoPath);
            if (writeOrdem)
                Document.Create(c => c.Page(p => ComposeOrdem(p, order, photoPaths))).GeneratePdf(ordemPath);
        }

        // OrdemPath is logged whether or not it was written in this call.
        _logger.LogInformation("PDFs OS {N} ({Format}): termo {T}, ordem {O}", order.OrderNumber, printConfig.PaperFormat, termoPath, ordemPath);
        return (termoPath, ordemPath);
    }

    /// <summary>Compatibilidade: gera ambos, retorna caminho da ordem.</summary>
    public string GeneratePdfFile(ServiceOrder order, IReadOnlyList<string>? photoPaths = null) =>
        GenerateBothPdfFiles(order, photoPaths).OrdemPath;

    /// <summary>
    /// Regenerates both files from the current order data, then opens only the order sheet; the
    /// term file is rewritten but not shown.
    /// </summary>
    public void GenerateAndOpen(ServiceOrder order, IReadOnlyList<string>? photoPaths = null)
    {
        var (_, ordemPath) = GenerateBothPdfFiles(order, photoPaths);
        OpenWithDefaultApp(ordemPath);
    }

    public void GenerateAndOpenTermo(ServiceOrder order)
    {
        // Only the term is rewritten, so an order sheet generated with photos keeps them.
        var (termoPath, _) = GenerateBothPdfFiles(order, writeOrdem: false);
        OpenWithDefaultApp(termoPath);
    }

    /// <summary>
    /// Resolves &lt;LocalApplicationData&gt;/PelraLio/OS and creates it on each call.
    /// Directory.CreateDirectory does nothing when the folder already exists, so callers never have
    /// to create it first.
    /// </summary>
    public static string GetDocumentsDirectory()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelraLio", "OS");
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Order 42 maps to OS_42_termo.pdf. The name depends only on the number, so generating again
    /// for the same order targets the same file.
    /// </summary>
    public static string GetTermoPathForOrderNumber(int orderNumber) =>
        Path.Combine(GetDocumentsDirectory(), $"OS_{orderNumber}_termo.pdf");

    /// <summary>
    /// Order 42 maps to OS_42_ordem.pdf in the same folder as its term.
    /// </summary>
    public static string GetOrdemPathForOrderNumber(int orderNumber) =>
        Path.Combine(GetDocumentsDirectory(), $"OS_{orderNumber}_ordem.pdf");

    /// <summary>
    /// Kept as an alias: the "PDF" of an order is its order sheet, not the term.
    /// </summary>
    public static string GetPdfPathForOrderNumber(int orderNumber) => GetOrdemPathForOrderNumber(orderNumber);

    public static void OpenWithDefaultApp(string path)
    {
        // A missing file is ignored silently instead of letting the shell raise an error.
        if (!File.Exists(path))
            return;

        // UseShellExecute must be true so the path opens in the app associated with .pdf instead
        // of being started as an executable; on .NET Core the default is false.
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    public static void OpenFolderSelectFile(string path)
    {
        // When the file is not there, the caller still gets the documents folder opened instead of
        // nothing.
        if (!File.Exists(path))
        {
            OpenDocumentsFolder();
            return;
        }

        // Explorer's /select switch opens the parent folder with the file highlighted. The path is
        // quoted so spaces in the profile path do not split the argument.
        Process.Start(new ProcessStartInfo
        {
            FileName = "explorer.exe",
            Arguments = $"/select,\"{path}\"",
            UseShellExecute = true
        });
    }

    public static void OpenDocumentsFolder()
    {
        // Opening a directory path through the shell shows it in the file manager.
        Process.Start(new ProcessStartInfo(GetDocumentsDirectory()) { UseShellExecute = true });
    }

    /// <summary>Envia o PDF à impressão padrão do Windows (verbo print).</summary>
    public static void TrySendToPrint(string path)
    {
        // Same rule as OpenWithDefaultApp: nothing happens for a path that does not exist.
        if (!File.Exists(path))
            return;
        try
        {
            // The "print" verb asks the handler registered for PDFs to print to the default
            // printer without further prompts from this code.
            Process.Start(new ProcessStartInfo(path) { Verb = "print", UseShellExecute = true });
        }
        catch (Exception)
        {
            // Verbo print pode não estar registrado para o tipo; abre o PDF para impressão manual.
            OpenWithDefaultApp(path);
        }
    }

    private static void EnsureLicense()
    {
        // Interlocked.Exchange writes 1 and returns the old value, so only the first caller sees 0
        // and goes on to set the license.
        if (Interlocked.Exchange(ref _licenseInitialized, 1) != 0)
            return;
        QuestPDF.Settings.License = LicenseType.Community;
    }

    private static string? ResolveLogoPath()
    {
        // The logo is looked up next to the application binaries. Null means "no logo", and
        // CompanyHeader then prints text lines only.
        var full = Path.Combine(AppContext.BaseDirectory, "Assets", "icon-main.png");
        return File.Exists(full) ? full : null;
    }

    /// <summary>
    /// Shared A4 header, top to bottom: optional logo, optional bold title, then four centered
    /// contact lines. The order sheet passes null, so it has no title.
    /// </summary>
    private static void CompanyHeader(ColumnDescriptor col, string? centeredTitle = null)
    {
        var logo = ResolveLogoPath();
        if (logo is not null)
        {
            // The logo is limited to a 46 pt tall box and FitArea scales it to fit while keeping
            // its aspect ratio, so a large image cannot push the content down.
            col.Item().AlignCenter().Height(46).Image(logo).FitArea();
            col.Item().Height(6);
        }

        if (!string.IsNullOrWhiteSpace(centeredTitle))
        {
            col.Item().AlignCenter().Text(centeredTitle).Bold().FontSize(13f);
            col.Item().Height(6);
        }

        col.Item().AlignCenter().Text("Empresa: ObveNex").FontSize(9);
        col.Item().AlignCenter().Text("Contato: (00) 90000-0000").FontSize(9);
        col.Item().AlignCenter().Text("Instagram: @loja_exemplo").FontSize(9);
        col.Item().AlignCenter().Text("Endereço: Rua Exemplo, Nº 100").FontSize(9);
    }

    /// <summary>
    /// Thin grey rule with 4 pt above and below, used between every A4 section.
    /// </summary>
    private static void SeparatorLine(ColumnDescriptor col) =>
        col.Item().PaddingVertical(4).LineHorizontal(0.6f).LineColor(Colors.Grey.Medium);

    /// <summary>Termo para o cliente: cabeçalho, dados, garantia, assinaturas.</summary>
    private static void ComposeTermo(PageDescriptor page, ServiceOrder o)
    {
        // The pt-BR culture fixes the date format (dd/MM/yyyy) no matter which culture the machine
        // uses.
        var pt = CultureInfo.GetCultureInfo("pt-BR");
        // A4 with 36 pt side and 32 pt top/bottom margins; the order sheet uses 28 pt vertically
        // to fit more content.
        page.Size(PageSizes.A4);
        page.MarginHorizontal(36);
        page.MarginVertical(32);
        page.DefaultTextStyle(x => x.FontSize(9f));

        page.Content().Column(col =>
        {
            CompanyHeader(col, "TERMO DE GARANTIA");
            SeparatorLine(col);

            col.Item().AlignCenter().Text("Dados do Cliente:").Bold().FontSize(10f);
            col.Item().Height(4);

            KeyLine(col, "Nome", o.CustomerName, null);
            KeyLine(col, "RG", o.CustomerRg, null);
            // Address and number are combined by KeyLine. For example, "Rua A " and "12" print as
            // "Rua A, Nº 12"; a blank number leaves only "Rua A".
            KeyLine(col, "Endereço / Nº", (o.CustomerAddress ?? "").Trim(), string.IsNullOrWhiteSpace(o.CustomerAddressNumber) ? null : o.CustomerAddressNumber);
            KeyLine(col, "Cidade", o.CustomerCity, null);
            KeyLine(col, "Telefone", o.CustomerPhone, null);

            col.Item().Height(6);
            // Brand and model are joined, then trimmed, so an empty model leaves no trailing
            // space. If both are empty the result is "" and KeyLine prints "—".
            KeyLine(col, "Aparelho", (o.DeviceBrand + " " + o.DeviceModel).Trim(), null);
            KeyLine(col, "Nº de série", o.SerialNumber, null);
            KeyLine(col, "IMEI", o.Imei, null);
            // The second IMEI row is left out entirely when blank, whereas the other rows show
            // "—".
            if (!string.IsNullOrWhiteSpace(o.Imei2))
                KeyLine(col, "IMEI 2", o.Imei2, null);

            col.Item().Height(6);
            SeparatorLine(col);

            col.Item().Text("Garantia dos Serviços Prestados").Bold().FontSize(10f);
            // Text spans share one default style so the company name and the sentence flow as a
            // single wrapped paragraph.
            col.Item().PaddingTop(4).Text(text =>
            {
                text.DefaultTextStyle(x => x.FontSize(8.5f).LineHeight(1.35f));
                text.Span("ObveNex ");
                text.Span("garante os serviços técnicos realizados no equipamento descrito na ordem de serviço, de acordo com os termos abaixo:");
            });

            col.Item().PaddingTop(6).Text("1. Prazo da Garantia:").Bold().FontSize(8.5f);
            col.Item().Text("A garantia dos serviços realizados é de 90 (noventa) dias corridos, contados a partir da data de retirada do aparelho.").FontSize(8.5f).LineHeight(1.35f);

            col.Item().PaddingTop(4).Text("2. Cobertura da Garantia:").Bold().FontSize(8.5f);
            col.Item().Text(text =>
            {
                text.DefaultTextStyle(x => x.FontSize(8.5f).LineHeight(1.35f));
                text.Span("Esta garantia cobre exclusivamente ");
                text.Span("defeitos de fabricação das peças substituídas").Bold();
                text.Span(" e ");
                text.Span("erros técnicos nos serviços prestados").Bold();
                text.Span(".");
            });

            col.Item().PaddingTop(4).Text("3. Perda da Garantia:").Bold().FontSize(8.5f);
            col.Item().Text("A garantia será automaticamente cancelada nos seguintes casos:").FontSize(8.5f).LineHeight(1.35f);
            Bullet(col, "Danos causados por mau uso, queda, umidade ou oxidação do aparelho;");
            Bullet(col, "Intervenção de terceiros não autorizados após o serviço;");
            Bullet(col, "Violação de lacres ou selos de segurança.");

            col.Item().PaddingTop(4).Text("4. Itens não cobertos:").Bold().FontSize(8.5f);
            Bullet(col, "Acessórios (capinhas, películas, cartões, chips, fones, etc.);");
            Bullet(col, "Serviços que não tenham sido executados pela assistência;");
            Bullet(col, "Defeitos pré-existentes ou relatados e recusados pelo cliente.");

            col.Item().PaddingTop(6).Text("Observações importantes:").Bold().FontSize(8.5f);
            Bullet(col, "A garantia não cobre dados armazenados no aparelho. Recomenda-se o backup completo antes da entrega.");
            Bullet(col, "O prazo de garantia não se renova após novo reparo. A mesma garantia segue até o término dos 90 dias da primeira entrega.");
            Bullet(col, "A garantia não cobre problemas diferentes do que foi originalmente consertado.");

            col.Item().PaddingTop(8).Text(text =>
            {
                text.DefaultTextStyle(x => x.FontSize(8.5f).LineHeight(1.35f));
                text.Span("A garantia será válida com apresentação do ");
                text.Span("TERMO DE GARANTIA").Bold();
                text.Span("; sem apresentação deste documento não se validará a garantia.");
            });
            SeparatorLine(col);
            col.Item().Height(12);
            // Two equal-width signature columns separated by a fixed 24 pt gap; the 20 pt top
            // padding leaves room to sign above each line.
            col.Item().Row(r =>
            {
                r.RelativeItem().Column(c =>
                {
                    c.Item().Text("Assinatura da loja:").Bold().FontSize(8.5f);
                    c.Item().PaddingTop(20).LineHorizontal(0.4f).LineColor(Colors.Black);
                });
                r.ConstantItem(24);
                r.RelativeItem().Column(c =>
                {
                    c.Item().Text("Assinatura do cliente:").Bold().FontSize(8.5f);
                    c.Item().PaddingTop(20).LineHorizontal(0.4f).LineColor(Colors.Black);
                });
            });

            // The date is the order's ServiceDate, not the time of printing, so regenerating later
            // shows the same date.
            col.Item().PaddingTop(10).AlignCenter().Text("Data: " + o.ServiceDate.ToString("dd/MM/yyyy", pt)).FontSize(9f);
        });
    }

    /// <summary>
    /// A 14 pt column holds the bullet, and the text wraps in the remaining width, so continuation
    /// lines stay indented under the first word.
    /// </summary>
    private static void Bullet(ColumnDescriptor col, string line)
    {
        col.Item().Row(row =>
        {
            row.ConstantItem(14).Text("•").FontSize(8.5f);
            row.RelativeItem().Text(line).FontSize(8.5f).LineHeight(1.35f);
        });
    }

    /// <summary>Ordem de serviço / laudo para arquivo da loja.</summary>
    private static void ComposeOrdem(PageDescriptor page, ServiceOrder o, IReadOnlyList<string>? photoPaths = null)
    {
        // Order sheet for the store: it repeats the customer block from the term and adds
        // CPF/CNPJ, unlock notes, screen password, checklists, report, payment and clauses.
        var pt = CultureInfo.GetCultureInfo("pt-BR");
        page.Size(PageSizes.A4);
        page.MarginHorizontal(36);
        page.MarginVertical(28);
        page.DefaultTextStyle(x => x.FontSize(9f));

        page.Content().Column(col =>
        {
            CompanyHeader(col, null);
            SeparatorLine(col);

            // Date on the left and the order number right-aligned on the same row; each takes half
            // the width.
            col.Item().Row(r =>
            {
                r.RelativeItem().Text("Data: " + o.ServiceDate.ToString("dd/MM/yyyy", pt)).FontSize(9f);
                r.RelativeItem().AlignRight().Text($"Ordem de Serviço Nº {o.OrderNumber}").Bold().FontSize(11f);
            });
            col.Item().Height(6);
            SeparatorLine(col);

            col.Item().Text("Dados do Cliente:").Bold().FontSize(10f);
            KeyLine(col, "Nome", o.CustomerName, null);
            KeyLine(col, "CPF / CNPJ", o.CustomerDocument, null);
            KeyLine(col, "RG", o.CustomerRg, null);
            KeyLine(col, "Endereço / Nº", (o.CustomerAddress ?? "").Trim(), string.IsNullOrWhiteSpace(o.CustomerAddressNumber) ? null : o.CustomerAddressNumber);
            KeyLine(col, "Cidade", o.CustomerCity, null);
            KeyLine(col, "Telefone", o.CustomerPhone, null);
            col.Item().Height(6);
            SeparatorLine(col);

            col.Item().Text("Dados do Celular:").Bold().FontSize(10f);
            KeyLine(col, "Marca", o.DeviceBrand, null);
            KeyLine(col, "Modelo", o.DeviceModel, null);
            KeyLine(col, "Nº de série", o.SerialNumber, null);
            KeyLine(col, "Desbloqueio / observações", o.UnlockInfo, null);
            KeyLine(col, "IMEI", o.Imei, null);
            if (!string.IsNullOrWhiteSpace(o.Imei2))
                KeyLine(col, "IMEI 2", o.Imei2, null);
            KeyLine(col, "Senha tela", o.ScreenPassword, null);
            col.Item().Height(6);
            SeparatorLine(col);

            col.Item().Text("Condição do aparelho na entrada:").Bold().FontSize(10f);
            // All condition checks are printed as one wrapped line at 7.8 pt so ten-plus items fit
            // in little vertical space.
            col.Item().PaddingTop(2).Text(ConditionChecklistLine(o)).FontSize(7.8f).LineHeight(1.25f);
            if (!string.IsNullOrWhiteSpace(o.PhysicalCondition))
                col.Item().PaddingTop(2).Text("Estado físico: " + o.PhysicalCondition.Trim()).Italic().FontSize(8f).LineHeight(1.25f);
            col.Item().Height(4);
            col.Item().Text("Teste funcional:").Bold().FontSize(10f);
            col.Item().PaddingTop(2).Text(FunctionalChecklistLine(o)).FontSize(7.8f).LineHeight(1.25f);
            col.Item().Height(4);
            // The accessories row and its spacer appear only when something was recorded.
            if (!string.IsNullOrWhiteSpace(o.AccessoriesReceived))
            {
                KeyLine(col, "Acessórios entregues", o.AccessoriesReceived, null);
                col.Item().Height(4);
            }
            // The three report fields always appear; a blank field prints "—" so the reader can
            // see it was left empty on purpose.
            KeyLineMultiline(col, "Problema relatado pelo cliente", o.ProblemReported);
            KeyLineMultiline(col, "Problema encontrado", o.ProblemFound);
            KeyLineMultiline(col, "Serviço realizado", o.ServicePerformed);
            SeparatorLine(col);

            col.Item().Text("Pagamento").Bold().FontSize(10f);
            // AutoItem boxes take only the width of their text. The relative item takes the rest
            // and right-aligns the total. With pt-BR and N2, 1234.5 prints as "1.234,50".
            col.Item().Row(r =>
            {
                r.AutoItem().Text(Mark(o.PayCash) + " Dinheiro  ").FontSize(9f);
                r.AutoItem().Text(Mark(o.PayCard) + " Cartão  ").FontSize(9f);
                r.AutoItem().Text(Mark(o.PayPix) + " Pix  ").FontSize(9f);
                r.RelativeItem().AlignRight().Text("Total R$ " + o.TotalAmount.ToString("N2", pt)).SemiBold().FontSize(9f);
            });

            col.Item().Height(6);
            SeparatorLine(col);
            col.Item().Text("Observação:").Bold().FontSize(10f);
            // A blank observation still gets its heading and a "—" line.
            var obs = string.IsNullOrWhiteSpace(o.Observations) ? "—" : o.Observations.Trim();
            col.Item().Text(obs).FontSize(8.5f).LineHeight(1.3f);
            col.Item().PaddingTop(8).Text("Ao deixar o celular para reparo, retire cartão de memória, chip da operadora e capinha. Não nos responsabilizamos por esses itens deixados na assistência.").Italic().FontSize(8f).LineHeight(1.35f);

            col.Item().PaddingTop(6).Text("Cláusula de Retirada e Abandono:").Bold().FontSize(8.5f);
            col.Item().Text("O cliente se compromete a retirar o equipamento em até 30 dias após o aviso de conclusão do serviço. Após esse prazo, será cobrada uma taxa de R$ 0,25 por dia referente a armazenamento. Equipamentos não retirados em até 90 dias serão considerados abandonados, podendo ser descartados, doados ou vendidos para cobrir custos de manutenção e armazenamento, conforme Art. 1.275, III do Código Civil.").FontSize(8f).LineHeight(1.35f);

            col.Item().PaddingTop(6).Text("AVISO IMPORTANTE:").Bold().FontSize(9f);
            col.Item().Text("Para a retirada do celular, é obrigatória a apresentação da ORDEM DE SERVIÇO. Além disso, o aparelho só poderá ser retirado mediante o PAGAMENTO TOTAL do valor acordado. Sem o cumprimento dessas condições, não será possível entregar o aparelho. Agradecemos a compreensão.").FontSize(8f).LineHeight(1.35f);
            SeparatorLine(col);

            col.Item().Text("Declaro que conferi a condição do aparelho conforme descrito acima e concordo com os termos desta ordem de serviço.").Italic().FontSize(8f).LineHeight(1.3f);

            col.Item().PaddingTop(10).AlignCenter().Text("ObveNex Assistência Técnica").SemiBold().FontSize(10f);

            col.Item().Height(12);
            col.Item().Row(r =>
            {
                r.RelativeItem().Column(c =>
                {
                    c.Item().Text("Assinatura da loja:").Bold().FontSize(8.5f);
                    c.Item().PaddingTop(18).LineHorizontal(0.4f).LineColor(Colors.Black);
                });
                r.ConstantItem(20);
                r.RelativeItem().Column(c =>
                {
                    c.Item().Text("Assinatura do Cliente:").Bold().FontSize(8.5f);
                    c.Item().Text("(confirma estado do aparelho)").Italic().FontSize(7f);
                    c.Item().PaddingTop(14).LineHorizontal(0.4f).LineColor(Colors.Black);
                });
            });

            // Photos and the QR code go last, after the signatures; each adds nothing when it has
            // no data.
            ComposePhotoGrid(col, photoPaths);
            ComposeTrackingQrCode(col, o);
        });
    }

    /// <summary>
    /// Shared by both checklists and both payment layouts, so A4 and thermal mark boxes the same
    /// way.
    /// </summary>
    private static string Mark(bool on) => on ? "[X]" : "[ ]";

    private static string ConditionChecklistLine(ServiceOrder o)
    {
        // Array order is print order. Items are joined with three spaces, for example "[X] Vidro
        // trincado   [ ] Display queimado   ...".
        var items = new (string Label, bool Value)[]
        {
            ("Vidro trincado", o.ChkCrackedGlass),
            ("Display queimado", o.ChkBurnedDisplay),
            ("Bateria inchada", o.ChkSwollenBattery),
            ("Sem tampa/avarias", o.ChkNoBackCover)
        };
        return string.Join("   ", items.Select(i => $"{Mark(i.Value)} {i.Label}"));
    }

    private static string FunctionalChecklistLine(ServiceOrder o)
    {
        // Same format as the condition line; these ten flags come from the functional test.
        var items = new (string Label, bool Value)[]
        {
            ("Não liga", o.ChkNoPower),
            ("Não carrega", o.ChkNoCharge),
            ("Sem áudio", o.ChkNoAudio),
            ("Sem rede", o.ChkNoNetwork),
            ("Wi‑Fi", o.ChkWifi),
            ("Bluetooth", o.ChkBluetooth),
            ("Câmera", o.ChkCamera),
            ("Touch", o.ChkTouch),
            ("Sensores", o.ChkSensors),
            ("Microfone", o.ChkMicrophone)
        };
        return string.Join("   ", items.Select(i => $"{Mark(i.Value)} {i.Label}"));
    }

    /// <summary>
    /// Prints a label in a fixed 118 pt column and the value beside it. A blank value becomes "—".
    /// A non-blank extra is appended as ", Nº x", so a blank address with number 12 prints "—, Nº
    /// 12".
    /// </summary>
    private static void KeyLine(ColumnDescriptor col, string label, string value, string? valueExtra = null)
    {
        var v = string.IsNullOrWhiteSpace(value) ? "—" : value.Trim();
        if (!string.IsNullOrWhiteSpace(valueExtra))
            v = v + ", Nº " + valueExtra.Trim();
        col.Item().Row(row =>
        {
            row.ConstantItem(118).Text(label + ":").SemiBold();
            row.RelativeItem().Text(v);
        });
    }

    private static void ComposePhotoGrid(ColumnDescriptor col, IReadOnlyList<string>? photoPaths)
    {
        // Paths whose files do not exist are dropped before counting, then at most the first six
        // are kept. A null list, or one with no existing files, adds nothing, not even the
        // heading.
        var validPaths = photoPaths?.Where(File.Exists).Take(6).ToList();
        if (validPaths is null or { Count: 0 })
            return;

        SeparatorLine(col);
        col.Item().Text("Fotos do aparelho na entrada:").Bold().FontSize(10f);
        col.Item().Height(4);

        // Lays photos out three per row. For example, five photos give a row of three, then a row
        // of two plus one empty slot.
        for (int i = 0; i < validPaths.Count; i += 3)
        {
            var batch = validPaths.Skip(i).Take(3).ToList();
            col.Item().Row(r =>
            {
                foreach (var path in batch)
                {
                    // Each photo gets 2 pt padding and a 100 pt tall box, and FitArea scales it
                    // into that box.
                    r.RelativeItem().Padding(2).Height(100).Image(path).FitArea();
                }
                // Fill remaining slots to keep consistent width
                for (int j = batch.Count; j < 3; j++)
                    r.RelativeItem();
            });
        }
        col.Item().Height(4);
    }

    private static void ComposeTrackingQrCode(ColumnDescriptor col, ServiceOrder o)
    {
        // The QR block is added only when the order has a token and a tracking server URL is
        // configured; otherwise the sheet ends at the photos.
        if (string.IsNullOrWhiteSpace(o.TrackingToken) || string.IsNullOrWhiteSpace(CompanyInfo.TrackingServerUrl))
            return;
        // The link is the server URL, then "/os/", then the token, with no encoding or slash
        // handling applied here.
        var url = CompanyInfo.TrackingServerUrl + "/os/" + o.TrackingToken;
        try
        {
            using var qrGenerator = new QRCodeGenerator();
            // Error correction level M. GetGraphic(8) draws 8 pixels per module, and the PNG is
            // later scaled into the 72 pt column.
            using var qrCodeData = qrGenerator.CreateQrCode(url, QRCodeGenerator.ECCLevel.M);
            using var qrCode = new PngByteQRCode(qrCodeData);
            var qrBytes = qrCode.GetGraphic(8);

            // The separator and row are added only after the PNG bytes exist, so a QR encoding
            // failure leaves no empty section behind.
            SeparatorLine(col);
            col.Item().PaddingTop(6).Row(r =>
            {
                // A 72 pt fixed column for the code, a 12 pt gap, then the explanation and the
                // plain URL vertically centered beside it.
                r.ConstantItem(72).Image(qrBytes).FitArea();
                r.ConstantItem(12);
                r.RelativeItem().AlignMiddle().Column(c =>
                {
                    c.Item().Text("Acompanhe o status do seu serviço").Bold().FontSize(9f);
                    c.Item().PaddingTop(2).Text("Escaneie o QR Code ao lado com a câmera do celular para ver o andamento da sua ordem de serviço em tempo real.").FontSize(8f).LineHeight(1.3f);
                    c.Item().PaddingTop(3).Text(url).FontSize(7f).FontColor(Colors.Grey.Darken1);
                });
            });
        }
        catch
        {
            // Falha silenciosa: se QRCoder falhar, mantém o PDF funcional sem o QR.
        }
    }

    /// <summary>
    /// Unlike KeyLine, the label sits on its own line and the value wraps across the full width
    /// below it, which suits long free text.
    /// </summary>
    private static void KeyLineMultiline(ColumnDescriptor col, string label, string value)
    {
        var v = string.IsNullOrWhiteSpace(value) ? "—" : value.Trim();
        col.Item().PaddingTop(3).Text(label + ":").SemiBold().FontSize(9f);
        col.Item().Text(v).FontSize(8.5f).LineHeight(1.25f);
    }

    /// <summary>
    /// Converts millimetres to PDF points (72 per inch, 25.4 mm per inch). For example, 80 mm gives
    /// about 226.8 pt and 4 mm about 11.3 pt.
    /// </summary>
    private static float MmToPt(float mm) => mm * 2.8346f;

    /// <summary>
    /// A fixed run of box-drawing characters at 6 pt; its length is not matched to the paper width.
    /// </summary>
    private static void ThermalSeparator(ColumnDescriptor col) =>
        col.Item().PaddingVertical(2).Text("─────────────────────────────").FontSize(6f).FontColor(Colors.Grey.Medium);

    /// <summary>
    /// Label and value share one text flow at 7 pt, so on narrow paper the value wraps under the
    /// label instead of using a fixed label column. Blank values print "—".
    /// </summary>
    private static void ThermalKeyLine(ColumnDescriptor col, string label, string value, string? extra = null)
    {
        var v = string.IsNullOrWhiteSpace(value) ? "—" : value.Trim();
        if (!string.IsNullOrWhiteSpace(extra)) v = v + ", Nº " + extra.Trim();
        col.Item().Text(text =>
        {
            text.Span(label + ": ").SemiBold().FontSize(7f);
            text.Span(v).FontSize(7f);
        });
    }

    /// <summary>
    /// One checkbox per line, since a joined line would wrap badly at thermal widths.
    /// </summary>
    private static void ThermalCheckItem(ColumnDescriptor col, string label, bool on) =>
        col.Item().Text((on ? "[X]" : "[ ]") + " " + label).FontSize(6.5f);

    /// <summary>
    /// Thermal header without the logo or social line, at 6–8 pt.
    /// </summary>
    private static void CompanyHeaderThermal(ColumnDescriptor col)
    {
        col.Item().AlignCenter().Text("ObveNex").Bold().FontSize(8f);
        col.Item().AlignCenter().Text("(00) 90000-0000").FontSize(6.5f);
        col.Item().AlignCenter().Text("Rua Exemplo, Nº 100").FontSize(6f).LineHeight(1.2f);
    }

    /// <summary>
    /// Condensed warranty term for roll paper. The width comes from widthMm; with 80 mm and 4 mm
    /// side margins the usable width is 72 mm, about 204 pt.
    /// </summary>
    private static void ComposeTermoThermal(PageDescriptor page, ServiceOrder o, float widthMm)
    {
        var pt = CultureInfo.GetCultureInfo("pt-BR");
        const float marginMm = 4f;
        const float heightPt = 5000f; // altura grande; impressoras térmicas cortam na prática (rolo contínuo)
        var w = MmToPt(widthMm);
        page.Size(new PageSize(w, heightPt));
        page.MarginHorizontal(MmToPt(marginMm));
        page.MarginVertical(MmToPt(3f));
        page.DefaultTextStyle(x => x.FontSize(7f));

        page.Content().Column(col =>
        {
            CompanyHeaderThermal(col);
            col.Item().AlignCenter().PaddingTop(3).Text("TERMO DE GARANTIA").Bold().FontSize(9f);
            ThermalSeparator(col);

            ThermalKeyLine(col, "Nome", o.CustomerName);
            ThermalKeyLine(col, "RG", o.CustomerRg);
            ThermalKeyLine(col, "Telefone", o.CustomerPhone);
            ThermalKeyLine(col, "Aparelho", (o.DeviceBrand + " " + o.DeviceModel).Trim());
            ThermalKeyLine(col, "IMEI", o.Imei);
            if (!string.IsNullOrWhiteSpace(o.Imei2)) ThermalKeyLine(col, "IMEI 2", o.Imei2);
            ThermalSeparator(col);

            // A short form of the A4 warranty clauses, at 6.5–7 pt.
            col.Item().Text("Garantia: 90 dias corridos a partir da retirada.").FontSize(7f).LineHeight(1.2f);
            col.Item().PaddingTop(2).Text("Cobre defeitos de peças substituídas e erros técnicos.").FontSize(6.5f).LineHeight(1.2f);
            col.Item().PaddingTop(2).Text("Perda da garantia: mau uso, queda, umidade, intervenção de terceiros.").FontSize(6.5f).LineHeight(1.2f);
            col.Item().PaddingTop(2).Text("Não cobre acessórios, dados ou defeitos pré-existentes.").FontSize(6.5f).LineHeight(1.2f);
            col.Item().PaddingTop(2).Text("Apresentação deste termo é obrigatória.").FontSize(6.5f).Bold().LineHeight(1.2f);
            ThermalSeparator(col);

            col.Item().PaddingTop(4).Text("Assinatura loja: ___________________").FontSize(7f);
            col.Item().PaddingTop(6).Text("Assinatura cliente: ___________________").FontSize(7f);
            col.Item().PaddingTop(4).AlignCenter().Text("Data: " + o.ServiceDate.ToString("dd/MM/yyyy", pt)).FontSize(7f);
            // 5 mm of blank space after the last line leaves room before the tear-off or cut.
            col.Item().Height(MmToPt(5f));
        });
    }

    /// <summary>
    /// Thermal order sheet. It follows the A4 section order, but uses stacked single-line items and
    /// leaves out photos and the long clauses.
    /// </summary>
    private static void ComposeOrdemThermal(PageDescriptor page, ServiceOrder o, float widthMm)
    {
        var pt = CultureInfo.GetCultureInfo("pt-BR");
        const float marginMm = 4f;
        const float heightPt = 5000f; // altura grande; impressoras térmicas cortam na prática (rolo contínuo)
        var w = MmToPt(widthMm);
        page.Size(new PageSize(w, heightPt));
        page.MarginHorizontal(MmToPt(marginMm));
        page.MarginVertical(MmToPt(3f));
        page.DefaultTextStyle(x => x.FontSize(7f));

        page.Content().Column(col =>
        {
            CompanyHeaderThermal(col);
            ThermalSeparator(col);
            col.Item().Row(r =>
            {
                r.RelativeItem().Text("Data: " + o.ServiceDate.ToString("dd/MM/yyyy", pt)).FontSize(7f);
                r.RelativeItem().AlignRight().Text($"OS Nº {o.OrderNumber}").Bold().FontSize(8f);
            });
            ThermalSeparator(col);

            col.Item().Text("CLIENTE").Bold().FontSize(8f);
            ThermalKeyLine(col, "Nome", o.CustomerName);
            ThermalKeyLine(col, "CPF", o.CustomerDocument);
            ThermalKeyLine(col, "RG", o.CustomerRg);
            // The address is passed untrimmed; ThermalKeyLine trims it and appends the number when
            // it is non-blank.
            ThermalKeyLine(col, "End", o.CustomerAddress, string.IsNullOrWhiteSpace(o.CustomerAddressNumber) ? null : o.CustomerAddressNumber);
            ThermalKeyLine(col, "Cidade", o.CustomerCity);
            ThermalKeyLine(col, "Tel", o.CustomerPhone);
            ThermalSeparator(col);

            col.Item().Text("APARELHO").Bold().FontSize(8f);
            ThermalKeyLine(col, "Marca", o.DeviceBrand);
            ThermalKeyLine(col, "Modelo", o.DeviceModel);
            ThermalKeyLine(col, "Série", o.SerialNumber);
            ThermalKeyLine(col, "IMEI", o.Imei);
            if (!string.IsNullOrWhiteSpace(o.Imei2)) ThermalKeyLine(col, "IMEI 2", o.Imei2);
            ThermalKeyLine(col, "Senha", o.ScreenPassword);
            ThermalSeparator(col);

            col.Item().Text("CONDIÇÃO").Bold().FontSize(8f);
            // Same flags and order as ConditionChecklistLine, one per line.
            ThermalCheckItem(col, "Vidro trincado", o.ChkCrackedGlass);
            ThermalCheckItem(col, "Display queimado", o.ChkBurnedDisplay);
            ThermalCheckItem(col, "Bateria inchada", o.ChkSwollenBattery);
            ThermalCheckItem(col, "Sem tampa/avarias", o.ChkNoBackCover);
            if (!string.IsNullOrWhiteSpace(o.PhysicalCondition))
                col.Item().Text("Estado: " + o.PhysicalCondition.Trim()).Italic().FontSize(6.5f).LineHeight(1.2f);
            col.Item().PaddingTop(2).Text("TESTE FUNCIONAL").Bold().FontSize(8f);
            ThermalCheckItem(col, "Não liga", o.ChkNoPower);
            ThermalCheckItem(col, "Não carrega", o.ChkNoCharge);
            ThermalCheckItem(col, "Sem áudio", o.ChkNoAudio);
            ThermalCheckItem(col, "Sem rede", o.ChkNoNetwork);
            ThermalCheckItem(col, "Wi-Fi", o.ChkWifi);
            ThermalCheckItem(col, "Bluetooth", o.ChkBluetooth);
            ThermalCheckItem(col, "Câmera", o.ChkCamera);
            ThermalCheckItem(col, "Touch", o.ChkTouch);
            ThermalCheckItem(col, "Sensores", o.ChkSensors);
            ThermalCheckItem(col, "Microfone", o.ChkMicrophone);
            if (!string.IsNullOrWhiteSpace(o.AccessoriesReceived))
            {
                ThermalSeparator(col);
                ThermalKeyLine(col, "Acessórios", o.AccessoriesReceived);
            }
            ThermalSeparator(col);

            col.Item().Text("LAUDO").Bold().FontSize(8f);
            // Unlike the A4 sheet, blank report fields are left out here instead of printing "—".
            if (!string.IsNullOrWhiteSpace(o.ProblemReported))
                col.Item().Text("Relatado: " + o.ProblemReported.Trim()).FontSize(7f).LineHeight(1.2f);
            if (!string.IsNullOrWhiteSpace(o.ProblemFound))
                col.Item().Text("Encontrado: " + o.ProblemFound.Trim()).FontSize(7f).LineHeight(1.2f);
            if (!string.IsNullOrWhiteSpace(o.ServicePerformed))
                col.Item().Text("Serviço: " + o.ServicePerformed.Trim()).FontSize(7f).LineHeight(1.2f);
            ThermalSeparator(col);

            col.Item().Text("PAGAMENTO").Bold().FontSize(8f);
            col.Item().Text($"{Mark(o.PayCash)} Dinheiro  {Mark(o.PayCard)} Cartão  {Mark(o.PayPix)} Pix").FontSize(7f);
            col.Item().Text("Total: R$ " + o.TotalAmount.ToString("N2", pt)).SemiBold().FontSize(8f);
            ThermalSeparator(col);

            // Observations, and their separator, appear only when non-blank.
            var obs = string.IsNullOrWhiteSpace(o.Observations) ? null : o.Observations.Trim();
            if (obs is not null)
            {
                col.Item().Text("Obs: " + obs).FontSize(6.5f).LineHeight(1.2f);
                ThermalSeparator(col);
            }
            col.Item().Text("Retire em 30 dias. Após 90 dias o aparelho será considerado abandonado (Art. 1.275 CC).").FontSize(6f).LineHeight(1.15f);
            col.Item().PaddingTop(2).Text("Retirada requer esta OS + pagamento total.").Bold().FontSize(6f).LineHeight(1.15f);
            ThermalSeparator(col);

            col.Item().PaddingTop(3).Text("Assinatura loja: _______________").FontSize(7f);
            col.Item().PaddingTop(5).Text("Assinatura cliente: _______________").FontSize(7f);

            // The QR code comes before the final 5 mm spacer so that blank space stays last on the
            // roll.
            ComposeTrackingQrCodeThermal(col, o);
            col.Item().Height(MmToPt(5f));
        });
    }

    /// <summary>
    /// Thermal version of the tracking QR code with the same conditions and URL. Any failure is
    /// swallowed, so the sheet is still produced without the code.
    /// </summary>
    private static void ComposeTrackingQrCodeThermal(ColumnDescriptor col, ServiceOrder o)
    {
        if (string.IsNullOrWhiteSpace(o.TrackingToken) || string.IsNullOrWhiteSpace(CompanyInfo.TrackingServerUrl))
            return;

        var url = CompanyInfo.TrackingServerUrl + "/os/" + o.TrackingToken;
        try
        {
            using var qrGenerator = new QRCodeGenerator();
            using var qrCodeData = qrGenerator.CreateQrCode(url, QRCodeGenerator.ECCLevel.M);
            using var qrCode = new PngByteQRCode(qrCodeData);
            // 4 pixels per module is enough here, because the image is scaled into a 22 mm (about
            // 62.4 pt) tall centered box.
            var qrBytes = qrCode.GetGraphic(4);

            ThermalSeparator(col);
            col.Item().AlignCenter().Height(MmToPt(22f)).Image(qrBytes).FitArea();
            col.Item().AlignCenter().Text("Acompanhe seu serviço").Bold().FontSize(7f);
            col.Item().AlignCenter().Text(url).FontSize(5.5f).FontColor(Colors.Grey.Darken1);
        }
        catch { }
    }
}
