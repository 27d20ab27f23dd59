/*
 * Maps the program's entities onto SQLite tables through EF Core and sets how deletes spread
 * between them. Orders and budgets point at customers, and budgets point at orders, through
 * nullable keys that are cleared when the parent row is deleted. Photos go with their order and
 * items go with their budget. Order and budget numbers carry unique indexes, and one administrator
 * user with Id 1 is seeded.
 */
using PelraLio.Models;

namespace PelraLio.Data;

/// <summary>
/// Mapeia as tabelas que o SqliteSchemaPatcher também cria em bases antigas; nomes de DbSet são os
/// nomes das tabelas.
/// </summary>
public class ApplicationDbContext : DbContext
{
    public ApplicationDbContext(DbContextOptions<ApplicationDbContext> options) : base(options)
    {
    }

    public DbSet<User> Users => Set<User>();
    public DbSet<Customer> Customers => Set<Customer>();
    public DbSet<ServiceOrder> ServiceOrders => Set<ServiceOrder>();
    public DbSet<ServiceOrderPhoto> ServiceOrderPhotos => Set<ServiceOrderPhoto>();
    public DbSet<Budget> Budgets => Set<Budget>();
    public DbSet<BudgetItem> BudgetItems => Set<BudgetItem>();
    public DbSet<ServiceCatalogItem> ServiceCatalogItems => Set<ServiceCatalogItem>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {

        modelBuilder.Entity<ServiceOrder>(e =>
        {
            // The unique index makes SaveChanges fail when a second order is saved with an
            // OrderNumber already in use.
            e.HasIndex(o => o.OrderNumber).IsUnique();
            // No navigation property is declared, so deleting a customer keeps its orders and only
            // empties CustomerId; the copied name and phone stay.
            e.HasOne<Customer>().WithMany().HasForeignKey(o => o.CustomerId).OnDelete(DeleteBehavior.SetNull);
        });

        modelBuilder.Entity<ServiceOrderPhoto>()
            .HasOne<ServiceOrder>().WithMany().HasForeignKey(p => p.ServiceOrderId).OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<Budget>(e =>
        {
            e.HasIndex(b => b.BudgetNumber).IsUnique();
            e.HasOne<Customer>().WithMany().HasForeignKey(b => b.CustomerId).OnDelete(DeleteBehavior.SetNull);
            e.HasOne<ServiceOrder>().WithMany().HasForeignKey(b => b.ServiceOrderId).OnDelete(DeleteBehavior.SetNull);
            e.HasMany(b => b.Items).WithOne().HasForeignKey(i => i.BudgetId).OnDelete(DeleteBehavior.Cascade);
        });

        // Senha provisória: App.RetireLeakedAdminPassword troca-a no primeiro arranque e grava a
        // nova em admin-inicial.txt.
        modelBuilder.Entity<User>().HasData(new User
        {
            Id = 1,
            Nome = "Administrador",
            Email = "admin@example.com",
            Senha = "CHANGE_ON_FIRST_RUN",
            Cargo = UserRole.Admin,
            LojaId = 1,
        });
    }
}
