/*
 * Maps the service-order API under /api/orders: listing or searching, fetching one by id, creating
 * and updating, all delegated to IServiceOrderService.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using PelraLio.Models;
using PelraLio.Services;

namespace PelraLio.Api;

public static class OrderEndpoints
{
    public static void Map(WebApplication app)
    {
        var group = app.MapGroup("/api/orders");

        group.MapGet("/", async (string? q, IServiceOrderService svc) =>
        {
            // A missing, empty or whitespace-only q lists all orders; anything else goes to
            // SearchAsync.
            var orders = string.IsNullOrWhiteSpace(q)
                ? await svc.GetAllAsync()
                : await svc.SearchAsync(q);
            return Results.Ok(orders);
        });

        group.MapGet("/{id:int}", async (int id, IServiceOrderService svc) =>
        {
            var order = await svc.GetByIdAsync(id);
            return order is null ? Results.NotFound() : Results.Ok(order);
        });

        group.MapPost("/", async (ServiceOrder order, IServiceOrderService svc) =>
        {
            // The server assigns the order number before saving, overwriting whatever the client
            // sent.
            order.OrderNumber = await svc.GetNextOrderNumberAsync();
            var id = await svc.AddAsync(order);
            return Results.Created($"/api/orders/{id}", order);
        });

        group.MapPut("/{id:int}", async (int id, ServiceOrder order, IServiceOrderService svc) =>
        {
            // The route id takes precedence over any id in the body.
            order.Id = id;
            await svc.UpdateAsync(order);
            return Results.Ok(order);
        });
    }
}
