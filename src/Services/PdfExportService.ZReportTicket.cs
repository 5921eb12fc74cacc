/*
 * Builds an 80 mm wide PDF ticket that summarizes one cash session as either an interim X report
 * or a closing Z report. It reloads the session with its users, movements, sales with lines and
 * payments; if no row matches, it uses the passed object as is. From that data it derives totals,
 * a VAT breakdown, non-cash reconciliation rows and risk counters. It then lays out a header, a
 * content column and a footer with QuestPDF and writes the result to filePath. A database context
 * passed in by the caller is reused and left open; otherwise one is created here and disposed at
 * the end.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services
{
    public static partial class PdfExportService
    {
            /// <summary>
            /// isXReport forces the X layout, but a session that is not closed is printed as X
            /// anyway. existingDb lets the caller share its context, and the caller keeps ownership
            /// of it.
            /// </summary>
            public static void GenerateZReportTicket80mmPdf(CashSession session, string filePath, bool canViewExpectedAndDiscrepancy = true, bool isXReport = false, AppDbContext? existingDb = null)
            {
                // The context is owned here only when none was supplied. The finally block relies
                // on this to decide whether to dispose it.
                var db = existingDb ?? new AppDbContext();
                try
                {
                // Related data is eager-loaded so the later in-memory filters and sums see
                // populated collections. If no row has this Id, the caller's session object is
                // used with whatever collections it already holds.
                var fullSession = db.CashSessions
                    .Include(s => s.OuvertePar)
                    .Include(s => s.CloturePar)
                    .Include(s => s.Movements).ThenInclude(m => m.User)
                    .Include(s => s.Sales).ThenInclude(s => s.Lines)
                    .Include(s => s.Payments)
                    .FirstOrDefault(s => s.Id == session.Id) ?? session;

                // Any Statut other than exactly "Cloturee" makes this an X report, even when
                // isXReport is false. For example, printing an open session as a Z still titles it
                // "RAPPORT X".
                bool treatAsX = isXReport || fullSession.Statut != "Cloturee";
                // An X report computes expected cash live from the database. A closed Z report
                // reuses the stored EspecesAttendues, so it reproduces the figures recorded at
                // closing.
                decimal expectedCashLive = treatAsX
                    ? CashRegisterService.ComputeExpectedCash(fullSession.Id, db)
                    : fullSession.EspecesAttendues;

                // Cancelled and draft sales are dropped. This filtered list drives the sale count,
                // every total and the VAT breakdown.
                var validSales = fullSession.Sales.Where(s => s.Statut != "Annulée" && s.Statut != "Brouillon").ToList();
                var vatRows80 = CashRegisterService.ComputeSessionVatBreakdown(validSales);
                // The reconciliation stored on the session is tried first. If parsing yields no
                // rows, the expected non-cash amounts are computed from the database instead.
                var nonCashRows80 = CashRegisterService.ParseNonCashReconciliation(fullSession.DetailRapprochementNonEspeces);
                if (nonCashRows80.Count == 0)
                {
                    nonCashRows80 = CashRegisterService.ComputeSessionNonCashExpected(fullSession.Id, db);
                }

                // These counters are printed only when the caller may see discrepancies and the
                // summary reports warnings.
                var riskSummary80 = Mon_Gestionnaire_Pro.Services.Pos.PosRiskService.GetSessionRiskSummary(fullSession.Id, db);

                var payments = fullSession.Payments.ToList();
                var movements = fullSession.Movements.ToList();

                var salesCount = validSales.Count;
                // These sums feed the commercial block. NET TTC later subtracts credit notes, so
                // 120 000 in sales with 20 000 in credit notes prints 100 000.
                var totalTTC = validSales.Sum(s => s.Total);
                var totalHT = validSales.Sum(s => s.TotalHT);
                var totalTVA = validSales.Sum(s => s.TotalTVA);
                var totalRemises = validSales.Sum(s => s.Remise);

                // Credit notes and refunds are queried by CashSessionId rather than through
                // session navigations, so they are fetched even though the Include chain does not
                // load them.
                var creditNotes = db.CreditNotes.Where(c => c.CashSessionId == fullSession.Id).ToList();
                var refunds = db.Refunds.Where(r => r.CashSessionId == fullSession.Id).ToList();

                var totalCreditNotesTTC = creditNotes.Sum(c => c.TotalTTC);
                // Only refunds whose Mode is exactly "Espèces" count toward cash outflow. Refunds
                // in any other mode do not appear on this ticket.
                var totalRefundsCash = refunds.Where(r => r.Mode == "Espèces").Sum(r => r.Montant);

                // Only movements of type "Entree" or "Sortie" are summed; movements of any other
                // type are ignored.
                var totalEntrees = movements.Where(m => m.Type == "Entree").Sum(m => m.Montant);
                var totalSorties = movements.Where(m => m.Type == "Sortie").Sum(m => m.Montant);

                // Any mode starting with "Mobile Money" is merged into one row. For example,
                // "Mobile Money A" at 5 000 and "Mobile Money B" at 3 000 print as a single
                // "Mobile Money" row of 8 000. Rows are ordered by descending total.
                var paymentGroups = payments
                    .GroupBy(p => p.Mode.StartsWith("Mobile Money") ? "Mobile Money" : p.Mode)
                    .Select(g => new { Mode = g.Key, Total = g.Sum(p => p.Montant) })
                    .OrderByDescending(g => g.Total)
                    .ToList();

                Document document = Document.Create(container =>
                {
                    container.Page(page =>
                    {
                        ApplyFormationWatermark(page);
                        // The page is a fixed 80 × 260 mm, sized for a receipt printer roll rather
                        // than a standard sheet.
                        page.Size(80, 260, Unit.Millimetre);
                        page.Margin(4, Unit.Millimetre);
                        page.PageColor(Colors.White);
                        page.DefaultTextStyle(x => x.FontSize(8.0f));

                        page.Header().Column(col =>
                        {
                            col.Item().AlignCenter().Text(AppConfig.CompanyName).FontSize(11).Bold();
                            // The title follows treatAsX, so it reflects the session status and
                            // not only the isXReport flag.
                            col.Item().AlignCenter().Text(treatAsX ? "RAPPORT X (INTERMÉDIAIRE)" : "RAPPORT Z DE CAISSE").FontSize(10).SemiBold();
                            col.Item().AlignCenter().Text(fullSession.RegisterDisplay + " • N° " + fullSession.Numero).FontSize(8.5f);

                            col.Item().PaddingTop(2).LineHorizontal(0.5f).LineColor(Colors.Black);

                            col.Item().PaddingTop(2).Row(r =>
                            {
                                r.RelativeItem().Text("Caissier : " + fullSession.CaissierNom).FontSize(7.5f);
                                r.RelativeItem().AlignRight().Text("Statut : " + fullSession.Statut).FontSize(7.5f).Bold();
                            });

                            col.Item().Text($"Ouverture : {fullSession.DateOuverture:dd/MM/yy HH:mm}").FontSize(7.0f);
                            // The closing time line is printed only when DateCloture is set, so an
                            // open session shows only its opening time.
                            if (fullSession.DateCloture.HasValue)
                            {
                                col.Item().Text($"Clôture : {fullSession.DateCloture:dd/MM/yy HH:mm}").FontSize(7.0f);
                            }

                            col.Item().PaddingTop(2).LineHorizontal(0.5f).LineColor(Colors.Black);
                        });

                        page.Content().PaddingVertical(3).Column(col =>
                        {
                            col.Item().Text("ACTIVITÉ COMMERCIALE").Bold().FontSize(8.5f);
                            col.Item().Row(r => { r.RelativeItem().Text("Nb ventes :"); r.RelativeItem().AlignRight().Text($"{salesCount}").Bold(); });
                            col.Item().Row(r => { r.RelativeItem().Text("Total HT :"); r.RelativeItem().AlignRight().Text(AppConfig.FormatAmount(totalHT)); });
                            col.Item().Row(r => { r.RelativeItem().Text("Total TVA :"); r.RelativeItem().AlignRight().Text(AppConfig.FormatAmount(totalTVA)); });
                            // The discount row is hidden unless the total is positive; zero or
                            // negative totals print nothing. The credit-note row below follows the
                            // same rule.
                            if (totalRemises > 0)
                            {
                                col.Item().Row(r => { r.RelativeItem().Text("Remises :"); r.RelativeItem().AlignRight().Text("-" + AppConfig.FormatAmount(totalRemises)); });
                            }
                            if (totalCreditNotesTTC > 0)
                            {
                                col.Item().Row(r => { r.RelativeItem().Text("Avoirs :"); r.RelativeItem().AlignRight().Text("-" + AppConfig.FormatAmount(totalCreditNotesTTC)); });
                            }
                            // The net figure is sales TTC minus credit notes TTC; discounts are
                            // shown for information but are not subtracted here.
                            col.Item().Row(r => { r.RelativeItem().Text("NET TTC :").Bold(); r.RelativeItem().AlignRight().Text(AppConfig.FormatAmount(totalTTC - totalCreditNotesTTC)).Bold().FontSize(9); });

                            // The VAT section, separator included, is omitted when the breakdown
                            // returns no rows.
                            if (vatRows80.Count > 0)
                            {
                                col.Item().PaddingTop(3).LineHorizontal(0.5f).LineColor(Colors.Black);
                                col.Item().Text("VENTILATION TVA").Bold().FontSize(8.5f);
                                foreach (var vr in vatRows80)
                                {
                                    col.Item().Row(r =>
                                    {
                                        r.RelativeItem().Text($"{vr.RateDisplay} (HT {vr.FormattedBaseHT})");
                                        r.RelativeItem(0.8f).AlignRight().Text(vr.FormattedMontantTVA).Bold();
                                    });
                                }
                            }

                            col.Item().PaddingTop(3).LineHorizontal(0.5f).LineColor(Colors.Black);
                            col.Item().Text("ENCAISSEMENTS").Bold().FontSize(8.5f);
                            // Each grouped mode prints one row, largest first. With no payments,
                            // the heading prints with nothing under it.
                            foreach (var g in paymentGroups)
                            {
                                col.Item().Row(r => 
                                {
                                    r.RelativeItem().Text(g.Mode);
                                    r.RelativeItem().AlignRight().Text(AppConfig.FormatAmount(g.Total)).Bold();
                                });
                            }

                            col.Item().PaddingTop(3).LineHorizontal(0.5f).LineColor(Colors.Black);
                            col.Item().Text("FLUX D'ESPÈCES").Bold().FontSize(8.5f);
                            
                            // This block lists the cash components but prints no computed total.
                            // The balance shown further down comes from expectedCashLive.
                            col.Item().Row(r => { r.RelativeItem().Text("Fond initial :"); r.RelativeItem().AlignRight().Text(AppConfig.FormatAmount(fullSession.FondCaisse)); });
                            if (totalEntrees > 0)
                            {
                                col.Item().Row(r => { r.RelativeItem().Text("Entrées :"); r.RelativeItem().AlignRight().Text("+" + AppConfig.FormatAmount(totalEntrees)); });
                            }
                            if (totalSorties > 0)
                            {
                                col.Item().Row(r => { r.RelativeItem().Text("Sorties :"); r.RelativeItem().AlignRight().Text("-" + AppConfig.FormatAmount(totalSorties)); });
                            }
                            if (totalRefundsCash > 0)
                            {
                                col.Item().Row(r => { r.RelativeItem().Text("Remb. espèces :"); r.RelativeItem().AlignRight().Text("-" + AppConfig.FormatAmount(totalRefundsCash)); });
                            }

                            // This permission flag hides the expected, counted and discrepancy
                            // figures. It also controls the discrepancy suffix on non-cash rows
                            // and the whole vigilance block.
                            if (canViewExpectedAndDiscrepancy)
                            {
                                col.Item().PaddingTop(3).LineHorizontal(0.5f).LineColor(Colors.Black);
                                col.Item().Text(treatAsX ? "SOLDE EN COURS" : "BILAN CLÔTURE").Bold().FontSize(8.5f);
                                col.Item().Row(r => { r.RelativeItem().Text("Attendues :"); r.RelativeItem().AlignRight().Text(AppConfig.FormatAmount(expectedCashLive)).Bold(); });
                                // Counted cash and the discrepancy appear only on a Z report, and
                                // both use the stored session values without recomputing them.
                                if (!treatAsX)
                                {
                                    col.Item().Row(r => { r.RelativeItem().Text("Comptées :"); r.RelativeItem().AlignRight().Text(AppConfig.FormatAmount(fullSession.EspecesComptees)).Bold(); });
                                    col.Item().Row(r => { r.RelativeItem().Text("ÉCART :").Bold(); r.RelativeItem().AlignRight().Text(AppConfig.FormatAmount(fullSession.Ecart)).Bold().FontSize(9); });
                                }
                            }

                            if (nonCashRows80.Count > 0)
                            {
                                col.Item().PaddingTop(3).LineHorizontal(0.5f).LineColor(Colors.Black);
                                col.Item().Text("RAPPROCHEMENT HORS ESPÈCES").Bold().FontSize(8.5f);
                                foreach (var nr in nonCashRows80)
                                {
                                    col.Item().Row(r =>
                                    {
                                        // The number in parentheses is the row's TransactionCount.
                                        r.RelativeItem(1.2f).Text($"{nr.Mode} ({nr.TransactionCount})");
                                        // The discrepancy is appended only when the user may see
                                        // it and it is non-zero. The row then reads as the
                                        // observed text followed by "(éc." and the discrepancy
                                        // text.
                                        var objSummary = canViewExpectedAndDiscrepancy && nr.Discrepancy != 0m
                                            ? nr.FormattedObserved + " (éc. " + nr.FormattedDiscrepancy + ")"
                                            : nr.FormattedObserved;
                                        r.RelativeItem().AlignRight().Text(objSummary).Bold();
                                    });
                                }
                            }

                            if (canViewExpectedAndDiscrepancy && riskSummary80.HasWarnings)
                            {
                                col.Item().PaddingTop(3).LineHorizontal(0.5f).LineColor(Colors.Black);
                                col.Item().Text("VIGILANCE CAISSE").Bold().FontSize(8.5f);
                                // This local helper adds one label and count row to the current
                                // column. Once any warning exists, all six counters print,
                                // including those at zero.
                                void sig(string label, int count) =>
                                    col.Item().Row(r => { r.RelativeItem().Text(label); r.RelativeItem().AlignRight().Text(count.ToString()).Bold(); });
                                sig("Lignes retirées :", riskSummary80.LineRemovedCount);
                                sig("Paniers vidés :", riskSummary80.CartClearedCount);
                                sig("Qtés diminuées :", riskSummary80.QtyDecreasedCount);
                                sig("Tiroir hors vente :", riskSummary80.DrawerOpenManualCount);
                                sig("Réimpressions :", riskSummary80.TicketReprintCount);
                                sig("Doublons réf. :", riskSummary80.DuplicateRefAttemptCount);
                            }
                        });

                        page.Footer().Column(col =>
                        {
                            col.Item().LineHorizontal(0.5f).LineColor(Colors.Black);
                            // The footer timestamp is the local time of printing, not a session
                            // date, so reprints of the same session differ here.
                            col.Item().PaddingTop(2).AlignCenter().Text($"{(treatAsX ? "Fin du rapport X" : "Fin du rapport Z")} • {DateTime.Now:dd/MM/yy HH:mm}").FontSize(7).FontColor(Colors.Grey.Darken2);
                        });
                    });
                });

                // Nothing reaches the file until this call. If generation throws, the exception
                // propagates and the finally block still disposes a context owned here.
                document.GeneratePdf(filePath);
                }
                finally
                {
                    // A context supplied by the caller is never disposed here, so the caller can
                    // keep using it after the ticket is generated.
                    if (existingDb == null) db.Dispose();
                }
            }
    }
}
