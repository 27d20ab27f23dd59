/*
 * Declares asynchronous operations for budgets: listing, search, lookup by Id, the next budget
 * number, create, update and delete.
 */
using PelraLio.Models;

namespace PelraLio.Services;

public interface IBudgetService
{
    Task<List<Budget>> GetAllAsync();
    Task<List<Budget>> SearchAsync(string term);
    Task<Budget?> GetByIdAsync(int id);
    Task<int> GetNextBudgetNumberAsync();
    Task AddAsync(Budget budget);
    Task UpdateAsync(Budget budget);
    Task DeleteAsync(int id);
}
