/*
 * Renders a sales or purchase document held in a DocumentModel into one PDF file with QuestPDF's
 * fluent layout API. A single static entry point sets the QuestPDF license, then describes one
 * page template through nested lambdas for the header, the content and the footer. QuestPDF
 * repeats the header and footer on every page and flows the content over as many pages as needed.
 * Every label, amount and flag is read from the model and its Settings. The only values worked out
 * here are the displayed VAT percentage and the fallback due date.
 */
using System;
using System.IO;
using System.Linq;
using Mon_Gestionnaire_Pro.Services.Documents;
using Mon_Gestionnaire_Pro.Modules;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Services.Documents;

/// <summary>
/// Stateless helper: all layout choices come from the model passed to Generate, so calls do not
/// share any data.
/// </summary>
public static class DocumentPdfGenerator
{
    /// <summary>
    /// Builds the document description and writes the finished PDF to filePath through the
    /// GeneratePdf call chained at the end. The license assignment just below has to come first,
    /// because QuestPDF checks it when it generates.
    /// </summary>
    public static void Generate(DocumentModel model, string filePath)
    {
        // Licence QuestPDF Community
        QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Community;

        // Nothing is written until the whole description is complete and GeneratePdf runs. An
        // exception thrown inside any lambda therefore stops the file from being produced.
        Document.Create(container =>
        {
            container.Page(page =>
            {
                // Only the exact string "A5" picks A5. Any other value, including null or "a5",
                // falls back to A4.
                page.Size(model.Settings.Format == "A5"
                    ? (QuestPDF.Helpers.PageSize)PageSizes.A5
                    : (QuestPDF.Helpers.PageSize)PageSizes.A4);
                
                // The same 1.2 cm margin applies to all four sides. It narrows the width shared by
                // the relative columns and rows below.
                page.Margin(1.2f, Unit.Centimetre);
                // Sets the base style that every text inherits unless a later call overrides it.
                // Economic printing switches body text from dark grey to pure black.
                page.DefaultTextStyle(x => x
                    .FontSize(model.Settings.FontSize) // Police variant du Template 03
                    .FontColor(model.Settings.EconomicPrinting ? Colors.Black : Colors.Grey.Darken4)
                    .FontFamily("DejaVu Sans"));

                // 1. ENTÊTE PROFESSIONNEL (TEMPLATE 03)
                page.Header().Column(headerCol =>
                {
                    // The header row splits its width 1.5 : 1, so the issuer block gets 60% and
                    // the title block gets 40%.
                    headerCol.Item().Row(row =>
                    {
                        // Partie Gauche : Emetteur
                        row.RelativeItem(1.5f).Column(emitCol =>
                        {
                            // The company name is upper-cased with invariant rules, so the result
                            // does not depend on the machine's culture.
                            emitCol.Item().Text(model.Settings.CompanyName.ToUpperInvariant())
                                .FontSize(15)
                                .Bold()
                                .ExtraBlack()
                                .LetterSpacing(0.04f)
                                .FontColor(model.Settings.EconomicPrinting ? Colors.Black : Colors.Grey.Darken3);
                            
                            // Each optional issuer line below is left out entirely when its
                            // setting is null, empty or whitespace, so no empty rows are reserved.
                            if (!string.IsNullOrWhiteSpace(model.Settings.TaxId))
                                emitCol.Item().Text(model.T("NCC: {0}", model.Settings.TaxId)).FontSize(8);

                            if (!string.IsNullOrWhiteSpace(model.Settings.ManagerName))
                                emitCol.Item().Text(model.T("Gérant: {0}", model.Settings.ManagerName)).FontSize(8);

                            if (!string.IsNullOrWhiteSpace(model.Settings.SocialCapital))
                                emitCol.Item().Text(model.T("Capital: {0}", model.Settings.SocialCapital)).FontSize(8);

                            // Phone and email are shown smaller and lighter than the legal
                            // identifiers above them.
                            if (!string.IsNullOrWhiteSpace(model.Settings.CompanyPhone))
                                emitCol.Item().Text(model.Settings.CompanyPhone).FontSize(6.5f).FontColor(Colors.Grey.Darken1);

                            if (!string.IsNullOrWhiteSpace(model.Settings.CompanyEmail))
                                emitCol.Item().Text(model.Settings.CompanyEmail).FontSize(6.5f).FontColor(Colors.Grey.Darken1);
                        });

                        // Partie Droite : Titre et Métadonnées
                        row.RelativeItem(1f).AlignRight().Column(metaCol =>
                        {
                            // The document type string itself, upper-cased, serves as the visible
                            // title. The same string also drives the recipient heading further
                            // down.
                            metaCol.Item().Text(model.DocumentType.ToUpperInvariant())
                                .FontSize(11.5f)
                                .Bold()
                                .LetterSpacing(0.02f)
                                .FontColor(model.Settings.EconomicPrinting ? Colors.Black : Colors.Grey.Darken3);

                            // The document number is printed exactly as stored, with an "N°"
                            // prefix.
                            metaCol.Item().PaddingTop(2).Text($"N° {model.DocumentNumber}")
                                .FontSize(13)
                                .Bold()
                                .ExtraBlack();

                            // The date always uses day/month/year order, whatever the current
                            // culture.
                            metaCol.Item().Text($"Date: {model.Date:dd/MM/yyyy}").FontSize(9).FontColor(Colors.Grey.Darken2);
                        });
                    });

                    // Filet d'en-tête
                    headerCol.Item().PaddingVertical(10).LineHorizontal(1.5f)
                        .LineColor(model.Settings.EconomicPrinting ? Colors.Grey.Darken2 : Colors.Grey.Darken1);
                });

                // 2. CONTENU DU DOCUMENT
                page.Content().Column(contentCol =>
                {
                // The content holds two stacked blocks: this one (parties, lines, conditions and
                // totals), then a supplementary block for vehicle, payments and source document.
                contentCol.Item().PaddingVertical(12).Column(col =>
                {
                    // SECTION : IDENTIFICATION CLIENT & LIVREZ À (TEMPLATE 03)
                    col.Item().Row(row =>
                    {
                        // The left half holds the recipient. Its heading depends on the document
                        // type.
                        row.RelativeItem().Column(c1 =>
                        {
                            // The heading comes from exact matches on DocumentType: "Bon de
                            // livraison", "Bon de commande fournisseur" and "Devis / Proforma"
                            // each get their own heading. Every other type, including a
                            // differently cased one, gets "FACTURER À".
                            c1.Item().Text(model.DocumentType == "Bon de livraison" ? model.T("LIVRER À") :
                                           model.DocumentType == "Bon de commande fournisseur" ? model.T("FOURNISSEUR") :
                                           model.DocumentType == "Devis / Proforma" ? model.T("DESTINATAIRE / DEVIS POUR") : model.T("FACTURER À"))
                                .FontSize(7.5f)
                                .Bold()
                                .FontColor(Colors.Black)
                                .LetterSpacing(0.06f);
                            
                            // A blank customer name is replaced by the cash-customer label, so the
                            // recipient line is never empty.
                            var custDisplayName = !string.IsNullOrWhiteSpace(model.CustomerName)
                                ? model.CustomerName.ToUpperInvariant()
                                : model.T("CLIENT COMPTANT");

                            c1.Item().PaddingTop(3).Text(custDisplayName)
                                .FontSize(12)
                                .Bold()
                                .FontColor(Colors.Black);

                            // Phone, address and email are each printed only when non-blank.
                            // Missing ones close the gap instead of leaving space.
                            if (!string.IsNullOrWhiteSpace(model.CustomerPhone))
                                c1.Item().PaddingTop(2).Text(model.CustomerPhone)
                                    .FontSize(8.5f)
                                    .FontColor(Colors.Grey.Darken2);

                            if (!string.IsNullOrWhiteSpace(model.CustomerAddress))
                                c1.Item().Text(model.CustomerAddress)
                                    .FontSize(8)
                                    .FontColor(Colors.Grey.Darken2);

                            if (!string.IsNullOrWhiteSpace(model.CustomerEmail))
                                c1.Item().Text(model.CustomerEmail)
                                    .FontSize(8)
                                    .FontColor(Colors.Grey.Darken2);

                            // The customer tax number needs both the ShowCustomerNcc setting and a
                            // non-blank value.
                            if (model.Settings.ShowCustomerNcc && !string.IsNullOrWhiteSpace(model.CustomerNcc))
                                c1.Item().Text(model.T("NCC: {0}", model.CustomerNcc))
                                    .FontSize(8)
                                    .FontColor(Colors.Grey.Darken3);
                        });

                        // The right half shows either the delivery location or a due date, never
                        // both. A non-blank DeliveryLocation wins.
                        row.RelativeItem().AlignRight().Column(c2 =>
                        {
                            if (!string.IsNullOrWhiteSpace(model.DeliveryLocation))
                            {
                                c2.Item().Text(model.T("LIEU DE LIVRAISON")).FontSize(7.5f).Bold().FontColor(Colors.Black).LetterSpacing(0.06f);
                                c2.Item().PaddingTop(3).Text(model.DeliveryLocation).FontSize(9.5f).Bold().FontColor(Colors.Black);
                            }
                            else
                            {
                                // Due date branch, used whenever no delivery location is set.
                                c2.Item().Text(model.T("ÉCHÉANCE")).FontSize(7.5f).Bold().FontColor(Colors.Black).LetterSpacing(0.06f);
                                // Without an explicit DateEcheance the due date is Date plus 30
                                // days. For example, 15/01/2024 gives 14/02/2024.
                                string dueDateVal = model.DateEcheance.HasValue
                                    ? model.DateEcheance.Value.ToString("dd/MM/yyyy")
                                    : model.Date.AddDays(30).ToString("dd/MM/yyyy");
                                c2.Item().PaddingTop(3).Text(dueDateVal).FontSize(12).Bold().FontColor(Colors.Black);
                            }
                        });
                    });

                    // An empty item used purely as vertical spacing before the lines table.
                    col.Item().PaddingVertical(18);

                    // 3. TABLEAU DES LIGNES ARTICLES (STYLE TEMPLATE 03)
                    col.Item().Table(table =>
                    {
                        // The index column is fixed at 30 points. The rest of the width is split
                        // 4.5 : 1 : 2 : 2, a total of 9.5 parts. With 475 points left, designation
                        // gets 225 and quantity 50, while unit price and total get 100 each.
                        table.ColumnsDefinition(columns =>
                        {
                            columns.ConstantColumn(30); // #
                            columns.RelativeColumn(4.5f);  // Désignation
                            columns.RelativeColumn(1);  // Qté
                            columns.RelativeColumn(2);  // PU HT
                            columns.RelativeColumn(2);  // Total HT
                        });

                        // Header du tableau (fond sombre)
                        var headBg = model.Settings.EconomicPrinting ? Colors.Grey.Darken3 : Color.FromHex("#0F172A");

                        // QuestPDF repeats a table header on each page the table spans, so long
                        // line lists keep their column titles.
                        table.Header(header =>
                        {
                            // Header cells are added in the same left-to-right order as the column
                            // definitions. Reordering one without the other would mislabel the
                            // columns.
                            header.Cell().Background(headBg).Padding(5).AlignCenter()
                                .Text("#").Bold().FontSize(7.5f).FontColor(Colors.White);
                            header.Cell().Background(headBg).Padding(5)
                                .Text(model.T("DÉSIGNATION")).Bold().FontSize(7.5f).FontColor(Colors.White);
                            header.Cell().Background(headBg).Padding(5).AlignCenter()
                                .Text(model.T("QTÉ")).Bold().FontSize(7.5f).FontColor(Colors.White);
                            header.Cell().Background(headBg).Padding(5).AlignRight()
                                .Text(model.T("PRIX UNIT.")).Bold().FontSize(7.5f).FontColor(Colors.White);
                            header.Cell().Background(headBg).Padding(5).AlignRight()
                                .Text(model.T("TOTAL")).Bold().FontSize(7.5f).FontColor(Colors.White);
                        });

                        // Each line adds exactly five cells, which QuestPDF places left to right
                        // and wraps into the next row. Adding or removing a cell here shifts every
                        // following cell.
                        for (int i = 0; i < model.Lines.Count; i++)
                        {
                            var l = model.Lines[i];
                            
                            // The row number shown is 1-based (i + 1), independent of any
                            // numbering stored on the line.
                            table.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten2).Padding(5).AlignCenter()
                                .Text($"{i + 1}").FontSize(8).FontColor(Colors.Grey.Darken2);
                                
                            // The designation cell is a nested column, so serial numbers can sit
                            // under the name inside the same row.
                            table.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten2).Padding(5).Column(col =>
                            {
                                col.Item().Text(l.Designation).FontSize(8.5f).Bold().FontColor(Colors.Black);
                                // Serial numbers appear only when the ShowSerialNumbers setting is
                                // on and the line has a non-blank value.
                                if (model.Settings.ShowSerialNumbers && !string.IsNullOrWhiteSpace(l.SerialNumbers))
                                    col.Item().PaddingTop(1).Text($"S/N: {l.SerialNumbers}").FontSize(7.5f).FontColor(Colors.Grey.Darken2).Italic();
                            });
                            
                            // Blank units and the default unit "U" add no suffix. Any other unit
                            // is appended after a space, for example a quantity of 2 with unit
                            // "kg" prints the formatted quantity followed by " kg".
                            string unitPostfix = (string.IsNullOrWhiteSpace(l.Unite) || l.Unite == "U") ? "" : $" {l.Unite}";
                            table.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten2).Padding(5).AlignCenter()
                                .Text($"{Mon_Gestionnaire_Pro.Common.Qty.Format(l.Quantite)}{unitPostfix}").FontSize(8);
                                
                            // The N0 format rounds to whole numbers and adds group separators from
                            // the current culture, followed by the configured currency. Amounts
                            // are shown as stored and are not recomputed from quantity and price.
                            table.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten2).Padding(5).AlignRight()
                                .Text($"{l.PrixUnitaireHT:N0} {AppConfig.Currency}").FontSize(8);
                                
                            // The line total is the stored TotalHT, semi-bold to set it apart from
                            // the unit price.
                            table.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten2).Padding(5).AlignRight()
                                .Text($"{l.TotalHT:N0} {AppConfig.Currency}").FontSize(8).SemiBold();
                        }
                    });

                    // Spacer between the lines table and the conditions and totals row.
                    col.Item().PaddingVertical(16);

                    // 4. SECTION CONDITIONS LÉGALES & RÉCAPITULATIF FINANCIER
                    col.Item().Row(row =>
                    {
                        // Conditions générales & Garantie
                        row.RelativeItem(3.2f).Column(c =>
                        {
                            // The left part of this row takes 3.2 of 6 relative parts, next to the
                            // 2.8-part totals box and a fixed gutter.
                            c.Item().Text(model.T("Conditions & Garantie :")).FontSize(8.5f).Bold().FontColor(Colors.Black);
                            // Built-in conditions text, used only when the model provides no
                            // LegalMentionsText of its own.
                            string legalText = model.T("Le paiement est exigible à la réception de la facture. Une clause de réserve de propriété s'applique : le matériel reste la propriété du vendeur jusqu'au paiement intégral du prix. La garantie accordée sur le matériel est de 03 mois. En cas de retard, une pénalité de 1,5% par mois sera appliquée.");
                            if (!string.IsNullOrWhiteSpace(model.LegalMentionsText))
                            {
                                // A non-blank custom text replaces the default completely rather
                                // than being added to it.
                                legalText = model.LegalMentionsText;
                            }
                            // Notes are appended on a new line whether the default or the custom
                            // conditions are in use.
                            if (!string.IsNullOrWhiteSpace(model.Notes)) legalText += $"\nNotes : {model.Notes}";
                            // A line height of 1.25 keeps the long conditions paragraph readable
                            // at 7.5 pt.
                            c.Item().PaddingTop(3).Text(legalText).FontSize(7.5f).FontColor(Colors.Grey.Darken2).LineHeight(1.25f);
                            
                            // The amount in words needs both the ShowAmountInWords setting and a
                            // non-blank text. Otherwise the heading is left out as well.
                            if (model.Settings.ShowAmountInWords && !string.IsNullOrWhiteSpace(model.AmountInWordsText))
                            {
                                c.Item().PaddingTop(8).Text(model.T("Arrêté la présente facture à la somme de :")).FontSize(7.5f).Bold().FontColor(Colors.Black);
                                c.Item().PaddingTop(1).Text(model.AmountInWordsText).FontSize(7.5f).Italic().FontColor(Colors.Grey.Darken3);
                            }
                        });

                        // A fixed 20-point gap between the conditions column and the totals box.
                        row.ConstantItem(20); // Gouttière

                        // Tableau récapitulatif des totaux
                        row.RelativeItem(2.8f).Border(1.5f).BorderColor(Colors.Black).CornerRadius(8).Padding(10).Column(tot =>
                        {
                            // Ligne de total
                            void TotalRow(string label, string val, bool bold = false, float size = 8f, string? color = null)
                            {
                                // Local helper that closes over the totals column and appends one
                                // label/value row per call. The label goes through model.T, and
                                // both halves take equal width.
                                tot.Item().PaddingVertical(1.5f).Row(r =>
                                {
                                    var labelText = r.RelativeItem(1).Text(model.T(label)).FontSize(size).FontColor(Colors.Grey.Darken3);
                                    // Bold also forces black, overriding the grey default set on
                                    // the label just above.
                                    if (bold) labelText.Bold().FontColor(Colors.Black);
                                    
                                    var valText = r.RelativeItem(1).AlignRight().Text(val).FontSize(size);
                                    if (bold) valText.Bold().FontColor(Colors.Black);
                                    // A colour is applied after the bold styling, so it wins. A
                                    // bold orange row keeps an orange value and a black label.
                                    if (color != null) valText.FontColor(color);
                                });
                            }

                            // Cascade SYSCOHADA
                            if (model.HasSyscohadaCascadeExtras)
                            {
                                // Cascade mode shows gross amount, commercial discount, net
                                // commercial amount, cash discount, net financial amount,
                                // transport and packaging, in that order. Each step after the
                                // gross amount appears only when its amount is above zero.
                                TotalRow("Montant Brut HT", $"{model.EffectiveMontantBrutHT:N0} {AppConfig.Currency}", size: 8f);
                                // The net commercial subtotal is shown only together with a
                                // discount. Without a discount it would just repeat the gross
                                // amount.
                                if (model.EffectiveReductionsCommercialesHT > 0)
                                {
                                    TotalRow("Remise globale", $"-{model.EffectiveReductionsCommercialesHT:N0} {AppConfig.Currency}", size: 8f, color: Colors.Orange.Darken2);
                                    TotalRow("Net commercial HT", $"{model.EffectiveNetCommercialHT:N0} {AppConfig.Currency}", bold: true, size: 8f);
                                }
                                // Cash discount and its net financial subtotal come in a pair, in
                                // the same way as the commercial discount.
                                if (model.EscompteHT > 0)
                                {
                                    // Deductions carry a leading minus sign and orange colour,
                                    // while additions further down carry a plus sign and blue.
                                    TotalRow("Escompte", $"-{model.EscompteHT:N0} {AppConfig.Currency}", size: 8f, color: Colors.Orange.Darken2);
                                    TotalRow("Net financier HT", $"{model.EffectiveNetFinancierHT:N0} {AppConfig.Currency}", bold: true, size: 8f);
                                }
                                if (model.FraisTransportHT > 0)
                                    TotalRow("Frais de transport", $"+{model.FraisTransportHT:N0} {AppConfig.Currency}", bold: true, size: 8f, color: Colors.Blue.Darken2);
                                // The packaging label changes with the EmballagesConsignes flag.
                                // The amount is formatted the same way in both cases.
                                if (model.EmballagesHT > 0)
                                    TotalRow(model.EmballagesConsignes ? "Emballages consignés" : "Emballages", $"+{model.EmballagesHT:N0} {AppConfig.Currency}", size: 8f, color: Colors.Blue.Darken2);
                            }

                            // The subtotal and VAT rows are printed in every mode, even when the
                            // amounts are zero.
                            TotalRow("Sous-total HT", $"{model.TotalHT:N0} {AppConfig.Currency}", true, 8f);
                            // The VAT rate is worked out as TotalTVA / TotalHT × 100 with two
                            // decimals. For example, 18 000 VAT on 100 000 gives "18.00%". A zero
                            // or negative TotalHT shows 0 and avoids dividing by zero.
                            TotalRow(model.T("TVA ({0:0.00}%)", model.TotalHT > 0 ? (model.TotalTVA / model.TotalHT) * 100 : 0), $"{model.TotalTVA:N0} {AppConfig.Currency}", true, 8f);
                            
                            // Other taxes appear only when positive.
                            if (model.AutresTaxes > 0)
                                TotalRow("Autres taxes", $"+{model.AutresTaxes:N0} {AppConfig.Currency}", true, 8f);
                                
                            // Outside cascade mode the global discount is listed after the taxes.
                            // In cascade mode it has already been shown in the cascade block, so
                            // it is skipped here.
                            if (!model.HasSyscohadaCascadeExtras && model.RemiseGlobale > 0)
                                TotalRow("Remise globale", $"-{model.RemiseGlobale:N0} {AppConfig.Currency}", true, 8f, color: Colors.Orange.Darken2);

                            // TOTAL T.T.C.
                            tot.Item().PaddingVertical(4).LineHorizontal(1.5f).LineColor(Colors.Black);
                            // The grand total row uses larger, heavier text than the lines above
                            // and is separated from them by a rule.
                            tot.Item().PaddingVertical(2).Row(r =>
                            {
                                // The label and amount take equal halves, with the amount
                                // right-aligned.
                                r.RelativeItem(1).Text(model.T("TOTAL T.T.C.")).FontSize(10).ExtraBlack().FontColor(Colors.Black);
                                r.RelativeItem(1).AlignRight().Text($"{model.TotalTTC:N0} {AppConfig.Currency}")
                                    .FontSize(11.5f).Bold().FontColor(Colors.Black);
                            });

                            // Situation du paiement
                            if (model.IsPaid || (model.TotalTTC > 0 && model.ResteAPayer <= 0 && model.MontantRecu >= model.TotalTTC))
                            {
                                // Paid branch: reached when IsPaid is set, or when a positive
                                // total has nothing left to pay and the amount received covers it.
                                // It shows only the payment method. The checks run in order, so a
                                // paid document never shows a deposit or balance.
                                tot.Item().PaddingTop(2).Row(r =>
                                {
                                    r.RelativeItem(1).Text(model.T("MODE DE PAIEMENT")).FontSize(7.5f).Bold().FontColor(Colors.Black);
                                    // A null ModePaiement falls back to the cash label. An empty
                                    // string is upper-cased and printed as empty.
                                    r.RelativeItem(1).AlignRight().Text($"{model.ModePaiement?.ToUpperInvariant() ?? model.T("ESPÈCES")}")
                                        .FontSize(7.5f).Bold().FontColor(Colors.Black);
                                });
                            }
                            else if (model.MontantRecu > 0)
                            {
                                // Partial payment: the amount received is shown first, followed by
                                // the balance still due.
                                tot.Item().PaddingTop(2).Row(r =>
                                {
                                    r.RelativeItem(1).Text(model.T("ACOMPTE REÇU")).FontSize(7.5f).Bold().FontColor(Colors.Grey.Darken3);
                                    r.RelativeItem(1).AlignRight().Text($"{model.MontantRecu:N0} {AppConfig.Currency}")
                                        .FontSize(7.5f).Bold().FontColor(Colors.Grey.Darken3);
                                });
                                tot.Item().PaddingTop(1).Row(r =>
                                {
                                    // The balance here is the stored ResteAPayer, not TotalTTC
                                    // minus MontantRecu.
                                    r.RelativeItem(1).Text(model.T("RESTE À PAYER")).FontSize(8).Bold().FontColor(Colors.Black);
                                    r.RelativeItem(1).AlignRight().Text($"{model.ResteAPayer:N0} {AppConfig.Currency}")
                                        .FontSize(8.5f).Bold().FontColor(Colors.Black);
                                });
                            }
                            else if (model.ResteAPayer > 0)
                            {
                                // Reached only when nothing has been received but a balance
                                // remains. A zero total with nothing paid and nothing due shows no
                                // payment line at all.
                                tot.Item().PaddingTop(2).Row(r =>
                                {
                                    r.RelativeItem(1).Text(model.T("RESTE À PAYER")).FontSize(8).Bold().FontColor(Colors.Black);
                                    r.RelativeItem(1).AlignRight().Text($"{model.ResteAPayer:N0} {AppConfig.Currency}")
                                        .FontSize(9.5f).Bold().FontColor(Colors.Black);
                                });
                            }
                        });
                    });
                });

                // 3.5 SECTION DÉTAILS COMPLÉMENTAIRES & HISTORIQUE DES ACOMPTES
                contentCol.Item().Column(col =>
                {
                    // Section Infos Véhicule & Immatriculation
                    bool hasVehicle = !string.IsNullOrWhiteSpace(model.CustomerVehicle);
                    // Either plate on its own is enough to show the plates line.
                    bool hasLicensePlates = !string.IsNullOrWhiteSpace(model.CustomerPlateFront) || !string.IsNullOrWhiteSpace(model.CustomerPlateRear);
                    
                    // The vehicle box needs some vehicle data plus both the
                    // AllowFiscalPersonalization and ShowCustomerVehicle settings.
                    if ((hasVehicle || hasLicensePlates) && model.Settings.AllowFiscalPersonalization && model.Settings.ShowCustomerVehicle)
                    {
                        col.Item().PaddingTop(15).Text(model.T("💎 IMMATRICULATION & VÉHICULE INTERVENU")).FontSize(8.5f).Bold().FontColor(Colors.Black).LetterSpacing(0.04f);
                        col.Item().PaddingTop(5).Border(1).BorderColor(Colors.Grey.Lighten2).CornerRadius(6).Padding(8).Row(row =>
                        {
                            row.RelativeItem().Column(c =>
                            {
                                // The vehicle name is trimmed before printing, so stray spaces do
                                // not shift it.
                                if (hasVehicle)
                                {
                                    c.Item().Row(r =>
                                    {
                                        r.ConstantItem(70).Text(model.T("Véhicule :")).FontSize(7.5f).Bold().FontColor(Colors.Black);
                                        r.RelativeItem().Text(model.CustomerVehicle.Trim()).FontSize(7.5f).SemiBold().FontColor(Colors.Black);
                                    });
                                }
                                
                                if (hasLicensePlates)
                                {
                                    // Top padding is added only when a vehicle row sits above, so
                                    // a box with plates alone has no leading gap.
                                    c.Item().PaddingTop(hasVehicle ? 4 : 0).Row(r =>
                                    {
                                        r.ConstantItem(70).Text(model.T("Plaques :")).FontSize(7.5f).Bold().FontColor(Colors.Black);
                                        
                                        // Builds the plate text from the parts that exist. With
                                        // both plates it reads "AV: <front>   |   AR: <rear>".
                                        // With only one plate there is no separator.
                                        var platesBuilder = new System.Collections.Generic.List<string>();
                                        if (!string.IsNullOrWhiteSpace(model.CustomerPlateFront)) platesBuilder.Add($"AV: {model.CustomerPlateFront.ToUpperInvariant().Trim()}");
                                        if (!string.IsNullOrWhiteSpace(model.CustomerPlateRear)) platesBuilder.Add($"AR: {model.CustomerPlateRear.ToUpperInvariant().Trim()}");
                                        
                                        // Plates are upper-cased and trimmed, then printed in the
                                        // heaviest weight for legibility.
                                        r.RelativeItem().Text(string.Join("   |   ", platesBuilder)).FontSize(7.5f).ExtraBlack().FontColor(Colors.Black).LetterSpacing(0.02f);
                                    });
                                }
                            });
                        });
                    }

                    // Section Historique des Encaissements / Escomptes
                    if (model.Payments != null && model.Payments.Count > 0)
                    {
                        // The payment history appears only when Payments is non-null and holds at
                        // least one entry.
                        col.Item().PaddingTop(15).Text(model.T("💳 HISTORIQUE DES ENCAISSEMENTS & ACOMPTES")).FontSize(8.5f).Bold().FontColor(Colors.Black).LetterSpacing(0.04f);
                        
                        // Four columns split 1.5 : 2 : 1.5 : 3, which gives the reference column
                        // the most room.
                        col.Item().PaddingTop(5).Table(payTable =>
                        {
                            payTable.ColumnsDefinition(columns =>
                            {
                                columns.RelativeColumn(1.5f); // Date
                                columns.RelativeColumn(2);    // Mode
                                columns.RelativeColumn(1.5f); // Montant
                                columns.RelativeColumn(3);    // Référence / Note
                            });

                            // The header row repeats on each page if the payment table runs past a
                            // page break.
                            payTable.Header(header =>
                            {
                                // Every header cell uses the same light background and bottom
                                // border.
                                header.Cell().Background(Color.FromHex("#F8FAFC")).BorderBottom(1).BorderColor(Colors.Grey.Lighten2).Padding(5)
                                    .Text(model.T("DATE / HEURE")).Bold().FontSize(7).FontColor(Colors.Grey.Darken3);
                                header.Cell().Background(Color.FromHex("#F8FAFC")).BorderBottom(1).BorderColor(Colors.Grey.Lighten2).Padding(5)
                                    .Text(model.T("MODE PAIEMENT")).Bold().FontSize(7).FontColor(Colors.Grey.Darken3);
                                header.Cell().Background(Color.FromHex("#F8FAFC")).BorderBottom(1).BorderColor(Colors.Grey.Lighten2).Padding(5).AlignRight()
                                    .Text(model.T("MONTANT")).Bold().FontSize(7).FontColor(Colors.Grey.Darken3);
                                header.Cell().Background(Color.FromHex("#F8FAFC")).BorderBottom(1).BorderColor(Colors.Grey.Lighten2).Padding(5)
                                    .Text(model.T("RÉFÉRENCE / NOTES")).Bold().FontSize(7).FontColor(Colors.Grey.Darken3);
                            });

                            // One row per payment, in list order. Each row adds four cells,
                            // matching the four columns.
                            foreach (var pay in model.Payments)
                            {
                                // Payment dates include hours and minutes, unlike the document
                                // dates.
                                payTable.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten1).Padding(5)
                                    .Text(pay.Date.ToString("dd/MM/yyyy HH:mm")).FontSize(7.5f).FontColor(Colors.Grey.Darken2);
                                // The payment mode is upper-cased to match the mode shown in the
                                // totals box.
                                payTable.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten1).Padding(5)
                                    .Text(pay.PaymentMode.ToUpperInvariant()).FontSize(7.5f).Bold().FontColor(Colors.Black);
                                // Amounts use the same whole-number N0 format and currency suffix
                                // as the totals.
                                payTable.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten1).Padding(5).AlignRight()
                                    .Text($"{pay.Amount:N0} {AppConfig.Currency}").FontSize(8.5f).Bold().FontColor(Colors.Black);
                                // The last column prints the payment's Status value.
                                payTable.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten1).Padding(5)
                                    .Text(pay.Status).FontSize(7.5f).FontColor(Colors.Grey.Darken2);
                            }
                        });
                    }

                    // Section Origine commerciale du document
                    if (!string.IsNullOrWhiteSpace(model.SourceDocumentNumber))
                    {
                        // A shaded box linking this document to the number of the document it came
                        // from. It is shown only when that number is non-blank.
                        col.Item().PaddingTop(15).Background(Color.FromHex("#F1F5F9")).Border(1).BorderColor(Colors.Grey.Lighten2).CornerRadius(6).Padding(8).Row(r =>
                        {
                            // The label and the number share the row equally, with the number
                            // right-aligned.
                            r.RelativeItem().Text($"🔗 {model.T("Document d'origine traité :")} ").FontSize(7.5f).SemiBold().FontColor(Colors.Grey.Darken2);
                            r.RelativeItem().AlignRight().Text($"{model.SourceDocumentNumber}").FontSize(7.5f).ExtraBlack().FontColor(Colors.Black);
                        });
                    }
                });
                });

                // 4. PIED DE PAGE LEGAL (TEMPLATE 03)
                page.Footer().PaddingTop(5).Column(footer =>
                {
                    // A full-width black rule separates the footer from the page content.
                    footer.Item().LineHorizontal(1).LineColor(Colors.Black);
                    footer.Item().PaddingTop(6).Row(row =>
                    {
                        // Company name and tax id are joined with a dash even when the tax id is
                        // blank.
                        row.RelativeItem().Text($"{model.Settings.CompanyName} — {model.Settings.TaxId}")
                            .FontSize(7.5f).Bold().FontColor(Colors.Black);
                        
                        // The timestamp is the local clock at generation time, so regenerating the
                        // same document changes it.
                        row.RelativeItem().AlignCenter().Text(model.T("Document généré — {0}", DateTime.Now.ToString("dd/MM/yyyy HH:mm")))
                            .FontSize(6.5f).FontColor(Colors.Grey.Medium).Italic();

                        // Builds "Page X / Y" from spans, so the fixed text and the page numbers
                        // can be styled separately.
                        row.RelativeItem().AlignRight().Text(t => {
                            t.Span(model.T("Page ")).FontSize(7.5f).FontColor(Colors.Grey.Medium).Bold();
                            // CurrentPageNumber and TotalPages are placeholders that QuestPDF
                            // fills in for each page while it renders.
                            t.CurrentPageNumber().FontSize(7.5f).FontColor(Colors.Grey.Medium).Bold().ExtraBlack();
                            t.Span(model.T(" / ")).FontSize(7.5f).FontColor(Colors.Grey.Medium).Bold();
                            t.TotalPages().FontSize(7.5f).FontColor(Colors.Grey.Medium).Bold().ExtraBlack();
                        });
                    });
                });
            });
        })
        .GeneratePdf(filePath);
    }
}
