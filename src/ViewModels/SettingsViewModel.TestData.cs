/*
 * Fills the database with sample customers and service orders, or wipes them, from the settings
 * screen. Both commands go through RunTestDataTask, which sets the busy flags on the UI thread,
 * runs the chosen work on the thread pool and posts any exception back as an error status. On
 * success, the work itself posts its summary to the UI thread. SeedTestDataAsync uses a fixed-seed
 * Random, so names, numbers and the order mix repeat on every run, while dates follow the current
 * clock.
 */
using System.Reactive;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Avalonia.Threading;
using PelraLio.Data;
using PelraLio.Models;
using PelraLio.Services;

namespace PelraLio.ViewModels;

public partial class SettingsViewModel
{   [Reactive] public string? TestDataStatus { get; set; }
    [Reactive] public bool TestDataIsError { get; set; }
    [Reactive] public bool TestDataIsLoading { get; set; }

    public ReactiveCommand<Unit, Unit> SeedTestDataCommand { get; private set; } = null!;
    public ReactiveCommand<Unit, Unit> ClearTestDataCommand { get; private set; } = null!;

    /// <summary>
    /// Called once from the constructor; until then both commands are null!.
    /// </summary>
    private void InitTestDataCommands()
    {
        SeedTestDataCommand = ReactiveCommand.Create(() => RunTestDataTask(SeedTestDataAsync));
        ClearTestDataCommand = ReactiveCommand.Create(() => RunTestDataTask(ClearTestDataAsync));
    }

    private void RunTestDataTask(Func<Task> action)
    {
        TestDataIsLoading = true;
        TestDataStatus = "Processando…";
        TestDataIsError = false;

        // The task is not awaited, so the command completes at once and TestDataIsLoading is what
        // tells the view that the work is still running.
        _ = Task.Run(async () =>
        {
            try
            {
                await action();
            }
            catch (Exception ex)
            {
                Dispatcher.UIThread.Post(() =>
                {
                    TestDataStatus = $"Erro: {ex.Message}";
                    TestDataIsError = true;
                    TestDataIsLoading = false;
                });
            }
        });
    }

    private async Task SeedTestDataAsync()
    {
        var factory = App.ServiceProvider?.GetRequiredService<IDbContextFactory<ApplicationDbContext>>();
        if (factory == null) return;
        await using var ctx = await factory.CreateDbContextAsync();

        // Seed 42 makes the random sequence identical between runs, so the same draws in the same
        // order produce the same data.
        var rng = new Random(42);

        var firstNames = new[] { "Lucas", "Ana", "Pedro", "Juliana", "Rafael", "Camila", "Bruno", "Fernanda", "Carlos", "Mariana", "Thiago", "Letícia", "Gustavo", "Patrícia", "Rodrigo", "Amanda", "Diego", "Vanessa", "Felipe", "Bianca", "André", "Gabriela", "Marcelo", "Tatiane", "Eduardo", "Renata", "Vinícius", "Aline", "Mateus", "Priscila" };
        var lastNames = new[] { "Silva", "Santos", "Oliveira", "Souza", "Lima", "Pereira", "Costa", "Almeida", "Ferreira", "Rodrigues", "Carvalho", "Martins", "Araújo", "Nascimento", "Ribeiro", "Moura", "Andrade", "Barbosa", "Mendes", "Cunha" };
        var streets = new[] { "Rua das Flores", "Av. Brasil", "Rua São Paulo", "Rua XV de Novembro", "Av. Getúlio Vargas", "Rua Dom Pedro II", "Rua Tiradentes", "Av. Independência", "Rua Marechal Deodoro", "Rua Sete de Setembro" };
        var cities = new[] { "São Paulo", "Rio de Janeiro", "Belo Horizonte", "Curitiba", "Porto Alegre", "Campinas", "Fortaleza", "Salvador", "Goiânia", "Recife" };
        // Parallel to cities: both are indexed by cityIdx, so each city gets its matching state
        // code.
        var states = new[] { "SP", "RJ", "MG", "PR", "RS", "SP", "CE", "BA", "GO", "PE" };
        var brands = new[] { "Samsung", "Apple", "Motorola", "Xiaomi", "LG" };
        var models = new Dictionary<string, string[]>
        {
            ["Samsung"] = ["Galaxy S24", "Galaxy S23", "Galaxy A54", "Galaxy A34", "Galaxy A14"],
            ["Apple"] = ["iPhone 15", "iPhone 14", "iPhone 13", "iPhone SE", "iPhone 12"],
            ["Motorola"] = ["Moto G84", "Moto G54", "Moto Edge 40", "Moto G34", "Moto E22"],
            ["Xiaomi"] = ["Redmi Note 13", "Redmi 13C", "Poco X6", "Redmi 12", "Poco M6 Pro"],
            ["LG"] = ["K62", "K52", "K42", "Velvet", "G8X"],
        };
        var problems = new[] { "Tela trincada", "Não liga", "Bateria viciada", "Não carrega", "Tela preta", "Câmera não funciona", "Sem som", "Touch fantasma", "Reiniciando sozinho", "Botão power quebrado", "Wi-fi não conecta", "Microfone não funciona", "Alto-falante sem som", "Sensor de proximidade", "Placa com curto" };

        // Order numbers continue from the service's next number, so seeded orders follow existing
        // ones. Without the service, numbering starts at 1.
        var orderService = App.ServiceProvider?.GetService<IServiceOrderService>();
        int nextOrderNum = 1;
        if (orderService != null) nextOrderNum = await orderService.GetNextOrderNumberAsync();

        int customersCreated = 0;
        int ordersCreated = 0;

        // One customer per entry in firstNames, which holds exactly 30 names, so index i stays in
        // range.
        for (var i = 0; i < 30; i++)
        {
            var firstName = firstNames[i];
            var lastName = lastNames[rng.Next(lastNames.Length)];
            var name = $"{firstName} {lastName}";
            // Random.Next's upper bound is exclusive, so the first three groups range 100–998 and
            // the last 10–98, e.g. "537.204.881-46".
            var doc = $"{rng.Next(100, 999)}.{rng.Next(100, 999)}.{rng.Next(100, 999)}-{rng.Next(10, 99)}";
            var areaCode = rng.Next(11, 99);
            var phone = $"({areaCode}) 9{rng.Next(1000, 9999)}-{rng.Next(1000, 9999)}";
            var cityIdx = rng.Next(cities.Length);

            // Email is built from the lowercased first and last names, and CreatedAt lands 1 to 89
            // days before the current local time.
            var customer = new Customer
            {
                Name = name,
                Document = doc,
                Phone = phone,
                Email = $"{firstName.ToLower()}.{lastName.ToLower()}@email.com",
                Address = streets[rng.Next(streets.Length)],
                AddressNumber = rng.Next(1, 2000).ToString(),
                City = cities[cityIdx],
                State = states[cityIdx],
                ZipCode = $"{rng.Next(10000, 99999)}-{rng.Next(100, 999)}",
                Type = CustomerType.Individual,
                Active = true,
                CreatedAt = DateTime.Now.AddDays(-rng.Next(1, 90)),
            };

            // Saved per customer so the database assigns customer.Id before the orders below
            // reference it as CustomerId.
            ctx.Customers.Add(customer);
            await ctx.SaveChangesAsync();
            customersCreated++;

            // Upper bound exclusive: each customer gets 1 or 2 orders, giving 30 to 60 orders in
            // total.
            var orderCount = rng.Next(1, 3);
            for (var o = 0; o < orderCount; o++)
            {
                var brand = brands[rng.Next(brands.Length)];
                var model = models[brand][rng.Next(models[brand].Length)];
                // Draws one of the first four OrderStatus values, by underlying value 0 to 3.
                var status = (OrderStatus)rng.Next(4);
                var diasAtras = rng.Next(0, 60);

                // Each order takes the next number, e.g. starting at 120 the orders get 120, 121,
                // 122. Only finished orders get an amount, from 50 to 799; others stay at 0.
                // ServiceDate uses the local date and CreatedAt uses UTC, both diasAtras days
                // back.
                var order = new ServiceOrder
                {
                    OrderNumber = nextOrderNum++,
                    ServiceDate = DateTime.Today.AddDays(-diasAtras),
                    CustomerId = customer.Id,
                    CustomerName = customer.Name,
                    CustomerDocument = customer.Document,
                    CustomerPhone = customer.Phone,
                    CustomerAddress = customer.Address,
                    CustomerAddressNumber = customer.AddressNumber,
                    CustomerCity = customer.City,
                    DeviceBrand = brand,
                    DeviceModel = model,
                    Imei = $"{rng.Next(100000, 999999)}{rng.Next(100000, 999999)}{rng.Next(100, 999)}",
                    ProblemReported = problems[rng.Next(problems.Length)],
                    Status = status,
                    TotalAmount = status == OrderStatus.Finalizado ? rng.Next(50, 800) : 0,
                    CreatedAt = DateTime.UtcNow.AddDays(-diasAtras),
                };

                // The >= tests rely on the enum's underlying order. Statuses at or past
                // EmAndamento get a diagnosed problem, and those at or past Finalizado also get a
                // service text.
                if (status >= OrderStatus.EmAndamento)
                    order.ProblemFound = problems[rng.Next(problems.Length)];

                if (status >= OrderStatus.Finalizado)
                    order.ServicePerformed = "Reparo realizado com sucesso.";

                // Exactly one of the three payment flags is set, chosen by pay being 0, 1 or 2.
                if (status == OrderStatus.Finalizado)
                {
                    var pay = rng.Next(3);
                    order.PayCash = pay == 0;
                    order.PayCard = pay == 1;
                    order.PayPix = pay == 2;
                }

                ctx.ServiceOrders.Add(order);
                ordersCreated++;
            }
        }

        // All orders are written in one batch here, after every customer has already been saved.
        await ctx.SaveChangesAsync();

        Dispatcher.UIThread.Post(() =>
        {
            TestDataStatus = $"{customersCreated} clientes e {ordersCreated} ordens criados.";
            TestDataIsError = false;
            TestDataIsLoading = false;
        });
    }

    private async Task ClearTestDataAsync()
    {
        var factory = App.ServiceProvider?.GetRequiredService<IDbContextFactory<ApplicationDbContext>>();
        if (factory == null) return;
        await using var ctx = await factory.CreateDbContextAsync();

        // Counts are read before deletion, so the final message reports how many rows were there.
        var orderCount = await ctx.ServiceOrders.CountAsync();
        var customerCount = await ctx.Customers.CountAsync();

        // Deletes every order and every customer in the database, not only seeded ones.
        // RemoveRange enumerates both sets, loading their rows into the context first, and both
        // deletions are committed in one SaveChangesAsync.
        ctx.ServiceOrders.RemoveRange(ctx.ServiceOrders);
        ctx.Customers.RemoveRange(ctx.Customers);
        await ctx.SaveChangesAsync();

        Dispatcher.UIThread.Post(() =>
        {
            TestDataStatus = $"{customerCount} clientes e {orderCount} ordens removidos.";
            TestDataIsError = false;
            TestDataIsLoading = false;
        });
    }
}
