// Stand-in for QuestPDF written for this project (PelraLio): it keeps the names the app calls and
// draws with PDFsharp. This file holds the fonts (Inter from Avalonia.Fonts.Inter), the images
// (PNG files PDFsharp cannot read are decoded here and handed over as BMP) and the page loop.
using System.Buffers.Binary;
using System.IO.Compression;
using Avalonia.Platform;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements;

/// <summary>Draws every font family with Inter; italic is slanted by PDFsharp (the package has no italic file).</summary>
internal sealed class Fonts : IFontResolver
{
    private static readonly Dictionary<(float, int, bool), XFont> Cache = [];
    private static readonly Dictionary<string, XBrush> Brushes = [];
    private static readonly object Gate = new();

    public static void Install()
    {
        lock (Gate)
            GlobalFontSettings.FontResolver ??= new Fonts();
    }

    public static XFont Get(TextStyle s)
    {
        var key = (s.Size!.Value, s.Weight!.Value, s.IsItalic!.Value);
        lock (Gate)
        {
            if (Cache.TryGetValue(key, out var font)) return font;
            // Weights from 600 to 699 pick the SemiBold face and 700 or more the bold style, so
            // every weight under 600 (300 or 500, for example) draws with the regular face.
            var style = (key.Item2 >= 700 ? XFontStyleEx.Bold : 0) | (key.Item3 ? XFontStyleEx.Italic : 0);
            return Cache[key] = new XFont(key.Item2 is >= 600 and < 700 ? "Inter SemiBold" : "Inter", key.Item1, style);
        }
    }

    public static XBrush Brush(string hex)
    {
        lock (Gate)
            return Brushes.TryGetValue(hex, out var b) ? b : Brushes[hex] = new XSolidBrush(Element.ToXColor(hex));
    }

    public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic) =>
        new(familyName.Contains("SemiBold") ? "Inter-SemiBold" : bold ? "Inter-Bold" : "Inter-Regular", false, italic);

    public byte[] GetFont(string faceName)
    {
        using var stream = new StandardAssetLoader().Open(new Uri($"avares://Avalonia.Fonts.Inter/Assets/{faceName}.ttf"));
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    }
}

/// <summary>A picture scaled to fit its box, keeping its proportions, centred in the box.</summary>
internal sealed class Picture(byte[] data) : Element
{
    private XImage? _image;
    private XImage Image => _image ??= Load(data);

    public override (float W, float H) Measure(Ctx c, float w, float h)
    {
        float pw = Image.PixelWidth, ph = Image.PixelHeight, scale = Math.Min(w / pw, h / ph);
        return (pw * scale, ph * scale);
    }

    public override (float Used, bool Done) Draw(Ctx c, float x, float y, float w, float h, bool top)
    {
        var (mw, mh) = Measure(c, w, h);
        c.G.DrawImage(Image, x + (w - mw) / 2, y + (h - mh) / 2, mw, mh);
        return (h, true);
    }

    private static XImage Load(byte[] data)
    {
        var image = XImage.FromStream(new MemoryStream(PngToBmp(data) ?? data));
        image.Interpolate = false; // keeps QR modules sharp
        return image;
    }

    /// <summary>
    /// Decodes a non-interlaced PNG of any colour type and depth (PDFsharp refuses e.g. the 1-bit
    /// grey QR codes of QRCoder) into a 24-bit BMP, blending transparency onto white. Returns null
    /// for anything else, which is then given to PDFsharp as it is (JPEG, BMP).
    /// </summary>
    internal static byte[]? PngToBmp(byte[] png)
    {
        if (png.Length < 33 || BinaryPrimitives.ReadUInt64BigEndian(png) != 0x89504E470D0A1A0A || png[28] != 0) return null;
        int width = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), height = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20));
        int depth = png[24], type = png[25];
        byte[] palette = [], paletteAlpha = [];
        using var idat = new MemoryStream();
        for (int pos = 8; pos + 8 <= png.Length;)
        {
            int length = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(pos));
            string kind = System.Text.Encoding.ASCII.GetString(png, pos + 4, 4);
            var body = png.AsSpan(pos + 8, length);
            if (kind == "PLTE") palette = body.ToArray();
            else if (kind == "tRNS" && type == 3) paletteAlpha = body.ToArray();
            else if (kind == "IDAT") idat.Write(body);
            else if (kind == "IEND") break;
            pos += 12 + length;
        }
        int channels = type switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
        if (channels == 0) return null;
        int bitsPerPixel = channels * depth, bpp = Math.Max(1, bitsPerPixel / 8), stride = (width * bitsPerPixel + 7) / 8;
        var raw = new byte[height * stride];
        idat.Position = 0;
        using (var z = new ZLibStream(idat, CompressionMode.Decompress))
        {
            var prev = new byte[stride];
            var filterByte = new byte[1];
            for (int row = 0; row < height; row++)
            {
                z.ReadExactly(filterByte);
                var line = raw.AsSpan(row * stride, stride);
                z.ReadExactly(line);
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= bpp ? line[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                    line[i] += filterByte[0] switch
                    {
                        1 => (byte)a, 2 => (byte)b, 3 => (byte)((a + b) / 2),
                        4 => (byte)(Math.Abs(b - c) <= Math.Abs(a - c) && Math.Abs(b - c) <= Math.Abs(a + b - 2 * c) ? a : Math.Abs(a - c) <= Math.Abs(a + b - 2 * c) ? b : c),
                        _ => 0,
                    };
                }
                line.CopyTo(prev);
            }
        }
        int Sample(int row, int index) // sample number index of the row, scaled to 0..255 (palette: the index)
        {
            int offset = row * stride;
            if (depth == 8) return raw[offset + index];
            if (depth == 16) return raw[offset + index * 2];
            int bit = index * depth, value = (raw[offset + bit / 8] >> (8 - depth - bit % 8)) & ((1 << depth) - 1);
            return type == 3 ? value : value * 255 / ((1 << depth) - 1);
        }
        int bmpStride = (width * 3 + 3) & ~3;
        var bmp = new byte[54 + bmpStride * height];
        "BM"u8.CopyTo(bmp);
        BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(2), bmp.Length);
        BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(10), 54);
        BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(14), 40);
        BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(18), width);
        BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(22), height);
        BinaryPrimitives.WriteInt16LittleEndian(bmp.AsSpan(26), 1);
        BinaryPrimitives.WriteInt16LittleEndian(bmp.AsSpan(28), 24);
        for (int row = 0; row < height; row++)
            for (int x = 0; x < width; x++)
            {
                int r, g, b, alpha = 255;
                if (type == 3)
                {
                    int i = Sample(row, x);
                    (r, g, b) = 3 * i + 2 < palette.Length ? (palette[3 * i], palette[3 * i + 1], palette[3 * i + 2]) : (0, 0, 0);
                    if (i < paletteAlpha.Length) alpha = paletteAlpha[i];
                }
                else
                {
                    r = Sample(row, x * channels);
                    (g, b) = type >= 2 && type != 4 ? (Sample(row, x * channels + 1), Sample(row, x * channels + 2)) : (r, r);
                    if (type is 4 or 6) alpha = Sample(row, x * channels + channels - 1);
                }
                int at = 54 + (height - 1 - row) * bmpStride + x * 3; // BMP rows go bottom-up, as B, G, R
                bmp[at] = (byte)((b * alpha + 255 * (255 - alpha)) / 255);
                bmp[at + 1] = (byte)((g * alpha + 255 * (255 - alpha)) / 255);
                bmp[at + 2] = (byte)((r * alpha + 255 * (255 - alpha)) / 255);
            }
        return bmp;
    }
}

internal sealed class PageSpec
{
    public float Width = 595.28f, Height = 841.89f, MarginX, MarginY;
    public TextStyle Style = TextStyle.Empty;
    public readonly Container Header = new(), Content = new();
}

internal static class Renderer
{
    /// <summary>Lays out each page spec over as many PDF pages as its content needs.</summary>
    public static void Render(IEnumerable<PageSpec> specs, string path)
    {
        Fonts.Install();
        using var document = new PdfDocument();
        foreach (var spec in specs)
        {
            var style = spec.Style.Over(TextStyle.Default);
            // Stops once the whole document reaches 10,000 pages and still saves what was laid
            // out, where QuestPDF throws a layout exception for content that never finishes; a
            // spec reached after the cap gets no pages at all.
            for (bool done = false; !done && document.PageCount < 10_000;)
            {
                var page = document.AddPage();
                page.Width = XUnit.FromPoint(spec.Width);
                page.Height = XUnit.FromPoint(spec.Height);
                using var g = XGraphics.FromPdfPage(page);
                var c = new Ctx(g, style);
                float x = spec.MarginX, y = spec.MarginY, w = spec.Width - 2 * spec.MarginX;
                spec.Header.Reset();
                y += spec.Header.Draw(c, x, y, w, spec.Header.Measure(c, w, float.PositiveInfinity).H, true).Used;
                done = spec.Content.Draw(c, x, y, w, spec.Height - spec.MarginY - y, true).Done;
            }
        }
        document.Save(path);
    }
}
