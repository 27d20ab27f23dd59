/*
 * Reads and writes customers in SQLite through a context factory, creating and disposing one
 * context per call. Reads use no tracking, so the returned objects are detached copies; changes to
 * them reach the database only through UpdateCustomerAsync. Update and delete first look the row
 * up by Id and return false when it is absent.
 */
using Microsoft.Extensions.Logging;
using PelraLio.Data;
using PelraLio.Models;

namespace PelraLio.Services;

public interface ICustomerService
{
    Task<List<Customer>> GetAllCustomersAsync();
    Task<Customer?> GetCustomerByIdAsync(int id);
    Task<List<Customer>> SearchCustomersAsync(string term);
    Task<int> GetCountAsync();
    Task<List<ServiceOrder>> GetOrdersByCustomerAsync(int customerId);
    Task<int> AddCustomerAsync(Customer customer);
    Task<bool> UpdateCustomerAsync(Customer customer);
    Task<bool> DeleteCustomerAsync(int id);
}

/// <summary>
/// Clientes em SQLite. Cada chamada abre o seu próprio contexto, por isso a mesma instância serve as
/// telas e os pedidos concorrentes da API LAN.
/// </summary>
public class CustomerService : ICustomerService
{
    private readonly IDbContextFactory<ApplicationDbContext> _dbFactory;
    private readonly ILogger<CustomerService> _logger;

    public CustomerService(IDbContextFactory<ApplicationDbContext> dbFactory, ILogger<CustomerService> logger)
    {
        _dbFactory = dbFactory;
        _logger = logger;
    }

    public async Task<List<Customer>> GetAllCustomersAsync()
    {
        await using var ctx = await _dbFactory.CreateDbContextAsync();
        return await ctx.Customers.AsNoTracking().OrderBy(c => c.Name).ToListAsync();
    }

    public async Task<Customer?> GetCustomerByIdAsync(int id)
    {
        await using var ctx = await _dbFactory.CreateDbContextAsync();
        return await ctx.Customers.AsNoTracking().FirstOrDefaultAsync(c => c.Id == id);
    }

    public async Task<List<Customer>> SearchCustomersAsync(string term)
    {
        // A blank or whitespace-only term returns every customer, in name order, just as
        // GetAllCustomersAsync does.
        if (string.IsNullOrWhiteSpace(term))
            return await GetAllCustomersAsync();

        // Mesmos campos do filtro da tela de clientes.
        var raw = term.Trim();
        // Name, document, RG, e-mail and city match case-insensitively on a substring, so "silva"
        // finds "Ana Silva". The phone is matched against the trimmed term exactly as typed.
        var lower = raw.ToLower();
        await using var ctx = await _dbFactory.CreateDbContextAsync();
        return await ctx.Customers.AsNoTracking()
            .Where(c => c.Name.ToLower().Contains(lower)
                     || c.Document.ToLower().Contains(lower)
                     || c.Rg.ToLower().Contains(lower)
                     || c.Email.ToLower().Contains(lower)
                     || c.City.ToLower().Contains(lower)
                     || c.Phone.Contains(raw))
            .OrderBy(c => c.Name)
            .ToListAsync();
    }

    public async Task<int> GetCountAsync()
    {
        await using var ctx = await _dbFactory.CreateDbContextAsync();
        // Counts every row, whether active or not.
        return await ctx.Customers.CountAsync();
    }

    public async Task<List<ServiceOrder>> GetOrdersByCustomerAsync(int customerId)
    {
        await using var ctx = await _dbFactory.CreateDbContextAsync();
        // Highest order number first.
        return await ctx.ServiceOrders.AsNoTracking()
            .Where(o => o.CustomerId == customerId)
            .OrderByDescending(o => o.OrderNumber)
            .ToListAsync();
    }

    public async Task<int> AddCustomerAsync(Customer customer)
    {
        await using var ctx = await _dbFactory.CreateDbContextAsync();
        ctx.Customers.Add(customer);
        await ctx.SaveChangesAsync();
        // customer.Id holds the generated key only after SaveChangesAsync, which is why the log
        // and the return come after the save.
        _logger.LogInformation("Cliente {Name} criado (Id {Id})", customer.Name, customer.Id);
        return customer.Id;
    }

    public async Task<bool> UpdateCustomerAsync(Customer customer)
    {
        await using var ctx = await _dbFactory.CreateDbContextAsync();
        // FindAsync returns a tracked entity, so the changes below are saved without calling
        // Update.
        var existing = await ctx.Customers.FindAsync(customer.Id);
        if (existing is null)
            return false;

        // A tela reconstrói o cliente ao salvar; a data de cadastro gravada prevalece.
        var createdAt = existing.CreatedAt;
        // Copies each mapped scalar property of the incoming customer over the stored values,
        // Active and UpdatedAt included.
        ctx.Entry(existing).CurrentValues.SetValues(customer);
        existing.CreatedAt = createdAt;
        await ctx.SaveChangesAsync();
        return true;
    }

    public async Task<bool> DeleteCustomerAsync(int id)
    {
        await using var ctx = await _dbFactory.CreateDbContextAsync();
        var existing = await ctx.Customers.FindAsync(id);
        if (existing is null)
            return false;

        // The delete rule in ApplicationDbContext clears CustomerId on this customer's orders and
        // budgets rather than removing those rows.
        ctx.Customers.Remove(existing);
        await ctx.SaveChangesAsync();
        _logger.LogInformation("Cliente Id={Id} removido", id);
        return true;
    }
}
