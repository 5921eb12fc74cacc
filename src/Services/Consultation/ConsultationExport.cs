/*
 * Renders one ConsultationPage to a landscape A4 PDF with QuestPDF or to an Excel workbook with
 * ClosedXML, with the shop name, page title and as-of mention heading each output. Both writers
 * walk the page in the same order: blocking message, KPI cards, then each table, then the list of
 * unavailable items. Cell text in the PDF goes through ConsultationFormat, while Excel cells are
 * typed by SetCell so numbers and dates stay usable in formulas. FileName and SheetName build
 * names that the file system and Excel accept.
 */
using ClosedXML.Excel;
using Mon_Gestionnaire_Pro.Services.Reports;
using Mon_Gestionnaire_Pro.Services.Localization;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Mon_Gestionnaire_Pro.Services.Consultation;

/// <summary>
/// Exporte une page CONSULTATION : son KPI, son indication bloquante éventuelle et ses tableaux,
/// en PDF pour lire, en Excel pour travailler. Le titre porte la page et le MAGASIN.
/// </summary>
public static class ConsultationExport
{
    public const string Source = "source : Mon Gestionnaire Pro Cloud";

    /// <summary>
    /// Every key is looked up under the "ConsultationExport." prefix, so callers pass only the
    /// short name.
    /// </summary>
    private static string T(string key) => LocalizationService.Instance.Get("ConsultationExport." + key);

    /// <summary>
    /// Shared by the PDF header and footer and by every Excel sheet, so all outputs show the same
    /// situation time, or the "not yet available" text when AsOfUtc is null.
    /// </summary>
    public static string Mention(ConsultationPage page) =>
        page.AsOfUtc is { } asOf
            ? LocalizationService.Instance.Format("ConsultationExport.Situation_au_0", Mon_Gestionnaire_Pro.Common.AppConfig.FormatDateTime(ConsultationPages.Local(asOf)))
            : T("Situation_pas_encore_disponible");

    /// <summary>Nom de fichier : magasin + page + date locale de la situation.</summary>
    public static string FileName(ConsultationPage page, string shopName, string extension)
    {
        // Without a situation time the name falls back to the current local time, so two exports
        // of such a page a minute apart get different names.
        var date = page.AsOfUtc is { } asOf ? ConsultationPages.Local(asOf) : DateTime.Now;
        var name = $"{shopName} - {page.Title} - {date:yyyyMMdd-HHmm}";
        // Each character the file system rejects becomes a space rather than being dropped, so a
        // shop named "A/B" yields "A B - …"; Trim then removes spaces this leaves at the ends.
        foreach (var ch in Path.GetInvalidFileNameChars()) name = name.Replace(ch, ' ');
        return name.Trim() + extension;
    }

    public static void WritePdf(ConsultationPage page, string shopName, string path)
    {
        // Set before Document.Create so the document is generated under this QuestPDF license
        // type.
        QuestPDF.Settings.License = LicenseType.Professional;
        Document.Create(container => container.Page(p =>
        {
            p.Size(PageSizes.A4.Landscape());
            p.Margin(28);
            p.DefaultTextStyle(t => t.FontSize(9).FontColor("#0F172A"));

            p.Header().Column(h =>
            {
                h.Item().Text(shopName).FontSize(15).Bold().FontColor("#0066FF");
                h.Item().Text(page.Title).FontSize(12).Bold();
                h.Item().Text(Mention(page)).FontColor("#475569");
            });

            p.Content().PaddingTop(10).Column(col =>
            {
                col.Spacing(10);
                // The blocking message comes before the KPI grid, so a reader sees why the page is
                // incomplete before its figures.
                if (page.Blocking is not null)
                    col.Item().Text(page.Blocking).Italic();

                // Le KPI de la page s'imprime en tête, comme sur écran : une grille « libellé / valeur / commentaire ».
                if (page.Cards.Count > 0)
                    col.Item().Table(t =>
                    {
                        t.ColumnsDefinition(c =>
                        {
                            c.RelativeColumn(2);
                            c.RelativeColumn(2);
                            c.RelativeColumn(3);
                        });
                        foreach (var card in page.Cards)
                        {
                            t.Cell().BorderBottom(0.5f).BorderColor("#E2E8F0").Padding(3).Text(card.Label).FontColor("#475569");
                            t.Cell().BorderBottom(0.5f).BorderColor("#E2E8F0").Padding(3).Text(card.Value).Bold();
                            t.Cell().BorderBottom(0.5f).BorderColor("#E2E8F0").Padding(3).Text(card.Sub).FontColor("#64748B");
                        }
                    });

                foreach (var table in page.Tables)
                {
                    col.Item().Text(table.Title).FontSize(11).Bold();
                    if (table.Note is not null) col.Item().Text(table.Note).FontColor("#64748B");
                    // An empty table prints its EmptyText instead of a grid, and continue skips
                    // the header-only table that would otherwise follow.
                    if (table.Rows.Count == 0)
                    {
                        col.Item().Text(table.EmptyText).Italic().FontColor("#64748B");
                        continue;
                    }
                    col.Item().Table(t =>
                    {
                        t.ColumnsDefinition(c =>
                        {
                            // Text columns get 1.6 shares and numeric columns 1, so two text
                            // columns and one amount split the width 1.6 : 1.6 : 1, about 38 %, 38
                            // % and 24 %.
                            foreach (var column in table.Columns)
                                c.RelativeColumn(column.IsNumeric ? 1 : 1.6f);
                        });
                        // Declared as a table header so QuestPDF repeats it at the top of each
                        // page the table spans.
                        t.Header(header =>
                        {
                            foreach (var column in table.Columns)
                            {
                                var cell = header.Cell().Background("#0F172A").Padding(3);
                                (column.IsNumeric ? cell.AlignRight() : cell).Text(column.Header).FontColor(Colors.White).Bold();
                            }
                        });
                        // Cells are emitted row by row across table.Columns, so a row shorter than
                        // the column list still fills its line: missing positions are formatted as
                        // null.
                        foreach (var row in table.Rows)
                            for (int i = 0; i < table.Columns.Count; i++)
                            {
                                var cell = t.Cell().BorderBottom(0.5f).BorderColor("#E2E8F0").Padding(3);
                                (table.Columns[i].IsNumeric ? cell.AlignRight() : cell).Text(ConsultationFormat.Cell(i < row.Length ? row[i] : null, table.Columns[i].Kind, page.Currency));
                            }
                    });
                }

                if (page.Unavailable.Count > 0) // on liste ce qui n'est PAS encore disponible.
                    col.Item().Text(T("Pas_encore_disponible") + string.Join(" ; ", page.Unavailable)).FontColor("#64748B");
            });

            // The footer repeats the situation mention next to the running page number on every
            // page.
            p.Footer().AlignCenter().Text(x =>
            {
                x.Span(Mention(page) + " — page ").FontColor("#94A3B8");
                x.CurrentPageNumber().FontColor("#94A3B8");
            });
        })).GeneratePdf(path);
    }

    public static void WriteExcel(ConsultationPage page, string shopName, string path)
    {
        using var workbook = new XLWorkbook();
        // The summary sheet is added first, so it opens first and its name already counts in
        // SheetName's uniqueness check.
        var sheet = workbook.Worksheets.Add(T("Synthese"));
        sheet.Cell(1, 1).Value = shopName;
        sheet.Cell(1, 1).Style.Font.Bold = true;
        sheet.Cell(1, 1).Style.Font.FontSize = 14;
        sheet.Cell(1, 1).Style.Font.FontColor = XLColor.FromHtml("#0066FF");
        sheet.Cell(2, 1).Value = page.Title;
        sheet.Cell(2, 1).Style.Font.Bold = true;
        sheet.Cell(3, 1).Value = Mention(page);
        sheet.Cell(3, 1).Style.Font.FontColor = XLColor.FromHtml("#475569");

        // Starts at row 5, leaving row 4 blank under the three heading lines.
        int r = 5;
        if (page.Blocking is not null) sheet.Cell(r++, 1).Value = page.Blocking;
        foreach (var card in page.Cards)
        {
            sheet.Cell(r, 1).Value = card.Label;
            sheet.Cell(r, 2).Value = card.Value;
            sheet.Cell(r, 2).Style.Font.Bold = true;
            sheet.Cell(r, 3).Value = card.Sub;
            r++;
        }
        if (page.Unavailable.Count > 0)
            sheet.Cell(r + 1, 1).Value = T("Pas_encore_disponible") + string.Join(" ; ", page.Unavailable);
        sheet.Columns(1, 3).AdjustToContents();

        // Une feuille par table.
        int sheetIndex = 1;
        foreach (var table in page.Tables)
        {
            var ws = workbook.Worksheets.Add(SheetName(table.Title, sheetIndex++, workbook));
            ws.Cell(1, 1).Value = $"{shopName} — {table.Title}";
            ws.Cell(1, 1).Style.Font.Bold = true;
            ws.Cell(2, 1).Value = Mention(page);
            ws.Cell(2, 1).Style.Font.FontColor = XLColor.FromHtml("#475569");
            // Row 3 holds the note when there is one; the extra increment leaves a blank row, so
            // the header lands on row 5 with a note and on row 4 without.
            int row = 3;
            if (table.Note is not null) ws.Cell(row++, 1).Value = table.Note;
            row++;
            int header = row;
            for (int c = 0; c < table.Columns.Count; c++)
            {
                var cell = ws.Cell(header, c + 1);
                cell.Value = table.Columns[c].Header;
                cell.Style.Font.Bold = true;
                cell.Style.Font.FontColor = XLColor.White;
                cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#0F172A");
            }
            foreach (var values in table.Rows)
            {
                row++;
                // Stops at whichever is shorter, the row or the columns, so a short row leaves its
                // trailing cells empty.
                for (int c = 0; c < table.Columns.Count && c < values.Length; c++)
                    SetCell(ws.Cell(row, c + 1), values[c], table.Columns[c].Kind, page.Currency);
            }
            // An empty table gets its EmptyText just below the header and no auto-filter, since
            // the filter range would hold only the header.
            if (table.Rows.Count == 0)
                ws.Cell(row + 1, 1).Value = table.EmptyText;
            else
                ws.Range(header, 1, row, table.Columns.Count).SetAutoFilter();
            // Freezing through the header keeps the title, mention and column names visible while
            // scrolling.
            ws.SheetView.FreezeRows(header);
            // Widths are measured from the header down to at most row 300, which bounds the work
            // on long tables; Math.Max keeps a valid range when a table has no columns.
            ws.Columns(1, Math.Max(1, table.Columns.Count)).AdjustToContents(header, Math.Min(row, 300));
        }

        // Les valeurs de type FORMULE sont remplacées par du texte inerte avant l'écriture.
        SpreadsheetSafety.NeutralizeFormulas(workbook);
        workbook.SaveAs(path);
    }

    private static void SetCell(IXLCell cell, object? value, ColumnKind kind, string currency)
    {
        switch (value)
        {
            case null: break;
            case decimal d:
                cell.Value = d;
                // Amounts in FCFA, XOF or XAF are shown without decimals, so 1234.5 displays as
                // 1,235 while the stored value keeps its decimals; any other decimal shows two
                // places.
                cell.Style.NumberFormat.Format = (kind == ColumnKind.Amount && currency is "FCFA" or "XOF" or "XAF") ? "#,##0" : "#,##0.00";
                break;
            case int i:
                cell.Value = i;
                cell.Style.NumberFormat.Format = "#,##0";
                break;
            case DateTime dt:
                // Date columns keep the value as given and show only the day; any other DateTime
                // is passed through ConsultationPages.Local, as AsOfUtc is, and shown with hours
                // and minutes.
                cell.Value = kind == ColumnKind.Date ? dt : ConsultationPages.Local(dt);
                cell.Style.DateFormat.Format = kind == ColumnKind.Date ? "dd/mm/yyyy" : "dd/mm/yyyy hh:mm";
                break;
            default:
                cell.Value = value.ToString();
                break;
        }
    }

    /// <summary>Nom de feuille Excel : 31 caractères au plus, sans caractères interdits, unique.</summary>
    private static string SheetName(string title, int index, XLWorkbook workbook)
    {
        // Removes the characters Excel forbids in sheet names, so "Sales: day/month" becomes
        // "Sales daymonth".
        var kept = new string(title.Where(ch => "[]:*?/\\".IndexOf(ch) < 0).ToArray()).Trim();
        // Capping at 28 leaves room under Excel's 31-character limit.
        if (kept.Length > 28) kept = kept[..28];
        var name = kept.Length == 0 ? $"{T("Tableau")} {index}" : kept;
        // On a case-insensitive clash with an existing sheet, the name is cut to 25 characters and
        // the table's index is appended, e.g. a second "Stock" at index 3 becomes "Stock 3".
        return workbook.Worksheets.Any(w => w.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            ? $"{name[..Math.Min(name.Length, 25)]} {index}" : name;
    }
}
