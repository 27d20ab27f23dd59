using Microsoft.Extensions.Logging;

namespace PelraLio.Services;

/// <summary>
/// Fotos das OS em disco: uma pasta por OS (Id no banco) em LocalApplicationData/PelraLio/Photos.
/// O banco guarda só o nome do arquivo (ServiceOrderPhoto.FileName).
/// </summary>
public class PhotoStorageService
{
    private readonly ILogger<PhotoStorageService> _logger;

    public PhotoStorageService(ILogger<PhotoStorageService> logger) => _logger = logger;

    public static string GetPhotosBaseDirectory() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelraLio", "Photos");

    public static string GetOrderPhotosDirectory(int orderId) =>
        Path.Combine(GetPhotosBaseDirectory(), orderId.ToString());

    /// <summary>Caminho completo se o arquivo existir; senão null.</summary>
    public static string? GetPhotoPath(int orderId, string fileName)
    {
        var path = Path.Combine(GetOrderPhotosDirectory(orderId), Path.GetFileName(fileName));
        return File.Exists(path) ? path : null;
    }

    /// <summary>Grava a foto com um nome único que mantém a extensão original e devolve esse nome.</summary>
    public async Task<string> SavePhotoAsync(int orderId, string originalFileName, Stream content)
    {
        var dir = GetOrderPhotosDirectory(orderId);
        Directory.CreateDirectory(dir);
        var extension = Path.GetExtension(Path.GetFileName(originalFileName ?? string.Empty));
        var fileName = $"{DateTime.Now:yyyyMMdd_HHmmss}_{Guid.NewGuid():N}"[..24] + extension.ToLowerInvariant();
        await using (var target = File.Create(Path.Combine(dir, fileName)))
            await content.CopyToAsync(target);
        _logger.LogInformation("Foto {File} salva na OS Id={OrderId}", fileName, orderId);
        return fileName;
    }

    public void DeletePhoto(int orderId, string fileName)
    {
        var path = GetPhotoPath(orderId, fileName);
        if (path == null)
            return;
        File.Delete(path);
        _logger.LogInformation("Foto {File} removida da OS Id={OrderId}", fileName, orderId);
    }
}
