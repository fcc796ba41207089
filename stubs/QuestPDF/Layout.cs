// Stand-in for QuestPDF: the layout tree behind the fluent API and its rendering with
// PDFsharp (see README). A plain layout: rows and tables split their width by their
// definitions, text wraps, and the page content continues on new pages between column
// items and table rows, with the table header repeated.
using System.Text.RegularExpressions;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent
{
    internal enum TextAlign
    {
        Left,
        Center,
        Right
    }

    internal enum TextRunKind
    {
        Text,
        PageNumber,
        TotalPages
    }

    internal static class Units
    {
        public static float ToPoints(float value, Unit unit) => unit == Unit.Centimetre ? value * 72f / 2.54f : value;
    }

    internal sealed class DrawContext
    {
        public required XGraphics Graphics { get; init; }
        public TextStyle Style { get; set; } = TextStyle.Default;
        public TextAlign Align { get; set; }
        public int PageNumber { get; init; }
        public int TotalPages { get; init; }
    }

    internal abstract class Element
    {
        public abstract double Measure(DrawContext context, double width);

        public abstract void Draw(DrawContext context, double x, double y, double width, double height);
    }

    internal sealed class Slot : Element, IContainer
    {
        public Element? Child { get; set; }
        public Element? Owner { get; init; }

        public static Slot Of(IContainer container) => (Slot)container;

        public override double Measure(DrawContext context, double width) => Child?.Measure(context, width) ?? 0;

        public override void Draw(DrawContext context, double x, double y, double width, double height)
            => Child?.Draw(context, x, y, width, height);
    }

    internal abstract class Decorator : Element
    {
        protected Decorator() => Inner = new Slot { Owner = this };

        public Slot Inner { get; }

        public override double Measure(DrawContext context, double width) => Inner.Measure(context, width);

        public override void Draw(DrawContext context, double x, double y, double width, double height)
            => Inner.Draw(context, x, y, width, height);
    }

    internal sealed class PaddingElement(float top, float right, float bottom, float left) : Decorator
    {
        public override double Measure(DrawContext context, double width)
            => top + bottom + Inner.Measure(context, Math.Max(0, width - left - right));

        public override void Draw(DrawContext context, double x, double y, double width, double height)
            => Inner.Draw(context, x + left, y + top, Math.Max(0, width - left - right), Math.Max(0, height - top - bottom));
    }

    internal sealed class BorderElement(float top, float right, float bottom, float left) : Decorator
    {
        public string Color { get; set; } = "#000000";

        public override void Draw(DrawContext context, double x, double y, double width, double height)
        {
            base.Draw(context, x, y, width, height);
            var color = Renderer.ParseColor(Color);
            Line(context, color, top, x, y, x + width, y);
            Line(context, color, right, x + width, y, x + width, y + height);
            Line(context, color, bottom, x, y + height, x + width, y + height);
            Line(context, color, left, x, y, x, y + height);
        }

        private static void Line(DrawContext context, XColor color, float thickness, double x1, double y1, double x2, double y2)
        {
            if (thickness > 0)
            {
                context.Graphics.DrawLine(new XPen(color, thickness), x1, y1, x2, y2);
            }
        }
    }

    internal sealed class BackgroundElement(string color) : Decorator
    {
        public override void Draw(DrawContext context, double x, double y, double width, double height)
        {
            context.Graphics.DrawRectangle(new XSolidBrush(Renderer.ParseColor(color)), x, y, width, height);
            base.Draw(context, x, y, width, height);
        }
    }

    internal sealed class HeightElement(float height) : Decorator
    {
        public override double Measure(DrawContext context, double width) => height;

        public override void Draw(DrawContext context, double x, double y, double width, double availableHeight)
            => Inner.Draw(context, x, y, width, height);
    }

    /// <summary>Sets the text alignment or default text style inherited by what it holds.</summary>
    internal sealed class ContextElement(Action<DrawContext> apply) : Decorator
    {
        public override double Measure(DrawContext context, double width) => With(context, () => Inner.Measure(context, width));

        public override void Draw(DrawContext context, double x, double y, double width, double height)
            => With(context, () => { Inner.Draw(context, x, y, width, height); return 0d; });

        private double With(DrawContext context, Func<double> action)
        {
            var (style, align) = (context.Style, context.Align);
            apply(context);
            try { return action(); }
            finally { (context.Style, context.Align) = (style, align); }
        }
    }

    internal sealed class RowElement(List<(Slot Slot, float? Constant)> items) : Element
    {
        public override double Measure(DrawContext context, double width)
        {
            var widths = Widths(width);
            return items.Select((item, i) => item.Slot.Measure(context, widths[i])).DefaultIfEmpty(0).Max();
        }

        public override void Draw(DrawContext context, double x, double y, double width, double height)
        {
            var widths = Widths(width);
            for (var i = 0; i < items.Count; i++)
            {
                items[i].Slot.Draw(context, x, y, widths[i], height);
                x += widths[i];
            }
        }

        private double[] Widths(double width)
            => Renderer.SplitWidth(width, items.Select(i => (i.Constant ?? 1f, i.Constant.HasValue)).ToList());
    }

    internal sealed class ColumnElement(List<Slot> items) : Element
    {
        public List<Slot> Items => items;

        public override double Measure(DrawContext context, double width) => items.Sum(i => i.Measure(context, width));

        public override void Draw(DrawContext context, double x, double y, double width, double height)
        {
            foreach (var item in items)
            {
                var itemHeight = item.Measure(context, width);
                item.Draw(context, x, y, width, itemHeight);
                y += itemHeight;
            }
        }
    }

    internal sealed class TableElement : Element
    {
        public TableElement(List<(float Size, bool Constant)> columns, List<Slot> headerCells, List<Slot> bodyCells)
        {
            Columns = columns.Count > 0 ? columns : [(1f, false)];
            Header = headerCells.Count > 0 ? new ColumnElement(Rows(headerCells).Select(r => new Slot { Child = r }).ToList()) : null;
            BodyRows = Rows(bodyCells);
        }

        public List<(float Size, bool Constant)> Columns { get; }
        public Element? Header { get; }
        public List<TableRowElement> BodyRows { get; }

        public override double Measure(DrawContext context, double width)
            => (Header?.Measure(context, width) ?? 0) + BodyRows.Sum(r => r.Measure(context, width));

        public override void Draw(DrawContext context, double x, double y, double width, double height)
        {
            foreach (var row in Header is null ? BodyRows.Cast<Element>() : BodyRows.Prepend(Header))
            {
                var rowHeight = row.Measure(context, width);
                row.Draw(context, x, y, width, rowHeight);
                y += rowHeight;
            }
        }

        private List<TableRowElement> Rows(List<Slot> cells)
            => cells.Chunk(Columns.Count).Select(chunk => new TableRowElement(this, chunk)).ToList();
    }

    internal sealed class TableRowElement(TableElement table, Slot[] cells) : Element
    {
        public TableElement Table => table;

        public override double Measure(DrawContext context, double width)
        {
            var widths = Renderer.SplitWidth(width, table.Columns);
            return cells.Select((cell, i) => cell.Measure(context, widths[i])).DefaultIfEmpty(0).Max();
        }

        public override void Draw(DrawContext context, double x, double y, double width, double height)
        {
            var widths = Renderer.SplitWidth(width, table.Columns);
            for (var i = 0; i < cells.Length; i++)
            {
                cells[i].Draw(context, x, y, widths[i], height);
                x += widths[i];
            }
        }
    }

    internal sealed class ImageElement(byte[] data) : Element
    {
        private XImage? _image;
        private bool _loaded;

        public bool FitArea { get; set; }

        public override double Measure(DrawContext context, double width)
        {
            var image = Load();
            return image is null || image.PixelWidth == 0 ? 0 : width * image.PixelHeight / image.PixelWidth;
        }

        public override void Draw(DrawContext context, double x, double y, double width, double height)
        {
            var image = Load();
            if (image is null || image.PixelWidth == 0 || image.PixelHeight == 0)
            {
                return;
            }

            // Scaled to fit the box, keeping its proportions
            var scale = Math.Min(width / image.PixelWidth, height / image.PixelHeight);
            var drawWidth = image.PixelWidth * scale;
            var drawHeight = image.PixelHeight * scale;
            context.Graphics.DrawImage(image, x + (width - drawWidth) / 2, y + (height - drawHeight) / 2, drawWidth, drawHeight);
        }

        private XImage? Load()
        {
            if (!_loaded)
            {
                _loaded = true;
                try { _image = XImage.FromStream(new MemoryStream(data)); }
                catch { _image = null; }
            }

            return _image;
        }
    }

    internal sealed class TextRun(string text, TextRunKind kind)
    {
        public string Text => text;
        public TextRunKind Kind => kind;
        public TextStyle Style { get; set; } = TextStyle.Default;
    }

    internal sealed class TextElement : Element
    {
        private static readonly Regex Words = new(@"\S+\s*|\s+", RegexOptions.Compiled);
        private readonly List<TextRun> _runs = new();

        public TextSpanDescriptor Add(string text, TextRunKind kind)
        {
            var run = new TextRun(text, kind);
            _runs.Add(run);
            return new TextSpanDescriptor(run);
        }

        public override double Measure(DrawContext context, double width) => Layout(context, width).Sum(l => l.Height);

        public override void Draw(DrawContext context, double x, double y, double width, double height)
        {
            foreach (var line in Layout(context, width))
            {
                var lineWidth = line.Pieces.Sum(p => p.Width);
                var left = context.Align switch
                {
                    TextAlign.Center => x + (width - lineWidth) / 2,
                    TextAlign.Right => x + width - lineWidth,
                    _ => x
                };

                foreach (var piece in line.Pieces)
                {
                    context.Graphics.DrawString(piece.Text, piece.Font, piece.Brush, left, y, XStringFormats.TopLeft);
                    left += piece.Width;
                }

                y += line.Height;
            }
        }

        private List<TextLine> Layout(DrawContext context, double width)
        {
            var lines = new List<TextLine>();
            var line = new TextLine();
            foreach (var run in _runs)
            {
                var style = run.Style.Over(context.Style);
                var font = Renderer.Font(style);
                var brush = new XSolidBrush(Renderer.ParseColor(style.Color ?? "#000000"));
                line.Height = Math.Max(line.Height, font.GetHeight());
                var text = run.Kind switch
                {
                    TextRunKind.PageNumber => context.PageNumber.ToString(),
                    TextRunKind.TotalPages => context.TotalPages.ToString(),
                    _ => run.Text
                };

                var paragraphs = text.Replace("\r\n", "\n").Split('\n');
                for (var p = 0; p < paragraphs.Length; p++)
                {
                    if (p > 0)
                    {
                        lines.Add(line);
                        line = new TextLine { Height = font.GetHeight() };
                    }

                    foreach (Match word in Words.Matches(paragraphs[p]))
                    {
                        foreach (var part in Fit(context.Graphics, word.Value, font, width))
                        {
                            var piece = line.Pieces.Count == 0 ? part.TrimStart() : part;
                            var pieceWidth = context.Graphics.MeasureString(piece, font).Width;
                            if (line.Pieces.Count > 0 && line.Pieces.Sum(x => x.Width) + context.Graphics.MeasureString(piece.TrimEnd(), font).Width > width)
                            {
                                lines.Add(line);
                                line = new TextLine { Height = font.GetHeight() };
                                piece = piece.TrimStart();
                                pieceWidth = context.Graphics.MeasureString(piece, font).Width;
                            }

                            line.Pieces.Add(new TextPiece(piece, font, brush, pieceWidth));
                        }
                    }
                }
            }

            lines.Add(line);
            return lines;
        }

        /// <summary>Splits a word wider than the whole line into parts that fit.</summary>
        private static IEnumerable<string> Fit(XGraphics graphics, string word, XFont font, double width)
        {
            var start = 0;
            for (var end = 1; end <= word.Length; end++)
            {
                if (end - start > 1 && graphics.MeasureString(word[start..end].TrimEnd(), font).Width > width)
                {
                    yield return word[start..(end - 1)];
                    start = end - 1;
                }
            }

            if (start < word.Length)
            {
                yield return word[start..];
            }
        }

        private sealed class TextLine
        {
            public List<TextPiece> Pieces { get; } = new();
            public double Height { get; set; }
        }

        private sealed record TextPiece(string Text, XFont Font, XBrush Brush, double Width);
    }

    internal static class Renderer
    {
        private static readonly object FontGate = new();

        public static void Render(List<PageDescriptor> pages, string filePath)
        {
            lock (FontGate)
            {
                GlobalFontSettings.FontResolver ??= new SystemFontResolver();
            }

            // Lay out every page first, so the footers know the total page count
            var measure = XGraphics.CreateMeasureContext(new XSize(10000, 10000), XGraphicsUnit.Point, XPageDirection.Downwards);
            var laidOut = pages.SelectMany(page => Paginate(page, measure).Select(content => (Page: page, Content: content))).ToList();

            using var document = new PdfDocument();
            for (var i = 0; i < laidOut.Count; i++)
            {
                var (page, content) = laidOut[i];
                var pdfPage = document.AddPage();
                pdfPage.Width = XUnit.FromPoint(page.PageSize.Width);
                pdfPage.Height = XUnit.FromPoint(page.PageSize.Height);

                using var graphics = XGraphics.FromPdfPage(pdfPage);
                var context = new DrawContext { Graphics = graphics, Style = page.Style, PageNumber = i + 1, TotalPages = laidOut.Count };
                if (page.Color is not null)
                {
                    graphics.DrawRectangle(new XSolidBrush(ParseColor(page.Color)), 0, 0, page.PageSize.Width, page.PageSize.Height);
                }

                var (x, width) = (page.MarginPoints, page.PageSize.Width - 2 * page.MarginPoints);
                var headerHeight = page.HeaderSlot.Measure(context, width);
                var footerHeight = page.FooterSlot.Measure(context, width);
                page.HeaderSlot.Draw(context, x, page.MarginPoints, width, headerHeight);

                var y = page.MarginPoints + headerHeight;
                foreach (var block in content)
                {
                    var height = block.Measure(context, width);
                    block.Draw(context, x, y, width, height);
                    y += height;
                }

                page.FooterSlot.Draw(context, x, page.PageSize.Height - page.MarginPoints - footerHeight, width, footerHeight);
            }

            if (document.PageCount == 0)
            {
                document.AddPage();
            }

            document.Save(filePath);
        }

        private static List<List<Element>> Paginate(PageDescriptor page, XGraphics measure)
        {
            var context = new DrawContext { Graphics = measure, Style = page.Style };
            var width = page.PageSize.Width - 2 * page.MarginPoints;
            var available = page.PageSize.Height - 2 * page.MarginPoints
                            - page.HeaderSlot.Measure(context, width) - page.FooterSlot.Measure(context, width);

            var pages = new List<List<Element>>();
            var current = new List<Element>();
            var used = 0d;
            foreach (var block in Blocks(page.ContentSlot))
            {
                var height = block.Measure(context, width);
                // A block taller than the free space still goes onto a page of its own and is
                // drawn whole, running over the footer and the page edge, where QuestPDF would
                // carry long text on to the next page.
                if (used + height > available && current.Count > 0)
                {
                    var header = (block as TableRowElement)?.Table.Header;
                    if (header is not null && current.Count > 1 && current[^1] == header)
                    {
                        current.RemoveAt(current.Count - 1);
                    }

                    pages.Add(current);
                    current = new List<Element>();
                    used = 0;
                    if (header is not null)
                    {
                        current.Add(header);
                        used += header.Measure(context, width);
                    }
                }

                current.Add(block);
                used += height;
            }

            pages.Add(current);
            return pages;
        }

        /// <summary>The content's parts that a page break may fall between: column items and table rows.</summary>
        private static IEnumerable<Element> Blocks(Slot slot) => slot.Child switch
        {
            ColumnElement column => column.Items.SelectMany(Blocks),
            TableElement table => table.Header is null ? table.BodyRows : table.BodyRows.Prepend(table.Header),
            _ => [slot]
        };

        public static double[] SplitWidth(double width, List<(float Size, bool Constant)> parts)
        {
            var constant = parts.Where(p => p.Constant).Sum(p => p.Size);
            var relative = parts.Where(p => !p.Constant).Sum(p => p.Size);
            var rest = Math.Max(0, width - constant);
            return parts.Select(p => p.Constant ? p.Size : relative > 0 ? rest * p.Size / relative : 0).ToArray();
        }

        public static XFont Font(TextStyle style)
            => new(style.Family ?? Fonts.Arial, style.Size ?? 12, style.IsBold == true ? XFontStyleEx.Bold : XFontStyleEx.Regular);

        public static XColor ParseColor(string hex)
        {
            // Only six-digit #RRGGBB reads as it does in QuestPDF: the alpha pair of #AARRGGBB is
            // dropped, so a translucent colour draws opaque, and short #RGB forms give other
            // colours, whereas QuestPDF honours both.
            var value = Convert.ToInt32(hex.TrimStart('#'), 16);
            return XColor.FromArgb((value >> 16) & 0xFF, (value >> 8) & 0xFF, value & 0xFF);
        }
    }
}
