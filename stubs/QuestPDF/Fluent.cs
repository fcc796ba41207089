// Stand-in for QuestPDF: the fluent API NorveVo calls (see README). Each call builds
// an element of the layout tree in Layout.cs; GeneratePdf renders it with PDFsharp.
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent
{
    public sealed class Document
    {
        private readonly List<PageDescriptor> _pages = new();

        private Document()
        {
        }

        public static Document Create(Action<IDocumentContainer> handler)
        {
            var document = new Document();
            handler(new DocumentContainer(document._pages));
            return document;
        }

        public void GeneratePdf(string filePath) => Renderer.Render(_pages, filePath);

        private sealed class DocumentContainer(List<PageDescriptor> pages) : IDocumentContainer
        {
            public void Page(Action<PageDescriptor> handler)
            {
                var page = new PageDescriptor();
                handler(page);
                pages.Add(page);
            }
        }
    }

    public sealed class PageDescriptor
    {
        internal PageSize PageSize { get; private set; } = PageSizes.A4;
        internal float MarginPoints { get; private set; }
        internal string? Color { get; private set; }
        internal TextStyle Style { get; private set; } = TextStyle.Default;
        internal Slot HeaderSlot { get; } = new();
        internal Slot ContentSlot { get; } = new();
        internal Slot FooterSlot { get; } = new();

        public void Size(PageSize size) => PageSize = size;
        public void Margin(float value) => MarginPoints = value;
        public void Margin(float value, Unit unit) => MarginPoints = Units.ToPoints(value, unit);
        public void PageColor(string color) => Color = color;
        public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Style = handler(TextStyle.Default);
        public IContainer Header() => HeaderSlot;
        public IContainer Content() => ContentSlot;
        public IContainer Footer() => FooterSlot;
    }

    public sealed class RowDescriptor
    {
        internal List<(Slot Slot, float? Constant)> Items { get; } = new();

        public IContainer ConstantItem(float size) => Add(size);
        public IContainer RelativeItem() => Add(null);

        private Slot Add(float? constant)
        {
            var slot = new Slot();
            Items.Add((slot, constant));
            return slot;
        }
    }

    public sealed class ColumnDescriptor
    {
        internal List<Slot> Items { get; } = new();

        public IContainer Item()
        {
            var slot = new Slot();
            Items.Add(slot);
            return slot;
        }
    }

    public sealed class TableDescriptor
    {
        internal TableColumnsDefinitionDescriptor Columns { get; } = new();
        internal TableCellDescriptor HeaderCells { get; } = new();
        internal TableCellDescriptor BodyCells { get; } = new();

        public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(Columns);
        public void Header(Action<TableCellDescriptor> handler) => handler(HeaderCells);
        public IContainer Cell() => BodyCells.Cell();
    }

    public sealed class TableColumnsDefinitionDescriptor
    {
        internal List<(float Size, bool Constant)> Items { get; } = new();

        public void RelativeColumn(float size = 1) => Items.Add((size, false));
        public void ConstantColumn(float size) => Items.Add((size, true));
    }

    public sealed class TableCellDescriptor
    {
        internal List<Slot> Cells { get; } = new();

        public IContainer Cell()
        {
            var slot = new Slot();
            Cells.Add(slot);
            return slot;
        }
    }

    public sealed class TextSpanDescriptor
    {
        internal TextSpanDescriptor(TextRun run) => Run = run;

        internal TextRun Run { get; }

        public TextSpanDescriptor FontSize(float value) => Set(Run.Style with { Size = value });
        /// <summary>
        /// Drawn as plain bold here, the same as Bold below, while QuestPDF's SemiBold selects the
        /// lighter semi-bold weight.
        /// </summary>
        public TextSpanDescriptor SemiBold() => Set(Run.Style with { IsBold = true });
        public TextSpanDescriptor Bold() => Set(Run.Style with { IsBold = true });
        public TextSpanDescriptor FontColor(string color) => Set(Run.Style with { Color = color });

        private TextSpanDescriptor Set(TextStyle style)
        {
            Run.Style = style;
            return this;
        }
    }

    public sealed class TextDescriptor
    {
        internal TextElement Element { get; } = new();

        public TextSpanDescriptor Span(string text) => Element.Add(text, TextRunKind.Text);
        public TextSpanDescriptor CurrentPageNumber() => Element.Add(string.Empty, TextRunKind.PageNumber);
        public TextSpanDescriptor TotalPages() => Element.Add(string.Empty, TextRunKind.TotalPages);
    }

    public sealed class ImageDescriptor
    {
        private readonly ImageElement _image;

        internal ImageDescriptor(ImageElement image) => _image = image;

        /// <summary>
        /// Only sets a flag that ImageElement never reads: the image always measures at the height
        /// its width implies and is drawn scaled into its box, whereas QuestPDF's FitArea sizes it
        /// to fit both the width and the height available.
        /// </summary>
        public void FitArea() => _image.FitArea = true;
    }

    public static class ContainerExtensions
    {
        public static void Row(this IContainer container, Action<RowDescriptor> handler)
        {
            var row = new RowDescriptor();
            handler(row);
            Slot.Of(container).Child = new RowElement(row.Items);
        }

        public static void Column(this IContainer container, Action<ColumnDescriptor> handler)
        {
            var column = new ColumnDescriptor();
            handler(column);
            Slot.Of(container).Child = new ColumnElement(column.Items);
        }

        public static void Table(this IContainer container, Action<TableDescriptor> handler)
        {
            var table = new TableDescriptor();
            handler(table);
            Slot.Of(container).Child = new TableElement(table.Columns.Items, table.HeaderCells.Cells, table.BodyCells.Cells);
        }

        public static IContainer Element(this IContainer container, Func<IContainer, IContainer> handler) => handler(container);

        public static void Element(this IContainer container, Action<IContainer> handler) => handler(container);

        public static IContainer AlignLeft(this IContainer container) => Wrap(container, new ContextElement(c => c.Align = TextAlign.Left));
        public static IContainer AlignCenter(this IContainer container) => Wrap(container, new ContextElement(c => c.Align = TextAlign.Center));
        public static IContainer AlignRight(this IContainer container) => Wrap(container, new ContextElement(c => c.Align = TextAlign.Right));

        public static IContainer Height(this IContainer container, float value) => Wrap(container, new HeightElement(value));
        public static IContainer Height(this IContainer container, float value, Unit unit) => Wrap(container, new HeightElement(Units.ToPoints(value, unit)));

        public static IContainer Padding(this IContainer container, float value) => Wrap(container, new PaddingElement(value, value, value, value));
        public static IContainer PaddingVertical(this IContainer container, float value) => Wrap(container, new PaddingElement(value, 0, value, 0));
        public static IContainer PaddingBottom(this IContainer container, float value) => Wrap(container, new PaddingElement(0, 0, value, 0));

        public static IContainer Border(this IContainer container, float value) => Wrap(container, new BorderElement(value, value, value, value));
        public static IContainer BorderBottom(this IContainer container, float value) => Wrap(container, new BorderElement(0, 0, value, 0));

        /// <summary>Colours the border drawn by the Border call this one follows.</summary>
        public static IContainer BorderColor(this IContainer container, string color)
        {
            if (Slot.Of(container).Owner is BorderElement border)
            {
                border.Color = color;
            }

            return container;
        }

        public static IContainer Background(this IContainer container, string color) => Wrap(container, new BackgroundElement(color));

        public static IContainer DefaultTextStyle(this IContainer container, Func<TextStyle, TextStyle> handler)
        {
            var style = handler(TextStyle.Default);
            return Wrap(container, new ContextElement(c => c.Style = style.Over(c.Style)));
        }

        public static ImageDescriptor Image(this IContainer container, byte[] imageData)
        {
            var image = new ImageElement(imageData);
            Slot.Of(container).Child = image;
            return new ImageDescriptor(image);
        }

        public static TextSpanDescriptor Text(this IContainer container, string text)
        {
            var element = new TextElement();
            Slot.Of(container).Child = element;
            return element.Add(text, TextRunKind.Text);
        }

        public static void Text(this IContainer container, Action<TextDescriptor> handler)
        {
            var descriptor = new TextDescriptor();
            handler(descriptor);
            Slot.Of(container).Child = descriptor.Element;
        }

        private static IContainer Wrap(IContainer container, Decorator decorator)
        {
            Slot.Of(container).Child = decorator;
            return decorator.Inner;
        }
    }
}
