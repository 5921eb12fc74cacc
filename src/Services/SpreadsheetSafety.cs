/*
 * Makes cells whose text looks like a formula display as literal text, in every worksheet, by
 * setting the quote prefix.
 */
using ClosedXML.Excel;
using Mon_Gestionnaire_Pro.Services.Import;

namespace Mon_Gestionnaire_Pro.Services;

public static class SpreadsheetSafety
{
    public static void NeutralizeFormulas(XLWorkbook workbook)
    {
        foreach (var ws in workbook.Worksheets)
            foreach (var c in ws.CellsUsed(XLCellsUsedOptions.Contents))
                if (!c.HasFormula &&
                    c.DataType == XLDataType.Text &&
                    ImportText.IsFormulaLike(c.GetString()))
                    c.Style.IncludeQuotePrefix = true;
    }
}
