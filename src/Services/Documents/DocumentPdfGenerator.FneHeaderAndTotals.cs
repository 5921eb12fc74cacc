/*
 * Lays out parts of an electronic standardised invoice with QuestPDF: the right-hand header block,
 * the line-items table and two forms of the totals block. Each method draws into a descriptor the
 * caller supplies and takes its data from the DocumentModel. Labels go through model.T, and font
 * sizes are offsets from baseFontSize. Both totals methods print the same rows in the same order.
 * ComposeTotalsRow pushes a fixed-width table to the right, while ComposeTotalsSummary adds a
 * heading and lets the table fill its column.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Mon_Gestionnaire_Pro.Services.Documents;

public static partial class DocumentPdfGenerator
{
    /// <summary>
    /// Fills the header's right column from top to bottom: logo or company name, document title
    /// with number, QR code beside the emblem, then the client block. When hasLogo is true,
    /// logoPath must be non-null, because it is dereferenced with the null-forgiving operator.
    /// </summary>
    private static void ComposeFactureFneHeaderRight(ColumnDescriptor right, DocumentModel model, bool hasLogo, string? logoPath, float logoHeight, float baseFontSize, bool isA5)
    {
        // When LogoPosition is "Gauche", neither the logo nor the company name is drawn in this
        // column.
        if (hasLogo && model.Settings.LogoPosition != "Gauche")
        {
            // If building the image throws, for example on an unreadable file, the bold company
            // name at baseFontSize + 2 is drawn instead.
            try
            {
                // The box has a fixed height of logoHeight, so FitArea scales the image to that
                // height while keeping its proportions.
                var logoBox = right.Item().Height(logoHeight);
                if (model.Settings.LogoPosition == "Centre")
                    logoBox.AlignCenter().Image(logoPath!).FitArea();
                else
                    logoBox.AlignRight().Image(logoPath!).FitArea();
            }
            catch { right.Item().AlignRight().Text(model.CompanyName).Bold().FontSize(baseFontSize + 2); }
        }
        else if (!hasLogo && model.Settings.LogoPosition != "Gauche")
        {
            // With no logo, the company name is drawn in upper case and the primary colour,
            // slightly larger than the fallback name.
            right.Item().AlignRight().Text(model.CompanyName.ToUpperInvariant())
                .Bold().FontSize(baseFontSize + 3).FontColor(model.Settings.PrimaryColor);
        }

        // A non-blank FNE number takes priority over the internal number. For example, FneNumero "
        // " falls back to Numero.
        var headerNo = !string.IsNullOrWhiteSpace(model.FneNumero)
                     ? model.FneNumero!
                     : model.Numero;
        // Any DocumentType not listed, including null, gets the sales-invoice title.
        var docTitle = model.DocumentType switch
        {
            "Devis / Proforma" => model.T("Devis N°"),
            "Facture d'avoir" => model.T("Facture d'avoir N°"),
            "Bon de livraison" => model.T("Bon de livraison N°"),
            "Reçu de paiement" => model.T("Reçu de paiement N°"),
            "Bon de commande fournisseur" => model.T("Bon de commande N°"),
            _ => model.T("Facture de vente N°")
        };
        right.Item().PaddingTop(3).AlignRight()
            .Text(docTitle + " " + headerNo)
            .FontSize(baseFontSize + 0.5f).Bold();
        right.Item().PaddingTop(5).AlignRight().Row(duo =>
        {
            // Width and height of the square QR code: 58 points on A5, 70 otherwise.
            var fw = isA5 ? 58f : 70f;
            var qrBytes = GenerateQrCodeBytes(DocumentQrPayload.Build(model));

            // When no QR bytes are produced, the QR code is skipped, but the spacer and the emblem
            // are still drawn.
            if (qrBytes != null)
                duo.AutoItem().Width(fw).Height(fw).Image(qrBytes).FitArea();

            duo.ConstantItem(isA5 ? 8f : 12f);
            // EconomicPrinting switches the emblem to monochrome. The emblem is also smaller on
            // A5.
            duo.AutoItem().Element(b => RenderFneEmblem(
                b,
                monochrome: model.Settings.EconomicPrinting,
                size: isA5 ? 44f : 52f,
                label: model.T("FACTURE NORMALISÉE ÉLECTRONIQUE"))
            );
        });

        right.Item().PaddingTop(6).Column(client =>
        {
            client.Item().Text(model.T("Client")).FontSize(baseFontSize + 1).Bold();
            client.Item().PaddingTop(2).Text(t => {
                t.Span(model.T("Nom : ")).FontSize(baseFontSize - 0.5f);
                // A blank customer name prints as the translated "Client comptoir".
                t.Span(!string.IsNullOrWhiteSpace(model.CustomerName) ? model.CustomerName : model.T("Client comptoir")).FontSize(baseFontSize - 0.5f).Bold();
            });
            // The email takes the place of a blank address. If both are blank, the address row is
            // left out.
            var clientAddr = !string.IsNullOrWhiteSpace(model.CustomerAddress) ? model.CustomerAddress : model.CustomerEmail;
            if(!string.IsNullOrWhiteSpace(clientAddr))
                client.Item().PaddingTop(1).Text(t => {
                    t.Span(model.T("Adresse : ")).FontSize(baseFontSize - 0.5f);
                    t.Span(clientAddr).FontSize(baseFontSize - 0.5f);
                });
            // The NCC row needs both the setting switched on and a non-blank value.
            if(model.Settings.ShowCustomerNcc && !string.IsNullOrWhiteSpace(model.CustomerNcc))
                client.Item().PaddingTop(1).Text(t => {
                    t.Span(model.T("NCC : ")).FontSize(baseFontSize - 0.5f);
                    t.Span(model.CustomerNcc).FontSize(baseFontSize - 0.5f);
                });
            // This row is printed on every document. A blank regime defaults to the translated
            // "Microentreprise".
            var clientRegime = !string.IsNullOrWhiteSpace(model.CustomerRegimeImposition) ? model.CustomerRegimeImposition : model.T("Microentreprise");
            client.Item().PaddingTop(1).Text(t => {
                t.Span(model.T("Régime d'imposition : ")).FontSize(baseFontSize - 0.5f);
                t.Span(clientRegime).FontSize(baseFontSize - 0.5f);
            });
        });
    }

    /// <summary>
    /// The caller's widths map in order to the columns Réf, P.U, Qté, Unité, Taxes, Rem. and
    /// Montant. Désignation is the only relative column, so it takes whatever width is left.
    /// </summary>
    private static void ComposeLinesTable(TableDescriptor table, DocumentModel model, float baseFontSize,
        float refW, float puW, float qteW, float unitW, float taxW, float remW, float totW)
    {
        table.ColumnsDefinition(cols =>{
            cols.ConstantColumn(refW);
            cols.RelativeColumn(3.2f);
            cols.ConstantColumn(puW);
            cols.ConstantColumn(qteW);
            cols.ConstantColumn(unitW);
            cols.ConstantColumn(taxW);
            cols.ConstantColumn(remW);
            cols.ConstantColumn(totW);
        });
        table.Header(h => {
            // Adds one header cell. When center and right are both true, center wins.
            void Hdr(string text, bool center = false, bool right = false)
            {
                var cell = h.Cell().Border(0.5f).BorderColor(Colors.Black).Background(Colors.Grey.Lighten4).Padding(2.5f);
                var label = center ? cell.AlignCenter().Text(model.T(text))
                          : right ? cell.AlignRight().Text(model.T(text))
                          : cell.Text(model.T(text));
                label.Bold().FontSize(baseFontSize - 0.5f);
            }
            Hdr("Réf");
            Hdr("Désignation");
            Hdr("P.U HT", false, true);
            Hdr("Qté", true);
            Hdr("Unité", true);
            Hdr("Taxes (%)", true);
            Hdr("Rem. (%)", true);
            Hdr("Montant HT", false, true);
        });

        // QuestPDF fills cells in the order they are added. Each line must therefore add exactly
        // eight cells in column order, or every later cell shifts into the wrong column.
        foreach (var l in model.Lines)
        {
            // ShowEntire stops a cell from splitting across a page break.
            var cRef = table.Cell().ShowEntire().Border(0.5f).BorderColor(Colors.Black).Padding(2.5f);
            cRef.Text(l.Reference).FontSize(baseFontSize - 1);

            var cDes = table.Cell().ShowEntire().Border(0.5f).BorderColor(Colors.Black).Padding(2.5f);
            // Under the bold designation, the options, serial number and lot lines stack in
            // smaller grey text, and only when they are non-blank.
            cDes.Column(dc => {
                 dc.Item().Text(l.FullDesignation).FontSize(baseFontSize - 0.5f).Bold();
                 if (!string.IsNullOrWhiteSpace(l.OptionsDisplay)) dc.Item().PaddingTop(1).Text(l.OptionsDisplay).FontSize(baseFontSize - 1.5f).FontColor(Colors.Grey.Darken2);
                 if (!string.IsNullOrWhiteSpace(l.SerialNumber)) dc.Item().PaddingTop(1).Text(model.T("N° Série : {0}", l.SerialNumber)).FontSize(baseFontSize - 1.5f).FontColor(Colors.Grey.Darken2);
                 if (!string.IsNullOrWhiteSpace(l.LotNumero)) dc.Item().PaddingTop(1).Text(model.T("Lot : {0}", l.LotNumero)).FontSize(baseFontSize - 1.5f).FontColor(Colors.Grey.Darken2);
            });

            var cPu = table.Cell().ShowEntire().Border(0.5f).BorderColor(Colors.Black).Padding(2.5f).AlignRight();
            cPu.Text($"{l.PrixUnitaireHT:N0}").FontSize(baseFontSize - 0.5f);
            var cQty = table.Cell().ShowEntire().Border(0.5f).BorderColor(Colors.Black).Padding(2.5f).AlignCenter();
            cQty.Text($"{Mon_Gestionnaire_Pro.Common.Qty.Format(l.Quantite)}").FontSize(baseFontSize - 0.5f);

            // Colonne Unité
            var unitVal = !string.IsNullOrWhiteSpace(l.Unite) ? l.Unite : "pcs";
            var cUnite = table.Cell().ShowEntire().Border(0.5f).BorderColor(Colors.Black).Padding(2.5f).AlignCenter();
            cUnite.Text(unitVal).FontSize(baseFontSize - 1);

            var cTax = table.Cell().ShowEntire().Border(0.5f).BorderColor(Colors.Black).Padding(2.5f).AlignCenter();
            // Rates above zero pass TauxTva to a "0.#" placeholder, so 18 reads as 18 and 5.5 as
            // 5.5. Zero or a negative rate prints "TVAD (0)".
            var taxLbl = l.TauxTva > 0 ? model.T("TVA ({0:0.#}%)", l.TauxTva) : model.T("TVAD (0)");
            cTax.Text(taxLbl).FontSize(baseFontSize - 1);

            var cRem = table.Cell().ShowEntire().Border(0.5f).BorderColor(Colors.Black).Padding(2.5f).AlignCenter();
            // A discount of zero or below prints "0". A positive discount is shown with N0, so 7.5
            // rounds to 8.
            cRem.Text(l.Remise > 0 ? $"{l.Remise:N0}" : "0").FontSize(baseFontSize - 1);

            var cTot = table.Cell().ShowEntire().Border(0.5f).BorderColor(Colors.Black).Padding(2.5f).AlignRight();
            cTot.Text($"{l.TotalHT:N0}").FontSize(baseFontSize - 0.5f);
        }
    }

    /// <summary>
    /// Draws the totals as a fixed-width table aligned to the right edge of the row.
    /// </summary>
    private static void ComposeTotalsRow(RowDescriptor row, DocumentModel model, float baseFontSize, float totalBlockW)
    {
        // The empty relative item takes up the free width on the left, which pushes the totals
        // table to the right.
        row.RelativeItem();
        row.ConstantItem(totalBlockW).Table(totTable =>
        {
            totTable.ColumnsDefinition(cols => {
                cols.RelativeColumn(1.8f); // Label
                cols.RelativeColumn(1.5f); // Montant
            });

            // Adds a label cell and a value cell. With two columns, each call makes exactly one
            // table row.
            void Row(string label, string val, bool bold = false)
            {
                var cLabel = totTable.Cell().Border(0.5f).BorderColor(Colors.Black).Padding(2.5f).AlignRight().Text(model.T(label)).FontSize(baseFontSize - 0.5f);
                if (bold) cLabel.Bold();

                var cVal = totTable.Cell().Border(0.5f).BorderColor(Colors.Black).Padding(2.5f).AlignRight().Text(val).FontSize(baseFontSize - 0.5f);
                if (bold) cVal.Bold();
            }

            // The adjustment rows appear only when their amount is positive. The discount carries
            // a minus sign, and freight and packaging carry a plus sign.
            if (model.EscompteHT > 0)
                Row("ESCOMPTE", $"-{model.EscompteHT:N0}");

            if (model.FraisTransportHT > 0)
                Row("FRAIS DE TRANSPORT", $"+{model.FraisTransportHT:N0}");
            if (model.EmballagesHT > 0)
                Row("EMBALLAGES", $"+{model.EmballagesHT:N0}");

            // These four rows are always printed, even when an amount is zero.
            Row("TOTAL HT", $"{model.TotalHT:N0}");
            Row("TVA", $"{model.TotalTVA:N0}");
            Row("TOTAL TTC", $"{model.TotalTTC:N0}");
            Row("AUTRES TAXES", $"{model.AutresTaxes:N0}");

            // NetAPayer is used when it is positive, otherwise TotalTTC. For example, NetAPayer 0
            // and TotalTTC 118000 print 118,000, with the separator depending on the current
            // culture.
            decimal aPayer = model.NetAPayer > 0 ? model.NetAPayer : model.TotalTTC;
            Row("TOTAL A PAYER", $"{aPayer:N0}", true);

            // When deductions exist, the deducted amount is printed, then aPayer is printed again
            // in bold under "NET À PAYER".
            if (model.AcomptesAvoirsDeduits > 0)
            {
                Row("ACOMPTES / AVOIRS", $"-{model.AcomptesAvoirsDeduits:N0}");
                Row("NET À PAYER", $"{aPayer:N0}", true);
            }
        });
    }

    /// <summary>
    /// Prints the same rows as ComposeTotalsRow under a bold summary heading, with the table
    /// spanning the full width of the given column.
    /// </summary>
    private static void ComposeTotalsSummary(ColumnDescriptor col, DocumentModel model, float baseFontSize)
    {
        col.Item().PaddingBottom(3).Text(model.T("RESUME DE LA FACTURE"))
            .FontSize(baseFontSize - 0.5f)
            .Bold();

        col.Item().Table(totTable =>
        {
            totTable.ColumnsDefinition(cols => {
                cols.RelativeColumn(1.8f); // Label
                cols.RelativeColumn(1.5f); // Montant
            });

            // A static local function, so the table, the model and the font size are passed in as
            // arguments rather than captured.
            static void Row(TableDescriptor td, DocumentModel m, float bf, string label, string val, bool bold = false)
            {
                var cLabel = td.Cell().Border(0.5f).BorderColor(Colors.Black).Padding(2.5f).AlignRight().Text(m.T(label)).FontSize(bf - 0.5f);
                if (bold) cLabel.Bold();

                var cVal = td.Cell().Border(0.5f).BorderColor(Colors.Black).Padding(2.5f).AlignRight().Text(val).FontSize(bf - 0.5f);
                if (bold) cVal.Bold();
            }

            if (model.EscompteHT > 0)
                Row(totTable, model, baseFontSize, "ESCOMPTE", $"-{model.EscompteHT:N0}");

            if (model.FraisTransportHT > 0)
                Row(totTable, model, baseFontSize, "FRAIS DE TRANSPORT", $"+{model.FraisTransportHT:N0}");
            if (model.EmballagesHT > 0)
                Row(totTable, model, baseFontSize, "EMBALLAGES", $"+{model.EmballagesHT:N0}");

            Row(totTable, model, baseFontSize, "TOTAL HT", $"{model.TotalHT:N0}");
            Row(totTable, model, baseFontSize, "TVA", $"{model.TotalTVA:N0}");
            Row(totTable, model, baseFontSize, "TOTAL TTC", $"{model.TotalTTC:N0}");
            Row(totTable, model, baseFontSize, "AUTRES TAXES", $"{model.AutresTaxes:N0}");

            // Same rule as in ComposeTotalsRow: a positive NetAPayer, otherwise TotalTTC.
            decimal aPayer = model.NetAPayer > 0 ? model.NetAPayer : model.TotalTTC;
            Row(totTable, model, baseFontSize, "TOTAL A PAYER", $"{aPayer:N0}", true);

            if (model.AcomptesAvoirsDeduits > 0)
            {
                Row(totTable, model, baseFontSize, "ACOMPTES / AVOIRS", $"-{model.AcomptesAvoirsDeduits:N0}");
                Row(totTable, model, baseFontSize, "NET À PAYER", $"{aPayer:N0}", true);
            }
        });
    }
}
