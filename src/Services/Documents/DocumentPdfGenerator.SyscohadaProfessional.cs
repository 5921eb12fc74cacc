/*
 * Lays out a SYSCOHADA-style commercial document as a single QuestPDF page definition built from a
 * DocumentModel. BuildSyscohadaDocument first picks the page size through ResolvePageSize and the
 * accent colour through Hex. It then fills the page header with supplier identity and document
 * title, and the content with recipient and document-info boxes, a tax breakdown table, notes
 * beside totals, and a closing band holding a QR code and legal lines. The page footer is left to
 * RenderPageFooter. The A5/A4 choice drives most font sizes through baseFontSize, and most visible
 * labels pass through model.T before printing.
 */
using System;
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Mon_Gestionnaire_Pro.Services.Documents
{
    public static partial class DocumentPdfGenerator
    {
        #region Maquette professionnelle

        /// <summary>
        /// Maquette SYSCOHADA : en-tête entreprise, bloc document, tableau des taxes,
        /// totaux et pied de page.
        /// </summary>
        private static void BuildSyscohadaDocument(IDocumentContainer container, DocumentModel model)
        {
            // Computed once and reused both for page.Size and for the isA5 flag, so the layout
            // decision and the actual page format cannot disagree.
            var pageSize = ResolvePageSize(model);
            bool isA5 = pageSize == PageSizes.A5;
            // 72 points per inch divided by 2.54 cm per inch gives about 28.35 pt per cm, so the
            // margin is roughly 32.6 pt on every side.
            float margin = 1.15f * 72f / 2.54f; // 1.15 cm in points
            // Every other text size in the layout is an offset from this base. For example,
            // baseFontSize - 0.8f gives 8.0 on A5 and 8.4 on A4.
            float baseFontSize = isA5 ? 8.8f : 9.2f;
            // A blank or unparsable AccentColorHex falls back to a darker grey on A5 and a slate
            // tone on A4. See Hex for the fallback rule.
            Color accent = Hex(model.Settings.AccentColorHex, isA5 ? "#2d2d2d" : "#1f2937");
            Color headerBg = isA5 ? Colors.White : Colors.Grey.Lighten5;

            container.Page(page =>
            {
                page.Size(pageSize);
                page.Margin(margin);
                page.PageColor(Colors.White);
                // The font family from settings is tried first, with "Lato" passed as the fallback
                // family.
                page.DefaultTextStyle(x => x.FontSize(baseFontSize).FontFamily(model.Settings.FontFamilyName, "Lato"));
                // Watermarks are applied before any header or content is declared on the page.
                ApplyWatermarks(page, model);

                page.Header().Column(headerCol =>
                {
                    headerCol.Item().Row(row =>
                    {
                        // The supplier column takes 3.2 of 5.4 relative units, about 59% of the
                        // row width left after the 12 pt gutter.
                        row.RelativeItem(3.2f).Column(c =>
                        {
                            RenderLogo(c, model, isA5 ? 30 : 38);
                            c.Item().Text(model.T("IDENTIFICATION DU FOURNISSEUR")).Bold().FontSize(6.8f).FontColor(Colors.Grey.Darken2).LetterSpacing(0.05f);
                            c.Item().PaddingTop(1).Text(model.CompanyName.ToUpperInvariant()).Bold().FontSize(isA5 ? 11.5f : 13.5f).FontColor(accent);
                            if (!string.IsNullOrWhiteSpace(model.FormeJuridique) || !string.IsNullOrWhiteSpace(model.CapitalSocial))
                            {
                                // When CapitalSocial is blank only FormeJuridique remains, and
                                // when FormeJuridique is null the concatenation yields just the
                                // capital phrase. The enclosing check guarantees at least one of
                                // the two is present.
                                var legal = model.FormeJuridique + (string.IsNullOrWhiteSpace(model.CapitalSocial) ? "" : model.T(" au capital de {0}", model.CapitalSocial));
                                c.Item().Text(legal).FontSize(baseFontSize - 0.8f).FontColor(Colors.Grey.Darken3);
                            }
                            if (!string.IsNullOrWhiteSpace(model.Adresse))
                                c.Item().Text(model.Adresse).FontSize(baseFontSize - 0.8f).FontColor(Colors.Grey.Darken3);
                            // Phone and email are collected, blanks are filtered out, and the rest
                            // are joined with a middle-dot separator. Phone alone gives "Tél : …"
                            // with no separator, and both blank give an empty string that the next
                            // line skips.
                            var coord = string.Join("  ·  ", new[]
                            {
                                !string.IsNullOrWhiteSpace(model.Telephone) ? model.T("Tél : {0}", model.Telephone) : null,
                                !string.IsNullOrWhiteSpace(model.Email) ? model.Email : null
                            }.Where(s => !string.IsNullOrWhiteSpace(s)));
                            if (!string.IsNullOrWhiteSpace(coord)) c.Item().Text(coord).FontSize(baseFontSize - 0.8f).FontColor(Colors.Grey.Darken3);
                            // The line is printed when either identifier is present, so one of the
                            // two slots may appear empty.
                            if (!string.IsNullOrWhiteSpace(model.Rccm) || !string.IsNullOrWhiteSpace(model.Ncc))
                                c.Item().Text(model.T("RCCM : {0}  ·  NCC : {1}", model.Rccm, model.Ncc)).Bold().FontSize(baseFontSize - 1).FontColor(Colors.Black);
                            if (!string.IsNullOrWhiteSpace(model.RegimeImposition))
                                c.Item().Text(model.T("Régime d'imposition : {0}", model.RegimeImposition)).FontSize(baseFontSize - 1).FontColor(Colors.Grey.Darken3);
                            if (!string.IsNullOrWhiteSpace(model.CentreImpots))
                                c.Item().Text(model.T("Centre des impôts : {0}", model.CentreImpots)).FontSize(baseFontSize - 1).FontColor(Colors.Grey.Darken3);
                        });
                        row.ConstantItem(12);
                        row.RelativeItem(2.2f).AlignRight().Column(c =>
                        {
                            // The badge box only appears when EffectiveExemplaireBadge has text.
                            // Its colour then depends on whether the document counts as a copy.
                            if (!string.IsNullOrWhiteSpace(model.EffectiveExemplaireBadge))
                            {
                                // A document is styled as a copy when IsDuplicate is set or the
                                // mention contains "COPIE" in any letter case. Copies get amber
                                // colours, and originals get blue with the accent border and text.
                                bool isCopy = model.IsDuplicate || model.ExemplaireMention.Contains("COPIE", StringComparison.OrdinalIgnoreCase);
                                c.Item().AlignRight().Background(isCopy ? Colors.Amber.Lighten4 : Colors.Blue.Lighten5)
                                    .Border(0.6f).BorderColor(isCopy ? Colors.Amber.Darken2 : accent)
                                    .PaddingHorizontal(7).PaddingVertical(2)
                                    .Text(model.EffectiveExemplaireBadge).Bold().FontSize(7.5f).FontColor(isCopy ? Colors.Amber.Darken4 : accent);
                            }
                            // Proforma documents always print the fixed proforma title, whatever
                            // DocumentType holds. Other documents print the translated type in
                            // upper case.
                            var title = model.IsProforma ? model.T("FACTURE PROFORMA") : model.T(model.DocumentType).ToUpperInvariant();
                            c.Item().PaddingTop(3).Text(title).Bold().FontSize(isA5 ? 14 : 17).FontColor(accent);
                            c.Item().Text(model.T("N° : {0}", model.Numero)).Bold().FontSize(baseFontSize + 1.5f).FontColor(Colors.Black);
                            c.Item().Text(model.T("Date : {0:dd/MM/yyyy}", model.Date)).FontSize(baseFontSize - 0.3f).FontColor(Colors.Grey.Darken3);
                            // The due-date line only appears when DateEcheance has a value, using
                            // the same day/month/year pattern as the issue date.
                            if (model.DateEcheance.HasValue) c.Item().Text(model.T("Échéance : {0:dd/MM/yyyy}", model.DateEcheance.Value)).FontSize(baseFontSize - 0.3f).FontColor(Colors.Grey.Darken3);
                            // The seller line needs both the ShowSellerName setting and a
                            // non-blank Vendeur.
                            if (model.Settings.ShowSellerName && !string.IsNullOrWhiteSpace(model.Vendeur)) c.Item().Text(model.T("Vendeur : {0}", model.Vendeur)).FontSize(baseFontSize - 0.8f).FontColor(Colors.Grey.Darken2);
                        });
                    });
                    headerCol.Item().PaddingTop(5).LineHorizontal(1.2f).LineColor(accent);
                });

                page.Content().PaddingVertical(6).Column(col =>
                {
                    col.Item().Row(row =>
                    {
                        // The recipient box uses headerBg, which is plain white on A5 and a light
                        // grey on A4. The document-info box beside it is always white.
                        row.RelativeItem(3).Border(0.8f).BorderColor(Colors.Grey.Lighten1).Background(headerBg).Padding(7).Column(c =>
                        {
                            c.Item().Text(model.T("IDENTIFICATION DU DESTINATAIRE")).Bold().FontSize(6.8f).FontColor(Colors.Grey.Darken2).LetterSpacing(0.05f);
                            c.Item().PaddingTop(2).Text(model.ClientName).Bold().FontSize(isA5 ? 11 : 12.5f).FontColor(accent);
                            if (!string.IsNullOrWhiteSpace(model.ClientPhone)) c.Item().Text(model.T("Tél : {0}", model.ClientPhone)).FontSize(baseFontSize - 0.8f).FontColor(Colors.Grey.Darken3);
                            if (!string.IsNullOrWhiteSpace(model.ClientEmail)) c.Item().Text(model.ClientEmail).FontSize(baseFontSize - 0.8f).FontColor(Colors.Grey.Darken3);
                            if (!string.IsNullOrWhiteSpace(model.ClientAddress)) c.Item().Text(model.ClientAddress).FontSize(baseFontSize - 0.8f).FontColor(Colors.Grey.Darken3);
                            if (!string.IsNullOrWhiteSpace(model.ClientNcc)) c.Item().Text(model.T("NCC : {0}", model.ClientNcc)).Bold().FontSize(baseFontSize - 1).FontColor(Colors.Black);
                            if (!string.IsNullOrWhiteSpace(model.ClientRegime)) c.Item().Text(model.T("Régime d'imposition : {0}", model.ClientRegime)).FontSize(baseFontSize - 1).FontColor(Colors.Grey.Darken3);
                        });
                        row.ConstantItem(10);
                        row.RelativeItem(2.6f).Border(0.8f).BorderColor(Colors.Grey.Lighten1).Background(Colors.White).Padding(7).Column(c =>
                        {
                            c.Item().Text(model.T("INFORMATIONS DU DOCUMENT")).Bold().FontSize(6.8f).FontColor(Colors.Grey.Darken2).LetterSpacing(0.05f);
                            // An empty padded item that only adds 3 pt of space below the box
                            // title.
                            c.Item().PaddingTop(3);
                            // Local helper that skips blank values, so the info box lists only
                            // filled-in fields. Labels sit in a fixed 85 pt column, and values
                            // take the remaining width in bold.
                            void Meta(string label, string? value)
                            {
                                if (string.IsNullOrWhiteSpace(value)) return;
                                c.Item().Row(r =>
                                {
                                    r.ConstantItem(85).Text(label).FontSize(baseFontSize - 1).FontColor(Colors.Grey.Darken3);
                                    r.RelativeItem().Text(value).Bold().FontSize(baseFontSize - 0.6f).FontColor(Colors.Black);
                                });
                            }
                            Meta(model.T("Référence :"), model.ReferenceNo);
                            Meta(model.T("Mode de règlement :"), model.ModeReglement);
                            Meta(model.T("Source :"), model.SourceReference);
                            // A proforma with TotalHT of exactly 0 shows the "awaiting pricing"
                            // text instead of "0 <currency>". Because both branches produce text,
                            // this row is always printed, unlike the other Meta rows.
                            Meta(model.T("Solde HT :"), model.TotalHT == 0 && model.IsProforma ? model.T("En attente de chiffrage") : $"{model.TotalHT:N0} {model.Currency}");
                            Meta(model.T("Statut :"), model.DocumentStatus);
                        });
                    });

                    col.Item().PaddingTop(8).Table(table =>
                    {
                        table.ColumnsDefinition(cols =>
                        {
                            // Four columns that match the four HeaderCell calls below. The table
                            // places cells one after another, so every data row must add exactly
                            // four cells in this order.
                            cols.RelativeColumn(3.5f); cols.RelativeColumn(1.5f); cols.RelativeColumn(1.2f); cols.RelativeColumn(1.5f);
                        });

                        // When both flags are set, right alignment wins because it is tested
                        // first. With neither flag set, the title is left-aligned.
                        void HeaderCell(string title, bool right = false, bool center = false)
                        {
                            var cellHeader = table.Cell().Border(0.5f).BorderColor(Colors.Black).Background(Colors.Grey.Lighten4).Padding(2.5f);
                            if (right) cellHeader.AlignRight().Text(model.T(title)).Bold().FontSize(baseFontSize - 1);
                            else if (center) cellHeader.AlignCenter().Text(model.T(title)).Bold().FontSize(baseFontSize - 1);
                            else cellHeader.Text(model.T(title)).Bold().FontSize(baseFontSize - 1);
                        }
                        HeaderCell("CATEGORIE"); HeaderCell("SOUS-TOTAL", true); HeaderCell("TAUX (%)", false, true); HeaderCell("TOTAL TAXES", true);

                        // With no VAT breakdown, a single exempt row is printed. It carries the
                        // whole TotalHT as its base with a 0% rate and zero tax.
                        if (model.VatBreakdown.Count == 0)
                        {
                            table.Cell().Border(0.5f).BorderColor(Colors.Black).Padding(2.5f).Text(model.T("TVA exo.lég - Pas de TVA sur HT 00,00% - D")).FontSize(baseFontSize - 1);
                            table.Cell().Border(0.5f).BorderColor(Colors.Black).Padding(2.5f).AlignRight().Text($"{model.TotalHT:N0}").FontSize(baseFontSize - 1);
                            table.Cell().Border(0.5f).BorderColor(Colors.Black).Padding(2.5f).AlignCenter().Text("0%").FontSize(baseFontSize - 1);
                            table.Cell().Border(0.5f).BorderColor(Colors.Black).Padding(2.5f).AlignRight().Text("0").FontSize(baseFontSize - 1);
                        }
                        else
                        {
                            foreach (var vat in model.VatBreakdown)
                            {
                                // A zero rate reuses the exempt label. Other rates use the "0.#"
                                // pattern, so 18 prints as "18" and 9.5 keeps one decimal digit.
                                var libelle = vat.Taux == 0 ? model.T("TVA exo.lég - Pas de TVA sur HT 00,00% - D") : model.T("TVA normale {0:0.#}% - A", vat.Taux);
                                table.Cell().Border(0.5f).BorderColor(Colors.Black).Padding(2.5f).Text(libelle).FontSize(baseFontSize - 1);
                                table.Cell().Border(0.5f).BorderColor(Colors.Black).Padding(2.5f).AlignRight().Text($"{vat.BaseHT:N0}").FontSize(baseFontSize - 1);
                                table.Cell().Border(0.5f).BorderColor(Colors.Black).Padding(2.5f).AlignCenter().Text($"{vat.Taux:0.#}%").FontSize(baseFontSize - 1);
                                table.Cell().Border(0.5f).BorderColor(Colors.Black).Padding(2.5f).AlignRight().Text($"{vat.MontantTva:N0}").FontSize(baseFontSize - 1);
                            }
                        }
                    });

                    // ShowEntire keeps the notes-and-totals row together instead of letting it
                    // split across pages.
                    col.Item().ShowEntire().PaddingTop(8).Row(row =>
                    {
                        row.RelativeItem(1.8f).Column(c =>
                        {
                            if (!string.IsNullOrWhiteSpace(model.Notes))
                            {
                                c.Item().Text(model.T("Notes et conditions commerciales")).Bold().FontSize(baseFontSize - 1).FontColor(Colors.Grey.Darken3);
                                c.Item().PaddingTop(2).Text(model.Notes).FontSize(baseFontSize - 1.2f).FontColor(Colors.Black);
                            }
                            // Terms need both the PrintTerms setting and non-blank text. They are
                            // printed even when there are no Notes.
                            if (model.Settings.PrintTerms && !string.IsNullOrWhiteSpace(model.Terms))
                                c.Item().PaddingTop(6).Text(model.Terms).FontSize(baseFontSize - 1.2f).FontColor(Colors.Grey.Darken3);
                            // Proformas get a boxed amber notice under the notes stating that the
                            // document has no accounting or stock effect.
                            if (model.IsProforma)
                                c.Item().PaddingTop(6).Border(0.6f).BorderColor(Colors.Amber.Darken2).Background(Colors.Amber.Lighten5).Padding(5)
                                    .Text(model.T("Document préparatoire : aucun mouvement de stock, aucune écriture comptable, aucune facture d'achat et aucun avoir fournisseur ne sont générés tant que le chiffrage n'a pas été validé via un document définitif.")).FontSize(baseFontSize - 1.1f).FontColor(Colors.Amber.Darken4).Italic();
                        });
                        row.ConstantItem(12);
                        row.RelativeItem(1.35f).Column(c =>
                        {
                            // Local helper for one label/value row. The bold flag raises both font
                            // sizes. On A4, a normal label is 8.4 and a bold label is 9.0.
                            void TotalLine(string label, string value, bool bold)
                            {
                                c.Item().Row(r =>
                                {
                                    r.RelativeItem(1).Text(label).FontSize(baseFontSize - (bold ? 0.2f : 0.8f)).FontColor(Colors.Grey.Darken3);
                                    r.RelativeItem(1).AlignRight().Text(value).Bold().FontSize(baseFontSize - (bold ? 0f : 0.6f)).FontColor(Colors.Black);
                                });
                            }
                            TotalLine(model.T("Total HT"), $"{model.TotalHT:N0} {model.Currency}", false);
                            // The VAT and discount rows are only shown for strictly positive
                            // amounts. Zero or negative values produce no row.
                            if (model.TotalTVA > 0) TotalLine(model.T("TVA"), $"{model.TotalTVA:N0} {model.Currency}", false);
                            if (model.TotalRemises > 0) TotalLine(model.T("Remises"), $"{model.TotalRemises:N0} {model.Currency}", false);
                            // An empty item with a top border acts as the separator rule between
                            // the detail lines and the amount due.
                            c.Item().PaddingVertical(3).BorderTop(0.8f).BorderColor(Colors.Grey.Lighten1);
                            TotalLine(model.T("Total TTC à régler"), $"{model.TotalTTC:N0} {model.Currency}", true);
                            // The remaining-balance row needs a non-zero SoldeRestant and a
                            // positive TotalTTC. A negative balance still prints while TTC is
                            // positive.
                            if (model.SoldeRestant != 0 && model.TotalTTC > 0)
                                TotalLine(model.T("Solde à régler"), $"{model.SoldeRestant:N0} {model.Currency}", false);
                            // The amount in words from the model is appended after the translated
                            // label in the accent colour.
                            c.Item().PaddingTop(3).Text($"{model.T("Arrêté à la somme de :")} {model.MontantEnLettres}").Bold().FontSize(baseFontSize - 1).FontColor(accent);
                        });
                    });

                    // Closing band laid out in four parts: an empty 2.2-unit spacer, the client
                    // name, the QR column, and the 2.2-unit legal column.
                    col.Item().ShowEntire().PaddingTop(8).Border(0.6f).BorderColor(Colors.Grey.Lighten1).Padding(7).Row(row =>
                    {
                        row.RelativeItem(2.2f);
                        row.RelativeItem().Text(model.ClientName).Bold().FontSize(baseFontSize).FontColor(Colors.Black);

                        row.RelativeItem().AlignCenter().Column(c =>
                        {
                            if (model.Settings.ShowQrCode)
                            {
                                // Without a QrPayload, the code is built from the upper-case
                                // document type, number, company name and TTC joined by "|". For
                                // example, type "Facture", number "F-0012" and TTC 118000 give
                                // "FACTURE|F-0012|<company>|118 000", with the thousands separator
                                // taken from the current culture.
                                var payload = string.IsNullOrWhiteSpace(model.QrPayload)
                                    ? $"{model.DocumentType.ToUpperInvariant()}|{model.Numero}|{model.CompanyName}|{model.TotalTTC:N0}"
                                    : model.QrPayload;
                                // Any exception while building the QR image is swallowed. The
                                // image is then left out, but the "Vérification" caption below is
                                // still printed.
                                try
                                {
                                    using var qrGenerator = new QRCoder.QRCodeGenerator();
                                    using var qrData = qrGenerator.CreateQrCode(payload, QRCoder.QRCodeGenerator.ECCLevel.M);
                                    // GetGraphic(10) renders 10 pixels per QR module. The PNG is
                                    // then scaled to a 38 pt wide item, so its pixel size does not
                                    // change the printed size.
                                    var qrPng = new QRCoder.PngByteQRCode(qrData).GetGraphic(10);
                                    c.Item().Width(38).Image(qrPng);
                                }
                                catch { }
                                c.Item().Text(model.T("Vérification")).FontSize(6.8f).FontColor(Colors.Grey.Medium);
                            }
                        });

                        row.RelativeItem(2.2f).Column(c =>
                        {
                            // Local helper that prints a small grey line only for non-blank text,
                            // so missing settings or model fields leave no empty rows.
                            void footerLine(string? text)
                            {
                                if (!string.IsNullOrWhiteSpace(text)) c.Item().Text(text).FontSize(baseFontSize - 1.2f).FontColor(Colors.Grey.Medium);
                            }

                            c.Item().BorderBottom(0.8f).BorderColor(Colors.Grey.Lighten1).PaddingBottom(3)
                                .Text(model.T("Système comptable OHADA (SYSCOHADA révisé)")).Bold().FontSize(baseFontSize - 1).FontColor(Colors.Black);
                            footerLine(model.Settings.LegalText);
                            // Bank details and RIB each have their own setting flag and are
                            // checked independently of each other.
                            if (model.Settings.ShowBankDetails) footerLine(model.BankDetails);
                            if (model.Settings.ShowBankRib) footerLine(model.BankRib);
                            if (model.Settings.ShowMobileMoney) footerLine(model.T("Mobile Money : {0}", model.MobileMoney));
                            footerLine(model.FooterText);
                            // The currency line is shown only when PrintDeviseConvertisseur is on,
                            // with the model's currency inserted into the translated text.
                            if (model.Settings.PrintDeviseConvertisseur)
                                c.Item().PaddingTop(2).Text(model.T("Devise : {0} · 1 {0} = 655,957 XOF (conversion ultérieure non automatisée)", model.Currency)).FontSize(baseFontSize - 1.2f).FontColor(Colors.Grey.Medium);
                        });
                    });
                });

                // The page footer content is produced entirely by RenderPageFooter from the same
                // model.
                page.Footer().Element(footer => RenderPageFooter(footer, model));
            });
        }
        #endregion
    
        /// <summary>The page size of the document's format (A5 or A4), as the PageSizes instance.</summary>
        private static PageSize ResolvePageSize(DocumentModel model)
            => model.Settings.GetFormatForType(model.DocumentType) == "A5" ? PageSizes.A5 : PageSizes.A4;

        /// <summary>The colour of a hex string, or the fallback when it is blank or not a colour.</summary>
        private static Color Hex(string? hex, string fallback)
        {
            // A blank value uses the fallback without trying to parse. A non-blank value that
            // Color.FromHex rejects with ArgumentException also falls back. Any other exception
            // type is not caught here.
            try { return string.IsNullOrWhiteSpace(hex) ? Color.FromHex(fallback) : Color.FromHex(hex); }
            catch (ArgumentException) { return Color.FromHex(fallback); }
        }
    }
}
