// Stand-in for QuestPDF (not served by any registry here). A small layout engine: containers hold one
// element each; columns stack, rows share their width; the page content's column flows over pages, and
// the header and footer repeat on each. PdfSharpCore writes the PDF.
using PdfSharpCore.Drawing;

namespace QuestPDF.Infrastructure;

/// <summary>
/// Elements report their height for a given width and draw at a position, so parents measure
/// children before placing them. Blocks splits an element into the pieces a page may break between,
/// with Padding passing its side margins down as indent and inset and Column offering each item.
/// Text wraps at spaces against one shared measuring context and fills page-number spans only while
/// drawing; while measuring, it counts them as 99.
/// </summary>
public interface IContainer
{
}

public interface IDocumentContainer
{
    void Page(Action<Fluent.PageDescriptor> handler);
}

/// <summary>What drawing needs besides the place: the graphics and the page numbers.</summary>
internal sealed record DrawContext(XGraphics Graphics, int PageNumber, int TotalPages);

internal abstract class Element
{
    internal static readonly XGraphics Measurer = XGraphics.CreateMeasureContext(new XSize(2000, 2000), XGraphicsUnit.Point, XPageDirection.Downwards);

    public abstract double Height(double width);
    public abstract void Draw(DrawContext context, double x, double y, double width);

    /// <summary>The pieces a page break may fall between; most elements are one piece.</summary>
    public virtual IEnumerable<(double Indent, double Inset, Element Block)> Blocks() { yield return (0, 0, this); }
}

/// <summary>A slot that holds at most one element.</summary>
internal sealed class Container : Element, IContainer
{
    public Element? Child { get; private set; }

    /// <summary>
    /// Set silently replaces any earlier child, whereas QuestPDF throws when a second child is
    /// given to a single-child container.
    /// </summary>
    public T Set<T>(T child) where T : Element
    {
        Child = child;
        return child;
    }

    public override double Height(double width) => Child?.Height(width) ?? 0;
    public override void Draw(DrawContext context, double x, double y, double width) => Child?.Draw(context, x, y, width);
    public override IEnumerable<(double, double, Element)> Blocks() => Child?.Blocks() ?? Enumerable.Empty<(double, double, Element)>();
}

internal sealed class Padding : Element
{
    public double Left, Top, Right, Bottom;
    public Container Inner { get; } = new();

    public override double Height(double width) => Top + Inner.Height(width - Left - Right) + Bottom;
    public override void Draw(DrawContext context, double x, double y, double width) => Inner.Draw(context, x + Left, y + Top, width - Left - Right);

    public override IEnumerable<(double, double, Element)> Blocks()
    {
        if (Top > 0) yield return (0, 0, new Spacer(Top));
        foreach (var (indent, inset, block) in Inner.Blocks()) yield return (indent + Left, inset + Right, block);
        if (Bottom > 0) yield return (0, 0, new Spacer(Bottom));
    }
}

internal sealed class Spacer(double size) : Element
{
    public override double Height(double width) => size;
    public override void Draw(DrawContext context, double x, double y, double width) { }
}

/// <summary>Background, borders and right alignment around one child.</summary>
internal sealed class Decoration : Element
{
    public string? Background;
    public double BorderTop, BorderBottom;
    public bool AlignRight;
    public Container Inner { get; } = new();

    public override double Height(double width) => Inner.Height(width);

    public override void Draw(DrawContext context, double x, double y, double width)
    {
        var height = Height(width);
        if (Background != null) context.Graphics.DrawRectangle(new XSolidBrush(XColor.FromArgb(Convert.ToInt32("FF" + Background.TrimStart('#'), 16))), x, y, width, height);
        if (BorderTop > 0) context.Graphics.DrawLine(new XPen(XColors.Black, BorderTop), x, y, x + width, y);
        if (BorderBottom > 0) context.Graphics.DrawLine(new XPen(XColors.Black, BorderBottom), x, y + height, x + width, y + height);
        if (AlignRight && Inner.Child is Text text)
        {
            var used = Math.Min(width, text.NaturalWidth());
            Inner.Draw(context, x + width - used, y, used);
        }
        else
        {
            Inner.Draw(context, x, y, width);
        }
    }
}

internal sealed class Column : Element
{
    public List<Container> Items { get; } = new();

    public override double Height(double width) => Items.Sum(i => i.Height(width));

    public override void Draw(DrawContext context, double x, double y, double width)
    {
        foreach (var item in Items)
        {
            item.Draw(context, x, y, width);
            y += item.Height(width);
        }
    }

    public override IEnumerable<(double, double, Element)> Blocks() => Items.Select(i => (0d, 0d, (Element)i));
}

internal sealed class Row : Element
{
    public List<(float? Constant, Container Cell)> Cells { get; } = new();

    private IEnumerable<(double Width, Container Cell)> Widths(double width)
    {
        var relative = Cells.Count(c => c.Constant == null);
        var left = Math.Max(0, width - Cells.Sum(c => c.Constant ?? 0));
        return Cells.Select(c => (c.Constant ?? left / relative, c.Cell));
    }

    public override double Height(double width) => Widths(width).Select(c => c.Cell.Height(c.Width)).DefaultIfEmpty(0).Max();

    public override void Draw(DrawContext context, double x, double y, double width)
    {
        foreach (var (cellWidth, cell) in Widths(width))
        {
            cell.Draw(context, x, y, cellWidth);
            x += cellWidth;
        }
    }
}

/// <summary>Spans of one style, wrapped at word breaks; page numbers are filled in at drawing.</summary>
internal sealed class Text : Element
{
    public const int PageNumber = 1, TotalPages = 2;
    public List<(string Value, int Kind)> Spans { get; } = new();
    public double Size = 10;
    public bool Bold;
    public string Color = "#000000";

    // Debian's DejaVu Sans where it is installed (the resolver would otherwise pick a serif face), else Arial
    private static readonly string Family = HasFamily("DejaVu Sans") ? "DejaVu Sans" : "Arial";

    private static bool HasFamily(string name)
    {
        try { return new XFont(name, 10).FontFamily.Name == name; }
        catch (Exception) { return false; }
    }

    private XFont Font => new(Family, Size, Bold ? XFontStyle.Bold : XFontStyle.Regular);

    private string Content(DrawContext? context) => string.Concat(Spans.Select(s => s.Kind switch
    {
        PageNumber => (context?.PageNumber ?? 99).ToString(),
        TotalPages => (context?.TotalPages ?? 99).ToString(),
        _ => s.Value
    }));

    public double NaturalWidth() => Measurer.MeasureString(Content(null), Font).Width + 1;

    private List<string> Lines(string content, double width)
    {
        var lines = new List<string>();
        var line = string.Empty;
        foreach (var word in content.Split(' '))
        {
            var candidate = line.Length == 0 ? word : line + " " + word;
            if (line.Length > 0 && Measurer.MeasureString(candidate, Font).Width > width)
            {
                lines.Add(line);
                line = word;
            }
            else
            {
                line = candidate;
            }
        }
        lines.Add(line);
        return lines;
    }

    public override double Height(double width) => Lines(Content(null), width).Count * Size * 1.3;

    public override void Draw(DrawContext context, double x, double y, double width)
    {
        var brush = new XSolidBrush(XColor.FromArgb(Convert.ToInt32("FF" + Color.TrimStart('#'), 16)));
        foreach (var line in Lines(Content(context), width))
        {
            context.Graphics.DrawString(line, Font, brush, new XRect(x, y, width, Size * 1.3), XStringFormats.TopLeft);
            y += Size * 1.3;
        }
    }
}
