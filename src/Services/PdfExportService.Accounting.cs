/*
 * Builds the accounting statements as QuestPDF documents: the full entry journal, a single
 * journal, the trial balance, the income statement and the VAT statement. Each public method
 * passes a title, a subtitle, an optional note and a content callback to AccountingPdf, which lays
 * out the shared page with header, edition-date line and footer, then writes the file to the given
 * path. The two journal methods share JournalTable; the only difference is the flag that adds a
 * journal-code column, plus their total label. The other three statements build their own tables
 * inside their callbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Mon_Gestionnaire_Pro.Services;

/// <summary>
/// États comptables en PDF (page Comptabilité et catalogue des rapports) : mêmes colonnes et
/// mêmes totaux que leurs exports Excel dans <see cref="ExcelExportService"/>.
/// </summary>
public static partial class PdfExportService
{
    /// <summary>Journal des écritures comptables : une ligne par ligne d'écriture.</summary>
    public static void GenerateJournalEntriesPdf(IReadOnlyList<JournalEntry> entries, string periodTitle, string filePath) =>
        AccountingPdf(filePath, true, Rep("Journal des écritures comptables"), Rep("Période : ") + periodTitle,
            Rep("Nombre d'écritures : {0}", entries.Count), col => JournalTable(col, entries, true, Rep("TOTAUX GÉNÉRAUX")));

    /// <summary>Journal secondaire (code et libellé du journal), à partir des écritures affichées.</summary>
    public static void GenerateJournalReportPdf(string journalCode, string journalLibelle, IReadOnlyList<JournalEntry> entries, string periodTitle, string filePath) =>
        AccountingPdf(filePath, true, Rep("Journal [{0}] {1}", journalCode, journalLibelle), Rep("Période : ") + periodTitle,
            Rep("Nombre d'écritures : {0}", entries.Count), col => JournalTable(col, entries, false, Rep("TOTAL DU JOURNAL")));

    /// <summary>Balance générale des comptes.</summary>
    public static void GenerateTrialBalancePdf(TrialBalanceResult balanceResult, string periodTitle, string filePath) =>
        AccountingPdf(filePath, false, Rep("Balance générale des comptes"), Rep("Période : ") + periodTitle,
            balanceResult.IsEquilibree ? Rep("✓ Balance équilibrée") : Rep("✗ Balance déséquilibrée"), col =>
            {
                col.Item().Table(table =>
                {
                    // Six columns: a fixed-width account number, a wide label and four equal
                    // amount columns. QuestPDF fills cells left to right, so the header and every
                    // body row must supply exactly six cells in this order.
                    table.ColumnsDefinition(c => { c.ConstantColumn(60); c.RelativeColumn(3); c.RelativeColumn(1.3f); c.RelativeColumn(1.3f); c.RelativeColumn(1.3f); c.RelativeColumn(1.3f); });
                    table.Header(h =>
                    {
                        foreach (var title in new[] { Rep("N° Compte"), Rep("Libellé du compte") })
                            h.Cell().Element(HeaderCell).Text(title).Bold();
                        foreach (var title in new[] { Rep("Total Débit"), Rep("Total Crédit"), Rep("Solde Débiteur"), Rep("Solde Créditeur") })
                            h.Cell().Element(HeaderCell).AlignRight().Text(title).Bold();
                    });
                    // Each balance row emits six cells. A missing or extra cell would shift every
                    // later cell into the wrong column.
                    foreach (var r in balanceResult.Rows)
                    {
                        table.Cell().Element(BodyCell).Text(r.Numero);
                        table.Cell().Element(BodyCell).Text(r.Libelle);
                        table.Cell().Element(BodyCell).AlignRight().Text(Money(r.TotalDebit));
                        table.Cell().Element(BodyCell).AlignRight().Text(Money(r.TotalCredit));
                        table.Cell().Element(BodyCell).AlignRight().Text(Money(r.SoldeDebiteur));
                        table.Cell().Element(BodyCell).AlignRight().Text(Money(r.SoldeCrediteur));
                    }
                    // The totals come from the result's own fields, not from re-summing the rows.
                    // The label spans two columns so the four amounts sit under the four amount
                    // headers (2 + 4 = 6).
                    table.Cell().ColumnSpan(2).Element(HeaderCell).Text(Rep("TOTAL GÉNÉRAL")).Bold();
                    table.Cell().Element(HeaderCell).AlignRight().Text(Money(balanceResult.TotalMouvementsDebit)).Bold();
                    table.Cell().Element(HeaderCell).AlignRight().Text(Money(balanceResult.TotalMouvementsCredit)).Bold();
                    table.Cell().Element(HeaderCell).AlignRight().Text(Money(balanceResult.TotalSoldesDebiteurs)).Bold();
                    table.Cell().Element(HeaderCell).AlignRight().Text(Money(balanceResult.TotalSoldesCrediteurs)).Bold();
                });
            });

    /// <summary>Compte de résultat (SYSCOHADA) : rubriques et soldes intermédiaires.</summary>
    public static void GenerateIncomeStatementPdf(IncomeStatementResult result, string periodTitle, string filePath) =>
        AccountingPdf(filePath, false, Rep("Compte de Résultat (SYSCOHADA)"), periodTitle, string.Empty, col =>
        {
            col.Item().Table(table =>
            {
                // Five columns: code, label, included accounts, amount and share of turnover.
                table.ColumnsDefinition(c => { c.ConstantColumn(40); c.RelativeColumn(3); c.RelativeColumn(1.2f); c.RelativeColumn(1.3f); c.RelativeColumn(0.8f); });
                table.Header(h =>
                {
                    foreach (var title in new[] { Rep("Code"), Rep("Rubrique / Solde Intermédiaire"), Rep("Comptes inclus") })
                        h.Cell().Element(HeaderCell).Text(title).Bold();
                    h.Cell().Element(HeaderCell).AlignRight().Text(Rep("Montant")).Bold();
                    h.Cell().Element(HeaderCell).AlignRight().Text(Rep("Part CA (%)")).Bold();
                });
                foreach (var item in result.Items)
                {
                    // A subtotal is tested first, so an item flagged as both subtotal and main
                    // result takes the subtotal background. The main result's background depends
                    // on EstBenefice, and all other rows stay white.
                    var bg = item.IsSubtotal ? "#EFF6FF" : item.IsMainResult ? (result.EstBenefice ? "#DCFCE7" : "#FEE2E2") : Colors.White;
                    var strong = item.IsSubtotal || item.IsMainResult;
                    // This local helper is declared inside the loop, so it captures the current
                    // item's bg and strong values. It adds one background-filled body cell,
                    // optionally right-aligned and bold.
                    void Cell(string text, bool right)
                    {
                        var cell = table.Cell().Background(bg).Element(BodyCell);
                        var t = (right ? cell.AlignRight() : cell).Text(text);
                        if (strong) t.Bold();
                    }
                    Cell(item.Code, false);
                    Cell(item.Libelle, false);
                    Cell(item.Comptes, false);
                    // Amounts and percentages use the item's preformatted strings rather than
                    // Money, so their formatting is decided by the result model.
                    Cell(item.FormattedMontant, true);
                    Cell(item.FormattedPartCA, true);
                }
            });
        });

    /// <summary>État de TVA de la période : TVA collectée, récupérable, crédit reporté et solde.</summary>
    public static void GenerateVatStatementPdf(VatPeriodSummary summary, string periodTitle, string filePath) =>
        AccountingPdf(filePath, false, Rep("État de TVA"), Rep("Période : ") + periodTitle, string.Empty, col =>
        {
            // The summary box is a bordered, padded column of four label/value lines drawn through
            // InfoLine.
            col.Item().Element(c => c.Border(0.5f).BorderColor(Colors.Grey.Lighten1).Padding(8)).Column(box =>
            {
                box.Spacing(3);
                InfoLine(box, Rep("TVA collectée"), summary.FormattedTvaCollectee);
                InfoLine(box, Rep("TVA récupérable"), summary.FormattedTvaRecuperable);
                InfoLine(box, Rep("Crédit de TVA reporté"), summary.FormattedCreditTvaReporte);
                // The last label is taken from summary.ResultatTitre, so the wording of the
                // balance line follows the summary rather than being fixed here.
                InfoLine(box, Rep(summary.ResultatTitre), summary.FormattedSoldeTva);
            });

            // The per-rate table is only drawn when at least one rate row exists. Because the
            // mismatch message is nested inside this block, it is not shown when RatesSummary is
            // empty, even if HasRateMismatch is set.
            if (summary.RatesSummary.Count > 0)
            {
                col.Item().PaddingTop(6).Text(Rep("Ventilation par taux")).Bold();
                col.Item().Table(table =>
                {
                    // Six columns: rate and nature, then four amount columns matching the four
                    // right-aligned headers.
                    table.ColumnsDefinition(c => { c.RelativeColumn(); c.RelativeColumn(); c.RelativeColumn(1.3f); c.RelativeColumn(1.3f); c.RelativeColumn(1.3f); c.RelativeColumn(1.3f); });
                    table.Header(h =>
                    {
                        h.Cell().Element(HeaderCell).Text(Rep("Taux")).Bold();
                        h.Cell().Element(HeaderCell).Text(Rep("Nature")).Bold();
                        foreach (var title in new[] { Rep("Ventes HT"), Rep("TVA collectée"), Rep("Achats HT"), Rep("TVA récupérable") })
                            h.Cell().Element(HeaderCell).AlignRight().Text(title).Bold();
                    });
                    foreach (var r in summary.RatesSummary)
                    {
                        table.Cell().Element(BodyCell).Text(r.FormattedTaux);
                        table.Cell().Element(BodyCell).Text(r.Nature);
                        table.Cell().Element(BodyCell).AlignRight().Text(Money(r.VentesBaseHT));
                        table.Cell().Element(BodyCell).AlignRight().Text(Money(r.VentesTvaCollectee));
                        table.Cell().Element(BodyCell).AlignRight().Text(Money(r.AchatsBaseHT));
                        table.Cell().Element(BodyCell).AlignRight().Text(Money(r.AchatsTvaRecuperable));
                    }
                });
                // The mismatch text is printed below the table in dark red.
                if (summary.HasRateMismatch)
                    col.Item().Text(summary.EcartMessage).FontColor(Colors.Red.Darken2);
            }
        });

    /// <summary>Page commune des états comptables : en-tête société, titre, période, pied paginé.</summary>
    private static void AccountingPdf(string filePath, bool landscape, string title, string subtitle, string note, Action<ColumnDescriptor> content)
    {
        // A single page template is declared. QuestPDF repeats the header and footer on each page
        // and flows the content column onto as many pages as it needs.
        Document.Create(doc =>
        {
            doc.Page(page =>
            {
                ApplyFormationWatermark(page);
                // Only the two journal reports pass true, because their nine or ten columns need
                // the wider landscape page.
                page.Size(landscape ? PageSizes.A4.Landscape() : PageSizes.A4);
                page.Margin(24);
                page.DefaultTextStyle(t => t.FontSize(8.5f));
                page.Header().Element(c => ComposeDocumentHeader(c, title, subtitle));
                page.Content().PaddingVertical(10).Column(col =>
                {
                    col.Spacing(6);
                    // The edition date is today's date. The note is appended after " | " only when
                    // it is non-empty; the income statement and the VAT statement pass an empty
                    // note, so only the date is shown for them.
                    col.Item().Text(Rep("Date d'édition : ") + AppConfig.FormatDate(DateTime.Today)
                        + (string.IsNullOrEmpty(note) ? string.Empty : " | " + note)).FontColor(Colors.Grey.Darken2);
                    // The callback runs after the date line is added, so each statement's body
                    // appears below it within the same spaced column.
                    content(col);
                });
                page.Footer().Element(ComposeDocumentFooter);
            });
        }).GeneratePdf(filePath);
    }

    /// <summary>Tableau d'écritures : une ligne par ligne d'écriture, totaux débit/crédit en bas.</summary>
    private static void JournalTable(ColumnDescriptor col, IReadOnlyList<JournalEntry> entries, bool withJournal, string totalLabel)
    {
        col.Item().Table(table =>
        {
            // This gives nine columns, or ten with the journal column.
            table.ColumnsDefinition(c =>
            {
                c.ConstantColumn(55); c.RelativeColumn(1.1f);
                // The journal column is third. The header list and the row cells insert it at the
                // same position under the same withJournal test, and all three must stay in step.
                if (withJournal) c.ConstantColumn(40);
                c.RelativeColumn(1); c.RelativeColumn(2.2f); c.ConstantColumn(55); c.RelativeColumn(1.8f); c.RelativeColumn(1.2f); c.RelativeColumn(1.1f); c.RelativeColumn(1.1f);
            });
            // The list holds only the text columns; Débit and Crédit are added separately.
            // headers.Count therefore gives the span of the total label: 7 without the journal
            // column, 8 with it.
            var headers = new List<string> { Rep("Date"), Rep("N° Écriture") };
            if (withJournal) headers.Add(Rep("Journal"));
            headers.AddRange(new[] { Rep("Pièce"), Rep("Libellé écriture"), Rep("Compte"), Rep("Libellé compte"), Rep("Tiers") });
            table.Header(h =>
            {
                foreach (var title in headers)
                    h.Cell().Element(HeaderCell).Text(title).Bold();
                h.Cell().Element(HeaderCell).AlignRight().Text(Rep("Débit")).Bold();
                h.Cell().Element(HeaderCell).AlignRight().Text(Rep("Crédit")).Bold();
            });

            // Totals are accumulated while the rows are drawn, so they cover exactly the lines
            // listed in the table.
            decimal totalD = 0, totalC = 0;
            foreach (var entry in entries)
            {
                // Every line of an entry gets its own row, and the entry's date, number, piece and
                // label are repeated on each row. An entry with no lines produces no row.
                foreach (var l in entry.Lines)
                {
                    table.Cell().Element(BodyCell).Text(AppConfig.FormatDate(entry.Date));
                    table.Cell().Element(BodyCell).Text(entry.Numero);
                    if (withJournal) table.Cell().Element(BodyCell).Text(entry.JournalCode);
                    table.Cell().Element(BodyCell).Text(entry.Piece ?? string.Empty);
                    table.Cell().Element(BodyCell).Text(entry.Libelle);
                    // When a line has no account, a dash is shown for the number. The account
                    // label then falls back to the line's own label, and finally to an empty
                    // string.
                    table.Cell().Element(BodyCell).Text(l.Account?.Numero ?? "—");
                    table.Cell().Element(BodyCell).Text(l.Account?.Libelle ?? l.Libelle ?? string.Empty);
                    table.Cell().Element(BodyCell).Text(l.TiersNom ?? string.Empty);
                    table.Cell().Element(BodyCell).AlignRight().Text(Money(l.Debit));
                    table.Cell().Element(BodyCell).AlignRight().Text(Money(l.Credit));
                    totalD += l.Debit;
                    totalC += l.Credit;
                }
            }

            // For example, with the journal column the label spans 8 columns, and the two totals
            // fill columns 9 and 10 under Débit and Crédit.
            table.Cell().ColumnSpan((uint)headers.Count).Element(HeaderCell).Text(totalLabel).Bold();
            table.Cell().Element(HeaderCell).AlignRight().Text(Money(totalD)).Bold();
            table.Cell().Element(HeaderCell).AlignRight().Text(Money(totalC)).Bold();
        });
    }
}
