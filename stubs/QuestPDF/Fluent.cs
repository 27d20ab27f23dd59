// Stand-in for QuestPDF written for this project (PelraLio): it keeps the names the app calls and
// draws with PDFsharp. This file holds the fluent API: the document, page, column, row, table,
// image and line descriptors and the extension methods on IContainer.
using QuestPDF.Elements;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public sealed class Document : IDocumentContainer
{
    private readonly List<PageSpec> _pages = [];
    private Document() { }

    public static Document Create(Action<IDocumentContainer> handler)
    {
        var document = new Document();
        handler(document);
        return document;
    }

    void IDocumentContainer.Page(Action<PageDescriptor> handler)
    {
        var spec = new PageSpec();
        handler(new PageDescriptor(spec));
        _pages.Add(spec);
    }

    public void GeneratePdf(string filePath) => Renderer.Render(_pages, filePath);
}

/// <summary>One page layout; its content flows onto as many pages of that size as it needs.</summary>
public sealed class PageDescriptor
{
    private readonly PageSpec _spec;
    internal PageDescriptor(PageSpec spec) => _spec = spec;

    public void Size(PageSize size) => Size(size.Width, size.Height);
    public void Size(float width, float height, Unit unit = Unit.Point) => (_spec.Width, _spec.Height) = (width, height);
    public void MarginHorizontal(float value, Unit unit = Unit.Point) => _spec.MarginX = value;
    public void MarginVertical(float value, Unit unit = Unit.Point) => _spec.MarginY = value;
    public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => _spec.Style = style(TextStyle.Empty);
    /// <summary>Drawn at the top of every page, above the content.</summary>
    public IContainer Header() => _spec.Header;
    public IContainer Content() => _spec.Content;
}

public sealed class ColumnDescriptor
{
    internal readonly Column Column = new();

    public IContainer Item()
    {
        var item = new Container();
        Column.Items.Add(item);
        return item;
    }
}

public sealed class RowDescriptor
{
    internal readonly Row Row = new();

    private IContainer Add(char kind, float size)
    {
        var item = new Container();
        Row.Items.Add((kind, size, item));
        return item;
    }

    /// <summary>Shares the width left by the constant and auto items, in proportion to size.</summary>
    public IContainer RelativeItem(float size = 1) => Add('r', size);
    public IContainer ConstantItem(float size) => Add('c', size);
    /// <summary>As wide as its content on one line.</summary>
    public IContainer AutoItem() => Add('a', 0);
}

public sealed class TableColumnsDefinitionDescriptor
{
    internal readonly Table Table;
    internal TableColumnsDefinitionDescriptor(Table table) => Table = table;

    public void RelativeColumn(float size = 1) => Table.Columns.Add((true, size));
    public void ConstantColumn(float width) => Table.Columns.Add((false, width));
}

public sealed class TableCellDescriptor
{
    private readonly List<Container> _cells;
    internal TableCellDescriptor(List<Container> cells) => _cells = cells;

    public IContainer Cell()
    {
        var cell = new Container();
        _cells.Add(cell);
        return cell;
    }
}

/// <summary>Cells fill the columns left to right, row after row.</summary>
public sealed class TableDescriptor
{
    internal readonly Table Table = new();

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(new TableColumnsDefinitionDescriptor(Table));
    /// <summary>Header rows are repeated at the top of every page the table spans.</summary>
    public void Header(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor(Table.HeaderCells));
    public IContainer Cell() => new TableCellDescriptor(Table.Cells).Cell();
}

public sealed class ImageDescriptor
{
    internal ImageDescriptor() { }
    /// <summary>Scales the image to fit its box, keeping its proportions (the only scaling here).</summary>
    public ImageDescriptor FitArea() => this;
}

public sealed class LineDescriptor
{
    private readonly Line _line;
    internal LineDescriptor(Line line) => _line = line;

    public LineDescriptor LineColor(string color)
    {
        _line.Color = color;
        return this;
    }
}

public static class ContainerExtensions
{
    private static T Set<T>(IContainer container, T element) where T : Element
    {
        ((Container)container).Child = element;
        return element;
    }

    public static void Column(this IContainer container, Action<ColumnDescriptor> handler)
    {
        var descriptor = new ColumnDescriptor();
        handler(descriptor);
        Set(container, descriptor.Column);
    }

    public static void Row(this IContainer container, Action<RowDescriptor> handler)
    {
        var descriptor = new RowDescriptor();
        handler(descriptor);
        Set(container, descriptor.Row);
    }

    public static void Table(this IContainer container, Action<TableDescriptor> handler)
    {
        var descriptor = new TableDescriptor();
        handler(descriptor);
        Set(container, descriptor.Table);
    }

    public static TextSpanDescriptor Text(this IContainer container, string? text)
    {
        var descriptor = new TextDescriptor();
        Set(container, descriptor.Block);
        return descriptor.Span(text);
    }

    public static void Text(this IContainer container, Action<TextDescriptor> handler)
    {
        var descriptor = new TextDescriptor();
        handler(descriptor);
        Set(container, descriptor.Block);
    }

    public static ImageDescriptor Image(this IContainer container, byte[] imageData)
    {
        Set(container, new Picture(imageData));
        return new ImageDescriptor();
    }

    public static ImageDescriptor Image(this IContainer container, string filePath) => container.Image(File.ReadAllBytes(filePath));

    public static LineDescriptor LineHorizontal(this IContainer container, float size) => new(Set(container, new Line(size)));

    public static IContainer Height(this IContainer container, float value) => Set(container, new FixedHeight(value));
    public static IContainer Padding(this IContainer container, float value) => Set(container, new Padding(value, value, value, value));
    public static IContainer PaddingTop(this IContainer container, float value) => Set(container, new Padding(0, value, 0, 0));
    public static IContainer PaddingVertical(this IContainer container, float value) => Set(container, new Padding(0, value, 0, value));
    public static IContainer AlignCenter(this IContainer container) => Set(container, new Align(0.5f, false));
    public static IContainer AlignRight(this IContainer container) => Set(container, new Align(1, false));
    public static IContainer AlignMiddle(this IContainer container) => Set(container, new Align(null, true));
    public static IContainer BorderBottom(this IContainer container, float value) => Set(container, new Border(value));

    /// <summary>Colours the border just set on this container (or adds a border-less one).</summary>
    public static IContainer BorderColor(this IContainer container, string color)
    {
        var border = container as Border ?? Set(container, new Border(0));
        border.Color = color;
        return border;
    }
}
