/*
 * Backs the form that creates or edits one service order, holding customer, device, checklist,
 * payment and status fields as reactive properties bound to the view. PrepareNewAsync or
 * BeginEditAsync fill the fields, then reload the registered customers and the order's photos.
 * SaveAsync validates and parses the text fields, formats them, and adds or updates the order
 * through the order service. When a device database service can be resolved, property
 * subscriptions set up in the constructor use it for brand and model suggestions, free-text device
 * search, IMEI lookup and a spec list. Feedback to the user goes through StatusMessage and
 * HasError.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Reactive;
using System.Reactive.Linq;
using Avalonia.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using PelraLio.Data;
using PelraLio.Helpers;
using PelraLio.Models;
using PelraLio.Services;

namespace PelraLio.ViewModels;

/// <summary>
/// Every injected service is optional. A null service turns off only the feature that uses it, so
/// the form still works with fewer features.
/// </summary>
public class ServiceOrderEditorViewModel : ViewModelBase
{
    /// <summary>
    /// Without this service, SaveAsync reports an error and saves nothing, and PrepareNewAsync
    /// numbers the order 1.
    /// </summary>
    private readonly IServiceOrderService? _orderService;
    /// <summary>
    /// When null, RegisteredCustomers stays empty and the customer picker offers nothing.
    /// </summary>
    private readonly ICustomerService? _customerService;
    private readonly ILogger<ServiceOrderEditorViewModel> _logger;
    /// <summary>
    /// Used only to read photo records. When null, Photos stays empty.
    /// </summary>
    private readonly IDbContextFactory<ApplicationDbContext>? _dbFactory;
    /// <summary>
    /// Resolved from the application's service provider rather than the constructor. When null,
    /// suggestions, device search, IMEI lookup and specs all stay empty.
    /// </summary>
    private readonly DeviceDatabaseService? _deviceDb;
    /// <summary>
    /// Written directly in LoadFromOrder and LoadRegisteredCustomersAsync to clear the selection
    /// without running ApplyCustomer over the loaded fields.
    /// </summary>
    private Customer? _selectedRegisteredCustomer;
    /// <summary>
    /// Kept parallel to DeviceSearchResults: entry i here is the hit shown as display line i.
    /// ApplySearchResult maps a picked line back through this index.
    /// </summary>
    private List<DeviceInfo> _lastSearchResults = new();

    /// <summary>
    /// The user-visible order number. It is separate from EditingDatabaseId, which is the database
    /// key.
    /// </summary>
    [Reactive] public int OrderNumber { get; set; }
    /// <summary>
    /// Not read from the UI directly. SaveAsync parses ServiceDateText and writes the result back
    /// here only after a successful save.
    /// </summary>
    [Reactive] public DateTime ServiceDate { get; set; }

    /// <summary>Data da OS como texto (dd/mm/aaaa). Em branco, usa a data de hoje ao salvar.</summary>
    [Reactive] public string? ServiceDateText { get; set; }

    /// <summary>ID do cliente cadastrado vinculado (quando seleccionado no ComboBox)</summary>
    [Reactive] public int? CustomerId { get; set; }

    /// <summary>Clientes cadastrados para preenchimento automático</summary>
    public ObservableCollection<Customer> RegisteredCustomers { get; }

    /// <summary>Selecção no ComboBox — ao alterar, preenche os campos do cliente</summary>
    public Customer? SelectedRegisteredCustomer
    {
        get => _selectedRegisteredCustomer;
        set
        {
            // When the same customer is picked again, no change is raised, but ApplyCustomer still
            // runs and overwrites any hand edits.
            this.RaiseAndSetIfChanged(ref _selectedRegisteredCustomer, value);
            // A null selection, as set by ClearCustomerSelectionCommand, leaves the customer
            // fields as they are.
            if (value != null)
                ApplyCustomer(value);
        }
    }

    [Reactive] public string CustomerName { get; set; }
    [Reactive] public string CustomerRg { get; set; }
    [Reactive] public string CustomerDocument { get; set; }
    [Reactive] public string CustomerAddress { get; set; }
    [Reactive] public string CustomerAddressNumber { get; set; }
    [Reactive] public string CustomerCity { get; set; }
    [Reactive] public string CustomerPhone { get; set; }

    /// <summary>
    /// Changes to these two fields drive brand and model suggestions and, after a 400 ms pause, the
    /// spec list.
    /// </summary>
    [Reactive] public string DeviceBrand { get; set; }
    [Reactive] public string DeviceModel { get; set; }
    [Reactive] public string SerialNumber { get; set; }
    /// <summary>
    /// Edits trigger a lookup after a 300 ms pause. The value is passed through FormatImeiDigits on
    /// load and on save.
    /// </summary>
    [Reactive] public string Imei { get; set; }
    [Reactive] public string Imei2 { get; set; }
    [Reactive] public string ScreenPassword { get; set; }
    [Reactive] public string UnlockInfo { get; set; }

    // Pendências / checklist
    [Reactive] public bool ChkNoPower { get; set; }
    [Reactive] public bool ChkNoCharge { get; set; }
    [Reactive] public bool ChkCrackedGlass { get; set; }
    [Reactive] public bool ChkBurnedDisplay { get; set; }
    [Reactive] public bool ChkSwollenBattery { get; set; }
    [Reactive] public bool ChkNoAudio { get; set; }
    [Reactive] public bool ChkNoBackCover { get; set; }
    [Reactive] public bool ChkNoNetwork { get; set; }
    [Reactive] public bool ChkWifi { get; set; }
    [Reactive] public bool ChkBluetooth { get; set; }
    [Reactive] public bool ChkCamera { get; set; }
    [Reactive] public bool ChkTouch { get; set; }
    [Reactive] public bool ChkSensors { get; set; }
    [Reactive] public bool ChkMicrophone { get; set; }

    [Reactive] public string ProblemReported { get; set; }
    [Reactive] public string ProblemFound { get; set; }
    [Reactive] public string ServicePerformed { get; set; }

    /// <summary>
    /// Three independent flags; nothing here keeps them mutually exclusive, so several can be true
    /// at once.
    /// </summary>
    [Reactive] public bool PayCash { get; set; }
    [Reactive] public bool PayCard { get; set; }
    [Reactive] public bool PayPix { get; set; }

    /// <summary>Texto do total — evita erro ao apagar com NumericUpDown na borda.</summary>
    [Reactive] public string? TotalAmountText { get; set; }

    [Reactive] public string AccessoriesReceived { get; set; }
    [Reactive] public string PhysicalCondition { get; set; }
    [Reactive] public string Observations { get; set; }
    /// <summary>
    /// Editing this property does not change OriginalStatus. OriginalStatus is set only when an
    /// order is loaded, or reset to Aberto for a new order.
    /// </summary>
    [Reactive] public OrderStatus OrderStatus { get; set; }
    public OrderStatus OriginalStatus { get; private set; }

    /// <summary>
    /// SetStatus and ClearStatus always write these two properties together.
    /// </summary>
    [Reactive] public string StatusMessage { get; set; }
    [Reactive] public bool HasError { get; set; }
    /// <summary>
    /// True only while the save is in progress. Validation failures return before it is set.
    /// </summary>
    [Reactive] public bool IsSaving { get; set; }

    /// <summary>
    /// Zero marks a new order. Any positive value makes SaveAsync call UpdateAsync and lets
    /// LoadPhotosAsync query photos.
    /// </summary>
    [Reactive] public int EditingDatabaseId { get; set; }
    [Reactive] public string FormHeaderText { get; set; }
    [Reactive] public string SaveActionLabel { get; set; }

    /// <summary>Fotos da OS (carregadas do histórico).</summary>
    public ObservableCollection<PhotoItem> Photos { get; }

    /// <summary>Quantidade de fotos da OS atual.</summary>
    [Reactive] public int PhotoCount { get; set; }

    // Sugestões dinâmicas
    public ObservableCollection<string> BrandSuggestions { get; }
    /// <summary>
    /// Refilled by RefreshModelSuggestions, holding at most 10 entries. BrandSuggestions holds at
    /// most 8.
    /// </summary>
    public ObservableCollection<string> ModelSuggestions { get; }
    /// <summary>
    /// Holds at most 20 lines formatted as "Brand — Model", in the same order as
    /// _lastSearchResults.
    /// </summary>
    public ObservableCollection<string> DeviceSearchResults { get; }

    [Reactive] public string DeviceSearchText { get; set; }
    /// <summary>
    /// Non-null only when an IMEI match is found but brand or model were already filled in.
    /// </summary>
    [Reactive] public string? ImeiLookupHint { get; set; }

    /// <summary>
    /// Rebuilt from scratch on each spec refresh. HasDeviceSpecs mirrors whether it has any lines.
    /// </summary>
    public ObservableCollection<SpecLineItem> DeviceSpecsList { get; }
    [Reactive] public bool HasDeviceSpecs { get; set; }

    public ReactiveCommand<Unit, Unit> ClearCustomerSelectionCommand { get; }
    public ReactiveCommand<PhotoItem, Unit> OpenPhotoCommand { get; }
    public ReactiveCommand<Unit, Unit> ApplyImeiLookupCommand { get; }

    public ServiceOrderEditorViewModel(
        ILogger<ServiceOrderEditorViewModel> logger,
        IServiceOrderService? orderService = null,
        ICustomerService? customerService = null,
        IDbContextFactory<ApplicationDbContext>? dbFactory = null)
    {
        // Every string is set to empty here because SaveAsync calls Trim on them.
        ServiceDate = DateTime.Today;
        // The pt-BR short date pattern gives day/month/year text, which TryParseServiceDate reads
        // back first.
        ServiceDateText = DateTime.Today.ToString("d", CultureInfo.GetCultureInfo("pt-BR"));
        RegisteredCustomers = new ObservableCollection<Customer>();
        CustomerName = string.Empty;
        CustomerRg = string.Empty;
        CustomerDocument = string.Empty;
        CustomerAddress = string.Empty;
        CustomerAddressNumber = string.Empty;
        CustomerCity = string.Empty;
        CustomerPhone = string.Empty;
        DeviceBrand = string.Empty;
        DeviceModel = string.Empty;
        SerialNumber = string.Empty;
        Imei = string.Empty;
        Imei2 = string.Empty;
        ScreenPassword = string.Empty;
        UnlockInfo = string.Empty;
        ProblemReported = string.Empty;
        ProblemFound = string.Empty;
        ServicePerformed = string.Empty;
        TotalAmountText = string.Empty;
        AccessoriesReceived = string.Empty;
        PhysicalCondition = string.Empty;
        Observations = string.Empty;
        StatusMessage = string.Empty;
        FormHeaderText = "Nova ordem de serviço";
        SaveActionLabel = "Salvar ordem";
        Photos = new ObservableCollection<PhotoItem>();
        BrandSuggestions = new ObservableCollection<string>();
        ModelSuggestions = new ObservableCollection<string>();
        DeviceSearchResults = new ObservableCollection<string>();
        DeviceSearchText = string.Empty;
        DeviceSpecsList = new ObservableCollection<SpecLineItem>();

        _logger = logger;
        _orderService = orderService;
        _customerService = customerService;
        _dbFactory = dbFactory;
        // Looked up through the static provider. If the provider or the service is missing, this
        // is null.
        _deviceDb = App.ServiceProvider?.GetService<DeviceDatabaseService>();

        ClearCustomerSelectionCommand = ReactiveCommand.Create(() =>
        {
            // Going through the property raises the change so the ComboBox clears. CustomerId is
            // cleared separately because the setter ignores null.
            SelectedRegisteredCustomer = null;
            CustomerId = null;
        });

        OpenPhotoCommand = ReactiveCommand.Create<PhotoItem>(photo =>
        {
            // A missing path or a deleted file is ignored silently rather than logged.
            if (photo?.FilePath == null || !File.Exists(photo.FilePath)) return;
            try
            {
                // UseShellExecute lets the operating system open the file with its default
                // application. A failure to launch is only logged.
                Process.Start(new ProcessStartInfo(photo.FilePath) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Não foi possível abrir a foto");
            }
        });

        ApplyImeiLookupCommand = ReactiveCommand.Create(() =>
        {
            // Unlike TryImeiLookup, this applies the match even when brand and model are already
            // filled, which is how the user accepts the hint.
            var hit = _deviceDb?.LookupByImei(Imei);
            if (hit != null)
            {
                DeviceBrand = hit.Brand;
                DeviceModel = hit.Model;
                // Called at once so model suggestions reflect the new brand instead of waiting for
                // the subscription.
                RefreshModelSuggestions();
                ImeiLookupHint = null;
            }
        });

        // Sugestões dinâmicas de marca e modelo, na hora: a caixa abre a lista com as sugestões
        // do texto digitado, não com as da tecla anterior.
        this.WhenAnyValue(x => x.DeviceBrand)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(_ => RefreshBrandSuggestions());

        // Not throttled, so model suggestions refresh on every keystroke.
        this.WhenAnyValue(x => x.DeviceModel)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(_ => RefreshModelSuggestions());

        // Throttle emits on a timer thread. ObserveOn moves the handler back to the UI thread
        // before it touches bound properties.
        this.WhenAnyValue(x => x.Imei)
            .Throttle(TimeSpan.FromMilliseconds(300))
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(_ => TryImeiLookup());

        // Runs on each change, including the change to empty that ApplySearchResult posts. That
        // empty change clears the lists.
        this.WhenAnyValue(x => x.DeviceSearchText)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(_ => RefreshDeviceSearch());

        // Either field changing restarts the 400 ms timer. Setting brand and model together, as
        // ApplySearchResult does, yields one spec refresh.
        this.WhenAnyValue(x => x.DeviceBrand, x => x.DeviceModel)
            .Throttle(TimeSpan.FromMilliseconds(400))
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(_ => RefreshDeviceSpecs());
    }

    /// <summary>
    /// Maps the picked line back to its hit by position. If two lines have the same text, IndexOf
    /// picks the first.
    /// </summary>
    public void ApplySearchResult(string displayText)
    {
        var idx = DeviceSearchResults.IndexOf(displayText);
        // Text that is not in the list, or a list out of step with _lastSearchResults, leaves
        // everything unchanged.
        if (idx < 0 || idx >= _lastSearchResults.Count) return;

        var hit = _lastSearchResults[idx];
        DeviceBrand = hit.Brand;
        DeviceModel = hit.Model;
        // The clearing is posted at Background priority, so it runs after the current call returns
        // rather than while the pick is being handled.
        Dispatcher.UIThread.Post(() =>
        {
            DeviceSearchText = string.Empty;
            DeviceSearchResults.Clear();
            _lastSearchResults.Clear();
        }, DispatcherPriority.Background);
        // Called directly so the model suggestions match the new brand right away.
        RefreshModelSuggestions();
    }

    /// <summary>
    /// Clears both lists together so their indexes stay aligned. Blank text or no database leaves
    /// both empty.
    /// </summary>
    private void RefreshDeviceSearch()
    {
        // A result picked in the box leaves the list as it is, so the pick can be applied from it.
        if (DeviceSearchResults.Contains(DeviceSearchText)) return;
        DeviceSearchResults.Clear();
        _lastSearchResults.Clear();

        if (_deviceDb == null || string.IsNullOrWhiteSpace(DeviceSearchText) || DeviceSearchText.Length < 1)
            return;

        // Asks for at most 20 matches. The hit list itself becomes the lookup list, so position i
        // matches display line i.
        var hits = _deviceDb.SearchAll(DeviceSearchText, 20);
        _lastSearchResults = hits;
        foreach (var hit in hits)
            DeviceSearchResults.Add(hit.Brand + " — " + hit.Model);
    }

    /// <summary>
    /// Called when a suggestion is picked. It clears the list after setting the brand, then
    /// refreshes models for the new brand.
    /// </summary>
    public void SelectBrand(string brand)
    {
        DeviceBrand = brand;
        BrandSuggestions.Clear();
        RefreshModelSuggestions();
    }

    /// <summary>
    /// Clears the model list after the pick so it closes.
    /// </summary>
    public void SelectModel(string model)
    {
        DeviceModel = model;
        ModelSuggestions.Clear();
    }

    // ─── Dynamic suggestions methods ────────────────────────────────────

    private void RefreshBrandSuggestions()
    {
        // With no database or a blank brand, the match list is empty, so the suggestions are
        // cleared.
        var brands = _deviceDb == null || string.IsNullOrWhiteSpace(DeviceBrand) ? [] : _deviceDb.GetBrands(DeviceBrand);
        // When the only match equals the typed brand (ignoring case), the list is left as it is, so
        // it does not reopen over a complete brand and a brand picked from it stays picked.
        if (brands.Count == 1 && brands[0].Equals(DeviceBrand, StringComparison.OrdinalIgnoreCase))
            return;

        BrandSuggestions.Clear();
        foreach (var b in brands.Take(8))
            BrandSuggestions.Add(b);
    }

    /// <summary>
    /// A blank model is passed as a null filter rather than whitespace. A blank brand yields no
    /// models.
    /// </summary>
    private void RefreshModelSuggestions()
    {
        var filter = string.IsNullOrWhiteSpace(DeviceModel) ? null : DeviceModel;
        var models = _deviceDb == null || string.IsNullOrWhiteSpace(DeviceBrand) ? [] : _deviceDb.GetModels(DeviceBrand, filter);
        // Same rule as brands: a single exact match leaves the list as it is.
        if (models.Count == 1 && models[0].Equals(DeviceModel, StringComparison.OrdinalIgnoreCase))
            return;

        ModelSuggestions.Clear();
        foreach (var m in models.Take(10))
            ModelSuggestions.Add(m);
    }

    /// <summary>
    /// Clears first, so specs from a previous device never remain when the new lookup finds
    /// nothing.
    /// </summary>
    private void RefreshDeviceSpecs()
    {
        DeviceSpecsList.Clear();
        HasDeviceSpecs = false;

        if (_deviceDb == null) return;
        var specs = _deviceDb.GetSpecs(DeviceBrand, DeviceModel);
        if (specs == null || !specs.HasData) return;

        foreach (var (label, value) in specs.ToDisplayList())
            DeviceSpecsList.Add(new SpecLineItem { Label = label, Value = value });

        // True only if at least one spec line was added.
        HasDeviceSpecs = DeviceSpecsList.Count > 0;
    }

    /// <summary>
    /// Fills brand and model only when both are blank. Otherwise it shows a hint. For example, with
    /// brand already typed and a matching IMEI, the fields stay as typed and ImeiLookupHint reads
    /// "IMEI detectado: " plus the match.
    /// </summary>
    private void TryImeiLookup()
    {
        // Reset on every run, so the hint disappears once the IMEI no longer matches.
        ImeiLookupHint = null;
        if (_deviceDb == null) return;

        var hit = _deviceDb.LookupByImei(Imei);
        if (hit == null) return;

        if (string.IsNullOrWhiteSpace(DeviceBrand) && string.IsNullOrWhiteSpace(DeviceModel))
        {
            DeviceBrand = hit.Brand;
            DeviceModel = hit.Model;
            RefreshModelSuggestions();
        }
        else
        {
            ImeiLookupHint = "IMEI detectado: " + hit.Brand + " " + hit.Model;
        }
    }

    // ─── Existing methods ───────────────────────────────────────────────

    public async Task PrepareNewAsync()
    {
        // ResetFormFields also sets EditingDatabaseId to 0, so the LoadPhotosAsync call at the end
        // leaves Photos empty.
        ClearStatus();
        ResetFormFields();
        // Asks the service for the next number. Without the service, the number is 1.
        if (_orderService != null)
            OrderNumber = await _orderService.GetNextOrderNumberAsync();
        else
            OrderNumber = 1;

        ServiceDate = DateTime.Today;
        ServiceDateText = ServiceDate.ToString("d", CultureInfo.GetCultureInfo("pt-BR"));
        FormHeaderText = "Nova ordem de serviço";
        SaveActionLabel = "Salvar ordem";

        // Reloading customers also clears any previous ComboBox selection.
        await LoadRegisteredCustomersAsync();
        await LoadPhotosAsync();
    }

    /// <summary>
    /// Order matters: EditingDatabaseId must be set before LoadPhotosAsync, which filters photos by
    /// it.
    /// </summary>
    public async Task BeginEditAsync(ServiceOrder o)
    {
        LoadFromOrder(o);
        EditingDatabaseId = o.Id;
        FormHeaderText = $"Editar ordem de serviço nº {o.OrderNumber}";
        SaveActionLabel = "Guardar alterações";
        await LoadRegisteredCustomersAsync();
        await LoadPhotosAsync();
    }

    /// <summary>
    /// Copies every field from the order, but does not set EditingDatabaseId. Called on its own, a
    /// later save uses whatever id was already set.
    /// </summary>
    public void LoadFromOrder(ServiceOrder o)
    {
        ClearStatus();
        OrderNumber = o.OrderNumber;
        ServiceDate = o.ServiceDate;
        ServiceDateText = o.ServiceDate.ToString("d", CultureInfo.GetCultureInfo("pt-BR"));
        CustomerId = o.CustomerId;
        CustomerName = o.CustomerName;
        CustomerRg = o.CustomerRg;
        CustomerDocument = o.CustomerDocument;
        CustomerAddress = o.CustomerAddress;
        CustomerAddressNumber = o.CustomerAddressNumber;
        CustomerCity = o.CustomerCity;
        CustomerPhone = o.CustomerPhone;
        DeviceBrand = o.DeviceBrand;
        DeviceModel = o.DeviceModel;
        SerialNumber = o.SerialNumber;
        Imei = o.Imei;
        Imei2 = o.Imei2;
        ScreenPassword = o.ScreenPassword;
        UnlockInfo = o.UnlockInfo;
        ChkNoPower = o.ChkNoPower;
        ChkNoCharge = o.ChkNoCharge;
        ChkCrackedGlass = o.ChkCrackedGlass;
        ChkBurnedDisplay = o.ChkBurnedDisplay;
        ChkSwollenBattery = o.ChkSwollenBattery;
        ChkNoAudio = o.ChkNoAudio;
        ChkNoBackCover = o.ChkNoBackCover;
        ChkNoNetwork = o.ChkNoNetwork;
        ChkWifi = o.ChkWifi;
        ChkBluetooth = o.ChkBluetooth;
        ChkCamera = o.ChkCamera;
        ChkTouch = o.ChkTouch;
        ChkSensors = o.ChkSensors;
        ChkMicrophone = o.ChkMicrophone;
        ProblemReported = o.ProblemReported;
        ProblemFound = o.ProblemFound;
        ServicePerformed = o.ServicePerformed;
        PayCash = o.PayCash;
        PayCard = o.PayCard;
        PayPix = o.PayPix;
        // A total of zero or less shows as blank. A positive total uses two decimals with a comma;
        // for example, 150.5 becomes "150,50".
        TotalAmountText = o.TotalAmount > 0 ? o.TotalAmount.ToString("F2", CultureInfo.GetCultureInfo("pt-BR")) : string.Empty;
        AccessoriesReceived = o.AccessoriesReceived;
        PhysicalCondition = o.PhysicalCondition;
        Observations = o.Observations;
        OrderStatus = o.Status;
        OriginalStatus = o.Status;
        // The backing field is cleared directly so ApplyCustomer does not run. The change is then
        // raised by hand so the picker shows no selection.
        _selectedRegisteredCustomer = null;
        this.RaisePropertyChanged(nameof(SelectedRegisteredCustomer));
        // Stored values are reformatted for display after the raw copies above, so the form shows
        // the same masks as typed input.
        CustomerPhone = BrazilianInputs.FormatBrazilPhone(CustomerPhone);
        CustomerDocument = DisplayCpfField(CustomerDocument);
        Imei = BrazilianInputs.FormatImeiDigits(Imei);
        Imei2 = BrazilianInputs.FormatImeiDigits(Imei2);
    }

    /// <summary>
    /// Checks run in a fixed order: service present, field validation, total, then date. The first
    /// failure sets an error status and returns (false, null) without persisting anything.
    /// </summary>
    public async Task<(bool Success, ServiceOrder? SavedOrder)> SaveAsync()
    {
        if (_orderService == null)
        {
            SetStatus("Serviço de ordens indisponível.", true);
            return (false, null);
        }
        if (!Validate(out var error))
        {
            SetStatus(error, true);
            return (false, null);
        }

        if (!TryParseTotal(out var total, out var totalError))
        {
            SetStatus(totalError, true);
            return (false, null);
        }

        if (!TryParseServiceDate(out var serviceDate, out var dateError))
        {
            SetStatus(dateError, true);
            return (false, null);
        }

        try
        {
            // Set inside the try block, so the finally block always resets it, even when the
            // service throws.
            IsSaving = true;
            ClearStatus();

            // Formata campos antes de persistir (mesmo texto do cadastro).
            var phone = BrazilianInputs.FormatBrazilPhone(CustomerPhone);
            var document = BrazilianInputs.FormatCpf(CustomerDocument);
            var imei = BrazilianInputs.FormatImeiDigits(Imei);
            var imei2 = BrazilianInputs.FormatImeiDigits(Imei2);
            // The formatted values are written back so the form shows exactly what was saved.
            CustomerPhone = phone;
            CustomerDocument = document;
            Imei = imei;
            Imei2 = imei2;

            // Id is 0 for a new order.
            var order = new ServiceOrder
            {
                Id = EditingDatabaseId,
                OrderNumber = OrderNumber,
                ServiceDate = serviceDate,
                CustomerId = CustomerId,
                CustomerName = CustomerName.Trim(),
                CustomerRg = CustomerRg.Trim(),
                CustomerDocument = document.Trim(),
                CustomerAddress = CustomerAddress.Trim(),
                CustomerAddressNumber = CustomerAddressNumber.Trim(),
                CustomerCity = CustomerCity.Trim(),
                CustomerPhone = phone.Trim(),
                DeviceBrand = DeviceBrand.Trim(),
                DeviceModel = DeviceModel.Trim(),
                SerialNumber = SerialNumber.Trim(),
                Imei = imei.Trim(),
                Imei2 = imei2.Trim(),
                ScreenPassword = ScreenPassword.Trim(),
                UnlockInfo = UnlockInfo.Trim(),
                ChkNoPower = ChkNoPower,
                ChkNoCharge = ChkNoCharge,
                ChkCrackedGlass = ChkCrackedGlass,
                ChkBurnedDisplay = ChkBurnedDisplay,
                ChkSwollenBattery = ChkSwollenBattery,
                ChkNoAudio = ChkNoAudio,
                ChkNoBackCover = ChkNoBackCover,
                ChkNoNetwork = ChkNoNetwork,
                ChkWifi = ChkWifi,
                ChkBluetooth = ChkBluetooth,
                ChkCamera = ChkCamera,
                ChkTouch = ChkTouch,
                ChkSensors = ChkSensors,
                ChkMicrophone = ChkMicrophone,
                ProblemReported = ProblemReported.Trim(),
                ProblemFound = ProblemFound.Trim(),
                ServicePerformed = ServicePerformed.Trim(),
                PayCash = PayCash,
                PayCard = PayCard,
                PayPix = PayPix,
                TotalAmount = total,
                AccessoriesReceived = AccessoriesReceived.Trim(),
                PhysicalCondition = PhysicalCondition.Trim(),
                Observations = Observations.Trim(),
                Status = OrderStatus
            };

            // A positive id means the order came from BeginEditAsync or an earlier save, so it is
            // updated rather than added.
            if (EditingDatabaseId > 0)
                await _orderService.UpdateAsync(order);
            else
                await _orderService.AddAsync(order);

            // Rewrites the date text in the pt-BR short form. A blank entry therefore shows
            // today's date after saving.
            ServiceDate = serviceDate;
            ServiceDateText = serviceDate.ToString("d", CultureInfo.GetCultureInfo("pt-BR"));

            // The message is chosen before EditingDatabaseId is updated, so a first save reports
            // the new-order text.
            SetStatus(EditingDatabaseId > 0 ? "Alterações guardadas." : "Ordem de serviço salva com sucesso.", false);
            // A new order keeps its id, so saving it again updates it instead of adding another.
            EditingDatabaseId = order.Id;
            _logger.LogInformation("OS {N} gravada (Id {Id})", OrderNumber, order.Id);
            return (true, order);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao salvar OS");
            SetStatus("Erro ao salvar: " + ex.Message, true);
            return (false, null);
        }
        finally
        {
            IsSaving = false;
        }
    }

    /// <summary>
    /// Copies the picked customer into the form and records its id. Phone and CPF are then
    /// reformatted for display, the same way LoadFromOrder does.
    /// </summary>
    private void ApplyCustomer(Customer c)
    {
        CustomerId = c.Id;
        CustomerName = c.Name;
        CustomerRg = c.Rg;
        CustomerDocument = c.Document;
        CustomerAddress = c.Address;
        CustomerAddressNumber = c.AddressNumber;
        CustomerCity = c.City;
        CustomerPhone = c.Phone;
        CustomerPhone = BrazilianInputs.FormatBrazilPhone(CustomerPhone);
        CustomerDocument = DisplayCpfField(CustomerDocument);
    }

    /// <summary>
    /// Clears the list and the selection before fetching, so a failed fetch leaves an empty list
    /// rather than stale customers.
    /// </summary>
    private async Task LoadRegisteredCustomersAsync()
    {
        RegisteredCustomers.Clear();
        _selectedRegisteredCustomer = null;
        this.RaisePropertyChanged(nameof(SelectedRegisteredCustomer));

        if (_customerService == null)
            return;

        try
        {
            // Customers are sorted by name before being added to the list.
            var list = (await _customerService.GetAllCustomersAsync()).OrderBy(x => x.Name).ToList();
            foreach (var c in list)
                RegisteredCustomers.Add(c);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Não foi possível carregar clientes para a OS");
        }
    }

    /// <summary>
    /// Returns every field to its blank or false state and the status to Aberto. EditingDatabaseId
    /// 0 marks the form as a new order.
    /// </summary>
    private void ResetFormFields()
    {
        ServiceDate = DateTime.Today;
        ServiceDateText = ServiceDate.ToString("d", CultureInfo.GetCultureInfo("pt-BR"));
        CustomerId = null;
        CustomerName = string.Empty;
        CustomerRg = string.Empty;
        CustomerDocument = string.Empty;
        CustomerAddress = string.Empty;
        CustomerAddressNumber = string.Empty;
        CustomerCity = string.Empty;
        CustomerPhone = string.Empty;
        DeviceBrand = string.Empty;
        DeviceModel = string.Empty;
        SerialNumber = string.Empty;
        Imei = string.Empty;
        Imei2 = string.Empty;
        ScreenPassword = string.Empty;
        UnlockInfo = string.Empty;
        ChkNoPower = false;
        ChkNoCharge = false;
        ChkCrackedGlass = false;
        ChkBurnedDisplay = false;
        ChkSwollenBattery = false;
        ChkNoAudio = false;
        ChkNoBackCover = false;
        ChkNoNetwork = false;
        ChkWifi = false;
        ChkBluetooth = false;
        ChkCamera = false;
        ChkTouch = false;
        ChkSensors = false;
        ChkMicrophone = false;
        ProblemReported = string.Empty;
        ProblemFound = string.Empty;
        ServicePerformed = string.Empty;
        PayCash = false;
        PayCard = false;
        PayPix = false;
        TotalAmountText = string.Empty;
        AccessoriesReceived = string.Empty;
        PhysicalCondition = string.Empty;
        Observations = string.Empty;
        OrderStatus = OrderStatus.Aberto;
        OriginalStatus = OrderStatus.Aberto;
        EditingDatabaseId = 0;
    }

    /// <summary>
    /// Returns the first rule that fails. Name and phone are required. CPF and both IMEIs may be
    /// blank, but if given they must be complete and valid.
    /// </summary>
    private bool Validate(out string message)
    {
        if (string.IsNullOrWhiteSpace(CustomerName))
        {
            message = "Nome do cliente é obrigatório.";
            return false;
        }
        if (string.IsNullOrWhiteSpace(CustomerPhone))
        {
            message = "Telefone do cliente é obrigatório.";
            return false;
        }
        if (!BrazilianInputs.IsValidBrazilPhoneDigits(CustomerPhone))
        {
            message = "Telefone inválido. Use DDD + número (10 ou 11 dígitos).";
            return false;
        }
        // Only digits are counted, so punctuation does not matter. For example, "123.456.789" has
        // 9 digits and gets the length message.
        var docDigits = BrazilianInputs.DigitsOnly(CustomerDocument);
        if (docDigits.Length > 0)
        {
            if (docDigits.Length != 11)
            {
                message = "CPF deve ter 11 dígitos (ou deixe em branco).";
                return false;
            }
            if (!BrazilianInputs.IsValidCpf(CustomerDocument))
            {
                message = "CPF inválido.";
                return false;
            }
        }
        if (!BrazilianInputs.IsValidOptionalImei(Imei))
        {
            message = "IMEI inválido: deixe em branco ou informe 15 dígitos.";
            return false;
        }
        if (!BrazilianInputs.IsValidOptionalImei(Imei2))
        {
            message = "IMEI secundário inválido: deixe em branco ou informe 15 dígitos.";
            return false;
        }

        message = string.Empty;
        return true;
    }

    /// <summary>
    /// More than 11 digits are shown as bare digits with punctuation stripped. From 1 to 11 digits,
    /// FormatCpf is applied. With no digits, the result is empty.
    /// </summary>
    private static string DisplayCpfField(string stored)
    {
        var d = BrazilianInputs.DigitsOnly(stored);
        return d.Length > 11 ? d :
               d.Length > 0 ? BrazilianInputs.FormatCpf(stored) : string.Empty;
    }

    /// <summary>
    /// Blank text means today, with no time part. The pt-BR culture is tried before the invariant
    /// culture. The initial ServiceDate value is returned only on failure.
    /// </summary>
    private bool TryParseServiceDate(out DateTime date, out string error)
    {
        date = ServiceDate;
        error = string.Empty;

        var text = ServiceDateText?.Trim();
        if (string.IsNullOrEmpty(text))
        {
            date = DateTime.Today.Date;
            return true;
        }

        // pt-BR reads the day before the month.
        if (DateTime.TryParse(text, CultureInfo.GetCultureInfo("pt-BR"), DateTimeStyles.None, out var parsed))
        {
            date = parsed.Date;
            return true;
        }

        // Fallback for text pt-BR rejects. The invariant culture reads the month first, so text
        // whose second number exceeds 12 can still parse.
        if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
        {
            date = parsed.Date;
            return true;
        }

        error = "Data da ordem inválida. Use o formato dd/mm/aaaa.";
        return false;
    }

    /// <summary>
    /// Blank text succeeds with a total of 0, which LoadFromOrder later shows as blank.
    /// </summary>
    private bool TryParseTotal(out decimal total, out string error)
    {
        total = 0;
        error = string.Empty;
        var text = TotalAmountText?.Trim();
        if (string.IsNullOrEmpty(text))
            return true;

        // pt-BR is tried first, so "150,00" reads as 150.00. The invariant culture is only tried
        // if that fails or the text has a decimal dot ("150.50").
        if (!BrazilianInputs.HasDecimalDot(text) && decimal.TryParse(text, NumberStyles.Number, CultureInfo.GetCultureInfo("pt-BR"), out total))
            return true;
        // In the invariant culture the comma is a group separator. So "150.50" gives 150.50, and
        // "1,500" gives 1500.
        if (decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out total))
            return true;

        error = "Valor total inválido. Use formato numérico (ex.: 150,00).";
        return false;
    }

    /// <summary>
    /// Carrega as fotos da OS atual a partir do banco de dados.
    /// Deve ser chamado depois de definir EditingDatabaseId.
    /// </summary>
    public async Task LoadPhotosAsync()
    {
        // Cleared first, so a new order or a missing factory leaves Photos empty and PhotoCount at
        // 0.
        Photos.Clear();
        PhotoCount = 0;

        if (EditingDatabaseId <= 0 || _dbFactory == null)
            return;

        try
        {
            // A short-lived context is created for this query and disposed when the method ends.
            await using var ctx = await _dbFactory.CreateDbContextAsync();
            // Photos are listed in capture order.
            var photos = await ctx.ServiceOrderPhotos
                .Where(p => p.ServiceOrderId == EditingDatabaseId)
                .OrderBy(p => p.CapturedAt)
                .ToListAsync();

            foreach (var p in photos)
            {
                // If PhotoStorageService.GetPhotoPath returns null, the expected path in the
                // order's folder is used instead. Every item still gets a path, and Exists records
                // whether the file is there.
                var filePath = PhotoStorageService.GetPhotoPath(EditingDatabaseId, p.FileName)
                               ?? Path.Combine(PhotoStorageService.GetOrderPhotosDirectory(EditingDatabaseId), p.FileName);

                var item = new PhotoItem
                {
                    Id = p.Id,
                    FileName = p.FileName,
                    Description = p.Description,
                    CapturedAt = p.CapturedAt,
                    FileSizeBytes = p.FileSizeBytes,
                    FilePath = filePath,
                    Exists = File.Exists(filePath)
                };
                // The thumbnail is loaded before the item is added to the bound collection.
                item.LoadThumbnail();
                Photos.Add(item);
            }

            // Set once, after all photos have been added.
            PhotoCount = Photos.Count;
        }
        catch (Exception ex)
        {
            // Failures are logged as warnings and not rethrown, so opening the form continues.
            _logger.LogWarning(ex, "Erro ao carregar fotos da OS {Id}", EditingDatabaseId);
        }
    }

    /// <summary>
    /// Combines the order's photo folder with the file name, and returns null when no file exists
    /// there.
    /// </summary>
    private static string? GetPhotoPath(int orderId, string fileName)
    {
        var dir = PhotoStorageService.GetOrderPhotosDirectory(orderId);
        var filePath = Path.Combine(dir, fileName);
        return File.Exists(filePath) ? filePath : null;
    }

    /// <summary>
    /// Public entry point for the view to clear the status message.
    /// </summary>
    public void ClearUserMessage() => ClearStatus();

    /// <summary>
    /// Sets the message and the error flag together, so the view styles the message to match.
    /// </summary>
    private void SetStatus(string message, bool isError)
    {
        StatusMessage = message;
        HasError = isError;
    }

    private void ClearStatus()
    {
        StatusMessage = string.Empty;
        HasError = false;
    }
}
