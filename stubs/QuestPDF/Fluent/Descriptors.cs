// Stand-in for QuestPDF (not served by any registry here): column, row, table, layers, image and line builders.
using QuestPDF.Elements.Table;
using QuestPDF.Infrastructure;
using QuestPDF.Layout;

namespace QuestPDF.Fluent;

public sealed class ColumnDescriptor
{
    internal readonly ColumnElement Column = new();

    public void Spacing(float value, Unit unit = Unit.Point) => Column.Spacing = value.ToPoints(unit);

    public IContainer Item()
    {
        var slot = new Container();
        Column.Items.Add(slot);
        return slot;
    }
}

public static class ColumnExtensions
{
    public static void Column(this IContainer element, Action<ColumnDescriptor> handler)
    {
        var d = new ColumnDescriptor();
        handler(d);
        Container.Put(element, d.Column);
    }
}

public sealed class RowDescriptor
{
    internal readonly RowElement Row = new();

    public void Spacing(float value, Unit unit = Unit.Point) => Row.Spacing = value.ToPoints(unit);

    private IContainer Add(RowItemKind kind, float size)
    {
        var item = new RowItem { Kind = kind, Size = size };
        Row.Items.Add(item);
        return item;
    }

    public IContainer RelativeItem(float size = 1) => Add(RowItemKind.Relative, size);
    public IContainer ConstantItem(float size, Unit unit = Unit.Point) => Add(RowItemKind.Constant, size.ToPoints(unit));
    public IContainer AutoItem() => Add(RowItemKind.Auto, 0);
}

public static class RowExtensions
{
    public static void Row(this IContainer element, Action<RowDescriptor> handler)
    {
        var d = new RowDescriptor();
        handler(d);
        Container.Put(element, d.Row);
    }
}

public sealed class TableColumnsDefinitionDescriptor
{
    internal readonly TableElement Table;
    internal TableColumnsDefinitionDescriptor(TableElement table) => Table = table;

    public void ConstantColumn(float width, Unit unit = Unit.Point) => Table.Columns.Add((false, width.ToPoints(unit)));
    public void RelativeColumn(float width = 1) => Table.Columns.Add((true, width));
}

public sealed class TableCellDescriptor
{
    private readonly TableSection _section;
    internal TableCellDescriptor(TableSection section) => _section = section;

    public ITableCellContainer Cell()
    {
        var cell = new TableCell();
        _section.Cells.Add(cell);
        return cell;
    }
}

public sealed class TableDescriptor
{
    internal readonly TableElement Table = new();

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(new TableColumnsDefinitionDescriptor(Table));
    public void Header(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor(Table.Header));
    public void Footer(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor(Table.Footer));

    public ITableCellContainer Cell()
    {
        var cell = new TableCell();
        Table.Body.Cells.Add(cell);
        return cell;
    }
}

public static class TableExtensions
{
    public static void Table(this IContainer element, Action<TableDescriptor> handler)
    {
        var d = new TableDescriptor();
        handler(d);
        Container.Put(element, d.Table);
    }

    public static ITableCellContainer Row(this ITableCellContainer tableCell, uint value)
    {
        ((TableCell)tableCell).RowIndex = (int)value;
        return tableCell;
    }

    public static ITableCellContainer Column(this ITableCellContainer tableCell, uint value)
    {
        ((TableCell)tableCell).ColumnIndex = (int)value;
        return tableCell;
    }

    public static ITableCellContainer ColumnSpan(this ITableCellContainer tableCell, uint value)
    {
        ((TableCell)tableCell).ColumnSpan = (int)Math.Max(1, value);
        return tableCell;
    }

    public static ITableCellContainer RowSpan(this ITableCellContainer tableCell, uint value)
    {
        ((TableCell)tableCell).RowSpan = (int)Math.Max(1, value);
        return tableCell;
    }
}

public sealed class LayersDescriptor
{
    internal readonly LayersElement Layers = new();

    public IContainer Layer()
    {
        var slot = new Container();
        Layers.Layers.Add((slot, false));
        return slot;
    }

    public IContainer PrimaryLayer()
    {
        var slot = new Container();
        Layers.Layers.Add((slot, true));
        return slot;
    }
}

public static class LayerExtensions
{
    public static void Layers(this IContainer element, Action<LayersDescriptor> handler)
    {
        var d = new LayersDescriptor();
        handler(d);
        Container.Put(element, d.Layers);
    }
}

public sealed class ImageDescriptor
{
    internal readonly ImageElement Image;
    internal ImageDescriptor(ImageElement image) => Image = image;

    public ImageDescriptor FitWidth() { Image.Scaling = Layout.ImageScaling.FitWidth; return this; }
    public ImageDescriptor FitHeight() { Image.Scaling = Layout.ImageScaling.FitHeight; return this; }
    public ImageDescriptor FitArea() { Image.Scaling = Layout.ImageScaling.FitArea; return this; }
    public ImageDescriptor FitUnproportionally() { Image.Scaling = Layout.ImageScaling.Resize; return this; }
}

public static class ImageExtensions
{
    public static ImageDescriptor Image(this IContainer element, byte[] imageData)
        => new(Container.Put(element, new ImageElement { Source = () => new MemoryStream(imageData) }));

    public static ImageDescriptor Image(this IContainer element, string filePath)
        => new(Container.Put(element, new ImageElement { Source = () => File.OpenRead(filePath) }));

    public static ImageDescriptor Image(this IContainer element, Stream fileStream)
    {
        var ms = new MemoryStream();
        fileStream.CopyTo(ms);
        var data = ms.ToArray();
        return new(Container.Put(element, new ImageElement { Source = () => new MemoryStream(data) }));
    }
}

public sealed class LineDescriptor
{
    internal readonly LineElement Line;
    internal LineDescriptor(LineElement line) => Line = line;

    public LineDescriptor LineColor(Color color) { Line.Color = color; return this; }
    public LineDescriptor LineDashPattern(float[] dashPattern, Unit unit = Unit.Point) { Line.Dash = dashPattern.Select(d => d.ToPoints(unit)).ToArray(); return this; }
}

public static class LineExtensions
{
    public static LineDescriptor LineHorizontal(this IContainer element, float size, Unit unit = Unit.Point)
        => new(Container.Put(element, new LineElement { Thickness = size.ToPoints(unit) }));

    public static LineDescriptor LineVertical(this IContainer element, float size, Unit unit = Unit.Point)
        => new(Container.Put(element, new LineElement { Thickness = size.ToPoints(unit), Vertical = true }));
}
