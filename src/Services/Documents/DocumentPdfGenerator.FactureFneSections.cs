/*
 * Lays out the FNE variant of an invoice and its thermal receipt with QuestPDF: a lines table, a
 * totals block, a payment and VAT summary, a footer with pagination, and a full ticket stacked
 * into a column. The table and the totals block use the same fixed column widths, one set for A4
 * and one for A5, so the totals line up under the P.U. to TTC columns. Each renderer draws into a
 * container or column that the caller supplies. The extension helpers at the end style every table
 * cell and pass alignment through AlignCell.
 */
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Models;
using QuestPDF.Drawing;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SkiaSharp;
using System;
using System.Linq;
using Avalonia.Media.Imaging;

namespace Mon_Gestionnaire_Pro.Services.Documents;

public static partial class DocumentPdfGenerator
{
    // =========================================================
    // RENDU SPÉCIFIQUE FNE FACTURE
    // =========================================================
    private static void RenderFactureFneTable(IContainer container, DocumentModel model, float baseFontSize, bool isA5)
{
    // Largeurs fixes en points.
    const float refW = 40f;   // REF
    // These A4 widths, from P.U. through HT/TTC, add up to 58+32+34+52+46+68 = 290pt.
    // RenderFactureFneTotals repeats the same values in its ternaries, so a change here must be
    // made there too or the totals block will drift out of line with the table.
    const float puW = 58f;    // P.U.
    const float qteW = 32f;   // QTE
    const float unitW = 34f;  // UNIT
    const float taxW = 52f;   // TVA / TAXE
    const float remW = 46f;   // REM.
    const float totW = 68f;   // HT / TTC
    
    // The A5 branch builds its own table with narrower constants and returns early, so only one of
    // the two tables is ever drawn.
    if (isA5)
    {
        // The A5 widths add up to 48+26+28+42+38+56 = 238pt for P.U. through TTC, which matches
        // the isA5 values in RenderFactureFneTotals.
        const float refWA = 32f;
        const float puWA = 48f;
        const float qteWA = 26f;
        const float unitWA = 28f;
        const float taxWA = 42f;
        const float remWA = 38f;
        const float totWA = 56f;
        
        container.Table(table =>
        {
            // REF + DÉSIGNATION ensemble, le reste est fixe
            table.ColumnsDefinition(c =>
            {
                // There are eight columns: a fixed REF column, then a relative DESIGNATION column
                // that takes whatever width the fixed ones leave, then six fixed numeric columns.
                // The header and every line must add exactly eight cells in this order, because
                // QuestPDF fills cells left to right and wraps to the next row.
                c.ConstantColumn(refWA);
                c.RelativeColumn(1);
                c.ConstantColumn(puWA);
                c.ConstantColumn(qteWA);
                c.ConstantColumn(unitWA);
                c.ConstantColumn(taxWA);
                c.ConstantColumn(remWA);
                c.ConstantColumn(totWA);
            });

            // QuestPDF repeats a table header on each page, so a long invoice keeps its column
            // titles.
            table.Header(h =>
            {
                h.Cell().RenderHeaderCell(model.T("REF"), TextAlignment.Start, baseFontSize);
                h.Cell().RenderHeaderCell(model.T("DESIGNATION"), TextAlignment.Start, baseFontSize);
                h.Cell().RenderHeaderCell(model.T("P.U.H.T."), TextAlignment.Right, baseFontSize);
                h.Cell().RenderHeaderCell(model.T("QTE"), TextAlignment.Center, baseFontSize);
                h.Cell().RenderHeaderCell(model.T("UNIT"), TextAlignment.Center, baseFontSize);
                // The tax header shows the configured default rate and not a per-line rate; for
                // example, a rate of 18 gives "TAXE 18%" after translation of the key.
                h.Cell().RenderHeaderCell(string.Format("{0} {1}%", model.T("TAXE"), AppConfig.TvaRateDefault), TextAlignment.Right, baseFontSize);
                h.Cell().RenderHeaderCell(model.T("REM."), TextAlignment.Right, baseFontSize);
                h.Cell().RenderHeaderCell(model.T("TTC"), TextAlignment.Right, baseFontSize);
            });

            // Each DocumentModel line gives one row; an empty Lines collection leaves only the
            // header.
            foreach (var l in model.Lines)
            {
                table.Cell().RenderValueProductCell(l.ProductReference, TextAlignment.Start, baseFontSize);
                table.Cell().RenderDesignationProductCell(l.FullDesignation, TextAlignment.Start, baseFontSize);
                // Money values use the Qty.HtTtc format string, while the quantity goes through
                // Qty.Format instead.
                table.Cell().RenderValueProductCell(l.PrixUnitaireHT.ToString(Qty.HtTtc), TextAlignment.Right, baseFontSize);
                table.Cell().RenderValueProductCell(Qty.Format(l.Quantite), TextAlignment.Center, baseFontSize);
                table.Cell().RenderValueProductCell(l.Unit, TextAlignment.Center, baseFontSize);
                table.Cell().RenderValueProductCell(l.TvaMontant.ToString(Qty.HtTtc), TextAlignment.Right, baseFontSize);
                table.Cell().RenderValueProductCell(l.Remise.ToString(Qty.HtTtc), TextAlignment.Right, baseFontSize);
                table.Cell().RenderValueProductCell(l.TotalTTC.ToString(Qty.HtTtc), TextAlignment.Right, baseFontSize);
            }
        });
        // Without this return, the A4 table below would also be rendered into the same container.
        return;
    }
    
    // The A4 layout has the same structure as the A5 one, using the wider refW..totW constants.
    container.Table(table =>
    {
        table.ColumnsDefinition(c =>
        {
            c.ConstantColumn(refW);
            c.RelativeColumn(1);
            c.ConstantColumn(puW);
            c.ConstantColumn(qteW);
            c.ConstantColumn(unitW);
            c.ConstantColumn(taxW);
            c.ConstantColumn(remW);
            c.ConstantColumn(totW);
        });

        // Header
        table.Header(h =>
        {
            h.Cell().RenderHeaderCell(model.T("REF"), TextAlignment.Start, baseFontSize);
            h.Cell().RenderHeaderCell(model.T("DESIGNATION"), TextAlignment.Start, baseFontSize);
            h.Cell().RenderHeaderCell(model.T("P.U.H.T."), TextAlignment.Right, baseFontSize);
            h.Cell().RenderHeaderCell(model.T("QTE"), TextAlignment.Center, baseFontSize);
            h.Cell().RenderHeaderCell(model.T("UNIT"), TextAlignment.Center, baseFontSize);
            h.Cell().RenderHeaderCell(string.Format("{0} {1}%", model.T("TAXE"), AppConfig.TvaRateDefault), TextAlignment.Right, baseFontSize);
            h.Cell().RenderHeaderCell(model.T("REM."), TextAlignment.Right, baseFontSize);
            h.Cell().RenderHeaderCell(model.T("TTC"), TextAlignment.Right, baseFontSize);
        });

        // Lignes
        foreach (var l in model.Lines)
        {
            table.Cell().RenderValueProductCell(l.ProductReference, TextAlignment.Start, baseFontSize);
            table.Cell().RenderDesignationProductCell(l.FullDesignation, TextAlignment.Start, baseFontSize);
            table.Cell().RenderValueProductCell(l.PrixUnitaireHT.ToString(Qty.HtTtc), TextAlignment.Right, baseFontSize);
            table.Cell().RenderValueProductCell(Qty.Format(l.Quantite), TextAlignment.Center, baseFontSize);
            table.Cell().RenderValueProductCell(l.Unit, TextAlignment.Center, baseFontSize);
            table.Cell().RenderValueProductCell(l.TvaMontant.ToString(Qty.HtTtc), TextAlignment.Right, baseFontSize);
            table.Cell().RenderValueProductCell(l.Remise.ToString(Qty.HtTtc), TextAlignment.Right, baseFontSize);
            table.Cell().RenderValueProductCell(l.TotalTTC.ToString(Qty.HtTtc), TextAlignment.Right, baseFontSize);
        }
    });
}


/// <summary>
/// Draws one right-aligned row: a "Total à payer" label, a bordered TVA rate cell, and a bordered
/// cell with model.TotalTTC, each sized to match columns of the lines table.
/// </summary>
private static void RenderFactureFneTotals(IContainer container, DocumentModel model, float baseFontSize, bool isA5)
{
    // Même largeur que les colonnes P.U. à TTC du tableau = 238pt (A5) ou 290pt (A4)
    float puW    = isA5 ? 48f : 58f;
    float qteW   = isA5 ? 26f : 32f;
    float unitW  = isA5 ? 28f : 34f;
    float taxW   = isA5 ? 42f : 52f;
    float remW   = isA5 ? 38f : 46f;
    float totW   = isA5 ? 56f : 68f;
    // This equals the summed width of the P.U. to TTC table columns: 290pt on A4 and 238pt on A5.
    float totalBlockW = puW + qteW + unitW + taxW + remW + totW;

    // The empty relative item takes up the left side and pushes the fixed block to the right edge,
    // so it sits under the table's right-hand columns when both share the same container width.
    container.Row(mainRow =>
    {
        // =========================
        // Colonne vide à gauche
        // =========================
        mainRow.RelativeItem();

        // =========================
        // Bloc total aligné comme les colonnes du tableau
        // =========================
        mainRow.ConstantItem(totalBlockW).Column(col =>
        {
            // This label is written literally and is not passed through model.T, unlike the other
            // texts here.
            const string leftLabel = "Total à payer";
            // The TVA label is built from the translated "TVA" key and the configured default
            // rate.
            string middleLabel = $"{model.T("TVA")} {AppConfig.TvaRateDefault}%";

            // The three items add up to totalBlockW. On A4 that is 124pt (P.U.+QTE+UNIT) + 52pt
            // (TAXE) + 114pt (REM+TTC) = 290pt.
            col.Item().Row(row =>
            {
                // Zone libre = mêmes largeurs que P.U. + QTE + UNIT
                row.ConstantItem(puW + qteW + unitW).AlignRight()
                    .PaddingRight(6)
                    .Text(leftLabel)
                    .SemiBold()
                    .FontSize(baseFontSize + 0.5f);

                // =========================
                // Colonne "TVA 18%" = largeur TAXE du tableau
                // =========================
                row.ConstantItem(taxW)
                    .Border(0.5f).BorderColor(Colors.Black)
                    .Padding(5)
                    .AlignRight()
                    .Text(middleLabel)
                    .Bold()
                    .FontSize(baseFontSize);

                // =========================
                // Colonne montant = REM + TTC du tableau
                // =========================
                row.ConstantItem(remW + totW)
                    .Border(0.5f).BorderColor(Colors.Black)
                    .Padding(5)
                    .AlignRight()
                    .Text(model.TotalTTC.ToString(Qty.HtTtc))
                    .Bold()
                    .FontSize(baseFontSize + 2f);
            });
        });
    });
}

/// <summary>
/// Draws a rule, then a row with fixed-width payment texts on the left and a single-row Base HT /
/// Taux / TVA table on the right.
/// </summary>
private static void RenderFactureFneResume(IContainer container, DocumentModel model, float baseFontSize)
{
    container.Column(col =>
    {
        // Séparateur horizontal
        col.Item().LineHorizontal(0.5f).LineColor(Colors.Black);

        // The left column is a fixed 185pt. The right column takes the remaining width, so the
        // recap table shrinks or grows with the page format.
        col.Item().PaddingTop(6).Row(summaryRow =>
        {
            // =========================
            // COLONNE GAUCHE
            // =========================
            summaryRow.ConstantItem(185).Column(left =>
            {
                // Libellé mode de paiement + montant
                left.Item().Text($"{model.T(model.ModePaiement)} : {model.MontantRecu.ToString(Qty.HtTtc)} {AppConfig.Currency}")
                    .Bold().FontSize(baseFontSize);

                // Montant reçu
                left.Item().Text($"{model.T("Montant reçu")} : {model.MontantRecu.ToString(Qty.HtTtc)} {AppConfig.Currency}")
                    .FontSize(baseFontSize - 0.5f);

                // Monnaie rendue
                left.Item().Text($"{model.T("Monnaie rendue")} : {model.MonnaieRendue.ToString(Qty.HtTtc)} {AppConfig.Currency}")
                    .FontSize(baseFontSize - 0.5f);
            });

            // =========================
            // COLONNE DROITE
            // =========================
            summaryRow.RelativeItem().Column(right =>
            {
                // Tableau récapitulatif : Base HT / Taux / Montant TVA
                right.Item().Border(0.5f).BorderColor(Colors.Black).Table(table =>
                {
                    // The 2:1:2 ratios give the rate column one fifth of the table width and give
                    // each amount column two fifths.
                    table.ColumnsDefinition(c =>
                    {
                        c.RelativeColumn(2);
                        c.RelativeColumn(1);
                        c.RelativeColumn(2);
                    });

                    // These header cells set their own border, padding and font inline, so they
                    // look different from the grey-band helper cells in the lines table.
                    table.Header(headerRow =>
                    {
                        headerRow.Cell().Border(0.5f).BorderColor(Colors.Black).Padding(4).AlignCenter()
                            .Text(model.T("Base HT")).FontSize(baseFontSize - 1).Bold();
                        headerRow.Cell().Border(0.5f).BorderColor(Colors.Black).Padding(4).AlignCenter()
                            .Text(model.T("Taux")).FontSize(baseFontSize - 1).Bold();
                        headerRow.Cell().Border(0.5f).BorderColor(Colors.Black).Padding(4).AlignCenter()
                            .Text(model.T("TVA")).FontSize(baseFontSize - 1).Bold();
                    });

                    // There is only one data row, made from the document totals and the default
                    // rate, no matter how many lines the invoice has.
                    table.Cell().Border(0.5f).BorderColor(Colors.Black).Padding(4).AlignCenter()
                        .Text(model.TotalHT.ToString(Qty.HtTtc)).FontSize(baseFontSize);
                    table.Cell().Border(0.5f).BorderColor(Colors.Black).Padding(4).AlignCenter()
                        .Text($"{AppConfig.TvaRateDefault}%").FontSize(baseFontSize);
                    table.Cell().Border(0.5f).BorderColor(Colors.Black).Padding(4).AlignCenter()
                        .Text(model.TotalTVA.ToString(Qty.HtTtc)).FontSize(baseFontSize);
                });
            });
        });
    });
}

/// <summary>
/// Draws a rule, then centred support, company and contact lines, then a right-aligned "Page n /
/// total" counter.
/// </summary>
private static void RenderFactureFneFooter(IContainer container, DocumentModel model)
{
    container.Column(col =>
    {
        // Séparateur
        col.Item().LineHorizontal(0.5f).LineColor(Colors.Black);

        col.Item().PaddingTop(3).Column(c =>
        {
            // SAV centré (petit)
            var sav = SupportContactLine(model, "–");
            if (sav != null)
            {
                c.Item().AlignCenter().Text(sav)
                    .FontSize(7)
                    .FontColor(Colors.Grey.Darken3);
            }

            // Nom de l’entreprise
            c.Item().AlignCenter().Text(model.CompanyName.ToUpperInvariant())
                .FontSize(7)
                .Bold();

            // Ligne de contact
            var footerParts = new[] { model.Telephone, model.Email }
                .Where(s => !string.IsNullOrWhiteSpace(s));
            // Blank phone or email values are filtered out before joining. With both present the
            // result is "phone · email"; with neither it is empty and the line is skipped.
            var footerLine = string.Join(" · ", footerParts);
            if (footerLine.Length > 0)
            {
                c.Item().AlignCenter().Text(footerLine)
                    .FontSize(6.8f)
                    .FontColor(Colors.Grey.Darken2);
            }
        });

        // Pagination
        col.Item().AlignRight().Text(text =>
        {
            // This default style applies to every span below, including the page-number
            // placeholders.
            text.DefaultTextStyle(x => x.FontSize(6.8f).FontColor(Colors.Grey.Darken2));
            // CurrentPageNumber and TotalPages are placeholders that QuestPDF fills in at layout
            // time, so the footer shows, for example, "Page 2 / 3".
            text.Span(model.T("Page ")); text.CurrentPageNumber(); text.Span(" / "); text.TotalPages();
        });
    });
}

    /// <summary>
    /// Appends the receipt to the caller's column from top to bottom: logo and FNE badge, title and
    /// number, store details, dated lines, fees, totals and payment, QR code, customer block, and
    /// closing mentions.
    /// </summary>
    static void RenderTicketRecuFne(ColumnDescriptor col, DocumentModel model, float fontSize, string format)
    {
        // 1. CALCUL DES TAILLES ET SARTEURS
        bool is58mm = format == "58 mm";
        float qrSize = is58mm ? (float)95.0 : (float)115.0;
        float badgeSize = is58mm ? (float)44.0 : (float)52.0;
        
        string logoPath = GetEffectiveLogoPath(model);
        // The logo needs both a non-blank path and the PrintTicketLogo printer setting.
        bool hasLogo = !string.IsNullOrWhiteSpace(logoPath) && PrinterConfigManager.Current.PrintTicketLogo;
        
        // 2. LOGO DE L'ENTREPRISE OU BADGE FNE
        if (hasLogo)
        {
            // "Petit" and "Grand" pick a fixed height, and any other LogoSize falls back to the
            // middle size. For example, "Grand" on 58 mm gives 38pt.
            float hTicket = model.Settings.LogoSize switch
            {
                "Petit" => is58mm ? (float)22.0 : (float)28.0,
                "Grand" => is58mm ? (float)38.0 : (float)50.0,
                _ => is58mm ? (float)28.0 : (float)38.0 
            };
            
            // A logo that fails to load is dropped silently, and the rest of the ticket still
            // renders.
            try
            {
                col.Item().PaddingBottom(5).AlignCenter().Height(hTicket).Image(logoPath).FitArea();
            }
            catch {}
        }
        // The bordered FNE emblem is always drawn, whether or not a logo was printed above it.
        col.Item().AlignCenter().PaddingBottom(4).Element(b =>
        {
            b.Border(1).BorderColor(Colors.Black).Padding(4).Element(inner =>
            {
                RenderFneEmblem(inner, monochrome: true, size: badgeSize);
            });
        });

        // 3. EN-TÊTE GÉNÉRAL
        col.Item().AlignCenter().Text(model.T("RECU NORMALISE"))
            .FontSize(fontSize + 2).Bold().LetterSpacing(0.08f);
            
        // Mention centrée standard (Reçu n°)
        string formattedTicketNumber = !string.IsNullOrWhiteSpace(model.FneNumero) ? model.FneNumero : model.Numero;
        // The FNE number is preferred, and the internal Numero is used only when FneNumero is
        // blank.
        col.Item().AlignCenter().PaddingTop(3).Border((float)0.8).BorderColor(Colors.Black).CornerRadius(2).Padding(3)
            .Text(model.T("Reçu n° : {0}", formattedTicketNumber)).FontSize(fontSize + 0.5f).Bold();

        // Store details
        col.Item().PaddingTop(5).Column(store =>
        {
            store.Item().AlignCenter().Text(model.CompanyName.ToUpperInvariant()).FontSize(fontSize + 1).Bold();
            // A blank TerminalId falls back to a fixed literal, so the TERMINAL line is always
            // printed.
            string terminalId = !string.IsNullOrWhiteSpace(model.TerminalId) ? model.TerminalId : "1009572";
            store.Item().AlignCenter().Text(model.T("TERMINAL : {0}", terminalId)).FontSize(fontSize);
            
            // The address, phone and NCC lines are each omitted when their value is blank.
            if (!string.IsNullOrWhiteSpace(model.Adresse))
                store.Item().AlignCenter().Text(model.Adresse.ToUpperInvariant()).FontSize(fontSize - (float)0.5);
                
            if (!string.IsNullOrWhiteSpace(model.Telephone))
                store.Item().AlignCenter().Text(model.Telephone).FontSize(fontSize - (float)0.5);
                
            if (!string.IsNullOrWhiteSpace(model.Ncc))
                store.Item().AlignCenter().Text(model.T("NCC : {0}", model.Ncc)).FontSize(fontSize - (float)0.5);
        });

        // Séparateur pointillé
        col.Item().PaddingVertical(4).AlignCenter().Text("--------------------------------------------------")
            .FontSize(fontSize - (float)1.0);

        // Date de l'opération centrée
        col.Item().AlignCenter().Text($"{model.Date:dd/MM/yyyy HH:mm:ss}")
            .FontSize(fontSize);

        // 4. DETAILS DES LIGNES
        if (model.Lines.Count > 0 && model.Settings.ShowDesignation)
        {
            // The itemised block is shown only when lines exist and ShowDesignation is enabled;
            // otherwise the ticket goes straight to the totals.
            col.Item().PaddingTop(4).Column(linesCol =>
            {
                foreach (var line in model.Lines)
                {
                    linesCol.Item().PaddingVertical(1.5f).Row(r =>
                    {
                        r.RelativeItem(1).Column(lc =>
                        {
                            lc.Item().Text(line.FullDesignation).Bold().FontSize(fontSize - (float)0.5);
                            // Ticket amounts use the "N0" format with no decimals, unlike the
                            // Qty.HtTtc format in the A4/A5 invoice. For example, a quantity of 2
                            // at a unit TTC of 1500 prints as "2 x 1,500" or with culture-specific
                            // grouping.
                            lc.Item().Text($"{Qty.Format(line.Quantite)} x {line.PrixUnitaireTTC:N0}").FontSize(fontSize - (float)1.0);
                        });
                        // AutoItem sizes itself to the total, and the relative column takes the
                        // rest, so long designations wrap instead of pushing the amount off the
                        // ticket.
                        r.AutoItem().AlignRight().Text($"{line.TotalTTC:N0}").Bold().FontSize(fontSize);
                    });
                }
            });

            col.Item().PaddingVertical(3).AlignCenter().Text("--------------------------------------------------")
                .FontSize(fontSize - (float)1.0);
        }

        // 4b. FRAIS DE TRANSPORT
        if (model.FraisTransportHT > 0)
        {
            // Transport fees appear only when they are positive, prefixed with "+".
            col.Item().Row(r =>
            {
                r.AutoItem().Text(model.T("Frais de transport :")).FontSize(fontSize - (float)0.5);
                r.RelativeItem(1).AlignRight().Text($"+{model.FraisTransportHT:N0} {AppConfig.Currency}").FontSize(fontSize - (float)0.5);
            });
        }

        // 5. TOTAUX FISCAUX
        col.Item().PaddingTop(2).Row(r =>
        {
            r.AutoItem().Text(model.T("MONTANT :")).FontSize(fontSize);
            // The grand total is printed larger than the surrounding text and is formatted with N0
            // plus the configured currency.
            r.RelativeItem(1).AlignRight().Text($"{model.TotalTTC:N0} {AppConfig.Currency}")
                .Bold().FontSize(fontSize + 3.5f);
        });

        // A blank payment mode shows the translated "ESPECES". Otherwise the mode is translated
        // first and then upper-cased.
        string modePaiementTicket = !string.IsNullOrWhiteSpace(model.ModePaiement) ? model.T(model.ModePaiement).ToUpperInvariant() : model.T("ESPECES");
        col.Item().PaddingTop(3).Text(model.T("MODE DE PAIEMENT : {0}", modePaiementTicket)).FontSize(fontSize);
        
        // Display cash received & change
        if (model.MontantRecu > 0)
        {
            // The received-amount line is shown only for a positive MontantRecu.
            col.Item().Row(r =>
            {
                r.AutoItem().Text(model.T("Montant reçu : ")).FontSize(fontSize - (float)1.0);
                r.RelativeItem(1).AlignRight().Text($"{model.MontantRecu:N0} {AppConfig.Currency}").FontSize(fontSize - (float)1.0);
            });
        }
        
        // The change line is shown only for a positive MonnaieRendue and is printed in bold.
        if (model.MonnaieRendue > 0)
        {
            col.Item().Row(r =>
            {
                r.AutoItem().Text(model.T("Monnaie rendue : ")).FontSize(fontSize - (float)1.0);
                r.RelativeItem(1).AlignRight().Text($"{model.MonnaieRendue:N0} {AppConfig.Currency}").Bold().FontSize(fontSize - (float)1.0);
            });
        }

        // Séparateur pointillé
        col.Item().PaddingVertical(4).AlignCenter().Text("--------------------------------------------------")
            .FontSize(fontSize - (float)1.0);

        // 6. QR CODE FISCAL FNE CENTRÉ
        byte[]? qrBytes = GenerateQrCodeBytes(DocumentQrPayload.Build(model));
        // The QR image is built from DocumentQrPayload.Build(model). When generation returns null
        // the image is skipped, but the separators around it are still drawn.
        if (qrBytes != null)
        {
            col.Item().PaddingVertical(2).AlignCenter().Width(qrSize).Height(qrSize)
                .Image(qrBytes).FitArea();
        }

        // Séparateur
        col.Item().PaddingVertical(4).AlignCenter().Text("--------------------------------------------------")
            .FontSize(fontSize - (float)1.0);

        // 7. INFORMATIONS CLIENT
        col.Item().Column(client =>
        {
            client.Item().Text(model.T("CLIENT PAYEUR")).Bold().FontSize(fontSize);
            // A missing customer NCC prints a translated "Non renseigné" instead of an empty
            // value.
            string customerNccVal = !string.IsNullOrWhiteSpace(model.CustomerNcc) ? model.CustomerNcc : model.T("Non renseigné");
            client.Item().PaddingTop(1).Text(model.T("NCC : {0}", customerNccVal)).FontSize(fontSize - (float)0.5);
            // A blank customer name falls back to the translated "Client comptoir" and is then
            // upper-cased.
            string customerNameVal = !string.IsNullOrWhiteSpace(model.CustomerName) ? model.CustomerName : model.T("Client comptoir");
            client.Item().PaddingTop(1).Text(customerNameVal.ToUpperInvariant()).Bold().FontSize(fontSize);
            
            if (!string.IsNullOrWhiteSpace(model.CustomerRccm))
                client.Item().PaddingTop(1).Text(model.T("RCCM : {0}", model.CustomerRccm)).FontSize(fontSize - (float)1.0);
        });

        // Mention légale certification
        col.Item().PaddingTop(6).AlignCenter().Text(model.T("Document certifié FNE - DGI Côte d'Ivoire"))
            .Italic().FontSize(fontSize - (float)1.5);
        // The thank-you line is printed only when a non-blank message is configured.
        if (!string.IsNullOrWhiteSpace(model.ThankYouMessageText))
        {
            col.Item().PaddingTop(3).AlignCenter().Text(model.ThankYouMessageText)
                .FontSize(fontSize - (float)1.0);
        }
    }

    // Cells of the FNE lines table: header cells on a grey band, value cells over a thin rule.
    private static IContainer AlignCell(IContainer c, TextAlignment alignment) => alignment switch
    {
        TextAlignment.Center => c.AlignCenter(),
        TextAlignment.Right => c.AlignRight(),
        _ => c.AlignLeft()
    };

    /// <summary>
    /// The background, bottom border and padding are applied before AlignCell, so the grey band
    /// fills the whole cell while only the text is aligned. The font is 0.5pt below the base size.
    /// </summary>
    private static void RenderHeaderCell(this IContainer cell, string text, TextAlignment alignment, float fontSize)
        => AlignCell(cell.Background(Colors.Grey.Lighten3).BorderBottom(0.8f).BorderColor(Colors.Grey.Darken1).PaddingVertical(4).PaddingHorizontal(3), alignment)
            .Text(text).FontSize(fontSize - 0.5f).Bold();

    /// <summary>
    /// A null value is rendered as an empty string, so every row still adds its cell and the
    /// eight-column order is kept.
    /// </summary>
    private static void RenderValueProductCell(this IContainer cell, string? text, TextAlignment alignment, float fontSize)
        => AlignCell(cell.BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).PaddingVertical(3).PaddingHorizontal(3), alignment)
            .Text(text ?? string.Empty).FontSize(fontSize - 0.5f);

    /// <summary>
    /// This helper matches RenderValueProductCell except that it adds semi-bold, and it is used
    /// only for the designation column.
    /// </summary>
    private static void RenderDesignationProductCell(this IContainer cell, string? text, TextAlignment alignment, float fontSize)
        => AlignCell(cell.BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).PaddingVertical(3).PaddingHorizontal(3), alignment)
            .Text(text ?? string.Empty).FontSize(fontSize - 0.5f).SemiBold();
}
