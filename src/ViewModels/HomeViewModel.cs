/*
 * Builds the home dashboard from the order service, the customer service and a database context
 * factory, and exposes the results as reactive properties for the view. LoadDashboardAsync does
 * all the work, both from the constructor and on each RefreshCommand run. It counts orders by
 * status, sums this month's finished-order revenue, computes bar-chart percentages and refills the
 * recent activity list. A null service skips its section, leaving those properties unchanged.
 * IsLoading is cleared in a finally block whatever fails.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using PelraLio.Data;
using PelraLio.Models;
using PelraLio.Services;

namespace PelraLio.ViewModels;

public class HomeViewModel : ViewModelBase
{
    /// <summary>
    /// Optional services: when null, the matching dashboard section is skipped and its properties
    /// keep their previous or default values.
    /// </summary>
    private readonly IServiceOrderService? _orderService;
    private readonly ICustomerService? _customerService;
    private readonly System.IServiceProvider _serviceProvider;
    private readonly Microsoft.Extensions.Logging.ILogger<HomeViewModel> _logger;

    public string Title => "Início";

    [Reactive] public int OpenOrdersCount { get; set; }
    [Reactive] public int InProgressCount { get; set; }
    [Reactive] public int CompletedCount { get; set; }
    [Reactive] public int CancelledCount { get; set; }
    [Reactive] public int TotalOrdersCount { get; set; }
    [Reactive] public int CustomerCount { get; set; }
    [Reactive] public int PendingBudgetsCount { get; set; }
    [Reactive] public bool IsLoading { get; set; }

    // Financeiro
    [Reactive] public string MonthlyRevenue { get; set; } = "R$ 0,00";
    [Reactive] public string AverageTicket { get; set; } = "R$ 0,00";
    [Reactive] public string CashRevenue { get; set; } = "R$ 0,00";
    [Reactive] public string CardRevenue { get; set; } = "R$ 0,00";
    [Reactive] public string PixRevenue { get; set; } = "R$ 0,00";

    // Percentuais do gráfico de barras (0–100)
    [Reactive] public double OpenPct { get; set; }
    [Reactive] public double InProgressPct { get; set; }
    [Reactive] public double CompletedPct { get; set; }
    [Reactive] public double CancelledPct { get; set; }

    public ObservableCollection<RecentActivityItem> RecentActivities { get; }

    public ReactiveCommand<Unit, Unit> RefreshCommand { get; }

    public HomeViewModel(
        Microsoft.Extensions.Logging.ILogger<HomeViewModel> logger,
        System.IServiceProvider serviceProvider,
        IServiceOrderService? orderService = null,
        ICustomerService? customerService = null)
    {
        _logger = logger;
        _serviceProvider = serviceProvider;
        _orderService = orderService;
        _customerService = customerService;
        RecentActivities = new ObservableCollection<RecentActivityItem>();
        RefreshCommand = ReactiveCommand.CreateFromTask(LoadDashboardAsync);

        // Starts the first load without awaiting it; LoadDashboardAsync catches its own
        // exceptions, so failures end up in the log rather than in the constructor.
        _ = LoadDashboardAsync();
    }

    private async Task LoadDashboardAsync()
    {
        try
        {
            IsLoading = true;

            if (_orderService is not null)
            {
                var total = await _orderService.GetCountAsync();
                TotalOrdersCount = total;

                var allOrders = await _orderService.GetAllAsync();
                int open = 0, inProg = 0, completed = 0, cancelled = 0;
                decimal monthRevenue = 0, cashRev = 0, cardRev = 0, pixRev = 0;
                int monthCount = 0;
                // First day of the current month in local time; only finished orders created on or
                // after it count toward the revenue figures.
                var monthStart = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);

                foreach (var o in allOrders)
                {
                    switch (o.Status)
                    {
                        case OrderStatus.Aberto: open++; break;
                        case OrderStatus.EmAndamento: inProg++; break;
                        case OrderStatus.Finalizado:
                            completed++;
                            // The revenue filter uses the order's CreatedAt, so a finished order
                            // created before monthStart adds to CompletedCount but to no revenue
                            // figure.
                            if (o.CreatedAt >= monthStart)
                            {
                                monthRevenue += o.TotalAmount;
                                monthCount++;
                                // Payment flags are independent: an order with both PayCash and
                                // PayPix adds its full amount to both totals, so the three method
                                // totals can sum to more than MonthlyRevenue.
                                if (o.PayCash) cashRev += o.TotalAmount;
                                if (o.PayCard) cardRev += o.TotalAmount;
                                if (o.PayPix) pixRev += o.TotalAmount;
                            }
                            break;
                        case OrderStatus.Cancelado: cancelled++; break;
                    }
                }
                OpenOrdersCount = open;
                InProgressCount = inProg;
                CompletedCount = completed;
                CancelledCount = cancelled;

                // N2 with pt-BR uses a dot for thousands and a comma for decimals, e.g. 1234.5
                // becomes "R$ 1.234,50".
                MonthlyRevenue = "R$ " + monthRevenue.ToString("N2", PtBr);
                // Average over this month's finished orders only; e.g. 300 over 2 orders gives "R$
                // 150,00", and with no such orders the zero string is used instead of dividing by
                // zero.
                AverageTicket = monthCount > 0 ? "R$ " + (monthRevenue / monthCount).ToString("N2", PtBr) : "R$ 0,00";
                CashRevenue = "R$ " + cashRev.ToString("N2", PtBr);
                CardRevenue = "R$ " + cardRev.ToString("N2", PtBr);
                PixRevenue = "R$ " + pixRev.ToString("N2", PtBr);

                // Only the four handled statuses are summed, so each percentage is a share of
                // those; e.g. 3 open and 1 cancelled gives OpenPct 75 and CancelledPct 25.
                var statusTotal = open + inProg + completed + cancelled;
                // With no counted orders the percentages are not reset and keep their last values.
                if (statusTotal > 0)
                {
                    OpenPct = open / (double)statusTotal * 100;
                    InProgressPct = inProg / (double)statusTotal * 100;
                    CompletedPct = completed / (double)statusTotal * 100;
                    CancelledPct = cancelled / (double)statusTotal * 100;
                }

                var recent = await _orderService.GetRecentAsync(8);
                // Cleared before refilling so repeated refreshes replace the list with up to eight
                // recent entries instead of appending.
                RecentActivities.Clear();
                foreach (var o in recent)
                    RecentActivities.Add(new RecentActivityItem
                    {
                        Title = $"OS #{o.OrderNumber} — {o.Status}",
                        Subtitle = o.CustomerName + " · " + o.DeviceModel,
                        Timestamp = o.CreatedAt.ToString("dd/MM HH:mm")
                    });
            }

            if (_customerService is not null)
            {
                var total = await _customerService.GetCountAsync();
                CustomerCount = total;
            }

            // Orçamentos pendentes via factory
            try
            {
                // Resolved from the provider on each load; when no factory is registered the
                // pending count keeps its current value. The inner try keeps a budget query
                // failure from discarding the order and customer figures already set.
                var factory = _serviceProvider.GetService<IDbContextFactory<ApplicationDbContext>>();
                if (factory is not null)
                {
                    await using var ctx = await factory.CreateDbContextAsync();
                    var pending = await ctx.Budgets.CountAsync(b => b.Status == BudgetStatus.Pendente);
                    PendingBudgetsCount = pending;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Erro ao contar orçamentos pendentes");
                PendingBudgetsCount = 0;
            }

            _logger.LogDebug("Dashboard carregado: {Orders} OS, {Customers} clientes",
                TotalOrdersCount, CustomerCount);
        }
        catch (Exception ex)
        {
            // Properties set before the failing call keep their new values; nothing is rolled
            // back.
            _logger.LogError(ex, "Erro ao carregar dashboard");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Shared culture for every currency string built in the load routine.
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");
}

/// <summary>
/// Row shown in the recent activity list; all fields are display-ready strings built in
/// LoadDashboardAsync.
/// </summary>
public class RecentActivityItem
{
    public string Title { get; set; } = string.Empty;
    public string Subtitle { get; set; } = string.Empty;
    public string Timestamp { get; set; } = string.Empty;
}
