/*
 * Exposes HTTP endpoints under /api/orders/{orderId}/photos to list, upload, delete and download
 * the photos of an order. Each handler opens its own short-lived context from the factory. File
 * bytes go through PhotoStorageService, while metadata rows in ServiceOrderPhotos point to the
 * stored file by its saved name. Upload writes the file before inserting the row, and delete
 * removes the file before removing the row. Single-photo lookups also match the order id, so a
 * photo of another order yields 404.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using PelraLio.Data;
using PelraLio.Models;
using PelraLio.Services;

namespace PelraLio.Api;

/// <summary>
/// Endpoints REST para upload/download de fotos de ordens de serviço.
/// </summary>
public static class PhotoEndpoints
{
    public static void Map(WebApplication app)
    {
        // The :int constraint means a non-numeric order id matches no route here.
        var group = app.MapGroup("/api/orders/{orderId:int}/photos");

        // GET /api/orders/{orderId}/photos → lista metadados das fotos
        group.MapGet("/", async (int orderId, IDbContextFactory<ApplicationDbContext> dbFactory) =>
        {
            await using var ctx = await dbFactory.CreateDbContextAsync();
            // Returns metadata only, oldest capture first; an order with no photos, or one that
            // does not exist, gives 200 with an empty list.
            var photos = await ctx.ServiceOrderPhotos
                .Where(p => p.ServiceOrderId == orderId)
                .OrderBy(p => p.CapturedAt)
                .Select(p => new
                {
                    p.Id,
                    p.ServiceOrderId,
                    p.FileName,
                    p.Description,
                    p.CapturedAt,
                    p.FileSizeBytes
                })
                .ToListAsync();

            return Results.Ok(photos);
        });

        // POST /api/orders/{orderId}/photos → upload de foto
        group.MapPost("/", async (
            int orderId,
            HttpRequest request,
            IDbContextFactory<ApplicationDbContext> dbFactory,
            PhotoStorageService storage) =>
        {
            // ReadFormAsync needs a form content type, so the check runs before reading the body.
            if (!request.HasFormContentType)
                return Results.BadRequest("Content-Type deve ser multipart/form-data");

            var form = await request.ReadFormAsync();
            // Only the first uploaded file is stored; any others in the form are ignored.
            var file = form.Files.FirstOrDefault();
            if (file == null || file.Length == 0)
                return Results.BadRequest("Nenhum arquivo enviado");

            // A missing description is stored as an empty string.
            var description = form["description"].FirstOrDefault() ?? string.Empty;

            await using var stream = file.OpenReadStream();
            // The row keeps the name returned by storage, not the client's name, because later
            // download and delete calls resolve the file by it.
            var savedName = await storage.SavePhotoAsync(orderId, file.FileName, stream);

            var photo = new ServiceOrderPhoto
            {
                ServiceOrderId = orderId,
                FileName = savedName,
                Description = description,
                CapturedAt = DateTime.UtcNow,
                FileSizeBytes = file.Length
            };

            await using var ctx = await dbFactory.CreateDbContextAsync();
            ctx.ServiceOrderPhotos.Add(photo);
            // photo.Id is filled in by SaveChangesAsync, so the Location URL below can use it.
            await ctx.SaveChangesAsync();

            return Results.Created($"/api/orders/{orderId}/photos/{photo.Id}",
                new { photo.Id, photo.ServiceOrderId, photo.FileName, photo.Description, photo.CapturedAt, photo.FileSizeBytes });
        }).DisableAntiforgery();

        // DELETE /api/orders/{orderId}/photos/{photoId}
        group.MapDelete("/{photoId:int}", async (int orderId, int photoId,
            IDbContextFactory<ApplicationDbContext> dbFactory,
            PhotoStorageService storage) =>
        {
            await using var ctx = await dbFactory.CreateDbContextAsync();
            var photo = await ctx.ServiceOrderPhotos
                .FirstOrDefaultAsync(p => p.Id == photoId && p.ServiceOrderId == orderId);

            if (photo == null)
                return Results.NotFound();

            // The file is deleted before the row is removed and saved.
            storage.DeletePhoto(orderId, photo.FileName);
            ctx.ServiceOrderPhotos.Remove(photo);
            await ctx.SaveChangesAsync();

            return Results.NoContent();
        });

        // GET /api/orders/{orderId}/photos/{photoId}/file → download da imagem
        group.MapGet("/{photoId:int}/file", async (int orderId, int photoId,
            IDbContextFactory<ApplicationDbContext> dbFactory) =>
        {
            await using var ctx = await dbFactory.CreateDbContextAsync();
            var photo = await ctx.ServiceOrderPhotos
                .FirstOrDefaultAsync(p => p.Id == photoId && p.ServiceOrderId == orderId);

            if (photo == null)
                return Results.NotFound();

            // A null path means the row exists but storage cannot give its file, which yields 404
            // with a message.
            var path = PhotoStorageService.GetPhotoPath(orderId, photo.FileName);
            if (path == null)
                return Results.NotFound("Arquivo não encontrado no disco");

            // The type follows only the extension, for example "a.PNG" gives image/png and any
            // other name gives image/jpeg.
            var mime = photo.FileName.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
                ? "image/png"
                : "image/jpeg";

            return Results.File(path, mime, photo.FileName);
        });
    }
}
