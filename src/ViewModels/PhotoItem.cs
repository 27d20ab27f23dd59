using Avalonia.Media.Imaging;
using System;
using System.IO;

namespace PelraLio.ViewModels;

/// <summary>
/// Lightweight view-model representing a single stored photo record.
/// </summary>
public class PhotoItem
{
    public int       Id            { get; set; }
    public string    FileName      { get; set; } = string.Empty;
    public string    Description   { get; set; } = string.Empty;
    public DateTime  CapturedAt    { get; set; }
    public long      FileSizeBytes { get; set; }
    public string?   FilePath      { get; set; }
    public bool      Exists        { get; set; }

    /// <summary>Avalonia Bitmap thumbnail loaded from FilePath — null if unavailable.</summary>
    public Bitmap? Thumbnail { get; private set; }

    /// <summary>Human-readable file size string (B, KB or MB).</summary>
    public string SizeDisplay =>
        FileSizeBytes < 1_024           ? $"{FileSizeBytes} B"
        : FileSizeBytes < 1_048_576     ? $"{FileSizeBytes / 1_024.0:F1} KB"
        : $"{FileSizeBytes / 1_048_576.0:F1} MB";

    public void LoadThumbnail()
    {
        // A missing path or file returns early and leaves any earlier Thumbnail in place, unlike a
        // decode failure.
        if (string.IsNullOrEmpty(FilePath) || !File.Exists(FilePath)) return;
        try
        {
            using var stream = File.OpenRead(FilePath);
            // Decodes at a width of 160 pixels, with the height following the image's proportions;
            // the stream is closed once decoding returns.
            Thumbnail = Bitmap.DecodeToWidth(stream, 160, Avalonia.Media.Imaging.BitmapInterpolationMode.HighQuality);
        }
        catch
        {
            // Any read or decode error clears the thumbnail rather than propagating.
            Thumbnail = null;
        }
    }
}
