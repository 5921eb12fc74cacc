/*
 * Builds the parts of a QuestPDF sales document from a DocumentModel: the two-column header, each
 * line item's designation block, the total, paid and remaining rows, the signature and QR footer,
 * and the per-page legal footer. Each helper writes into a row or column descriptor supplied by
 * the caller, so the order of calls inside a method is the order on the page. Labels pass through
 * model.T, and amounts use the N0 format with AppConfig.Currency, so they print with no decimals.
 * If drawing the logo or the signature image throws, the exception is swallowed and the element is
 * left out.
 */
using System;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Services.Documents;

public static partial class DocumentPdfGenerator
{
    /// <summary>
    /// The left half stacks an optional logo, a bordered fiscal box and a labelled info list. A
    /// fixed gap of 8 points on A5 or 14 otherwise follows, and then the right half, which
    /// composeRight fills. Both halves have weight 5, so they share the remaining width equally.
    /// </summary>
    private static void renderHeaderRow(RowDescriptor row, DocumentModel model, bool hasLogo, string? logoPath, float logoHeight, float baseFontSize, bool isA5, Action<ColumnDescriptor> composeRight)
    {
        row.RelativeItem(5).Column(left =>
        {
            // The logo goes here only when the position setting is exactly "Gauche". The
            // null-forgiving operator on logoPath relies on hasLogo being true only when a path is
            // set.
            if (hasLogo && model.Settings.LogoPosition == "Gauche")
                try { left.Item().PaddingBottom(4).Height(logoHeight).Image(logoPath!).FitArea(); } catch { }

            left.Item().Border(0.8f).BorderColor(Colors.Black).CornerRadius(5).Padding(6).Column(fiscal =>
            {
                fiscal.Item().Text(model.CompanyName.ToUpperInvariant()).Bold().FontSize(baseFontSize + 2);
                if (!string.IsNullOrWhiteSpace(model.Ncc)) fiscal.Item().PaddingTop(2).Text(model.T("NCC : {0}", model.Ncc)).FontSize(baseFontSize);
                if (!string.IsNullOrWhiteSpace(model.RegimeImposition)) fiscal.Item().PaddingTop(1).Text(model.T("Régime d'imposition : {0}", model.RegimeImposition)).FontSize(baseFontSize);
                if (!string.IsNullOrWhiteSpace(model.CentreImpots)) fiscal.Item().PaddingTop(1).Text(model.T("Centre des impôts : {0}", model.CentreImpots)).FontSize(baseFontSize);
            });

            left.Item().PaddingTop(5).Column(info =>
            {
                void I(string label, string? val) { if (!string.IsNullOrWhiteSpace(val)) info.Item().PaddingVertical(0.8f).Text(t => { t.Span(model.T("{0} : ", model.T(label))).FontSize(baseFontSize - 0.5f); t.Span(val).FontSize(baseFontSize - 0.5f); }); }

                I("RCCM", model.Rccm);
                I("Références bancaires", model.BankDetails);
                I("Établissement", model.CompanyName);
                I("Adresse", model.Adresse);
                I("N° Tel", model.Telephone);
                I("Mail", model.Email);
                // The seller line needs the setting to be on as well as a value.
                if (model.Settings.ShowSellerName && !string.IsNullOrWhiteSpace(model.Vendeur))
                    I("Nom du vendeur", model.Vendeur);
                // Falls back to the company name when the point of sale is blank, so this line is
                // skipped only if both are blank.
                I("Nom de PDV", !string.IsNullOrWhiteSpace(model.PointDeVente) ? model.PointDeVente : model.CompanyName);
                // The formatted date is never blank, so this line always prints.
                I("Date et heure", $"{model.Date:dd/MM/yyyy HH:mm:ss}");
                I("Mode de paiement", model.ModePaiement);
                if (!string.IsNullOrWhiteSpace(model.ConditionsLivraison)) I("Conditions de livraison", model.T(model.ConditionsLivraison));
                if (!string.IsNullOrWhiteSpace(model.DeliveryNoteReference)) I("Réf. BL", model.DeliveryNoteReference);

                // Payment terms come from ConditionsPaiement, then LegalMentionsText, then a fixed
                // translated default. Because of this chain, the Conditions line below always
                // prints.
                var condPaiement = !string.IsNullOrWhiteSpace(model.ConditionsPaiement) ? model.ConditionsPaiement :
                    (!string.IsNullOrWhiteSpace(model.LegalMentionsText) ? model.LegalMentionsText : model.T("Le paiement est exigible à la réception de la facture. Une clause de réserve de propriété s'applique : le matériel reste la propriété du vendeur jusqu'au paiement intégral du prix. En cas de retard, une pénalité de 1,5% par mois sera appliqué"));

                info.Item().PaddingTop(4).Text(model.T("Conditions : {0}", condPaiement)).FontSize(baseFontSize - 1.2f).FontColor(Colors.Grey.Darken3);
            });
        });

        row.ConstantItem(isA5 ? 8 : 14);

        row.RelativeItem(5).Column(composeRight);
    }

    /// <summary>
    /// The designation is printed bold. Under it go optional detail lines: the discount only when
    /// it is positive, the options, the serial number, and the warranty only when its month count
    /// is positive. For example, Remise 2500 prints as "Remise : -2 500" or "-2,500", depending on
    /// the current culture's group separator.
    /// </summary>
    private static void renderDesignation(ColumnDescriptor col, DocumentModel model, DocumentLineItem l)
    {
        col.Item().Text(l.FullDesignation).SemiBold().FontSize(8.5f).FontColor(Colors.Black);
        if (l.Remise > 0)
            col.Item().Text(model.T("Remise : -{0:N0} {1}", l.Remise, AppConfig.Currency)).FontSize(7f).FontColor(Colors.Orange.Darken3);
        if (!string.IsNullOrWhiteSpace(l.OptionsDisplay))
            col.Item().Text(l.OptionsDisplay).FontSize(7f).FontColor(Colors.Orange.Darken3);
        if (!string.IsNullOrWhiteSpace(l.SerialNumber))
            col.Item().Text(model.T("N° Série : {0}", l.SerialNumber)).FontSize(7f).FontColor(Colors.Grey.Darken2);
        if (l.DureeGarantieMois > 0)
            col.Item().Text(model.T("Garantie : {0} mois", l.DureeGarantieMois)).FontSize(7f).FontColor(Colors.Green.Darken3);
    }

    private static void totalRow(RowDescriptor r, DocumentModel model)
    {
        r.RelativeItem().Text(model.T("TOTAL")).Bold().FontSize(12f).FontColor(Colors.Black);
        r.RelativeItem().AlignRight().Text($"{model.TotalTTC:N0} {AppConfig.Currency}").Bold().FontSize(12f).FontColor(Colors.Black);
    }

    /// <summary>
    /// The paid amount comes from the caller rather than from the model, so the caller chooses
    /// which payment figure is shown.
    /// </summary>
    private static void paidRow(RowDescriptor r, DocumentModel model, decimal amount)
    {
        r.RelativeItem().Text(model.T("Payé")).FontSize(8.5f).FontColor(Colors.Grey.Darken2);
        r.RelativeItem().AlignRight().Text($"{amount:N0} {AppConfig.Currency}").Bold().FontSize(8.5f).FontColor(Color.FromHex("#16A34A"));
    }

    private static void remainingRow(RowDescriptor r, DocumentModel model)
    {
        r.RelativeItem().Text(model.T("Reste à payer")).Bold().FontSize(9f).FontColor(Colors.Red.Darken2);
        r.RelativeItem().AlignRight().Text($"{model.ResteAPayer:N0} {AppConfig.Currency}").Bold().FontSize(9f).FontColor(Colors.Red.Darken2);
    }

    /// <summary>
    /// The left block holds the bank details and mobile payment at weight 3.2. A 20-point gap
    /// follows. The right block at weight 2.8 holds the company name, the signature, the signature
    /// line, its caption and the QR code.
    /// </summary>
    private static void renderFooter(RowDescriptor row, DocumentModel model)
    {
        row.RelativeItem(3.2f).Column(left =>
        {
            if (!string.IsNullOrWhiteSpace(model.BankDetails))
                left.Item().Text(model.BankDetails).FontSize(7.5f).FontColor(Colors.Black).LineHeight(1.25f);
            if (!string.IsNullOrWhiteSpace(model.MobilePayment))
                left.Item().PaddingTop(2).Text(model.T("Paiement Mobile : {0}", model.MobilePayment)).FontSize(7.2f).FontColor(Colors.Blue.Darken3);
        });
        row.ConstantItem(20);
        row.RelativeItem(2.8f).AlignRight().Column(right =>
        {
            right.Item().Text(model.CompanyName.ToUpperInvariant()).Bold().FontSize(8.5f).FontColor(Colors.Black);
            // The signature image needs the setting on, a non-blank path and an existing file.
            // Otherwise 22 points of padding leave blank space above the signature line.
            if (model.Settings.ShowSignature && !string.IsNullOrWhiteSpace(model.SignaturePath) && System.IO.File.Exists(model.SignaturePath))
            {
                try { right.Item().PaddingTop(2).Height(35).Image(model.SignaturePath).FitArea(); } catch { }
            }
            else
            {
                right.Item().PaddingTop(22);
            }
            right.Item().Row(r =>
            {
                r.AutoItem().Width(110).LineHorizontal(0.5f).LineColor(Colors.Grey.Lighten1);
            });
            right.Item().PaddingTop(1).Text(model.T("Signature & Cachet")).FontSize(7).FontColor(Colors.Grey.Darken2);

            // The QR payload is built from the model, and the 40 by 40 image is added only when
            // GenerateQrCodeBytes returns bytes.
            var qrContent = DocumentQrPayload.Build(model);
            var qrBytes = DocumentPdfGenerator.GenerateQrCodeBytes(qrContent);
            if (qrBytes != null)
            {
                right.Item().PaddingTop(6).Row(qrRow =>
                {
                    qrRow.AutoItem().Column(qrCol =>
                    {
                        qrCol.Item().Width(40).Height(40).Image(qrBytes).FitArea();
                        qrCol.Item().PaddingTop(1).Text(model.T("Scannez pour vérifier")).FontSize(5.5f).FontColor(Colors.Grey.Darken2);
                    });
                });
            }
        });
    }

    private static void renderPageFooter(ColumnDescriptor footer, DocumentModel model)
    {
        // Only the parts that have values are joined to the company name. For example, with Ncc
        // "A1" and a blank Rccm, the line reads "Name · NIF: A1".
        string legal1 = model.CompanyName + (string.IsNullOrWhiteSpace(model.Ncc) ? "" : model.T(" · NIF: {0}", model.Ncc)) + (string.IsNullOrWhiteSpace(model.Rccm) ? "" : model.T(" · RCCM: {0}", model.Rccm));
        footer.Item().Row(r =>
        {
            r.RelativeItem().AlignCenter().Text(legal1).FontSize(7f).FontColor(Colors.Grey.Darken2);
            // The page counter renders as, for example, "Page 2 / 5", using QuestPDF's current
            // page and total pages placeholders.
            r.AutoItem().AlignRight().Text(t => { t.DefaultTextStyle(x => x.FontSize(7f).FontColor(Colors.Grey.Darken2)); t.Span(model.T("Page ")); t.CurrentPageNumber(); t.Span(" / "); t.TotalPages(); });
        });
    }
}
