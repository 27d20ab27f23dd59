/*
 * Keeps the customer screen's state: a list of customers split into pages of 20, a detail view
 * with the selected customer's order history, and an add/edit form held in NewCustomer. Loads
 * fetch every customer from ICustomerService, or use two sample records when no service is
 * registered, into one in-memory list. ApplyPagination then filters that list by SearchTerm,
 * slices the page into Customers and refreshes the counters and page text. A single-slot semaphore
 * lets only one load or search run at a time. UI-bound properties are set through InvokeOnUiAsync,
 * and SetMode switches screens and reloads the list whenever the list screen is shown.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Linq;
using System.Collections.ObjectModel;
using System.Reactive;
using System.Threading.Tasks;
using System;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using FluentAvalonia.UI.Controls;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using PelraLio.Models;
using PelraLio.Services;

namespace PelraLio.ViewModels;

/// <summary>
/// ViewModel para a página principal de gerenciamento de clientes
/// </summary>
public class CustomersViewModel : ViewModelBase, IResettableView
{
    /// <summary>
    /// Number of customers per page in ApplyPagination; it also sets the page count and the
    /// "Mostrando x a y" range text.
    /// </summary>
    private const int PageSize = 20;
    /// <summary>
    /// Null when no ICustomerService is registered; every data path checks this and falls back to
    /// sample data or local-only changes.
    /// </summary>
    private readonly ICustomerService? _customerService;
    private readonly ILogger<CustomersViewModel> _logger;
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// One slot shared by LoadCustomersAsync and SearchCustomersAsync; both take it with a zero
    /// timeout, so a second call while one runs is skipped rather than queued.
    /// </summary>
    private readonly SemaphoreSlim _loadingSemaphore = new(1, 1);

    private enum CustomerViewMode
    {
        List,
        View,
        Add
    }
    
    // Armazena todos os dados carregados para filtragem
    private List<Customer> _allCustomers = new();

    [Reactive]
    public string Title { get; private set; }

    /// <summary>Caminho de navegação tipo Stitch (Clientes  ›  …).</summary>
    [Reactive]
    public string Breadcrumb { get; set; }

    [Reactive]
    public bool IsListMode { get; private set; }

    [Reactive]
    public bool IsViewMode { get; private set; }

    [Reactive]
    public bool IsAddMode { get; private set; }

    [Reactive]
    public Customer? ViewingCustomer { get; set; }

    [Reactive]
    public CustomerViewModel NewCustomer { get; set; }
    
    /// <summary>
    /// Holds only the current page of filtered customers, rebuilt on each ApplyPagination call; the
    /// full loaded set lives in _allCustomers.
    /// </summary>
    [Reactive]
    public ObservableCollection<Customer> Customers { get; set; }
    
    [Reactive]
    public string SearchTerm { get; set; }
    
    [Reactive]
    public bool IsLoading { get; set; }
    
    [Reactive]
    public string ErrorMessage { get; set; } = string.Empty;

    [Reactive]
    public bool HasError { get; set; }
    
    /// <summary>
    /// Kept between 1 and TotalPages by ApplyPagination, which clamps it after filtering or
    /// deletions.
    /// </summary>
    [Reactive]
    public int CurrentPage { get; set; } = 1;
    
    [Reactive]
    public int TotalPages { get; set; }
    
    [Reactive]
    public string PageInfo { get; set; } = string.Empty;
    
    [Reactive]
    public bool CanGoNext { get; set; } = false;
    
    [Reactive]
    public bool CanGoPrev { get; set; } = false;

    // Métricas para o painel KPI
    [Reactive]
    public int MetricTotal { get; set; }

    /// <summary>
    /// These counters come from the whole loaded list in UpdateMetrics, so a search does not change
    /// them.
    /// </summary>
    [Reactive]
    public int MetricAtivos { get; set; }

    [Reactive]
    public int MetricInativos { get; set; }
    
    // Histórico de ordens do cliente selecionado
    public ObservableCollection<ServiceOrder> CustomerHistory { get; } = new();

    [Reactive]
    public int CustomerHistoryCount { get; set; } = 0;

    /// <summary>
    /// Preformatted with the pt-BR culture by LoadCustomerHistoryAsync and reset to zero at the
    /// start of each history load.
    /// </summary>
    [Reactive]
    public string CustomerHistoryTotal { get; set; } = "R$ 0,00";

    public ReactiveCommand<Unit, Unit> AddCustomerCommand { get; }
    public ReactiveCommand<Unit, Unit> ListCustomersCommand { get; }
    public ReactiveCommand<Unit, Unit> ClearFilterCommand { get; }
    public ReactiveCommand<Unit, Unit> PerformSearchCommand { get; }
    public ReactiveCommand<Customer, Unit> ViewCustomerCommand { get; }
    public ReactiveCommand<Customer, Unit> EditCustomerCommand { get; }
    /// <summary>Vai para edição a partir da tela de detalhes (já carregada).</summary>
    public ReactiveCommand<Unit, Unit> EditFromViewCommand { get; }
    public ReactiveCommand<Customer, Unit> DeleteCustomerCommand { get; }
    public ReactiveCommand<Customer, Unit> SendWhatsAppCommand { get; }
    public ReactiveCommand<Unit, Unit> RefreshCommand { get; }
    public ReactiveCommand<Unit, Unit> NextPageCommand { get; }
    public ReactiveCommand<Unit, Unit> PrevPageCommand { get; }

    /// <summary>
    /// Construtor com injeção de dependência; tolerante a ausência do serviço.
    /// </summary>
    public CustomersViewModel(ILogger<CustomersViewModel> logger, IServiceProvider serviceProvider)
    {
        Title = "Clientes";
        Breadcrumb = string.Empty;
        IsListMode = true;
        Customers = new ObservableCollection<Customer>();
        SearchTerm = string.Empty;
        ErrorMessage = string.Empty;
        CurrentPage = 1;
        PageInfo = string.Empty;
        CustomerHistory = new ObservableCollection<ServiceOrder>();
        CustomerHistoryTotal = "R$ 0,00";

        _logger = logger;
        _serviceProvider = serviceProvider;
        // GetService returns null rather than throwing when the service is not registered, which
        // is what makes the view model work without it.
        _customerService = _serviceProvider.GetService<ICustomerService>();

        // ActivatorUtilities fills the form view model's constructor arguments from the provider,
        // so it need not be registered itself.
        NewCustomer = ActivatorUtilities.CreateInstance<CustomerViewModel>(_serviceProvider);

        _logger.LogDebug("Inicializando CustomersViewModel (serviço disponível: {HasService})", _customerService != null);

        // Inicializar comandos antes de chamar LoadCustomersAsync
        AddCustomerCommand = ReactiveCommand.Create(() => { NewCustomer.ClearCommand.Execute(null); SetMode(CustomerViewMode.Add); });
        ListCustomersCommand = ReactiveCommand.Create(() => SetMode(CustomerViewMode.List));
        ClearFilterCommand = ReactiveCommand.CreateFromTask(ClearFilterAndReloadAsync);
        PerformSearchCommand = ReactiveCommand.CreateFromTask(SearchCustomersAsync);
        ViewCustomerCommand = ReactiveCommand.Create<Customer>(ViewCustomer);
        EditCustomerCommand = ReactiveCommand.Create<Customer>(EditCustomer);
        EditFromViewCommand = ReactiveCommand.Create(EditFromView);
        DeleteCustomerCommand = ReactiveCommand.CreateFromTask<Customer>(DeleteCustomerAsync);
        // A null customer is ignored; otherwise the phone number is handed to WhatsAppService with
        // a null message.
        SendWhatsAppCommand = ReactiveCommand.Create<Customer>(c =>
        {
            if (c != null)
            {
                WhatsAppService.SendQuickMessage(c.Phone, null);
            }
        });
        // Refresh goes through the same semaphore guard, so pressing it during a running load or
        // search does nothing.
        RefreshCommand = ReactiveCommand.CreateFromTask(LoadCustomersAsync);
        NextPageCommand = ReactiveCommand.Create(GoToNextPage);
        PrevPageCommand = ReactiveCommand.Create(GoToPrevPage);

        // SetMode(List) already starts a load; the next call is dropped by the semaphore if that
        // first load still holds it.
        SetMode(CustomerViewMode.List);
        _ = LoadCustomersAsync();
    }

    /// <summary>
    /// Only leaves another screen; calling it while already on the list does not trigger a reload.
    /// </summary>
    public void ResetToList()
    {
        if (!IsListMode)
        {
            SetMode(CustomerViewMode.List);
        }
    }


    /// <summary>
    /// Sets exactly one of the three mode flags, then the title, status and breadcrumb, and only
    /// for List mode resets the search and reloads.
    /// </summary>
    private void SetMode(CustomerViewMode mode)
    {
        _logger.LogDebug("Alterando modo da tela para {Mode}", mode);

        IsListMode = mode == CustomerViewMode.List;
        IsViewMode = mode == CustomerViewMode.View;
        IsAddMode = mode == CustomerViewMode.Add;

        Title = mode switch
        {
            CustomerViewMode.List => "Clientes",
            CustomerViewMode.View => "Detalhes do Cliente",
            CustomerViewMode.Add => "Cadastro de Cliente",
            _ => "Clientes"
        };

        // Any error or "no results" message from the previous screen is cleared on every mode
        // change.
        ClearStatus();

        // The View and edit cases read ViewingCustomer and NewCustomer, so callers must set those
        // before calling SetMode; an Add with an Id above zero is shown as editing that customer.
        Breadcrumb = mode switch
        {
            CustomerViewMode.View when ViewingCustomer != null
                => $"Clientes  ›  {ViewingCustomer.Name}",
            CustomerViewMode.Add when NewCustomer?.Id > 0
                => $"Clientes  ›  {NewCustomer.Name}  ›  Editar",
            CustomerViewMode.Add => "Clientes  ›  Novo cliente",
            _ => string.Empty
        };

        // Recarrega a lista somente ao voltar para o modo de listagem (evita dados/filtros obsoletos).
        if (mode == CustomerViewMode.List)
        {
            // Clearing the term first means the reload's ApplyPagination shows the unfiltered list
            // from page 1.
            SearchTerm = string.Empty;
            _ = LoadCustomersAsync();
        }
    }
    
    private async Task ClearFilterAndReloadAsync()
    {
        SearchTerm = string.Empty;
        await LoadCustomersAsync();
    }
    
    private async Task LoadCustomersAsync()
    {
        // WaitAsync(0) returns false at once if the slot is taken, so the method exits without
        // touching the loading flag or status.
        if (!await _loadingSemaphore.WaitAsync(0))
        {
            _logger.LogDebug("LoadCustomersAsync ignorado: operação já em andamento");
            return;
        }

        try
        {
            _logger.LogDebug("Carregando clientes do banco de dados");
            await SetLoadingAsync(true);
            ClearStatus();
            
            if (_customerService == null)
            {
                _logger.LogWarning("CustomerService indisponível; carregando dados de exemplo");
                // The early return still runs the finally block, so the loading flag is cleared
                // and the semaphore released.
                await ReplaceCustomersAsync(GetSampleData());
                return;
            }
            
            var customers = await _customerService.GetAllCustomersAsync();
            await ReplaceCustomersAsync(customers);
            
            _logger.LogInformation("Carregados {Count} clientes", _allCustomers.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao carregar clientes");
            await SetStatusAsync("Erro ao carregar clientes.", true);
        }
        finally
        {
            // Runs on success, error and early return; the release pairs with the successful
            // WaitAsync above.
            await SetLoadingAsync(false);
            _loadingSemaphore.Release();
        }
    }

    private async Task SearchCustomersAsync()
    {
        if (!await _loadingSemaphore.WaitAsync(0))
        {
            _logger.LogDebug("SearchCustomersAsync ignorado: operação já em andamento");
            return;
        }

        try
        {
            _logger.LogDebug("Buscando clientes com termo '{Term}'", SearchTerm);
            await SetLoadingAsync(true);
            ClearStatus();
            
            if (string.IsNullOrWhiteSpace(SearchTerm))
            {
                // The slot is given back before calling LoadCustomersAsync so that call can take
                // it; otherwise its zero-timeout wait would fail and nothing would load.
                _loadingSemaphore.Release();
                await LoadCustomersAsync();
                return;
            }
            
            if (_customerService == null)
            {
                _logger.LogWarning("CustomerService indisponível para busca");
                // Sem serviço, usa os dados de exemplo ou os já carregados
                if (_allCustomers.Count == 0)
                {
                    await ReplaceCustomersAsync(GetSampleData());
                }
                else
                {
                    // Already loaded data is reused: going back to page 1 and paginating again
                    // applies the current SearchTerm.
                    await InvokeOnUiAsync(() =>
                    {
                        CurrentPage = 1;
                        ApplyPagination();
                    });
                }
                
                // The match count is recomputed from _allCustomers with the same filter
                // ApplyPagination used, only to decide on the "not found" message and the log.
                var sampleCount = FilterCustomers(_allCustomers, SearchTerm).Count();
                if (sampleCount == 0)
                {
                    await SetStatusAsync("Nenhum cliente encontrado.", true);
                }
                _logger.LogInformation("Busca retornou {Count} clientes", sampleCount);
                return;
            }
            
            // Se temos dados carregados, filtramos localmente
            if (_allCustomers.Count == 0)
            {
                // Data is fetched only when nothing is loaded yet; after that, searches filter the
                // cached list and do not reach the service.
                var customers = await _customerService.GetAllCustomersAsync();
                await ReplaceCustomersAsync(customers);
            }
            else
            {
                await InvokeOnUiAsync(() =>
                {
                    CurrentPage = 1;
                    ApplyPagination();
                });
            }
            
            var filteredCount = FilterCustomers(_allCustomers, SearchTerm).Count();
            if (filteredCount == 0)
            {
                await SetStatusAsync("Nenhum cliente encontrado.", true);
            }
            _logger.LogInformation("Busca retornou {Count} clientes", filteredCount);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao buscar clientes com termo '{Term}'", SearchTerm);
            await SetStatusAsync("Erro ao buscar clientes.", true);
        }
        finally
        {
            await SetLoadingAsync(false);
            // Releases only while the slot is still taken; on the empty-term path
            // LoadCustomersAsync has already released it, so the count is 1 and no second release
            // happens.
            if (_loadingSemaphore.CurrentCount == 0)
            {
                _loadingSemaphore.Release();
            }
        }
    }

    public void ViewCustomer(Customer? customer)
    {
        if (customer == null) return;
        // Set before SetMode so the breadcrumb can show this customer's name.
        ViewingCustomer = customer;
        SetMode(CustomerViewMode.View);
        // Started without being awaited; a load that ends after another customer was opened
        // leaves the history alone.
        _ = LoadCustomerHistoryAsync(customer.Id);
    }

    private void EditFromView()
    {
        if (ViewingCustomer == null) return;
        EditCustomer(ViewingCustomer);
    }
    
    /// <summary>
    /// Shared by the list's edit command and EditFromView; a null customer or missing form only
    /// sets a status message.
    /// </summary>
    private void EditCustomer(Customer? customer)
    {
        if (customer == null)
        {
            _logger.LogWarning("EditCustomer chamado sem cliente selecionado");
            SetStatus("Selecione um cliente para editar.", true);
            return;
        }
        
        if (NewCustomer == null)
        {
            _logger.LogWarning("NewCustomer indisponível; não é possível iniciar edição");
            SetStatus("Erro ao preparar formulário de edição.", true);
            return;
        }
        
        _logger.LogInformation("Iniciando edição do cliente {Id} - {Name}", customer.Id, customer.Name);
        // The form is filled before SetMode because the breadcrumb uses NewCustomer.Id and Name to
        // choose the edit text.
        NewCustomer.LoadFromCustomer(customer);
        SetMode(CustomerViewMode.Add);
        // The history is loaded for the edit screen as well, without waiting, under the same
        // stale-result check as the detail view.
        _ = LoadCustomerHistoryAsync(customer.Id);
    }
    
    // Counts history loads; a load that ends after a later one has started is dropped.
    private int _historyLoads;

    private async Task LoadCustomerHistoryAsync(int customerId)
    {
        // Each call takes the next number; after the await, only the call whose number is still
        // the latest writes its results.
        var load = ++_historyLoads;
        // Cleared right away, before any await, so the previous customer's orders are never shown
        // under the new one, even if the fetch fails.
        CustomerHistory.Clear();
        CustomerHistoryCount = 0;
        CustomerHistoryTotal = "R$ 0,00";

        if (_customerService == null)
            return;

        try
        {
            var orders = await _customerService.GetOrdersByCustomerAsync(customerId);
            // A newer history load began while this one waited, so this result is dropped.
            if (load != _historyLoads) return;
            foreach (var order in orders)
                CustomerHistory.Add(order);

            CustomerHistoryCount = orders.Count;
            var total = orders.Sum(o => o.TotalAmount);
            // Formatted with pt-BR grouping: a total of 1234.5 becomes "R$ 1.234,50".
            CustomerHistoryTotal = $"R$ {total.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"))}";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Erro ao carregar histórico do cliente {Id}", customerId);
        }
    }
    
    private async Task DeleteCustomerAsync(Customer? customer)
    {
        if (customer == null)
        {
            _logger.LogWarning("DeleteCustomerAsync chamado sem cliente selecionado");
            await SetStatusAsync("Selecione um cliente para excluir.", true);
            return;
        }

        // Declining the dialog, or having no main window to host it, ends the delete with no
        // message.
        if (!await ConfirmDeleteAsync($"Excluir cliente \"{customer.Name}\"?", "Esta ação não pode ser desfeita."))
        {
            return;
        }

        try
        {
            _logger.LogInformation("Excluindo cliente {Id} - {Name}", customer.Id, customer.Name);

            // Without a service the customer is only removed from the in-memory list; nothing is
            // saved.
            if (_customerService == null)
            {
                await RemoveFromCollectionAsync(customer);
                return;
            }
            
            if (await _customerService.DeleteCustomerAsync(customer.Id))
            {
                _logger.LogInformation("Cliente {Id} excluído com sucesso", customer.Id);
                await RemoveFromCollectionAsync(customer);
                // Leaving the detail screen of the deleted customer goes through SetMode(List),
                // which also reloads from the service.
                if (IsViewMode) await InvokeOnUiAsync(() => SetMode(CustomerViewMode.List));
            }
            else
            {
                _logger.LogWarning("Falha ao excluir cliente {Id}", customer.Id);
                await SetStatusAsync("Falha ao excluir cliente.", true);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erro ao excluir cliente {Id}", customer.Id);
            await SetStatusAsync("Erro ao excluir cliente.", true);
        }
    }

    private static async Task<bool> ConfirmDeleteAsync(string title, string message)
    {
        // The dialog needs a desktop lifetime with a main window as owner; in any other case this
        // returns false, which cancels the delete.
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime lifetime)
            return false;
        var owner = lifetime.MainWindow;
        if (owner == null)
            return false;

        // Cancel is the default button, so pressing Enter does not delete.
        var dialog = new FAContentDialog
        {
            Title = title,
            Content = message,
            PrimaryButtonText = "Excluir",
            CloseButtonText = "Cancelar",
            DefaultButton = FAContentDialogButton.Close
        };

        // Only the primary "Excluir" button counts as confirmation; closing the dialog any other
        // way returns false.
        return await dialog.ShowAsync(owner) == FAContentDialogResult.Primary;
    }
    
    /// <summary>
    /// Used by the load and search paths when no service is registered; CreatedAt is relative to
    /// the current time.
    /// </summary>
    private static IEnumerable<Customer> GetSampleData()
    {
        return new List<Customer>
        {
            new Customer 
            { 
                Id = 1, 
                Name = "João Silva", 
                Document = "123.456.789-00", 
                Rg = "12.345.678-9",
                Type = CustomerType.Individual, 
                Phone = "(11) 98765-4321", 
                Email = "joao@example.com",
                Address = "Rua Principal",
                AddressNumber = "123",
                City = "São Paulo",
                State = "SP",
                ZipCode = "01234-567",
                CreatedAt = DateTime.Now.AddDays(-30)
            },
            new Customer 
            { 
                Id = 2, 
                Name = "ABC Comércio Ltda", 
                Document = "12.345.678/0001-90", 
                Rg = "",
                Type = CustomerType.Company, 
                Phone = "(11) 3456-7890", 
                Email = "contato@abccomercio.com",
                Address = "Av. Comercial",
                AddressNumber = "456",
                City = "São Paulo",
                State = "SP",
                ZipCode = "04567-890",
                CreatedAt = DateTime.Now.AddDays(-15)
            },
        };
    }

    /// <summary>
    /// The list replacement, page reset and pagination run together on the UI thread, so the view
    /// never sees new data with an old page number.
    /// </summary>
    private Task ReplaceCustomersAsync(IEnumerable<Customer> customers)
    {
        return InvokeOnUiAsync(() =>
        {
            _allCustomers = customers.ToList();
            CurrentPage = 1;
            ApplyPagination();
        });
    }

    /// <summary>
    /// CurrentPage is kept; ApplyPagination clamps it if the page empties, so removing the only
    /// customer on page 2 of 21 leaves 20 customers and moves back to page 1.
    /// </summary>
    private Task RemoveFromCollectionAsync(Customer customer)
    {
        return InvokeOnUiAsync(() =>
        {
            _allCustomers.Remove(customer);
            ApplyPagination();
        });
    }

    private void GoToNextPage()
    {
        // The guards rely on CanGoNext and CanGoPrev, which ApplyPagination sets from the last
        // filtered count.
        if (!CanGoNext) return;
        CurrentPage++;
        ApplyPagination();
    }
    
    private void GoToPrevPage()
    {
        if (!CanGoPrev) return;
        CurrentPage--;
        ApplyPagination();
    }

    /// <summary>
    /// Refreshes metrics, filters the full list, clamps the page and rebuilds Customers and the
    /// paging fields; every change to data, term or page goes through here.
    /// </summary>
    private void ApplyPagination()
    {
        UpdateMetrics();

        var filtered = FilterCustomers(_allCustomers, SearchTerm).ToList();
        // With 45 matches, 45 / 20 = 2.25 rounds up to 3 pages; no matches still give one page so
        // CurrentPage can stay at 1.
        TotalPages = filtered.Count == 0 ? 1 : (int)Math.Ceiling(filtered.Count / (double)PageSize);

        // Clamping happens after TotalPages is updated, so a narrower search or a deletion cannot
        // leave the page past the end.
        if (CurrentPage > TotalPages) CurrentPage = TotalPages;
        if (CurrentPage < 1) CurrentPage = 1;

        var start = (CurrentPage - 1) * PageSize;

        // For page 3 of 45 matches, start is 40 and the page holds items 41 to 45.
        var pageItems = filtered.Skip(start).Take(PageSize).ToList();

        Customers.Clear();
        foreach (var customer in pageItems)
        {
            Customers.Add(customer);
        }

        CanGoPrev = CurrentPage > 1;
        CanGoNext = CurrentPage < TotalPages;
        
        if (filtered.Count == 0)
        {
            PageInfo = "Nenhum cliente encontrado";
        }
        else
        {
            var rangeStart = start + 1;
            // The end of the range is capped at the match count, so the last page of 45 reads
            // "Mostrando 41 a 45 de 45 clientes".
            var rangeEnd = Math.Min(start + PageSize, filtered.Count);
            PageInfo = $"Mostrando {rangeStart} a {rangeEnd} de {filtered.Count} clientes";
        }
    }

    private void UpdateMetrics()
    {
        MetricTotal = _allCustomers.Count;
        // Active and inactive are counted separately, so the two always add up to MetricTotal.
        MetricAtivos = _allCustomers.Count(c => c.Active);
        MetricInativos = _allCustomers.Count(c => !c.Active);
    }

    private static IEnumerable<Customer> FilterCustomers(IEnumerable<Customer> customers, string? searchTerm)
    {
        if (string.IsNullOrWhiteSpace(searchTerm))
            return customers;
            
        // Blank or null terms return the input unchanged; otherwise the term is lowercased once
        // and compared with lowercased fields.
        var normalizedTerm = searchTerm.ToLower();

        // A match in any field keeps the customer; Phone is compared with the term as typed,
        // without lowercasing either side.
        return customers.Where(c =>
            c.Name.ToLower().Contains(normalizedTerm) ||
            c.Document.ToLower().Contains(normalizedTerm) ||
            c.Rg.ToLower().Contains(normalizedTerm) ||
            c.Email.ToLower().Contains(normalizedTerm) ||
            c.Phone.Contains(searchTerm) ||
            c.City.ToLower().Contains(normalizedTerm));
    }

    private Task SetLoadingAsync(bool isLoading)
    {
        // Routed through InvokeOnUiAsync because the load and search methods may resume after an
        // await away from the UI thread.
        return InvokeOnUiAsync(() => IsLoading = isLoading);
    }

    private Task SetStatusAsync(string message, bool isError)
    {
        return InvokeOnUiAsync(() => SetStatus(message, isError));
    }

    private void SetStatus(string message, bool isError)
    {
        ErrorMessage = message;
        HasError = isError;
    }

    private void ClearStatus()
    {
        ErrorMessage = string.Empty;
        HasError = false;
    }

    /// <summary>
    /// Already on the UI thread the action runs inline and at once; otherwise it is posted to the
    /// Avalonia dispatcher and awaited.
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
}
