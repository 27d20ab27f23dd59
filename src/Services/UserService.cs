/*
 * Keeps the user accounts: each method opens its own database context from the factory and
 * disposes it before returning, so no tracked state carries over between calls. Email lookups
 * lower-case both sides, so sign-in and the duplicate check ignore case. Passwords are hashed in
 * CreateUserAsync and, when changed, in UpdateUserAsync, and are checked by PasswordMatches during
 * sign-in.
 */
using Microsoft.Extensions.Logging;
using PelraLio.Data;
using PelraLio.Models;

namespace PelraLio.Services;

public interface IUserService
{
    Task<User?> AuthenticateAsync(string email, string senha);
    Task<List<User>> GetAllUsersAsync();
    Task<bool> CreateUserAsync(User user);
    Task<bool> UpdateUserAsync(User user);
    Task DeleteUserAsync(int id);
}

/// <summary>
/// Usuários do sistema. Senhas são gravadas como hash BCrypt; bases antigas com a senha em texto
/// puro continuam a autenticar.
/// </summary>
public class UserService : IUserService
{
    private readonly IDbContextFactory<ApplicationDbContext> _dbFactory;
    private readonly ILogger<UserService> _logger;

    public UserService(IDbContextFactory<ApplicationDbContext> dbFactory, ILogger<UserService> logger)
    {
        _dbFactory = dbFactory;
        _logger = logger;
    }

    public async Task<User?> AuthenticateAsync(string email, string senha)
    {
        var key = email.Trim().ToLower();
        await using var ctx = await _dbFactory.CreateDbContextAsync();
        var user = await ctx.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Email.ToLower() == key);
        // An unknown email and a wrong password both give null, so the caller cannot tell them
        // apart.
        return user != null && PasswordMatches(senha, user.Senha) ? user : null;
    }

    public async Task<List<User>> GetAllUsersAsync()
    {
        await using var ctx = await _dbFactory.CreateDbContextAsync();
        return await ctx.Users.AsNoTracking().OrderBy(u => u.Nome).ToListAsync();
    }

    public async Task<bool> CreateUserAsync(User user)
    {
        var key = user.Email.Trim().ToLower();
        await using var ctx = await _dbFactory.CreateDbContextAsync();
        // A duplicate returns false before the password is hashed or anything is saved.
        if (await ctx.Users.AnyAsync(u => u.Email.ToLower() == key))
            return false;

        // Overwrites the plain password on the caller's own object; after saving, that object also
        // carries the new Id.
        user.Senha = BCrypt.Net.BCrypt.HashPassword(user.Senha);
        ctx.Users.Add(user);
        await ctx.SaveChangesAsync();
        _logger.LogInformation("Usuário {Email} criado (Id {Id})", user.Email, user.Id);
        return true;
    }

    public async Task<bool> UpdateUserAsync(User user)
    {
        await using var ctx = await _dbFactory.CreateDbContextAsync();
        var existing = await ctx.Users.FindAsync(user.Id);
        if (existing is null)
            return false;

        // A loja não é editada pela tela; senha em branco (ou a própria gravada) mantém a atual.
        existing.Nome = user.Nome;
        existing.Email = user.Email;
        existing.Cargo = user.Cargo;
        if (!string.IsNullOrWhiteSpace(user.Senha) && user.Senha != existing.Senha)
            existing.Senha = BCrypt.Net.BCrypt.HashPassword(user.Senha);
        await ctx.SaveChangesAsync();
        return true;
    }

    public async Task DeleteUserAsync(int id)
    {
        await using var ctx = await _dbFactory.CreateDbContextAsync();
        // A missing id ends quietly, with no error and no log.
        var existing = await ctx.Users.FindAsync(id);
        if (existing is null)
            return;
        ctx.Users.Remove(existing);
        await ctx.SaveChangesAsync();
        _logger.LogInformation("Usuário Id={Id} removido", id);
    }

    private static bool PasswordMatches(string senha, string stored)
    {
        if (string.IsNullOrEmpty(stored))
            return false;
        // BCrypt hashes start with "$2"; any other stored value is compared as plain text, exactly
        // and case-sensitively.
        if (!stored.StartsWith("$2", StringComparison.Ordinal))
            return senha == stored;
        try
        {
            return BCrypt.Net.BCrypt.Verify(senha, stored);
        }
        catch (BCrypt.Net.SaltParseException)
        {
            return false;
        }
    }
}
