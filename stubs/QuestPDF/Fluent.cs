// Stand-in for QuestPDF (not served by any registry here): the fluent calls the generator makes.
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public sealed class Document : IDocumentContainer
{
    private readonly List<PageDescriptor> _pages = new();

    private Document() { }

    public static Document Create(Action<IDocumentContainer> handler)
    {
        var document = new Document();
        handler(document);
        return document;
    }

    public void Page(Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        handler(page);
        _pages.Add(page);
    }

    /// <summary>Lays the content of each page description out over as many pages as it needs and writes the PDF.</summary>
    public byte[] GeneratePdf()
    {
        var layouts = _pages.SelectMany(p => p.Paginate()).ToList();
        using var pdf = new PdfDocument();
        for (var i = 0; i < layouts.Count; i++)
        {
            var pdfPage = pdf.AddPage();
            pdfPage.Width = layouts[i].Page.PageSize.Width;
            pdfPage.Height = layouts[i].Page.PageSize.Height;
            using var graphics = XGraphics.FromPdfPage(pdfPage);
            layouts[i].Page.Draw(new DrawContext(graphics, i + 1, layouts.Count), layouts[i].Blocks);
        }
        using var stream = new MemoryStream();
        pdf.Save(stream, false);
        return stream.ToArray();
    }
}

public sealed class PageDescriptor
{
    private readonly Container _header = new(), _content = new(), _footer = new();
    internal PageSize PageSize = PageSizes.A4;
    private float _margin;

    public void Size(PageSize size) => PageSize = size;
    public void Margin(float value) => _margin = value;
    public IContainer Header() => _header;
    public IContainer Content() => _content;
    public IContainer Footer() => _footer;

    private double Width => PageSize.Width - 2 * _margin;

    internal IEnumerable<(PageDescriptor Page, List<(double, double, Element)> Blocks)> Paginate()
    {
        var room = PageSize.Height - 2 * _margin - _header.Height(Width) - _footer.Height(Width);
        var page = new List<(double, double, Element)>();
        double used = 0;
        foreach (var block in _content.Blocks())
        {
            var height = block.Item3.Height(Width - block.Item1 - block.Item2);
            // A block taller than the whole room still goes onto a page of its own here and runs
            // past the bottom; QuestPDF instead throws a layout exception for content that can
            // never fit.
            if (used + height > room && page.Count > 0)
            {
                yield return (this, page);
                page = new();
                used = 0;
            }
            page.Add(block);
            used += height;
        }
        yield return (this, page);
    }

    internal void Draw(DrawContext context, List<(double Indent, double Inset, Element Block)> blocks)
    {
        _header.Draw(context, _margin, _margin, Width);
        var y = _margin + _header.Height(Width);
        foreach (var (indent, inset, block) in blocks)
        {
            block.Draw(context, _margin + indent, y, Width - indent - inset);
            y += block.Height(Width - indent - inset);
        }
        _footer.Draw(context, _margin, PageSize.Height - _margin - _footer.Height(Width), Width);
    }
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

    public IContainer RelativeItem() => Add(null);
    public IContainer ConstantItem(float width) => Add(width);

    private IContainer Add(float? width)
    {
        var cell = new Container();
        Row.Cells.Add((width, cell));
        return cell;
    }
}

/// <summary>The style of a text element; every call returns the same descriptor.</summary>
public sealed class TextSpanDescriptor
{
    private readonly Text _text;
    internal TextSpanDescriptor(Text text) => _text = text;

    public TextSpanDescriptor FontSize(float size) { _text.Size = size; return this; }
    public TextSpanDescriptor Bold() { _text.Bold = true; return this; }
    /// <summary>
    /// SemiBold sets full bold in this stub, unlike QuestPDF, which uses the lighter semi-bold
    /// weight.
    /// </summary>
    public TextSpanDescriptor SemiBold() => Bold();
    public TextSpanDescriptor FontColor(string color) { _text.Color = color; return this; }
}

public sealed class TextDescriptor
{
    internal readonly Text Text = new();

    /// <summary>
    /// Styling the returned descriptor changes the whole text element here, every span of it,
    /// unlike QuestPDF, where it styles only the span just added.
    /// </summary>
    public TextSpanDescriptor Span(string text) { Text.Spans.Add((text, 0)); return new TextSpanDescriptor(Text); }
    public void CurrentPageNumber() => Text.Spans.Add((string.Empty, Text.PageNumber));
    public void TotalPages() => Text.Spans.Add((string.Empty, Text.TotalPages));
}

public static class ContainerExtensions
{
    private static Container Slot(IContainer container) => (Container)container;

    public static void Column(this IContainer container, Action<ColumnDescriptor> handler)
    {
        var descriptor = new ColumnDescriptor();
        handler(descriptor);
        Slot(container).Set(descriptor.Column);
    }

    public static void Row(this IContainer container, Action<RowDescriptor> handler)
    {
        var descriptor = new RowDescriptor();
        handler(descriptor);
        Slot(container).Set(descriptor.Row);
    }

    public static TextSpanDescriptor Text(this IContainer container, string? text)
    {
        var element = Slot(container).Set(new Text());
        element.Spans.Add((text ?? string.Empty, 0));
        return new TextSpanDescriptor(element);
    }

    public static void Text(this IContainer container, Action<TextDescriptor> handler)
    {
        var descriptor = new TextDescriptor();
        handler(descriptor);
        Slot(container).Set(descriptor.Text);
    }

    private static IContainer Pad(IContainer container, double left, double top, double right, double bottom)
    {
        var padding = Slot(container).Set(new Padding { Left = left, Top = top, Right = right, Bottom = bottom });
        return padding.Inner;
    }

    public static IContainer Padding(this IContainer container, float value) => Pad(container, value, value, value, value);
    public static IContainer PaddingVertical(this IContainer container, float value) => Pad(container, 0, value, 0, value);
    public static IContainer PaddingHorizontal(this IContainer container, float value) => Pad(container, value, 0, value, 0);
    public static IContainer PaddingLeft(this IContainer container, float value) => Pad(container, value, 0, 0, 0);
    public static IContainer PaddingTop(this IContainer container, float value) => Pad(container, 0, value, 0, 0);
    public static IContainer PaddingBottom(this IContainer container, float value) => Pad(container, 0, 0, 0, value);

    private static IContainer Decorate(IContainer container, Action<Decoration> set)
    {
        var decoration = Slot(container).Set(new Decoration());
        set(decoration);
        return decoration.Inner;
    }

    public static IContainer Background(this IContainer container, string color) => Decorate(container, d => d.Background = color);
    public static IContainer BorderTop(this IContainer container, float width) => Decorate(container, d => d.BorderTop = width);
    public static IContainer BorderBottom(this IContainer container, float width) => Decorate(container, d => d.BorderBottom = width);
    public static IContainer AlignRight(this IContainer container) => Decorate(container, d => d.AlignRight = true);
}
