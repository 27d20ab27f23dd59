/*
 * Exercises the data services directly against a fresh SQLite file, with no UI. Each test builds a
 * DbContext factory for its own file and runs the same create-then-patch start-up as the app. It
 * then calls the order, customer, budget and user services, which each open their contexts from
 * that factory. The checks cover schema setup on new and older databases, numbering, search,
 * login, and updates that must keep stored fields the forms do not send. The photo test uses the
 * photo storage service's own directories instead of the database.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using PelraLio.Data;
using PelraLio.Models;
using PelraLio.Services;

namespace PelraLio.Tests;

public class DataLayerTests
{
    /// <summary>
    /// Each instance gets its own file name under the test root, and xUnit creates one instance per
    /// test, so no two tests share a database.
    /// </summary>
    private readonly string _dbPath = Path.Combine(TestEnvironment.Root, $"db-{Guid.NewGuid():N}.db");
    private readonly IDbContextFactory<ApplicationDbContext> _factory;

    public DataLayerTests()
    {
        // A minimal service collection, built only to obtain an IDbContextFactory for this
        // instance's file.
        _factory = new ServiceCollection()
            .AddDbContextFactory<ApplicationDbContext>(o => o.UseSqlite($"Data Source={_dbPath}"))
            .BuildServiceProvider()
            .GetRequiredService<IDbContextFactory<ApplicationDbContext>>();
    }

    /// <summary>What App.InitializeDatabase does: create, then patch.</summary>
    private async Task<bool> InitAsync()
    {
        await using var ctx = await _factory.CreateDbContextAsync();
        // EnsureCreatedAsync returns true only when it created the schema. On a database that
        // already has tables it changes nothing, which is why the patcher runs after it.
        var created = await ctx.Database.EnsureCreatedAsync();
        await SqliteSchemaPatcher.ApplyAsync(ctx);
        return created;
    }

    /// <summary>
    /// Each access builds a new service over the same factory; with NullLogger, their logging
    /// output is dropped.
    /// </summary>
    private ServiceOrderService Orders => new(_factory, NullLogger<ServiceOrderService>.Instance);
    private CustomerService Customers => new(_factory, NullLogger<CustomerService>.Instance);
    private BudgetService Budgets => new(_factory, NullLogger<BudgetService>.Instance);
    private UserService Users => new(_factory, NullLogger<UserService>.Instance);

    [Fact]
    public async Task NewDatabaseIsCreatedPatchedAndHasTheAdmin()
    {
        Assert.True(await InitAsync());
        // The second run returns false and must neither fail nor add a second admin, so the
        // start-up sequence can run on every launch.
        Assert.False(await InitAsync());
        await using var ctx = await _factory.CreateDbContextAsync();
        // SingleAsync fails unless creation seeded exactly one user, and the next line checks that
        // this user is the admin.
        var admin = await ctx.Users.SingleAsync();
        Assert.Equal(("admin@example.com", UserRole.Admin), (admin.Email, admin.Cargo));
        Assert.Equal(0, await ctx.ServiceOrders.CountAsync());
    }

    [Fact]
    public async Task LegacyDatabaseIsPatchedThenTakesOrdersBudgetsAndPhotos()
    {
        await using (var conn = new SqliteConnection($"Data Source={_dbPath}"))
        {
            await conn.OpenAsync();
            var cmd = conn.CreateCommand();
            // An older schema with only Users and Customers, including a password stored as plain
            // text. EnsureCreated then returns false, so the order, budget and photo tables used
            // below must come from the patcher.
            cmd.CommandText = """
                CREATE TABLE "Users" ("Id" INTEGER PRIMARY KEY AUTOINCREMENT, "Nome" TEXT NOT NULL, "Email" TEXT NOT NULL,
                    "Senha" TEXT NOT NULL, "Cargo" INTEGER NOT NULL, "LojaId" INTEGER NOT NULL);
                CREATE TABLE "Customers" ("Id" INTEGER PRIMARY KEY AUTOINCREMENT, "Name" TEXT NOT NULL, "Document" TEXT NOT NULL,
                    "Type" INTEGER NOT NULL, "Phone" TEXT NOT NULL, "Email" TEXT NOT NULL, "Address" TEXT NOT NULL,
                    "City" TEXT NOT NULL, "State" TEXT NOT NULL, "ZipCode" TEXT NOT NULL, "Active" INTEGER NOT NULL,
                    "CreatedAt" TEXT NOT NULL, "UpdatedAt" TEXT NULL, "IsEditing" INTEGER NOT NULL DEFAULT 0);
                INSERT INTO "Users" VALUES (1, 'Dona', 'dona@loja.com', 'segredo', 0, 1);
                INSERT INTO "Customers" VALUES (1, 'Ana Souza', '', 0, '(11) 98765-4321', '', 'Rua A', 'Santos', 'SP', '', 1, '2024-01-02 10:00:00', NULL, 0);
                """;
            await cmd.ExecuteNonQueryAsync();
        }

        Assert.False(await InitAsync());
        Assert.Equal("Ana Souza", (await Customers.GetCustomerByIdAsync(1))!.Name);
        // The stored plain-text password still logs in.
        Assert.NotNull(await Users.AuthenticateAsync("dona@loja.com", "segredo"));

        var order = new ServiceOrder { OrderNumber = await Orders.GetNextOrderNumberAsync(), CustomerId = 1, CustomerName = "Ana Souza" };
        await Orders.AddAsync(order);
        await Budgets.AddAsync(new Budget { BudgetNumber = 1, CustomerName = "Ana Souza", CustomerId = 1,
            Items = [new BudgetItem { Description = "Tela", UnitPrice = 250m }] });
        await using var ctx = await _factory.CreateDbContextAsync();
        ctx.ServiceOrderPhotos.Add(new ServiceOrderPhoto { ServiceOrderId = order.Id, FileName = "a.jpg" });
        await ctx.SaveChangesAsync();

        // Numbering starts at 1 on an empty orders table. AddAsync also wrote the generated Id
        // back into order, which the photo row then used.
        Assert.Equal(1, order.OrderNumber);
        // A single item with unit price 250 gives a stored total of 250.
        Assert.Equal(250m, (await Budgets.GetAllAsync()).Single().TotalAmount);
        Assert.Equal(1, await ctx.ServiceOrderPhotos.CountAsync(p => p.ServiceOrderId == order.Id));
        // The order is linked by CustomerId 1, so that customer's order list finds it.
        Assert.Single(await Customers.GetOrdersByCustomerAsync(1));
    }

    [Fact]
    public async Task LoginAcceptsBcryptAndLegacyPasswordsOnly()
    {
        await InitAsync();
        // A new email is accepted, and the password is stored hashed: after login, the stored
        // value starts with the bcrypt prefix $2.
        Assert.True(await Users.CreateUserAsync(new User { Nome = "Téc", Email = "tec@loja.com", Senha = "abc123", LojaId = 1 }));
        // The same email in different case is refused, so the uniqueness check ignores case.
        Assert.False(await Users.CreateUserAsync(new User { Nome = "Outro", Email = "TEC@loja.com", Senha = "x" }));

        var user = await Users.AuthenticateAsync("tec@loja.com", "abc123");
        Assert.StartsWith("$2", user!.Senha);
        // A wrong password and an unknown email both return null rather than throwing.
        Assert.Null(await Users.AuthenticateAsync("tec@loja.com", "errada"));
        Assert.Null(await Users.AuthenticateAsync("ninguem@loja.com", "abc123"));
        // The admin seeded at creation logs in with its default credentials.
        Assert.NotNull(await Users.AuthenticateAsync("admin@example.com", "CHANGE_ON_FIRST_RUN"));

        // The edit form sends a blank password and no store: both are kept.
        Assert.True(await Users.UpdateUserAsync(new User { Id = user.Id, Nome = "Técnico", Email = "tec@loja.com", Senha = "" }));
        var edited = await Users.AuthenticateAsync("tec@loja.com", "abc123");
        // The blank password left the old one valid, and LojaId 1 was kept although the update did
        // not set it.
        Assert.Equal(("Técnico", 1), (edited!.Nome, edited.LojaId));

        // A new plain password replaces the old one on update: afterwards only the new one logs
        // in.
        edited.Senha = "nova1";
        await Users.UpdateUserAsync(edited);
        Assert.NotNull(await Users.AuthenticateAsync("tec@loja.com", "nova1"));
        Assert.Null(await Users.AuthenticateAsync("tec@loja.com", "abc123"));
    }

    [Fact]
    public async Task OrdersAreNumberedSearchedAndKeepStoredFieldsOnUpdate()
    {
        await InitAsync();
        // Each order is numbered by GetNextOrderNumberAsync before it is added, which gives 1, 2
        // and 3.
        foreach (var (name, model) in new[] { ("Ana", "Galaxy A32"), ("Bruno", "iPhone 12"), ("Carla", "Moto G54") })
            await Orders.AddAsync(new ServiceOrder { OrderNumber = await Orders.GetNextOrderNumberAsync(), CustomerName = name, DeviceModel = model, CustomerPhone = "(11) 9999-0000" });

        Assert.Equal(4, await Orders.GetNextOrderNumberAsync());
        // Spaces around the term are trimmed before matching.
        Assert.Equal("Bruno", (await Orders.SearchAsync(" 2 ")).Single().CustomerName);
        // Model text matches regardless of case.
        Assert.Equal("Carla", (await Orders.SearchAsync("MOTO")).Single().CustomerName);
        // A phone fragment matches all three orders.
        Assert.Equal(3, (await Orders.SearchAsync("9999-0000")).Count);

        // Every phone here contains the digit 1, yet only one order comes back, so this
        // digits-only term is matched as the order number.
        var stored = (await Orders.SearchAsync("1")).Single();
        var created = stored.CreatedAt;
        var withToken = await Orders.GetByIdAsync(stored.Id);
        // A token is stored first, so the next update can show that it is kept.
        withToken!.TrackingToken = "tok-1";
        await Orders.UpdateAsync(withToken);

        // The editor saves a freshly built order: no CreatedAt of its own, no token.
        await Orders.UpdateAsync(new ServiceOrder { Id = stored.Id, OrderNumber = 1, CustomerName = "Ana Lima", Status = OrderStatus.Finalizado, CreatedAt = DateTime.Now.AddYears(1) });
        // The editor-built order changed the name and status, while the stored token and CreatedAt
        // survive; the CreatedAt a year ahead that it carried is ignored.
        var after = await Orders.GetByIdAsync(stored.Id);
        Assert.Equal(("Ana Lima", OrderStatus.Finalizado, "tok-1"), (after!.CustomerName, after.Status, after.TrackingToken));
        Assert.Equal(created, after.CreatedAt);
        // An Id with no stored order throws instead of inserting a new row.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Orders.UpdateAsync(new ServiceOrder { Id = 999 }));
    }

    [Fact]
    public async Task CustomersAreSearchedListTheirOrdersAndKeepCreatedAt()
    {
        await InitAsync();
        var id = await Customers.AddCustomerAsync(new Customer { Name = "Maria Silva", City = "Campinas", Phone = "(19) 99876-5432", CreatedAt = new DateTime(2023, 5, 1) });
        await Customers.AddCustomerAsync(new Customer { Name = "João Lima", City = "Santos" });
        await Orders.AddAsync(new ServiceOrder { OrderNumber = 1, CustomerId = id, CustomerName = "Maria Silva" });

        // City search ignores case, a phone fragment also matches, and an empty term returns every
        // customer: two in this fresh database.
        Assert.Equal("Maria Silva", (await Customers.SearchCustomersAsync("campinas")).Single().Name);
        Assert.Equal("Maria Silva", (await Customers.SearchCustomersAsync("99876")).Single().Name);
        Assert.Equal(2, (await Customers.SearchCustomersAsync("")).Count);
        Assert.Single(await Customers.GetOrdersByCustomerAsync(id));

        // The update carries DateTime.Now as CreatedAt, yet the stored 2023 date is kept.
        Assert.True(await Customers.UpdateCustomerAsync(new Customer { Id = id, Name = "Maria S. Souza", CreatedAt = DateTime.Now }));
        var updated = await Customers.GetCustomerByIdAsync(id);
        Assert.Equal(("Maria S. Souza", new DateTime(2023, 5, 1)), (updated!.Name, updated.CreatedAt));
        // A missing Id is reported as false, whereas the order service throws for one.
        Assert.False(await Customers.UpdateCustomerAsync(new Customer { Id = 999 }));

        Assert.True(await Customers.DeleteCustomerAsync(id));
        // Deleting the customer keeps its order but clears that order's CustomerId; a second
        // delete of the same Id returns false.
        Assert.Null((await Orders.GetAllAsync()).Single().CustomerId);
        Assert.False(await Customers.DeleteCustomerAsync(id));
    }

    [Fact]
    public async Task BudgetUpdateReconcilesItemsAndKeepsStoredLinks()
    {
        await InitAsync();
        var customerId = await Customers.AddCustomerAsync(new Customer { Name = "Ana" });
        var order = new ServiceOrder { OrderNumber = 7, CustomerName = "Ana" };
        await Orders.AddAsync(order);
        // The budget is stored with a customer, an order and a fixed CreatedAt, all of which the
        // later form-style update leaves out.
        var budget = new Budget
        {
            BudgetNumber = await Budgets.GetNextBudgetNumberAsync(), CustomerName = "Ana", CustomerId = customerId,
            ServiceOrderId = order.Id, CreatedAt = new DateTime(2024, 3, 1),
            Items = [new BudgetItem { Description = "Tela", UnitPrice = 300m }, new BudgetItem { Description = "Película", UnitPrice = 30m }],
        };
        await Budgets.AddAsync(budget);
        var saved = (await Budgets.GetByIdAsync(budget.Id))!;
        // Tela's stored Id is kept, so the update can refer to that same item.
        var tela = saved.Items.Single(i => i.Description == "Tela");

        // As the form saves it: a new object with the same Id, no CreatedAt, customer or order.
        await Budgets.UpdateAsync(new Budget
        {
            Id = budget.Id, BudgetNumber = budget.BudgetNumber, CustomerName = "Ana Paula", Status = BudgetStatus.Aprovado,
            Items = [new BudgetItem { Id = tela.Id, Description = "Tela OLED", Quantity = 2, UnitPrice = 280m },
                     new BudgetItem { Description = "Mão de obra", UnitPrice = 80m, Type = ItemType.MaoDeObra }],
        });

        var after = (await Budgets.GetByIdAsync(budget.Id))!;
        // Items are reconciled by Id: Tela is updated in place to Tela OLED, Película is removed
        // because the update omits it, and Mão de obra is added because it has no Id. The names
        // are sorted so that the check does not depend on the order the items come back in.
        Assert.Equal(["Mão de obra", "Tela OLED"], after.Items.Select(i => i.Description).Order());
        // The total comes from the new items: 2 × 280 + 80 = 640, with the labor item counted
        // once.
        Assert.Equal(640m, after.TotalAmount);
        Assert.Equal(("Ana Paula", BudgetStatus.Aprovado), (after.CustomerName, after.Status));
        // CreatedAt, CustomerId and ServiceOrderId were absent from the update and keep their
        // stored values.
        Assert.Equal((new DateTime(2024, 3, 1), customerId, order.Id), (after.CreatedAt, after.CustomerId, after.ServiceOrderId));
        // With one budget numbered 1, the next number is 2, which shows the update did not add a
        // budget.
        Assert.Equal(2, await Budgets.GetNextBudgetNumberAsync());
        // Search matches the new customer name regardless of case.
        Assert.Single(await Budgets.SearchAsync("paula"));

        await Budgets.DeleteAsync(budget.Id);
        await using var ctx = await _factory.CreateDbContextAsync();
        // Deleting the budget also removed its items.
        Assert.Equal(0, await ctx.BudgetItems.CountAsync());
    }

    [Fact]
    public async Task PhotosAreSavedFoundAndDeletedPerOrder()
    {
        var storage = new PhotoStorageService(NullLogger<PhotoStorageService>.Instance);
        // The name passed in has directory parts and an upper-case extension. The returned name
        // ends in .png, and the path it resolves to lies in order 41's directory under the photos
        // base.
        var name = await storage.SavePhotoAsync(41, "../../foto tela.PNG", new MemoryStream([1, 2, 3]));

        Assert.EndsWith(".png", name);
        var path = PhotoStorageService.GetPhotoPath(41, name);
        Assert.Equal(Path.Combine(PhotoStorageService.GetOrderPhotosDirectory(41), name), path);
        Assert.StartsWith(PhotoStorageService.GetPhotosBaseDirectory(), path);
        // Lookups are per order: the same name under order 42 returns null.
        Assert.Null(PhotoStorageService.GetPhotoPath(42, name));

        storage.DeletePhoto(41, name);
        Assert.Null(PhotoStorageService.GetPhotoPath(41, name));
        // Deleting a photo that is already gone does not throw.
        storage.DeletePhoto(41, name);
    }
}
