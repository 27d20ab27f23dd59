// Stand-in for QuestPDF written for this project (PelraLio): it keeps the names the app calls and
// draws with PDFsharp. This file holds the layout elements: each one measures itself, draws into
// a box and, if it can split (column, table, text), keeps a cursor so it goes on on the next page.
using PdfSharp.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements;

internal sealed class Ctx(XGraphics g, TextStyle style)
{
    public readonly XGraphics G = g;
    public readonly TextStyle Style = style;
}

internal abstract class Element
{
    protected const float Inf = float.PositiveInfinity, Eps = 0.01f;

    /// <summary>Natural size of the content not drawn yet, for a box of width w (h only limits images).</summary>
    public abstract (float W, float H) Measure(Ctx c, float w, float h);

    /// <summary>
    /// Draws what fits in the box and returns the height used and whether everything is drawn.
    /// <paramref name="top"/> is true when nothing was drawn above on this page: an element that
    /// does not fit even there is then drawn anyway (split or cut) so that paging always moves on.
    /// </summary>
    public abstract (float Used, bool Done) Draw(Ctx c, float x, float y, float w, float h, bool top);

    public virtual bool Splittable => false;
    /// <summary>Rewinds the cursors, for content drawn on every page (page header, table header).</summary>
    public virtual void Reset() { }

    internal static XColor ToXColor(string hex) => XColor.FromArgb(int.Parse(hex.TrimStart('#'), System.Globalization.NumberStyles.HexNumber) | unchecked((int)0xFF000000));
}

/// <summary>An empty slot or a wrapper around one child.</summary>
internal class Container : Element, IContainer
{
    public Element? Child;
    public override (float W, float H) Measure(Ctx c, float w, float h) => Child?.Measure(c, w, h) ?? (0, 0);
    public override (float Used, bool Done) Draw(Ctx c, float x, float y, float w, float h, bool top) =>
        Child?.Draw(c, x, y, w, h, top) ?? (0, true);
    public override bool Splittable => Child?.Splittable ?? false;
    public override void Reset() => Child?.Reset();
}

internal sealed class Padding(float left, float top, float right, float bottom) : Container
{
    public override (float W, float H) Measure(Ctx c, float w, float h)
    {
        var m = base.Measure(c, w - left - right, h - top - bottom);
        return (m.W + left + right, m.H + top + bottom);
    }

    public override (float Used, bool Done) Draw(Ctx c, float x, float y, float w, float h, bool isTop)
    {
        var r = base.Draw(c, x + left, y + top, w - left - right, h - top - bottom, isTop);
        return r.Used == 0 && !r.Done ? (0, false) : (r.Used + top + bottom, r.Done);
    }
}

/// <summary>Places the child at its natural width (left, centre, right) and optionally centred vertically.</summary>
internal sealed class Align(float? horizontal, bool middle) : Container
{
    public override (float Used, bool Done) Draw(Ctx c, float x, float y, float w, float h, bool top)
    {
        var m = base.Measure(c, w, h);
        float cw = horizontal is null ? w : Math.Min(w, m.W + Eps), dy = middle && m.H < h ? (h - m.H) / 2 : 0;
        var r = base.Draw(c, x + (w - cw) * (horizontal ?? 0), y + dy, cw, h - dy, top);
        return (r.Used + dy, r.Done);
    }
}

internal sealed class FixedHeight(float height) : Container
{
    public override (float W, float H) Measure(Ctx c, float w, float h) => (base.Measure(c, w, height).W, height);
    public override (float Used, bool Done) Draw(Ctx c, float x, float y, float w, float h, bool top)
    {
        base.Draw(c, x, y, w, height, true);
        return (height, true);
    }
    public override bool Splittable => false;
}

/// <summary>A bottom border drawn along the lower edge of the box (for table cells: of the whole row).</summary>
internal sealed class Border(float bottom) : Container
{
    public string Color = Helpers.Colors.Black;

    public override (float Used, bool Done) Draw(Ctx c, float x, float y, float w, float h, bool top)
    {
        var r = base.Draw(c, x, y, w, h, top);
        float used = r.Done ? Math.Max(h, r.Used) : r.Used;
        if (used > 0 && bottom > 0) c.G.DrawLine(new XPen(ToXColor(Color), bottom), x, y + used - bottom / 2, x + w, y + used - bottom / 2);
        return (used, r.Done);
    }
}

internal sealed class Line(float thickness) : Element
{
    public string Color = Helpers.Colors.Black;
    public override (float W, float H) Measure(Ctx c, float w, float h) => (w, thickness);
    public override (float Used, bool Done) Draw(Ctx c, float x, float y, float w, float h, bool top)
    {
        c.G.DrawLine(new XPen(ToXColor(Color), thickness), x, y + thickness / 2, x + w, y + thickness / 2);
        return (thickness, true);
    }
}

/// <summary>Items stacked top to bottom; breaks between items, or inside an item that can split.</summary>
internal sealed class Column : Element
{
    public readonly List<Container> Items = [];
    private int _next;

    public override bool Splittable => true;
    public override void Reset() { _next = 0; Items.ForEach(i => i.Reset()); }

    public override (float W, float H) Measure(Ctx c, float w, float h)
    {
        float mw = 0, mh = 0;
        for (int i = _next; i < Items.Count; i++)
        {
            var m = Items[i].Measure(c, w, Inf);
            (mw, mh) = (Math.Max(mw, m.W), mh + m.H);
        }
        return (mw, mh);
    }

    public override (float Used, bool Done) Draw(Ctx c, float x, float y, float w, float h, bool top)
    {
        float used = 0;
        for (; _next < Items.Count; _next++)
        {
            var item = Items[_next];
            bool first = top && used == 0;
            float ih = item.Measure(c, w, Inf).H;
            if (ih <= h - used + Eps)
                used += item.Draw(c, x, y + used, w, ih, first).Used;
            else if (item.Splittable)
            {
                var r = item.Draw(c, x, y + used, w, h - used, first);
                used += r.Used;
                if (!r.Done) return (used, false);
            }
            else if (first)
            {
                item.Draw(c, x, y, w, h, true); // taller than a whole page: drawn cut off
                used = h;
            }
            else return (used, false);
        }
        return (used, true);
    }
}

/// <summary>Items side by side, each with a constant, natural (auto) or relative share of the width.</summary>
internal sealed class Row : Element
{
    public readonly List<(char Kind, float Size, Container Item)> Items = []; // Kind: 'c', 'a', 'r'

    private float[] Widths(Ctx c, float w)
    {
        var widths = Items.Select(i => i.Kind == 'c' ? i.Size : i.Kind == 'a' ? i.Item.Measure(c, w, Inf).W : 0).ToArray();
        float relative = Items.Where(i => i.Kind == 'r').Sum(i => i.Size), free = Math.Max(0, w - widths.Sum());
        for (int i = 0; i < Items.Count; i++)
            if (Items[i].Kind == 'r') widths[i] = free * Items[i].Size / relative;
        return widths;
    }

    public override (float W, float H) Measure(Ctx c, float w, float h)
    {
        var widths = Widths(c, w);
        float height = Items.Select((i, n) => i.Item.Measure(c, widths[n], h).H).DefaultIfEmpty(0).Max();
        return (Items.Any(i => i.Kind == 'r') ? w : widths.Sum(), height);
    }

    public override (float Used, bool Done) Draw(Ctx c, float x, float y, float w, float h, bool top)
    {
        var widths = Widths(c, w);
        float height = Measure(c, w, h).H;
        for (int i = 0; i < Items.Count; x += widths[i], i++)
            Items[i].Item.Draw(c, x, y, widths[i], height, true);
        return (height, true);
    }

    public override void Reset() => Items.ForEach(i => i.Item.Reset());
}

/// <summary>A grid filled cell by cell, left to right; breaks between rows and repeats the header rows.</summary>
internal sealed class Table : Element
{
    public readonly List<(bool Relative, float Size)> Columns = [];
    public readonly List<Container> HeaderCells = [], Cells = [];
    private int _nextRow;

    public override bool Splittable => true;
    public override void Reset() { _nextRow = 0; HeaderCells.ForEach(e => e.Reset()); Cells.ForEach(e => e.Reset()); }

    private float[] Widths(float w)
    {
        float constant = Columns.Where(k => !k.Relative).Sum(k => k.Size), relative = Columns.Where(k => k.Relative).Sum(k => k.Size);
        return Columns.Select(k => k.Relative ? Math.Max(0, w - constant) * k.Size / relative : k.Size).ToArray();
    }

    private static List<Container[]> Rows(List<Container> cells, int n) =>
        cells.Chunk(Math.Max(1, n)).ToList();

    private static float RowHeight(Ctx c, Container[] row, float[] widths) =>
        row.Select((cell, i) => cell.Measure(c, widths[i], Inf).H).DefaultIfEmpty(0).Max();

    private static float DrawRow(Ctx c, Container[] row, float[] widths, float x, float y)
    {
        float height = RowHeight(c, row, widths);
        for (int i = 0; i < row.Length; x += widths[i], i++)
            row[i].Draw(c, x, y, widths[i], height, true);
        return height;
    }

    public override (float W, float H) Measure(Ctx c, float w, float h)
    {
        var widths = Widths(w);
        HeaderCells.ForEach(e => e.Reset());
        float height = Rows(HeaderCells, Columns.Count).Sum(r => RowHeight(c, r, widths));
        return (w, height + Rows(Cells, Columns.Count).Skip(_nextRow).Sum(r => RowHeight(c, r, widths)));
    }

    public override (float Used, bool Done) Draw(Ctx c, float x, float y, float w, float h, bool top)
    {
        var widths = Widths(w);
        var header = Rows(HeaderCells, Columns.Count);
        var rows = Rows(Cells, Columns.Count);
        HeaderCells.ForEach(e => e.Reset());
        float used = header.Sum(r => RowHeight(c, r, widths));
        int count = 0;
        while (_nextRow + count < rows.Count && used + RowHeight(c, rows[_nextRow + count], widths) <= h + Eps)
            used += RowHeight(c, rows[_nextRow + count++], widths);
        if (count == 0 && _nextRow < rows.Count)
        {
            if (!top) return (0, false);
            count = 1; // a row taller than the page: drawn cut off
        }
        float yy = y;
        foreach (var row in header) yy += DrawRow(c, row, widths, x, yy);
        for (int i = 0; i < count; i++) yy += DrawRow(c, rows[_nextRow++], widths, x, yy);
        return (Math.Min(yy - y, h), _nextRow >= rows.Count);
    }
}
