/*
 * Drives the service-order screen, switching between a paged list, a read-only view of one order
 * and an edit form hosted by the shared Editor. Loads and searches fill _allOrders under
 * _loadGate, and ApplyFilterAndPagination then derives the status metrics, the status and text
 * filters and the current page into Orders on the UI thread. SetMode sets the three mode flags,
 * clears the list error and rebuilds the breadcrumb, so callers prepare ViewingOrder or the Editor
 * before calling it. PDF, print, folder and WhatsApp actions exist once for list rows and once for
 * the open form, and errors go to the matching status area.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using FluentAvalonia.UI.Controls;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using PelraLio.Models;
using PelraLio.Services;

namespace PelraLio.ViewModels;

public class OrdersViewModel : ViewModelBase, IResettableView
{
    /// <summary>
    /// Screen states; SetMode makes exactly one of IsListMode, IsViewMode and IsFormMode true for
    /// the chosen value.
    /// </summary>
    private enum ViewMode
    {
        List,
        View,
        Form
    }

    /// <summary>
    /// Rows per page. With 45 matching orders TotalPages is ceil(45/20) = 3, and page 3 shows rows
    /// 41 to 45.
    /// </summary>
    private const int PageSize = 20;
    private readonly IServiceOrderService _orderService;
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<OrdersViewModel> _logger;
    /// <summary>
    /// Admits one load or search at a time. Both callers use WaitAsync(0), so a call made while
    /// another runs returns at once and is dropped, not queued.
    /// </summary>
    private readonly SemaphoreSlim _loadGate = new(1, 1);

    /// <summary>
    /// Every order from the last load or search, sorted by descending order number; the metrics,
    /// filters and pages are all computed from this list.
    /// </summary>
    private List<ServiceOrder> _allOrders = [];

    [Reactive] public string Breadcrumb { get; set; }
    [Reactive] public bool IsListMode { get; private set; }
    [Reactive] public bool IsViewMode { get; private set; }
    [Reactive] public bool IsFormMode { get; private set; }
    [Reactive] public ServiceOrder? ViewingOrder { get; set; }

    [Reactive]
    public string SearchTerm
    {
        get;
        set;
    }

    [Reactive]
    public bool IsLoading
    {
        get;
        set;
    }

    [Reactive]
    public string ListErrorMessage
    {
        get;
        set;
    }

    [Reactive]
    public bool ListHasError
    {
        get;
        set;
    }

    /// <summary>
    /// Index 0 means no status filter. Any higher index n is cast to OrderStatus value n - 1, so
    /// index 2 keeps orders whose status is (OrderStatus)1.
    /// </summary>
    [Reactive]
    public int StatusFilterIndex
    {
        get;
        set;
    }

    /// <summary>
    /// One-based page number. ApplyFilterAndPagination clamps it to 1..TotalPages, so the page
    /// commands can step it without bounds checks.
    /// </summary>
    [Reactive]
    public int CurrentPage
    {
        get;
        set;
    }

    [Reactive]
    public int TotalPages
    {
        get;
        set;
    }

    [Reactive]
    public string PageInfo
    {
        get;
        set;
    }

    [Reactive]
    public bool CanGoNext
    {
        get;
        set;
    }

    [Reactive]
    public bool CanGoPrev
    {
        get;
        set;
    }

    /// <summary>
    /// The four status counts and MetricReceita are taken over all of _allOrders and ignore the
    /// status and text filters; after a search they count only the search results.
    /// </summary>
    [Reactive]
    public int MetricAbertos
    {
        get;
        set;
    }

    [Reactive]
    public int MetricEmAndamento
    {
        get;
        set;
    }

    [Reactive]
    public int MetricFinalizados
    {
        get;
        set;
    }

    [Reactive]
    public int MetricCancelados
    {
        get;
        set;
    }

    /// <summary>
    /// Sum of TotalAmount over finished orders, in pt-BR N2 format, so 1234.5 becomes "R$
    /// 1.234,50".
    /// </summary>
    [Reactive]
    public string MetricReceita
    {
        get;
        set;
    }

    public string Title => "Ordens de Serviço";

    public ObservableCollection<ServiceOrder> Orders { get; }

    /// <summary>
    /// One editor instance serves both new and existing orders; its EditingDatabaseId decides the
    /// breadcrumb text and whether the form PDF commands act.
    /// </summary>
    public ServiceOrderEditorViewModel Editor { get; }

    public ReactiveCommand<Unit, Unit> RefreshCommand { get; }
    public ReactiveCommand<Unit, Unit> ClearFilterCommand { get; }
    public ReactiveCommand<Unit, Unit> SearchCommand { get; }
    public ReactiveCommand<Unit, Unit> StatusFilterCommand { get; }
    public ReactiveCommand<Unit, Unit> NextPageCommand { get; }
    public ReactiveCommand<Unit, Unit> PrevPageCommand { get; }
    public ReactiveCommand<Unit, Unit> NewOrderCommand { get; }
    public ReactiveCommand<Unit, Unit> BackToListCommand { get; }
    public ReactiveCommand<Unit, Unit> SaveOrderCommand { get; }
    public ReactiveCommand<ServiceOrder, Unit> ViewOrderCommand { get; }
    public ReactiveCommand<ServiceOrder, Unit> EditOrderCommand { get; }
    public ReactiveCommand<Unit, Unit> EditFromViewCommand { get; }
    public ReactiveCommand<ServiceOrder, Unit> OpenOrderPdfCommand { get; }
    public ReactiveCommand<ServiceOrder, Unit> OpenOrderTermoPdfCommand { get; }
    public ReactiveCommand<ServiceOrder, Unit> PrintOrderPdfCommand { get; }
    public ReactiveCommand<ServiceOrder, Unit> RevealOrderPdfCommand { get; }
    public ReactiveCommand<ServiceOrder, Unit> SendWhatsAppCommand { get; }
    public ReactiveCommand<Unit, Unit> OpenDocumentsFolderCommand { get; }

    public ReactiveCommand<Unit, Unit> FormOpenPdfCommand { get; }
    public ReactiveCommand<Unit, Unit> FormOpenTermoPdfCommand { get; }
    public ReactiveCommand<Unit, Unit> FormPrintPdfCommand { get; }
    public ReactiveCommand<Unit, Unit> FormRevealPdfCommand { get; }

    public OrdersViewModel(ILogger<OrdersViewModel> logger, IServiceProvider serviceProvider)
    {
        Breadcrumb = string.Empty;
        IsListMode = true;
        SearchTerm = string.Empty;
        ListErrorMessage = string.Empty;
        CurrentPage = 1;
        TotalPages = 1;
        PageInfo = string.Empty;
        MetricReceita = "R$ 0,00";
        Orders = [];
        _logger = logger;
        _serviceProvider = serviceProvider;
        // GetService returns null when the service is not registered, so each method that uses
        // _orderService checks it first.
        _orderService = serviceProvider.GetService<IServiceOrderService>();
        Editor = ActivatorUtilities.CreateInstance<ServiceOrderEditorViewModel>(serviceProvider);

        RefreshCommand = ReactiveCommand.CreateFromTask(LoadOrdersAsync);
        ClearFilterCommand = ReactiveCommand.CreateFromTask(ClearFilterAsync);
        SearchCommand = ReactiveCommand.CreateFromTask(SearchAsync);
        StatusFilterCommand = ReactiveCommand.Create(() =>
        {
            CurrentPage = 1;
            ApplyFilterAndPagination();
        });
        // NextPage and PrevPage are enabled only while CanGoNext and CanGoPrev are true, and both
        // values are recomputed on every filter pass.
        NextPageCommand = ReactiveCommand.Create(() =>
        {
            CurrentPage++;
            ApplyFilterAndPagination();
        }, this.WhenAnyValue(x => x.CanGoNext));
        PrevPageCommand = ReactiveCommand.Create(() =>
        {
            CurrentPage--;
            ApplyFilterAndPagination();
        }, this.WhenAnyValue(x => x.CanGoPrev));
        NewOrderCommand = ReactiveCommand.CreateFromTask(StartNewOrderAsync);
        BackToListCommand = ReactiveCommand.CreateFromTask(ReturnToListAsync);
        SaveOrderCommand = ReactiveCommand.CreateFromTask(SaveAndReturnAsync);
        ViewOrderCommand = ReactiveCommand.CreateFromTask<ServiceOrder>(ViewOrderAsync);
        EditOrderCommand = ReactiveCommand.CreateFromTask<ServiceOrder>(EditOrderAsync);
        EditFromViewCommand = ReactiveCommand.CreateFromTask(EditFromViewAsync);
        OpenOrderPdfCommand = ReactiveCommand.CreateFromTask<ServiceOrder>(OpenOrderPdfAsync);
        OpenOrderTermoPdfCommand = ReactiveCommand.CreateFromTask<ServiceOrder>(OpenOrderTermoPdfAsync);
        PrintOrderPdfCommand = ReactiveCommand.CreateFromTask<ServiceOrder>(PrintOrderPdfAsync);
        RevealOrderPdfCommand = ReactiveCommand.CreateFromTask<ServiceOrder>(RevealOrderPdfAsync);
        SendWhatsAppCommand = ReactiveCommand.Create<ServiceOrder>(order =>
        {
            if (order != null) WhatsAppService.SendOrderStatusMessage(order);
        });
        OpenDocumentsFolderCommand = ReactiveCommand.Create(OpenDocumentsFolder);

        FormOpenPdfCommand = ReactiveCommand.CreateFromTask(OpenPdfFromEditorAsync);
        FormOpenTermoPdfCommand = ReactiveCommand.CreateFromTask(OpenTermoPdfFromEditorAsync);
        FormPrintPdfCommand = ReactiveCommand.CreateFromTask(PrintPdfFromEditorAsync);
        FormRevealPdfCommand = ReactiveCommand.CreateFromTask(RevealPdfFromEditorAsync);

        // WhenAnyValue emits the current value on subscribe, so this runs once during construction
        // with an empty list, giving one page and the "no orders" text before the first load ends.
        this.WhenAnyValue(x => x.StatusFilterIndex).Subscribe(_ =>
        {
            CurrentPage = 1;
            ApplyFilterAndPagination();
        });

        // Starts the first load without awaiting it; LoadOrdersAsync catches its own exceptions
        // and shows them as a list error.
        _ = LoadOrdersAsync();
    }

    /// <summary>
    /// Does nothing in list mode; from view or form mode it returns to the list and reloads,
    /// throwing away any unsaved form changes.
    /// </summary>
    public void ResetToList()
    {
        if (!IsListMode)
        {
            _ = ReturnToListAsync();
        }
    }

    /// <summary>
    /// Callers set ViewingOrder or prepare the Editor before this call, because UpdateBreadcrumb
    /// reads that state here.
    /// </summary>
    private void SetMode(ViewMode mode)
    {
        IsListMode = mode == ViewMode.List;
        IsViewMode = mode == ViewMode.View;
        IsFormMode = mode == ViewMode.Form;

        ClearListStatus();
        UpdateBreadcrumb(mode);
    }

    /// <summary>
    /// Yields an empty breadcrumb in list mode, and also in view mode when no order is set. A form
    /// for an order with a positive database id shows the "Editar" trail; any other form counts as
    /// a new order.
    /// </summary>
    private void UpdateBreadcrumb(ViewMode mode)
    {
        Breadcrumb = mode switch
        {
            ViewMode.View when ViewingOrder != null => $"Ordens de Serviço  ›  OS #{ViewingOrder.OrderNumber} — {ViewingOrder.CustomerName}",
            ViewMode.Form when Editor.EditingDatabaseId > 0 => $"Ordens de Serviço  ›  OS #{Editor.OrderNumber}  ›  Editar",
            ViewMode.Form => "Ordens de Serviço  ›  Nova ordem",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Switches mode first so the list is visible while the reload runs; the reload is skipped if
    /// another load or search holds the gate.
    /// </summary>
    private async Task ReturnToListAsync()
    {
        SetMode(ViewMode.List);
        await LoadOrdersAsync();
    }

    private async Task StartNewOrderAsync()
    {
        // The editor is reset before the form is shown, so the breadcrumb reads a new-order state.
        await Editor.PrepareNewAsync();
        SetMode(ViewMode.Form);
    }

    /// <summary>
    /// Runs the post-save steps in a fixed order: tracking sync, optional PDF, optional WhatsApp
    /// notice, then return to the list and reload. On a failed save nothing else runs and the form
    /// stays open.
    /// </summary>
    private async Task SaveAndReturnAsync()
    {
        var (success, savedOrder) = await Editor.SaveAsync();
        if (success && savedOrder != null)
        {
            try
            {
                // Sync runs only when the service is registered and configured. A new, non-empty
                // token is written back with an update, and any failure is only logged so it never
                // blocks the rest of the save.
                var statusSync = _serviceProvider.GetService<StatusSyncService>();
                if (statusSync?.IsConfigured == true)
                {
                    var newToken = await statusSync.SyncOrderAsync(savedOrder);
                    if (!string.IsNullOrEmpty(newToken) && savedOrder.TrackingToken != newToken)
                    {
                        savedOrder.TrackingToken = newToken;
                        var orderSvc = _serviceProvider.GetService<IServiceOrderService>();
                        if (orderSvc != null)
                            await orderSvc.UpdateAsync(savedOrder);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Sync status falhou para OS {N}", savedOrder.OrderNumber);
            }

            var generatePdf = await AskGeneratePdfAsync(savedOrder);
            if (generatePdf)
            {
                try
                {
                    var pdfService = _serviceProvider.GetService<ServiceOrderPdfService>();
                    // Turns the editor's photos into file paths for the saved order id, keeping
                    // only non-null paths whose files exist, so the PDF gets no missing images.
                    var paths = Editor.Photos
                        .Select(p => PhotoStorageService.GetPhotoPath(savedOrder.Id, p.FileName))
                        .Where(p => p != null && File.Exists(p))
                        .Cast<string>()
                        .ToList();
                    if (pdfService != null)
                        pdfService.GenerateAndOpen(savedOrder, paths);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Falha ao gerar PDF da OS {N}", savedOrder.OrderNumber);
                }
            }

            // The prompt is the last operand, so the dialog appears only when the status changed
            // from the editor's original value, a phone number is present and the new status is in
            // progress, finished or cancelled.
            if (savedOrder.Status != Editor.OriginalStatus
                && !string.IsNullOrWhiteSpace(savedOrder.CustomerPhone)
                && savedOrder.Status is OrderStatus.EmAndamento or OrderStatus.Finalizado or OrderStatus.Cancelado
                && await AskWhatsAppNotifyAsync(savedOrder))
            {
                WhatsAppService.SendOrderStatusMessage(savedOrder);
            }

            // Return to the list and reload happen only on the success path.
            SetMode(ViewMode.List);
            await LoadOrdersAsync();
        }
    }

    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    private static async Task<bool> AskWhatsAppNotifyAsync(ServiceOrder order)
    {
        // Returns false without a classic desktop lifetime or main window, so no notice is sent
        // when no dialog can be shown.
        if (Avalonia.Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime lt) return false;
        var win = lt.MainWindow;
        if (win == null) return false;

        // Readable labels for the three statuses that can reach here; any other status falls back
        // to its enum name.
        var statusLabel = order.Status switch
        {
            OrderStatus.EmAndamento => "Em Andamento",
            OrderStatus.Finalizado => "Finalizado",
            OrderStatus.Cancelado => "Cancelado",
            _ => order.Status.ToString()
        };

        var dialog = new FAContentDialog
        {
            Title = "Notificar cliente por WhatsApp",
            Content = $"O status da OS nº {order.OrderNumber} mudou para \"{statusLabel}\".\nDeseja notificar {order.CustomerName} por WhatsApp?",
            PrimaryButtonText = "Enviar WhatsApp",
            CloseButtonText = "Não",
            DefaultButton = FAContentDialogButton.Primary
        };
        // Only the primary button counts as yes; closing the dialog any other way means no.
        return await dialog.ShowAsync(win) == FAContentDialogResult.Primary;
    }

    private static async Task<bool> AskGeneratePdfAsync(ServiceOrder order)
    {
        // As in the WhatsApp prompt, a missing desktop lifetime or main window means the PDF step
        // is skipped.
        if (Avalonia.Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime lt) return false;
        var win = lt.MainWindow;
        if (win == null) return false;

        var dialog = new FAContentDialog
        {
            Title = "Imprimir documentos",
            Content = $"Gerar os dois PDFs (termo de garantia e ordem de serviço, OS nº {order.OrderNumber}) e abrir a ordem de serviço?",
            PrimaryButtonText = "Gerar e abrir OS",
            CloseButtonText = "Agora não",
            DefaultButton = FAContentDialogButton.Primary
        };
        return await dialog.ShowAsync(win) == FAContentDialogResult.Primary;
    }

    /// <summary>
    /// Re-reads the order by Id for the view and falls back to the passed row when the service
    /// finds nothing. ViewingOrder is set before SetMode so the breadcrumb shows its number and
    /// customer.
    /// </summary>
    public async Task ViewOrderAsync(ServiceOrder order)
    {
        if (order == null || _orderService == null)
        {
            return;
        }

        var full = await _orderService.GetByIdAsync(order.Id);
        ViewingOrder = full ?? order;
        SetMode(ViewMode.View);
    }

    /// <summary>
    /// Edits whatever order the view is showing; with none set the command does nothing.
    /// </summary>
    private async Task EditFromViewAsync()
    {
        if (ViewingOrder == null) return;
        await Editor.BeginEditAsync(ViewingOrder);
        SetMode(ViewMode.Form);
    }

    /// <summary>
    /// The editor is loaded before the mode switch so the breadcrumb sees the order's database id
    /// and number.
    /// </summary>
    public async Task EditOrderAsync(ServiceOrder order)
    {
        if (order == null) return;
        await Editor.BeginEditAsync(order);
        SetMode(ViewMode.Form);
    }

    /// <summary>
    /// The list-row PDF actions share one pattern: clear the list status, fetch the stored order by
    /// Id, report "not found" in the list status, and log any exception while showing a short
    /// message there. GetRequiredService throws if the PDF service is missing, which lands in the
    /// catch.
    /// </summary>
    private async Task OpenOrderPdfAsync(ServiceOrder order)
    {
        if (order == null || _orderService == null)
        {
            return;
        }

        try
        {
            ClearListStatus();
            var full = await _orderService.GetByIdAsync(order.Id);
            if (full == null)
            {
                await SetListStatusAsync("Ordem não encontrada na base.", isError: true);
                return;
            }

            var pdf = _serviceProvider.GetRequiredService<ServiceOrderPdfService>();
            pdf.GenerateAndOpen(full);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao gerar ou abrir PDF da OS");
            await SetListStatusAsync("Não foi possível gerar o PDF.", isError: true);
        }
    }

    /// <summary>
    /// Same flow as OpenOrderPdfAsync, but it produces the warranty-term document through
    /// GenerateAndOpenTermo.
    /// </summary>
    private async Task OpenOrderTermoPdfAsync(ServiceOrder order)
    {
        if (order == null || _orderService == null) return;
        try
        {
            ClearListStatus();
            var full = await _orderService.GetByIdAsync(order.Id);
            if (full == null)
            {
                await SetListStatusAsync("Ordem não encontrada na base.", isError: true);
                return;
            }
            var pdf = _serviceProvider.GetRequiredService<ServiceOrderPdfService>();
            pdf.GenerateAndOpenTermo(full);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao gerar ou abrir PDF do termo");
            await SetListStatusAsync("Não foi possível gerar o termo.", isError: true);
        }
    }

    /// <summary>
    /// Writes the PDF file first and sends its returned path to the printer, so no viewer is
    /// opened.
    /// </summary>
    private async Task PrintOrderPdfAsync(ServiceOrder order)
    {
        if (order == null || _orderService == null)
        {
            return;
        }

        try
        {
            ClearListStatus();
            var full = await _orderService.GetByIdAsync(order.Id);
            if (full == null)
            {
                await SetListStatusAsync("Ordem não encontrada na base.", isError: true);
                return;
            }

            var pdf = _serviceProvider.GetRequiredService<ServiceOrderPdfService>();
            var path = pdf.GeneratePdfFile(full);
            ServiceOrderPdfService.TrySendToPrint(path);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao imprimir PDF");
            await SetListStatusAsync("Não foi possível enviar o PDF para impressão.", isError: true);
        }
    }

    /// <summary>
    /// Writes the PDF file and then opens its folder with that file selected.
    /// </summary>
    private async Task RevealOrderPdfAsync(ServiceOrder order)
    {
        if (order == null || _orderService == null) return;
        try
        {
            ClearListStatus();
            var full = await _orderService.GetByIdAsync(order.Id);
            if (full == null)
            {
                await SetListStatusAsync("Ordem não encontrada na base.", isError: true);
                return;
            }
            var pdf = _serviceProvider.GetRequiredService<ServiceOrderPdfService>();
            var path = pdf.GeneratePdfFile(full);
            ServiceOrderPdfService.OpenFolderSelectFile(path);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao abrir pasta do PDF");
            await SetListStatusAsync("Não foi possível abrir o Explorador de ficheiros.", isError: true);
        }
    }

    private static void OpenDocumentsFolder()
    {
        ServiceOrderPdfService.OpenDocumentsFolder();
    }

    /// <summary>
    /// Form versions of the PDF actions run only when the editor's id is positive, the same test
    /// the breadcrumb uses for editing. They fetch the stored order by that id and report into the
    /// editor's StatusMessage and HasError rather than the list, adding the exception text.
    /// </summary>
    private async Task OpenPdfFromEditorAsync()
    {
        if (Editor.EditingDatabaseId <= 0 || _orderService == null) return;
        try
        {
            Editor.ClearUserMessage();
            var full = await _orderService.GetByIdAsync(Editor.EditingDatabaseId);
            if (full == null)
            {
                Editor.StatusMessage = "Ordem não encontrada. Volte à lista e tente novamente.";
                Editor.HasError = true;
                return;
            }
            var pdf = _serviceProvider.GetRequiredService<ServiceOrderPdfService>();
            pdf.GenerateAndOpen(full);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao gerar PDF (formulário)");
            Editor.StatusMessage = "Erro ao gerar PDF: " + ex.Message;
            Editor.HasError = true;
        }
    }

    /// <summary>
    /// Same flow as OpenPdfFromEditorAsync, producing the term document instead.
    /// </summary>
    private async Task OpenTermoPdfFromEditorAsync()
    {
        if (Editor.EditingDatabaseId <= 0 || _orderService == null) return;
        try
        {
            Editor.ClearUserMessage();
            var full = await _orderService.GetByIdAsync(Editor.EditingDatabaseId);
            if (full == null)
            {
                Editor.StatusMessage = "Ordem não encontrada. Volte à lista e tente novamente.";
                Editor.HasError = true;
                return;
            }

            var pdf = _serviceProvider.GetRequiredService<ServiceOrderPdfService>();
            pdf.GenerateAndOpenTermo(full);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao gerar PDF do termo (formulário)");
            Editor.StatusMessage = "Erro: " + ex.Message;
            Editor.HasError = true;
        }
    }

    /// <summary>
    /// Generates the file for the edited order and sends its path to print, reporting failures on
    /// the form.
    /// </summary>
    private async Task PrintPdfFromEditorAsync()
    {
        if (Editor.EditingDatabaseId <= 0 || _orderService == null) return;
        try
        {
            Editor.ClearUserMessage();
            var full = await _orderService.GetByIdAsync(Editor.EditingDatabaseId);
            if (full == null)
            {
                Editor.StatusMessage = "Ordem não encontrada.";
                Editor.HasError = true;
                return;
            }
            var pdf = _serviceProvider.GetRequiredService<ServiceOrderPdfService>();
            var path = pdf.GeneratePdfFile(full);
            ServiceOrderPdfService.TrySendToPrint(path);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao imprimir (formulário)");
            Editor.StatusMessage = "Erro ao imprimir: " + ex.Message;
            Editor.HasError = true;
        }
    }

    /// <summary>
    /// Generates the file for the edited order and opens its folder with the file selected.
    /// </summary>
    private async Task RevealPdfFromEditorAsync()
    {
        if (Editor.EditingDatabaseId <= 0 || _orderService == null) return;
        try
        {
            Editor.ClearUserMessage();
            var full = await _orderService.GetByIdAsync(Editor.EditingDatabaseId);
            if (full == null)
            {
                Editor.StatusMessage = "Ordem não encontrada.";
                Editor.HasError = true;
                return;
            }
            var pdf = _serviceProvider.GetRequiredService<ServiceOrderPdfService>();
            var path = pdf.GeneratePdfFile(full);
            ServiceOrderPdfService.OpenFolderSelectFile(path);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao abrir pasta (formulário)");
            Editor.StatusMessage = "Erro: " + ex.Message;
            Editor.HasError = true;
        }
    }

    /// <summary>
    /// The term is cleared even if the reload that follows is dropped because the gate is busy.
    /// </summary>
    private async Task ClearFilterAsync()
    {
        SearchTerm = string.Empty;
        await LoadOrdersAsync();
    }

    /// <summary>
    /// A blank term loads everything; otherwise the service search runs. ApplyFilterAndPagination
    /// then filters the returned set again by the same SearchTerm, and the page is reset to 1
    /// first.
    /// </summary>
    private async Task SearchAsync()
    {
        if (!await _loadGate.WaitAsync(0)) return;
        try
        {
            await SetLoadingAsync(true);
            ClearListStatus();

            if (_orderService == null)
            {
                await SetListStatusAsync("Serviço de ordens indisponível.", isError: true);
                return;
            }

            var results = string.IsNullOrWhiteSpace(SearchTerm)
                ? await _orderService.GetAllAsync()
                : await _orderService.SearchAsync(SearchTerm);

            CurrentPage = 1;
            await ReplaceOrdersAsync(results);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao pesquisar ordens");
            await SetListStatusAsync("Erro ao pesquisar ordens.", isError: true);
        }
        finally
        {
            // Always clears loading and frees the gate, also on the early return when the service
            // is missing, so later loads are not blocked.
            await SetLoadingAsync(false);
            _loadGate.Release();
        }
    }

    private async Task LoadOrdersAsync()
    {
        if (!await _loadGate.WaitAsync(0)) return;
        try
        {
            await SetLoadingAsync(true);
            ClearListStatus();

            // Without an order service the visible list is emptied and no error is shown, unlike
            // SearchAsync.
            if (_orderService == null)
            {
                await InvokeOnUiAsync(() => Orders.Clear());
                return;
            }

            var items = await _orderService.GetAllAsync();
            await ReplaceOrdersAsync(items);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao carregar ordens");
            await SetListStatusAsync("Erro ao carregar ordens.", isError: true);
        }
        finally
        {
            await SetLoadingAsync(false);
            _loadGate.Release();
        }
    }

    private async Task ReplaceOrdersAsync(IEnumerable<ServiceOrder> items)
    {
        // Sorting here fixes the display order for every later filter and page pass over
        // _allOrders.
        _allOrders = items.OrderByDescending(x => x.OrderNumber).ToList();
        await InvokeOnUiAsync(ApplyFilterAndPagination);
    }

    /// <summary>
    /// The work must touch bindable state and Orders on the UI thread: it runs inline there, and
    /// from other threads it is posted without waiting, so the caller continues before it runs.
    /// </summary>
    private void ApplyFilterAndPagination()
    {
        void Apply()
        {
            MetricAbertos = _allOrders.Count(o => o.Status == OrderStatus.Aberto);
            MetricEmAndamento = _allOrders.Count(o => o.Status == OrderStatus.EmAndamento);
            MetricFinalizados = _allOrders.Count(o => o.Status == OrderStatus.Finalizado);
            MetricCancelados = _allOrders.Count(o => o.Status == OrderStatus.Cancelado);
            var rec = _allOrders.Where(o => o.Status == OrderStatus.Finalizado).Sum(o => o.TotalAmount);
            MetricReceita = $"R$ {rec.ToString("N2", PtBr)}";
            IEnumerable<ServiceOrder> filtered = _allOrders;

            // Filters run in order: status first, then the search term on what remains.
            if (StatusFilterIndex > 0)
            {
                var status = (OrderStatus)(StatusFilterIndex - 1);
                filtered = filtered.Where(o => o.Status == status);
            }

            if (!string.IsNullOrWhiteSpace(SearchTerm))
            {
                var term = SearchTerm.Trim();
                // A whole-number term matches the order number exactly, so "42" finds only OS 42
                // and never a phone containing 42. Other terms match name, brand and model without
                // regard to case, and phone by the raw trimmed text.
                if (int.TryParse(term, out var num))
                {
                    filtered = filtered.Where(o => o.OrderNumber == num);
                }
                else
                {
                    var lower = term.ToLowerInvariant();
                    filtered = filtered.Where(o =>
                        o.CustomerName.ToLowerInvariant().Contains(lower) ||
                        o.CustomerPhone.Contains(term) ||
                        o.DeviceBrand.ToLowerInvariant().Contains(lower) ||
                        o.DeviceModel.ToLowerInvariant().Contains(lower));
                }
            }

            var list = filtered.ToList();
            var total = list.Count;
            // Zero matches still count as one page so CurrentPage stays at least 1. The clamps
            // that follow pull the page back after a filter shrinks the list or a command steps
            // past either end.
            TotalPages = total == 0 ? 1 : (int)Math.Ceiling(total / (double)PageSize);
            if (CurrentPage > TotalPages) CurrentPage = TotalPages;
            if (CurrentPage < 1) CurrentPage = 1;

            CanGoNext = CurrentPage < TotalPages;
            CanGoPrev = CurrentPage > 1;

            var page = list
                .Skip((CurrentPage - 1) * PageSize)
                .Take(PageSize)
                .ToList();

            // Orders is cleared and refilled in place, so views bound to the collection see one
            // reset and one add per row.
            Orders.Clear();
            foreach (var order in page)
            {
                Orders.Add(order);
            }

            // For 45 matches on page 3 this reads "Mostrando 41 a 45 de 45 ordens"; Math.Min keeps
            // the upper bound at the total on the last page.
            PageInfo = total == 0
                ? "Nenhuma ordem encontrada"
                : $"Mostrando {(CurrentPage - 1) * PageSize + 1} a {Math.Min(CurrentPage * PageSize, total)} de {total} ordens";
        }

        if (Dispatcher.UIThread.CheckAccess())
        {
            Apply();
        }
        else
        {
            Dispatcher.UIThread.Post(Apply);
        }
    }

    private Task SetLoadingAsync(bool v) => InvokeOnUiAsync(() => IsLoading = v);

    private Task SetListStatusAsync(string msg, bool isError) =>
        InvokeOnUiAsync(() =>
        {
            ListErrorMessage = msg;
            ListHasError = isError;
        });

    /// <summary>
    /// Runs inline when already on the UI thread; otherwise it waits until the dispatcher has run
    /// the action, so the callers in the load flow stay in step.
    /// </summary>
    private static async Task InvokeOnUiAsync(Action action)
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            action();
            return;
        }

        await Dispatcher.UIThread.InvokeAsync(action);
    }

    /// <summary>
    /// Sets the properties directly without dispatching, so it relies on being called where
    /// touching them is allowed.
    /// </summary>
    private void ClearListStatus()
    {
        ListErrorMessage = string.Empty;
        ListHasError = false;
    }
}
