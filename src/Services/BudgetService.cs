/*
 * Reads and writes budgets and their items through Entity Framework Core. Every method opens its
 * own context from the factory and disposes it when the method returns, so no tracked state is
 * shared between calls. Because of that, reads load Items eagerly. UpdateAsync reconciles an
 * edited budget's items against the stored ones, and GetNextBudgetNumberAsync derives the next
 * number from the stored maximum.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PelraLio.Data;
using PelraLio.Models;

namespace PelraLio.Services;

/// <summary>
/// Persistência de orçamentos em SQLite via Repository/Factory.
/// </summary>
public class BudgetService : IBudgetService
{
    private readonly IDbContextFactory<ApplicationDbContext> _dbFactory;
    private readonly ILogger<BudgetService> _logger;

    public BudgetService(IDbContextFactory<ApplicationDbContext> dbFactory, ILogger<BudgetService> logger)
    {
        _dbFactory = dbFactory;
        _logger = logger;
    }

    public async Task<List<Budget>> GetAllAsync()
    {
        await using var ctx = await _dbFactory.CreateDbContextAsync();

        return await ctx.Budgets
            .Include(b => b.Items)
            .OrderByDescending(b => b.CreatedAt)
            .ToListAsync();
    }

    /// <summary>
    /// A blank or whitespace term falls back to the full list. Otherwise the trimmed, lower-cased
    /// term is first tried as an integer, so " 42 " returns only budget number 42, unsorted. A term
    /// like "Ana" matches any budget whose customer name or device model contains "ana" in any
    /// letter case.
    /// </summary>
    public async Task<List<Budget>> SearchAsync(string term)
    {
        if (string.IsNullOrWhiteSpace(term))
            return await GetAllAsync();

        await using var ctx = await _dbFactory.CreateDbContextAsync();

        // Pesquisa por numérico → BudgetNumber exato
        var lower = term.Trim().ToLowerInvariant();

        if (int.TryParse(lower, out var num))
        {
            return await ctx.Budgets
                .Include(b => b.Items)
                .Where(b => b.BudgetNumber == num)
                .ToListAsync();
        }

        return await ctx.Budgets
            .Include(b => b.Items)
            .Where(b => b.CustomerName.ToLower().Contains(lower)
                     || b.DeviceModel.ToLower().Contains(lower))
            .OrderByDescending(b => b.CreatedAt)
            .ToListAsync();
    }

    public async Task<Budget?> GetByIdAsync(int id)
    {
        await using var ctx = await _dbFactory.CreateDbContextAsync();

        return await ctx.Budgets
            .Include(b => b.Items)
            .FirstOrDefaultAsync(b => b.Id == id);
    }

    public async Task<int> GetNextBudgetNumberAsync()
    {
        await using var ctx = await _dbFactory.CreateDbContextAsync();

        // Casting to int? makes MaxAsync return null on an empty table instead of throwing, so an
        // empty table yields 1 and a stored maximum of 41 yields 42.
        var max = await ctx.Budgets.MaxAsync(b => (int?)b.BudgetNumber) ?? 0;

        return max + 1;
    }

    public async Task AddAsync(Budget budget)
    {
        await using var ctx = await _dbFactory.CreateDbContextAsync();

        ctx.Budgets.Add(budget);

        await ctx.SaveChangesAsync();

        _logger.LogInformation("Orçamento {N} criado (Id {Id})", budget.BudgetNumber, budget.Id);
    }

    public async Task UpdateAsync(Budget budget)
    {
        await using var ctx = await _dbFactory.CreateDbContextAsync();

        // An unknown Id throws here, before anything is changed or saved.
        var existing = await ctx.Budgets
            .Include(b => b.Items)
            .FirstOrDefaultAsync(b => b.Id == budget.Id)
            ?? throw new InvalidOperationException($"Orçamento Id={budget.Id} não encontrado.");

        // Atualiza campos escalares. A tela reconstrói o orçamento ao salvar, sem a data de criação
        // nem os vínculos que não mostra: ficam os gravados.
        var (createdAt, customerId, orderId) = (existing.CreatedAt, existing.CustomerId, existing.ServiceOrderId);
        // SetValues copies the incoming scalar properties onto the tracked entity and leaves the
        // Items navigation alone. The three saved values are then restored, so the creation date
        // always stays as stored, and a null link from the form never erases a stored one.
        ctx.Entry(existing).CurrentValues.SetValues(budget);
        existing.CreatedAt = createdAt;
        existing.CustomerId = budget.CustomerId ?? customerId;
        existing.ServiceOrderId = budget.ServiceOrderId ?? orderId;

        // ── Reconcilia itens ──────────────────────────────
        // Itens recebidos que já existem no banco (Id > 0):
        var existemIds = existing.Items.Select(i => i.Id).ToHashSet();
        // Only positive Ids count as already persisted, since new rows arrive with Id 0.
        var chegoIds   = budget.Items.Where(i => i.Id > 0).Select(i => i.Id).ToHashSet();

        // Remover itens que sumiram do grid
        foreach (var removed in existing.Items.Where(i => !chegoIds.Contains(i.Id)).ToList())
            ctx.BudgetItems.Remove(removed);

        // Adicionar ou atualizar
        foreach (var item in budget.Items)
        {
            // Example: with stored items 1, 2 and 3, and incoming items 1, 3 and one with Id 0,
            // item 2 was removed above. Items 1 and 3 are then updated in place and the Id 0 item
            // is added.
            if (item.Id > 0 && existemIds.Contains(item.Id))
            {
                var dbItem = existing.Items.First(i => i.Id == item.Id);
                // Items built by the form carry no BudgetId; it must not overwrite the stored one.
                item.BudgetId = budget.Id;
                ctx.Entry(dbItem).CurrentValues.SetValues(item);
            }
            else
            {
                // A positive Id that is not stored under this budget is reset to 0, so the item is
                // inserted as a new row belonging to this budget.
                item.Id      = 0;
                item.BudgetId = budget.Id;
                ctx.BudgetItems.Add(item);
            }
        }

        // A single save commits the scalar changes, removals, updates and inserts together.
        await ctx.SaveChangesAsync();

        _logger.LogInformation("Orçamento {N} atualizado", budget.BudgetNumber);
    }

    public async Task DeleteAsync(int id)
    {
        await using var ctx = await _dbFactory.CreateDbContextAsync();

        // A missing Id is silently ignored.
        var budget = await ctx.Budgets.FindAsync(id);

        if (budget is not null)
        {
            ctx.Budgets.Remove(budget);
            await ctx.SaveChangesAsync();

            _logger.LogInformation("Orçamento Id={Id} removido", id);
        }
    }
}
