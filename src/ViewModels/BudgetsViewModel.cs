/*
 * Runs the budget screen, which switches between a list of budgets and an edit form through
 * IsListMode and IsFormMode. List commands fetch budgets from IBudgetService into Budgets. The
 * form copies one Budget into flat reactive properties and BudgetItemViewModel rows, and
 * SaveBudgetAsync builds a new Budget back from them. Typing a brand, model or search text
 * refreshes suggestion lists from DeviceDatabaseService, and each change of brand or model loads
 * spec lines once input has paused for 400 ms. Services are looked up through the IServiceProvider
 * each time they are used, and row commands also make PDFs, send a WhatsApp message or turn a
 * budget into a service order.
 */
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Linq;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using PelraLio.Models;
using PelraLio.Services;
using PelraLio.Data;

namespace PelraLio.ViewModels;

public class BudgetsViewModel : ViewModelBase
{
    private readonly ILogger<BudgetsViewModel> _logger;
    /// <summary>
    /// Every service is resolved here when it is needed. DeviceDatabaseService is fetched with
    /// GetService, so if it is not registered the result is null and the suggestion and spec
    /// features stay empty. The other services use GetRequiredService, which throws when the
    /// service is missing.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;

    // Formatação de moeda em pt-BR
    private static readonly System.Globalization.CultureInfo PtBr =
        System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    public BudgetsViewModel(ILogger<BudgetsViewModel> logger, IServiceProvider serviceProvider)
    {
        _logger = logger;
        _serviceProvider = serviceProvider;

        // ── Comandos de listagem ─────────────────────────────────────────
        RefreshCommand = ReactiveCommand.CreateFromTask(LoadBudgetsAsync);
        SearchCommand = ReactiveCommand.CreateFromTask(SearchBudgetsAsync);
        // Clears the term and then reloads the full list, instead of running a search with an
        // empty term.
        ClearFilterCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            SearchTerm = string.Empty;
            await LoadBudgetsAsync();
        });
        NewBudgetCommand = ReactiveCommand.CreateFromTask(PrepareNewBudgetAsync);
        // Reloads the list on the way back, so a budget saved in the form shows up with its
        // current values.
        BackToListCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            IsFormMode = false;
            IsListMode = true;
            await LoadBudgetsAsync();
        });

        // ── Comandos de formulário ───────────────────────────────────────

        SaveBudgetCommand = ReactiveCommand.CreateFromTask(SaveBudgetAsync);
        // These commands receive the Budget bound to a list row, and each handler returns early on
        // null.
        EditBudgetCommand = ReactiveCommand.CreateFromTask<Budget>(EditBudgetAsync);
        DeleteBudgetCommand = ReactiveCommand.CreateFromTask<Budget>(DeleteBudgetAsync);
        OpenPdfCommand = ReactiveCommand.CreateFromTask<Budget>(OpenPdfAsync);
        PrintPdfCommand = ReactiveCommand.CreateFromTask<Budget>(PrintPdfAsync);
        SendWhatsAppCommand = ReactiveCommand.Create<Budget>(SendWhatsApp);
        ConvertToOrderCommand = ReactiveCommand.CreateFromTask<Budget>(ConvertToOrderAsync);

        // Sugestões de marca/modelo — na hora, para a caixa abrir a lista com as do texto digitado
        this.WhenAnyValue(x => x.DeviceBrand)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(_ => RefreshBrandSuggestions());

        // Reage também ao digitar o modelo — filtra por marca+modelo
        this.WhenAnyValue(x => x.DeviceModel)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(_ => RefreshModelSuggestions());

        // Busca inteligente — reage ao DeviceSearchText
        this.WhenAnyValue(x => x.DeviceSearchText)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(_ => RefreshDeviceSearch());

        // Specs — carrega quando marca+modelo mudam (throttle maior para não spammar enquanto digita)
        this.WhenAnyValue(x => x.DeviceBrand, x => x.DeviceModel)
            .Throttle(TimeSpan.FromMilliseconds(400))
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(_ => RefreshDeviceSpecs());

        AddItemCommand = ReactiveCommand.Create(AddItem);
        RemoveItemCommand = ReactiveCommand.Create<BudgetItemViewModel>(RemoveItem);

        // Starts the first load without awaiting it. LoadBudgetsAsync catches and logs its own
        // errors, so the discarded task does not fault.
        _ = LoadBudgetsAsync();
    }

    // ============================================================
    // Seleção de sugestão de aparelho
    // ============================================================

    public void ApplySearchResult(string displayText)
    {
        // The position of the text in the display list is the key into _lastSearchResults, because
        // RefreshDeviceSearch fills both lists in the same order. Text that is not in the list
        // gives -1, and nothing is applied.
        var idx = DeviceSearchResults.IndexOf(displayText);
        if (idx < 0 || idx >= _lastSearchResults.Count) return;

        var device = _lastSearchResults[idx];
        // Setting the brand and model also fires the brand-suggestion subscription and the
        // throttled spec subscription.
        DeviceBrand = device.Brand;
        DeviceModel = device.Model;

        // Limpa o campo e a lista no próximo ciclo (evita disparo do debounce)
        Dispatcher.UIThread.Post(() =>
        {
            DeviceSearchText = string.Empty;
            DeviceSearchResults.Clear();
            _lastSearchResults.Clear();
        }, DispatcherPriority.Background);

        // Called directly so model suggestions follow the new brand right away.
        RefreshModelSuggestions();
    }

    /// <summary>
    /// Holds the full DeviceInfo records behind DeviceSearchResults, index for index.
    /// </summary>
    private List<DeviceInfo> _lastSearchResults = new();

    /// <summary>
    /// Rebuilds both search lists from the current search text. Blank text, or no device database,
    /// leaves both lists empty.
    /// </summary>
    private void RefreshDeviceSearch()
    {
        // A result picked in the box leaves the list as it is, so the pick can be applied from it.
        if (DeviceSearchResults.Contains(DeviceSearchText)) return;
        // Both lists are cleared together, so their indexes stay aligned even when the method
        // returns early below.
        DeviceSearchResults.Clear();
        _lastSearchResults.Clear();

        var db = _serviceProvider.GetService<DeviceDatabaseService>();
        if (db == null || string.IsNullOrWhiteSpace(DeviceSearchText) || DeviceSearchText.Length < 1)
            return;

        // Takes at most 20 matches, and each one is shown as "Brand — Model".
        var results = db.SearchAll(DeviceSearchText, maxResults: 20);
        _lastSearchResults = results;

        foreach (var r in results)
            DeviceSearchResults.Add($"{r.Brand} — {r.Model}");
    }

    private void RefreshBrandSuggestions()
    {
        var db = _serviceProvider.GetService<DeviceDatabaseService>();
        // Blank brand text, or a missing database, gives an empty list. An empty list is never an
        // exact match, so it falls through and clears the suggestions.
        var suggestions = db == null || string.IsNullOrWhiteSpace(DeviceBrand) ? [] : db.GetBrands(DeviceBrand);

        // Para se já é uma marca exata do dataset
        // When the typed brand already equals the only match, ignoring case, the suggestion list
        // is left as it is, so the dropdown does not reopen over a finished entry and a brand
        // picked from it stays picked.
        if (suggestions.Count == 1 &&
            suggestions[0].Equals(DeviceBrand, StringComparison.OrdinalIgnoreCase))
            return;

        BrandSuggestions.Clear();
        // At most eight brands are offered. If twelve match, only the first eight in returned
        // order are shown.
        foreach (var s in suggestions.Take(8))
            BrandSuggestions.Add(s);
    }

    /// <summary>
    /// Works the same way as brand suggestions, but looks up models within the current brand and
    /// caps the list at ten. A blank brand clears the list whatever model is typed. A blank model
    /// passes null to GetModels.
    /// </summary>
    private void RefreshModelSuggestions()
    {
        var db = _serviceProvider.GetService<DeviceDatabaseService>();

        // Filtra modelos da marca conforme o que foi digitado no modelo
        var typedModel = string.IsNullOrWhiteSpace(DeviceModel) ? null : DeviceModel;
        var suggestions = db == null || string.IsNullOrWhiteSpace(DeviceBrand) ? [] : db.GetModels(DeviceBrand, typedModel);

        // Para se já é um modelo exato do dataset (a lista fica como está)
        if (suggestions.Count == 1 &&
            suggestions[0].Equals(DeviceModel, StringComparison.OrdinalIgnoreCase))
            return;

        ModelSuggestions.Clear();
        foreach (var s in suggestions.Take(10))
            ModelSuggestions.Add(s);
    }

    /// <summary>
    /// Runs only after brand and model have been still for 400 ms. The list is cleared before the
    /// lookup, so a device with no data never shows the previous device's lines.
    /// </summary>
    private void RefreshDeviceSpecs()
    {
        DeviceSpecsList.Clear();
        HasDeviceSpecs = false;

        var db = _serviceProvider.GetService<DeviceDatabaseService>();
        if (db == null)
            return;

        var specs = db.GetSpecs(DeviceBrand, DeviceModel);
        if (specs == null || !specs.HasData)
            return;

        foreach (var (label, value) in specs.ToDisplayList())
        {
            DeviceSpecsList.Add(new SpecLineItem { Label = label, Value = value });
        }

        // The flag is true only if ToDisplayList produced at least one line, even when HasData was
        // true.
        HasDeviceSpecs = DeviceSpecsList.Count > 0;
    }


    // ---- Lista ----
    public ObservableCollection<Budget> Budgets { get; } = new();

    
    // ---- Listagem ----
    [Reactive] public bool IsListMode { get; set; } = true;
    /// <summary>
    /// Always set together with IsListMode, to the opposite value, so only one view is visible at a
    /// time.
    /// </summary>
    [Reactive] public bool IsFormMode { get; set; }= false;
    [Reactive] public bool IsLoading { get; set; }
    [Reactive] public string SearchTerm { get; set; }= string.Empty;
    [Reactive] public string StatusMessage { get; set; }= string.Empty;
    [Reactive] public bool HasError { get; set; } = false;

    // ---- Edição ----
    [Reactive] public int EditingId { get; set; } = 0;
    [Reactive] public int BudgetNumber { get; set; } = 0;
    [Reactive] public string FormTitle { get; set; } = "Novo orçamento";

    // ---- Cliente ----
    [Reactive] public string CustomerName { get; set; } = string.Empty;
    [Reactive] public string CustomerPhone { get; set; } = string.Empty;

    // ---- Aparelho ----
    [Reactive] public string DeviceBrand { get; set; } = string.Empty;
    [Reactive] public string DeviceModel { get; set; } = string.Empty;
    [Reactive] public string ProblemDescription { get; set; } = string.Empty;
    [Reactive] public string Observations { get; set; } = string.Empty;

    // ---- Status e validade ----
    [Reactive] public int StatusIndex { get; set; } = 0;
    /// <summary>
    /// Kept as text so the field can hold partial input while the user types. SaveBudgetAsync
    /// parses it with pt-BR rules and falls back to seven days from today if parsing fails.
    /// </summary>
    [Reactive] public string ValidUntilText { get; set; } = DateTime.Today.AddDays(7).ToString("dd/MM/yyyy");

    // ---- Total ----
    [Reactive] public string TotalDisplay { get; set; } = "R$ 0,00";

    // ---- Itens ----
    public ObservableCollection<BudgetItemViewModel> Items { get; } = new();

    // ---- Clientes e catálogo carregados do banco (para popular os pickers) ----
    public ObservableCollection<Customer> RegisteredCustomers { get; } = new();

    // ---- Sugestões de marca (preenchidas ao digitar) ----
    public ObservableCollection<string> BrandSuggestions { get; } = new();
    public ObservableCollection<string> ModelSuggestions { get; } = new();

    // ---- Busca inteligente de aparelho ----
    public ObservableCollection<string> DeviceSearchResults { get; } = new();
    [Reactive] public string DeviceSearchText { get; set; } = string.Empty;

    // ---- Specs do aparelho (busca no dataset) ----
    public ObservableCollection<SpecLineItem> DeviceSpecsList { get; } = new();
    [Reactive] public bool HasDeviceSpecs { get; set; }

    private Customer? _selectedCustomer;
    /// <summary>
    /// Picking a customer copies the name and phone into the editable fields. Setting null leaves
    /// whatever is typed in place.
    /// </summary>
    public Customer? SelectedCustomer
    {
        get => _selectedCustomer;
        set
        {
            this.RaiseAndSetIfChanged(ref _selectedCustomer, value);
            if (value != null)
            {
                CustomerName = value.Name;
                CustomerPhone = value.Phone;
            }
        }
    }

    public ObservableCollection<ServiceCatalogItem> CatalogItems { get; } = new();
    private ServiceCatalogItem? _selectedCatalogItem;
    /// <summary>
    /// Acts as a one-shot picker: each pick appends an item and then resets the selection.
    /// </summary>
    public ServiceCatalogItem? SelectedCatalogItem
    {
        get => _selectedCatalogItem;
        set
        {
            this.RaiseAndSetIfChanged(ref _selectedCatalogItem, value);
            if (value != null)
            {
                AddItemFromCatalog(value);
                // Re-entering the setter with null skips the add branch and clears the picker, so
                // the same catalog entry can be picked again to add a second row.
                SelectedCatalogItem = null;
            }
        }
    }

    // ---- Comandos ----
    public ReactiveCommand<Unit, Unit> RefreshCommand { get; }
    public ReactiveCommand<Unit, Unit> SearchCommand { get; }
    public ReactiveCommand<Unit, Unit> ClearFilterCommand { get; }
    public ReactiveCommand<Unit, Unit> NewBudgetCommand { get; }
    public ReactiveCommand<Unit, Unit> BackToListCommand { get; }
    public ReactiveCommand<Unit, Unit> SaveBudgetCommand { get; }
    public ReactiveCommand<Budget, Unit> EditBudgetCommand { get; }
    public ReactiveCommand<Budget, Unit> DeleteBudgetCommand { get; }
    public ReactiveCommand<Budget, Unit> OpenPdfCommand { get; }
    public ReactiveCommand<Budget, Unit> PrintPdfCommand { get; }
    public ReactiveCommand<Budget, Unit> SendWhatsAppCommand { get; }
    public ReactiveCommand<Budget, Unit> ConvertToOrderCommand { get; }
    public ReactiveCommand<Unit, Unit> AddItemCommand { get; }
    public ReactiveCommand<BudgetItemViewModel, Unit> RemoveItemCommand { get; }

    // ============================================================
    // Load / Search
    // ============================================================

    private async Task LoadBudgetsAsync()
    {
        // IsLoading is reset in finally, so a failed fetch never leaves the screen stuck in its
        // loading state.
        IsLoading = true;
        try
        {
            var svc = _serviceProvider.GetRequiredService<IBudgetService>();
            var budgets = await svc.GetAllAsync();
            // The list is cleared only after the await succeeds, so a failed fetch keeps the rows
            // already shown.
            Budgets.Clear();
            foreach (var b in budgets) Budgets.Add(b);
        }
        catch (Exception ex) { _logger.LogError(ex, "Erro ao carregar orçamentos"); }
        finally { IsLoading = false; }
    }

    private async Task SearchBudgetsAsync()
    {
        IsLoading = true;
        try
        {
            var svc = _serviceProvider.GetRequiredService<IBudgetService>();
            // The term is passed exactly as typed, with no trimming or empty check.
            // ClearFilterCommand is the path that reloads everything.
            var results = await svc.SearchAsync(SearchTerm);
            Budgets.Clear();
            foreach (var b in results) Budgets.Add(b);
        }
        catch (Exception ex) { _logger.LogError(ex, "Erro na busca"); }
        finally { IsLoading = false; }
    }

    // ============================================================
    // CRUD
    // ============================================================

    private async Task PrepareNewBudgetAsync()
    {
        // There is no try/catch here, so a failure fetching the number or loading data surfaces
        // through the command, and the form stays hidden.
        ResetForm();
        var svc = _serviceProvider.GetRequiredService<IBudgetService>();
        // The next number is reserved only for display and is saved with the budget later. The
        // title shows it before anything is stored.
        BudgetNumber = await svc.GetNextBudgetNumberAsync();
        FormTitle = $"Novo orçamento Nº {BudgetNumber}";
        await LoadCustomersAndCatalogAsync();
        IsListMode = false;
        IsFormMode = true;
    }

    private async Task EditBudgetAsync(Budget? budget)
    {
        if (budget == null) return;
        var svc = _serviceProvider.GetRequiredService<IBudgetService>();
        // Refetches by Id instead of using the list row, and the form reads Items from the record
        // this returns.
        var b = await svc.GetByIdAsync(budget.Id);
        if (b == null) return;

        // The form is reset only after the record is found, so a missing record leaves the current
        // screen unchanged.
        ResetForm();
        EditingId = b.Id;
        BudgetNumber = b.BudgetNumber;
        CustomerName = b.CustomerName;
        CustomerPhone = b.CustomerPhone;
        DeviceBrand = b.DeviceBrand;
        DeviceModel = b.DeviceModel;
        ProblemDescription = b.ProblemDescription;
        Observations = b.Observations;
        // Converts the enum to a picker index, and SaveBudgetAsync casts it back. This relies on
        // the picker order matching the BudgetStatus values.
        StatusIndex = (int)b.Status;
        ValidUntilText = b.ValidUntil.ToString("dd/MM/yyyy");
        FormTitle = $"Editar orçamento Nº {b.BudgetNumber}";

        // Items are ordered by Id so they appear in the same order on every edit. Each row's
        // subtotal is wired to the running total.
        foreach (var item in b.Items.OrderBy(i => i.Id))
        {
            var vm = BudgetItemViewModel.FromModel(item);
            vm.WhenAnyValue(x => x.SubtotalDisplay).Subscribe(_ => RecalcTotal());
            Items.Add(vm);
        }

        RecalcTotal();
        await LoadCustomersAndCatalogAsync();
        IsListMode = false;
        IsFormMode = true;
    }

    private async Task SaveBudgetAsync()
    {
        // Rejects a blank customer name and an empty item list before anything is built. Each
        // rejection shows a red status and saves nothing.
        if (string.IsNullOrWhiteSpace(CustomerName))
        { SetStatus("Nome do cliente é obrigatório.", true); return; }
        if (!Items.Any())
        { SetStatus("Adicione ao menos um item ao orçamento.", true); return; }

        // Expects dd/MM/yyyy text. Anything unparseable, including empty text, quietly becomes
        // seven days from today.
        if (!DateTime.TryParse(ValidUntilText, PtBr, System.Globalization.DateTimeStyles.None, out var validUntil))
            validUntil = DateTime.Today.AddDays(7);

        // Builds a fresh entity from the form fields, with trimmed text and rows converted through
        // ToModel. CustomerId stays null when no registered customer was picked.
        var budget = new Budget
        {
            Id = EditingId,
            BudgetNumber = BudgetNumber,
            CustomerName = CustomerName.Trim(),
            CustomerPhone = CustomerPhone.Trim(),
            DeviceBrand = DeviceBrand.Trim(),
            DeviceModel = DeviceModel.Trim(),
            ProblemDescription = ProblemDescription.Trim(),
            Observations = Observations.Trim(),
            Status = (BudgetStatus)StatusIndex,
            ValidUntil = validUntil,
            CustomerId = SelectedCustomer?.Id,
            Items = Items.Select(i => i.ToModel()).ToList()
        };

        try
        {
            var svc = _serviceProvider.GetRequiredService<IBudgetService>();
            // An EditingId of zero means the budget has not been stored yet, so it is added. Any
            // other value means it is updated.
            if (EditingId > 0)
                await svc.UpdateAsync(budget);
            else
                await svc.AddAsync(budget);

            // The message is chosen before EditingId is overwritten, so it reflects whether this
            // save was an edit.
            SetStatus(EditingId > 0 ? "Orçamento atualizado." : "Orçamento salvo.", false);
            // Copies the entity's Id back into the form. When AddAsync has given the new record an
            // Id, the next save takes the update path.
            EditingId = budget.Id;
        }
        catch (Exception ex)
        {
            // Save errors are shown in the form's status line, not logged.
            SetStatus($"Erro: {ex.Message}", true);
        }
    }

    private async Task DeleteBudgetAsync(Budget? budget)
    {
        if (budget == null) return;
        try
        {
            var svc = _serviceProvider.GetRequiredService<IBudgetService>();
            await svc.DeleteAsync(budget.Id);
            // The list is reloaded only after a successful delete. A failure is logged and the
            // list is left as it was.
            await LoadBudgetsAsync();
        }
        catch (Exception ex) { _logger.LogError(ex, "Erro ao excluir orçamento"); }
    }

    // ============================================================
    // Itens
    // ============================================================

    private void AddItem()
    {
        var item = new BudgetItemViewModel();
        // WhenAnyValue emits the current value as soon as it is subscribed, so the total is
        // recalculated immediately and again on every later subtotal change.
        item.WhenAnyValue(x => x.SubtotalDisplay).Subscribe(_ => RecalcTotal());
        Items.Add(item);
    }

    private void AddItemFromCatalog(ServiceCatalogItem catalogItem)
    {
        // The default price is written as text in pt-BR N2 form, which is the format the row reads
        // back. For example, 150 becomes "150,00", and quantity starts at 1.
        var item = new BudgetItemViewModel
        {
            Description = catalogItem.Name,
            UnitPriceText = catalogItem.DefaultPrice.ToString("N2", PtBr),
            TypeIndex = (int)catalogItem.Type,
            Quantity = 1
        };
        item.WhenAnyValue(x => x.SubtotalDisplay).Subscribe(_ => RecalcTotal());
        Items.Add(item);
        RecalcTotal();
    }

    private void RemoveItem(BudgetItemViewModel? item)
    {
        if (item == null) return;
        // Only the row is removed from the list. The total is then recomputed from the rows that
        // remain.
        Items.Remove(item);
        RecalcTotal();
    }

    private void RecalcTotal()
    {
        // Sums the row subtotals and formats them in pt-BR style. For example, 1234.5 becomes "R$
        // 1.234,50".
        var total = Items.Sum(i => i.Subtotal);
        TotalDisplay = $"R$ {total.ToString("N2", PtBr)}";
    }

    // ============================================================
    // PDF / WhatsApp
    // ============================================================

    private async Task OpenPdfAsync(Budget? budget)
    {
        if (budget == null) return;
        try
        {
            var svc = _serviceProvider.GetRequiredService<IBudgetService>();
            // Refetches the complete record so the PDF is built from stored data, not from the
            // list row.
            var full = await svc.GetByIdAsync(budget.Id);
            if (full == null) return;
            var pdfService = _serviceProvider.GetRequiredService<BudgetPdfService>();
            pdfService.GenerateAndOpen(full);
        }
        catch (Exception ex) { _logger.LogError(ex, "Erro ao gerar PDF"); }
    }

    private async Task PrintPdfAsync(Budget? budget)
    {
        if (budget == null) return;
        try
        {
            var svc = _serviceProvider.GetRequiredService<IBudgetService>();
            var full = await svc.GetByIdAsync(budget.Id);
            if (full == null) return;
            var pdfService = _serviceProvider.GetRequiredService<BudgetPdfService>();
            var path = pdfService.GeneratePdfFile(full);   // ← gera sem abrir o viewer
            // The generated file path is passed to the static print helper on
            // ServiceOrderPdfService.
            ServiceOrderPdfService.TrySendToPrint(path);
        }
        catch (Exception ex) { _logger.LogError(ex, "Erro ao imprimir"); }
    }

    private void SendWhatsApp(Budget? budget)
    {
        if (budget == null) return;
        // Unlike the PDF commands, this sends the list row exactly as passed, without refetching
        // it.
        WhatsAppService.SendBudgetMessage(budget);
    }

    // ============================================================
    // Converter em OS
    // ============================================================

    private async Task ConvertToOrderAsync(Budget? budget)
    {
        if (budget == null) return;
        try
        {
            var budgetSvc = _serviceProvider.GetRequiredService<IBudgetService>();
            var full = await budgetSvc.GetByIdAsync(budget.Id);
            if (full == null) return;

            var orderSvc = _serviceProvider.GetRequiredService<IServiceOrderService>();
            // The new order takes the next order number and today's date. Its total is the sum of
            // quantity times unit price over the budget items. For example, 2 × 50 + 1 × 30 gives
            // 130, and null Items gives 0.
            var nextNumber = await orderSvc.GetNextOrderNumberAsync();
            var order = new ServiceOrder
            {
                OrderNumber = nextNumber,
                ServiceDate = DateTime.Today,
                CustomerName = full.CustomerName,
                CustomerPhone = full.CustomerPhone,
                CustomerId = full.CustomerId,
                DeviceBrand = full.DeviceBrand,
                DeviceModel = full.DeviceModel,
                ProblemReported = full.ProblemDescription,
                TotalAmount = full.Items?.Sum(i => i.Quantity * i.UnitPrice) ?? 0m,
                Status = OrderStatus.Aberto
            };
            // The order is added first because its Id is needed to link the budget back to it.
            await orderSvc.AddAsync(order);

            // Marca orçamento como aprovado
            full.Status = BudgetStatus.Aprovado;
            full.ServiceOrderId = order.Id;
            // If this update throws, the order already added remains and the budget keeps its old
            // status. The error is only logged.
            await budgetSvc.UpdateAsync(full);
            await LoadBudgetsAsync();

            _logger.LogInformation("Orçamento {B} convertido em OS {O}", full.BudgetNumber, order.OrderNumber);
        }
        catch (Exception ex) { _logger.LogError(ex, "Erro ao converter orçamento"); }
    }

    // ============================================================
    // Auxiliares
    // ============================================================

    private async Task LoadCustomersAndCatalogAsync()
    {
        try
        {
            var custSvc = _serviceProvider.GetRequiredService<ICustomerService>();
            var customers = await custSvc.GetAllCustomersAsync();
            RegisteredCustomers.Clear();
            // Customers are sorted by name for the picker.
            foreach (var c in customers.OrderBy(c => c.Name))
                RegisteredCustomers.Add(c);

            // Catalog items are read through a short-lived context that await using disposes. Only
            // active items are loaded, sorted by name.
            var factory = _serviceProvider.GetRequiredService<IDbContextFactory<ApplicationDbContext>>();
            await using var ctx = await factory.CreateDbContextAsync();
            var items = await ctx.ServiceCatalogItems
                .Where(c => c.Active)
                .OrderBy(c => c.Name)
                .ToListAsync();
            // If the catalog query fails, the customers already reloaded above are kept. The
            // failure is logged as a warning, and the form still opens.
            CatalogItems.Clear();
            foreach (var item in items) CatalogItems.Add(item);
        }
        catch (Exception ex) { _logger.LogWarning(ex, "Erro ao carregar dados auxiliares"); }
    }

    /// <summary>
    /// Returns every form field to its new-budget default. It does not touch the search text, the
    /// suggestion lists or the list view.
    /// </summary>
    private void ResetForm()
    {
        EditingId = 0;
        BudgetNumber = 0;
        CustomerName = string.Empty;
        CustomerPhone = string.Empty;
        DeviceBrand = string.Empty;
        DeviceModel = string.Empty;
        ProblemDescription = string.Empty;
        Observations = string.Empty;
        StatusIndex = 0;
        ValidUntilText = DateTime.Today.AddDays(7).ToString("dd/MM/yyyy");
        Items.Clear();
        TotalDisplay = "R$ 0,00";
        StatusMessage = string.Empty;
        HasError = false;
        // The backing field is set directly and the change is raised by hand, so the view's picker
        // clears without going through the setter.
        _selectedCustomer = null;
        this.RaisePropertyChanged(nameof(SelectedCustomer));
    }

    /// <summary>
    /// Sets the message and the error flag together, so a new message never keeps the previous
    /// message's colour.
    /// </summary>
    private void SetStatus(string msg, bool error) { StatusMessage = msg; HasError = error; }
}
