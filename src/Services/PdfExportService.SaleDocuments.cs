/*
 * Turns sales records into PDF files on disk with QuestPDF. The unified method reloads a
 * SalesDocument when the passed instance lacks its lines or customer. It then maps the document to
 * a DocumentModel and hands that to DocumentPdfGenerator. The invoice and receipt methods call
 * EnsureLineOptions on the sale, map a non-null Sale to a DocumentModel titled "Facture" or
 * "Ticket de caisse", and return. Below each early return sits an inline QuestPDF layout: an A4
 * invoice built from the ComposeA4 helpers, and an 80 mm thermal ticket built in place, both
 * drawing on the sale and on AppConfig company settings.
 */
using System;
using System.IO;
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Services.Documents;

namespace Mon_Gestionnaire_Pro.Services;

public static partial class PdfExportService
{
    // =========================================================================
    // GENERATEUR UNIFIÉ 
    // =========================================================================

    public static void GenerateSalesDocumentPdf(SalesDocument document, string filePath, string? language = null)
    {
        // Fails with ArgumentNullException before any database work is done.
        ArgumentNullException.ThrowIfNull(document);

        var target = document;
        // A reload is needed when lines are null or empty, or when a CustomerId is set but the
        // Customer navigation was not loaded. An in-memory document that already has lines and its
        // customer skips the database entirely.
        if (target.Lines == null || target.Lines.Count == 0 || (target.CustomerId.HasValue && target.Customer == null))
        {
            // With a using declaration the context lives until the end of this if block;
            // AsNoTracking returns detached entities, so nothing outlives it.
            using var db = new AppDbContext();
            // Lines is included twice because each ThenInclude follows a single path; together
            // they give every line both its Product and its Variant. If no row has this Id, the
            // caller's instance is used as is, so a PDF is still produced.
            target = db.SalesDocuments
                .AsNoTracking()
                .Include(d => d.Customer)
                .Include(d => d.Commercial)
                .Include(d => d.Lines)
                .ThenInclude(l => l.Product)
                .Include(d => d.Lines)
                .ThenInclude(l => l.Variant)
                .FirstOrDefault(d => d.Id == document.Id) ?? document;
        }

        // The language argument is passed through unchanged, and null is left for
        // FromSalesDocument to handle.
        DocumentPdfGenerator.GeneratePdf(DocumentModel.FromSalesDocument(target, language: language), filePath);
    }

    // =========================================================================
    // GENERATEUR 1 : FACTURE STANDARD (A4)
    // =========================================================================
    public static void GenerateSaleInvoicePdf(Sale sale, string filePath, string? language = null)
    {
        // EnsureLineOptions runs before mapping, so anything it sets on the sale is already in
        // place when FromSale reads it.
        EnsureLineOptions(sale);
        if (sale != null)
        {
            // The return skips the inline layout below, leaving DocumentPdfGenerator to render the
            // whole invoice.
            DocumentPdfGenerator.GeneratePdf(DocumentModel.FromSale(sale, "Facture", false, language), filePath);
            return;
        }

        // The inline A4 layout applies the watermark first, then 1.5 cm margins and a 9 pt Segoe
        // UI default style, and delegates the header and body to the ComposeA4 helpers.
        var document = QuestPDF.Fluent.Document.Create(container =>
        {
            container.Page(page =>
            {
                ApplyFormationWatermark(page);
                page.Margin(1.5f, Unit.Centimetre);
                page.PageColor(Colors.White);
                page.DefaultTextStyle(x => x.FontSize(9).FontFamily("Segoe UI"));

                page.Header().Element(header => ComposeA4Header(header, sale!));
                page.Content().Element(content => ComposeA4Content(content, sale!));
                page.Footer().Element(footer =>
                {
                    footer.PaddingTop(10);
                    footer.Row(row =>
                    {
                        row.RelativeItem().Column(col =>
                        {
                            col.Item().Text("Conditions : Paiement à réception. En votre aimable règlement.").FontSize(7);
                            col.Item().Text($"Généré par : {sale!.VendeurAffiche}").FontSize(7).FontColor(Colors.Grey.Medium);
                        });
                        row.RelativeItem().AlignRight().Text(x =>
                        {
                            x.Span("Page ").FontSize(7);
                            // Page number and total page count combine into text such as "Page 2 /
                            // 5" in the bottom-right corner.
                            x.CurrentPageNumber().FontSize(7);
                            x.Span(" / ").FontSize(7);
                            x.TotalPages().FontSize(7);
                        });
                    });
                });
            });
        });

        document.GeneratePdf(filePath);
    }

    /// <summary>
    /// The subtitle joins the display number and the sale date as day/month/four-digit year with an
    /// em dash between them.
    /// </summary>
    private static void ComposeA4Header(IContainer container, Sale sale) =>
        ComposeDocumentHeader(container, Doc("FACTURE"), $"{sale.NumeroDisplay} — {sale.DateVente:dd/MM/yyyy}");

    private static void ComposeA4Content(IContainer container, Sale sale)
    {
        container.PaddingVertical(10).Column(col =>
        {
            col.Spacing(6);
            col.Item().Text(Doc("Client : ") + sale.ClientAffiche).SemiBold();
            col.Item().Table(table =>
            {
                // The relative widths sum to 8, so the designation takes half the width, quantity
                // one eighth, and unit price and total three sixteenths each.
                table.ColumnsDefinition(c => { c.RelativeColumn(4); c.RelativeColumn(1); c.RelativeColumn(1.5f); c.RelativeColumn(1.5f); });
                // QuestPDF repeats a table header on every page the table spans.
                table.Header(h =>
                {
                    h.Cell().Element(HeaderCell).Text(Doc("Désignation")).Bold();
                    h.Cell().Element(HeaderCell).AlignRight().Text(Doc("Qté")).Bold();
                    h.Cell().Element(HeaderCell).AlignRight().Text(Doc("P.U.")).Bold();
                    h.Cell().Element(HeaderCell).AlignRight().Text(Doc("Total TTC")).Bold();
                });
                foreach (var line in sale.Lines)
                {
                    // The name falls back from the stored ProductName to the linked product's
                    // name, then to a dash when neither exists.
                    table.Cell().Element(BodyCell).Text(line.ProductName ?? line.Product?.Name ?? "—");
                    table.Cell().Element(BodyCell).AlignRight().Text(Qty.Format(line.Quantite));
                    table.Cell().Element(BodyCell).AlignRight().Text(AppConfig.FormatAmount(line.PrixUnitaire));
                    table.Cell().Element(BodyCell).AlignRight().Text(AppConfig.FormatAmount(line.TotalTTC));
                }
            });
            // The totals are read from the sale itself, not summed from the rows above, so they
            // show whatever the sale stores.
            col.Item().AlignRight().Text(Doc("Total HT : ") + AppConfig.FormatAmount(sale.TotalHT));
            col.Item().AlignRight().Text(Doc("TVA : ") + AppConfig.FormatAmount(sale.TotalTVA));
            col.Item().AlignRight().Text(Doc("Total TTC : ") + AppConfig.FormatAmount(sale.Total)).Bold();
        });
    }

    // =========================================================================
    // GENERATEUR 2 : TICKET DE CAISSE (THERMIQUE 80mm)
    // =========================================================================
    public static void GenerateReceiptPdf(Sale sale, string filePath, string? language = null)
    {
        EnsureLineOptions(sale);
        if (sale != null)
        {
            // As with the invoice, the return hands the ticket to the unified generator and skips
            // the thermal layout below.
            DocumentPdfGenerator.GeneratePdf(DocumentModel.FromSale(sale, "Ticket de caisse", false, language), filePath);
            return;
        }

        var document = QuestPDF.Fluent.Document.Create(container =>
        {
            container.Page(page =>
            {
                ApplyFormationWatermark(page);
                // The page has a fixed size of 80 × 220 mm; content longer than that flows onto
                // further pages, with the header and footer repeated.
                page.Size(80, 220, Unit.Millimetre);
                page.Margin(4, Unit.Millimetre);
                page.PageColor(Colors.White);
                page.DefaultTextStyle(x => x.FontSize(8));

                page.Header().Column(col =>
                {
                    // The logo is drawn only when one is configured and its file exists; an image
                    // error is logged and the ticket continues without it.
                    if (AppConfig.HasLogo && File.Exists(AppConfig.LogoPath))
                        try { col.Item().AlignCenter().Height(28).Image(AppConfig.LogoPath).FitArea(); }
                        catch (Exception ex) { LoggerService.LogException(ex, "PdfExportService"); }

                    col.Item().AlignCenter().Text(AppConfig.CompanyName).FontSize(11).Bold();
                    if (!string.IsNullOrWhiteSpace(AppConfig.Adresse)) col.Item().AlignCenter().Text(AppConfig.Adresse).FontSize(7).FontColor(Colors.Grey.Darken2);
                    if (!string.IsNullOrWhiteSpace(AppConfig.Telephone)) col.Item().AlignCenter().Text($"Tél: {AppConfig.Telephone}").FontSize(7).FontColor(Colors.Grey.Darken2);
                    // The line prints when either identifier is set, so one side of the slash can
                    // be blank.
                    if (!string.IsNullOrWhiteSpace(AppConfig.Rccm) || !string.IsNullOrWhiteSpace(AppConfig.Ncc))
                        col.Item().AlignCenter().Text($"RCCM: {AppConfig.Rccm} / NCC: {AppConfig.Ncc}").FontSize(6.5f).FontColor(Colors.Grey.Darken2);

                    col.Item().PaddingTop(2).LineHorizontal(0.5f).LineColor(Colors.Black);

                    col.Item().AlignCenter().Text("TICKET DE CAISSE").FontSize(9).SemiBold();
                    col.Item().PaddingTop(2).LineHorizontal(0.5f).LineColor(Colors.Black);

                    col.Item().PaddingTop(2).Row(r =>
                    {
                        r.RelativeItem().Text($"Facture : {sale!.NumeroDisplay}").FontSize(7.5f).Bold();
                        r.RelativeItem().AlignRight().Text($"{sale!.DateVente:dd/MM/yy HH:mm}").FontSize(7);
                    });
                    col.Item().Row(r =>
                    {
                        r.RelativeItem().Text("Client : " + sale!.ClientAffiche).FontSize(7.5f);
                        r.RelativeItem().AlignRight().Text("Vendeur : " + sale!.VendeurAffiche).FontSize(7);
                    });
                    col.Item().PaddingTop(2).LineHorizontal(0.5f).LineColor(Colors.Black);
                });

                page.Content().PaddingVertical(3).Column(col =>
                {
                    foreach (var line in sale!.Lines)
                    {
                        col.Item().Text(line.EffectiveProductName).FontSize(8).SemiBold();
                        if (line.HasOptions) col.Item().Text("  " + line.OptionsDisplay).FontSize(7);
                        // A serial-number line appears only for lines linked to a serial record.
                        if (line.SerialNumber != null) col.Item().Text("  SN: " + line.SerialNumber.Numero).FontSize(7).FontColor(Colors.Grey.Darken2);
                        if (line.DureeGarantieMois > 0)
                        {
                            // The warranty end is the sale date plus the warranty months;
                            // AddMonths clamps the day, so a sale on the 31st with one month ends
                            // on the last day of the next month.
                            var garantieFin = sale.DateVente.AddMonths(line.DureeGarantieMois);
                            col.Item().Text($"  Garantie {line.DureeGarantieMois}m (fin : {garantieFin:dd/MM/yyyy})").FontSize(6.8f).FontColor(Colors.Grey.Darken3);
                        }

                        col.Item().Row(r => {
                            // A line discount is shown only when positive; for example, quantity 2
                            // at 1000 with a discount of 500 prints "2 x 1,000 (-500)", with
                            // separators from the current culture's N0 format.
                            var remise = line.Remise > 0 ? $" (-{line.Remise:N0})" : "";
                            r.AutoItem().Text($"  {Qty.Format(line.Quantite)} x {line.PrixUnitaire:N0}{remise}").FontSize(7.5f);
                            // TotalLigne is taken from the line as stored, not recomputed from
                            // quantity, price and discount.
                            r.RelativeItem().AlignRight().Text($"{line.TotalLigne:N0} {AppConfig.Currency}").FontSize(8).Bold();
                        });
                    }

                    col.Item().PaddingTop(3).LineHorizontal(0.5f).LineColor(Colors.Black);

                    col.Item().PaddingTop(2).Row(r => {
                        r.AutoItem().Text("Sous-total (HT) :").FontSize(7.5f);
                        r.RelativeItem().AlignRight().Text($"{sale.TotalHT:N0} {AppConfig.Currency}").FontSize(7.5f);
                    });

                    col.Item().Row(r => {
                        r.AutoItem().Text("TVA :").FontSize(7.5f);
                        r.RelativeItem().AlignRight().Text($"{sale.TotalTVA:N0} {AppConfig.Currency}").FontSize(7.5f);
                    });

                    // The global discount row appears only when the sale carries a positive
                    // discount.
                    if (sale.Remise > 0)
                    {
                        col.Item().Row(r => {
                            r.AutoItem().Text("Remise globale :").FontSize(7.5f);
                            r.RelativeItem().AlignRight().Text($"- {sale.Remise:N0} {AppConfig.Currency}").FontSize(7.5f).Bold();
                        });
                    }

                    col.Item().PaddingTop(2).LineHorizontal(0.5f).LineColor(Colors.Black);

                    col.Item().PaddingTop(2).Row(r => {
                        r.AutoItem().Text("TOTAL TTC :").FontSize(10).Bold();
                        // The grand total uses AppConfig.FormatAmount, while the other ticket
                        // amounts use N0 followed by AppConfig.Currency.
                        r.RelativeItem().AlignRight().Text(AppConfig.FormatAmount(sale.Total)).FontSize(11).Bold();
                    });

                    col.Item().PaddingTop(2).Row(r => {
                        r.AutoItem().Text("Règlement :").FontSize(7.5f);
                        r.RelativeItem().AlignRight().Text(sale.ModePaiement).FontSize(7.5f).Bold();
                    });

                    // The received and change rows appear only when a received amount was
                    // recorded; MonnaieRendue is printed as stored.
                    if (sale.MontantRecu > 0)
                    {
                        col.Item().Row(r => {
                            r.AutoItem().Text("Montant reçu :").FontSize(7.5f);
                            r.RelativeItem().AlignRight().Text($"{sale.MontantRecu:N0} {AppConfig.Currency}").FontSize(7.5f);
                        });
                        col.Item().Row(r => {
                            r.AutoItem().Text("Monnaie rendue :").FontSize(8).Bold();
                            r.RelativeItem().AlignRight().Text($"{sale.MonnaieRendue:N0} {AppConfig.Currency}").FontSize(8).Bold();
                        });
                    }

                    // An outstanding balance row is added only when something is still owed.
                    if (sale.ResteAPayer > 0)
                    {
                        col.Item().Row(r => {
                            r.AutoItem().Text("Reste à payer :").FontSize(8).Bold();
                            r.RelativeItem().AlignRight().Text($"{sale.ResteAPayer:N0} {AppConfig.Currency}").FontSize(8).Bold();
                        });
                    }
                });

                page.Footer().Column(col =>
                {
                    col.Item().LineHorizontal(0.5f).LineColor(Colors.Black);
                    col.Item().PaddingTop(3).AlignCenter().Text("Merci de votre visite et à bientôt !").FontSize(8).SemiBold();
                    col.Item().AlignCenter().Text("Conservez ce ticket comme justificatif de garantie.").FontSize(6.5f);
                });
            });
        });

        // The rendered ticket is written to filePath.
        document.GeneratePdf(filePath);
    }
}
