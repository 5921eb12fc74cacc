/*
 * Builds a PDF from a DocumentModel and writes it to a file path. BuildPdf picks the page size and
 * margins from the concrete template type and sets the default text style. It then either lets the
 * template render the whole page body or assembles a template header, the item table and a
 * template footer. CreateItemsTable renders the active columns, with rows grouped by category, and
 * always ends with CreateTotalsBlock. CreateTotalsBlock prints VAT, payment and FNE details on the
 * left and the amount cascade down to TOTAL TTC and the amounts due on the right.
 */
using System;
using System.IO;
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Services.PdfTemplates;

namespace Mon_Gestionnaire_Pro.Services.Documents
{
    public static partial class DocumentPdfGenerator
    {
        /// <summary>
        /// The model is read only inside the QuestPDF callbacks, so they see its state at the
        /// moment GeneratePdf runs below. Only one page descriptor is defined, and QuestPDF flows
        /// the content onto more pages as it needs them.
        /// </summary>
        public static void BuildPdf(string path, DocumentModel model)
        {
            var document = Document.Create(container =>
            {
                container.Page(page =>
                {
                    // The branches are tested in order, and the first matching template type wins.
                    // A template that matches none of the listed types falls to the A4 branch.
                    if (model.Template is RollPdfTemplate)
                    {
                        // Sizes are in points. Roll and receipt pages are 5000 points tall so that
                        // a long ticket still fits on one narrow page.
                        page.Size(new PageSize(72, 5000));
                        page.Margin(4);
                    }
                    else if (model.Template is Receipt80PdfTemplate)
                    {
                        // This converts millimetres to points at 72 points per 25.4 mm, so 80 mm
                        // gives about 226.8 points of width.
                        page.Size(new PageSize(80 * 72f / 25.4f, 5000));
                        page.Margin(5);
                    }
                    else if (model.Template is Receipt58PdfTemplate)
                    {
                        // The same conversion gives 58 mm ≈ 164.4 points of width.
                        page.Size(new PageSize(58 * 72f / 25.4f, 5000));
                        page.Margin(3);
                    }
                    else if (model.Template is PurchaseOrderPdfTemplate)
                    {
                        page.Size(PageSizes.A4);
                        page.Margin(15);
                    }
                    else
                    {
                        page.Size(PageSizes.A4);
                        if (model.Template is ExecutiveLetterPdfTemplate)
                        {
                            // ExecutiveLetterPdfTemplate gets 2 cm margins. Every other A4
                            // template that reaches this branch gets 1.5 cm.
                            page.Margin(2, Unit.Centimetre);
                        }
                        else
                        {
                            page.Margin(1.5f, Unit.Centimetre);
                        }
                    }

                    page.PageColor(QuestPDF.Helpers.Colors.White);
                    // Each fluent call returns a new style, so the result must be kept in x and
                    // returned. Otherwise the grey colour used for economic printing would be
                    // lost.
                    page.DefaultTextStyle(x => {
                        x = x.FontSize(model.Template.BaseFontSize).FontFamily(QuestPDF.Helpers.Fonts.Arial);
                        if (model.Settings.EconomicPrinting)
                        {
                            x = x.FontColor(QuestPDF.Helpers.Colors.Grey.Darken3);
                        }
                        return x;
                    });

                    // When UsesCustomStructure is true, the header, footer, confidentiality banner
                    // and built-in item table are all skipped. Only RenderContent draws the page
                    // body.
                    if (!model.Template.UsesCustomStructure)
                    {
                        page.Header().Column(headerCol =>
                        {
                            headerCol.Item().Element(c => model.Template.RenderHeader(c, model));
                            // The duplicate mention is printed only when the model carries
                            // non-blank text for it. It sits centred just under the template
                            // header.
                            if (!string.IsNullOrWhiteSpace(model.DuplicataMention))
                            {
                                headerCol.Item().PaddingTop(2).AlignCenter().Text(model.DuplicataMention).FontSize(9).Bold().Italic();
                            }
                        });

                        page.Content().Column(content =>
                        {
                        // Banderole CONFIDENTIEL si affaire suivie
                        if (model.Affaire != null)
                        {
                            // The banner colours switch to greys under EconomicPrinting. The
                            // banner text goes through model.T before it is printed.
                            content.Item().Row(r => {
                                r.RelativeItem().AlignCenter().Background(model.Settings.EconomicPrinting ? QuestPDF.Helpers.Colors.Grey.Lighten4 : QuestPDF.Helpers.Colors.Orange.Lighten5).PaddingVertical(4, Unit.Millimetre).Text(model.T("CONFIDENTIEL — DOCUMENT INTERNE · AFFAIRE SUIVIE")).FontSize(8).Bold().FontColor(model.Settings.EconomicPrinting ? QuestPDF.Helpers.Colors.Grey.Darken4 : QuestPDF.Helpers.Colors.Orange.Darken3);
                            });
                        }

                        // The item table, and with it the totals block, is added only when
                        // GeneratedPageCount is 1 or unset. Any other value leaves the content
                        // area with at most the banner.
                        if (model.GeneratedPageCount == 1 || model.GeneratedPageCount == null)
                        {
                            content.Item().PaddingTop(10).Element(c => CreateItemsTable(c, model));
                        }
                        });

                        page.Footer().Element(c => model.Template.RenderFooter(c, model));
                    }
                    else
                    {
                        page.Content().Element(c => model.Template.RenderContent(c, model));
                    }
                });
            });

            document.GeneratePdf(path);
        }

        /// <summary>
        /// Renders the line-item table when ShowTable is true. It always appends the totals block
        /// after it, so hiding the table still prints the totals.
        /// </summary>
        private static void CreateItemsTable(IContainer container, DocumentModel model)
        {
            container.Column(col =>
            {
                if (model.ShowTable)
                {
                    // This list drives the column widths, the header cells and the body cells. All
                    // three loops walk it in the same order, so each cell lands under its own
                    // header.
                    var activeColumns = model.TableColumns.Where(c => c.IsActive).OrderBy(c => c.Order).ToList();

                    col.Item().Table(table =>
                    {
                    float fontSize = model.Template.BaseFontSize;
                    string format = model.Template.NumberFormat;

                    const float paddingVertical = 4;
                    const float paddingHorizontal = 6;

                    // Summarize totals for articles to be shown explicitly if toggled on
                    decimal totalArticles = model.Items.Sum(l => l.LineTotal);

                    table.ColumnsDefinition(columns =>
                    {
                        foreach (var colDef in activeColumns)
                        {
                            // Ref takes a fixed 22 points, and quantity or unit columns take 34
                            // points. Every other active column shares the remaining width
                            // equally.
                            if (colDef.Key == "Ref")
                            {
                                columns.ConstantColumn(22);
                            }
                            else if (colDef.Key == "Qte" || colDef.Key == "Qty" || colDef.Key == "Unité" || colDef.Key == "Unit")
                            {
                                columns.ConstantColumn(34);
                            }
                            else
                            {
                                columns.RelativeColumn();
                            }
                        }
                    });

                    table.Header(header =>
                    {
                        IContainer HStyle(IContainer c)
                        {
                            var baseCell = c.PaddingVertical(paddingVertical).PaddingHorizontal(paddingHorizontal);
                            // The template's header style picks borders, background and text
                            // colour, with the plain grey style as the fallback. FullColor fills
                            // with PrimaryColor and asks ShouldUseWhiteText whether the text on it
                            // should be white or dark grey.
                            return model.Template.TableHeaderStyle switch
                            {
                                PdfTableHeaderStyle.FullColor => baseCell.Background(QuestPDF.Infrastructure.Color.FromHex(model.Settings.PrimaryColor)).BorderBottom(1, Unit.Point).BorderColor(QuestPDF.Helpers.Colors.Grey.Darken3).PaddingVertical(5, Unit.Millimetre).DefaultTextStyle(x => x.FontSize(fontSize).Bold().FontColor(ColorContrastHelper.ShouldUseWhiteText(model.Settings.PrimaryColor) ? QuestPDF.Helpers.Colors.White : QuestPDF.Helpers.Colors.Grey.Darken4)),
                                PdfTableHeaderStyle.OutlineAccent => baseCell.Border(0.5f, Unit.Point).BorderColor(QuestPDF.Infrastructure.Color.FromHex(model.Settings.PrimaryColor)).BorderBottom(2, Unit.Point).BorderColor(QuestPDF.Infrastructure.Color.FromHex(model.Settings.PrimaryColor)).PaddingVertical(4, Unit.Millimetre).DefaultTextStyle(x => x.FontSize(fontSize).Bold().FontColor(model.Settings.EconomicPrinting ? QuestPDF.Helpers.Colors.Grey.Darken1 : QuestPDF.Helpers.Colors.Grey.Darken3)),
                                PdfTableHeaderStyle.Minimal => baseCell.BorderBottom(1.5f, Unit.Point).BorderColor(QuestPDF.Infrastructure.Color.FromHex(model.Settings.PrimaryColor)).PaddingVertical(6, Unit.Millimetre).DefaultTextStyle(x => x.FontSize(fontSize).Bold().FontColor(QuestPDF.Infrastructure.Color.FromHex(model.Settings.PrimaryColor))),
                                _ => baseCell.Background(QuestPDF.Helpers.Colors.Grey.Lighten3).BorderBottom(1, Unit.Point).BorderColor(QuestPDF.Helpers.Colors.Grey.Darken3).PaddingVertical(5, Unit.Millimetre).DefaultTextStyle(x => x.FontSize(fontSize).Bold())
                            };
                        }

                        foreach (var colDef in activeColumns)
                        {
                            var alignment = colDef.Key == "#" || colDef.Key == "Ref" || colDef.Key == "Qte" || colDef.Key == "Qty" || colDef.Key == "PU" || colDef.Key == "Total" || colDef.Key == "Sub" || colDef.Key == "P.U." || colDef.Key == "Remise" || colDef.Key == "Unité" || colDef.Key == "Unit"
                                ? header.Cell().Element(HStyle).AlignRight()
                                : header.Cell().Element(HStyle).AlignLeft();

                            // The label "Réf." is used only for the Ref column, and only when
                            // product references are displayed. Otherwise the header shows "#".
                            string showRef = colDef.Key == "Ref" && model.Settings.DocumentGeneration.DisplayProductRefOnDocuments ? model.T("Réf.") : "#";
                            // Known keys map to fixed labels. Any other key falls back to the
                            // column's own Label, passed through model.T.
                            string headerText = colDef.Key switch
                            {
                                "#" => showRef,
                                "Ref" => showRef,
                                "Des" or "Designation" => model.T("Désignation"),
                                "Qte" or "Qty" => model.T("Qté"),
                                "Unité" or "Unit" => model.T("Unité"),
                                "PU" or "P.U." => model.T("P.U. (HT)"),
                                "Rem" or "Remise" => model.T("Remise"),
                                "Subtotal" or "Sub" => model.T("Sous-Total (HT)"),
                                "Total" => model.T("Total"),
                                _ => model.T(colDef.Label)
                            };
                            alignment.Text(headerText);
                        }
                    });

                    // This flag is not reset between categories, so zebra striping continues
                    // across group boundaries. The first row printed is white, the second grey,
                    // the third white, and so on.
                    bool odd = false;
                    // Items without a category are collected under "SANS CATÉGORIE". Keying the
                    // sort on 1 for that group and 0 for the others moves it to the end, and
                    // because OrderBy is stable the other categories keep the order in which they
                    // first appear in Items.
                    foreach (var group in model.Items.GroupBy(l => l.CategoryName ?? "SANS CATÉGORIE").OrderBy(g => g.Key.Equals("SANS CATÉGORIE", StringComparison.OrdinalIgnoreCase) ? 1 : 0))
                    {
                        // A category row is drawn only when subtotals are enabled, the group is a
                        // named category, and the header style is not None. This test is
                        // case-sensitive, while the sort above is not.
                        if (model.Template.ShowCategorySubtotals && group.Key != "SANS CATÉGORIE" && model.Template.CategoryHeaderStyle != PdfCategoryHeaderStyle.None)
                        {
                            if (model.Template.CategoryHeaderStyle == PdfCategoryHeaderStyle.SectionHeader)
                            {
                                // The section header spans every active column, so it takes up one
                                // full table row.
                                table.Cell().ColumnSpan((uint)activeColumns.Count).Element(c => c.Background(QuestPDF.Helpers.Colors.Grey.Lighten3).PaddingVertical(3, Unit.Millimetre).PaddingHorizontal(paddingHorizontal).Text(group.Key)
                                    .FontSize(8).Bold().Italic().FontColor(model.Settings.EconomicPrinting ? QuestPDF.Helpers.Colors.Grey.Darken2 : QuestPDF.Helpers.Colors.Orange.Darken4));
                            }
                            else if (model.Template.CategoryHeaderStyle == PdfCategoryHeaderStyle.SubtotalOnly)
                            {
                                // For SubtotalOnly, one full-width row before the group's items
                                // shows the category name on the left and the group's summed
                                // LineTotal on the right.
                                table.Cell().ColumnSpan((uint)activeColumns.Count).Element(c => c.BorderTop(0.5f, Unit.Point).PaddingVertical(2, Unit.Millimetre).PaddingHorizontal(paddingHorizontal).Column(catCol =>
                                {
                                    catCol.Item().Row(row =>
                                    {
                                        row.RelativeItem().Text(group.Key).FontSize(7.5f).SemiBold().FontColor(model.Settings.EconomicPrinting ? QuestPDF.Helpers.Colors.Grey.Darken3 : QuestPDF.Helpers.Colors.Orange.Darken2);
                                        row.RelativeItem().AlignRight().Text($"{group.Sum(l => l.LineTotal):N0} {AppConfig.Currency}").FontSize(7.5f).SemiBold();
                                    });
                                }));
                            }
                        }

                        foreach (var l in group)
                        {
                            // Both Grid and HorizontalDividers give every cell a full border. Any
                            // other border style draws only a bottom rule.
                            bool hasBorder = model.Template.TableBorderStyle == PdfBorderStyle.Grid;
                            if (model.Template.TableBorderStyle == PdfBorderStyle.HorizontalDividers)
                            {
                                hasBorder = true;
                            }

                            // Striping is on if either the zebra flag or the Striped row style is
                            // set. Only odd rows get the light grey background.
                            bool useZebra = model.Template.UseZebraStriping || model.Template.TableRowStyle == PdfRowStyle.Striped;
                            var rowBg = useZebra && odd ? QuestPDF.Helpers.Colors.Grey.Lighten4 : QuestPDF.Helpers.Colors.White;

                            IContainer C(IContainer c)
                            {
                                // Only the template whose TemplateId is "Compact" uses the tighter
                                // 2.5-point cell padding. Every other template uses 4 points.
                                var cBase = c.Background(rowBg).Padding(model.Template.TemplateId == "Compact" ? 2.5f : 4f);
                                if (hasBorder)
                                {
                                    cBase = cBase.Border(0.5f, Unit.Point).BorderColor(QuestPDF.Helpers.Colors.Grey.Lighten2);
                                }
                                else
                                {
                                    cBase = cBase.BorderBottom(0.5f, Unit.Point).BorderColor(QuestPDF.Helpers.Colors.Grey.Lighten3);
                                }

                                return cBase;
                            }

                            // Table cells fill left to right and wrap to the next row. Each case
                            // must add exactly one cell to keep the row aligned with the header,
                            // and a key with no case adds none.
                            foreach (var colDef in activeColumns)
                            {
                                switch (colDef.Key)
                                {
                                    case "Ref":
                                        // With references displayed, a missing reference prints
                                        // "-". Otherwise the cell shows the item's 1-based
                                        // position in the full Items list, not in its category
                                        // group, so the third item in Items prints "3" wherever
                                        // its group falls.
                                        string refVal = model.Settings.DocumentGeneration.DisplayProductRefOnDocuments
                                            ? (l.Reference ?? "-")
                                            : (model.Items.IndexOf(l) + 1).ToString();
                                        table.Cell().Element(C).AlignRight().Text(refVal).FontSize(fontSize);
                                        break;

                                    case "#":
                                    case "Des":
                                    case "Designation":
                                        // The designation cell stacks the name with optional lines
                                        // below it. Options, serial number, lot with an optional
                                        // expiry date, and a warranty length over zero months are
                                        // each added only when present.
                                        table.Cell().Element(C).Column(itemStack =>
                                        {
                                            itemStack.Item().Text(l.FullDesignation).FontSize(8).SemiBold().FontColor(QuestPDF.Helpers.Colors.Black);
                                            if (!string.IsNullOrWhiteSpace(l.OptionsDisplay))
                                            {
                                                itemStack.Item().Text(l.OptionsDisplay).FontSize(7).FontColor(QuestPDF.Helpers.Colors.Orange.Darken3);
                                            }

                                            if (!string.IsNullOrWhiteSpace(l.SerialNumber))
                                            {
                                                itemStack.Item().Text(model.T("N° Série : {0}", l.SerialNumber)).FontSize(7).FontColor(QuestPDF.Helpers.Colors.Grey.Darken2);
                                            }

                                            if (!string.IsNullOrWhiteSpace(l.LotNumero))
                                            {
                                                // The expiry part is appended only when
                                                // DateExpiration has a value. It uses the dd/MM/yyyy
                                                // pattern inside the format string passed to
                                                // model.T.
                                                itemStack.Item().Text(model.T("Lot : {0}", l.LotNumero) + (l.DateExpiration.HasValue ? model.T(" · Exp. {0:dd/MM/yyyy}", l.DateExpiration.Value) : "")).FontSize(7).FontColor(QuestPDF.Helpers.Colors.Blue.Darken2);
                                            }

                                            if (l.DureeGarantieMois > 0)
                                            {
                                                itemStack.Item().Text(model.T("Garantie : {0} mois", l.DureeGarantieMois)).FontSize(7).FontColor(QuestPDF.Helpers.Colors.Green.Darken3);
                                            }
                                        });
                                        break;

                                    case "Qte":
                                    case "Qty":
                                        // The "0.#" format keeps at most one decimal, so 3.00
                                        // prints "3", 2.50 prints "2.5" and 1.26 prints "1.3".
                                        table.Cell().Element(C).AlignRight().Text($"{l.Quantity:0.#}");
                                        break;

                                    case "Unité":
                                    case "Unit":
                                        // A missing unit prints an empty cell. The cell must still
                                        // be added so that the columns stay aligned.
                                        table.Cell().Element(C).AlignRight().Text(l.Unit?.Symbole ?? "");
                                        break;

                                    case "PU":
                                    case "P.U.":
                                        // Money uses N0, which rounds to whole units and adds the
                                        // culture's group separators, so 1234567.6 prints
                                        // "1,234,568" under a comma-separated culture.
                                        table.Cell().Element(C).AlignRight().Text($"{l.UnitPrice:N0}");
                                        break;

                                    case "Rem":
                                    case "Remise":
                                        table.Cell().Element(C).AlignRight().Text($"{l.RemisePercent:0.#}%");
                                        break;

                                    case "Subtotal":
                                    case "Sub":
                                        table.Cell().Element(C).AlignRight().Text($"{l.SubTotal:N0}");
                                        break;

                                    case "Total":
                                        table.Cell().Element(C).AlignRight().Text($"{l.LineTotal:N0}");
                                        break;
                                }
                            }
                            // The flag flips after every printed item, not after every cell.
                            odd = !odd;
                        }

                        // For the NewPageOnChange style, a subtotal row is added after the group's
                        // items instead of a header before them. Nothing here inserts a page
                        // break.
                        if (model.Template.ShowCategorySubtotals && group.Key != "SANS CATÉGORIE" && model.Template.CategoryHeaderStyle == PdfCategoryHeaderStyle.NewPageOnChange)
                        {
                            table.Cell().ColumnSpan((uint)activeColumns.Count).Element(c => c.PaddingTop(2).PaddingHorizontal(paddingHorizontal).Column(catCol =>
                            {
                                catCol.Item().Row(row =>
                                {
                                    row.RelativeItem().Text($"{model.T("SOUS-TOTAL")} : {group.Key}").FontSize(7.5f).SemiBold().FontColor(QuestPDF.Helpers.Colors.Orange.Darken2);
                                    row.RelativeItem().AlignRight().Text($"{group.Sum(l => l.LineTotal):N0} {AppConfig.Currency}").FontSize(7.5f).SemiBold().FontColor(QuestPDF.Helpers.Colors.Orange.Darken2);
                                });
                            }));
                        }
                    }

                    if (model.Template.ShowCategorySubtotals)
                    {
                        // An empty full-width cell adds 4 points of space above the grand total
                        // row.
                        table.Cell().ColumnSpan((uint)activeColumns.Count).Element(c => c.PaddingTop(4));

                        // The label spans all columns but the last, and the amount takes the last
                        // column. Together they fill exactly one table row.
                        table.Cell().ColumnSpan((uint)(activeColumns.Count - 1)).Element(c => c.Background(QuestPDF.Helpers.Colors.Grey.Lighten4).PaddingVertical(paddingVertical).PaddingHorizontal(paddingHorizontal).AlignRight().DefaultTextStyle(x => x.FontSize(fontSize).Bold())
                            .Text(model.T("TOTAL ARTICLES :")));
                        table.Cell().Element(c => c.Background(QuestPDF.Helpers.Colors.Grey.Lighten4).PaddingVertical(paddingVertical).PaddingHorizontal(paddingHorizontal).AlignRight().DefaultTextStyle(x => x.FontSize(fontSize).Bold())
                            .Text($"{totalArticles:N0} {AppConfig.Currency}"));
                    }
                });
                }

                // Totals block: printed whether or not the item table is shown.
                col.Item().PaddingTop(10).Element(c => CreateTotalsBlock(c, model));
            });
        }

        /// <summary>
        /// Lays out a 3:2 row with a fixed 12-point gap between its two sides. On a 500-point-wide
        /// area, the left side gets (500 − 12) × 3/5 = 292.8 points and the right side gets 195.2.
        /// </summary>
        private static void CreateTotalsBlock(IContainer container, DocumentModel model)
        {
            container.Row(row =>
            {
                row.RelativeItem(3).Column(c =>
                {
                    // The VAT summary is shown only when at least one rate entry exists. It uses
                    // one row per entry, with the rate formatted as "0.#", so 18 prints "18%".
                    if (model.VatBreakdown.Count > 0)
                    {
                        c.Item().Text(model.T("RÉCAPITULATIF DE TVA")).FontSize(7.5f).Bold().FontColor(QuestPDF.Helpers.Colors.Grey.Darken3);

                        c.Item().PaddingTop(2).Table(t =>
                        {
                            t.ColumnsDefinition(cols =>
                            {
                                cols.RelativeColumn(1.5f);
                                cols.RelativeColumn(2);
                                cols.RelativeColumn(2);
                            });

                            t.Header(h =>
                            {
                                h.Cell().Background(QuestPDF.Helpers.Colors.Grey.Lighten4).Padding(2).Text(model.T("Taux")).FontSize(7f).Bold();
                                h.Cell().Background(QuestPDF.Helpers.Colors.Grey.Lighten4).Padding(2).AlignRight().Text(model.T("Base HT")).FontSize(7f).Bold();
                                h.Cell().Background(QuestPDF.Helpers.Colors.Grey.Lighten4).Padding(2).AlignRight().Text(model.T("Montant TVA")).FontSize(7f).Bold();
                            });

                            foreach (var v in model.VatBreakdown)
                            {
                                t.Cell().Padding(2).Text($"{v.Taux:0.#}%").FontSize(7f);
                                t.Cell().Padding(2).AlignRight().Text($"{v.BaseHT:N0} {AppConfig.Currency}").FontSize(7f);
                                t.Cell().Padding(2).AlignRight().Text($"{v.MontantTva:N0} {AppConfig.Currency}").FontSize(7f);
                            }
                        });
                    }

                    // The amount in words needs both the setting to be on and non-blank text in
                    // the model.
                    if (model.Settings.ShowAmountInWords && !string.IsNullOrWhiteSpace(model.AmountInWordsText))
                    {
                        c.Item().PaddingTop(6).Border(0.5f, Unit.Point).BorderColor(QuestPDF.Helpers.Colors.Grey.Lighten2).Background(QuestPDF.Helpers.Colors.Grey.Lighten5).Padding(6).Column(m =>
                        {
                            m.Item().Text(model.AmountInWordsText).FontSize(8).Italic().Bold().FontColor(QuestPDF.Helpers.Colors.Grey.Darken4);
                        });
                    }

                    // DocumentType is compared exactly against these two strings. Each document
                    // type has its own setting, and any other type never shows payment details.
                    if ((model.DocumentType == "Facture" && model.Settings.ShowPaymentDetailsOnInvoices) ||
                        (model.DocumentType == "Devis / Proforma" && model.Settings.ShowPaymentDetailsOnQuotes))
                    {
                        c.Item().PaddingTop(6).Column(p =>
                        {
                            // Bank details and mobile payment are each printed only when
                            // non-blank. Both can appear together.
                            if (!string.IsNullOrWhiteSpace(model.BankDetails))
                            {
                                p.Item().Text(model.T("Coordonnées bancaires : {0}", model.BankDetails)).FontSize(7).FontColor(QuestPDF.Helpers.Colors.Grey.Darken3);
                            }

                            if (!string.IsNullOrWhiteSpace(model.MobilePayment))
                            {
                                p.Item().Text(model.T("Paiement Mobile : {0}", model.MobilePayment)).FontSize(7).FontColor(QuestPDF.Helpers.Colors.Blue.Darken3);
                            }
                        });
                    }

                    // The certification number is printed whenever HasFneData is true. The fiscal
                    // signature line is added only when a seal is present.
                    if (model.HasFneData)
                    {
                        c.Item().PaddingTop(6).Border(1, Unit.Point).BorderColor(QuestPDF.Helpers.Colors.Green.Darken2).Background(QuestPDF.Helpers.Colors.Green.Lighten5).Padding(6).Row(f =>
                        {
                            f.RelativeItem(1).Column(fc =>
                            {
                                fc.Item().Text(model.T("FACTURATION NORMALISÉE (FNE)")).FontSize(7.5f).Bold().FontColor(QuestPDF.Helpers.Colors.Green.Darken3);
                                fc.Item().Text(model.T("N° Certification : {0}", model.FneNumero)).FontSize(7);
                                if (!string.IsNullOrWhiteSpace(model.FneCertificationSeal))
                                {
                                    fc.Item().Text(model.T("Signature fiscale : {0}", model.FneCertificationSeal)).FontSize(6.5f).FontColor(QuestPDF.Helpers.Colors.Grey.Darken3);
                                }
                            });
                        });
                    }
                });
                row.ConstantItem(12);
                row.RelativeItem(2).Border(1, Unit.Point).BorderColor(QuestPDF.Helpers.Colors.Grey.Lighten2).Background(QuestPDF.Helpers.Colors.Grey.Lighten5).Padding(8).Column(tot =>
                {
                    // This local helper adds one label and value row to the totals column. The
                    // label goes through model.T but the value does not, and the optional colour
                    // applies only to the value.
                    void L(string label, string val, bool bold = false, float size = 8f, string? color = null)
                    {
                        tot.Item().PaddingVertical(1.5f, Unit.Point).Row(r =>
                        {
                            var txt1 = r.RelativeItem().Text(model.T(label)).FontSize(size);
                            if (bold)
                            {
                                txt1 = txt1.Bold();
                            }

                            var txt2 = r.RelativeItem().AlignRight().Text(val).FontSize(size);
                            if (bold)
                            {
                                txt2 = txt2.Bold();
                            }

                            if (color != null)
                            {
                                txt2.FontColor(color);
                            }
                        });
                    }
                    // The detailed cascade runs from the gross amount, through commercial
                    // reductions and cash discount, down to the taxable base. Each reduction or
                    // addition, together with the net line after it, appears only when its amount
                    // is above zero. The last line of the cascade always shows TotalHT.
                    if (model.HasSyscohadaCascadeExtras)
                    {
                        L("Montant Brut HT :", $"{model.EffectiveMontantBrutHT:N0} {AppConfig.Currency}");
                        if (model.EffectiveReductionsCommercialesHT > decimal.Zero)
                        {
                            L("Réductions commerciales (3R) :", $"-{model.EffectiveReductionsCommercialesHT:N0} {AppConfig.Currency}", color: QuestPDF.Helpers.Colors.Orange.Darken2);
                            L("Net commercial HT :", $"{model.EffectiveNetCommercialHT:N0} {AppConfig.Currency}", bold: true);
                        }

                        if (model.EscompteHT > decimal.Zero)
                        {
                            L("Escompte :", $"-{model.EscompteHT:N0} {AppConfig.Currency}", color: QuestPDF.Helpers.Colors.Orange.Darken2);
                            L("Net financier HT :", $"{model.EffectiveNetFinancierHT:N0} {AppConfig.Currency}", bold: true);
                        }

                        if (model.FraisTransportHT > decimal.Zero)
                        {
                            // The label is built here and not through L, because L would pass the
                            // already translated text through model.T a second time.
                            string portLabel = !string.IsNullOrWhiteSpace(model.ConditionsLivraison)
                                               ? model.T("Frais de transport ({0}) :", model.T(model.ConditionsLivraison))
                                               : model.T("Frais de transport :");
                            tot.Item().PaddingVertical(1.5f, Unit.Point).Row(r =>
                            {
                                r.RelativeItem().Text(portLabel).FontSize(8);
                                r.RelativeItem().AlignRight().Text($"+{model.FraisTransportHT:N0} {AppConfig.Currency}").FontSize(8).FontColor(QuestPDF.Helpers.Colors.Blue.Darken2);
                            });
                        }
                        else if (string.Equals(model.ConditionsLivraison, "Franco de port", StringComparison.OrdinalIgnoreCase))
                        {
                            L("Frais de transport :", model.T("Franco de port"));
                        }

                        if (model.EmballagesHT > decimal.Zero)
                        {
                            // EmballagesConsignes only changes the label. The amount shown is
                            // EmballagesHT in both cases.
                            L(model.EmballagesConsignes ? "Emballages consignés :" : "Emballages :", $"+{model.EmballagesHT:N0} {AppConfig.Currency}", color: QuestPDF.Helpers.Colors.Blue.Darken2);
                        }

                        L("Base imposable HT :", $"{model.TotalHT:N0} {AppConfig.Currency}", bold: true);
                    }
                    else
                    {
                        // Without the cascade, only Total HT is shown, plus the global discount
                        // when it is above zero.
                        L("Total HT :", $"{model.TotalHT:N0} {AppConfig.Currency}");
                        if (model.RemiseGlobale > decimal.Zero)
                        {
                            L("Remise globale :", $"-{model.RemiseGlobale:N0} {AppConfig.Currency}", color: QuestPDF.Helpers.Colors.Orange.Darken2);
                        }
                    }

                    L("Total TVA :", $"{model.TotalTVA:N0} {AppConfig.Currency}");
                    if (model.AutresTaxes > decimal.Zero)
                    {
                        L("Autres taxes :", $"+{model.AutresTaxes:N0} {AppConfig.Currency}");
                    }

                    tot.Item().PaddingVertical(3).LineHorizontal(1).LineColor(QuestPDF.Helpers.Colors.Grey.Lighten2);

                    // Under economic printing the TOTAL TTC bar uses a light grey background with
                    // dark text. Otherwise it uses PrimaryColor, with white text only when
                    // ShouldUseWhiteText returns true.
                    var ttcBg = model.Settings.EconomicPrinting ? QuestPDF.Helpers.Colors.Grey.Lighten3 : QuestPDF.Infrastructure.Color.FromHex(model.Settings.PrimaryColor);
                    bool ttcTextWhite = ColorContrastHelper.ShouldUseWhiteText(model.Settings.PrimaryColor);
                    var ttcFg = model.Settings.EconomicPrinting || !ttcTextWhite ? QuestPDF.Helpers.Colors.Grey.Darken4 : QuestPDF.Helpers.Colors.White;

                    tot.Item().Background(ttcBg).Padding(4).Row(r =>
                    {
                        r.RelativeItem().Text(model.T("TOTAL TTC :")).FontSize(10).Bold().FontColor(ttcFg);
                        r.RelativeItem().AlignRight().Text($"{model.TotalTTC:N0} {AppConfig.Currency}").FontSize(11).Bold().FontColor(ttcFg);
                    });

                    // Deposits and credits take two lines, the deducted amount and then the net to
                    // pay. Both appear only when something was deducted.
                    if (model.AcomptesAvoirsDeduits > decimal.Zero)
                    {
                        tot.Item().PaddingTop(3);
                        L("Avoirs / Acomptes déduits :", $"-{model.AcomptesAvoirsDeduits:N0} {AppConfig.Currency}", color: QuestPDF.Helpers.Colors.Orange.Darken3);
                        L("Net à payer :", $"{model.NetAPayer:N0} {AppConfig.Currency}", bold: true, size: 9f);
                    }

                    // The amount received, the change given and the balance due are each
                    // independent and appear only when above zero. The balance due is printed in
                    // bold red.
                    if (model.MontantRecu > decimal.Zero)
                    {
                        L("Montant reçu :", $"{model.MontantRecu:N0} {AppConfig.Currency}");
                    }

                    if (model.MonnaieRendue > decimal.Zero)
                    {
                        L("Monnaie rendue :", $"{model.MonnaieRendue:N0} {AppConfig.Currency}");
                    }

                    if (model.ResteAPayer > decimal.Zero)
                    {
                        L("Reste à payer :", $"{model.ResteAPayer:N0} {AppConfig.Currency}", bold: true, size: 8f, color: QuestPDF.Helpers.Colors.Red.Darken2);
                    }
                });
            });
        }
    }
}
