/*
 * Renders a training-scenario dossier to a PDF with QuestPDF, using one page definition whose
 * content column flows over as many pages as needed. The dossier's operations are shown twice:
 * first as a one-line summary each, then with the entry lines each one generated. The combined
 * journal feeds three views: the general journal, a ledger grouped by account, and the totals line
 * under the journal. Balance rows and the four statement collections come ready-made from the
 * dossier and are only laid out here. Shared helpers such as EntryTable, ValHeadCell and
 * StatementTable supply the repeated table styling.
 */
using System;
using System.Linq;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Services.Validation;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Mon_Gestionnaire_Pro.Services;

public static partial class PdfExportService
{
    /// <summary>
    /// Builds the whole document in one pass and writes it to filePath only at the end. The dossier
    /// and its Operations, Journal and Balance collections are enumerated directly, so they must be
    /// non-null.
    /// </summary>
    public static void GenerateScenarioDossierPdf(ScenarioDossier dossier, string filePath)
    {
        Document.Create(container => container.Page(page =>
        {
            ValidationPage(page, "Scénario de démonstration comptable",
                dossier.Company + " — " + dossier.FiscalYear + " — base de formation", true);
            page.Content().PaddingVertical(8).Column(col =>
            {
                col.Spacing(5);
                col.Item().Background(Colors.Orange.Lighten4).Padding(7)
                    .Text("Document à valider par un expert-comptable. Ces opérations fictives ont été créées dans la base de formation par les services réels du logiciel : les écritures ci-dessous sont celles qu'il génère en exploitation.").SemiBold();

                ValSectionTitle(col, "1. Liste des opérations");
                // Only TotalDebit is printed, as the amount on both sides. An unbalanced operation
                // is flagged only in section 2.
                foreach (var op in dossier.Operations)
                    col.Item().Text($"{op.Number}. {op.Title} — {op.EntryCount} écriture(s), {AppConfig.FormatAmount(op.TotalDebit)} au débit et au crédit");

                ValSectionTitle(col, "2. Écriture générée par chaque opération");
                foreach (var operation in dossier.Operations)
                {
                    // ShowEntire keeps an operation's title, description and entries together on
                    // one page. If the block does not fit in the space left, it moves to the next
                    // page.
                    col.Item().PaddingTop(8).ShowEntire().Column(block =>
                    {
                        block.Item().Text($"Opération {operation.Number} — {operation.Title}").FontSize(10.5f).Bold();
                        block.Item().Text(operation.Description).FontSize(8.5f).FontColor(Colors.Grey.Darken2);
                        if (operation.Lines.Count == 0)
                        {
                            block.Item().PaddingTop(2).Text("Aucune écriture générée par cette opération.").Italic();
                            // This return leaves only the block lambda, so the table and totals
                            // are skipped for this operation. The foreach goes on with the next
                            // operation.
                            return;
                        }

                        // Dates are omitted here, because the lines are already grouped under
                        // their operation.
                        block.Item().PaddingTop(3).Element(c => EntryTable(c, operation.Lines, withDate: false));
                        block.Item().AlignRight().PaddingTop(2).Text(
                            $"Total débit : {AppConfig.FormatAmount(operation.TotalDebit)} — total crédit : {AppConfig.FormatAmount(operation.TotalCredit)} — {(operation.IsBalanced ? "équilibrée" : "DÉSÉQUILIBRÉE")}").FontSize(8.5f).SemiBold();
                    });
                }

                // Each of the later sections starts on a new page.
                col.Item().PageBreak();
                ValSectionTitle(col, "3. Journal général");
                col.Item().Element(c => EntryTable(c, dossier.Journal, withDate: true));
                // The totals are summed straight from the journal lines, so they do not depend on
                // the per-operation totals.
                col.Item().AlignRight().Text($"Total débit : {AppConfig.FormatAmount(dossier.Journal.Sum(l => l.Debit))} — total crédit : {AppConfig.FormatAmount(dossier.Journal.Sum(l => l.Credit))}").SemiBold();

                col.Item().PageBreak();
                ValSectionTitle(col, "4. Grand livre");
                // Grouping uses both the account number and its label, so one number with two
                // labels gives two ledger blocks. The ordinal sort compares characters, so "401"
                // comes before "5".
                var groups = dossier.Journal.GroupBy(l => (l.Compte, l.LibelleCompte)).OrderBy(g => g.Key.Compte, StringComparer.Ordinal);
                foreach (var group in groups)
                {
                    var debit = group.Sum(l => l.Debit);
                    var credit = group.Sum(l => l.Credit);
                    // EnsureSpace moves the block to a new page only when little room is left.
                    // Unlike ShowEntire, it still lets a long account table split across pages.
                    col.Item().PaddingTop(6).EnsureSpace().Column(block =>
                    {
                        block.Item().Row(r =>
                        {
                            r.RelativeItem(2).Text($"{group.Key.Compte} — {group.Key.LibelleCompte}").SemiBold();
                            // The balance is shown on the heavier side. For example, a debit of
                            // 1200 and a credit of 500 give "Solde 700 débiteur". Equal totals
                            // show zero as débiteur, because of the >=.
                            r.RelativeItem().AlignRight().Text($"Solde {AppConfig.FormatAmount(Math.Abs(debit - credit))} {(debit >= credit ? "débiteur" : "créditeur")}").SemiBold();
                        });
                        block.Item().Element(c => EntryTable(c, group.ToList(), withDate: true));
                    });
                }

                col.Item().PageBreak();
                ValSectionTitle(col, "5. Balance");
                col.Item().Table(table =>
                {
                    // There are six columns, matching the six header cells and the six cells added
                    // per row. Each row must add exactly six cells to keep the grid aligned.
                    table.ColumnsDefinition(c => { c.ConstantColumn(60); c.RelativeColumn(); c.ConstantColumn(90); c.ConstantColumn(90); c.ConstantColumn(90); c.ConstantColumn(90); });
                    table.Header(h =>
                    {
                        h.Cell().Element(ValHeadCell).Text("Compte").SemiBold();
                        h.Cell().Element(ValHeadCell).Text("Libellé").SemiBold();
                        h.Cell().Element(ValHeadCell).AlignRight().Text("Total débit").SemiBold();
                        h.Cell().Element(ValHeadCell).AlignRight().Text("Total crédit").SemiBold();
                        h.Cell().Element(ValHeadCell).AlignRight().Text("Solde débiteur").SemiBold();
                        h.Cell().Element(ValHeadCell).AlignRight().Text("Solde créditeur").SemiBold();
                    });
                    foreach (var b in dossier.Balance)
                    {
                        table.Cell().Element(ValBodyCell).Text(b.Compte);
                        table.Cell().Element(ValBodyCell).Text(b.Libelle);
                        table.Cell().Element(ValBodyCell).AlignRight().Text(ValAmt(b.Debit));
                        table.Cell().Element(ValBodyCell).AlignRight().Text(ValAmt(b.Credit));
                        table.Cell().Element(ValBodyCell).AlignRight().Text(ValAmt(b.SoldeDebiteur));
                        table.Cell().Element(ValBodyCell).AlignRight().Text(ValAmt(b.SoldeCrediteur));
                    }

                    // Spanning two columns covers Compte and Libellé, so the four sums land under
                    // their amount columns.
                    table.Cell().ColumnSpan(2).Element(ValHeadCell).Text("Totaux").SemiBold();
                    table.Cell().Element(ValHeadCell).AlignRight().Text(ValAmt(dossier.Balance.Sum(r => r.Debit))).SemiBold();
                    table.Cell().Element(ValHeadCell).AlignRight().Text(ValAmt(dossier.Balance.Sum(r => r.Credit))).SemiBold();
                    table.Cell().Element(ValHeadCell).AlignRight().Text(ValAmt(dossier.Balance.Sum(r => r.SoldeDebiteur))).SemiBold();
                    table.Cell().Element(ValHeadCell).AlignRight().Text(ValAmt(dossier.Balance.Sum(r => r.SoldeCrediteur))).SemiBold();
                });

                col.Item().PageBreak();
                // This note applies to all four statements below it, which each build their own
                // titled table.
                col.Item().Text("Les états ci-dessous sont arrêtés juste avant la clôture de l'exercice : les comptes de charges et de produits ne sont pas encore soldés.").FontSize(8.5f).FontColor(Colors.Grey.Darken2);
                StatementTable(col, "6. Compte de résultat", dossier.IncomeStatement);
                StatementTable(col, "7. Bilan — actif", dossier.Assets);
                StatementTable(col, "8. Bilan — passif", dossier.Liabilities);
                StatementTable(col, "9. État de TVA du mois", dossier.Vat);
            });
        })).GeneratePdf(filePath);
    }
}
