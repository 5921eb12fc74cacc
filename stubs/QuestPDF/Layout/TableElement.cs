// Stand-in for QuestPDF (not served by any registry here): tables with fixed/relative columns, column
// spans, a header and footer repeated on every page, rows split across pages.
using QuestPDF.Elements.Table;

namespace QuestPDF.Layout;

internal sealed class TableCell : Container, ITableCellContainer
{
    public int? RowIndex, ColumnIndex;
    public int ColumnSpan = 1, RowSpan = 1;
    public int PlacedRow, PlacedColumn;
    public bool Done;
}

internal sealed class TableSection
{
    public readonly List<TableCell> Cells = new();
    public List<List<TableCell>> Rows = new();
    private bool _placed;

    public void Place(int columnCount)
    {
        if (_placed) return;
        _placed = true;
        columnCount = Math.Max(1, columnCount);
        var taken = new HashSet<(int, int)>();
        int row = 1, col = 1;
        foreach (var cell in Cells)
        {
            int span = Math.Clamp(cell.ColumnSpan, 1, columnCount);
            if (cell.RowIndex.HasValue || cell.ColumnIndex.HasValue)
            {
                cell.PlacedRow = cell.RowIndex ?? row;
                cell.PlacedColumn = cell.ColumnIndex ?? 1;
            }
            else
            {
                while (true)
                {
                    if (col + span - 1 > columnCount) { row++; col = 1; continue; }
                    bool free = true;
                    for (int c = col; c < col + span; c++)
                        if (taken.Contains((row, c))) { free = false; break; }
                    if (free) break;
                    col++;
                }
                cell.PlacedRow = row;
                cell.PlacedColumn = col;
            }
            // RowSpan here only reserves grid slots so that later cells flow past them. The
            // spanning cell is still measured and drawn within the height of its own placed row,
            // whereas QuestPDF stretches such a cell over all the rows it covers.
            for (int r = cell.PlacedRow; r < cell.PlacedRow + Math.Max(1, cell.RowSpan); r++)
                for (int c = cell.PlacedColumn; c < cell.PlacedColumn + span; c++)
                    taken.Add((r, c));
            if (!cell.RowIndex.HasValue && !cell.ColumnIndex.HasValue)
                col = cell.PlacedColumn + span;
        }
        Rows = Cells.GroupBy(c => c.PlacedRow).OrderBy(g => g.Key).Select(g => g.OrderBy(c => c.PlacedColumn).ToList()).ToList();
    }
}

internal sealed class TableElement : Element
{
    public readonly List<(bool Relative, float Size)> Columns = new();
    public readonly TableSection Header = new(), Body = new(), Footer = new();
    private int _row;

    public override IEnumerable<Element> Children => Header.Cells.Concat(Body.Cells).Concat(Footer.Cells);
    protected override void ResetState()
    {
        _row = 0;
        foreach (var c in Header.Cells.Concat(Body.Cells).Concat(Footer.Cells)) c.Done = false;
    }

    private float[] ColumnWidths(float width)
    {
        float fixedSum = Columns.Where(c => !c.Relative).Sum(c => c.Size);
        float relative = Columns.Where(c => c.Relative).Sum(c => c.Size);
        float rest = Math.Max(0, width - fixedSum);
        return Columns.Select(c => c.Relative ? (relative > 0 ? rest * c.Size / relative : 0) : c.Size).ToArray();
    }

    private static (float X, float W) CellBox(TableCell cell, float[] widths)
    {
        float x = 0, w = 0;
        for (int i = 0; i < cell.PlacedColumn - 1 && i < widths.Length; i++) x += widths[i];
        for (int i = cell.PlacedColumn - 1; i < cell.PlacedColumn - 1 + cell.ColumnSpan && i < widths.Length; i++) w += widths[i];
        return (x, w);
    }

    private static SpacePlan MeasureRow(RenderContext ctx, List<TableCell> row, float[] widths, float height)
    {
        float h = 0;
        bool partial = false;
        foreach (var cell in row)
        {
            if (cell.Done) continue;
            var plan = cell.Measure(ctx, CellBox(cell, widths).W, height);
            if (plan.Kind == SpaceKind.Wrap) return SpacePlan.Wrap();
            if (plan.Kind == SpaceKind.Partial) partial = true;
            h = Math.Max(h, plan.Height);
        }
        return partial ? SpacePlan.Partial(0, h) : SpacePlan.Full(0, h);
    }

    private float DrawRow(RenderContext ctx, List<TableCell> row, float[] widths, float x, float y, float height, bool draw)
    {
        var plan = MeasureRow(ctx, row, widths, height);
        if (!draw) return plan.Height;
        foreach (var cell in row)
        {
            if (cell.Done) continue;
            var (cx, cw) = CellBox(cell, widths);
            var cellPlan = cell.Measure(ctx, cw, height);
            if (cellPlan.Kind == SpaceKind.Wrap) continue;
            cell.Draw(ctx, x + cx, y, cw, plan.Height);
            if (cellPlan.Kind == SpaceKind.Full) cell.Done = true;
        }
        return plan.Height;
    }

    /// <summary>Header or footer: all its rows, drawn fresh on every page.</summary>
    private SpacePlan Repeated(RenderContext ctx, TableSection section, float[] widths, float x, float y, float height, bool draw)
    {
        float used = 0;
        foreach (var row in section.Rows)
        {
            var plan = MeasureRow(ctx, row, widths, height - used);
            if (plan.Kind != SpaceKind.Full && !ctx.Force) return SpacePlan.Wrap();
            if (draw) DrawRow(ctx, row, widths, x, y + used, height - used, true);
            used += plan.Height;
        }
        if (draw) foreach (var c in section.Cells) c.Reset();
        if (draw) foreach (var c in section.Cells) c.Done = false;
        return SpacePlan.Full(0, used);
    }

    private SpacePlan Layout(RenderContext ctx, float x, float y, float width, float height, bool draw)
    {
        Header.Place(Columns.Count);
        Body.Place(Columns.Count);
        Footer.Place(Columns.Count);
        var widths = ColumnWidths(width);

        var header = Repeated(ctx, Header, widths, 0, 0, height, false);
        if (header.Kind == SpaceKind.Wrap) return header;
        var footer = Repeated(ctx, Footer, widths, 0, 0, height - header.Height, false);
        if (footer.Kind == SpaceKind.Wrap) return footer;

        float avail = height - header.Height - footer.Height;
        float used = 0;
        int rowsPlaced = 0;
        bool partial = false;
        int r = _row;
        var planned = new List<(int Row, float Height)>();
        for (; r < Body.Rows.Count; r++)
        {
            var plan = MeasureRow(ctx, Body.Rows[r], widths, avail - used);
            if (plan.Kind == SpaceKind.Wrap) { partial = true; break; }
            planned.Add((r, plan.Height));
            used += plan.Height;
            rowsPlaced++;
            if (plan.Kind == SpaceKind.Partial) { partial = true; break; }
        }
        if (rowsPlaced == 0 && _row < Body.Rows.Count) return SpacePlan.Wrap();

        if (draw)
        {
            Repeated(ctx, Header, widths, x, y, height, true);
            float cy = y + header.Height;
            foreach (var (row, _) in planned)
            {
                cy += DrawRow(ctx, Body.Rows[row], widths, x, cy, avail - (cy - y - header.Height), true);
                if (Body.Rows[row].All(c => c.Done)) _row = row + 1;
            }
            Repeated(ctx, Footer, widths, x, cy, footer.Height, true);
        }
        float total = header.Height + used + footer.Height;
        return partial ? SpacePlan.Partial(width, total) : SpacePlan.Full(width, total);
    }

    public override SpacePlan Measure(RenderContext ctx, float width, float height) => Layout(ctx, 0, 0, width, height, false);

    public override void Draw(RenderContext ctx, float x, float y, float width, float height) => Layout(ctx, x, y, width, height, true);
}
