/*
 * Writes a report to an Excel or PDF file and then records it through ReportStorageService.
 * ExportAsync works from a report definition: accounting tabs go to AccountingReportExporter, and
 * every other report is assembled by BuildDocumentAsync and written by WriteAsync.
 * ExportDocumentAsync writes a document that is already built. Both entry points build the path
 * first, delete the file if writing fails, and register it only after a successful write. The
 * document's rows are a lazy stream, and the writer pulls it on a pool thread. WriteExcel lays out
 * title lines, cards, the data table with totals, the consistency line and an optional annex
 * sheet.
 */
using ClosedXML.Excel;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Performance;

namespace Mon_Gestionnaire_Pro.Services.Reports;

/// <summary>
/// Génère le fichier d'un rapport — uniquement depuis les données de
/// <see cref="ReportEngine"/>, jamais depuis l'affichage à l'écran.
/// </summary>
public static class ReportExportService
{
    /// <summary>Plafond de lignes imprimées en PDF. Au-delà, le PDF est
    /// tronqué et le fichier Excel reste la bonne destination.</summary>
    public const int MaxPdfRows = 10_000;

    /// <summary>
    /// Export asynchrone, lancé par le service de tâches de fond — le fragment
    /// de page n'appelle jamais ceci de façon synchrone. Le cas d'un catalogue
    /// comptable (balance, grand-livre, états SYSCOHADA) passe par
    /// <see cref="AccountingReportExporter"/> : mêmes jeux de données, mêmes
    /// libellés que les versions officielles.
    /// </summary>
    public static async Task<GeneratedReport> ExportAsync(ReportDefinition definition,
        ReportContext context, string format, IProgress<string>? progress = null,
        CancellationToken ct = default, string? search = null, string? sortKey = null,
        bool descending = false)
    {
        // The measurement is disposed only when the method returns, so the logged time also
        // includes registration.
        using var measure = SlowOperationLog.Measure($"Export du rapport {definition.Id} ({format})");

        // The permission check runs before any path is built or any file is written.
        ReportCatalog.EnsureAllowed(definition, context.User);
        var periodText = definition.PeriodText(context);
        var path = ReportStorageService.BuildFilePath(PdfExportService.Rep(definition.ExportTitle),
            LocalizePeriod(periodText), format, context.Now);

        try
        {
            // The accounting exporter receives only definition, context, format and path. Search,
            // sort and progress beyond the first message do not reach it.
            if (definition.AccountingTab.HasValue)
            {
                progress?.Report("Préparation de l'état comptable…");
                await AccountingReportExporter.ExportAsync(definition, context, format, path);
            }
            else
            {
                var document = await BuildDocumentAsync(definition, context, search, sortKey, descending, progress, ct);
                await WriteAsync(document, format, path, ct);
            }
        }
        catch
        {
            // The bare catch also covers cancellation, so a partly written file is removed; throw;
            // rethrows the original exception.
            TryDelete(path);
            throw;
        }

        // A cancellation that arrives after the write has finished still stops the export before
        // it is registered.
        ct.ThrowIfCancellationRequested();
        return await ReportStorageService.RegisterAsync(context.Db, context.User,
            definition.Id, definition.ExportTitle, format, periodText, context.P.ToJson(), path);
    }

    /// <summary>
    /// Capture distincte : exporte un document déjà construit (tableau
    /// analytique de Vues analytiques) sans le recalculer. Le PDF accepte
    /// plusieurs tableaux : le tableau analytique y figure intégralement.
    /// </summary>
    public static async Task<GeneratedReport> ExportDocumentAsync(ReportDocument document,
        Data.AppDbContext db, User user, string format, string parametersJson,
        CancellationToken ct = default)
    {
        // The timestamp comes from the document's own GeneratedAt, so the file name matches the
        // moment the document was captured.
        var path = ReportStorageService.BuildFilePath(PdfExportService.Rep(document.Title),
            LocalizePeriod(document.PeriodText), format, document.GeneratedAt);
        try
        {
            await WriteAsync(document, format, path, ct);
        }
        catch
        {
            TryDelete(path);
            throw;
        }
        // The caller's parametersJson is stored as it is; nothing is recomputed from a definition.
        return await ReportStorageService.RegisterAsync(db, user,
            document.ReportId, document.Title, format, document.PeriodText, parametersJson, path);
    }

    private static void TryDelete(string path)
    {
        // Only IOException is swallowed, so the exception being rethrown by the caller's catch is
        // not replaced in that case.
        try { if (File.Exists(path)) File.Delete(path); }
        catch (IOException) { }
    }

    /// <summary>« Filtres : Type de vente: Cash · Devise: FCFA ». Les filtres
    /// qui correspondent au défaut (« auto ») n'apparaissent pas.</summary>
    public static string DescribeFilters(ReportDefinition definition, ReportContext context,
        IReadOnlyDictionary<string, string>? labels = null)
    {
        var parts = new List<string>();
        // A filter is skipped when it is absent or set to "auto". A resolved label wins, a toggle
        // prints "oui", and anything else prints the raw value. For example, an unlabelled key set
        // to "FCFA" gives Rep("{0} : {1}", label, "FCFA").
        foreach (var filter in definition.Filters(context.User))
        {
            if (!context.P.Has(filter.Key) || context.P.Get(filter.Key) == "auto")
                continue;

            string value;
            if (labels != null && labels.TryGetValue(filter.Key, out var label))
                value = label;
            else if (filter.Kind == ReportFilterKind.Toggle)
                value = "oui";
            else
                value = context.P.Get(filter.Key);

            parts.Add(PdfExportService.Rep("{0} : {1}", PdfExportService.Rep(filter.Label), PdfExportService.Rep(value)));
        }
        // Parts are joined with " ; ". When every filter was skipped, the text is the Rep of
        // "Aucun filtre".
        return parts.Count > 0 ? string.Join(" ; ", parts) : PdfExportService.Rep("Aucun filtre");
    }

    /// <summary>Libellés de période produits côté domaine en français ; l'export
    /// les adapte à l'anglais sans les stocker traduits (le paramètre de période
    /// reste indépendant de la langue).</summary>
    public static string LocalizePeriod(string? text)
    {
        // Null or blank text is returned untouched, and so is any text when the interface is not
        // in English.
        if (string.IsNullOrWhiteSpace(text) || !Localization.LocalizationService.Instance.IsEnglish) return text;

        System.Text.RegularExpressions.Match m;
        // This pattern is case-sensitive and is tested first, so "Au 31 mars" lands here while a
        // range such as "1 janv. au 31 mars" falls through to the next pattern. The French prefix
        // stays inside the template given to Rep, e.g. "Semaine du {0}" with "3 mars".
        if ((m = System.Text.RegularExpressions.Regex.Match(text, "^(Au|Semaine du|Exercice) (.+)$")).Success)
            return PdfExportService.Rep(m.Groups[1].Value + " {0}", m.Groups[2].Value);
        if ((m = System.Text.RegularExpressions.Regex.Match(text, "^(.+) au (.+)$")).Success)
            return PdfExportService.Rep("{0} au {1}", m.Groups[1].Value, m.Groups[2].Value);
        // Quarter labels are rewritten directly: "T3 2024" becomes "Q3 2024".
        if ((m = System.Text.RegularExpressions.Regex.Match(text, @"^T([1-4]) (\d{4})$")).Success)
            return "Q" + m.Groups[1].Value + " " + m.Groups[2].Value;
        // A month-year is parsed with ReportValue.Culture and reprinted with en-US month names.
        // Text that matches no pattern is returned unchanged.
        if (DateTime.TryParseExact(text, "MMMM yyyy", ReportValue.Culture, System.Globalization.DateTimeStyles.None, out var mois))
            return mois.ToString("MMMM yyyy", System.Globalization.CultureInfo.GetCultureInfo("en-US"));
        return text;
    }

    /// <summary>
    /// Libellés lisibles des filtres par sélection, résolus sur le périmètre
    /// autorisé. La résolution ne sert que le fichier (jamais l'écran), où le
    /// titre et l'en-tête du jeu de données donnent déjà le contexte.
    /// </summary>
    public static async Task<Dictionary<string, string>> FilterLabelsAsync(ReportDefinition definition,
        ReportContext context)
    {
        var labels = new Dictionary<string, string>();
        // Only Choice filters that are present are resolved, with one FilterOptionsAsync call for
        // each such filter.
        foreach (var filter in definition.Filters(context.User)
                     .Where(f => f.Kind == ReportFilterKind.Choice && context.P.Has(f.Key)))
        {
            var option = (await ReportEngine.FilterOptionsAsync(filter, context.Db, context.User))
                .FirstOrDefault(o => o.Value == context.P.Get(filter.Key));
            // When the stored value matches no option, no label is added, and DescribeFilters then
            // falls back to the raw value.
            if (option != null) labels[filter.Key] = option.Label;
        }
        return labels;
    }

    /// <summary>
    /// Construit le document du rapport. Les totaux passent par une requête
    /// calculée en base ; seules les lignes de données sont relues pour
    /// l'export, ce qui permet d'écrire un fichier de taille quelconque sans
    /// tamponner les lignes en mémoire.
    /// </summary>
    private static async Task<ReportDocument> BuildDocumentAsync(ReportDefinition definition,
        ReportContext context, string? search, string? sortKey, bool descending,
        IProgress<string>? progress, CancellationToken ct)
    {
        progress?.Report("Calcul des totaux…");
        // PrepareAsync runs before every other call on the definition in this method.
        await definition.PrepareAsync(context);

        // When a parameter is missing, the totals, cards and blocks stay empty, the check stays
        // null, the stream yields nothing, and the missing text becomes EmptyMessage.
        var missing = definition.MissingParameter(context);
        var columns = definition.Columns(context);
        var totals = missing == null
            ? await ReportEngine.TotalsAsync(definition, context, search, ct)
            : new ReportTotals();
        var cards = missing == null
            ? await definition.CardsAsync(context, totals)
            : Array.Empty<ReportCard>();
        var blocks = missing == null ? await definition.BlocksAsync(context) : Array.Empty<ReportBlock>();
        // TotalsAsync received the search, so the consistency check runs only when there is no
        // search and the totals cover the whole report.
        var check = missing == null && string.IsNullOrWhiteSpace(search)
            ? await definition.CheckAsync(context, totals)
            : null;
        // Labels are resolved even when a parameter is missing, because the filter line is always
        // printed.
        var labels = await FilterLabelsAsync(definition, context);

        return new ReportDocument
        {
            ReportId = definition.Id,
            Name = definition.Name,
            Title = definition.ExportTitle,
            PeriodText = definition.PeriodText(context),
            FiltersText = DescribeFilters(definition, context, labels),
            UserName = context.User.Nom,
            GeneratedAt = context.Now,
            Columns = columns,
            Cards = cards,
            Blocks = blocks,
            EmptyMessage = missing ?? await definition.EmptyMessageAsync(context),
            Totals = totals,
            Check = check,
            Rows = Stream()
        };

        // This synchronous iterator blocks on each MoveNextAsync. It is consumed inside
        // WriteAsync's Task.Run, so a pool thread waits, not the caller.
        System.Collections.Generic.IEnumerable<object?[]> Stream()
        {
            if (missing != null) yield break;

            var read = 0;
            var enumerator = ReportEngine.StreamAsync(definition, context, search, sortKey, descending, ct)
                .GetAsyncEnumerator(ct);
            try
            {
                while (enumerator.MoveNextAsync().AsTask().GetAwaiter().GetResult())
                {
                    ct.ThrowIfCancellationRequested();
                    // Progress is reported every 200 rows against the database row count, e.g.
                    // "400 ligne(s) sur 1 250…".
                    if (++read % 200 == 0)
                        progress?.Report($"{read:N0} ligne(s) sur {totals.RowCount:N0}…");
                    yield return enumerator.Current;
                }
            }
            finally
            {
                // The finally block runs when the writer stops early or throws, so the async
                // enumerator and its query are always disposed.
                enumerator.DisposeAsync().AsTask().GetAwaiter().GetResult();
            }
        }
    }

    private static Task WriteAsync(ReportDocument document, string format, string path, CancellationToken ct)
    {
        // Passing ct to Task.Run cancels the task without running it if cancellation is already
        // requested.
        return Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();
            // Any format string other than exactly "Excel" produces a PDF capped at MaxPdfRows
            // rows.
            if (format == "Excel")
                WriteExcel(document, path, ct);
            else
                PdfExportService.GenerateReportPdf(document, path, maxRows: MaxPdfRows);
            ct.ThrowIfCancellationRequested();
        }, ct);
    }

    /// <summary>
    /// FCFA amounts are shown without decimals; every other currency shows two.
    /// </summary>
    private static string AmountFormat => AppConfig.Currency == "FCFA" ? "#,##0" : "#,##0.00";

    /// <summary>
    /// The application's date setting is mapped to Excel codes, where "mm" between day and year
    /// means month. Unknown settings fall back to day-first.
    /// </summary>
    private static string DateFormat => AppConfig.DateFormat switch
    {
        "MM/DD/YYYY" => "mm/dd/yyyy",
        "YYYY-MM-DD" => "yyyy-mm-dd",
        _ => "dd/mm/yyyy"
    };

    /// <summary>Écrit une valeur typée dans la cellule : montants et dates
    /// restent des valeurs triables, les ratios des nombres présentés.</summary>
    private static void SetCell(IXLCell cell, ReportColumn column, object? value)
    {
        // A null value leaves the cell empty.
        if (value == null) return;
        switch (column.Type)
        {
            case ReportColumnType.Amount:
                // Amounts stay numeric so Excel can sort and sum them: FCFA is rounded to whole
                // units, e.g. 1234.6 becomes 1235, and other currencies to cents.
                cell.Value = AppConfig.Currency == "FCFA"
                    ? Math.Round(ReportValue.ToDouble(value)) : Math.Round(ReportValue.ToDouble(value), 2);
                cell.Style.NumberFormat.Format = AmountFormat;
                return;
            case ReportColumnType.Integer:
            {
                var n = Math.Round(ReportValue.ToDouble(value), 3);
                cell.Value = n;
                // The format depends on the rounded value: 12.0 shows "12", while 12.5 shows
                // "12.5".
                cell.Style.NumberFormat.Format = n == Math.Floor(n) ? "#,##0" : "#,##0.###";
                return;
            }
            case ReportColumnType.Percent:
                // A percent is stored as the number displayed, e.g. 12.3 rather than 0.123, so no
                // % format is applied.
                cell.Value = Math.Round(ReportValue.ToDouble(value), 1);
                cell.Style.NumberFormat.Format = "0.0";
                return;
            case ReportColumnType.Number:
                cell.Value = Math.Round(ReportValue.ToDouble(value), 2);
                cell.Style.NumberFormat.Format = "0.##";
                return;
            case ReportColumnType.Date or ReportColumnType.DateTime:
            {
                var date = ReportValue.ToDate(value);
                if (date != null)
                {
                    cell.Value = date.Value;
                    cell.Style.DateFormat.Format = column.Type == ReportColumnType.Date
                        ? DateFormat : DateFormat + " hh:mm";
                    return;
                }
                // When the value cannot be read as a date, the break leaves the cell empty instead
                // of writing text.
                break;
            }
            case ReportColumnType.Period:
                // Period keys become text formatted for the column's grouping.
                cell.Value = ReportValue.FormatPeriod(value.ToString()!, column.Grouping);
                return;
            default:
                cell.Value = value.ToString();
                break;
        }
    }

    private static void WriteExcel(ReportDocument document, string path, CancellationToken ct)
    {
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add(PdfExportService.Rep("Rapport"));
        // At least four columns are auto-sized, even for narrow tables.
        var columnCount = Math.Max(document.Columns.Count, 4);

        ws.Cell(1, 1).Value = AppConfig.CompanyName;
        ws.Cell(1, 1).Style.Font.Bold = true;
        ws.Cell(1, 1).Style.Font.FontSize = 14;
        ws.Cell(1, 1).Style.Font.FontColor = XLColor.FromHtml("#0066FF");
        ws.Cell(2, 1).Value = $"{PdfExportService.Rep(document.Title)} — {LocalizePeriod(document.PeriodText)}";
        ws.Cell(2, 1).Style.Font.Bold = true;
        ws.Cell(2, 1).Style.Font.FontSize = 12;
        ws.Cell(3, 1).Value = PdfExportService.Rep("Filtres : ") + document.FiltersText;
        // The currency suffix appears only when the document has amounts.
        ws.Cell(4, 1).Value = document.EditionLine + (document.HasAmounts ? PdfExportService.Rep(" — montants en {0}", AppConfig.Currency) : "");
        ws.Range(3, 1, 4, 1).Style.Font.FontColor = XLColor.FromHtml("#64748B");

        // Row 5 is left blank as a separator below the title lines.
        var row = 6;
        foreach (var card in document.Cards)
        {
            ws.Cell(row, 1).Value = PdfExportService.Rep(card.Label);
            ws.Cell(row, 1).Style.Font.FontColor = XLColor.FromHtml("#475569");
            ws.Cell(row, 2).Value = card.Value;
            ws.Cell(row, 2).Style.Font.Bold = true;
            if (card.HasSub) ws.Cell(row, 3).Value = PdfExportService.Rep(card.Sub);
            row++;
        }
        // A blank row follows the cards only when there are any.
        if (document.Cards.Count > 0) row++;

        if (document.Columns.Count > 0)
        {
            var headerRow = row;
            for (var c = 0; c < document.Columns.Count; c++)
            {
                var cell = ws.Cell(headerRow, c + 1);
                cell.Value = PdfExportService.Rep(document.Columns[c].Header);
                cell.Style.Font.Bold = true;
                cell.Style.Font.FontColor = XLColor.White;
                cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#0F172A");
                cell.Style.Alignment.Horizontal = document.Columns[c].IsNumeric
                    ? XLAlignmentHorizontalValues.Right : XLAlignmentHorizontalValues.Left;
            }
            row++;
            var dataRow = row;
            // This is the single enumeration of Rows, and it is what drives the database stream.
            foreach (var values in document.Rows)
            {
                ct.ThrowIfCancellationRequested();
                for (var c = 0; c < document.Columns.Count; c++)
                    SetCell(ws.Cell(row, c + 1), document.Columns[c], values[c]);
                row++;
            }
            // When no row was written, the empty message replaces both the autofilter and the
            // total row.
            if (row == dataRow)
            {
                ws.Cell(row, 1).Value = PdfExportService.Rep(document.EmptyMessage);
                ws.Cell(row, 1).Style.Font.Italic = true;
                row++;
            }
            else
            {
                // The autofilter covers the header and data rows only; the total row is added
                // below it.
                ws.Range(headerRow, 1, row - 1, document.Columns.Count).SetAutoFilter();
                if (document.Columns.Any(c => c.HasTotal))
                {
                    ws.Cell(row, 1).Value = PdfExportService.Rep("Total");
                    for (var c = 0; c < document.Columns.Count; c++)
                        if (document.Columns[c].HasTotal)
                            SetCell(ws.Cell(row, c + 1), document.Columns[c], document.Totals.Get(document.Columns[c].Key));
                    ws.Range(row, 1, row, document.Columns.Count).Style.Font.Bold = true;
                    ws.Range(row, 1, row, document.Columns.Count).Style.Fill.BackgroundColor
                        = XLColor.FromHtml("#F1F5F9");
                    row++;
                }
            }
            // FreezeRows(headerRow) freezes everything down to the header, including the title
            // lines and cards.
            ws.SheetView.FreezeRows(headerRow);
        }

        if (document.Check != null)
        {
            row++;
            ws.Cell(row, 1).Value = PdfExportService.Rep("Vérification de cohérence : ")
                + (document.Check.Ok ? "✓" : "⚠") + " " + PdfExportService.Rep(document.Check.Message);
            ws.Cell(row, 1).Style.Font.FontColor = XLColor.FromHtml(document.Check.Ok ? "#15803D" : "#DC2626");
        }

        if (document.Blocks.Count > 0)
        {
            var annexe = wb.Worksheets.Add(PdfExportService.Rep("Annexes"));
            var r = 1;
            foreach (var block in document.Blocks)
            {
                annexe.Cell(r, 1).Value = PdfExportService.Rep(block.Title);
                annexe.Cell(r, 1).Style.Font.Bold = true;
                annexe.Cell(r, 1).Style.Font.FontSize = 12;
                r++;
                for (var c = 0; c < block.Headers.Length; c++)
                {
                    var cell = annexe.Cell(r, c + 1);
                    cell.Value = PdfExportService.Rep(block.Headers[c]);
                    cell.Style.Font.Bold = true;
                    cell.Style.Font.FontColor = XLColor.White;
                    cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#0F172A");
                }
                r++;
                // For an empty block, the EmptyText line is written and the rows loop still runs.
                if (block.IsEmpty) annexe.Cell(r++, 1).Value = block.EmptyText;
                foreach (var values in block.Rows)
                {
                    for (var c = 0; c < values.Length; c++)
                    {
                        var cell = annexe.Cell(r, c + 1);
                        // Numeric annex columns drop "%" and parse with ReportValue.Culture, e.g.
                        // "45 %" becomes the number 45 shown as "#,##0". Unparseable text is
                        // written as it is.
                        if (block.IsNumeric(c) && double.TryParse(values[c].Replace("%", "").Trim(),
                                System.Globalization.NumberStyles.Any, ReportValue.Culture, out var number))
                        {
                            cell.Value = number;
                            cell.Style.NumberFormat.Format = number == Math.Round(number) ? "#,##0" : "#,##0.0";
                        }
                        else
                            cell.Value = values[c];
                    }
                    r++;
                }
                r++;
            }
            // Annex column widths consider at most the first 200 rows.
            annexe.Columns().AdjustToContents(1, Math.Min(r, 200));
        }

        // Sizing starts at row 6, so long title lines do not widen column 1. It stops at row 300,
        // and widths are then capped at 60.
        ws.Columns(1, columnCount).AdjustToContents(Math.Min(6, row), Math.Min(row, 300));
        foreach (var column in ws.Columns(1, columnCount)) if (column.Width > 60) column.Width = 60;
        // FormationMark runs once all content is written. NeutralizeFormulas follows it, and both
        // run before SaveAs, so every cell is in place when they run.
        Services.Commissioning.FormationMark.Apply(wb);
        SpreadsheetSafety.NeutralizeFormulas(wb);
        wb.SaveAs(path);
    }
}
