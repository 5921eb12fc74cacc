/*
 * Builds a three-page A4 closing dossier PDF for one fiscal year and writes it to a file. Every
 * figure comes from results passed in, so the code only filters, formats and lays them out. Page
 * one shows the net result and the final income statement. Page two shows the asset and liability
 * lines and a trial balance. Page three lists the closing entries, summarises the first opening
 * entry and adds three signature boxes. Each page starts with the same watermark call, then sets
 * the same size, margin and base font, and ends with the same footer text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using Mon_Gestionnaire_Pro.Models;
using QuestPDF.Helpers;

namespace Mon_Gestionnaire_Pro.Services;

public static partial class PdfExportService
{
    /// <summary>
    /// Preconditions: fy, income, balance, trialBalance and both lists must be non-null, each
    /// entry's Lines must be non-null, and fy.Libelle must be non-null because page one calls
    /// ToUpper on it. Nothing is written until the whole document is composed inside GeneratePdf. A
    /// layout or I/O exception from QuestPDF propagates to the caller.
    /// </summary>
    public static void GenerateClosingDossierPdf(
        FiscalYear fy,
        IncomeStatementResult income,
        BalanceSheetResult balance,
        TrialBalanceResult trialBalance,
        List<JournalEntry> closingEntries,
        List<JournalEntry> openingEntries,
        string filePath)
    {
        // Each doc.Page call defines one page section. If content in a section is too long,
        // QuestPDF flows it onto extra physical pages that repeat that section's header and
        // footer.
        QuestPDF.Fluent.Document.Create(doc =>
        {
            // Page 1: Résultat
            doc.Page(page =>
            {
                // The same helper is called first in all three page definitions, so every page
                // gets it before size, margin and text style are set.
                ApplyFormationWatermark(page);
                page.Size(PageSizes.A4);
                page.Margin(24);
                page.DefaultTextStyle(t => t.FontSize(8.5f));

                page.Header().Column(c =>
                {
                    c.Item().Row(r =>
                    {
                        r.RelativeItem().Column(sc =>
                        {
                            sc.Item().Text(Common.AppConfig.CompanyName).FontSize(14).Bold().FontColor(Colors.Blue.Darken2);
                            // ToUpper uses the current culture. A null Libelle throws here and
                            // stops the whole export.
                            sc.Item().Text($"DOSSIER DE CLÔTURE D'EXERCICE — {fy.Libelle.ToUpper()}").FontSize(12).Bold().FontColor(Colors.Green.Darken3);
                        });
                        r.RelativeItem().AlignRight().Column(sc =>
                        {
                            sc.Item().Text($"Période : {fy.DateDebut:dd/MM/yyyy} au {fy.DateFin:dd/MM/yyyy}").FontSize(9).SemiBold();
                            // The status is a fixed string; no field of fy is read to decide it.
                            sc.Item().Text($"Statut : CLÔTURÉ").FontSize(9).Bold().FontColor(Colors.Green.Darken2);
                        });
                    });
                    c.Item().PaddingTop(4).LineHorizontal(1).LineColor(Colors.Grey.Lighten2);
                });

                page.Content().PaddingTop(8).Column(c =>
                {
                    c.Item().Background(Colors.Grey.Lighten4).Padding(6).Row(r =>
                    {
                        r.RelativeItem().Column(col =>
                        {
                            // The sign and colour come from EstBenefice, and the amount is always
                            // printed as an absolute value. For example, ResultatNet = -1 250 000
                            // with EstBenefice false prints "- " followed by FormatAmount(1250000)
                            // in dark red. The sign follows the flag, not ResultatNet itself.
                            col.Item().Text($"Résultat Net de l'exercice : {(income.EstBenefice ? "+ " : "- ")}{Common.AppConfig.FormatAmount(Math.Abs(income.ResultatNet))}").Bold().FontSize(10).FontColor(income.EstBenefice ? Colors.Green.Darken3 : Colors.Red.Darken3);
                            // A null StockFinalCloture is printed as a zero amount rather than
                            // left blank.
                            col.Item().Text($"Stock final de clôture constaté : {Common.AppConfig.FormatAmount(fy.StockFinalCloture ?? 0)}").FontSize(9);
                        });
                        r.RelativeItem().AlignRight().Column(col =>
                        {
                            col.Item().Text($"Date de clôture : {fy.DateCloture:dd/MM/yyyy HH:mm}").FontSize(8.5f);
                            // This note is static text; no renumbering is done or checked here.
                            col.Item().Text("Numérotation des écritures réinitialisée pour le nouvel exercice").FontSize(8).FontColor(Colors.Grey.Darken1);
                        });
                    });

                    c.Item().PaddingTop(8).Text("COMPTE DE RÉSULTAT DÉFINITIF").Bold().FontSize(9.5f).FontColor(Colors.Blue.Darken3);
                    c.Item().PaddingTop(3).Table(table =>
                    {
                        table.ColumnsDefinition(cols =>
                        {
                            // Widths are in points. On A4 (about 595 wide) minus 24-point margins
                            // on both sides, about 547 remain. The three fixed columns take 265,
                            // so the Rubrique column gets about 282.
                            cols.ConstantColumn(55);
                            cols.RelativeColumn();
                            cols.ConstantColumn(100);
                            cols.ConstantColumn(110);
                        });

                        table.Header(h =>
                        {
                            h.Cell().Background(Colors.Grey.Lighten3).Padding(3).Text("Code").Bold();
                            h.Cell().Background(Colors.Grey.Lighten3).Padding(3).Text("Rubrique").Bold();
                            h.Cell().Background(Colors.Grey.Lighten3).Padding(3).Text("Comptes").Bold();
                            h.Cell().Background(Colors.Grey.Lighten3).Padding(3).AlignRight().Text("Montant (FCFA)").Bold();
                        });

                        // Cells fill the four columns left to right, so each item must add exactly
                        // four cells. One cell more or less would shift every following row out of
                        // its columns.
                        foreach (var x in income.Items)
                        {
                            // An item that is either a subtotal or the main result gets bold text
                            // in both the label and amount cells.
                            bool hl = x.IsSubtotal || x.IsMainResult;
                            // When both flags are set, the main-result green wins over the
                            // subtotal blue.
                            var bgColor = x.IsMainResult ? Colors.Green.Lighten5 : (x.IsSubtotal ? Colors.Blue.Lighten5 : Colors.White);
                            
                            table.Cell().Background(bgColor).Padding(2).Text(x.Code);
                            var tLib = table.Cell().Background(bgColor).Padding(2).Text(x.Libelle);
                            if (hl) tLib.Bold();
                            table.Cell().Background(bgColor).Padding(2).Text(x.Comptes).FontSize(7.5f).FontColor(Colors.Grey.Darken1);
                            // FormattedMontant is printed as given; no sign or zero handling is
                            // applied here.
                            var tMont = table.Cell().Background(bgColor).Padding(2).AlignRight().Text(x.FormattedMontant);
                            if (hl) tMont.Bold();
                        }
                    });
                });

                page.Footer().Row(r =>
                {
                    r.RelativeItem().Text("Dossier officiel de clôture — " + Common.AppConfig.CompanyName).FontSize(8).FontColor(Colors.Grey.Darken1);
                    r.RelativeItem().AlignRight().Text("Page 1/3").FontSize(8).FontColor(Colors.Grey.Darken1);
                });
            });

            // Page 2: Bilan
            doc.Page(page =>
            {
                ApplyFormationWatermark(page);
                page.Size(PageSizes.A4);
                page.Margin(24);
                page.DefaultTextStyle(t => t.FontSize(8.5f));

                page.Header().Column(c =>
                {
                    c.Item().Text($"BILAN ET BALANCE APRÈS CLÔTURE — {fy.Libelle}").FontSize(11).Bold().FontColor(Colors.Blue.Darken2);
                    c.Item().PaddingTop(3).LineHorizontal(1).LineColor(Colors.Grey.Lighten2);
                });

                page.Content().PaddingTop(8).Column(c =>
                {
                    // Assets and liabilities sit side by side in two equal-width relative columns.
                    // The 4-point paddings leave an 8-point gap between them.
                    c.Item().Row(row =>
                    {
                        row.RelativeItem().PaddingRight(4).Column(col =>
                        {
                            col.Item().Background(Colors.Blue.Darken2).Padding(3).Text("ACTIF").Bold().FontSize(8.5f).FontColor(Colors.White);
                            // Lines with a zero net amount are skipped unless they are totals. A
                            // total of 0 is still printed so the column always shows its totals.
                            foreach (var l in balance.ActifLines.Where(l => l.MontantNet != 0 || l.IsTotal))
                            {
                                col.Item().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3).Padding(2).Row(r =>
                                {
                                    r.RelativeItem().Text(l.Rubrique).FontSize(7.5f);
                                    r.RelativeItem().AlignRight().Text(l.FormattedNet).FontSize(7.5f);
                                });
                            }
                        });
                        row.RelativeItem().PaddingLeft(4).Column(col =>
                        {
                            col.Item().Background(Colors.Green.Darken2).Padding(3).Text("PASSIF").Bold().FontSize(8.5f).FontColor(Colors.White);
                            // Same filter as the asset column, so both sides follow the same rule
                            // for zero lines.
                            foreach (var l in balance.PassifLines.Where(l => l.MontantNet != 0 || l.IsTotal))
                            {
                                col.Item().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3).Padding(2).Row(r =>
                                {
                                    r.RelativeItem().Text(l.Rubrique).FontSize(7.5f);
                                    r.RelativeItem().AlignRight().Text(l.FormattedNet).FontSize(7.5f);
                                });
                            }
                        });
                    });

                    // The class range in this heading is not applied by the code; the rows are
                    // whatever trialBalance.Lines contains.
                    c.Item().PaddingTop(10).Text("BALANCE APRÈS CLÔTURE (Classes 1 à 5)").Bold().FontSize(9).FontColor(Colors.Blue.Darken3);
                    c.Item().PaddingTop(3).Table(table =>
                    {
                        table.ColumnsDefinition(cols =>
                        {
                            cols.ConstantColumn(50); // N°
                            cols.RelativeColumn();   // Intitulé
                            cols.ConstantColumn(90);  // Solde Debiteur
                            cols.ConstantColumn(90);  // Solde Crediteur
                        });

                        table.Header(h =>
                        {
                            h.Cell().Background(Colors.Grey.Lighten3).Padding(2).Text("N°").Bold();
                            h.Cell().Background(Colors.Grey.Lighten3).Padding(2).Text("Intitulé du compte").Bold();
                            h.Cell().Background(Colors.Grey.Lighten3).Padding(2).AlignRight().Text("Solde Débiteur").Bold();
                            h.Cell().Background(Colors.Grey.Lighten3).Padding(2).AlignRight().Text("Solde Créditeur").Bold();
                        });

                        // Only accounts with a non-zero debit or credit balance are kept, and at
                        // most the first 25 in list order. For example, 40 such accounts print 25
                        // rows and silently drop the other 15.
                        foreach (var r in trialBalance.Lines.Where(x => x.SoldeDebiteur != 0 || x.SoldeCrediteur != 0).Take(25))
                        {
                            table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3).Padding(2).Text(r.Numero).FontSize(7.5f);
                            table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3).Padding(2).Text(r.Libelle).FontSize(7.5f);
                            // Only strictly positive balances are formatted. Zero or negative
                            // values show a dash, so a row's other column shows a dash too.
                            table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3).Padding(2).AlignRight().Text(r.SoldeDebiteur > 0 ? Common.AppConfig.FormatAmount(r.SoldeDebiteur) : "—").FontSize(7.5f);
                            table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3).Padding(2).AlignRight().Text(r.SoldeCrediteur > 0 ? Common.AppConfig.FormatAmount(r.SoldeCrediteur) : "—").FontSize(7.5f);
                        }
                    });
                });

                page.Footer().Row(r =>
                {
                    r.RelativeItem().Text("Dossier officiel de clôture — " + Common.AppConfig.CompanyName).FontSize(8).FontColor(Colors.Grey.Darken1);
                    r.RelativeItem().AlignRight().Text("Page 2/3").FontSize(8).FontColor(Colors.Grey.Darken1);
                });
            });

            // Page 3: Écritures et Signatures
            doc.Page(page =>
            {
                ApplyFormationWatermark(page);
                page.Size(PageSizes.A4);
                page.Margin(24);
                page.DefaultTextStyle(t => t.FontSize(8.5f));

                page.Header().Column(c =>
                {
                    c.Item().Text($"ÉCRITURES DE CLÔTURE & SIGNATURES — {fy.Libelle}").FontSize(11).Bold().FontColor(Colors.Blue.Darken2);
                    c.Item().PaddingTop(3).LineHorizontal(1).LineColor(Colors.Grey.Lighten2);
                });

                page.Content().PaddingTop(6).Column(c =>
                {
                    c.Item().Text("1. ÉCRITURES DE CLÔTURE (Journal OD)").Bold().FontSize(9).FontColor(Colors.Blue.Darken3);
                    // Each closing entry becomes a bordered box: a header row with number, date,
                    // label and total, then one indented row per line. An empty closingEntries
                    // list leaves only the section title.
                    foreach (var e in closingEntries)
                    {
                        c.Item().PaddingTop(3).Border(0.5f).BorderColor(Colors.Grey.Lighten2).Padding(4).Column(ec =>
                        {
                            ec.Item().Row(r =>
                            {
                                // The two halves of the header row share the width equally, so a
                                // long label wraps instead of pushing the total out.
                                r.RelativeItem().Text($"{e.Numero} | {e.Date:dd/MM/yyyy} — {e.Libelle}").Bold().FontSize(8);
                                r.RelativeItem().AlignRight().Text($"Total: {e.FormattedTotal}").Bold().FontSize(8);
                            });
                            foreach (var l in e.Lines)
                            {
                                ec.Item().PaddingLeft(10).Row(r =>
                                {
                                    // A line whose Account is null shows a dash instead of
                                    // throwing.
                                    r.ConstantItem(50).Text(l.Account?.Numero ?? "—").FontSize(7.5f);
                                    r.RelativeItem().Text(l.Libelle).FontSize(7.5f);
                                    // Unlike the trial balance, a zero debit or credit is left
                                    // blank here, not shown as a dash.
                                    r.ConstantItem(70).AlignRight().Text(l.Debit > 0 ? Common.AppConfig.FormatAmount(l.Debit) : "").FontSize(7.5f);
                                    r.ConstantItem(70).AlignRight().Text(l.Credit > 0 ? Common.AppConfig.FormatAmount(l.Credit) : "").FontSize(7.5f);
                                });
                            }
                        });
                    }

                    // The Count check keeps First() from throwing on an empty list. Only the first
                    // opening entry is summarised; any further entries are not shown.
                    if (openingEntries.Count > 0)
                    {
                        c.Item().PaddingTop(8).Text("2. ÉCRITURE D'À-NOUVEAUX (Journal AN - Exercice suivant)").Bold().FontSize(9).FontColor(Colors.Blue.Darken3);
                        var ao = openingEntries.First();
                        // Lines.Count counts the entry's lines, and FormattedTotal is printed as
                        // supplied.
                        c.Item().PaddingTop(2).Text($"{ao.Numero} | Date d'ouverture : {ao.Date:dd/MM/yyyy} | Lignes reportées : {ao.Lines.Count} | Total : {ao.FormattedTotal}").FontSize(8);
                    }

                    // Signatures
                    c.Item().PaddingTop(18).Text("APPROBATION ET SIGNATURES DES COMPTES").Bold().FontSize(9.5f).FontColor(Colors.Blue.Darken3);
                    // The three signature boxes share the row equally, separated by fixed spacers.
                    // In each box the 40-point top padding leaves blank room above the signature
                    // label for handwriting.
                    c.Item().PaddingTop(6).Row(r =>
                    {
                        r.RelativeItem().Border(1f).BorderColor(Colors.Grey.Lighten1).Padding(8).Column(sc =>
                        {
                            sc.Item().Text("Le Dirigeant / Gérant").Bold().FontSize(8.5f);
                            sc.Item().PaddingTop(3).Text("Date : ..............................").FontSize(7.5f).FontColor(Colors.Grey.Darken1);
                            sc.Item().PaddingTop(2).Text("Mention « Lu et approuvé » :").FontSize(7.5f).FontColor(Colors.Grey.Darken1);
                            sc.Item().PaddingTop(40).Text("Signature & Cachet :").FontSize(7.5f).FontColor(Colors.Grey.Darken2);
                        });
                        // An empty constant item acts as a 10-point spacer between boxes.
                        r.ConstantItem(10);
                        r.RelativeItem().Border(1f).BorderColor(Colors.Grey.Lighten1).Padding(8).Column(sc =>
                        {
                            sc.Item().Text("Le Responsable Financier").Bold().FontSize(8.5f);
                            sc.Item().PaddingTop(3).Text("Date : ..............................").FontSize(7.5f).FontColor(Colors.Grey.Darken1);
                            sc.Item().PaddingTop(2).Text("Mention « Certifié conforme » :").FontSize(7.5f).FontColor(Colors.Grey.Darken1);
                            sc.Item().PaddingTop(40).Text("Signature :").FontSize(7.5f).FontColor(Colors.Grey.Darken2);
                        });
                        r.ConstantItem(10);
                        r.RelativeItem().Border(1f).BorderColor(Colors.Grey.Lighten1).Padding(8).Column(sc =>
                        {
                            sc.Item().Text("L'Expert-Comptable / CAC").Bold().FontSize(8.5f);
                            sc.Item().PaddingTop(3).Text("Date : ..............................").FontSize(7.5f).FontColor(Colors.Grey.Darken1);
                            sc.Item().PaddingTop(2).Text("Visa d'attestation :").FontSize(7.5f).FontColor(Colors.Grey.Darken1);
                            sc.Item().PaddingTop(40).Text("Cachet & Signature :").FontSize(7.5f).FontColor(Colors.Grey.Darken2);
                        });
                    });
                });

                // The page numbers in the three footers are fixed strings. A section that
                // overflows repeats the same label on each extra physical page instead of a real
                // page count.
                page.Footer().Row(r =>
                {
                    r.RelativeItem().Text("Dossier officiel de clôture — " + Common.AppConfig.CompanyName).FontSize(8).FontColor(Colors.Grey.Darken1);
                    r.RelativeItem().AlignRight().Text("Page 3/3").FontSize(8).FontColor(Colors.Grey.Darken1);
                });
            });
        }).GeneratePdf(filePath);
    }
}
