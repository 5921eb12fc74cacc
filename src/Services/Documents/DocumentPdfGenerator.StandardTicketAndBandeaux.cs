/*
 * Lays out QuestPDF content for several sales-document styles from one DocumentModel: a narrow
 * receipt column, two full-page layouts with a black band across the top or down the left edge,
 * and a certified-invoice page. The full-page builders set page size, font and margins, call
 * ApplyWatermarks to overlay a tilted status label, then stack customer details, a four-column
 * line table, a right-aligned totals block and the shared closing notices. Every amount is read
 * from the model as stored and printed with no decimals, followed by AppConfig.Currency; nothing
 * is summed or recomputed here. The receipt and barcode helpers only append to a column their
 * caller owns, while the certified-invoice builder hands its header, table, totals, summary and
 * footer to separate helpers.
 */
using System;
using System.IO;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Services.Documents
{
    public static partial class DocumentPdfGenerator
    {
        /// <summary>
        /// Appends a whole receipt to a column the caller owns, top to bottom: header, title,
        /// number and party rows, one block per sold line, totals, payment rows and a closing
        /// message. format only picks the logo height ("58 mm" gives 22, any other value 28), and
        /// templateId only gates the per-rate VAT lines. Text sizes are offsets from fontSize, so
        /// with fontSize 9 the company name is 11 points, the address 8 and the legal IDs 7.5.
        /// </summary>
        private static void RenderTicketStandard(ColumnDescriptor col, DocumentModel model, float fontSize, string format, string templateId)
        {
            // Utilise model.LogoPath directement et verifie HasLogo (reglage global du logo)
            if (AppConfig.HasLogo && File.Exists(model.LogoPath))
            {
                // The logo needs both the global logo switch and an existing file. Any exception
                // thrown while adding the image element is swallowed, so an unreadable image
                // leaves the receipt without a logo instead of failing the whole document.
                try
                {
                    col.Item().AlignCenter().Height(format == "58 mm" ? 22f : 28f).Image(model.LogoPath).FitArea();
                }
                catch { }
            }
            col.Item().AlignCenter().Text(model.CompanyName).Bold().FontSize(fontSize + 2);
            if (!string.IsNullOrWhiteSpace(model.Adresse)) col.Item().AlignCenter().Text(model.Adresse).FontSize(fontSize - 1);
            if (!string.IsNullOrWhiteSpace(model.Telephone)) col.Item().AlignCenter().Text(model.T("Tél: {0}", model.Telephone)).FontSize(fontSize - 1);
            // The legal-ID line appears when at least one of the two identifiers is non-blank, and
            // both values are passed to the same line.
            if (!string.IsNullOrWhiteSpace(model.Rccm) || !string.IsNullOrWhiteSpace(model.Ncc)) col.Item().AlignCenter().Text(model.T("RCCM: {0} / NCC: {1}", model.Rccm, model.Ncc)).FontSize(fontSize - 1.5f);

            col.Item().PaddingVertical(2).LineHorizontal(0.5f).LineColor(Colors.Black);
            col.Item().AlignCenter().Text(model.T(model.DocumentType).ToUpperInvariant()).Bold().FontSize(fontSize + 1);
            // The duplicate banner needs both the model flag and the setting; either one being
            // false hides it.
            if (model.IsDuplicate && model.Settings.ShowDuplicateMention)
            {
                col.Item().AlignCenter().Text("*** " + model.DuplicateText + " ***").Bold().FontSize(fontSize - 0.5f);
            }
            col.Item().PaddingVertical(2).LineHorizontal(0.5f).LineColor(Colors.Black);

            // Both halves are equal-width RelativeItems, so the number sits on the left and the
            // date, with a two-digit year and 24-hour time, is pushed to the right edge.
            col.Item().Row(r =>
            {
                r.RelativeItem().Text(model.T("N° : {0}", model.Numero)).Bold();
                r.RelativeItem().AlignRight().Text($"{model.Date:dd/MM/yy HH:mm}");
            });
            col.Item().Row(r =>
            {
                r.RelativeItem().Text(model.T("Client : {0}", model.CustomerName));
                r.RelativeItem().AlignRight().Text(model.T("Vendeur : {0}", model.Vendeur));
            });

            col.Item().PaddingVertical(2).LineHorizontal(0.5f).LineColor(Colors.Black);

            // Each sold line becomes a bold designation, optional options and serial rows indented
            // with two spaces, then a quantity-times-price row with the line total. An empty Lines
            // collection simply leaves nothing between the two rules.
            foreach (var l in model.Lines)
            {
                col.Item().Text(l.FullDesignation).FontSize(fontSize).SemiBold();
                if (!string.IsNullOrWhiteSpace(l.OptionsDisplay)) col.Item().Text("  + " + l.OptionsDisplay).FontSize(fontSize - 1);
                if (!string.IsNullOrWhiteSpace(l.SerialNumber)) col.Item().Text(model.T("  SN: {0}", l.SerialNumber)).FontSize(fontSize - 1).FontColor(Colors.Grey.Darken2);

                col.Item().Row(r =>
                {
                    // AutoItem shrinks to its text and RelativeItem takes the remaining width, so
                    // the right-aligned total hugs the edge. The N0 format rounds to whole units
                    // with the current culture's group separator, so a unit price of 1234.6 prints
                    // as 1,235 or 1 235 depending on culture.
                    r.AutoItem().Text($"  {Qty.Format(l.Quantite)} x {l.PrixUnitaireTTC:N0}");
                    r.RelativeItem().AlignRight().Text($"{l.TotalTTC:N0} {AppConfig.Currency}").Bold();
                });
            }

            col.Item().PaddingVertical(2).LineHorizontal(0.5f).LineColor(Colors.Black);
            // Totals rows run in a fixed order: HT subtotal, transport, packaging, escompte, VAT,
            // optional breakdown, remise, then the grand total. Optional rows appear only for
            // strictly positive values, so zero or negative amounts are hidden. The + and - signs
            // are literal prefixes on the stored values, so a transport fee of 500 shows as +500.
            col.Item().Row(r => { r.AutoItem().Text(model.T("Sous-total HT :")); r.RelativeItem().AlignRight().Text($"{model.TotalHT:N0} {AppConfig.Currency}"); });
            if (model.FraisTransportHT > 0) col.Item().Row(r => { r.AutoItem().Text(model.T("Frais de transport :")); r.RelativeItem().AlignRight().Text($"+{model.FraisTransportHT:N0} {AppConfig.Currency}"); });
            // EmballagesConsignes only switches the label; the amount printed is the same
            // EmballagesHT either way.
            if (model.EmballagesHT > 0) col.Item().Row(r => { r.AutoItem().Text(model.T(model.EmballagesConsignes ? "Emballages consignés :" : "Emballages :")); r.RelativeItem().AlignRight().Text($"+{model.EmballagesHT:N0} {AppConfig.Currency}"); });
            if (model.EscompteHT > 0) col.Item().Row(r => { r.AutoItem().Text(model.T("Escompte :")); r.RelativeItem().AlignRight().Text($"-{model.EscompteHT:N0} {AppConfig.Currency}"); });
            col.Item().Row(r => { r.AutoItem().Text(model.T("TVA :")); r.RelativeItem().AlignRight().Text($"{model.TotalTVA:N0} {AppConfig.Currency}"); });

            // The string comparison is ordinal and case-sensitive, so only the exact value
            // "Détaillé" with at least one breakdown entry adds the per-rate rows. Those rows use
            // a font one point smaller than the rest of the totals.
            if (templateId == "Détaillé" && model.VatBreakdown.Count > 0)
            {
                foreach (var vb in model.VatBreakdown)
                {
                    col.Item().Row(r =>
                    {
                        r.AutoItem().Text(model.T("  TVA {0:0.#}% (Base {1:N0}) :", vb.Taux, vb.BaseHT)).FontSize(fontSize - 1);
                        r.RelativeItem().AlignRight().Text($"{vb.MontantTva:N0} {AppConfig.Currency}").FontSize(fontSize - 1);
                    });
                }
            }

            // Remise is printed after VAT, unlike the escompte, and is shown with a literal minus
            // sign.
            if (model.RemiseGlobale > 0) col.Item().Row(r => { r.AutoItem().Text(model.T("Remise :")); r.RelativeItem().AlignRight().Text($"-{model.RemiseGlobale:N0} {AppConfig.Currency}"); });

            // This rule is 1 point thick against 0.5 for the others, setting the grand total
            // apart.
            col.Item().PaddingVertical(2).LineHorizontal(1f).LineColor(Colors.Black);
            col.Item().Row(r => { r.AutoItem().Text(model.T("TOTAL :")).Bold().FontSize(fontSize + 2); r.RelativeItem().AlignRight().Text($"{model.TotalTTC:N0} {AppConfig.Currency}").Bold().FontSize(fontSize + 2); });
            // Each payment row is independent: a sale with 10000 received and 2000 given back
            // shows both, while one with only an unpaid balance shows just the bold remaining
            // amount.
            if (model.MontantRecu > 0) col.Item().Row(r => { r.AutoItem().Text(model.T("Reçu :")); r.RelativeItem().AlignRight().Text($"{model.MontantRecu:N0} {AppConfig.Currency}"); });
            if (model.MonnaieRendue > 0) col.Item().Row(r => { r.AutoItem().Text(model.T("Rendu :")); r.RelativeItem().AlignRight().Text($"{model.MonnaieRendue:N0} {AppConfig.Currency}"); });
            if (model.ResteAPayer > 0) col.Item().Row(r => { r.AutoItem().Text(model.T("Reste à payer :")).Bold(); r.RelativeItem().AlignRight().Text($"{model.ResteAPayer:N0} {AppConfig.Currency}").Bold(); });

            col.Item().AlignCenter().PaddingTop(6).Text(model.ThankYouMessageText).FontSize(fontSize - 0.5f).Italic();

            // Leaves 10 points of blank space after the closing message, at the very end of the
            // column.
            col.Item().Height(10);
        }

        /// <summary>
        /// Draws a row of black bars and white gaps whose widths are derived from the bytes of
        /// code, so the same code always gives the same pattern. The band height follows the same
        /// rule as the receipt logo: 22 for "58 mm", 28 otherwise.
        /// </summary>
        private static void RenderSimulatedBarcode(ColumnDescriptor col, string code, string format)
        {
            col.Item().PaddingTop(4).AlignCenter().Height(format == "58 mm" ? 22 : 28).Row(r =>
            {
                // A null or empty code is replaced by a fixed placeholder, which guarantees a
                // non-empty byte array so the modulo in the loop never divides by zero.
                // Encoding.ASCII turns each non-ASCII character into the byte for '?', so codes
                // differing only by accented letters draw the same bars.
                byte[] bytes = System.Text.Encoding.ASCII.GetBytes(string.IsNullOrEmpty(code) ? "TICK-12345" : code);
                // The number of bar and gap pairs is fixed by format, not by the code's length;
                // shorter codes are reused cyclically, so with a 10-byte code the pair at index 23
                // reads byte 3.
                var len = format == "58 mm" ? 36 : 48;
                for (int i = 0; i < len; i++)
                {
                    var b = bytes[i % bytes.Length];
                    // Worked case: byte 66 at i = 0 gives 66 % 3 == 0, a 2.0-point bar, and 66 % 4
                    // == 2, a 1.0 gap. Byte 67 at i = 1 gives (67 + 3) % 3 == 1, then (67 + 1) % 2
                    // == 0, a 1.4 bar, and 68 % 4 == 0, a 1.8 gap.
                    float w = ((b + i * 3) % 3 == 0) ? 2.0f : ((b + i) % 2 == 0) ? 1.4f : 0.8f;
                    float gap = ((b + i) % 4 == 0) ? 1.8f : 1.0f;
                    // Each pass adds one black item then one white item, so bars and gaps always
                    // alternate; at most 48 pairs of 3.8 points make the row no wider than 182.4
                    // points.
                    r.AutoItem().Width(w).Background(Colors.Black);
                    r.AutoItem().Width(gap).Background(Colors.White);
                }
            });
        }

        /// <summary>
        /// Picks at most one status label by priority and draws it large and tilted across the page
        /// foreground. The first matching branch wins, so a document that is both cancelled and
        /// paid shows only the cancelled label when that watermark is enabled.
        /// </summary>
        private static void ApplyWatermarks(PageDescriptor page, DocumentModel model)
        {
            string? text = null;
            // Every branch that sets text also sets its colour, so this initial grey never reaches
            // the page: with no match, text stays null and nothing is drawn.
            Color color = Colors.Grey.Lighten3;
            // The training label has no settings switch and is checked first, so it overrides
            // every other status.
            if (model.IsFormation)
            {
                text = model.T("FORMATION");
                color = Colors.Red.Lighten4;
            }
            else if (model.IsCancelled && model.Settings.ShowWatermarkCancelled)
            {
                // If a cancelled document has its cancelled watermark switched off, the chain
                // falls through to the draft, proforma and paid checks, and a cancelled paid
                // document can then carry the paid label.
                text = model.T("ANNULÉ");
                color = Colors.Red.Lighten4;
            }
            else if (model.IsDraft && model.Settings.ShowWatermarkDraft)
            {
                text = model.T("BROUILLON");
                color = Colors.Grey.Lighten3;
            }
            else if (model.IsProforma && model.Settings.ShowWatermarkProforma)
            {
                text = model.T("PROFORMA");
                color = Colors.Blue.Lighten4;
            }
            else if (model.IsPaid && model.Settings.ShowWatermarkPaid)
            {
                text = model.T("PAYÉ");
                color = Colors.Green.Lighten4;
            }

            // Foreground is a page-level layer, so the label is repeated over the content of every
            // page this descriptor produces. It is tilted by -30 degrees at 64 points, centred
            // both ways.
            if (text != null)
            {
                page.Foreground()
                    .AlignCenter()
                    .AlignMiddle()
                    .Rotate(-30)
                    .Text(text)
                    .FontSize(64)
                    .Bold()
                    .FontColor(color);
            }
        }

        /// <summary>
        /// Builds a full page whose top is a black band with the logo and white company text,
        /// followed by a padded body: party and reference block, line table, totals, optional
        /// amount in words and the shared closing notices. Any format other than "A5" yields an A4
        /// page.
        /// </summary>
        private static void BuildBandeauNoirDocument(IDocumentContainer container, DocumentModel model, string format)
        {
            var pageSize = format == "A5" ? PageSizes.A5 : PageSizes.A4;
            // "Petite" gives 8 points, "Grande" 10.5, and any other value, null included, falls
            // back to 9.
            float baseFontSize = model.Settings.FontSizeOption == "Petite" ? 8f : (model.Settings.FontSizeOption == "Grande" ? 10.5f : 9f);

            container.Page(page =>
            {
                page.Size(pageSize);
                // The page margin is zero so the black band reaches the paper edges; the body
                // below gets its own 24-point padding instead.
                page.Margin(0);
                page.PageColor(Colors.White);
                // The family list is a fallback chain: the configured font first, then Helvetica,
                // then Arial for glyphs it lacks.
                page.DefaultTextStyle(x => x.FontSize(baseFontSize).FontFamily(model.Settings.FontFamilyName, "Helvetica", "Arial"));

                // The watermark lives in the page foreground, so it sits above the content
                // regardless of where this call is placed.
                ApplyWatermarks(page, model);

                page.Content().Column(col =>
                {
                    col.Item().Background(Colors.Black).Padding(14).Row(r =>
                    {
                        if (AppConfig.HasLogo && File.Exists(model.LogoPath))
                        {
                            // As on the receipt, an exception from the image is swallowed and the
                            // band is drawn without a logo.
                            try
                            {
                                // The logo gets a fixed 55-point-wide slot 40 mm tall; FitArea
                                // scales the image inside that box keeping its aspect ratio.
                                r.ConstantItem(55).Height(40, Unit.Millimetre).Image(model.LogoPath).FitArea();
                            }
                            catch { }
                        }

                        // The 12-point gap before the name block follows AppConfig.HasLogo alone,
                        // whether or not the image slot was actually added.
                        r.RelativeItem().PaddingLeft(AppConfig.HasLogo ? 12 : 0).Column(nameStack =>
                        {
                            nameStack.Item().Text(model.CompanyName).FontSize(18).Bold().FontColor(Colors.White);
                            nameStack.Item().Text(model.DocumentType).FontSize(12).FontColor(Colors.White);
                            if (!string.IsNullOrWhiteSpace(model.Rccm)) nameStack.Item().Text(model.T("RCCM: {0}", model.Rccm)).FontSize(8).FontColor(Colors.White);
                            if (!string.IsNullOrWhiteSpace(model.Ncc)) nameStack.Item().Text(model.T("NCC: {0}", model.Ncc)).FontSize(8).FontColor(Colors.White);
                        });
                    });

                    col.Item().Padding(24).Column(c =>
                    {
                        c.Item().Row(row =>
                        {
                            row.RelativeItem().Column(cl =>
                            {
                                cl.Item().Text(model.T("Facturé à")).FontSize(9).FontColor(Colors.Grey.Darken1);
                                cl.Item().Text(model.CustomerName).Bold().FontSize(13);
                                if (!string.IsNullOrWhiteSpace(model.ClientReference)) cl.Item().Text(model.T("Réf: {0}", model.ClientReference)).FontSize(9);
                                if (!string.IsNullOrWhiteSpace(model.CustomerEmail)) cl.Item().Text(model.CustomerEmail).FontSize(9);
                                if (!string.IsNullOrWhiteSpace(model.CustomerAddress)) cl.Item().Text(model.CustomerAddress).FontSize(9);
                            });
                            // The references block has a fixed 160-point width and the customer
                            // block takes whatever width remains.
                            row.ConstantItem(160).Column(cr =>
                            {
                                cr.Item().Row(r2 => { r2.RelativeItem().Text(model.T("N°")).Bold(); r2.RelativeItem().AlignRight().Text(model.Numero); });
                                cr.Item().Row(r2 => { r2.RelativeItem().Text(model.T("Date")).Bold(); r2.RelativeItem().AlignRight().Text($"{model.Date:dd/MM/yyyy}"); });
                                // The due-date row is added only when a due date is set, so the
                                // dd/MM/yyyy format always receives a value.
                                if (model.DateEcheance != null) cr.Item().Row(r2 => { r2.RelativeItem().Text(model.T("Échéance")).Bold(); r2.RelativeItem().AlignRight().Text($"{model.DateEcheance:dd/MM/yyyy}"); });
                                if (!string.IsNullOrWhiteSpace(model.Vendeur)) cr.Item().Row(r2 => { r2.RelativeItem().Text(model.T("Vendeur")).Bold(); r2.RelativeItem().AlignRight().Text(model.Vendeur); });
                            });
                        });

                        c.Item().PaddingTop(20).Table(t =>
                        {
                            // Fixed columns total 250 points and the designation takes the rest:
                            // about 297 points on A4 after the 24-point body padding, but only
                            // about 121 on A5.
                            t.ColumnsDefinition(cols =>
                            {
                                cols.ConstantColumn(50); // Qté
                                cols.RelativeColumn();   // Désignation
                                cols.ConstantColumn(90); // Prix Unitaire
                                cols.ConstantColumn(110);// Total TTC
                            });

                            // Header cells are repeated at the top of each page the table spans,
                            // so a long item list keeps its column titles.
                            t.Header(h =>
                            {
                                h.Cell().BorderBottom(1).BorderColor(Colors.Black).PaddingVertical(6).Text(model.T("Qté")).Bold();
                                h.Cell().BorderBottom(1).BorderColor(Colors.Black).PaddingVertical(6).Text(model.T("Désignation")).Bold();
                                h.Cell().BorderBottom(1).BorderColor(Colors.Black).PaddingVertical(6).AlignRight().Text(model.T("P.U. TTC")).Bold();
                                h.Cell().BorderBottom(1).BorderColor(Colors.Black).PaddingVertical(6).AlignRight().Text(model.T("Total TTC")).Bold();
                            });

                            // Cells fill the grid left to right in declaration order, so each line
                            // must add exactly four cells; adding a column means adding a cell at
                            // the same position here and in the header.
                            foreach (var l in model.Lines)
                            {
                                t.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).PaddingVertical(5).Text(Qty.Format(l.Quantite));
                                t.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).PaddingVertical(5).Text(l.FullDesignation);
                                t.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).PaddingVertical(5).AlignRight().Text($"{l.PrixUnitaireTTC:N0}");
                                t.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).PaddingVertical(5).AlignRight().Text($"{l.TotalTTC:N0}");
                            }
                        });

                        // The totals sit in a 225-point column pushed to the right edge; within
                        // each row the label sizes to its text and the amount fills the remainder
                        // right-aligned.
                        c.Item().AlignRight().PaddingTop(20).Width(225).Column(tot =>
                        {
                            tot.Item().Row(r => { r.AutoItem().Text(model.T("Sous-total HT")); r.RelativeItem().AlignRight().Text($"{model.TotalHT:N0} {AppConfig.Currency}"); });
                            if (model.FraisTransportHT > 0) tot.Item().Row(r => { r.AutoItem().Text(model.T("Frais de transport")); r.RelativeItem().AlignRight().Text($"+{model.FraisTransportHT:N0} {AppConfig.Currency}"); });
                            if (model.EmballagesHT > 0) tot.Item().Row(r => { r.AutoItem().Text(model.T(model.EmballagesConsignes ? "Emballages consignés" : "Emballages")); r.RelativeItem().AlignRight().Text($"+{model.EmballagesHT:N0} {AppConfig.Currency}"); });
                            if (model.EscompteHT > 0) tot.Item().Row(r => { r.AutoItem().Text(model.T("Escompte")); r.RelativeItem().AlignRight().Text($"-{model.EscompteHT:N0} {AppConfig.Currency}"); });
                            tot.Item().Row(r => { r.AutoItem().Text(model.T("TVA")); r.RelativeItem().AlignRight().Text($"{model.TotalTVA:N0} {AppConfig.Currency}"); });

                            // The per-rate VAT detail is printed only for the exact format "A4";
                            // A5 pages list the VAT total alone.
                            if (format == "A4" && model.VatBreakdown.Count > 0)
                            {
                                foreach (var vb in model.VatBreakdown)
                                {
                                    tot.Item().Row(r =>
                                    {
                                        r.AutoItem().Text(model.T("  TVA {0:0.#}% (Base {1:N0})", vb.Taux, vb.BaseHT)).FontSize(baseFontSize - 1);
                                        r.RelativeItem().AlignRight().Text($"{vb.MontantTva:N0} {AppConfig.Currency}").FontSize(baseFontSize - 1);
                                    });
                                }
                            }

                            if (model.RemiseGlobale > 0) tot.Item().Row(r => { r.AutoItem().Text(model.T("Remise")); r.RelativeItem().AlignRight().Text($"-{model.RemiseGlobale:N0} {AppConfig.Currency}"); });
                            tot.Item().PaddingVertical(4).LineHorizontal(1).LineColor(Colors.Black);
                            // The grand total is fixed at 12 points, independent of the font-size
                            // option.
                            tot.Item().Row(r => { r.AutoItem().Text(model.T("TOTAL TTC")).Bold().FontSize(12); r.RelativeItem().AlignRight().Text($"{model.TotalTTC:N0} {AppConfig.Currency}").Bold().FontSize(12); });

                            // Espèces
                            if (model.MontantRecu > 0 || model.MonnaieRendue > 0 || model.ResteAPayer > 0)
                            {
                                // The 8-point spacer is added only when at least one payment row
                                // follows, so documents without payment data end at the total.
                                tot.Item().Height(8);
                                if (model.MontantRecu > 0) tot.Item().Row(r => { r.AutoItem().Text(model.T("Reçu")); r.RelativeItem().AlignRight().Text($"{model.MontantRecu:N0} {AppConfig.Currency}"); });
                                if (model.MonnaieRendue > 0) tot.Item().Row(r => { r.AutoItem().Text(model.T("Rendu")); r.RelativeItem().AlignRight().Text($"{model.MonnaieRendue:N0} {AppConfig.Currency}"); });
                                if (model.ResteAPayer > 0) tot.Item().Row(r => { r.AutoItem().Text(model.T("Reste à payer")).Bold(); r.RelativeItem().AlignRight().Text($"{model.ResteAPayer:N0} {AppConfig.Currency}").Bold(); });
                            }
                        });

                        // Amount in words needs both the setting and non-blank text; it sits under
                        // a thin top border after 16 points of space.
                        if (model.Settings.ShowAmountInWords && !string.IsNullOrWhiteSpace(model.AmountInWordsText))
                        {
                            c.Item().PaddingTop(16).BorderTop(0.5f).BorderColor(Colors.Black).PaddingTop(6).Text(t => {
                                t.Span(model.AmountInWordsText).FontSize(9).Bold();
                            });
                        }

                        // The closing notices come last, after the totals and the amount in words.
                        RenderDocumentFooter(c, model);
                    });
                });
            });
        }

        /// <summary>
        /// Builds a full page with a fixed black sidebar on the left holding the logo and rotated
        /// company name, and the document body filling the remaining width. The body has the same
        /// sections as the top-band layout, with a narrower table and totals block.
        /// </summary>
        private static void BuildBandeauLateralDocument(IDocumentContainer container, DocumentModel model, string format)
        {
            var pageSize = format == "A5" ? PageSizes.A5 : PageSizes.A4;
            float baseFontSize = model.Settings.FontSizeOption == "Petite" ? 8f : (model.Settings.FontSizeOption == "Grande" ? 10.5f : 9f);
            // Sidebar width is 40 points on A5 and 52 on other formats.
            float sidebarWidth = format == "A5" ? 40 : 52;
            float leftMargin = sidebarWidth + (format == "A5" ? 16 : 22);
            // rightMargin is used as horizontal padding on both sides of the body, and topMargin
            // as the body's and logo's top padding: 16 on A5, 22 otherwise.
            float rightMargin = format == "A5" ? 16 : 22;
            float topMargin = format == "A5" ? 16 : 22;
            float bottomMargin = format == "A5" ? 12 : 16;

            container.Page(page =>
            {
                page.Size(pageSize);
                page.Margin(0);
                page.PageColor(Colors.White);
                page.DefaultTextStyle(x => x.FontSize(baseFontSize).FontFamily(model.Settings.FontFamilyName, "Helvetica", "Arial"));

                ApplyWatermarks(page, model);

                // The page content is a single row: the constant-width sidebar first, then a
                // relative item that takes all remaining width.
                page.Content().Row(row =>
                {
                    row.ConstantItem(sidebarWidth).Background(Colors.Black).Column(c =>
                    {
                        if (AppConfig.HasLogo && File.Exists(model.LogoPath))
                        {
                            // The logo is 22 mm tall, centred in the sidebar, and padded down by
                            // topMargin so it lines up with the body's top.
                            c.Item().PaddingTop(topMargin).AlignCenter().Height(22, Unit.Millimetre).Image(model.LogoPath).FitArea();
                        }

                        // RotateLeft turns the text 90 degrees counterclockwise so it reads bottom
                        // to top along the sidebar; MinimalBox keeps the name's box only as large
                        // as its text.
                        c.Item().RotateLeft().MinimalBox().Text(model.CompanyName).FontSize(14).Bold().FontColor(Colors.White);
                        c.Item().RotateLeft().Text(model.DocumentType).FontSize(10).FontColor(Colors.White);
                    });

                    row.RelativeItem().Column(col =>
                    {
                        // Same party and reference layout as the top-band page, here padded by
                        // topMargin and rightMargin instead of a fixed 24.
                        col.Item().PaddingTop(topMargin).PaddingHorizontal(rightMargin).Row(r =>
                        {
                            r.RelativeItem().Column(cl =>
                            {
                                cl.Item().Text(model.T("Facturé à")).FontSize(9).FontColor(Colors.Grey.Darken1);
                                cl.Item().Text(model.CustomerName).Bold().FontSize(13);
                                if (!string.IsNullOrWhiteSpace(model.ClientReference)) cl.Item().Text(model.T("Réf: {0}", model.ClientReference)).FontSize(9);
                                if (!string.IsNullOrWhiteSpace(model.CustomerEmail)) cl.Item().Text(model.CustomerEmail).FontSize(9);
                                if (!string.IsNullOrWhiteSpace(model.CustomerAddress)) cl.Item().Text(model.CustomerAddress).FontSize(9);
                            });
                            r.ConstantItem(160).Column(cr =>
                            {
                                cr.Item().Row(r2 => { r2.RelativeItem().Text(model.T("N°")).Bold(); r2.RelativeItem().AlignRight().Text(model.Numero); });
                                cr.Item().Row(r2 => { r2.RelativeItem().Text(model.T("Date")).Bold(); r2.RelativeItem().AlignRight().Text($"{model.Date:dd/MM/yyyy}"); });
                                if (model.DateEcheance != null) cr.Item().Row(r2 => { r2.RelativeItem().Text(model.T("Échéance")).Bold(); r2.RelativeItem().AlignRight().Text($"{model.DateEcheance:dd/MM/yyyy}"); });
                                if (!string.IsNullOrWhiteSpace(model.Vendeur)) cr.Item().Row(r2 => { r2.RelativeItem().Text(model.T("Vendeur")).Bold(); r2.RelativeItem().AlignRight().Text(model.Vendeur); });
                            });
                        });

                        col.Item().PaddingTop(16).PaddingHorizontal(rightMargin).Column(x =>
                        {
                            x.Item().Table(t =>
                            {
                                t.ColumnsDefinition(cols =>
                                {
                                    // Fixed columns total 235 points; on A4 the designation gets
                                    // about 264 points after the 52-point sidebar and 44 points of
                                    // padding, and on A5 about 112.
                                    cols.ConstantColumn(45); // Qté
                                    cols.RelativeColumn();   // Désignation
                                    cols.ConstantColumn(85); // PU
                                    cols.ConstantColumn(105);// Total
                                });

                                t.Header(h =>
                                {
                                    h.Cell().BorderBottom(1).BorderColor(Colors.Black).PaddingVertical(6).Text(model.T("Qté")).Bold();
                                    h.Cell().BorderBottom(1).BorderColor(Colors.Black).PaddingVertical(6).Text(model.T("Désignation")).Bold();
                                    h.Cell().BorderBottom(1).BorderColor(Colors.Black).PaddingVertical(6).AlignRight().Text(model.T("P.U. TTC")).Bold();
                                    h.Cell().BorderBottom(1).BorderColor(Colors.Black).PaddingVertical(6).AlignRight().Text(model.T("Total TTC")).Bold();
                                });

                                foreach (var l in model.Lines)
                                {
                                    // Rows use 4 points of vertical padding against 5 in the
                                    // top-band layout, fitting a few more lines per page.
                                    t.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).PaddingVertical(4).Text(Qty.Format(l.Quantite));
                                    t.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).PaddingVertical(4).Text(l.FullDesignation);
                                    t.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).PaddingVertical(4).AlignRight().Text($"{l.PrixUnitaireTTC:N0}");
                                    t.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).PaddingVertical(4).AlignRight().Text($"{l.TotalTTC:N0}");
                                }
                            });

                            // The totals block is 200 points wide; its first item is an empty
                            // 12-point spacer separating it from the table.
                            x.Item().AlignRight().Width(200).Column(tot =>
                            {
                                tot.Item().PaddingTop(12);
                                tot.Item().Row(r => { r.AutoItem().Text(model.T("Sous-total HT")); r.RelativeItem().AlignRight().Text($"{model.TotalHT:N0} {AppConfig.Currency}"); });
                                if (model.FraisTransportHT > 0) tot.Item().Row(r => { r.AutoItem().Text(model.T("Frais de transport")); r.RelativeItem().AlignRight().Text($"+{model.FraisTransportHT:N0} {AppConfig.Currency}"); });
                                if (model.EmballagesHT > 0) tot.Item().Row(r => { r.AutoItem().Text(model.T(model.EmballagesConsignes ? "Emballages consignés" : "Emballages")); r.RelativeItem().AlignRight().Text($"+{model.EmballagesHT:N0} {AppConfig.Currency}"); });
                                if (model.EscompteHT > 0) tot.Item().Row(r => { r.AutoItem().Text(model.T("Escompte")); r.RelativeItem().AlignRight().Text($"-{model.EscompteHT:N0} {AppConfig.Currency}"); });
                                tot.Item().Row(r => { r.AutoItem().Text(model.T("TVA")); r.RelativeItem().AlignRight().Text($"{model.TotalTVA:N0} {AppConfig.Currency}"); });

                                // As in the top-band layout, the VAT breakdown appears only for
                                // the exact format "A4".
                                if (format == "A4" && model.VatBreakdown.Count > 0)
                                {
                                    foreach (var vb in model.VatBreakdown)
                                    {
                                        tot.Item().Row(r =>
                                        {
                                            r.AutoItem().Text(model.T("  TVA {0:0.#}% (Base {1:N0})", vb.Taux, vb.BaseHT)).FontSize(baseFontSize - 1);
                                            r.RelativeItem().AlignRight().Text($"{vb.MontantTva:N0} {AppConfig.Currency}").FontSize(baseFontSize - 1);
                                        });
                                    }
                                }

                                if (model.RemiseGlobale > 0) tot.Item().Row(r => { r.AutoItem().Text(model.T("Remise")); r.RelativeItem().AlignRight().Text($"-{model.RemiseGlobale:N0} {AppConfig.Currency}"); });
                                tot.Item().PaddingVertical(4).LineHorizontal(1).LineColor(Colors.Black);
                                tot.Item().Row(r => { r.AutoItem().Text(model.T("TOTAL TTC")).Bold().FontSize(12); r.RelativeItem().AlignRight().Text($"{model.TotalTTC:N0} {AppConfig.Currency}").Bold().FontSize(12); });

                                // Espèces
                                if (model.MontantRecu > 0 || model.MonnaieRendue > 0 || model.ResteAPayer > 0)
                                {
                                    // The spacer is added only when at least one of the payment
                                    // rows below will be printed.
                                    tot.Item().Height(8);
                                    if (model.MontantRecu > 0) tot.Item().Row(r => { r.AutoItem().Text(model.T("Reçu")); r.RelativeItem().AlignRight().Text($"{model.MontantRecu:N0} {AppConfig.Currency}"); });
                                    if (model.MonnaieRendue > 0) tot.Item().Row(r => { r.AutoItem().Text(model.T("Rendu")); r.RelativeItem().AlignRight().Text($"{model.MonnaieRendue:N0} {AppConfig.Currency}"); });
                                    if (model.ResteAPayer > 0) tot.Item().Row(r => { r.AutoItem().Text(model.T("Reste à payer")).Bold(); r.RelativeItem().AlignRight().Text($"{model.ResteAPayer:N0} {AppConfig.Currency}").Bold(); });
                                }
                            });

                            // Same amount-in-words rule as the top-band page: setting enabled and
                            // non-blank text.
                            if (model.Settings.ShowAmountInWords && !string.IsNullOrWhiteSpace(model.AmountInWordsText))
                            {
                                x.Item().PaddingTop(16).BorderTop(0.5f).BorderColor(Colors.Black).PaddingTop(6).Text(t => {
                                    t.Span(model.AmountInWordsText).FontSize(9).Bold();
                                });
                            }

                            // The closing notices are appended inside the padded body column,
                            // after everything else.
                            RenderDocumentFooter(x, model);
                        });
                    });
                });
            });
        }

        // ====================================================================
        // FACTURE NUMERIQUE CERTIFIEE PAR LE GENIE FISCALE
        // ====================================================================
        private static void BuildFactureFneDocument(IDocumentContainer container, DocumentModel model, string format)
        {
            // Any format other than "A5" gives A4; isA5 is then passed down so the header can
            // shrink its logo and fallback name.
            var pageSize = format == "A5" ? PageSizes.A5 : PageSizes.A4;
            bool isA5 = format == "A5";
            // This layout uses smaller base sizes than the others: 7.5 for "Petite", 9.5 for
            // "Grande" and 8.2 for any other value.
            float baseFontSize = model.Settings.FontSizeOption == "Petite" ? 7.5f : (model.Settings.FontSizeOption == "Grande" ? 9.5f : 8.2f);
            // Margins are uniform on all four sides: 14 for "Étroites", 28 for "Larges", 18
            // otherwise.
            float margin = model.Settings.Margins == "Étroites" ? 14 : (model.Settings.Margins == "Larges" ? 28 : 18);

            container.Page(page =>
            {
                page.Size(pageSize);
                page.Margin(margin);
                page.PageColor(Colors.White);
                // The configured font comes first, with Lato as the fallback for missing glyphs.
                page.DefaultTextStyle(x => x.FontSize(baseFontSize).FontFamily(model.Settings.FontFamilyName, "Lato"));

                // The watermark is applied as on the other full pages, in the page foreground
                // above the content.
                ApplyWatermarks(page, model);

                // Pied de page
                page.Footer().Element(footer => RenderFactureFneFooter(footer, model));

                // Sections are stacked in order: header, item table, totals, summary and optional
                // amount in words. Only the table is left free to split across pages.
                page.Content().Column(col =>
                {
                    // === EN-TETE ===
                    col.Item().Element(h => RenderFactureFneHeader(h, model, baseFontSize, isA5));
                    // An empty item acts as an 8-point spacer between the header and the table.
                    col.Item().PaddingTop(8);

                    // === TABLEAU DES ARTICLES ===
                    col.Item().Element(t => RenderFactureFneTable(t, model, baseFontSize, isA5));

                    // === TOTAUX ===
                    col.Item().ShowEntire().Element(tot => RenderFactureFneTotals(tot, model, baseFontSize, isA5));

                    // === RÉSUMÉ ===
                    col.Item().PaddingTop(8);
                    // ShowEntire keeps the totals and the summary each on a single page: when one
                    // does not fit in the space left, it moves whole to the next page rather than
                    // splitting.
                    col.Item().ShowEntire().Element(res => RenderFactureFneResume(res, model, baseFontSize));

                    // === MONTANT EN LETTRES ===
                    if (model.Settings.ShowAmountInWords && !string.IsNullOrWhiteSpace(model.AmountInWordsText))
                    {
                        // The amount in words sits in a thin bordered box at a fixed 7.5 points,
                        // regardless of the font-size option, and is also kept whole on one page.
                        col.Item().ShowEntire().PaddingTop(6).Border(0.5f).BorderColor(Colors.Black).Padding(4).Row(r =>
                        {
                            r.RelativeItem().Text(t =>
                            {
                                t.Span(model.AmountInWordsText).FontSize(7.5f).Bold();
                            });
                        });
                    }
                });
            });
        }

        /// <summary>
        /// Three-column header: logo and taxpayer number, company details with the certification
        /// banner, and invoice, issuer and client details.
        /// </summary>
        /// <summary>
        /// The closing notices (payment details, legal mentions) under the totals of the
        /// full-page layouts, drawn in the content column.
        /// </summary>
        private static void RenderDocumentFooter(ColumnDescriptor col, DocumentModel model)
            => RenderFooterNotices(col.Item().PaddingTop(12), model, model.Settings.GetTemplateForType(model.DocumentType));

        /// <summary>
        /// Lays the header out as one row of three columns weighted 3, 3.5 and 3, so the centre
        /// gets about 37% of the width and each side about 32%.
        /// </summary>
        private static void RenderFactureFneHeader(IContainer container, DocumentModel model, float baseFontSize, bool isA5)
        {
            // Resoudre le chemin du logo (priorite a model.LogoPath, sinon fallback AppConfig.LogoPath)
            var logoPath = GetEffectiveLogoPath(model);
            // Here the logo depends only on a non-blank path from GetEffectiveLogoPath; neither
            // AppConfig.HasLogo nor File.Exists is consulted, unlike the other layouts.
            bool hasLogo = !string.IsNullOrWhiteSpace(logoPath);
            // "Petit" gives 30 mm, "Grand" 55 and any other value 42, then A5 scales by 0.8: a
            // large logo on A5 is 44 mm tall.
            float logoHeight = (model.Settings.LogoSize == "Petit" ? 30 : (model.Settings.LogoSize == "Grand" ? 55 : 42)) * (isA5 ? 0.8f : 1f);

            container.Row(row =>
            {
                // === GAUCHE : Logo ===
                row.RelativeItem(3f).Column(left =>
                {
                    if (hasLogo)
                    {
                        // FitArea scales the image inside a box of logoHeight millimetres, keeping
                        // its aspect ratio.
                        left.Item().PaddingBottom(6).Height(logoHeight, Unit.Millimetre).Image(logoPath).FitArea();
                    }
                    else
                    {
                        // Fallback: nom de l'entreprise en gros si pas de logo
                        left.Item().PaddingBottom(6).Text(model.CompanyName).FontSize(isA5 ? 12f : 16f).Bold().FontColor(Colors.Blue.Darken2);
                    }

                    // The taxpayer number is printed under the logo or fallback name in every
                    // case, even when Ncc is blank.
                    left.Item().Text(t =>
                    {
                        t.Span(model.T("N° Compte contribuable: ")).FontSize(baseFontSize - 0.5f);
                        t.Span(model.Ncc).FontSize(baseFontSize - 0.5f).Bold();
                    });
                });

                // === CENTRE : Informations entreprise + Certification FNE ===
                row.RelativeItem(3.5f).Column(center =>
                {
                    // The centre column repeats the company name with optional address, email and
                    // phone, each shown only when non-blank.
                    center.Item().Text(model.CompanyName).FontSize(baseFontSize + 3f).Bold().AlignCenter();
                    if (!string.IsNullOrWhiteSpace(model.Adresse)) center.Item().Text(model.Adresse).FontSize(baseFontSize - 1).AlignCenter();
                    if (!string.IsNullOrWhiteSpace(model.Email)) center.Item().Text(model.Email).FontSize(baseFontSize - 1).AlignCenter();
                    if (!string.IsNullOrWhiteSpace(model.Telephone)) center.Item().Text(model.Telephone).FontSize(baseFontSize - 1).AlignCenter();
                    center.Item().Text(model.T("NCC: {0}", model.Ncc)).FontSize(baseFontSize - 0.8f).AlignCenter();

                    // Certification GÉNIE FISCALE
                    center.Item().PaddingTop(8).Background(Colors.Green.Lighten5).Padding(6)
                        .Text(model.T("Facture numérique certifiée")).FontSize(baseFontSize + 0.5f).Bold().FontColor(Colors.Green.Darken3).AlignCenter();
                    // The second certification line has no background, so only the first line sits
                    // in the green box.
                    center.Item().Text(model.T("par le GÉNIE FISCALE")).FontSize(baseFontSize).Bold().FontColor(Colors.Green.Darken3).AlignCenter();
                });

                // === DROITE : Infos facturation ===
                row.RelativeItem(3f).Column(right =>
                {
                    // The right column stacks the invoice references, the issuer box and the
                    // client details, separated by 6-point spacers.
                    right.Item().Text(model.T("Réf Facture: {0}", model.Numero)).FontSize(baseFontSize).Bold();
                    right.Item().Text(model.T("Réf Commande:")).FontSize(baseFontSize);
                    if (!string.IsNullOrWhiteSpace(model.VendorName)) right.Item().Text(model.T("Service : {0}", model.VendorName)).FontSize(baseFontSize);
                    // The date includes seconds and uses dashes, unlike the slash formats of the
                    // other layouts.
                    right.Item().Text(model.T("Date: {0}", model.Date.ToString("dd-MM-yyyy HH:mm:ss"))).FontSize(baseFontSize);

                    right.Item().PaddingTop(6);

                    // === Nom et contact du créateur de la facture ===
                    right.Item().Background(Colors.Blue.Lighten5).Padding(6).Column(cr =>
                    {
                        // The issuer label is always printed; name and contact appear only when
                        // non-blank.
                        cr.Item().Text(model.T("Facturé par:")).FontSize(baseFontSize).Bold().FontColor(Colors.Blue.Darken2);
                        if (!string.IsNullOrWhiteSpace(model.CreatedByName))
                            cr.Item().Text(model.CreatedByName).FontSize(baseFontSize).Bold();
                        if (!string.IsNullOrWhiteSpace(model.CreatedByContact))
                            cr.Item().Text(model.T("Contact : {0}", model.CreatedByContact)).FontSize(baseFontSize - 0.5f);
                    });

                    right.Item().PaddingTop(6);

                    // Infos client
                    right.Item().Text(model.T("Client: {0}", model.CustomerName)).FontSize(baseFontSize);
                    // The client code line shows CustomerRCCM and is printed even when that value
                    // is blank, unlike the optional email, phone and address lines.
                    right.Item().Text(model.T("Code: {0}", model.CustomerRCCM)).FontSize(baseFontSize);
                    if (!string.IsNullOrWhiteSpace(model.ClientEmail)) right.Item().Text(model.T("Email: {0}", model.ClientEmail)).FontSize(baseFontSize);
                    if (!string.IsNullOrWhiteSpace(model.ClientPhone)) right.Item().Text(model.T("Téléphone : {0}", model.ClientPhone)).FontSize(baseFontSize);
                    if (!string.IsNullOrWhiteSpace(model.ClientAddress)) right.Item().Text(model.T("Adresse: {0}", model.ClientAddress)).FontSize(baseFontSize);
                });
            });
        }
    }
}
