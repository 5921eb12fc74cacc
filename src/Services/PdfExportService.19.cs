/*
 * Builds a one-page-flow cash register report (X reading while the session is open, Z report once
 * it is closed) and writes it as a PDF with QuestPDF. All data is loaded and aggregated up front:
 * sales, credit notes, payments, movements and refunds for the session become totals, VAT rows,
 * payment groups and an expected cash figure. The document lambda then only formats those values
 * into numbered sections. Expected-versus-observed columns, section 4 and section 6 appear only
 * when the caller grants that view. ParseCoupure turns denomination labels from the stored cash
 * count into values for ordering and totals.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using Mon_Gestionnaire_Pro.Common;
using Pdf = QuestPDF.Fluent.Document;
using static QuestPDF.Fluent.Document;
using System.Globalization;
using static QuestPDF.Helpers.Colors;

namespace Mon_Gestionnaire_Pro.Services;

public static partial class PdfExportService
{
    /// <summary>
    /// Writes the report for one session to filePath. When canViewExpectedAndDiscrepancy is false,
    /// every expected-cash and discrepancy figure is left out, and the payment table shrinks from
    /// five columns to three.
    /// </summary>
    public static void GenerateCashSessionPdf(CashSession session, string filePath, bool canViewExpectedAndDiscrepancy)
    {
        // The shared application context supplies every repository used below, plus the database
        // path for the risk query.
        var app = Mon_Gestionnaire_Pro.Common.AppContext.Current;
        // Both names point to the same object, so session and fullSession can be used
        // interchangeably below.
        var fullSession = session;
        // Convert.ToString makes the check work whether Statut is a string or an enum; only a
        // status reading "Ouverte" (any case) gives an X report, and every other status gives a Z
        // report.
        var treatAsX = string.Equals(Convert.ToString(fullSession.Statut), "Ouverte", StringComparison.OrdinalIgnoreCase);
        // Sales, movements and credit notes are fetched per session, but payments and refunds come
        // back in full and are filtered in memory further down.
        var sales = app.Sales.GetBySession(session.Id);
        var payments = app.Payments.GetAll();
        var movements = app.CashMovements.GetBySession(session.Id);
        var refunds = app.Refunds.GetAll();
        var riskSummary = Mon_Gestionnaire_Pro.Services.Pos.PosSessionRiskQueryService
            .Summarize(Mon_Gestionnaire_Pro.Services.Pos.PosSessionRiskQueryService.BuildDetailed(app.DbPath, session.Id));
        var creditNotes = app.CreditNotes.GetBySession(session.Id);

// ── Totaux ventes brutes ─────────────────────────────────────────────────

var salesCount       = sales.Count;
// These live totals are used only for the X report; a Z report prints the totals stored on the
// session instead.
var totalHT          = salesCount == 0 ? 0m : sales.Sum(s => s.TotalAmount);
var totalTVA         = salesCount == 0 ? 0m : sales.Sum(s => s.VatAmount);
var totalRemises     = salesCount == 0 ? 0m : sales.Sum(s => s.Discount);

// ── Avoirs (ruptures) de la session ──────────────────────────────────────

var totalCreditNotesTTC = creditNotes.Count == 0 ? 0m : creditNotes.Sum(cn => cn.TotalTTC);

// Net TTC is HT plus VAT minus AmountAttached for each sale, then minus credit notes. Example: one
// sale of 10000 HT with 1800 VAT and nothing attached, and a 2000 credit note, gives 11800 − 2000
// = 9800.
var totalTTC = (salesCount == 0 ? 0m : sales.Sum(s => s.TotalAmount + s.VatAmount - s.AmountAttached))
             - totalCreditNotesTTC;

            // ── TVA par taux ─────────────────────────────────────────────────────────

            var vatRows = (salesCount == 0 || sales.All(s => s.VatRate <= 0))
                ? new System.Collections.Generic.List<CashSessionVatRow>()
                : sales
                    .GroupBy(s => s.VatRate > 0 ? s.VatRate : 0m)
                    .Select(g => new { Rate = g.Key, Base = g.Sum(s => s.TotalAmount), Tax  = g.Sum(s => s.VatAmount) })
                    .Where(r => r.Base > 0)
                    .OrderByDescending(r => r.Rate)
                    .Select(r => new CashSessionVatRow
                    {
                        RateLabel = r.Rate == 0 ? Mon_Gestionnaire_Pro.Common.AppText.GetCurrent("PdfExport.Exonere", "Exonéré (0%)")
                                  : r.Rate == 8 ? Mon_Gestionnaire_Pro.Common.AppText.GetCurrent("PdfExport.Exports", "Exports / Hors zone (8%)")
                                  : r.Rate == 10 ? Mon_Gestionnaire_Pro.Common.AppText.GetCurrent("PdfExport.Reduit", "Réduit (10%)")
                                  : r.Rate == 13 ? Mon_Gestionnaire_Pro.Common.AppText.GetCurrent("PdfExport.Reduit2", "Réduit (13%)")
                                  : $"{(Mon_Gestionnaire_Pro.Common.AppText.GetCurrent("PdfExport.Taux", "Taux"))} {r.Rate:0.##}%",
                        Base      = r.Base,
                        Tax       = r.Tax,
                        Total     = r.Base + r.Tax
                    })
                    .ToList();

            // ── Encaissements par mode ───────────────────────────────────────────────

            var paymentGroups = payments
                .Where(p => p.FactureId.HasValue && sales.Any(s => s.Id == p.FactureId!.Value))
                .GroupBy(p => string.IsNullOrWhiteSpace(p.ModePaiement) ? Mon_Gestionnaire_Pro.Common.AppText.GetCurrent("PdfExport.NonSpecifie", "Non spécifié") : p.ModePaiement)
                .Select(g => new { Mode = g.Key, Amount = g.Sum(p => p.Montant) })
                .Where(x => x.Amount > 0)
                .OrderByDescending(x => x.Amount)
                .ToList();

            // The non-cash reconciliation receives the session's sales but the full payment and
            // refund lists; each returned row becomes one line of section 2b, and an empty result
            // hides that section.
            var nonCashRows = Mon_Gestionnaire_Pro.Services.CashSessionNonCashReconciliationService.BuildForPdf(
                sales,
                payments,
                refunds);

            // ── Mouvements ───────────────────────────────────────────────────────────

            var totalEntrees = movements.Where(m => m.EstEntree).Sum(m => m.Montant);
            // Movements flagged EstEntree count as entries and all others as exits, so Montant is
            // added or subtracted by flag, not by its own sign.
            var totalSorties = movements.Where(m => !m.EstEntree).Sum(m => m.Montant);

            // Remboursements d'avoirs Z
            var sessionRefunds      = refunds.Where(r => r.CashSessionId == session.Id && r.IsPaid).ToList();
            // Cash refunds are found by lowercasing the refund mode and matching either spelling
            // of "espèces"; only paid refunds of this session reach this point.
            var totalRefundsCash    = sessionRefunds.Where(r => (r.ModeRemboursement ?? "").ToLowerInvariant() is "espèces" or "especes").Sum(r => r.MontantTotalTTC);
            // Modes are grouped as stored, so two spellings of the same mode form separate groups;
            // a blank mode is grouped under the literal "Non spécifié".
            var refundByMode        = sessionRefunds
                .GroupBy(r => string.IsNullOrWhiteSpace(r.ModeRemboursement) ? "Non spécifié" : r.ModeRemboursement)
                .Select(g => new { Mode = g.Key, Amount = g.Sum(r => r.MontantTotalTTC) })
                .Where(x => x.Amount > 0)
                .OrderByDescending(x => x.Amount)
                .ToList();

            // ── Solde théorique de caisse ────────────────────────────────────────────

            var expectedCashLive = sales.Where(s => (s.MethodePaiement ?? "").ToLowerInvariant() is "espèces" or "especes").Sum(s => s.AmountReceived)
                                 + totalEntrees - totalSorties - totalRefundsCash;

            // ── Comptage des espèces ─────────────────────────────────────────────────

            Dictionary<string, int>? counting = null;
            // A missing or blank count leaves counting null, and section 5 is then skipped.
            if (!string.IsNullOrWhiteSpace(session.ComptageEspecesJson))
            {
                // Malformed JSON is swallowed, so counting stays null and the report still renders
                // without the denomination detail.
                try
                {
                    // The expected shape maps a denomination label to a note or coin count;
                    // ParseCoupure later turns the label into a value.
                    counting = System.Text.Json.JsonSerializer
                        .Deserialize<Dictionary<string, int>>(session.ComptageEspecesJson);
                }
                catch { }
            }

            // Everything inside this lambda only lays out values computed above; no data access
            // happens during rendering.
            var document = Pdf.Create(container =>
            {
                container.Page(page =>
                {
                    // The watermark is applied before the page settings, on the same page
                    // descriptor.
                    ApplyFormationWatermark(page);
                    page.Size(PageSizes.A4);
                    // Margin and font size are in QuestPDF's default unit, points.
                    page.Margin(30);
                    page.PageColor(Colors.White);
                    page.DefaultTextStyle(style => style.FontSize(10));

                    // The header holds the legal identity on the left and the report kind,
                    // register and session on the right; it is drawn on every page.
                    page.Header().Column(col =>
                    {
                        col.Item().Row(r =>
                        {
                            r.RelativeItem().Column(c =>
                            {
                                c.Item().Text("LA SYDALOR").FontSize(20).Bold().FontColor(Colors.Blue.Darken2);
                                c.Item().Text($"{AppConfig.LegalName} — SARL").FontSize(9).FontColor(Colors.Grey.Darken1);
                                c.Item().Text($"NIF : {AppConfig.TaxpayerId}").FontSize(9).FontColor(Colors.Grey.Darken1);
                            });
                            r.RelativeItem().AlignRight().Column(c =>
                            {
                                // The title and colour switch on treatAsX, so an open session can
                                // never print as a Z report.
                                c.Item().Text(treatAsX ? "RAPPORT X DE CAISSE" : "RAPPORT Z DE CAISSE").FontSize(16).Bold().FontColor(treatAsX ? Colors.Teal.Darken3 : Colors.Blue.Darken4);
                                c.Item().Text($"{fullSession.RegisterDisplay} • Session N° {fullSession.Numero}").FontSize(11).SemiBold();
                                // An open session prints a fixed "intermediate reading" line in
                                // place of its raw status.
                                c.Item().Text(treatAsX ? "Lecture intermédiaire — Session ouverte" : $"Statut : {fullSession.Statut}").FontSize(9).FontColor(treatAsX ? Colors.Green.Darken2 : Colors.Grey.Darken3);
                            });
                        });
                        col.Item().PaddingTop(8).LineHorizontal(1).LineColor(Colors.Blue.Darken3);
                    });

                    // Sections are stacked in one column and flow onto further pages as needed.
                    page.Content().PaddingVertical(14).Column(col =>
                    {
                        // Infos session
                        col.Item().Background(Colors.Grey.Lighten4).Padding(10).Row(r =>
                        {
                            // Opening details on the left and closing details on the right; for an
                            // open session the closing fields come straight from the session,
                            // whatever they hold.
                            r.RelativeItem().Column(c =>
                            {
                                c.Item().Text($"Ouverte par : {fullSession.CaissierNom}").SemiBold();
                                c.Item().Text($"Date d'ouverture : {AppConfig.FormatDateTime(fullSession.DateOuverture)}");
                            });
                            r.RelativeItem().Column(c =>
                            {
                                // The closing operator and date are printed as stored, with no
                                // check for an open session.
                                c.Item().Text($"Clôturée par : {fullSession.ClotureParNom}").SemiBold();
                                c.Item().Text($"Date de clôture : {fullSession.FormattedDateCloture}");
                            });
                        });

                        // ── Section 1 : Ventes ───────────────────────────────────────
                        col.Item().PaddingTop(12).Text("1. Synthèse de l'activité commerciale").FontSize(12).Bold().FontColor(Colors.Blue.Darken3);

                        // Two-column table: a fixed 280-point label column and a value column that
                        // takes the remaining width.
                        col.Item().PaddingTop(4).Table(t =>
                        {
                            // Each Row call below emits exactly two cells, which fills one line of
                            // this two-column grid.
                            t.ColumnsDefinition(cols => { cols.ConstantColumn(280); cols.RelativeColumn(); });

                            // Local helper for label/value lines; bold lines switch the label to
                            // dark blue semibold and the value to bold.
                            void Row(string label, string value, bool bold = false)
                            {
                                // The text descriptors are kept so that the bold styling can be
                                // added after both cells exist.
                                var labelText = t.Cell().Padding(3).Text(label).FontColor(bold ? Colors.Blue.Darken4 : Colors.Black);
                                var valueText = t.Cell().Padding(3).AlignRight().Text(value);
                                if (bold)
                                {
                                    labelText.SemiBold();
                                    valueText.Bold();
                                }
                            }

                            // The count comes from the session's SalesCount property, not from the
                            // sales list loaded above.
                            Row($"Nombre de transactions ({fullSession.SalesCount}) :", fullSession.SalesCount.ToString());
                            // For an X report the turnover is the live net TTC; for a Z report it
                            // is the stored TotalVentes. Both are rounded with RoundMoney before
                            // printing.
                            Row(treatAsX ? $"CA TTC théorique en cours :" : $"CA TTC net retenu (toutes taxes) :", $"{(treatAsX ? Mon_Gestionnaire_Pro.Common.AppConfig.RoundMoney(totalTTC) : Mon_Gestionnaire_Pro.Common.AppConfig.RoundMoney(fullSession.TotalVentes))} {Mon_Gestionnaire_Pro.Common.AppConfig.Currency}", true);

                            // The deduction line appears only on a Z report, with at least one
                            // sale and credit notes totalling more than zero.
                            if (!treatAsX && salesCount > 0 && creditNotes.Count > 0 && totalCreditNotesTTC > 0)
                            {
                                // The credit-note total is printed with a leading minus, since it
                                // has already been subtracted from the net turnover.
                                Row($"Dont ruptures ({creditNotes.Count}) déduites :",
                                    $"- {Mon_Gestionnaire_Pro.Common.AppConfig.RoundMoney(totalCreditNotesTTC)} {Mon_Gestionnaire_Pro.Common.AppConfig.Currency}");
                            }

                            // On an X report the HT and VAT labels are flagged when rounded net
                            // TTC differs from rounded HT + VAT. Example: 10000 HT, 1800 VAT and a
                            // 2000 credit note give 9800 against 11800, so both labels read "à
                            // vérifier".
                            Row(treatAsX && Mon_Gestionnaire_Pro.Common.AppConfig.RoundMoney(totalTTC) != Mon_Gestionnaire_Pro.Common.AppConfig.RoundMoney(totalHT + totalTVA) ? "CA HT (à vérifier)" : "CA HT :",
                                $"{(treatAsX ? Mon_Gestionnaire_Pro.Common.AppConfig.RoundMoney(totalHT) : Mon_Gestionnaire_Pro.Common.AppConfig.RoundMoney(fullSession.TotalHT))} {Mon_Gestionnaire_Pro.Common.AppConfig.Currency}");
                            // Same comparison as the line above, applied to the VAT label.
                            Row(treatAsX && Mon_Gestionnaire_Pro.Common.AppConfig.RoundMoney(totalTTC) != Mon_Gestionnaire_Pro.Common.AppConfig.RoundMoney(totalHT + totalTVA) ? "CA TVA (à vérifier)" : "CA TVA :",
                                $"{(treatAsX ? Mon_Gestionnaire_Pro.Common.AppConfig.RoundMoney(totalTVA) : Mon_Gestionnaire_Pro.Common.AppConfig.RoundMoney(fullSession.TotalTVA))} {Mon_Gestionnaire_Pro.Common.AppConfig.Currency}");
                            // Discounts are always shown with a leading minus; the X report uses
                            // the live sum and the Z report the stored total.
                            Row("Remises accordées :", $"- {(treatAsX ? Mon_Gestionnaire_Pro.Common.AppConfig.RoundMoney(totalRemises) : Mon_Gestionnaire_Pro.Common.AppConfig.RoundMoney(fullSession.TotalRemises))} {Mon_Gestionnaire_Pro.Common.AppConfig.Currency}");
                        });

                        // ── Section 1 b : Ventilation TVA par taux ───────────────────────

                        if (vatRows.Count > 0)
                        {
                            // Section 1b is printed only when at least one rate group has a
                            // positive base.
                            col.Item().PaddingTop(10).Text("1b. Ventilation de la TVA par taux").FontSize(10.5f).Bold().FontColor(Colors.Blue.Darken3);
                            // Four weighted columns, with the label column widest.
                            col.Item().PaddingTop(4).Table(t =>
                            {
                                // The relative weights split the remaining width in the ratio 2.6
                                // : 1.2 : 1.1 : 1.
                                t.ColumnsDefinition(cols =>
                                {
                                    cols.RelativeColumn(2.6f);
                                    cols.RelativeColumn(1.2f);
                                    cols.RelativeColumn(1.1f);
                                    cols.RelativeColumn(1f);
                                });
                                // One label cell plus three right-aligned cells, matching the four
                                // columns.
                                t.Header(h =>
                                {
                                    h.Cell().Background(Colors.Grey.Lighten3).Padding(3).Text("Libellé").Bold();

                                    // The three numeric headings share one style, so they are
                                    // emitted in a loop.
                                    foreach (var label in new[] { "Base HT", "TVA", "Total TTC" })
                                        h.Cell().Background(Colors.Grey.Lighten3).Padding(3).AlignRight().Text(label).Bold();
                                });

                                // Each VAT row emits four cells in column order; rows arrive
                                // highest rate first.
                                foreach (var vr in vatRows)
                                {
                                    t.Cell().Padding(2).Text(vr.RateLabel);
                                    // "N0" drops decimals and adds group separators in the current
                                    // culture.
                                    t.Cell().Padding(2).AlignRight().Text($"{Mon_Gestionnaire_Pro.Common.AppConfig.RoundMoney(vr.Base).ToString("N0")} {Mon_Gestionnaire_Pro.Common.AppConfig.Currency}");
                                    t.Cell().Padding(2).AlignRight().Text($"{Mon_Gestionnaire_Pro.Common.AppConfig.RoundMoney(vr.Tax).ToString("N0")} {Mon_Gestionnaire_Pro.Common.AppConfig.Currency}");
                                    // Total is Base + Tax, worked out when the row was built.
                                    t.Cell().Padding(2).AlignRight().Text($"{Mon_Gestionnaire_Pro.Common.AppConfig.RoundMoney(vr.Total).ToString("N0")} {Mon_Gestionnaire_Pro.Common.AppConfig.Currency}");
                                }
                            });
                        }

                        // ── Section 2 : Paiements ────────────────────────────────────

                        col.Item().PaddingTop(12).Text("2. Encaissements par mode de paiement").FontSize(12).Bold().FontColor(Colors.Blue.Darken3);

                        // The column set must match the cell count of the header and of each row:
                        // five columns with the expected/discrepancy view, three without.
                        col.Item().PaddingTop(4).Table(t =>
                        {
                            // The first two columns are common to both layouts.
                            t.ColumnsDefinition(cols =>
                            {
                                cols.RelativeColumn(1.8f);
                                cols.ConstantColumn(42);
                                // Returning here skips the single observed column of the
                                // restricted layout.
                                if (canViewExpectedAndDiscrepancy)
                                {
                                    cols.RelativeColumn();
                                    cols.RelativeColumn();
                                    cols.RelativeColumn();
                                    // This return ends only the column lambda, not the report.
                                    return;
                                }
                                cols.RelativeColumn(1.2f);
                            });

                            // The header cells mirror the column branch exactly, with the same
                            // early return.
                            t.Header(h =>
                            {
                                h.Cell().Background(Colors.Grey.Lighten3).Padding(3).Text("Mode / Opérateur").Bold();
                                h.Cell().Background(Colors.Grey.Lighten3).Padding(3).AlignRight().Text("Op.").Bold();
                                // Header cells for the five-column layout.
                                if (canViewExpectedAndDiscrepancy)
                                {
                                    h.Cell().Background(Colors.Grey.Lighten3).Padding(3).AlignRight().Text("Attendu").Bold();
                                    h.Cell().Background(Colors.Grey.Lighten3).Padding(3).AlignRight().Text("Constaté").Bold();
                                    h.Cell().Background(Colors.Grey.Lighten3).Padding(3).AlignRight().Text("Écart").Bold();
                                    // Returning here keeps the restricted layout from getting a
                                    // second "Constaté" cell.
                                    return;
                                }
                                // Header of the single amount column in the three-column layout.
                                h.Cell().Background(Colors.Grey.Lighten3).Padding(3).AlignRight().Text("Constaté").Bold();
                            });

                            // Groups arrive largest amount first; each emits a summary line and
                            // possibly detail lines.
                            foreach (var g in paymentGroups)
                            {
                                // The group's payments are selected again here so they can be
                                // counted and listed. A blank mode matches only when the group key
                                // equals the literal "Non spécifié".
                                var lines = payments.Where(p => (p.ModePaiement == g.Mode || (string.IsNullOrWhiteSpace(p.ModePaiement) && g.Mode == "Non spécifié"))
                                                             && (p.FactureId.HasValue && sales.Any(s => s.Id == p.FactureId!.Value))).ToList();
                                // The same rounded amount string feeds both the expected and the
                                // observed cells.
                                var amountText = $"{Mon_Gestionnaire_Pro.Common.AppConfig.RoundMoney(g.Amount).ToString("N0")} {Mon_Gestionnaire_Pro.Common.AppConfig.Currency}";
                                t.Cell().Padding(3).Text(g.Mode).Bold();
                                // The "Op." column shows how many payments make up the group.
                                t.Cell().Padding(3).AlignRight().Text(lines.Count.ToString());
                                // In the full view, expected and observed both show the group
                                // total, and the discrepancy is printed as a fixed zero.
                                if (canViewExpectedAndDiscrepancy)
                                {
                                    t.Cell().Padding(3).AlignRight().Text(amountText);
                                    t.Cell().Padding(3).AlignRight().Text(amountText).Bold();
                                    t.Cell().Padding(3).AlignRight().Text($"0 {Mon_Gestionnaire_Pro.Common.AppConfig.Currency}");
                                }
                                else
                                {
                                    // Restricted view: only the observed amount is shown.
                                    t.Cell().Padding(3).AlignRight().Text(amountText).Bold();
                                }

                                // Individual payments are listed only for groups of one to five
                                // payments whose mode does not contain "esp", which keeps cash
                                // groups to a single line.
                                if (lines.Count > 0 && lines.Count <= 5 && !g.Mode.ToLowerInvariant().Contains("esp"))
                                {
                                    // Each detail line fills the first three columns: invoice and
                                    // date, an empty count cell, and the amount.
                                    foreach (var l in lines)
                                    {
                                        // Invoice id and payment date, indented under the group
                                        // line.
                                        t.Cell().PaddingLeft(16).Text($"#{l.FactureId}  {l.DatePaiement:dd/MM/yyyy}");
                                        t.Cell();
                                        t.Cell().AlignRight().Text($"{Mon_Gestionnaire_Pro.Common.AppConfig.RoundMoney(l.Montant).ToString("N0")} {Mon_Gestionnaire_Pro.Common.AppConfig.Currency}");
                                        // Two blank cells pad the detail line out to five columns
                                        // so later cells do not shift.
                                        if (canViewExpectedAndDiscrepancy)
                                        {
                                            t.Cell();
                                            t.Cell();
                                        }
                                    }
                                }
                            }
                        });

                        // ── Section 2 b : Rapprochement Mobile Money & autres encaissements ──

                        if (nonCashRows.Count > 0)
                        {
                            // Section 2b appears only when the reconciliation service returned
                            // rows.
                            col.Item().PaddingTop(10).Text("2b. Rapprochement Mobile Money & autres encaissements").FontSize(10.5f).Bold().FontColor(Colors.Blue.Darken3);
                            // Six columns: a fixed channel column, four equal amount columns and a
                            // fixed status column.
                            col.Item().PaddingTop(4).Table(t =>
                            {
                                // The two fixed widths are 150 and 55 points; the four relative
                                // columns share the rest equally.
                                t.ColumnsDefinition(cols =>
                                {
                                    cols.ConstantColumn(150);
                                    cols.RelativeColumn();
                                    cols.RelativeColumn();
                                    cols.RelativeColumn();
                                    cols.RelativeColumn();
                                    cols.ConstantColumn(55);
                                });
                                // The header loop emits six cells, one per column.
                                t.Header(h =>
                                {
                                    // The labels are listed in the same order as the cells each
                                    // row emits below.
                                    foreach (var label in new[] { "Canal", "Encaissé", "Remb.", "Net", "Écart", "Statut" })
                                    {
                                        // Only the four amount headings are right-aligned, to sit
                                        // over their numbers.
                                        var alignRight = label is "Encaissé" or "Remb." or "Net" or "Écart";
                                        // Background and padding are shared; alignment is added
                                        // only to the amount headings.
                                        var cell = h.Cell()
                                            .Background(Colors.Grey.Lighten3)
                                            .Padding(3);

                                        // The container is replaced so the right alignment wraps
                                        // the text added next.
                                        if (alignRight)
                                            cell = cell.AlignRight();

                                        // The text is added last, after the optional alignment.
                                        cell.Text(label).Bold();
                                    }
                                });

                                // Each reconciliation row emits six cells in header order.
                                foreach (var row in nonCashRows)
                                {
                                    // The channel name is highlighted so each row is easy to pick
                                    // out.
                                    t.Cell().Padding(3).Text(row.Channel).SemiBold().FontColor(Colors.Blue.Darken3);
                                    // Amounts are rounded and then formatted with no decimals.
                                    t.Cell().Padding(3).AlignRight().Text($"{Mon_Gestionnaire_Pro.Common.AppConfig.RoundMoney(row.EncaisseSessionTtc):N0} {Mon_Gestionnaire_Pro.Common.AppConfig.Currency}");
                                    t.Cell().Padding(3).AlignRight().Text($"{Mon_Gestionnaire_Pro.Common.AppConfig.RoundMoney(row.RemboursementsSessionTtc):N0} {Mon_Gestionnaire_Pro.Common.AppConfig.Currency}");
                                    // The net figure is emphasised in semibold.
                                    t.Cell().Padding(3).AlignRight().Text($"{Mon_Gestionnaire_Pro.Common.AppConfig.RoundMoney(row.NetEncaisseSessionTtc):N0} {Mon_Gestionnaire_Pro.Common.AppConfig.Currency}").SemiBold();
                                    // The "+0;-0;0" format always shows a sign: 1500 prints
                                    // "+1500", -200 prints "-200" and zero prints "0".
                                    t.Cell().Padding(3).AlignRight().Text($"{Mon_Gestionnaire_Pro.Common.AppConfig.RoundMoney(row.EcartSessionTtc):+0;-0;0} {Mon_Gestionnaire_Pro.Common.AppConfig.Currency}");
                                    // The status text is printed as the service supplied it, at a
                                    // smaller size.
                                    t.Cell().Padding(3).Text(row.Statut).FontSize(9);
                                }
                            });
                        }

                        // ── Section 3 : Caisse ───────────────────────────────────────

                        col.Item().PaddingTop(12).Text("3. Mouvements et Flux d'espèces").FontSize(12).Bold().FontColor(Colors.Blue.Darken3);
                        // The cash flow table uses the same two-column grid as section 1.
                        col.Item().PaddingTop(4).Table(t =>
                        {
                            // A fixed 280-point label column and a value column.
                            t.ColumnsDefinition(cols => { cols.ConstantColumn(280); cols.RelativeColumn(); });

                            // Non-negative amounts get an explicit "+"; negative ones already
                            // carry the sign from "N0", so outflows are passed in negated.
                            void Row(string label, decimal amount)
                            {
                                // Each call adds one label cell and one amount cell, completing a
                                // row.
                                t.Cell().Padding(3).Text(label);
                                t.Cell().Padding(3).AlignRight().Text($"{(amount >= 0 ? "+" : "")}{Mon_Gestionnaire_Pro.Common.AppConfig.RoundMoney(amount).ToString("N0")} {Mon_Gestionnaire_Pro.Common.AppConfig.Currency}");
                            }

                            // Cash sales are recomputed with the same mode test used for
                            // expectedCashLive, using the amount received.
                            Row("Ventes espèces encaissées :", sales.Where(s => (s.MethodePaiement ?? "").ToLowerInvariant() is "espèces" or "especes").Sum(s => s.AmountReceived));
                            // Entries are passed as they are, so they print with "+".
                            Row("+ Entrées exceptionnelles :", totalEntrees);
                            // Exits are negated so they print with a minus sign.
                            Row("– Sorties exceptionnelles :", -totalSorties);
                            // The cash refund line appears only when such refunds exist.
                            if (totalRefundsCash > 0)
                                Row("– Remboursements espèces (avoirs) :", -totalRefundsCash);

                            // ── Détail des remboursements d'avoirs ─────────────────────────────
                            if (refundByMode.Count > 0)
                            {
                                // Subheading with the number of paid refunds; the empty cell next
                                // to it completes the row.
                                t.Cell().Padding(3).Text($"Détail remboursements avoirs ({sessionRefunds.Count}) :").FontSize(9).FontColor(Colors.Grey.Darken2);
                                // An empty value cell keeps the grid at two cells per row.
                                t.Cell().Padding(3).AlignRight().Text(string.Empty);

                                // One indented grey line per refund mode, largest first.
                                foreach (var rg in refundByMode)
                                {
                                    // The mode is printed as stored in the refund.
                                    t.Cell().PaddingLeft(16).Text(rg.Mode).FontSize(9).FontColor(Colors.Grey.Darken2);
                                    // The amount gets a typographic dash and is not routed through
                                    // Row, so it never gets a "+".
                                    t.Cell().Padding(3).AlignRight().Text($"– {Mon_Gestionnaire_Pro.Common.AppConfig.RoundMoney(rg.Amount).ToString("N0")} {Mon_Gestionnaire_Pro.Common.AppConfig.Currency}").FontSize(9).FontColor(Colors.Grey.Darken2);
                                }

                                // Refund modes other than the two spellings of "espèces" count as
                                // outside the drawer. Keys keep their original case, so they are
                                // lowercased here before the test.
                                var nonCashSum = refundByMode
                                    .Where(r => r.Mode.ToLowerInvariant() is not "espèces" and not "especes")
                                    .Sum(r => r.Amount);
                                // The non-cash line is added only when such refunds exist.
                                if (nonCashSum > 0)
                                {
                                    // This line is informational; the non-cash total is not part
                                    // of expectedCashLive.
                                    Row("Dont Mobile Money / Virement (hors caisse) :", -nonCashSum);
                                }
                            }
                        });

                        // ── Détail mouvements exceptionnels ─ 3b ───────────────
                        if (movements.Count > 0)
                        {
                            // Section 3b lists every movement of the session, with the count in
                            // the title.
                            col.Item().PaddingTop(10).Text($"3b. Détail des mouvements de caisse ({movements.Count})").FontSize(10.5f).Bold().FontColor(Colors.Blue.Darken3);
                            // Four columns: date, category, label and amount.
                            col.Item().PaddingTop(4).Table(tm =>
                            {
                                // Three fixed widths (80, 60 and 100 points) around a flexible
                                // label column.
                                tm.ColumnsDefinition(cols =>
                                {
                                    // The date column is 80 points wide.
                                    cols.ConstantColumn(80);
                                    cols.ConstantColumn(60);
                                    cols.RelativeColumn();
                                    cols.ConstantColumn(100);
                                });
                                // These headings are plain cells, not a table header, so they
                                // print once and are not repeated on later pages.
                                foreach (var h in new[] { "Date", "Catégorie", "Libellé", "Montant" })
                                    tm.Cell().Background(Colors.Grey.Lighten3).Padding(3).Text(h).Bold();

                                // Movements are listed oldest first.
                                foreach (var mv in movements.OrderBy(m => m.DateMouvement))
                                {
                                    // Dates use the application's shared date-time format.
                                    tm.Cell().Padding(2).Text(Mon_Gestionnaire_Pro.Common.AppConfig.FormatDateTime(mv.DateMouvement));

                                    // The category is worked out from EstEntree and shown as
                                    // localised text, not taken from a stored category.
                                    tm.Cell().Padding(2)
                                      .Text(mv.EstEntree
                                            ? Mon_Gestionnaire_Pro.Common.AppText.GetCurrent("PdfExport.Entree", "Entrée")
                                            : Mon_Gestionnaire_Pro.Common.AppText.GetCurrent("PdfExport.Sortie", "Sortie"));

                                    // A blank label is shown as "-".
                                    tm.Cell().Padding(2)
                                      .Text(string.IsNullOrWhiteSpace(mv.Libelle) ? "-" : mv.Libelle);

                                    // The sign comes from EstEntree, with "−" (U+2212) for exits,
                                    // and is put in front of the formatted amount.
                                    tm.Cell().Padding(2).AlignRight()
                                      .Text($"{(mv.EstEntree ? "+" : "−")}{Mon_Gestionnaire_Pro.Common.AppConfig.RoundMoney(mv.Montant).ToString("N0")} {Mon_Gestionnaire_Pro.Common.AppConfig.Currency}");
                                }
                            });
                        }

                        // ── Section 4 : Solde théorique / Écart ─────────────────────

                        if (canViewExpectedAndDiscrepancy)
                        {
                            // Section 4 is titled as a running balance on an X report and as a
                            // count result on a Z report.
                            col.Item().PaddingTop(12).Text(treatAsX ? "4. Solde théorique de caisse (en cours)" : "4. Bilan du comptage physique et Écart").FontSize(12).Bold().FontColor(Colors.Blue.Darken3);
                            // Two-column table again, with its own local Row helper.
                            col.Item().PaddingTop(4).Table(t =>
                            {
                                // Same 280-point label column as the other summary tables.
                                t.ColumnsDefinition(cols => { cols.ConstantColumn(280); cols.RelativeColumn(); });

                                // Same helper as in section 1, declared again because local
                                // functions are scoped to each table lambda.
                                void Row(string label, string value, bool bold = false)
                                {
                                    // The label turns dark blue only for bold lines.
                                    var labelText = t.Cell().Padding(3).Text(label).FontColor(bold ? Colors.Blue.Darken4 : Colors.Black);
                                    // The value cell is right-aligned.
                                    var valueText = t.Cell().Padding(3).AlignRight().Text(value);
                                    // Bold is applied after both cells are created.
                                    if (bold)
                                    {
                                        labelText.SemiBold();
                                        valueText.Bold();
                                    }
                                }

                                // The X report shows only the live expected cash, formatted
                                // without RoundMoney.
                                if (treatAsX)
                                {
                                    // Example: 50000 in cash sales, 5000 in entries, 2000 in exits
                                    // and 3000 in cash refunds give 50000 expected.
                                    Row($"Espèces théoriques en caisse :", $"{expectedCashLive.ToString("N0")} {Mon_Gestionnaire_Pro.Common.AppConfig.Currency}");
                                }
                                else
                                {
                                    // The Z report relies on the expected cash and the discrepancy
                                    // stored at closing, not on expectedCashLive.
                                    var expectedClose  = fullSession.EspecesThemeDansTroncCloture;
                                    // The stored discrepancy decides both the wording and the
                                    // bolding of the next line.
                                    var cashDiscrepancy = fullSession.Ecart;
                                    // The stored expected cash is printed without RoundMoney.
                                    Row($"Espèces théoriques dans le trousseau :", $"{expectedClose.ToString("N0")} {Mon_Gestionnaire_Pro.Common.AppConfig.Currency}");
                                    // A zero discrepancy shows only the counted amount; any other
                                    // value adds it in brackets with a sign and bolds the line.
                                    // Example: 300 prints "+300" and -500 prints "-500".
                                    Row("Qte Réalisée :", cashDiscrepancy == 0 ? $"{fullSession.FormattedFondClotureReel}" : $"{fullSession.FormattedFondClotureReel} (Écart : {(cashDiscrepancy > 0 ? "+" : "")}{cashDiscrepancy.ToString("N0")} {Mon_Gestionnaire_Pro.Common.AppConfig.Currency})", bold: cashDiscrepancy != 0);
                                }
                            });
                        }

                        // ── Section 5 : Détail du comptage ───────────────────────────

                        if (!treatAsX && counting != null && counting.Count > 0)
                        {
                            // Section 5 requires a Z report and a parsed, non-empty count.
                            col.Item().PaddingTop(12).Text("5. Détail du comptage des coupures (" + Mon_Gestionnaire_Pro.Common.AppConfig.Currency + ")").FontSize(11).Bold().FontColor(Colors.Blue.Darken3);
                            // Denomination lines and a total, in two columns.
                            col.Item().PaddingTop(4).Table(t =>
                            {
                                // Two columns: denomination label and calculation.
                                t.ColumnsDefinition(cols => { cols.ConstantColumn(280); cols.RelativeColumn(); });

                                // Denominations are ordered by parsed value, highest first; labels
                                // that cannot be parsed count as 0 and sink to the end.
                                foreach (var kvp in counting.OrderByDescending(x => ParseCoupure(x.Key)))
                                {
                                    // The value is parsed again for the arithmetic shown on the
                                    // line.
                                    var val = ParseCoupure(kvp.Key);
                                    // Count times value, in double. Example: key "5000F" with
                                    // count 3 gives 15000.
                                    var total = (double)val * kvp.Value;

                                    // The original key text is shown, not the parsed value.
                                    t.Cell().Padding(3).Text(kvp.Key).FontSize(9).FontColor(Colors.Grey.Darken3);
                                    // The calculation reads count × unit value = line total, each
                                    // value rounded before printing.
                                    t.Cell().Padding(3).AlignRight()
                                     .Text($"{kvp.Value} × {Mon_Gestionnaire_Pro.Common.AppConfig.RoundMoney((decimal)val).ToString("N0")} = {Mon_Gestionnaire_Pro.Common.AppConfig.RoundMoney((decimal)total).ToString("N0")} {Mon_Gestionnaire_Pro.Common.AppConfig.Currency}")
                                     .FontSize(9).FontColor(Colors.Grey.Darken3);
                                }

                                // A failure while totalling drops only the total line; the
                                // denomination lines above are kept.
                                try
                                {
                                    // Sums the same products as the lines above, so the total
                                    // matches their sum before rounding.
                                    var totalCounted = counting.Sum(kvp => (double)ParseCoupure(kvp.Key) * kvp.Value);
                                    // The label is emphasised to match the totals in section 4.
                                    t.Cell().Padding(3).Text("Total réel compté :").SemiBold().FontColor(Colors.Blue.Darken4);
                                    // The total is converted back to decimal so it can go through
                                    // RoundMoney.
                                    t.Cell().Padding(3).AlignRight().Text($"{Mon_Gestionnaire_Pro.Common.AppConfig.RoundMoney((decimal)totalCounted).ToString("N0")} {Mon_Gestionnaire_Pro.Common.AppConfig.Currency}").Bold();
                                }
                                catch { }
                            });
                        }

                        // ── Section 6 : Indicateurs de contrôle ─────────────────────

                        if (canViewExpectedAndDiscrepancy)
                        {
                            // Section 6 appears only in the expected/discrepancy view.
                            col.Item().PaddingTop(12).Text("6. Indicateurs de contrôle & vigilance caisse").FontSize(11).Bold().FontColor(Colors.Blue.Darken3);
                            // Grey two-column table with a slightly wider 290-point label column.
                            col.Item().PaddingTop(4).Table(t =>
                            {
                                // The label column is 290 points wide.
                                t.ColumnsDefinition(cols => { cols.ConstantColumn(290); cols.RelativeColumn(); });

                                // Plain grey helper with no bold option.
                                void Row(string label, string value)
                                {
                                    // The label cell is grey.
                                    t.Cell().Padding(3).Text(label).FontColor(Colors.Grey.Darken3);
                                    // The value cell is grey and right-aligned.
                                    t.Cell().Padding(3).AlignRight().Text(value).FontColor(Colors.Grey.Darken3);
                                }

                                // The live expected cash is shown on both X and Z reports, rounded
                                // here.
                                Row("Espèces théoriques dans le tiroir :", $"{Mon_Gestionnaire_Pro.Common.AppConfig.RoundMoney(expectedCashLive).ToString("N0")} {Mon_Gestionnaire_Pro.Common.AppConfig.Currency}");

                                // Only an X report gets the placeholder rows and the till cash
                                // drop rows.
                                if (treatAsX)
                                {
                                    // The placeholders state that mobile reconciliation and the
                                    // cash discrepancy are not computed on an X reading.
                                    Row($"Rapprochement mobile :", $"— disponible au Z");
                                    // Placeholder for the cash discrepancy on an X reading.
                                    Row($"Qté écart espèces :", "— non calculé en aperçu");
                                    // Drop rows appear only when a drop amount exists and is
                                    // positive.
                                    if (session.InternalTillCashDrop.HasValue && session.InternalTillCashDrop.Value > 0m)
                                    {
                                        // The label text is printed as written in the code.
                                        Row("Internal till cash drop:", $"{Mon_Gestionnaire_Pro.Common.AppConfig.RoundMoney(session.InternalTillCashDrop.Value).ToString("N0")} {Mon_Gestionnaire_Pro.Common.AppConfig.Currency}");
                                        // Shows the account id when one is set, and otherwise says
                                        // no account was given.
                                        Row("Compte de remise :", session.BankDropAccountId.HasValue
                                            ? $"Compte #{session.BankDropAccountId.Value}"
                                            : "Compte non précisé");
                                    }
                                }
                            });
                        }

                        // ── Notes / observations de clôture ─────────────────────

                        if (!string.IsNullOrWhiteSpace(fullSession.Notes))
                        {
                            // Section 7 appears only when the session has non-blank notes.
                            col.Item().PaddingTop(10).Background(Colors.Grey.Lighten4).Padding(8).Column(c =>
                            {
                                // The heading sits inside the shaded box together with the notes.
                                c.Item().Text("7. Observations du caissier").FontSize(10.5f).Bold().FontColor(Colors.Blue.Darken3);
                                // The notes are shown as entered, in small grey text.
                                c.Item().PaddingTop(4).Text(session.Notes).FontSize(9).FontColor(Colors.Grey.Darken3);
                            });
                        }
                    });

                    // ── Footer ───────────────────────────────────────────────────

                    page.Footer().Row(r =>
                    {
                        // DateTime.Now gives the local generation time, not the session's dates.
                        r.RelativeItem().Text($"Rapport généré le {DateTime.Now:dd/MM/yyyy à HH:mm}").FontSize(9).FontColor(Colors.Grey.Medium);
                        // The legal name comes from configuration.
                        r.RelativeItem().AlignRight().Text($"{AppConfig.LegalName} — SARL — LA SYDALOR").FontSize(9).FontColor(Colors.Grey.Medium);
                    });
                });
            });

            // Layout runs and the file is written here, so a layout or I/O failure surfaces from
            // this call.
            document.GeneratePdf(filePath);
    }

    /// <summary>
    /// Reads a denomination value from a count label, returning 0 for anything unreadable.
    /// </summary>
    private static decimal ParseCoupure(string key)
    {
        // Keeps the text before the first space, "$", "€" or "F", then turns commas into dots.
        // Example: "0,5€" becomes "0.5".
        var clean = key.Split(' ')[0].Split('$')[0].Split('€')[0].Split('F')[0].Replace(',', '.').Trim();
        // Invariant parsing is tried first so the dot-decimal form works in any culture.
        if (decimal.TryParse(clean, System.Globalization.CultureInfo.InvariantCulture, out var v)) return v;
        // The current culture is tried next, in case the text uses local conventions.
        if (decimal.TryParse(clean, out var v2)) return v2;
        // An unparseable label counts as zero, so it adds nothing to the totals.
        return 0;
    }
}
