/*
 * Produces an A4 cash-session report from a session reloaded with its users, movements, sales,
 * lines and payments. It first decides whether the report is an X report or a closing Z report,
 * then computes the sales, VAT, payment, cash-flow and reconciliation figures. It lays them out as
 * labelled sections on one page template. The caller may pass its own database context; a context
 * created here is disposed in the finally block. The canViewExpectedAndDiscrepancy flag hides the
 * expected cash, the discrepancies and the risk section.
 */
using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services;

public static partial class PdfExportService
{
    /// <summary>
    /// Rapport de caisse au format A4 : les mêmes chiffres que le ticket 80 mm
    /// (<see cref="GenerateZReportTicket80mmPdf"/>). Une session non clôturée, ou un rapport qui
    /// n'est pas une clôture définitive, s'imprime en rapport X.
    /// </summary>
    public static void GenerateZReportA4Pdf(CashSession session, string filePath, bool canViewExpectedAndDiscrepancy = true, bool isFinalClosure = true, AppDbContext? existingDb = null)
    {
        // Ownership of the context: one created here is disposed at the end, while one supplied by
        // the caller is left open.
        var db = existingDb ?? new AppDbContext();
        try
        {
            // The session is reloaded with its related data eager-loaded. If no row matches its
            // Id, the passed object is used with its navigation collections as they stand.
            var fullSession = db.CashSessions
                .Include(s => s.OuvertePar)
                .Include(s => s.CloturePar)
                .Include(s => s.Movements).ThenInclude(m => m.User)
                .Include(s => s.Sales).ThenInclude(s => s.Lines)
                .Include(s => s.Payments)
                .FirstOrDefault(s => s.Id == session.Id) ?? session;

            // The report is an X report when this is not a final closure or the status is not
            // "Cloturee". For example, a closed session printed with isFinalClosure false is still
            // treated as X.
            bool treatAsX = !isFinalClosure || fullSession.Statut != "Cloturee";
            // An X report recomputes the expected cash live from the database, whereas a Z report
            // uses the value stored at closing.
            decimal expectedCash = treatAsX
                ? CashRegisterService.ComputeExpectedCash(fullSession.Id, db)
                : fullSession.EspecesAttendues;

            // Cancelled and draft sales are excluded, and every sales total and the VAT breakdown
            // below are computed from this filtered list.
            var validSales = fullSession.Sales.Where(s => s.Statut != "Annulée" && s.Statut != "Brouillon").ToList();
            var vatRows = CashRegisterService.ComputeSessionVatBreakdown(validSales);
            // The reconciliation stored on the session is preferred; when parsing it yields no
            // rows, the expected non-cash figures are computed instead.
            var nonCashRows = CashRegisterService.ParseNonCashReconciliation(fullSession.DetailRapprochementNonEspeces);
            if (nonCashRows.Count == 0)
                nonCashRows = CashRegisterService.ComputeSessionNonCashExpected(fullSession.Id, db);
            var riskSummary = Mon_Gestionnaire_Pro.Services.Pos.PosRiskService.GetSessionRiskSummary(fullSession.Id, db);

            var movements = fullSession.Movements.ToList();
            var totalTTC = validSales.Sum(s => s.Total);
            var totalHT = validSales.Sum(s => s.TotalHT);
            var totalTVA = validSales.Sum(s => s.TotalTVA);
            var totalRemises = validSales.Sum(s => s.Remise);
            // Both queries are materialised with ToList and summed in memory. Only refunds whose
            // Mode is "Espèces" count toward cash refunds.
            var totalCreditNotesTTC = db.CreditNotes.Where(c => c.CashSessionId == fullSession.Id).ToList().Sum(c => c.TotalTTC);
            var totalRefundsCash = db.Refunds.Where(r => r.CashSessionId == fullSession.Id).ToList().Where(r => r.Mode == "Espèces").Sum(r => r.Montant);
            var totalEntrees = movements.Where(m => m.Type == "Entree").Sum(m => m.Montant);
            var totalSorties = movements.Where(m => m.Type == "Sortie").Sum(m => m.Montant);
            // Every mode starting with "Mobile Money" is merged into one group. The groups are
            // then ordered by descending total, so the largest payment method prints first.
            var paymentGroups = fullSession.Payments
                .GroupBy(p => p.Mode.StartsWith("Mobile Money") ? "Mobile Money" : p.Mode)
                .Select(g => new { Mode = g.Key, Total = g.Sum(p => p.Montant) })
                .OrderByDescending(g => g.Total)
                .ToList();

            // Prints one row: the label takes the remaining width and the value is right-aligned
            // in a 160-point column.
            static void Line(ColumnDescriptor col, string label, string value, bool bold = false) =>
                col.Item().Row(r =>
                {
                    r.RelativeItem().Text(label);
                    var t = r.ConstantItem(160).AlignRight().Text(value);
                    if (bold) t.Bold();
                });
            static void Section(ColumnDescriptor col, string title) =>
                col.Item().PaddingTop(8).BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten1).Text(title).Bold().FontColor(Colors.Blue.Darken3);

            Document.Create(container =>
            {
                container.Page(page =>
                {
                    ApplyFormationWatermark(page);
                    page.Size(PageSizes.A4);
                    page.Margin(30);
                    page.DefaultTextStyle(x => x.FontSize(9.5f));

                    // The title depends on the X/Z decision, and the subtitle combines the
                    // register display with the session number.
                    page.Header().Element(c => ComposeDocumentHeader(c,
                        treatAsX ? "RAPPORT X (INTERMÉDIAIRE)" : "RAPPORT Z DE CAISSE",
                        fullSession.RegisterDisplay + " • N° " + fullSession.Numero));

                    page.Content().PaddingVertical(10).Column(col =>
                    {
                        col.Spacing(2);
                        Line(col, "Caissier :", fullSession.CaissierNom);
                        Line(col, "Statut :", fullSession.Statut);
                        Line(col, "Ouverture :", $"{fullSession.DateOuverture:dd/MM/yyyy HH:mm}");
                        if (fullSession.DateCloture.HasValue)
                            Line(col, "Clôture :", $"{fullSession.DateCloture:dd/MM/yyyy HH:mm}");

                        Section(col, "ACTIVITÉ COMMERCIALE");
                        Line(col, "Nombre de ventes :", validSales.Count.ToString());
                        Line(col, "Total HT :", AppConfig.FormatAmount(totalHT));
                        Line(col, "Total TVA :", AppConfig.FormatAmount(totalTVA));
                        // Discounts and credit notes are shown only when positive, with a leading
                        // minus sign.
                        if (totalRemises > 0) Line(col, "Remises :", "-" + AppConfig.FormatAmount(totalRemises));
                        if (totalCreditNotesTTC > 0) Line(col, "Avoirs :", "-" + AppConfig.FormatAmount(totalCreditNotesTTC));
                        // Only the credit notes are subtracted from the total, not the discounts.
                        // For example, sales of 100 000 with 5 000 of credit notes print a net of
                        // 95 000.
                        Line(col, "NET TTC :", AppConfig.FormatAmount(totalTTC - totalCreditNotesTTC), true);

                        if (vatRows.Count > 0)
                        {
                            Section(col, "VENTILATION TVA");
                            foreach (var vr in vatRows)
                                Line(col, $"{vr.RateDisplay} (HT {vr.FormattedBaseHT})", vr.FormattedMontantTVA);
                        }

                        Section(col, "ENCAISSEMENTS");
                        foreach (var g in paymentGroups)
                            Line(col, g.Mode, AppConfig.FormatAmount(g.Total));

                        Section(col, "FLUX D'ESPÈCES");
                        Line(col, "Fond initial :", AppConfig.FormatAmount(fullSession.FondCaisse));
                        if (totalEntrees > 0) Line(col, "Entrées :", "+" + AppConfig.FormatAmount(totalEntrees));
                        if (totalSorties > 0) Line(col, "Sorties :", "-" + AppConfig.FormatAmount(totalSorties));
                        if (totalRefundsCash > 0) Line(col, "Remboursements espèces :", "-" + AppConfig.FormatAmount(totalRefundsCash));

                        // Expected cash is shown in both X and Z reports, while counted cash and
                        // the discrepancy are added only for Z.
                        if (canViewExpectedAndDiscrepancy)
                        {
                            Section(col, treatAsX ? "SOLDE EN COURS" : "BILAN CLÔTURE");
                            Line(col, "Espèces attendues :", AppConfig.FormatAmount(expectedCash), true);
                            if (!treatAsX)
                            {
                                Line(col, "Espèces comptées :", AppConfig.FormatAmount(fullSession.EspecesComptees), true);
                                Line(col, "ÉCART :", AppConfig.FormatAmount(fullSession.Ecart), true);
                            }
                        }

                        if (nonCashRows.Count > 0)
                        {
                            Section(col, "RAPPROCHEMENT HORS ESPÈCES");
                            // A row's discrepancy is appended only when the viewer may see
                            // discrepancies and the value is non-zero; otherwise only the observed
                            // amount is shown.
                            foreach (var nr in nonCashRows)
                                Line(col, $"{nr.Mode} ({nr.TransactionCount})",
                                    canViewExpectedAndDiscrepancy && nr.Discrepancy != 0m
                                        ? nr.FormattedObserved + " (éc. " + nr.FormattedDiscrepancy + ")"
                                        : nr.FormattedObserved);
                        }

                        // The risk section appears only for viewers allowed to see discrepancies,
                        // and only when the summary reports warnings.
                        if (canViewExpectedAndDiscrepancy && riskSummary.HasWarnings)
                        {
                            Section(col, "VIGILANCE CAISSE");
                            Line(col, "Lignes retirées :", riskSummary.LineRemovedCount.ToString());
                            Line(col, "Paniers vidés :", riskSummary.CartClearedCount.ToString());
                            Line(col, "Quantités diminuées :", riskSummary.QtyDecreasedCount.ToString());
                            Line(col, "Tiroir ouvert hors vente :", riskSummary.DrawerOpenManualCount.ToString());
                            Line(col, "Réimpressions :", riskSummary.TicketReprintCount.ToString());
                            Line(col, "Doublons de référence :", riskSummary.DuplicateRefAttemptCount.ToString());
                        }

                        // Signature lines are added only to a closing Z report.
                        if (!treatAsX)
                        {
                            col.Item().PaddingTop(30).Row(r =>
                            {
                                r.RelativeItem().Text("Signature caissier : ____________________");
                                r.RelativeItem().AlignRight().Text("Signature responsable : ____________________");
                            });
                        }
                    });

                    page.Footer().Element(ComposeDocumentFooter);
                });
            }).GeneratePdf(filePath);
        }
        finally
        {
            // The context is disposed even when loading or PDF generation throws, but only when it
            // was created in this method.
            if (existingDb == null) db.Dispose();
        }
    }
}
