/*
 * Lays out an invoice-style business document with QuestPDF from a DocumentModel, choosing one of
 * two page designs. BuildDocument sets the paper size, margins and base font from the model's
 * settings, then either hands off to the side-band design or builds the standard page: header,
 * client box, line-item table, totals and notes, and a footer with page numbering. Both designs
 * call the same BuildItemsTable and BuildTotalsAndText, so a change to either one alters both
 * layouts. Watermarks are added through ApplyWatermarks on the page descriptor before any section
 * is built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mon_Gestionnaire_Pro.Common;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace Mon_Gestionnaire_Pro.Services.Documents
{
    public static partial class DocumentPdfGenerator
    {
        /// <summary>
        /// Adds a single page definition to the container. QuestPDF flows the content over as many
        /// physical pages as it needs and repeats the header and footer on each of them.
        /// </summary>
        public static void BuildDocument(IDocumentContainer container, DocumentModel model)
        {
            // A null model or null settings returns before any page is added, so the container
            // gets nothing from this call.
            if (model?.Settings == null)
            {
                return;
            }

            var settings = model.Settings;
            var pageSize = GetPageSize(settings.PaperSize, settings.IsLandscape);
            // Each margin is converted to float and raised to at least 10 points. For example, a
            // MarginLeft of 0 becomes 10 and 25.5 stays 25.5.
            float leftMargin = Math.Max(10f, (float)settings.MarginLeft);
            float rightMargin = Math.Max(10f, (float)settings.MarginRight);
            float topMargin = Math.Max(10f, (float)settings.MarginTop);
            float bottomMargin = Math.Max(10f, (float)settings.MarginBottom);
            // Only the page's default text style and the side-band layout use this floored size.
            // The section builders read settings.BaseFontSize directly, so a setting of 7 gives
            // 9-point body text but a 9-point company name (7 + 2) in the header.
            float baseFontSize = Math.Max(9f, settings.BaseFontSize);

            // The side-band layout receives the values already normalised above, and the early
            // return skips the standard page entirely.
            if (settings.LayoutStyle == DocumentLayoutStyles.Sidebar)
            {
                BuildBandeauLateralDocument(container, model, pageSize, leftMargin, rightMargin, topMargin, bottomMargin, baseFontSize);
                return;
            }

            container.Page(page =>
            {
                page.Size(pageSize);
                page.MarginLeft(leftMargin);
                page.MarginRight(rightMargin);
                page.MarginTop(topMargin);
                page.MarginBottom(bottomMargin);
                page.PageColor(Colors.White);
                // Lato is listed after the configured family as a fallback font.
                page.DefaultTextStyle(x => x.FontSize(baseFontSize).FontFamily(settings.FontFamilyName, "Lato"));

                // Watermarks are registered on the same page descriptor before the header, content
                // and footer are built.
                ApplyWatermarks(page, model);

                // 1. Entête (Header)
                page.Header().Element(header => BuildHeader(header, model, settings));

                // 2. Contenu Principal (Parties, Tableau, Signatures)
                page.Content().Column(content =>
                {
                    // The 12-point spacing separates the three stacked blocks: parties, items
                    // table and totals.
                    content.Spacing(12f);
                    // The parties builder takes the column item directly, so it adds no extra
                    // padding of its own.
                    BuildPartiesSection(content.Item(), model, settings);
                    content.Item().PaddingTop(2f).Element(item => BuildItemsTable(item, model, settings));
                    // ShowEntire keeps the totals and notes block in one piece. If it does not fit
                    // in the space left on a page, it moves whole to the next page, so it must fit
                    // on a single page.
                    content.Item().PaddingTop(4f).ShowEntire().Element(item => BuildTotalsAndText(item, model, settings));
                });

                // 3. Pied de page (Footer) : Ligne de séparation + Coordonnées Société + Pagination
                page.Footer().Column(footerCol =>
                {
                    // This empty item adds only its 4-point padding, as a gap above the footer
                    // text.
                    footerCol.Item().PaddingTop(4f);
                    footerCol.Item().Row(row =>
                    {
                        row.RelativeItem().Column(col =>
                        {
                            col.Item().Text(settings.FooterContent)
                                      .FontSize(7.8f)
                                      .FontColor(Colors.Grey.Darken2);
                            
                            // The letterhead option adds a thank-you line, with the company name
                            // placed into the {0} slot by model.T.
                            if (settings.UseLetterhead)
                            {
                                col.Item().PaddingTop(4f).Text(model.T("Merci pour votre confiance · {0}", model.CompanyName))
                                          .FontSize(7.8f)
                                          .FontColor(Colors.Grey.Darken2);
                            }

                            // The legal information is drawn under a thin rule, and only when it
                            // is not blank.
                            if (!string.IsNullOrWhiteSpace(model.LegalInformation))
                            {
                                col.Item().PaddingTop(7f).LineHorizontal(0.65f).LineColor(Colors.Grey.Lighten2);
                                col.Item().PaddingTop(7f).Text(model.LegalInformation).FontSize(7.6f).FontColor(Colors.Grey.Darken2);
                            }
                        });

                        // The 140-point right-hand column holds "Page X / Y". QuestPDF fills in
                        // the current page number and the total page count when it renders.
                        row.ConstantItem(140f).AlignRight().AlignMiddle().Text(text =>
                        {
                            text.DefaultTextStyle(x => x.FontSize(7.8f).FontColor(Colors.Grey.Darken2));
                            text.Span(model.T("Page "));
                            text.CurrentPageNumber();
                            text.Span(model.T(" / "));
                            text.TotalPages();
                        });
                    });
                });
            });
        }

        /// <summary>
        /// Matches the paper name after trimming and upper-casing it, so " letter " maps to 612×792
        /// points (8.5×11 inches at 72 points per inch). Any other value, including null, falls
        /// back to A4.
        /// </summary>
        private static PageSize GetPageSize(string paperSize, bool isLandscape)
        {
            var normalized = paperSize?.Trim().ToUpperInvariant();
            var pageSize = normalized switch
            {
                "A5" => PageSizes.A5,
                "A3" => PageSizes.A3,
                "LETTER" => new PageSize(612, 792),
                _ => PageSizes.A4
            };

            // Landscape swaps the width and height of the chosen size.
            return isLandscape ? pageSize.Landscape() : pageSize;
        }

        private static void BuildHeader(IContainer container, DocumentModel model, DocumentSettings settings)
        {
            // The header takes a single child, so the rule under it is its bottom border. In economy
            // printing, a grey rule replaces the accent colour. Otherwise AccentColor must be a hex
            // string that Color.FromHex accepts.
            container.BorderBottom(1f).BorderColor(settings.EconomicPrinting ? Colors.Grey.Darken1 : Color.FromHex(settings.AccentColor)).PaddingBottom(12f).Row(row =>
            {
                // The left half holds the company identity (logo, name, motto, details). The right
                // half holds the document title, number, date, reference and validity.
                row.RelativeItem().Column(col =>
                {
                    // The logo is drawn only when the flag is set, the path is not blank and the
                    // file exists when the document is built. Its height is raised to at least 24
                    // points.
                    if (model.ShowLogoOnDocument && !string.IsNullOrWhiteSpace(model.LogoPath) && File.Exists(model.LogoPath))
                    {
                        col.Item().Height((float)Math.Max(24, model.LogoHeight)).AlignLeft().Image(model.LogoPath).FitArea();
                    }

                    col.Item().PaddingTop(5f).Text(model.CompanyName).Bold().FontSize(settings.BaseFontSize + 2f);
                    
                    if (!string.IsNullOrWhiteSpace(model.Devise))
                    {
                        col.Item().PaddingTop(1f).Text(model.Devise).FontSize(settings.BaseFontSize - 2f).FontColor(Colors.Grey.Darken1);
                    }

                    if (settings.ShowEnterpriseDetails)
                    {
                        col.Item().PaddingTop(2f).Text(model.Coordonnees).FontSize(settings.BaseFontSize - 0.5f).FontColor(Colors.Grey.Darken1);
                    }
                });

                row.RelativeItem().AlignRight().Column(col =>
                {
                    // A proforma always takes the proforma title. Any other document uses its
                    // translated DocumentType, upper-cased.
                    var docTitle = model.IsProforma ? model.T("FACTURE PROFORMA") : model.T(model.DocumentType).ToUpperInvariant();
                    col.Item().Text(docTitle).Bold().FontSize(settings.BaseFontSize + 5f).FontColor(Colors.Black).LetterSpacing(0.02f);
                    col.Item().PaddingTop(2f).Text($"{model.T("N°")} {model.Numero}").FontSize(settings.BaseFontSize).FontColor(Colors.Grey.Darken1);
                    // The "dd MMM yyyy" pattern is formatted with model.Culture, so the month
                    // abbreviation follows the document's language.
                    col.Item().PaddingTop(1f).Text($"{model.T("Date")} : {model.Date.ToString("dd MMM yyyy", model.Culture)}").FontSize(settings.BaseFontSize - 0.5f).FontColor(Colors.Grey.Darken1);
                    
                    if (!string.IsNullOrWhiteSpace(model.ReferenceExterne))
                    {
                        col.Item().PaddingTop(1f).Text($"{model.T("Réf")} : {model.ReferenceExterne}").FontSize(settings.BaseFontSize - 0.5f).FontColor(Colors.Grey.Darken1);
                    }

                    // The validity line appears only for a positive number of days; 0 or a
                    // negative value hides it.
                    if (model.ValidityDays > 0)
                    {
                        col.Item().PaddingTop(1f).Text($"{model.T("Validité")} : {model.ValidityDays} {model.T("jours")}").FontSize(settings.BaseFontSize - 0.5f).FontColor(Colors.Grey.Darken1);
                    }
                });
            });
        }

        /// <summary>
        /// Builds a two-column table whose right-hand column is a bordered box with the client's
        /// name, address, phone, ICE and any extra lines.
        /// </summary>
        private static void BuildPartiesSection(IContainer container, DocumentModel model, DocumentSettings settings)
        {
            // Utilisation d'une table à 2 colonnes pour aligner le client à droite
            container.Table(table =>
            {
                table.ColumnsDefinition(columns =>
                {
                    // The left column takes whatever the 230-point client box leaves, so the table
                    // never gets wider than the content area (an A5 portrait page is about 420
                    // points wide, and QuestPDF cannot lay out a table wider than its space).
                    columns.RelativeColumn(); // Espace vide à gauche
                    columns.ConstantColumn(230f); // Client encadré à droite
                });

                // An empty cell fills column 1 so that the client box sits in column 2, pushed to
                // the right.
                table.Cell().Row(1).Column(1).Element(e => Empty(e));

                // ShowEntire keeps the client box from splitting across a page break.
                table.Cell().Row(1).Column(2).ShowEntire().Border(0.5f).BorderColor(Colors.Grey.Lighten2).Padding(10f).Column(col =>
                {
                    // The client label always parses AccentColor, even in economy printing, where
                    // the header border switches to grey instead.
                    col.Item().Text($"{model.T("Client")} :").Bold().FontColor(Color.FromHex(settings.AccentColor));
                    col.Item().PaddingTop(2f).Text(value => {
                        // This text block repeats the page's font family and the configured base
                        // size as its own default style.
                        value.DefaultTextStyle(x => x.FontSize(settings.BaseFontSize).FontFamily(settings.FontFamilyName, "Lato"));
                        value.Line(model.ClientName);
                        if (!string.IsNullOrWhiteSpace(model.ClientAddress)) value.Line(model.ClientAddress);
                        if (!string.IsNullOrWhiteSpace(model.ClientContact)) value.Line(model.T("Tél : {0}", model.ClientContact));
                        if (!string.IsNullOrWhiteSpace(model.ClientIce)) value.Line($"{model.T("ICE")} : {model.ClientIce}");
                        // Extra client lines are printed in list order, and blank entries are
                        // skipped.
                        foreach (var extra in model.ClientExtraInfo)
                            if (!string.IsNullOrWhiteSpace(extra)) value.Line(extra);
                    });
                });
            });
        }

        /// <summary>
        /// Draws one table row per document line. The five relative widths (4 : 0.8 : 1.2 : 0.7 :
        /// 1.2, a total of 7.9) give the designation about 51% of the table width.
        /// </summary>
        private static void BuildItemsTable(IContainer container, DocumentModel model, DocumentSettings settings)
        {
            container.Table(table =>
            {
                table.ColumnsDefinition(columns =>
                {
                    columns.RelativeColumn(4f);  // Désignation
                    columns.RelativeColumn(0.8f);  // Qté
                    columns.RelativeColumn(1.2f);  // P.U. HT
                    columns.RelativeColumn(0.7f);  // TVA %
                    columns.RelativeColumn(1.2f);  // Total TTC
                });

                // The header row exists only when RepeatHeaderOnNewPage is set. When it is off,
                // the table has no column titles at all, not even on the first page.
                if (settings.RepeatHeaderOnNewPage)
                {
                    table.Header(header =>
                    {
                        // Each header cell passes model.WatermarkFontSize as its size. HeaderCell
                        // turns a size of 8 into 8.5 and any size of 9 or more into 9.
                        header.Cell().Row(1).Column(1).Element(c => HeaderCell(c, model.T("Désignation"), Align.Left, model.WatermarkFontSize));
                        header.Cell().Row(1).Column(2).Element(c => HeaderCell(c, model.T("Qté"), Align.Center, model.WatermarkFontSize));
                        header.Cell().Row(1).Column(3).Element(c => HeaderCell(c, model.T("Prix U. HT"), Align.Right, model.WatermarkFontSize));
                        header.Cell().Row(1).Column(4).Element(c => HeaderCell(c, model.T("TVA %"), Align.Center, model.WatermarkFontSize));
                        header.Cell().Row(1).Column(5).Element(c => HeaderCell(c, model.T("Montant TTC"), Align.Right, model.WatermarkFontSize));
                    });
                }

                // Each line goes into the next row, in list order; QuestPDF row numbers start at 1.
                // DisplayOrder is not read: no document builder sets it, and lines sharing a row
                // print over each other.
                uint row = 0;
                // Lines are emitted in the order of model.Items.
                foreach (var line in model.Items)
                {
                    row++;
                    // The designation cell stacks the name and then optional lines for discount,
                    // options, serial number and warranty, each added only when it has a value.
                    table.Cell().Row(row).Column(1).Element(cell => BodyCell(cell)).Column(col => 
                    {
                        col.Item().Text(line.FullDesignation).SemiBold().FontSize(8.5f).FontColor(Colors.Black);
                        // The discount is printed with no decimals and the configured currency, in
                        // a dark orange colour.
                        if (line.Remise > 0)
                        {
                            col.Item().Text(model.T("Remise : -{0:N0} {1}", line.Remise, AppConfig.Currency)).FontSize(7f).FontColor(Colors.Orange.Darken3);
                        }
                        if (!string.IsNullOrWhiteSpace(line.OptionsDisplay))
                        {
                            col.Item().Text(line.OptionsDisplay).FontSize(7f).FontColor(Colors.Orange.Darken3);
                        }
                        if (!string.IsNullOrWhiteSpace(line.SerialNumber))
                        {
                            col.Item().Text(model.T("N° Série : {0}", line.SerialNumber)).FontSize(7f).FontColor(Colors.Grey.Darken2);
                        }
                        if (line.DureeGarantieMois > 0)
                        {
                            col.Item().Text(model.T("Garantie : {0} mois", line.DureeGarantieMois)).FontSize(7f).FontColor(Colors.Green.Darken3);
                        }
                    });

                    // G29 formatting drops trailing zeros from a decimal quantity, so 2.50 prints
                    // as "2.5". It uses model.Culture for the separator, whereas the price columns
                    // format with the current thread culture.
                    table.Cell().Row(row).Column(2).Element(cell => BodyCell(cell, Align.Center, model.WatermarkFontSize)).ShowEntire().Text(line.Quantity.ToString("G29", model.Culture));
                    table.Cell().Row(row).Column(3).Element(cell => BodyCell(cell, Align.Right, model.WatermarkFontSize)).ShowEntire().Text($"{line.UnitPriceHT:N2} {AppConfig.Currency}");
                    // The VAT rate is rounded to a whole number, so 19.6 prints as "20%".
                    table.Cell().Row(row).Column(4).Element(cell => BodyCell(cell, Align.Center, model.WatermarkFontSize)).ShowEntire().Text($"{line.TauxTVA:N0}%");
                    table.Cell().Row(row).Column(5).Element(cell => BodyCell(cell, Align.Right, model.WatermarkFontSize)).ShowEntire().Text($"{line.TotalTTC:N2} {AppConfig.Currency}").SemiBold();
                }
            });
        }

        /// <summary>
        /// Places a notes column beside a fixed-width totals box. The amount in words is printed
        /// only when payment mode, notes or legal text is present, because it is not part of
        /// hasNotes.
        /// </summary>
        private static void BuildTotalsAndText(IContainer container, DocumentModel model, DocumentSettings settings)
        {
            var hasNotes = !string.IsNullOrWhiteSpace(model.Notes) ||
                           !string.IsNullOrWhiteSpace(model.ModePaiement) ||
                           !string.IsNullOrWhiteSpace(model.LegalText);

            container.Row(row =>
            {
                // The notes column takes all the row width left by the 210-point totals item.
                row.RelativeItem(2).Column(col =>
                {
                    if (hasNotes)
                    {
                        col.Item().Text($"{model.T("Informations")} :").Bold().FontSize(settings.BaseFontSize - 0.5f).FontColor(Color.FromHex(settings.AccentColor));
                        col.Spacing(5f);
                        col.Item().PaddingTop(4f).Text(text =>
                        {
                            text.DefaultTextStyle(x => x.FontSize(settings.BaseFontSize - 1f));
                            // MontantEnLettres is already the whole « Arrêté(e) le présent document … à la
                            // somme de : … » sentence.
                            AddParagraph(text, $"{model.MontantEnLettres}.");

                            if (!string.IsNullOrWhiteSpace(model.ModePaiement))
                            {
                                // The payment mode is itself passed through model.T, as a
                                // translation key.
                                AddParagraph(text, $"{model.T("Mode de règlement")} : {model.T(model.ModePaiement)}");
                            }

                            if (!string.IsNullOrWhiteSpace(model.Notes))
                            {
                                AddParagraph(text, $"{model.T("Note")} : {model.Notes}");
                            }

                            if (!string.IsNullOrWhiteSpace(model.LegalText))
                            {
                                AddParagraph(text, model.LegalText);
                            }
                        });
                    }
                });

                // The totals box is 210 points wide, and that width includes its 20-point left
                // padding.
                row.ConstantItem(210).PaddingLeft(20f).Column(col =>
                {
                    col.Item().Border(0.5f).BorderColor(Colors.Grey.Lighten2).Padding(10f).Column(totalsCol =>
                    {
                        // Both subtotal rows use the same size, and their values are printed in
                        // black.
                        LabelValueRow(totalsCol.Item(), model.T("Total HT"), $"{model.TotalHT:N2} {AppConfig.Currency}", settings.AccentColor, settings.BaseFontSize);
                        LabelValueRow(totalsCol.Item(), model.T("Total TVA"), $"{model.TotalTVA:N2} {AppConfig.Currency}", settings.AccentColor, settings.BaseFontSize);
                        totalsCol.Item().PaddingVertical(6f).LineHorizontal(1f).LineColor(Colors.Grey.Lighten3);
                        // The grand total is 2 points larger than the other rows, and its value
                        // takes the accent colour.
                        LabelValueRow(totalsCol.Item(), $"{model.T("Net à payer")} TTC", $"{model.TotalTTC:N2} {AppConfig.Currency}", settings.AccentColor, settings.BaseFontSize + 2f, true);
                    });
                });
            });
        }

        /// <summary>
        /// Adds a paragraph only when it is not blank. The amount-in-words call always passes a
        /// trailing ".", so even a null MontantEnLettres produces a "." line.
        /// </summary>
        private static void AddParagraph(TextDescriptor text, string paragraph)
        {
            if (string.IsNullOrWhiteSpace(paragraph))
            {
                return;
            }

            // Justify sets the alignment of the whole text block, and each paragraph is added as
            // its own line.
            text.Justify();
            text.Line(paragraph);
        }

        private static void DualSignatureBox(IContainer container, string leftLabel, string rightLabel, DocumentSettings settings, float baseFontSize)
        {
            container.Row(signatureRow =>
            {
                signatureRow.RelativeItem().Border(0.5f).BorderColor(Colors.Grey.Lighten2).Padding(10f).Column(col =>
                {
                    col.Item().AlignLeft().Text(leftLabel).Bold().FontSize(baseFontSize - 0.5f).FontColor(Color.FromHex(settings.AccentColor));
                    col.Item().PaddingTop(35f).LineHorizontal(0.5f).LineColor(Colors.Grey.Darken2);
                    col.Item().PaddingTop(2f).AlignCenter().Text(model_T_Signature_StampPlaceholder()).FontSize(baseFontSize - 2f).FontColor(Colors.Grey.Darken1);
                });

                signatureRow.ConstantItem(16f);

                signatureRow.RelativeItem().Border(0.5f).BorderColor(Colors.Grey.Lighten2).Padding(10f).Column(col =>
                {
                    col.Item().AlignLeft().Text(rightLabel).Bold().FontSize(baseFontSize - 0.5f).FontColor(Color.FromHex(settings.AccentColor));
                    col.Item().PaddingTop(35f).LineHorizontal(0.5f).LineColor(Colors.Grey.Darken2);
                    col.Item().PaddingTop(2f).AlignCenter().Text(model_T_Signature_StampPlaceholder()).FontSize(baseFontSize - 2f).FontColor(Colors.Grey.Darken1);
                });
            });
        }

        /// <summary>
        /// Draws a single signature box with the same title, signing line and caption as each half
        /// of DualSignatureBox.
        /// </summary>
        private static void SignatureBox(IContainer container, string title, DocumentSettings settings, float baseFontSize)
        {
            container.Border(0.5f).BorderColor(Colors.Grey.Lighten2).Padding(10f).Column(col =>
            {
                col.Item().AlignLeft().Text(title).Bold().FontSize(baseFontSize - 0.5f).FontColor(Color.FromHex(settings.AccentColor));
                col.Item().PaddingTop(35f).LineHorizontal(0.5f).LineColor(Colors.Grey.Darken2);
                col.Item().PaddingTop(2f).AlignCenter().Text(model_T_Signature_StampPlaceholder()).FontSize(baseFontSize - 2f).FontColor(Colors.Grey.Darken1);
            });
        }

        /// <summary>
        /// The caption is a fixed string and is not passed through model.T.
        /// </summary>
        private static string model_T_Signature_StampPlaceholder()
        {
            return "Signature & Cachet";
        }

        /// <summary>
        /// Shrinks the text by 0.5 point when the size is above 9 and by 1 point otherwise. For
        /// example, 10 becomes 9.5 and 9 becomes 8. Values sit right-aligned in a fixed 108-point
        /// column.
        /// </summary>
        private static void LabelValueRow(IContainer container, string label, string value, string accentColor, float fontSize, bool highlight = false)
        {
            container.PaddingBottom(4f).Row(row =>
            {
                // The label takes the width that the 108-point value column leaves.
                row.RelativeItem().Text(label).FontSize(fontSize > 9 ? fontSize - 0.5f : fontSize - 1f);
                row.ConstantItem(108).AlignRight().Text(value).FontSize(fontSize > 9 ? fontSize - 0.5f : fontSize - 1f).Bold().FontColor(highlight ? Color.FromHex(accentColor) : Colors.Black);
            });
        }

        /// <summary>
        /// Styles a table header cell with a dark bottom rule and 6 points of padding. Text is
        /// aligned left and centred vertically, whatever alignment is passed.
        /// </summary>
        private static void HeaderCell(IContainer container, string text, Align alignment, float fontSize)
        {
            container.Background(Colors.White)
                     .BorderBottom(0.5f)
                     .BorderColor(Colors.Grey.Darken2)
                     .Padding(6f)
                     .AlignMiddle()
                     .AlignLeft()
                     .Text(text)
                     .SemiBold()
                     .FontSize(fontSize < 9f ? fontSize + 0.5f : 9f)
                     .FontColor(Colors.Black);
        }

        /// <summary>
        /// Returns the styled container so the caller can add the cell's content. The padding,
        /// light bottom rule and left, middle alignment are applied the same way whatever arguments
        /// are passed.
        /// </summary>
        private static IContainer BodyCell(IContainer container, Align alignment = Align.Left, float fontSize = 9f)
        {
            return container.PaddingVertical(5f)
                     .PaddingHorizontal(6f)
                     .BorderBottom(0.5f)
                     .BorderColor(Colors.Grey.Lighten2)
                     .AlignMiddle()
                     .AlignLeft();
        }

        /// <summary>
        /// The side-band layout: a coloured vertical band drawn on the page background, a header
        /// with logo, contact details and a status badge, the shared items table and totals, and a
        /// credit footer.
        /// </summary>
        private static void BuildBandeauLateralDocument(IDocumentContainer container, DocumentModel model, PageSize pageSize, float leftMargin, float rightMargin, float topMargin, float bottomMargin, float baseFontSize)
        {
            // The side band is 52 points wide on A3 and 45 points otherwise. Unlike GetPageSize,
            // this check does not trim the paper name; a null PaperSize (A4 in GetPageSize) gets
            // 45 points.
            var sidebarWidth = string.Equals(model.Settings.PaperSize, "A3", StringComparison.OrdinalIgnoreCase) ? 52f : 45f;

            container.Page(page =>
            {
                page.Size(pageSize);
                // The left margin adds the band width to the configured margin. For example, A4
                // with a 10-point margin starts its content at 55 points.
                page.MarginLeft(sidebarWidth + leftMargin);
                page.MarginRight(rightMargin);
                page.MarginTop(topMargin);
                page.MarginBottom(bottomMargin);
                page.PageColor(Colors.White);
                page.DefaultTextStyle(x => x.FontSize(baseFontSize).FontFamily(model.Settings.FontFamilyName, "Lato"));

                // Marquage de fond de page globale (Sidebar colorée à gauche)
                page.Background().Row(bgRow =>
                {
                    // Economy printing uses a dark grey band instead of parsing PrimaryColor.
                    var sidebarColor = model.Settings.EconomicPrinting ? Colors.Grey.Darken3 : Color.FromHex(model.Settings.PrimaryColor);

                    // The band is a fixed-width item against the left edge of the page (the page
                    // background ignores the margins). The left margin starts after the band, so
                    // the header, content and footer never lie on it.
                    bgRow.ConstantItem(sidebarWidth).Background(sidebarColor)
                         .AlignBottom()
                         .PaddingBottom(24f)
                         .AlignCenter()
                         .Rotate(-90)
                         .Text($"{model.CompanyName.ToUpperInvariant()} • {model.Date.Year}")
                         .Bold()
                         .FontSize(7.5f)
                         .FontColor(Colors.Grey.Lighten2)
                         .LetterSpacing(0.08f);

                    // The relative item fills the rest of the background row, which stays white.
                    bgRow.RelativeItem();
                });

                // Filigranes & Watermarks
                ApplyWatermarks(page, model);

                // 1. Entête du bandeau lateral (Header)
                page.Header().Element(header =>
                {
                    header.PaddingBottom(12f).Row(row =>
                    {
                        // Gauche : Logo + Coordonnées
                        row.RelativeItem(3).Column(col =>
                        {
                            // This layout checks AppConfig.HasLogo instead of
                            // model.ShowLogoOnDocument. An exception thrown while adding the image
                            // falls back to the company name as text.
                            if (AppConfig.HasLogo && !string.IsNullOrWhiteSpace(model.LogoPath) && File.Exists(model.LogoPath))
                            {
                                try
                                {
                                    col.Item().Height(38f).AlignLeft().Image(model.LogoPath).FitArea();
                                }
                                catch
                                {
                                    col.Item().Text(model.CompanyName.ToUpperInvariant()).Bold().FontSize(15f).FontColor(Colors.Black);
                                }
                            }
                            else
                            {
                                col.Item().Text(model.CompanyName.ToUpperInvariant()).Bold().FontSize(15f).FontColor(Colors.Black);
                            }

                            // When the business sector is blank, the translated default tagline is
                            // used as the slogan.
                            var slogan = !string.IsNullOrWhiteSpace(model.SecteurActivite)
                                ? model.SecteurActivite
                                : model.T("Solutions Informatiques & High-Tech");
                            col.Item().PaddingTop(4f).Text(slogan).Italic().FontSize(8f).FontColor(Colors.Grey.Darken1);

                            if (!string.IsNullOrWhiteSpace(model.Adresse))
                            {
                                col.Item().PaddingTop(2f).Text(model.Adresse).FontSize(7.5f).FontColor(Colors.Grey.Darken1);
                            }

                            // The phone and email are joined with " · ". Only one of them prints
                            // alone, and with neither the line is omitted.
                            var contactParts = new List<string>();
                            if (!string.IsNullOrWhiteSpace(model.Telephone)) contactParts.Add(model.T("Tél: {0}", model.Telephone));
                            if (!string.IsNullOrWhiteSpace(model.Email)) contactParts.Add(model.Email);
                            if (contactParts.Count > 0)
                            {
                                col.Item().PaddingTop(1f).Text(string.Join(" · ", contactParts)).FontSize(7.5f).FontColor(Colors.Grey.Darken1);
                            }
                        });

                        // Droite : Titre document, Numéro géant, Date et Pilule de statut
                        row.RelativeItem(2).AlignRight().Column(col =>
                        {
                            var docTitle = model.IsProforma ? model.T("FACTURE PROFORMA") : model.T(model.DocumentType).ToUpperInvariant();
                            col.Item().Text(docTitle).Bold().FontSize(10.5f).FontColor(Colors.Grey.Darken2).LetterSpacing(0.08f);

                            // Numéro du document en grand format
                            col.Item().PaddingTop(2f).Text(model.Numero).Bold().FontSize(22f).FontColor(Colors.Black).LineHeight(0.95f);

                            // Date d'émission
                            col.Item().PaddingTop(4f).Text(model.Date.ToString("dd MMM yyyy", model.Culture)).FontSize(9f).FontColor(Colors.Grey.Darken2);

                            // Badge de statut (ex : pilule PAYÉE en vert)
                            string badgeText;
                            // The first matching branch wins, so a cancelled document shows
                            // ANNULÉE even if it is paid or a proforma.
                            string badgeBg;

                            // Paid requires either IsPaid, or a positive total with nothing left
                            // to pay and the full amount received. With a total of 1200, receiving
                            // 1200 shows PAYÉE, while receiving 500 with 700 left shows
                            // PARTIELLEMENT PAYÉE. Receiving 0 falls through to the document-type
                            // badges.
                            if (model.IsCancelled)
                            {
                                badgeText = model.T("ANNULÉE");
                                badgeBg = "#DC2626";
                            }
                            else if (model.IsDraft)
                            {
                                badgeText = model.T("BROUILLON");
                                badgeBg = "#64748B";
                            }
                            else if (model.IsProforma)
                            {
                                badgeText = model.T("PROFORMA");
                                badgeBg = "#7C3AED";
                            }
                            else if (model.IsPaid || (model.TotalTTC > 0 && model.ResteAPayer <= 0 && model.MontantRecu >= model.TotalTTC))
                            {
                                badgeText = model.T("PAYÉE");
                                badgeBg = "#16A34A";
                            }
                            else if (model.MontantRecu > 0 && model.ResteAPayer > 0)
                            {
                                badgeText = model.T("PARTIELLEMENT PAYÉE");
                                badgeBg = "#D97706";
                            }
                            else if (model.DocumentType == DocumentTypes.Devis)
                            {
                                badgeText = model.T("DEVIS");
                                badgeBg = "#2563EB";
                            }
                            else if (model.DocumentType == DocumentTypes.BonLivraison)
                            {
                                badgeText = model.T("LIVRAISON");
                                badgeBg = "#2563EB";
                            }
                            else if (model.DocumentType == DocumentTypes.BonCommande)
                            {
                                badgeText = model.T("COMMANDE");
                                badgeBg = "#2563EB";
                            }
                            else if (model.DocumentType == DocumentTypes.Avoir)
                            {
                                badgeText = model.T("AVOIR");
                                badgeBg = "#EA580C";
                            }
                            else
                            {
                                // The fallback shows the translated, upper-cased Statut, or VALIDÉ
                                // when Statut is null.
                                badgeText = (model.Statut != null ? model.T(model.Statut).ToUpperInvariant() : model.T("VALIDÉ"));
                                badgeBg = "#16A34A";
                            }

                            col.Item().PaddingTop(4f).Row(r =>
                            {
                                // AutoItem sizes the badge to its text, and the 10-point corner
                                // radius gives it a pill shape.
                                r.AutoItem().Background(Color.FromHex(badgeBg))
                                            .CornerRadius(10f)
                                            .PaddingHorizontal(14f)
                                            .PaddingVertical(2.5f)
                                            .Text(badgeText)
                                            .Bold()
                                            .FontSize(8f)
                                            .FontColor(Colors.White);
                            });
                        });
                    });
                });

                // 2. Corps de page
                page.Content().Column(content =>
                {
                    // The "from" and "to" block shows only name, address and phone. The client's
                    // contact, ICE and extra lines are not printed in this layout.
                    content.Item().PaddingTop(4f).Row(row =>
                    {
                        row.RelativeItem(3).Column(col =>
                        {
                            col.Spacing(8f);

                            col.Item().Text($"{model.T("De :")} {model.CompanyName}").FontSize(8f).Bold().FontColor(Colors.Grey.Darken3);
                            if (!string.IsNullOrWhiteSpace(model.Adresse))
                            {
                                col.Item().Text(model.Adresse).FontSize(7.8f).FontColor(Colors.Grey.Darken2);
                            }
                            if (!string.IsNullOrWhiteSpace(model.Telephone))
                            {
                                col.Item().Text(model.T("Tél : {0}", model.Telephone)).FontSize(7.8f).FontColor(Colors.Grey.Darken2);
                            }
                        });

                        row.RelativeItem(2).AlignRight().Column(col =>
                        {
                            col.Item().Text($"{model.T("À :")} {model.ClientName}").FontSize(8f).Bold().FontColor(Colors.Grey.Darken3);
                            if (!string.IsNullOrWhiteSpace(model.ClientAddress))
                            {
                                col.Item().Text(model.ClientAddress).FontSize(7.8f).FontColor(Colors.Grey.Darken2);
                            }
                        });
                    });

                    content.Item().PaddingTop(14f).Element(c =>
                    {
                        // The items table and the totals below use the same builders and settings
                        // as the standard layout.
                        BuildItemsTable(c, model, model.Settings);
                    });

                    // ShowEntire comes before the padding, so the 16-point gap moves to a new page
                    // together with the totals block.
                    content.Item().ShowEntire().PaddingTop(16f).Element(item => 
                    {
                        BuildTotalsAndText(item, model, model.Settings);
                    });

                    // This heavy rule is the last content item, so it appears once, after the
                    // totals.
                    content.Item().PaddingTop(18f).LineHorizontal(1.5f).LineColor(Colors.Black);
                });

                // 3. Pied de page
                page.Footer().PaddingBottom(6f).Column(col =>
                {
                    // A light rule separates the footer from the content on every page.
                    col.Item().PaddingTop(4f).LineHorizontal(0.5f).LineColor(Colors.Grey.Lighten2);

                    col.Item().PaddingTop(6f).Row(row =>
                    {
                        row.RelativeItem().Text(text =>
                        {
                            // The credit spans are fixed strings that are not translated. The
                            // middle span takes PrimaryColor even in economy printing.
                            text.Span("Document généré par ").FontSize(6.5f).FontColor(Colors.Grey.Darken2);
                            text.Span("Nova Logiciels").Bold().FontSize(6.5f).FontColor(Color.FromHex(model.Settings.PrimaryColor));
                            text.Span($" — contact@nova-logiciels.example").FontSize(6.5f).FontColor(Colors.Grey.Darken2);
                        });

                        row.ConstantItem(130).AlignRight().Text(text =>
                        {
                            text.DefaultTextStyle(x => x.FontSize(6.5f).FontColor(Colors.Grey.Darken2));
                            text.Span(model.T("Page "));
                            text.CurrentPageNumber();
                            // In this footer the " / " separator is not passed through model.T.
                            text.Span(" / ");
                            text.TotalPages();
                        });
                    });
                });
            });
        }

        /// <summary>
        /// Adds no content and serves as a blank table cell.
        /// </summary>
        private static void Empty(IContainer container)
        {
        }
    }
}
