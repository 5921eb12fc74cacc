/*
 * Renders business reports to PDF files with QuestPDF: sales, cash movements, payment totals,
 * stock and product catalogues, employee evaluations, supplier purchases, a contact directory, a
 * cancellation-case cover page and a phase comparison. Each public method takes model objects the
 * caller has already loaded. It works out any totals it needs, describes an A4 page with header,
 * footer and content through the fluent API, and ends with GeneratePdf(filePath). Tables place
 * cells left to right with table.Cell(), so every data row must add exactly as many cells as there
 * are column definitions. Colors are passed as string keys that small cell helpers, including the
 * shared private DataCell, turn into QuestPDF palette shades.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Services;

public static partial class PdfExportService
{
    /// <summary>
    /// Lists each valid sale as one nine-cell row. The count, net revenue and VAT total appear in a
    /// band placed both in the table header and in the table footer. Totals are computed once
    /// before the layout callbacks, so those callbacks only read them. Rows come only from the
    /// sales passed in, so the caller decides which sales a report covers.
    /// </summary>
    public static void ExportSalesReport(IEnumerable<Sale> sales, DateTime startDate, DateTime endDate, string filePath)
    {
        // The status test is exact and case-sensitive: only a Statut of exactly "Annulée" or
        // "Brouillon" is dropped, and any other value, including null, stays in. ToList
        // materialises the sequence once, so the sums, the count and the row loop all see the same
        // sales.
        var validSales = sales.Where(s => s.Statut != "Annulée" && s.Statut != "Brouillon").ToList();
        // A sum over an empty list is zero, so a report with no valid sales still prints 0 in its
        // totals band.
        var totalCA = validSales.Sum(s => s.Total);
        var totalHT = validSales.Sum(s => s.TotalHT);
        var totalTVA = validSales.Sum(s => s.TotalTVA);
        var totalRemise = validSales.Sum(s => s.Remise);

        // Document.Create describes the document through nested callbacks. GeneratePdf at the end
        // renders it and writes the PDF to filePath.
        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.PageColor(Colors.White);
                // Sets the base text size for the page. The cell helpers below override it with
                // their own FontSize where they set one.
                page.DefaultTextStyle(x => x.FontSize(8.5f));

                page.Header().Column(col =>
                {
                    col.Item().Text(AppConfig.CompanyName).FontSize(16).Bold().FontColor(Colors.Blue.Darken3);
                    col.Item().Text("Rapport des Ventes Journalier au Détail")
                        .FontSize(11).SemiBold().FontColor(Colors.Grey.Darken2);
                });

                page.Footer().Column(col =>
                {
                    col.Item().LineHorizontal(0.5f).LineColor(Colors.Grey.Lighten2);
                    col.Item().PaddingTop(3).Row(row =>
                    {
                        row.RelativeItem().Text(AppConfig.CompanyName).FontSize(8).FontColor(Colors.Grey.Darken1);
                        row.RelativeItem().AlignRight().Text(t =>
                        {
                            // QuestPDF fills CurrentPageNumber and TotalPages during layout, which
                            // gives footers such as "Page 2 / 5".
                            t.Span("Page ").Bold(); t.CurrentPageNumber(); t.Span(" / "); t.TotalPages();
                        });
                    });
                });

                // The content holds a single table. QuestPDF flows it across as many pages as
                // needed and repeats the table header on each page.
                page.Content().PaddingVertical(4).Element(content =>
                    content.Table(table =>
                    {
                        // The nine weights sum to 22.5, so each column gets its weight divided by
                        // 22.5 of the content width. Date takes 2/22.5, about 8.9 percent, and
                        // each 4-weight column about 17.8 percent. The column count must match the
                        // nine cells added per row and the ColumnSpan(9) bands.
                        table.ColumnsDefinition(columns =>
                        {
                            columns.RelativeColumn(2);
                            columns.RelativeColumn(2);
                            columns.RelativeColumn(4);
                            columns.RelativeColumn(4);
                            columns.RelativeColumn(2);
                            columns.RelativeColumn(2.5f);
                            columns.RelativeColumn(2);
                            columns.RelativeColumn(2);
                            columns.RelativeColumn(2);
                        });

                        table.Header(header =>
                        {
                            // The helper is static, so it cannot capture loop state. Every header
                            // cell gets the same dark blue fill and white bold 8-point centered
                            // text.
                            static void HeaderCell(IContainer c, string text, bool alignRight = false)
                            {
                                c.Background(Colors.Blue.Darken3).Padding(3)
                                 .AlignMiddle()
                                 .Text(text).FontColor(Colors.White).Bold().FontSize(8)
                                 .AlignCenter();
                            }

                            // Header cells fill left to right in this order. The order must match
                            // the column weights above and the order of the DataCell calls in the
                            // row loop.
                            HeaderCell(header.Cell(), "Date");
                            HeaderCell(header.Cell(), "Heure");
                            HeaderCell(header.Cell(), "Facture N°");
                            HeaderCell(header.Cell(), "Pièce d'identité");
                            HeaderCell(header.Cell(), "Type");
                            HeaderCell(header.Cell(), "Article");
                            HeaderCell(header.Cell(), "Règlement");
                            HeaderCell(header.Cell(), "Montant");
                            HeaderCell(header.Cell(), "Remise");

                            // The band spans all nine columns, so it takes a full row under the
                            // column titles. Because it sits inside table.Header, it repeats at
                            // the top of every page the table spans.
                            header.Cell().ColumnSpan(9).Background(Colors.Blue.Lighten3).PaddingHorizontal(10).PaddingVertical(8)
                                  .Row(r =>
                                  {
                                      r.RelativeItem().Text("Total Ventes Valides :")
                                       .FontSize(10).Bold().FontColor(Colors.Blue.Darken3);
                                      r.RelativeItem().Text($"{validSales.Count}")
                                       .FontSize(10).Bold().FontColor(Colors.Teal.Darken2);
                                      r.RelativeItem().Text("CA Net :")
                                       .FontSize(10).Bold().FontColor(Colors.Blue.Darken3);
                                      // N0 rounds to a whole number with the current culture's
                                      // group separators; under an English culture 1234567.4
                                      // prints as 1,234,567.
                                      r.RelativeItem().Text($"{totalCA:N0} F CFA")
                                       .FontSize(10).Bold().FontColor(Colors.Teal.Darken2);
                                      r.RelativeItem().Text("Dont TVA :")
                                       .FontSize(10).Bold().FontColor(Colors.Blue.Darken3);
                                      r.RelativeItem().Text($"{totalTVA:N0} F CFA")
                                       .FontSize(10).Bold().FontColor(Colors.Teal.Darken2);
                                  });
                        });

                        var allSales = validSales;
                        int rowIdx = 0;
                        foreach (var s in allSales)
                        {
                            // rowIdx is read, then incremented, so the first row (0) is white, the
                            // second grey, and the colors keep alternating from there.
                            var bgColor = rowIdx++ % 2 == 0 ? Colors.White : Colors.Grey.Lighten4;
                            // The helper is declared inside the loop so it closes over this row's
                            // bgColor, and within this method it takes precedence over the shared
                            // private DataCell of the same name. The color argument is a key:
                            // "#2980B9", "#C0392B" and "#000" map to palette shades, and any other
                            // key, such as "gray", falls to Grey.Darken2.
                            void DataCell(IContainer cell, string text, string color = "#000",
                                bool bold = false, bool alignRight = false)
                            {
                                var padded = cell.Background(bgColor).PaddingHorizontal(2).PaddingVertical(1);
                                // alignRight only changes the container chain before Text. The
                                // text descriptor itself always ends with AlignCenter.
                                var align = alignRight ? padded.AlignRight() : padded;
                                align.Text(text)
                                    .FontColor(color == "#2980B9" ? Colors.Blue.Darken2 :
                                              color == "#C0392B" ? Colors.Red.Darken3 :
                                              color == "#000" ? Colors.Black :
                                              Colors.Grey.Darken2)
                                    .Bold(bold)
                                    .AlignCenter();
                            }

                            // Both cells come from the same Date value, written as
                            // day/month/four-digit year and as 24-hour hours:minutes.
                            DataCell(table.Cell(), s.Date.ToString("dd/MM/yyyy"));
                            DataCell(table.Cell(), s.Date.ToString("HH:mm"));
                            DataCell(table.Cell(), s.Numero, color: "#2980B9", bold: true);

                            // The identity column starts as "N/A" and can be replaced twice. First
                            // comes ClientNom, when it begins with "NPF " (trailing space
                            // included, case-sensitive). Then, if a matching customer record has a
                            // non-blank PieceIdentite, that value replaces it together with its
                            // formatted form.
                            string idInfo = "N/A";
                            if (s.ClientNom != null && s.ClientNom.StartsWith("NPF "))
                                idInfo = s.ClientNom;
                            // Sales without a CustomerName use "Client Comptant". That text
                            // contains neither marker, so the customer lookup below is skipped for
                            // them.
                            var custName = s.CustomerName ?? "Client Comptant";
                            // The NPF test is case-sensitive, but the ETUI test upper-cases the
                            // name first. So "etui" triggers the lookup, while "npf" does not.
                            if (custName.Contains("NPF") || custName.ToUpper().Contains("ETUI"))
                            {
                                // Removes the "(✏️)" marker, splits on '|' and keeps the first
                                // trimmed segment as the name to look up. "Client A | NPF 12 (✏️)"
                                // becomes "Client A | NPF 12", splits into "Client A " and " NPF
                                // 12", and custName becomes "Client A". If splitting leaves no
                                // segment, custName keeps its original value.
                                var parts = custName.Replace("(✏️)", "").Trim().Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                                for (int j = 0; j < parts.Length; j++) parts[j] = parts[j].Trim();
                                if (parts.Length > 0) custName = parts[0];
                                // Matches the name exactly and case-sensitively against
                                // DatabaseService.Current.Customers with FirstOrDefault, once per
                                // qualifying sale. When names repeat, the first match wins.
                                var dbClient = Mon_Gestionnaire_Pro.Services.DatabaseService.Current.Customers.FirstOrDefault(c => c.Name == custName);
                                if (dbClient != null && !string.IsNullOrWhiteSpace(dbClient.PieceIdentite))
                                {
                                    // The formatted form comes from DatabaseService.Instance,
                                    // while the lookup used DatabaseService.Current. The cell
                                    // shows the raw value, an arrow and the formatted value side
                                    // by side.
                                    var formattedId = Mon_Gestionnaire_Pro.Services.DatabaseService.Instance.FormatPieceIdentite(dbClient.PieceIdentite);
                                    idInfo = dbClient.PieceIdentite + " => " + formattedId;
                                }
                            }
                            DataCell(table.Cell(), idInfo);

                            // Pro documents read "DTE", with the copy count appended only when it
                            // is above one: NombreCopies 3 gives "DTE (3)", while 1 or 0 gives
                            // plain "DTE". All other sales read "Comptant".
                            string typeLabel = s.IsDocPro
                                ? (s.NombreCopies > 1 ? $"DTE ({s.NombreCopies})" : "DTE")
                                : "Comptant";
                            DataCell(table.Cell(), typeLabel, color: "gray");
                            // This counts the line items on the sale, not the quantities within
                            // them.
                            DataCell(table.Cell(), s.Items.Count.ToString());
                            // Uses the PaiementModes text when it is non-empty and falls back to
                            // PaymentMethod otherwise.
                            DataCell(table.Cell(), !string.IsNullOrEmpty(s.PaiementModes) ? s.PaiementModes : s.PaymentMethod, color: "gray");
                            DataCell(table.Cell(), $"{s.Total:N0}", color: "#C0392B", bold: true, alignRight: true);

                            // A zero or negative discount prints as a dash; a positive one is
                            // formatted with N0.
                            string remiseStr = s.Remise > 0 ? $"{s.Remise:N0}" : "-";
                            DataCell(table.Cell(), remiseStr, color: "gray");
                        }

                        // The footer repeats the header's totals band, using the same precomputed
                        // count, revenue and VAT values, so the figures also appear below the
                        // rows.
                        table.Footer(footer =>
                        {
                            footer.Cell().ColumnSpan(9).Background(Colors.Grey.Lighten3).Padding(5)
                                .Row(r =>
                                {
                                    r.RelativeItem().Text("Total Ventes Valides :")
                                       .FontSize(10).Bold().FontColor(Colors.Black);
                                    r.RelativeItem().Text($"{validSales.Count}")
                                       .FontSize(10).Bold().FontColor(Colors.Teal.Darken2);
                                    r.RelativeItem().Text("CA Net :")
                                       .FontSize(10).Bold().FontColor(Colors.Black);
                                    r.RelativeItem().Text($"{totalCA:N0} F CFA")
                                       .FontSize(10).Bold().FontColor(Colors.Teal.Darken2);
                                    r.RelativeItem().Text("Dont TVA :")
                                       .FontSize(10).Bold().FontColor(Colors.Black);
                                    r.RelativeItem().Text($"{totalTVA:N0} F CFA")
                                       .FontSize(10).Bold().FontColor(Colors.Teal.Darken2);
                                });
                        });
                    }));
            });
        }).GeneratePdf(filePath);
    }

    /// <summary>
    /// Prints cash movements newest first, one six-cell row each, and closes with entry and exit
    /// totals. The parameter named sales holds CashMovement items. It is enumerated three times
    /// (rows, entry sum, exit sum), so a lazily built sequence is evaluated anew each time and must
    /// yield the same items.
    /// </summary>
    public static void ExportCashJournal(IEnumerable<CashMovement> sales, DateTime startDate, DateTime endDate, string filePath)
    {
        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.PageColor(Colors.White);
                page.DefaultTextStyle(x => x.FontSize(8.5f));

                page.Header().Column(col =>
                {
                    col.Item().Text(AppConfig.CompanyName).FontSize(16).Bold().FontColor(Colors.Blue.Darken3);
                    col.Item().Text("Rapport journalier de l'etat de caisse")
                        .FontSize(11).SemiBold().FontColor(Colors.Grey.Darken2);
                });

                page.Footer().Column(col =>
                {
                    col.Item().LineHorizontal(0.5f).LineColor(Colors.Grey.Lighten2);
                    col.Item().PaddingTop(4).Row(row =>
                    {
                        row.RelativeItem().Text(AppConfig.CompanyName).FontSize(8).FontColor(Colors.Grey.Darken1);
                        row.RelativeItem().AlignRight().Text(t =>
                        {
                            t.Span("Page ").Bold(); t.CurrentPageNumber(); t.Span(" / "); t.TotalPages();
                        });
                    });
                });

                page.Content().PaddingVertical(4).Element(content =>
                    content.Table(table =>
                    {
                        // The weights sum to 15. Motif, at 3.5, is the widest column, with about
                        // 23 percent of the width.
                        table.ColumnsDefinition(columns =>
                        {
                            columns.RelativeColumn(2); columns.RelativeColumn(2.5f); columns.RelativeColumn(3.5f);
                            columns.RelativeColumn(2); columns.RelativeColumn(2.5f); columns.RelativeColumn(2.5f);
                        });

                        table.Header(header =>
                        {
                            static void HeaderCell(IContainer c, string text)
                            {
                                c.Background(Colors.Blue.Darken3).PaddingVertical(5).Text(text).FontColor(Colors.White).Bold().FontSize(9).AlignCenter();
                            }
                            HeaderCell(header.Cell(), "Date et Heure");
                            HeaderCell(header.Cell(), "Reference");
                            HeaderCell(header.Cell(), "Motif");
                            HeaderCell(header.Cell(), "Type d'Operation");
                            HeaderCell(header.Cell(), "Especes");
                            HeaderCell(header.Cell(), "Autres Paiem.");
                        });

                        // Sorting only affects the display order; the totals below read the
                        // unsorted sequence. Movements with equal dates keep their input order
                        // because OrderByDescending is stable.
                        foreach (var m in sales.OrderByDescending(m => m.Date))
                        {
                            // "#C0392B", "#229954" and "#2980B9" map to red, green and blue; any
                            // other key, including "#000" and "#555555", renders black. Every cell
                            // gets a white background and centered text.
                            void DataCell(IContainer cell, string text, string color = "#000", bool bold = false) =>
                                cell.Background(Colors.White).PaddingVertical(4).Text(text)
                                    .FontColor(color == "#C0392B" ? Colors.Red.Darken3 :
                                              color == "#229954" ? Colors.Green.Darken3 :
                                              color == "#2980B9" ? Colors.Blue.Darken2 :
                                              Colors.Black)
                                    .Bold(bold)
                                    .AlignCenter();

                            DataCell(table.Cell(), m.Date.ToString("dd/MM/yyyy HH:mm"));
                            DataCell(table.Cell(), m.Reference ?? "-", color: "#000");
                            DataCell(table.Cell(), m.Motif, color: "#555555");
                            // Type must be non-null, because ToUpper is called for any value other
                            // than "Entree" and "Sortie". Such other types print in upper case in
                            // black and leave both amount columns as dashes.
                            DataCell(table.Cell(),
                                m.Type == "Entree" ? "ENTREE" :
                                m.Type == "Sortie" ? "SORTIE" : m.Type.ToUpper(),
                                color: m.Type == "Entree" ? "#229954" :
                                       m.Type == "Sortie" ? "#C0392B" : "#000");
                            // At most one of the two amount cells carries a value. An entry of
                            // 15000 shows "15,000 F" (grouping per culture) in the Especes column
                            // and "-" in the other. An exit of 15000 shows "-15,000 F" in the last
                            // column.
                            DataCell(table.Cell(), m.Type == "Entree" ? $"{m.Montant:N0} F" : "-",
                                color: "#229954", bold: true);
                            DataCell(table.Cell(), m.Type == "Sortie" ? $"-{m.Montant:N0} F" : "-",
                                color: "#C0392B", bold: true);
                        }

                        // Only movements typed exactly "Entree" or "Sortie" are counted. The exit
                        // total is kept positive, and the minus sign is added only when it is
                        // printed.
                        decimal totalEntrees = sales.Where(m => m.Type == "Entree").Sum(m => m.Montant);
                        decimal totalSorties = sales.Where(m => m.Type == "Sortie").Sum(m => m.Montant);

                        table.Footer(footer =>
                        {
                            // The label spans the first four columns, so the two totals line up
                            // under the two amount columns and the footer row adds up to the six
                            // columns the table defines.
                            footer.Cell().ColumnSpan(4).Background(Colors.Grey.Lighten3).Padding(5)
                                .AlignRight()
                                .Text("Totaux des actes journaliers :").FontSize(9).Bold().FontColor(Colors.Black);
                            footer.Cell().Background(Colors.Green.Lighten4).PaddingVertical(5)
                                .Text($"{totalEntrees:N0} F").FontSize(10).Bold().FontColor(Colors.Green.Darken3).AlignCenter();
                            footer.Cell().Background(Colors.Red.Lighten4).PaddingVertical(5)
                                .Text($"-{totalSorties:N0} F").FontSize(10).Bold().FontColor(Colors.Red.Darken3).AlignCenter();
                        });
                    }));
            });
        }).GeneratePdf(filePath);
    }

    /// <summary>
    /// Summarises takings in a two-column table: a net cash line, one line per payment mode, one
    /// negative line per refund mode, and the total of credit notes. The rows are built only from
    /// the three sequences passed in.
    /// </summary>
    public static void ExportPaymentsReport(IEnumerable<Payment> payments, IEnumerable<Refund> refunds, IEnumerable<CreditNote> creditNotes,
                                            DateTime startDate, DateTime endDate, string filePath)
    {
        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.PageColor(Colors.White);
                page.DefaultTextStyle(x => x.FontSize(9));

                page.Header().Column(col =>
                {
                    col.Item().Text(AppConfig.CompanyName).FontSize(16).Bold().FontColor(Colors.Blue.Darken4);
                    // Instead of a report title, the header shows the address and phone number
                    // from AppConfig.
                    col.Item().Text($"{AppConfig.Adresse} • Tél: {AppConfig.Telephone}").FontSize(8).FontColor(Colors.Grey.Darken2);
                });

                page.Footer().Column(col =>
                {
                    col.Item().LineHorizontal(0.5f).LineColor(Colors.Grey.Lighten2);
                    col.Item().PaddingTop(4).Row(row =>
                    {
                        // The footer shows the generation time, formatted by
                        // AppConfig.FormatDateTime, followed by the application name.
                        row.RelativeItem().Text($"Généré le {AppConfig.FormatDateTime(DateTime.Now)} • {AppConfig.AppName}").FontSize(8).FontColor(Colors.Grey.Darken1);
                        row.RelativeItem().AlignRight().Text(t => { t.Span("Page "); t.CurrentPageNumber(); t.Span(" / "); t.TotalPages(); });
                    });
                });

                page.Content().PaddingVertical(4).Element(content =>
                    content.Table(table =>
                    {
                        // Two columns, label and amount, weighted 2 to 1, so the label takes two
                        // thirds of the width. Every line below adds exactly two cells.
                        table.ColumnsDefinition(cols => { cols.RelativeColumn(2); cols.RelativeColumn(1); });

                        table.Header(header =>
                        {
                            header.Cell().Background(Colors.Grey.Lighten3).Padding(4).Text("Mode de règlement").Bold();
                            header.Cell().Background(Colors.Grey.Lighten3).Padding(4).AlignRight().Text("Montant encaissé").Bold();
                        });

                        // The mode comparison is exact, so only payments and refunds whose Mode is
                        // exactly "Espèces", accent and case included, count toward the net cash
                        // figure.
                        var cashSales = payments.Where(p => p.Mode == "Espèces").Sum(p => p.Montant);
                        var cashRefunds = refunds.Where(r => r.Mode == "Espèces").Sum(r => r.Montant);

                        table.Cell().Padding(4).Text("Espèces (net)");
                        // Format "0" prints a whole number with no group separators: payments of
                        // 50000 and refunds of 5000 give "45000 F". If refunds exceed payments,
                        // the value prints negative.
                        table.Cell().Padding(4).AlignRight().Text($"{(cashSales - cashRefunds):0} F").Bold();

                        // Every mode starting with "Mobile Money" is folded into one "Mobile
                        // Money" group; other modes keep their own group, and groups are listed
                        // largest total first. Cash payments form a group here too, so their gross
                        // amount appears again below the net line. Mode must be non-null, since
                        // StartsWith is called on it.
                        var methodGroups = payments.GroupBy(p => p.Mode.StartsWith("Mobile Money") ? "Mobile Money" : p.Mode)
                            .Select(g => new { Mode = g.Key, Total = g.Sum(p => p.Montant) })
                            .OrderByDescending(g => g.Total)
                            .ToList();
                        foreach (var g in methodGroups)
                        {
                            table.Cell().Padding(4).Text(g.Mode);
                            table.Cell().Padding(4).AlignRight().Text($"{g.Total:0} F").Bold();
                        }

                        // Refunds are grouped by their exact mode, without the Mobile Money
                        // folding. Each line is printed with a leading minus, e.g. "Remboursements
                        // Espèces" and "-5000 F".
                        var refundGroups = refunds.GroupBy(r => r.Mode)
                            .Select(g => new { Mode = g.Key, Total = g.Sum(x => x.Montant) })
                            .OrderByDescending(g => g.Total)
                            .ToList();
                        foreach (var g in refundGroups)
                        {
                            table.Cell().Padding(4).Text($"Remboursements {g.Mode}");
                            table.Cell().Padding(4).AlignRight().Text($"-{g.Total:0} F").Bold();
                        }

                        // Credit notes are summed on TotalTTC and shown as a positive line; an
                        // empty sequence prints "0 F".
                        var totalAvoirs = creditNotes.Sum(c => c.TotalTTC);
                        table.Cell().Padding(4).Text("Avoirs émis");
                        table.Cell().Padding(4).AlignRight().Text($"{totalAvoirs:0} F").Bold();
                    }));
            });
        }).GeneratePdf(filePath);
    }

    /// <summary>
    /// Lists products alphabetically with code, name, category, purchase price, pre-tax sale price
    /// and stock, with no totals row. The sort happens here, so callers need not order the list.
    /// </summary>
    public static void ExportCatalogReport(List<Product> products, DateTime date, string filePath)
    {
        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.PageColor(Colors.White);
                page.DefaultTextStyle(x => x.FontSize(8.5f));

                page.Header().Column(col =>
                {
                    col.Item().Text(AppConfig.CompanyName).FontSize(16).Bold().FontColor(Colors.Blue.Darken3);
                    col.Item().Text("Rapport d'inventaire & Valorisation du Stock")
                        .FontSize(11).SemiBold().FontColor(Colors.Grey.Darken2);
                });

                page.Footer().Column(col =>
                {
                    col.Item().LineHorizontal(0.5f).LineColor(Colors.Grey.Lighten2);
                    col.Item().PaddingTop(3).Row(row =>
                    {
                        row.RelativeItem().Text(AppConfig.CompanyName).FontSize(8).FontColor(Colors.Grey.Darken1);
                        row.RelativeItem().AlignRight().Text(t => { t.Span("Page "); t.CurrentPageNumber(); t.Span(" / "); t.TotalPages(); });
                    });
                });

                page.Content().PaddingVertical(4).Element(content =>
                    content.Table(table =>
                    {
                        table.ColumnsDefinition(cols =>
                        {
                            // Looping over the six titles creates six columns of equal relative
                            // weight, each a sixth of the width. The loop variable only drives the
                            // count.
                            foreach (var colName in new[] { "Code", "Designation", "Rubrique", "Prix achat", "Prix vente HT", "Stock" })
                                cols.RelativeColumn();
                        });

                        table.Header(header =>
                        {
                            void HeaderCell(IContainer cell, string text, bool alignRight = false)
                            {
                                var padded = cell.Background(Colors.Grey.Lighten3).Padding(4).Text(text).Bold();
                                var align = alignRight ? padded.AlignRight() : padded.AlignCenter();
                            }
                            // Header titles come from the same six-name list, which keeps the
                            // header and column counts equal. Only "Prix achat" is passed
                            // alignRight.
                            foreach (var colName in new[] { "Code", "Designation", "Rubrique", "Prix achat", "Prix vente HT", "Stock" })
                            {
                                if (colName == "Code") HeaderCell(header.Cell(), colName);
                                else if (colName == "Prix achat") HeaderCell(header.Cell(), colName, true);
                                else HeaderCell(header.Cell(), colName);
                            }
                        });

                        // The sort uses the default string comparer on Name, which is
                        // culture-sensitive.
                        foreach (var product in products.OrderBy(p => p.Name))
                        {
                            void DataCell(IContainer cell, string text)
                            {
                                cell.Background(Colors.White).Padding(3).Text(text);
                            }
                            // A missing barcode prints "-", and a null or blank Rubric prints
                            // "Divers".
                            DataCell(table.Cell(), product.Barcode ?? "-");
                            DataCell(table.Cell(), product.Name);
                            DataCell(table.Cell(), string.IsNullOrWhiteSpace(product.Rubric) ? "Divers" : product.Rubric);
                            // The alignment is applied to the cell container before DataCell adds
                            // the text, so the three numeric columns sit to the right. Stock is
                            // followed by its Unit, e.g. "12 kg".
                            DataCell(table.Cell().AlignRight(), $"{product.PrixAchat:N0}");
                            DataCell(table.Cell().AlignRight(), $"{product.PrixVenteHT:N0}");
                            DataCell(table.Cell().AlignRight(), $"{product.Stock:N0} {product.Unit}");
                        }
                    }));
            });
        }).GeneratePdf(filePath);
    }

    /// <summary>
    /// Produces a product catalogue with warranty columns, a stock value headline and fixed
    /// warranty notes. The product sequence is materialised once, so the value total and the rows
    /// use the same items. When the configured type is "Auto", each designation is extended with
    /// vehicle metadata read from the product's Attributes.
    /// </summary>
    public static void ExportProductsPdf(IEnumerable<Product> products, string filePath)
    {
        // Replaces the no-break space (U+00A0) and the narrow no-break space (U+202F) with
        // ordinary spaces. Number formatting under cultures such as French can use these
        // characters as group separators, and every header and data cell in this report passes
        // through here.
        static string Doc(string s) => s.Replace((char)0xA0, ' ').Replace((char)0x202F, ' ');
        static string Prix(decimal p) => $"{p:N0}";
        var productsList = products.ToList();
        // Stock value uses the pre-tax sale price: 5 units at 1000 plus 2 units at 2500 give
        // 10000, which Prix prints as a whole number.
        var totalValeur = productsList.Sum(p => p.PrixVenteHT * p.Stock);
        var date = DateTime.Now;

        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.PageColor(Colors.White);
                page.DefaultTextStyle(x => x.FontSize(9f));

                page.Header().Column(c =>
                {
                    // The logo is drawn only when it is enabled and the file exists. Any exception
                    // raised while adding the image is logged through LoggerService, and the
                    // header carries on without it.
                    if (AppConfig.HasLogo && File.Exists(AppConfig.LogoPath))
                    {
                        try { c.Item().Height(40).Image(AppConfig.LogoPath).FitArea(); }
                        catch (Exception ex) { LoggerService.LogException(ex, "PdfExportService"); }
                    }
                    c.Item().Text(AppConfig.CompanyName).FontSize(16).Bold().FontColor(Colors.Blue.Darken3);
                    if (!string.IsNullOrWhiteSpace(AppConfig.FormeJuridique))
                        c.Item().Text(AppConfig.FormeJuridique).FontSize(8.5f).FontColor(Colors.Grey.Darken2);
                    if (!string.IsNullOrWhiteSpace(AppConfig.Adresse))
                        c.Item().Text(AppConfig.Adresse).FontSize(8.5f).FontColor(Colors.Grey.Darken2);
                    if (!string.IsNullOrWhiteSpace(AppConfig.Telephone))
                        c.Item().Text("Tél : " + AppConfig.Telephone).FontSize(8.5f).FontColor(Colors.Grey.Darken2);
                    // The line appears when either identifier is present. The missing one leaves
                    // an empty slot after its label.
                    if (!string.IsNullOrWhiteSpace(AppConfig.Rccm) || !string.IsNullOrWhiteSpace(AppConfig.Ncc))
                        c.Item().Text($"RCCM : {AppConfig.Rccm} | NCC : {AppConfig.Ncc}").FontSize(8).FontColor(Colors.Grey.Darken2);
                });

                page.Footer().Column(col =>
                {
                    col.Item().LineHorizontal(0.5f).LineColor(Colors.Grey.Lighten2);
                    col.Item().PaddingTop(4).Row(row =>
                    {
                        row.RelativeItem().Text($"{AppConfig.CompanyName} — {AppConfig.Adresse} — Tél : {AppConfig.Telephone}").FontSize(7.5f).FontColor(Colors.Grey.Darken1);
                        row.RelativeItem().AlignRight().Text(t => { t.Span("Page "); t.CurrentPageNumber(); t.Span(" / "); t.TotalPages(); });
                    });
                });

                // The content repeats the company name with a catalogue title on the left and the
                // stock value on the right. A thin rule and a spacer follow before the table.
                page.Content().Column(c =>
                {
                    c.Item().Row(row =>
                    {
                        row.RelativeItem().Column(left =>
                        {
                            left.Item().Text(AppConfig.CompanyName).FontSize(16).Bold().FontColor(Colors.Blue.Darken4);
                            left.Item().Text("Catalogue Produits & Garanties").FontSize(14).Bold().FontColor(Colors.Black);
                        });
                        row.RelativeItem().AlignRight().Column(right =>
                        {
                            right.Item().Text($"Total Valeur Stock : {Prix(totalValeur)} F").FontSize(10).SemiBold().FontColor(Colors.Orange.Darken2);
                        });
                    });

                    c.Item().PaddingVertical(1).LineHorizontal(0.5f).LineColor(Colors.Grey.Lighten1);
                    // An empty item with bottom padding serves as 12 points of vertical space.
                    c.Item().PaddingBottom(12);

                    c.Item().Table(table =>
                    {
                        // The seven weights sum to 15.1. Garantie, at 4.0, is the widest column
                        // with about 26 percent of the width; Designation, at 3, gets about 20
                        // percent.
                        table.ColumnsDefinition(cols =>
                        {
                            cols.RelativeColumn(3f);
                            cols.RelativeColumn(1.5f);
                            cols.RelativeColumn(1.5f);
                            cols.RelativeColumn(1.5f);
                            cols.RelativeColumn(1.8f);
                            cols.RelativeColumn(1.8f);
                            cols.RelativeColumn(4.0f);
                        });

                        table.Header(header =>
                        {
                            // Titles are centered unless right is true, which only the two price
                            // columns use.
                            void Th(IContainer cell, string text, bool right = false)
                            {
                                var padded = cell.Background(Colors.Blue.Darken3).Padding(4);
                                var aligned = right ? padded.AlignRight() : padded.AlignCenter();
                                aligned.Text(Doc(text)).FontColor(Colors.White).Bold().FontSize(9f);
                            }
                            Th(header.Cell(), "Designation");
                            Th(header.Cell(), "Code Barre");
                            Th(header.Cell(), "Etiquette");
                            Th(header.Cell(), "Stock");
                            Th(header.Cell(), "Prix HT", true);
                            Th(header.Cell(), "Prix TTC", true);
                            Th(header.Cell(), "Garantie");
                        });

                        // Rows keep the input order; unlike the stock catalogue, this export does
                        // not sort.
                        foreach (var row in productsList)
                        {
                            // Every data cell gets the same light grey fill, with no alternating
                            // rows, and its text goes through Doc.
                            void Td(IContainer cell, string text, bool right = false)
                            {
                                var padded = cell.Background(Colors.Grey.Lighten4).Padding(3);
                                var aligned = right ? padded.AlignRight() : padded;
                                aligned.Text(Doc(text)).FontColor(Colors.Grey.Darken3).FontSize(9f);
                            }

                            string designation = row.Name;
                            // The business type check is case-insensitive. For "Auto", non-blank
                            // metadata fields are collected in a fixed order and appended in
                            // parentheses. Marque "A", Modele "B" and Immatriculation "C1" give
                            // "Name (A • B • Imm: C1)". If every field is blank, the name is left
                            // unchanged.
                            if (string.Equals(AppConfig.Type, "Auto", StringComparison.OrdinalIgnoreCase))
                            {
                                var meta = AutoMetadataHelper.ReadAutoInfo(row.Attributes);
                                var parts = new List<string>();
                                if (!string.IsNullOrWhiteSpace(meta.Marque)) parts.Add(meta.Marque);
                                if (!string.IsNullOrWhiteSpace(meta.Modele)) parts.Add(meta.Modele);
                                if (!string.IsNullOrWhiteSpace(meta.Energie)) parts.Add(meta.Energie);
                                if (!string.IsNullOrWhiteSpace(meta.Carrosserie)) parts.Add(meta.Carrosserie);
                                if (!string.IsNullOrWhiteSpace(meta.Immatriculation)) parts.Add($"Imm: {meta.Immatriculation}");
                                if (parts.Count > 0)
                                {
                                    designation += $" ({string.Join(" • ", parts)})";
                                }
                            }

                            Td(table.Cell(), designation);
                            Td(table.Cell(), row.Barcode ?? "");
                            Td(table.Cell(), row.EtiquetteModele ?? "");
                            // Stock is interpolated with no format string, so it prints with the
                            // type's default formatting, unlike the N0 used by the other reports.
                            Td(table.Cell(), $"{row.Stock}");
                            // Prices go through Prix, which applies N0, are followed by the
                            // currency label, and are right-aligned.
                            Td(table.Cell(), $"{Prix(row.PrixVenteHT)} F CFA", right: true);
                            Td(table.Cell(), $"{Prix(row.PrixTTC)} F CFA", right: true);
                            // The warranty cell joins duration and unit with a space; if both are
                            // empty, it holds a single space.
                            Td(table.Cell(), $"{row.DureeGarantie} {row.UniteGarantie}");
                        }
                    });

                    c.Item().PaddingVertical(1).LineHorizontal(0.5f).LineColor(Colors.Grey.Lighten2);
                    // Fixed warranty and after-sales notes are printed after the table.
                    c.Item().PaddingTop(4).Column(mentions =>
                    {
                        mentions.Item().Text("Mentions de garantie & SAV :").FontSize(8.5f).Bold().FontColor(Colors.Grey.Darken3);
                        mentions.Item().Text("• Les articles sous garantie bénéficient d'une prise en charge matérielle auprès de notre SAV selon les durées stipulées.").FontSize(7.5f).FontColor(Colors.Grey.Darken2);
                        mentions.Item().Text("• Sont exclus de la garantie : les détériorations dues à une chute, surtension électrique, humidité ou tentative de réparation non autorisée.").FontSize(7.5f).FontColor(Colors.Grey.Darken2);
                        mentions.Item().Text("• La facture originale est exigée pour toute réclamation.").FontSize(7.5f).FontColor(Colors.Grey.Darken2);
                    });
                });
            });
        }).GeneratePdf(filePath);
    }

    /// <summary>
    /// Writes a landscape table of employee evaluation scores and validation status. Each view
    /// model is first projected into display strings, so the layout code below only places text.
    /// </summary>
    public static void ExportEvaluationReport(List<Mon_Gestionnaire_Pro.Services.EmployeeEvalViewModel> evaluations, string filePath)
    {
        // Scores print with two decimals and a percent sign. When an evaluation part is null, the
        // null-conditional yields null, the interpolation prints nothing for it, and the cell
        // reads just "%". The validator and validation date show "N/A" unless ValidatedAt has a
        // value.
        var pdfData = evaluations.Select(ev => new
        {
            Employe = ev.EmployeeName,
            Poste = ev.Employee?.Poste ?? "N/A",
            Ventes = $"{ev.SalesEval?.Score:N2}%",
            Caisses = $"{ev.CashEval?.Score:N2}%",
            Produits = $"{ev.ProductsEval?.Score:N2}%",
            Global = $"{ev.GlobalScore:N2}%",
            Valide = ev.IsValidated ? "Validé" : "Non",
            ValideParStr = ev.ValidatedAt.HasValue ? ev.ValidatedBy : "N/A",
            ValideEnStr = ev.ValidatedAt.HasValue ? ev.ValidatedAt.Value.ToString("dd/MM/yyyy HH:mm") : "N/A"
        }).ToList();

        Document.Create(container =>
        {
            container.Page(page =>
            {
                // Landscape A4 with a 10-point margin on each side leaves about 822 points of
                // usable width for the nine columns.
                page.Size(QuestPDF.Helpers.PageSizes.A4.Landscape());
                page.Margin(10);
                page.DefaultTextStyle(x => x.FontSize(7));

                // Header
                page.Header().Column(col =>
                {
                    col.Item().Row(row =>
                    {
                        row.RelativeItem().Column(left =>
                        {
                            // The title is fixed text rather than AppConfig.CompanyName, which the
                            // other reports use.
                            left.Item().Text("MON GESTIONNAIRE PRO").FontSize(16).Bold().FontColor(Colors.Blue.Darken3);
                            left.Item().Text("Rapport des Évaluations des Employés").FontSize(10).FontColor(Colors.Grey.Darken2);
                        });
                        row.RelativeItem().AlignRight().Column(right =>
                        {
                            right.Item().Text($"Date d'édition: {DateTime.Now:dd/MM/yyyy HH:mm}").FontSize(8).FontColor(Colors.Grey.Darken1);
                            // The count is the number of projected rows, one per evaluation passed
                            // in.
                            right.Item().Text($"Nombre d'employés: {pdfData.Count}").FontSize(8).SemiBold().FontColor(Colors.Blue.Darken2);
                        });
                    });
                    col.Item().PaddingTop(6).LineHorizontal(0.5f).LineColor(Colors.Grey.Lighten1);
                });

                // Content
                page.Content().PaddingVertical(8).Column(col =>
                {
                    col.Item().Table(table =>
                    {
                        // The eight fixed widths take 525 points. The single relative column,
                        // Statut, gets the rest, about 822 − 525 ≈ 297 points on landscape A4 with
                        // these margins.
                        table.ColumnsDefinition(cols =>
                        {
                            cols.ConstantColumn(80);
                            cols.ConstantColumn(80);
                            cols.ConstantColumn(55);
                            cols.ConstantColumn(55);
                            cols.ConstantColumn(55);
                            cols.ConstantColumn(50);
                            cols.RelativeColumn();
                            cols.ConstantColumn(80);
                            cols.ConstantColumn(70);
                        });

                        table.Header(header =>
                        {
                            // The helper closes over header and creates each cell itself, so the
                            // order of the calls below sets the column order.
                            void HeaderCell(string text)
                            {
                                header.Cell().Background(Colors.Blue.Darken3).Padding(3)
                                    .AlignCenter().AlignMiddle()
                                    .Text(text).FontSize(7).Bold().FontColor(Colors.White);
                            }

                            HeaderCell("Employé");
                            HeaderCell("Poste");
                            HeaderCell("Ventes %");
                            HeaderCell("Caisse %");
                            HeaderCell("Stocks %");
                            HeaderCell("Global");
                            HeaderCell("Statut");
                            HeaderCell("Validé par");
                            HeaderCell("Date");
                        });

                        int rowIdx = 0;
                        foreach (var ev in pdfData)
                        {
                            // The even flag is taken before the increment: the first row is even
                            // (white), the second odd (grey).
                            bool even = rowIdx++ % 2 == 0;
                            // color is either a key or a final color. "green" and "orange" swap in
                            // both a light background and a dark text shade. Any other value is
                            // used as the text color as given, and null falls back to "#333333".
                            void Cell(IContainer c, string text, bool bold = false, string? color = null)
                            {
                                var bg = even ? Colors.White : Colors.Grey.Lighten4;
                                if (color == "green")
                                {
                                    bg = Colors.Green.Lighten5;
                                    color = Colors.Green.Darken3;
                                }
                                else if (color == "orange")
                                {
                                    bg = Colors.Orange.Lighten5;
                                    color = Colors.Orange.Darken3;
                                }

                                c.Background(bg).Padding(2).AlignCenter().AlignMiddle()
                                 .Text(text).FontSize(7).Bold(bold).FontColor(color ?? "#333333");
                            }

                            Cell(table.Cell(), ev.Employe, true);
                            Cell(table.Cell(), ev.Poste);
                            Cell(table.Cell(), ev.Ventes);
                            Cell(table.Cell(), ev.Caisses);
                            Cell(table.Cell(), ev.Produits);
                            Cell(table.Cell(), ev.Global, true);
                            // Only the status column uses the color keys: "Validé" gets the green
                            // pair, and every other value gets the orange pair.
                            Cell(table.Cell(), ev.Valide, false, ev.Valide == "Validé" ? "green" : "orange");
                            Cell(table.Cell(), ev.ValideParStr);
                            Cell(table.Cell(), ev.ValideEnStr);
                        }
                    });
                });

                // Footer
                page.Footer().Row(row =>
                {
                    row.RelativeItem().Text("MON GESTIONNAIRE PRO - Rapport Automatique Certifié d'Évaluation RH").FontSize(7).FontColor(Colors.Grey.Darken1);
                    row.RelativeItem().AlignRight().Text(t => { t.Span("Page "); t.CurrentPageNumber(); t.Span(" / "); t.TotalPages(); });
                });
            });
        }).GeneratePdf(filePath);
    }

    /// <summary>
    /// Lists supplier orders as nine-cell rows with alternating backgrounds, followed by a totals
    /// band. Orders print in input order.
    /// </summary>
    public static void ExportSupplierPurchasesReport(IEnumerable<SupplierOrder> orders, DateTime startDate, DateTime endDate, string filePath, string statusFilter = "All")
    {
        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.PageColor(Colors.White);
                page.DefaultTextStyle(x => x.FontSize(9f));

                page.Header().Column(col =>
                {
                    col.Item().Text(AppConfig.CompanyName).FontSize(16).Bold().FontColor(Colors.Blue.Darken3);
                    col.Item().Text("Journal des Achats & Commandes Fournisseurs").FontSize(12).SemiBold().FontColor(Colors.Grey.Darken2);
                });

                page.Footer().Column(col =>
                {
                    col.Item().LineHorizontal(0.5f).LineColor(Colors.Grey.Lighten2);
                    col.Item().PaddingTop(4).Row(row =>
                    {
                        row.RelativeItem().Text(AppConfig.CompanyName).FontSize(8).FontColor(Colors.Grey.Darken1);
                        row.RelativeItem().AlignRight().Text(t =>
                        {
                            t.Span("Page "); t.CurrentPageNumber(); t.Span(" / "); t.TotalPages();
                        });
                    });
                });

                page.Content().PaddingVertical(5).Column(col =>
                {
                    col.Item().Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            columns.RelativeColumn(1.2f); // Date
                            columns.RelativeColumn(1.5f); // N° Facture
                            columns.RelativeColumn(1.5f); // N° Commande
                            columns.RelativeColumn(2.0f); // Fournisseur (NIF/RCCM)
                            columns.RelativeColumn(1.2f); // Articles
                            columns.RelativeColumn(2.2f); // Total HT
                            columns.RelativeColumn(1.8f); // TVA
                            columns.RelativeColumn(2.5f); // Total TTC
                            columns.RelativeColumn(1.5f); // Statut
                        });

                        table.Header(header =>
                        {
                            static void HeaderCell(IContainer c, string text)
                            {
                                c.Background(Colors.Blue.Darken3).PaddingVertical(5)
                                 .Text(text).FontColor(Colors.White).Bold().FontSize(8).AlignCenter();
                            }

                            HeaderCell(header.Cell(), "Date");
                            HeaderCell(header.Cell(), "N° Facture");
                            HeaderCell(header.Cell(), "N° Commande");
                            HeaderCell(header.Cell(), "Fournisseur (NIF/RCCM)");
                            HeaderCell(header.Cell(), "Articles");
                            HeaderCell(header.Cell(), "Total HT");
                            HeaderCell(header.Cell(), "TVA");
                            HeaderCell(header.Cell(), "Total TTC");
                            HeaderCell(header.Cell(), "Statut");
                        });

                        int rowIdx = 0;
                        foreach (var o in orders)
                        {
                            var bgColor = rowIdx++ % 2 == 0 ? Colors.White : Colors.Grey.Lighten4;
                            
                            // Each cell is styled here with background, padding and centering,
                            // then passed to the shared private DataCell, which only sets the text
                            // style. The date is the delivery date when present and the order date
                            // otherwise.
                            DataCell(table.Cell().Background(bgColor).PaddingVertical(4).AlignCenter(), 
                                     (o.DeliveryDate ?? o.OrderDate).ToString("dd/MM/yyyy"), size: 7);
                            // A missing or empty invoice number prints "-".
                            DataCell(table.Cell().Background(bgColor).PaddingVertical(4).AlignCenter(), 
                                     string.IsNullOrEmpty(o.InvoiceNumber) ? "-" : o.InvoiceNumber, color: "#2980B9", bold: true, size: 7);
                            // The keys "#7F8C8D" and "#2C3E50" are not in the shared DataCell map,
                            // so these two cells render in Grey.Darken2.
                            DataCell(table.Cell().Background(bgColor).PaddingVertical(4).AlignCenter(), 
                                     o.PurchaseOrderNumber, color: "#7F8C8D", size: 7);
                            DataCell(table.Cell().Background(bgColor).PaddingVertical(4).AlignCenter(), 
                                     o.DisplayInfo, color: "#2C3E50", size: 7);
                            DataCell(table.Cell().Background(bgColor).PaddingVertical(4).AlignCenter(), 
                                     o.Items.Count.ToString(), size: 7);
                            DataCell(table.Cell().Background(bgColor).PaddingVertical(4).AlignCenter(), 
                                     $"{o.TotalHT:N0}", size: 7);
                            DataCell(table.Cell().Background(bgColor).PaddingVertical(4).AlignCenter(), 
                                     $"{o.TotalTVA:N0}", size: 7);
                            DataCell(table.Cell().Background(bgColor).PaddingVertical(4).AlignCenter(), 
                                     $"{o.Total:N0}", color: "#C0392B", bold: true, size: 7);
                            // Status color: "Reçu" is green, "Manquant" is red, and any other
                            // status is orange; all status text is bold.
                            DataCell(table.Cell().Background(bgColor).PaddingVertical(4).AlignCenter(), 
                                     o.Status, color: o.Status == "Reçu" ? "#27AE60" : o.Status == "Manquant" ? "#C0392B" : "#F39C12", bold: true, size: 7);
                        }

                        table.Footer(footer =>
                        {
                            // The footer band spans all nine columns, and the TTC total is printed
                            // larger and in red.
                            footer.Cell().ColumnSpan(9).Background(Colors.Blue.Lighten3).PaddingHorizontal(10).PaddingVertical(8)
                                  .Row(r =>
                                  {
                                      r.RelativeItem().Text("Total Commandes :").FontSize(9).Bold().FontColor(Colors.Black);
                                      // The count and the three sums enumerate orders again inside
                                      // the footer callback, so they match the rows only if the
                                      // sequence yields the same items each time.
                                      r.RelativeItem().Text($"{orders.Count()}").FontSize(9).Bold().FontColor(Colors.Teal.Darken2);
                                      r.RelativeItem().Text("Total HT :").FontSize(9).Bold().FontColor(Colors.Black);
                                      r.RelativeItem().Text($"{orders.Sum(x => x.TotalHT):N0} F").FontSize(9).Bold().FontColor(Colors.Teal.Darken2);
                                      r.RelativeItem().Text("Total TVA :").FontSize(9).Bold().FontColor(Colors.Black);
                                      r.RelativeItem().Text($"{orders.Sum(x => x.TotalTVA):N0} F").FontSize(9).Bold().FontColor(Colors.Teal.Darken2);
                                      r.RelativeItem().Text("Total TTC :").FontSize(9).Bold().FontColor(Colors.Black);
                                      r.RelativeItem().Text($"{orders.Sum(x => x.Total):N0} F").FontSize(11).Bold().FontColor(Colors.Red.Darken3);
                                  });
                        });
                    });
                });
            });
        }).GeneratePdf(filePath);
    }
    /// <summary>
    /// Shared text styler used directly by the supplier report and, through a wrapper, by the
    /// comparison report. In the sales report and the cash journal, local helpers with the same
    /// name take precedence. It sets only text properties, so callers apply background, padding and
    /// container alignment beforehand. Known keys map to palette shades, any other key falls to
    /// Grey.Darken2, and size defaults to 8.
    /// </summary>
    private static void DataCell(IContainer cell, string text, string color = "#000", bool bold = false, float size = 8)
    {
        cell.Text(text)
            .FontColor(color == "#2980B9" ? Colors.Blue.Darken2 :
                      color == "#C0392B" ? Colors.Red.Darken3 :
                      color == "#27AE60" ? Colors.Green.Darken2 :
                      color == "#F39C12" ? Colors.Orange.Darken2 :
                      color == "#000" ? Colors.Black :
                      Colors.Grey.Darken2)
            .Bold(bold)
            .FontSize(size)
            .AlignCenter();
    }

    /// <summary>
    /// Prints a contact directory, one six-cell row per customer, under a header that notes which
    /// filters were active. Customers are rendered exactly as given; the filter and search
    /// arguments only feed the header note, so the caller does the filtering.
    /// </summary>
    public static void ExportCustomersAnnuaire(
        IEnumerable<Mon_Gestionnaire_Pro.Models.Customer> customers,
        string typeFilter,
        string rubriqueFilter,
        string searchQuery,
        string filePath)
    {
        var ci = System.Globalization.CultureInfo.GetCultureInfo("fr-FR");
        var filtered = customers.ToList();
        var date = DateTime.Now;

        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.PageColor(Colors.White);
                page.DefaultTextStyle(x => x.FontSize(8.5f));

                // En-tête
                page.Header().Column(col =>
                {
                    col.Item().Text(AppConfig.CompanyName).FontSize(16).Bold().FontColor(Colors.Blue.Darken3);
                    col.Item().Text("Annuaire Clients & Fournisseurs")
                        .FontSize(12).SemiBold().FontColor(Colors.Grey.Darken2);
                    // The header shows the edition time, captured when the method starts, and the
                    // contact count, e.g. "3 contact(s)".
                    col.Item().Text($"Édité le {date:dd/MM/yyyy à HH:mm}  •  {filtered.Count} contact(s)")
                        .FontSize(8).FontColor(Colors.Grey.Darken1);

                    // Filtres actifs
                    var filterParts = new List<string>();
                    // "Tous" and "Toutes" mean no filter; any other value, including null, is
                    // listed. A non-blank search query is added as well. The note line appears
                    // only when at least one part exists, e.g. "Filtres : Type : Client |
                    // Recherche : abc".
                    if (typeFilter != "Tous") filterParts.Add($"Type : {typeFilter}");
                    if (rubriqueFilter != "Toutes") filterParts.Add($"Rubrique : {rubriqueFilter}");
                    if (!string.IsNullOrWhiteSpace(searchQuery)) filterParts.Add($"Recherche : {searchQuery}");
                    if (filterParts.Count > 0)
                        col.Item().Text($"Filtres : {string.Join(" | ", filterParts)}")
                            .FontSize(7.5f).FontColor(Colors.Red.Darken2).Italic();
                });

                // Pied de page
                page.Footer().Column(col =>
                {
                    col.Item().LineHorizontal(0.5f).LineColor(Colors.Grey.Lighten2);
                    col.Item().PaddingTop(4).Row(row =>
                    {
                        row.RelativeItem().Text(AppConfig.CompanyName + " — Liste des clients").FontSize(8).FontColor(Colors.Grey.Darken1);
                        row.RelativeItem().AlignRight().Text(t =>
                        {
                            t.Span("Page "); t.CurrentPageNumber(); t.Span(" / "); t.TotalPages();
                        });
                    });
                });

                // Corps : tableau
                page.Content().PaddingVertical(4).Element(content =>
                    content.Table(table =>
                    {
                        // Colonnes : Nom, Type, Téléphone, Email, Ville, Rubrique
                        table.ColumnsDefinition(columns =>
                        {
                            // The weights sum to 14.4; Nom takes about 24 percent of the width and
                            // Email about 19 percent.
                            columns.RelativeColumn(3.5f);
                            columns.RelativeColumn(1.8f);
                            columns.RelativeColumn(2f);
                            columns.RelativeColumn(2.8f);
                            columns.RelativeColumn(1.8f);
                            columns.RelativeColumn(2.5f);
                        });

                        table.Header(header =>
                        {
                            static void HC(IContainer c, string text)
                                => c.Background(Colors.Blue.Darken3).PaddingVertical(5)
                                     .Text(text).FontColor(Colors.White).Bold().FontSize(8.5f).AlignCenter();

                            HC(header.Cell(), "Nom / Raison Sociale");
                            HC(header.Cell(), "Type");
                            HC(header.Cell(), "Téléphone");
                            HC(header.Cell(), "Email");
                            HC(header.Cell(), "Ville");
                            HC(header.Cell(), "Rubrique");
                        });

                        int rowIdx = 0;
                        foreach (var c in filtered)
                        {
                            // Alternates white and light grey backgrounds, starting with white.
                            var bgColor = rowIdx++ % 2 == 0 ? Colors.White : Colors.Grey.Lighten4;
                            // The "blue", "purple" and "red" keys pick matching shades; anything
                            // else, such as "dark", gives Grey.Darken3.
                            void DC(IContainer cell, string text, string color = "dark") =>
                                cell.Background(bgColor).PaddingVertical(3).PaddingHorizontal(4)
                                    .Text(text)
                                    .FontColor(color == "blue" ? Colors.Blue.Darken2 :
                                              color == "purple" ? Colors.Purple.Darken2 :
                                              color == "red" ? Colors.Red.Darken2 :
                                              Colors.Grey.Darken3)
                                    .FontSize(8);

                            // Maps stored Type values to labels: "Acheteur" becomes Client,
                            // "Vendeur" becomes Fournisseur, and "Les deux" gets the combined
                            // label; any other value prints as stored. Only suppliers and two-way
                            // contacts get a color.
                            string typeLabel = c.Type == "Acheteur" ? "Client" :
                                               c.Type == "Vendeur"  ? "Fournisseur" :
                                               c.Type == "Les deux" ? "Client & Fourn." : c.Type;
                            string typeColor = c.Type == "Vendeur" ? "blue" :
                                               c.Type == "Les deux" ? "purple" : "dark";

                            // Archived contacts get a box marker after their name.
                            DC(table.Cell(), c.Name + (c.IsArchived ? " 📦" : ""), "dark");
                            DC(table.Cell(), typeLabel, typeColor);
                            // Null fields print a dash. Rubrique falls back to "Divers" only when
                            // null, so an empty string prints an empty cell.
                            DC(table.Cell(), c.Phone ?? "—");
                            DC(table.Cell(), c.Email ?? "—");
                            DC(table.Cell(), c.City ?? "—");
                            DC(table.Cell(), c.Rubrique ?? "Divers");
                        }

                        // With no contacts, a single cell spanning all six columns carries the
                        // empty-result message, so the table keeps its six-column shape.
                        if (filtered.Count == 0)
                        {
                            table.Cell().ColumnSpan(6).Padding(20).AlignCenter()
                                .Text("Aucun contact trouvé avec les filtres sélectionnés.")
                                .FontColor(Colors.Red.Darken1).Italic().FontSize(11);
                        }
                    }));
            });
        }).GeneratePdf(filePath);
    }

    // Page de garde du dossier de résiliation
    public static void ExportResiliationCoverPdf(
        Mon_Gestionnaire_Pro.Services.DatabaseService.ResiliationFullViewModel view,
        string filePath)
    {
        // Builds a cover page for a cancellation case: client identity, request and treatment
        // references, returned items, refund, reason and attached documents, each block separated
        // by 16 points of space. Missing text values fall back to an em dash, and missing items,
        // refund or documents fall back to a short French notice.
        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.PageColor(Colors.White);
                page.DefaultTextStyle(x => x.FontSize(11));

                // The header comes from ComposeDocumentHeader, called with a title and a subtitle.
                page.Header().Element(c => ComposeDocumentHeader(c, "DOSSIER", "Résiliation client"));

                page.Footer().AlignCenter().Text(t =>
                {
                    t.Span("— Document généré par ").FontSize(8).FontColor(Colors.Grey.Darken1);
                    // The company name falls back to the application title when it is null.
                    t.Span(AppConfig.CompanyName ?? "Mon Gestionnaire Pro").SemiBold().FontSize(8).FontColor(Colors.Grey.Darken1);
                    t.Span(" le ").FontSize(8).FontColor(Colors.Grey.Darken1);
                    t.Span(DateTime.Now.ToString("dd/MM/yyyy à HH:mm")).Bold().FontSize(8).FontColor(Colors.Grey.Darken1);
                    t.Span(" —").FontSize(8).FontColor(Colors.Grey.Darken1);
                });

                page.Content().PaddingVertical(20).Column(col =>
                {
                    // Client
                    col.Item().Column(c =>
                    {
                        c.Item().Text("Client").FontSize(9).FontColor(Colors.Grey.Darken1);
                        // The client block shows the name and the identity piece. Customer may be
                        // null, in which case the piece reads "—".
                        c.Item().Text(view.CustomerName ?? "—").Bold().FontSize(18);
                        c.Item().Text(view.Customer?.PieceIdentite ?? "—").FontSize(9).FontColor(Colors.Grey.Darken1);
                    });

                    col.Item().PaddingTop(16);

                    // Demande initiale + Traitement
                    col.Item().Row(row =>
                    {
                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text("Demande initiale").FontSize(8).SemiBold().FontColor(Colors.Blue.Darken2);
                            c.Item().Text($"Date : {(view.RequestedAt.ToString("dd/MM/yyyy") ?? "—")}").FontSize(11);
                            c.Item().Text($"Par : {view.RequestedBy ?? "—"}").FontSize(11);
                            c.Item().Text($"N° traitement : {view.TreatmentNumber ?? "—"}").FontSize(11);
                        });
                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text("Traitement").FontSize(8).SemiBold().FontColor(Colors.Teal.Darken2);
                            c.Item().Text($"Devis : {view.QuoteNumber ?? "—"}").FontSize(11);
                            c.Item().Text($"Dérogation : {view.DerogationRef ?? "—"}").FontSize(11);
                            c.Item().Text($"Statut : {view.Status ?? "—"}").Bold().FontSize(11);
                        });
                    });

                    col.Item().PaddingTop(16);

                    // Articles
                    col.Item().Text("Articles rendus").FontSize(8).SemiBold().FontColor(Colors.Blue.Darken2);
                    col.Item().Text(t =>
                    {
                        // Items must be non-null, because Count is read. They are joined with line
                        // breaks into one span, each written as name, quantity and amount. The c
                        // format follows the current culture's currency rules.
                        if (view.Items.Count > 0)
                            t.Span(string.Join("\n", view.Items.Select(i =>
                                $"{i.ProductName}  x{i.Quantity}  —  {i.AmountToRefund:c} TTC"))).FontSize(11);
                        else
                            t.Span("Aucun article enregistré.").FontSize(9).FontColor(Colors.Grey.Darken1);
                    });

                    col.Item().PaddingTop(16);

                    // Remboursement
                    col.Item().Text("Remboursement").FontSize(8).SemiBold().FontColor(Colors.Teal.Darken2);
                    // The refund row appears only when a refund exists, with the mode label on the
                    // left and the amount in currency format on the right.
                    if (view.Refund is not null)
                    {
                        col.Item().Row(row =>
                        {
                            row.RelativeItem().Column(c =>
                            {
                                c.Item().Text($"Mode : {view.RefundModeLabel ?? "—"}").Bold().FontSize(12);
                            });
                            row.RelativeItem().Column(c =>
                            {
                                c.Item().AlignRight().Text($"{view.Refund.Montant:c}")
                                    .Bold().FontSize(14).FontColor(Colors.Teal.Darken2);
                            });
                        });
                    }
                    else
                    {
                        col.Item().Text("Aucun remboursement associé.").FontSize(9).FontColor(Colors.Grey.Darken1);
                    }

                    col.Item().PaddingTop(16);

                    // Raison
                    col.Item().Text("Raison").FontSize(8).SemiBold().FontColor(Colors.Blue.Darken2);
                    col.Item().Text(view.Reason ?? "—").FontSize(11);

                    col.Item().PaddingTop(16);

                    // Documents joints
                    col.Item().Text("Documents joints").FontSize(8).SemiBold().FontColor(Colors.Blue.Darken2);
                    // Named files are joined with " • " when there are any. Otherwise, a summary
                    // of exactly "Non fournis" becomes "Aucun document fourni.", any other summary
                    // prints as is, and a null one prints "—". Documents must be non-null, because
                    // Count is read.
                    col.Item().Text(view.Documents.Count > 0
                        ? string.Join(" • ", view.Documents.Select(d => d.FileName))
                        : view.DocumentsSummary == "Non fournis" ? "Aucun document fourni." : view.DocumentsSummary ?? "—")
                        .FontSize(11);
                });
            });
        }).GeneratePdf(filePath);
    }

    // Rapport comparatif Avant/Après
    public static void ExportComparisonReport(
        Mon_Gestionnaire_Pro.Services.DatabaseService.ComparisonStats stats,
        string filePath)
    {
        // Renders a comparison of entry phases: a summary box with the old-source entry count and
        // the merged total, a five-column table with one row per phase, and a legend. Row colors
        // come from each phase's Tone through GetRowBackground and GetToneTextColor.
        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.PageColor(Colors.White);
                page.DefaultTextStyle(x => x.FontSize(8.5f));

                page.Header().Element(c => ComposeDocumentHeader(c, "Rapport de comparaison", "Ancien outil et logiciel, après la bascule"));

                page.Footer().AlignCenter().Text(t =>
                {
                    t.Span("— Comparaison ONLINE ").FontSize(8).FontColor(Colors.Grey.Darken1);
                    // The footer frames the activity range with the first and last activity labels
                    // from stats.
                    t.Span(stats.FirstActivityLabel).SemiBold().FontSize(8).FontColor(Colors.Grey.Darken1);
                    t.Span(" → ").FontSize(8).FontColor(Colors.Grey.Darken1);
                    t.Span(stats.LastActivityLabel).SemiBold().FontSize(8).FontColor(Colors.Grey.Darken1);
                    t.Span(" — Généré le ").FontSize(8).FontColor(Colors.Grey.Darken1);
                    t.Span(DateTime.Now.ToString("dd/MM/yyyy à HH:mm")).Bold().FontSize(8).FontColor(Colors.Grey.Darken1);
                    t.Span(" —").FontSize(8).FontColor(Colors.Grey.Darken1);
                });

                page.Content().PaddingVertical(20).Column(col =>
                {
                    // Encadré de synthèse
                    col.Item().Border(1).BorderColor(Colors.Blue.Darken2).Background(Colors.Blue.Darken2).Padding(16).Row(row =>
                    {
                        row.RelativeItem().Column(left =>
                        {
                            // Takes the first phase marked IsOldSource; if there is none, the box
                            // shows 0.
                            var oldSource = stats.Phases.FirstOrDefault(p => p.IsOldSource);
                            left.Item().Text("Ancien outil").FontSize(9).FontColor(Colors.White);
                            left.Item().Text($"Saisie : {oldSource?.MergedCount ?? 0}").Bold().FontSize(16).FontColor(Colors.White);
                        });
                        row.RelativeItem().Column(right =>
                        {
                            // The box prints stats.TotalRows, the same denominator used for the
                            // Part column.
                            right.Item().AlignRight().Text($"{stats.TotalRows}").Bold().FontSize(24).FontColor(Colors.White);
                            right.Item().AlignRight().Text("Total fusionné").FontSize(9).FontColor(Colors.White);
                        });
                    });

                    // Tableau : Phase / Période / Saisies / Part / Encodé par
                    col.Item().Table(table =>
                    {
                        // The weights sum to 11.2 (the last column uses the default weight of 1),
                        // so Phase gets about 40 percent of the width.
                        table.ColumnsDefinition(cols =>
                        {
                            // Phase
                            cols.RelativeColumn(4.5f);
                            // Période
                            cols.RelativeColumn(3f);
                            // Saisies
                            cols.RelativeColumn(1.2f);
                            // Part
                            cols.RelativeColumn(1.5f);
                            // Encodé par
                            cols.RelativeColumn();
                        });

                        table.Header(header =>
                        {
                            static void Th(IContainer c, string text)
                                => c.Background(Colors.Blue.Darken3).PaddingVertical(6)
                                     .Text(text).FontColor(Colors.White).Bold().FontSize(8).AlignCenter();
                            Th(header.Cell(), "Phase");
                            Th(header.Cell(), "Période");
                            Th(header.Cell(), "Saisies");
                            Th(header.Cell(), "Part");
                            Th(header.Cell(), "Encodé par");
                        });

                        foreach (var p in stats.Phases)
                        {
                            // Old-source phases are prefixed with "Ancien outil" and show their
                            // label in parentheses; their cells are also bold.
                            var rawLabel = p.IsOldSource ? $"Ancien outil ({p.Label})" : p.Label;

                            // Wraps the shared DataCell with a background from the phase tone and
                            // padding, and translates the color key twice. "orange" becomes
                            // "#E67E22", which the shared map does not list, so it renders
                            // Grey.Darken2. "red" becomes "#C0392B", which renders red. Any other
                            // value becomes "#000", which renders black.
                            void DC(IContainer cell, string text, string color = "dark")
                                => cell.Background(GetRowBackground(p.Tone)).PaddingVertical(5).PaddingHorizontal(4)
                                    .Element(inner => DataCell(inner, text,
                                        color == "orange" ? "#E67E22" :
                                        color == "red"    ? "#C0392B" : "#000",
                                        bold: p.IsOldSource));

                            // The tone's text color is passed as the key for every cell in the
                            // row, so only a value of exactly "orange" or "red" moves the text off
                            // black.
                            var toneTextColor = GetToneTextColor(p.Tone);

                            // Colonne Phase
                            DC(table.Cell(), rawLabel, toneTextColor);
                            // Colonne Période
                            DC(table.Cell(), $"{p.FromLabel} → {p.ToLabelShown}", toneTextColor);
                            // Colonne Saisies
                            DC(table.Cell(), p.MergedCount.ToString("N0"), toneTextColor);
                            // Colonne Part
                            var pct = stats.TotalRows > 0
                                ? (p.MergedCount * 100.0 / stats.TotalRows)
                                : 0;
                            // Share of merged rows: 250 of 1000 gives 25.0, and a TotalRows of 0
                            // gives 0, printed "0.0%". The 0.0 format keeps one decimal.
                            DC(table.Cell(), $"{pct:0.0}%", toneTextColor);
                            // Colonne Encodé par
                            DC(table.Cell(), p.EnteredBy ?? "—", toneTextColor);
                        }
                    });

                    col.Item().PaddingTop(16);

                    // Légende
                    col.Item().Background(Colors.Grey.Lighten4).Padding(10).Column(legend =>
                    {
                        // The legend texts are fixed; they explain what the old-tool phase is and
                        // how the Part column is computed.
                        legend.Item().Text("L'ancien outil désigne le fichier source antérieur (import historique). Toutes les phases suivantes sont encodées dans le logiciel Mon Gestionnaire Pro.").FontSize(9);
                        legend.Item().Text("Colonne « Part » = part des lignes fusionnées.").FontSize(9);
                        legend.Item().Text("Les catégories « Phase 0 — Ancien outil » et « Import Excel » sont similaires en terme de contenu mais distinctes par leur origine : la première correspond à l'ancien outil original, la seconde à un import Excel réalisé après coup.").FontSize(9);
                    });
                });
            });
        }).GeneratePdf(filePath);
    }

}
