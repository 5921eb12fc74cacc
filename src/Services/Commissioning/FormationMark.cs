using ClosedXML.Excel;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Services.Commissioning;

/// <summary>
/// Marque visible des classeurs Excel générés en base de formation.
/// </summary>
public static class FormationMark
{
    /// <summary>
    /// This does nothing outside training mode, so it can be called on every export.
    /// </summary>
    public static void Apply(XLWorkbook workbook)
    {
        if (!AppEnvironment.IsFormation)
            return;

        // The banner is added to every sheet, not only the first one.
        foreach (IXLWorksheet ws in workbook.Worksheets)
        {
            // Lire la plage avant d'insérer : en-tête et données doivent descendre ensemble.
            var autoFilter = ws.AutoFilter.IsEnabled ? ws.AutoFilter.Range.RangeAddress : null;
            (int row1, int col1, int row2, int col2)? filter = autoFilter is null
                ? null : (autoFilter.FirstAddress.RowNumber, autoFilter.FirstAddress.ColumnNumber,
                          autoFilter.LastAddress.RowNumber, autoFilter.LastAddress.ColumnNumber);

            // This shifts all existing content down one row, so row 1 is free for the banner.
            ws.Row(1).InsertRowsAbove(1);
            var banner = ws.Cell(1, 1);
            banner.Value = "MODE FORMATION — données fictives";
            banner.Style.Font.Bold = true;
            banner.Style.Font.FontColor = XLColor.White;
            banner.Style.Fill.BackgroundColor = XLColor.FromHtml("#DC2626");

            // Les volets gelés descendent d'une ligne avec le contenu.
            if (ws.SheetView.SplitRow > 0)
                ws.SheetView.SplitRow += 1;

            // Le filtre automatique est reposé une ligne plus bas, sur l'en-tête d'origine.
            if (filter is { } f
                && (!ws.AutoFilter.IsEnabled || ws.AutoFilter.Range.RangeAddress.FirstAddress.RowNumber == f.row1))
            {
                // On efface l'ancien filtre avant d'en poser un nouveau.
                ws.AutoFilter.Clear();
                // The saved coordinates are from before the insert, so adding 1 puts the filter
                // back on the original header, now one row lower.
                ws.Range(f.row1 + 1, f.col1, f.row2 + 1, f.col2).SetAutoFilter();
            }
            // The page header repeats the warning on every printed page, since row 1 only shows on
            // the first page.
            ws.PageSetup.Header.Center.AddText("MODE FORMATION — données fictives");
            ws.SetTabColor(XLColor.Red);
        }
    }
}
