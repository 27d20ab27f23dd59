/*
 * Exposes read-only customer lookups over HTTP under /api/customers, with each handler resolving
 * ICustomerService from the server's container and wrapping its result in a 200 response.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using PelraLio.Services;

namespace PelraLio.Api;

public static class CustomerEndpoints
{
    public static void Map(WebApplication app)
    {
        var group = app.MapGroup("/api/customers");

        group.MapGet("/", async (ICustomerService svc) =>
        {
            var customers = await svc.GetAllCustomersAsync();
            return Results.Ok(customers);
        });

        group.MapGet("/{id:int}", async (int id, ICustomerService svc) =>
        {
            var c = await svc.GetCustomerByIdAsync(id);
            // A missing customer yields 404 rather than a null body.
            return c is null ? Results.NotFound() : Results.Ok(c);
        });

        group.MapGet("/search", async (string? q, ICustomerService svc) =>
        {
            // An absent q reaches the service as an empty string.
            var customers = await svc.SearchCustomersAsync(q ?? "");
            return Results.Ok(customers);
        });
    }
}
