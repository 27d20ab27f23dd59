/*
 * Reads and writes repair orders in SQLite with one short-lived context per call. Lists come
 * newest order number first, except the recent list, which is ordered by creation time. Search
 * branches on whether the term parses as an integer, and new order numbers come from the current
 * maximum. Updates keep the stored creation time and, when the edited order has no tracking token,
 * the stored token.
 */
using Microsoft.Extensions.Logging;
using PelraLio.Data;
using PelraLio.Models;

namespace PelraLio.Services;

public interface IServiceOrderService
{
    Task<List<ServiceOrder>> GetAllAsync();
    Task<List<ServiceOrder>> SearchAsync(string term);
    Task<ServiceOrder?> GetByIdAsync(int id);
    Task<int> GetNextOrderNumberAsync();
    Task<int> AddAsync(ServiceOrder order);
    Task UpdateAsync(ServiceOrder order);
    Task<int> GetCountAsync();
    Task<List<ServiceOrder>> GetRecentAsync(int count);
}

/// <summary>
/// Ordens de serviço em SQLite, um contexto por chamada (ver CustomerService).
/// </summary>
public class ServiceOrderService : IServiceOrderService
{
    private readonly IDbContextFactory<ApplicationDbContext> _dbFactory;
    private readonly ILogger<ServiceOrderService> _logger;

    public ServiceOrderService(IDbContextFactory<ApplicationDbContext> dbFactory, ILogger<ServiceOrderService> logger)
    {
        _dbFactory = dbFactory;
        _logger = logger;
    }

    public async Task<List<ServiceOrder>> GetAllAsync()
    {
        await using var ctx = await _dbFactory.CreateDbContextAsync();
        return await ctx.ServiceOrders.AsNoTracking().OrderByDescending(o => o.OrderNumber).ToListAsync();
    }

    public async Task<List<ServiceOrder>> SearchAsync(string term)
    {
        if (string.IsNullOrWhiteSpace(term))
            return await GetAllAsync();

        // A term that parses as an int, such as "57", returns only order 57, which is at most one
        // row because OrderNumber is unique.
        var raw = term.Trim();
        await using var ctx = await _dbFactory.CreateDbContextAsync();
        // Um número procura o nº da OS; outro texto procura cliente, aparelho e telefone.
        if (int.TryParse(raw, out var number))
            return await ctx.ServiceOrders.AsNoTracking().Where(o => o.OrderNumber == number).ToListAsync();

        // Only other text reaches this point: name, brand and model match case-insensitively as
        // substrings, and the phone is matched against the trimmed term as typed.
        var lower = raw.ToLower();
        return await ctx.ServiceOrders.AsNoTracking()
            .Where(o => o.CustomerName.ToLower().Contains(lower)
                     || o.DeviceBrand.ToLower().Contains(lower)
                     || o.DeviceModel.ToLower().Contains(lower)
                     || o.CustomerPhone.Contains(raw))
            .OrderByDescending(o => o.OrderNumber)
            .ToListAsync();
    }

    public async Task<ServiceOrder?> GetByIdAsync(int id)
    {
        await using var ctx = await _dbFactory.CreateDbContextAsync();
        return await ctx.ServiceOrders.AsNoTracking().FirstOrDefaultAsync(o => o.Id == id);
    }

    public async Task<int> GetNextOrderNumberAsync()
    {
        await using var ctx = await _dbFactory.CreateDbContextAsync();
        // The int? cast makes an empty table give null, hence 0 and a first number of 1; with
        // orders up to 57 the next number is 58. Nothing reserves that number, so the unique index
        // rejects it if another order is saved with it first.
        var max = await ctx.ServiceOrders.MaxAsync(o => (int?)o.OrderNumber) ?? 0;
        return max + 1;
    }

    public async Task<int> AddAsync(ServiceOrder order)
    {
        await using var ctx = await _dbFactory.CreateDbContextAsync();
        ctx.ServiceOrders.Add(order);
        // Id fica preenchido na própria instância, que os chamadores leem depois.
        await ctx.SaveChangesAsync();
        _logger.LogInformation("OS {N} criada (Id {Id})", order.OrderNumber, order.Id);
        return order.Id;
    }

    public async Task UpdateAsync(ServiceOrder order)
    {
        await using var ctx = await _dbFactory.CreateDbContextAsync();
        // Unlike CustomerService, a missing order throws here instead of returning false.
        var existing = await ctx.ServiceOrders.FindAsync(order.Id)
            ?? throw new InvalidOperationException($"OS Id={order.Id} não encontrada.");

        // O editor reconstrói a OS sem a data de criação nem o token de rastreio: ficam os gravados.
        var (createdAt, token) = (existing.CreatedAt, existing.TrackingToken);
        // Overwrites every mapped scalar on the stored row, CreatedAt and TrackingToken included,
        // which the next lines deal with.
        ctx.Entry(existing).CurrentValues.SetValues(order);
        existing.CreatedAt = createdAt;
        // A OS do chamador também recebe o token gravado, para que a sincronização envie o token que ela tem.
        if (string.IsNullOrWhiteSpace(order.TrackingToken))
            existing.TrackingToken = order.TrackingToken = token;
        await ctx.SaveChangesAsync();
        _logger.LogInformation("OS {N} atualizada", order.OrderNumber);
    }

    public async Task<int> GetCountAsync()
    {
        await using var ctx = await _dbFactory.CreateDbContextAsync();
        // Counts all orders, whatever their status.
        return await ctx.ServiceOrders.CountAsync();
    }

    public async Task<List<ServiceOrder>> GetRecentAsync(int count)
    {
        await using var ctx = await _dbFactory.CreateDbContextAsync();
        // Sorted by CreatedAt rather than OrderNumber; count caps the rows, so 5 gives the five
        // newest orders and 0 gives an empty list.
        return await ctx.ServiceOrders.AsNoTracking()
            .OrderByDescending(o => o.CreatedAt)
            .Take(count)
            .ToListAsync();
    }
}
