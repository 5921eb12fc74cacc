/*
 * Lays out each section of a QuestPDF business document from one DocumentModel: the headers, the
 * parties block, the line table, totals and notes, footer notices and the page footer. Each Render
 * method fills the container or column descriptor it is given and returns nothing. Most blocks are
 * shown or hidden by flags on model.Settings and by exact string matches on model.DocumentType, so
 * a document type spelled differently loses every block keyed to it. Labels mostly go through
 * model.T and amounts through model.N. Logo and signature images are read from paths checked with
 * File.Exists, and exceptions raised while placing images or the QR code are caught so the page
 * still renders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Mon_Gestionnaire_Pro.Services.Documents;

public static partial class DocumentPdfGenerator
{
    /// <summary>
    /// Places the company identity in a flexible left column and the document title block on the
    /// right. AutoItem sizes the title block to its own content. A thin black rule spans the full
    /// width below. Company name and document type are upper-cased with the invariant culture, so
    /// the result does not depend on the current culture's casing rules.
    /// </summary>
    private static void RenderHeaderSobre(IContainer container, DocumentModel model)
    {
        container.Column(col =>
        {
            col.Item().Row(row =>
            {
                row.RelativeItem(1).Column(c =>
                {
                    c.Item().Text(model.CompanyName.ToUpperInvariant()).Bold().FontSize(13).FontColor(Colors.Black);
                    c.Item().Text(model.T("{0} — Tél : {1} — {2}", model.Adresse, model.Telephone, model.Email)).FontSize(7.8f).FontColor(Colors.Grey.Darken3);
                    // The registration line is added when at least one of Rccm or Ncc is
                    // non-blank, so a company with neither gets no registration line at all.
                    if (!string.IsNullOrWhiteSpace(model.Rccm) || !string.IsNullOrWhiteSpace(model.Ncc))
                    {
                        c.Item().Text(model.T("RCCM : {0}  |  NCC : {1}", model.Rccm, model.Ncc)).FontSize(7.5f).FontColor(Colors.Grey.Darken3);
                    }
                });
                
                row.AutoItem().AlignRight().Column(c =>
                {
                    // The document type goes through model.T before it is upper-cased, so casing
                    // applies to whatever model.T returns.
                    c.Item().Text(model.T(model.DocumentType).ToUpperInvariant()).Bold().FontSize(14).FontColor(Colors.Black);
                    c.Item().Text(model.T("N° {0}", model.Numero)).FontSize(9).FontColor(Colors.Grey.Darken4);
                    c.Item().Text(model.T("Date : {0:dd/MM/yyyy}", model.Date)).FontSize(8).FontColor(Colors.Grey.Darken2);
                });
            });
            col.Item().PaddingTop(4).LineHorizontal(0.5f).LineColor(Colors.Black);
        });
    }

    /// <summary>
    /// Denser header with a 3:2 split. Company, phone and email share one bold line in the primary
    /// colour. Unlike RenderHeaderSobre, the registration and address line is added
    /// unconditionally, and the closing rule is light grey instead of black.
    /// </summary>
    private static void RenderHeaderCompact(IContainer container, DocumentModel model)
    {
        container.Column(col =>
        {
            col.Item().Row(row =>
            {
                row.RelativeItem(3).Column(c =>
                {
                    // This uses C# interpolation directly rather than model.T, so the " · "
                    // separators are written even when Telephone or Email is blank.
                    c.Item().Text($"{model.CompanyName}  ·  {model.Telephone}  ·  {model.Email}").Bold().FontSize(9).FontColor(model.Settings.PrimaryColor);
                    c.Item().Text(model.T("RCCM : {0} · NCC : {1} · {2}", model.Rccm, model.Ncc, model.Adresse)).FontSize(7).FontColor(Colors.Grey.Darken3);
                });
                
                row.RelativeItem(2).AlignRight().Column(c =>
                {
                    // model.T is applied twice: the inner result for DocumentType is upper-cased
                    // and becomes an argument of the outer format.
                    c.Item().Text(model.T("{0} N° {1}", model.T(model.DocumentType).ToUpperInvariant(), model.Numero)).Bold().FontSize(10).FontColor(Colors.Black);
                    c.Item().Text(model.T("Date : {0:dd/MM/yyyy}", model.Date)).FontSize(7.5f).FontColor(Colors.Grey.Darken2);
                });
            });
            col.Item().PaddingTop(3).LineHorizontal(0.5f).LineColor(Colors.Grey.Lighten1);
        });
    }

    /// <summary>
    /// Builds the support sentence used by RenderTotalsAndNotes. Telephone and Email each add one
    /// labelled part only when non-blank. The parts are joined with " | ", then the dash and the
    /// availability sentence are appended. Example: Telephone set and Email blank gives a single
    /// part with no " | ", followed by " — " and the availability text.
    /// </summary>
    internal static string? SupportContactLine(DocumentModel model, string dash)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(model.Telephone))
        {
            parts.Add(model.T("Assistance technique : {0}", model.Telephone));
        }
        if (!string.IsNullOrWhiteSpace(model.Email))
        {
            parts.Add(model.T("Support en ligne : {0}", model.Email));
        }
        // Returning null rather than an empty string is what the caller tests to pick its generic
        // fallback sentence.
        if (parts.Count == 0)
        {
            return null;
        }
        return $"{string.Join(" | ", parts)} {dash} {model.T("Disponible du lundi au vendredi, 9h-18h.")}";
    }

    /// <summary>
    /// Resolves the logo file through an ordered fallback: the model's path, then the global
    /// AppConfig path, then standard file names in the data directory. The first candidate that
    /// exists on disk wins, and null means no logo. Every candidate is checked with File.Exists, so
    /// a stale path falls through to the next source instead of reaching the image call.
    /// </summary>
    private static string? GetEffectiveLogoPath(DocumentModel model)
    {
        // 1. Try the model's explicit logo path
        if (!string.IsNullOrWhiteSpace(model.LogoPath) && File.Exists(model.LogoPath))
        {
            return model.LogoPath;
        }

        // 2. Try the active database AppConfig LogoPath globally
        if (!string.IsNullOrWhiteSpace(Common.AppConfig.LogoPath) && File.Exists(Common.AppConfig.LogoPath))
        {
            return Common.AppConfig.LogoPath;
        }

        // 3. Try to scan the active database directory folder for standard logo filenames
        try
        {
            // Only this directory scan is wrapped in try. Any exception it raises is discarded,
            // and the method then returns null.
            var dataDir = Common.AppConfig.DataDirectory;
            if (!string.IsNullOrWhiteSpace(dataDir) && Directory.Exists(dataDir))
            {
                // Names are probed in this order, so when both company_logo.png and
                // company_logo.jpg exist, the png is returned.
                var standardNames = new[] { "company_logo.png", "company_logo.jpg", "company_logo.jpeg", "company_logo.webp" };
                foreach (var fileName in standardNames)
                {
                    var candidate = Path.Combine(dataDir, fileName);
                    if (File.Exists(candidate))
                    {
                        return candidate;
                    }
                }
            }
        }
        catch
        {
            // Fail-silent if directory access fails
        }

        return null;
    }

    /// <summary>
    /// Appends the logo as a fixed-height item in the caller's column. When no path resolves,
    /// nothing is added, so no empty gap is reserved. FitArea scales the image to fit inside the
    /// box while keeping its aspect ratio, and the caller's height sets the box size.
    /// </summary>
    private static void RenderLogo(ColumnDescriptor c, DocumentModel model, float height)
    {
        var effectiveLogoPath = GetEffectiveLogoPath(model);
        if (!string.IsNullOrWhiteSpace(effectiveLogoPath))
        {
            // Exceptions thrown while building the logo item are discarded, so a bad image file
            // leaves the document without a logo instead of failing generation.
            try
            {
                var logoContainer = c.Item().Height(height);
                
                // Only the exact strings "Centre" and "Droite" change alignment. Any other value,
                // including null or different casing, leaves the container's default alignment.
                if (model.Settings.LogoPosition == "Centre")
                    logoContainer = logoContainer.AlignCenter();
                else if (model.Settings.LogoPosition == "Droite")
                    logoContainer = logoContainer.AlignRight();

                logoContainer.Image(effectiveLogoPath).FitArea();
            }
            catch { }
        }
    }

    /// <summary>
    /// Draws two bordered boxes at a 3:2 width ratio with a 12-point spacer: customer on the left,
    /// payment and references on the right. The left box uses SecondaryColor only for the "Moderne"
    /// template and near-white grey otherwise. Optional lines are added only when their value is
    /// present, so each box grows just as far as its content needs.
    /// </summary>
    private static void RenderPartiesBlock(IContainer container, DocumentModel model, string templateId)
    {
        container.Row(row =>
        {
            // The cast gives both branches of the conditional the same Color type, which the
            // ternary operator requires.
            row.RelativeItem(3).Border(1).BorderColor(Colors.Grey.Lighten2).Background(templateId == "Moderne" ? (Color)model.Settings.SecondaryColor : Colors.Grey.Lighten5).Padding(8).Column(c =>
            {
                c.Item().Text(model.T("DESTINATAIRE / FACTURÉ À :")).Bold().FontSize(8).FontColor(Colors.Grey.Darken2);
                c.Item().PaddingTop(2).Text(model.CustomerName).Bold().FontSize(11).FontColor(Colors.Black);
                if (!string.IsNullOrWhiteSpace(model.CustomerAddress))
                {
                    c.Item().Text(model.CustomerAddress).FontSize(8).FontColor(Colors.Grey.Darken3);
                }
                if (!string.IsNullOrWhiteSpace(model.CustomerPhone))
                {
                    c.Item().Text(model.T("Tél : {0}", model.CustomerPhone)).FontSize(8).FontColor(Colors.Grey.Darken3);
                }
                if (!string.IsNullOrWhiteSpace(model.CustomerEmail))
                {
                    c.Item().Text(model.T("Email : {0}", model.CustomerEmail)).FontSize(8).FontColor(Colors.Grey.Darken3);
                }
                // The customer NCC line needs both the ShowCustomerNcc setting and a non-blank
                // value.
                if (model.Settings.ShowCustomerNcc && !string.IsNullOrWhiteSpace(model.CustomerNcc))
                {
                    c.Item().Text(model.T("NCC Client : {0}", model.CustomerNcc)).Bold().FontSize(7.5f).FontColor(Colors.Grey.Darken4);
                }
            });
            row.ConstantItem(12);
            row.RelativeItem(2).Border(1).BorderColor(Colors.Grey.Lighten2).Background(Colors.White).Padding(8).Column(c =>
            {
                c.Item().Text(model.T("RÈGLEMENT & RÉFÉRENCE :")).Bold().FontSize(8).FontColor(Colors.Grey.Darken2);
                // ShowPaymentConditions gates the mode and conditions lines together. When it is
                // off and no reference fields are set, the right box holds only its heading.
                if (model.Settings.ShowPaymentConditions)
                {
                    c.Item().PaddingTop(2).Text(model.T("Mode : {0}", model.T(model.ModePaiement))).SemiBold().FontSize(8.5f);
                    c.Item().Text(model.T("Conditions : {0}", model.T(model.ConditionsPaiement))).FontSize(8).FontColor(Colors.Grey.Darken2);
                }
                if (!string.IsNullOrWhiteSpace(model.OrderReference))
                {
                    c.Item().Text(model.T("Réf. commande : {0}", model.OrderReference)).FontSize(8).FontColor(Colors.Grey.Darken3);
                }
                if (!string.IsNullOrWhiteSpace(model.DeliveryNoteReference))
                {
                    c.Item().Text(model.T("Réf. BL : {0}", model.DeliveryNoteReference)).FontSize(8).FontColor(Colors.Grey.Darken3);
                }
                if (!string.IsNullOrWhiteSpace(model.ConditionsLivraison))
                {
                    c.Item().Text(model.T("Livraison : {0}", model.T(model.ConditionsLivraison))).FontSize(8).FontColor(Colors.Grey.Darken3);
                }
                // DateEcheance is nullable; the due-date line is added only when it has a value.
                if (model.DateEcheance.HasValue)
                {
                    c.Item().Text(model.T("Échéance : {0:dd/MM/yyyy}", model.DateEcheance.Value)).FontSize(8).FontColor(Colors.Grey.Darken3);
                }
                if (!string.IsNullOrWhiteSpace(model.RegimeImposition))
                {
                    c.Item().Text(model.T("Régime : {0}", model.RegimeImposition)).FontSize(7.5f).FontColor(Colors.Grey.Darken2);
                }
            });
        });
    }

    /// <summary>
    /// Builds the line-item table. Three places evaluate the same visibility conditions in the same
    /// order: the column definitions, the header cells and each line's cells. QuestPDF fills cells
    /// left to right and wraps after the last column. If one place adds or drops a column without
    /// the others, every later cell shifts into the wrong column.
    /// </summary>
    private static void RenderLinesTable(IContainer container, DocumentModel model, string templateId)
    {
        container.Table(table =>
        {
            // Define standard grid columns
            table.ColumnsDefinition(columns =>
            {
                // Widths are in points. Apart from the noneSelected case, Designation is the only
                // relative column and takes all width left after the fixed ones. Example: with
                // Ref, Qty, PU and Total HT visible, 60+45+70+75 = 250 points are fixed and
                // Designation gets the rest.
                if (model.Settings.ShowRefProduct) columns.ConstantColumn(60);   // Ref
                columns.RelativeColumn();                                        // Designation
                if (model.Settings.ShowDateLine) columns.ConstantColumn(60);     // Date
                if (model.Settings.ShowQuantity) columns.ConstantColumn(45);     // Qty
                if (model.Settings.ShowPU) columns.ConstantColumn(70);           // PU HT
                if (model.Settings.ShowCustomerNcc && model.Settings.ShowCustomerNccPerLine) columns.ConstantColumn(50); // NCC
                if (model.Settings.ShowVatRate) columns.ConstantColumn(40);      // Tax
                // The Remise column depends on model data rather than a setting. It appears when
                // the model has discounts or a positive restitution total.
                if (model.HasDiscounts || model.TotalRestitutionTtc > 0) columns.ConstantColumn(70); // Remise
                if (model.Settings.ShowTotalHt) columns.ConstantColumn(75);      // Total HT

                // When no optional column would appear, a second relative column is added so the
                // two relative columns split the free width equally. The customer NCC flags are
                // not part of this test.
                bool noneSelected = !model.Settings.ShowRefProduct && !model.Settings.ShowDateLine && !model.Settings.ShowQuantity &&
                                    !model.Settings.ShowPU && !model.Settings.ShowVatRate && !model.Settings.ShowTotalHt &&
                                    !model.HasDiscounts && model.TotalRestitutionTtc <= 0;
                if (noneSelected) columns.RelativeColumn();
            });

            // Table Header (Thead)
            table.Header(header =>
            {
                // For "Moderne" the header is filled with the primary colour, uses white text and
                // a bottom border matching the fill. Other templates use a light grey fill with
                // black text and a black rule.
                var bgColor = templateId == "Moderne" ? (Color)model.Settings.PrimaryColor : Colors.Grey.Lighten5;
                var txtColor = templateId == "Moderne" ? Colors.White : Colors.Black;
                var lineColor = templateId == "Moderne" ? bgColor : Colors.Black;

                bool first = true;

                // This copy of the condition must stay identical to the one in ColumnsDefinition,
                // or the extra header cell will not match the extra column.
                bool noneSelected = !model.Settings.ShowRefProduct && !model.Settings.ShowDateLine && !model.Settings.ShowQuantity &&
                                    !model.Settings.ShowPU && !model.Settings.ShowVatRate && !model.Settings.ShowTotalHt &&
                                    !model.HasDiscounts && model.TotalRestitutionTtc <= 0;

                if (model.Settings.ShowRefProduct)
                {
                    header.Cell().BorderBottom(1f).BorderColor(lineColor).Background(bgColor).Padding(4).Text(model.T("Réf."))
                        .Bold().FontSize(8).FontColor(txtColor);
                }
                // first is still true when this cell is drawn, so the Désignation header gets 6
                // points of left padding instead of 4.
                header.Cell().BorderBottom(1f).BorderColor(lineColor).Background(bgColor).Padding(4).PaddingLeft(first ? 6 : 4).Text(model.T("Désignation"))
                    .Bold().FontSize(8).FontColor(txtColor);
                first = false;

                if (model.Settings.ShowDateLine)
                {
                    header.Cell().BorderBottom(1f).BorderColor(lineColor).Background(bgColor).Padding(4).Text(model.T("Date")).Bold().FontSize(8).FontColor(txtColor);
                }
                if (model.Settings.ShowQuantity)
                {
                    header.Cell().BorderBottom(1f).BorderColor(lineColor).Background(bgColor).Padding(4).AlignRight().Text(model.T("Qté")).Bold().FontSize(8).FontColor(txtColor);
                }
                if (model.Settings.ShowPU)
                {
                    header.Cell().BorderBottom(1f).BorderColor(lineColor).Background(bgColor).Padding(4).AlignRight().Text(model.T("PU HT")).Bold().FontSize(8).FontColor(txtColor);
                }
                if (model.Settings.ShowCustomerNcc && model.Settings.ShowCustomerNccPerLine)
                {
                    header.Cell().BorderBottom(1f).BorderColor(lineColor).Background(bgColor).Padding(4).AlignCenter().Text(model.T("NCC")).Bold().FontSize(8).FontColor(txtColor);
                }
                if (model.Settings.ShowVatRate)
                {
                    header.Cell().BorderBottom(1f).BorderColor(lineColor).Background(bgColor).Padding(4).AlignCenter().Text(model.T("TVA")).Bold().FontSize(8).FontColor(txtColor);
                }
                if (model.HasDiscounts || model.TotalRestitutionTtc > 0)
                {
                    header.Cell().BorderBottom(1f).BorderColor(lineColor).Background(bgColor).Padding(4).AlignRight().Text(model.T("Remise")).Bold().FontSize(8).FontColor(txtColor);
                }
                if (model.Settings.ShowTotalHt)
                {
                    header.Cell().BorderBottom(1f).BorderColor(lineColor).Background(bgColor).Padding(4).AlignRight().Text(model.T("Total HT")).Bold().FontSize(8).FontColor(txtColor);
                }

                // Header for the extra column added when noneSelected holds, written last to match
                // its position in the column definitions.
                if (noneSelected)
                {
                    header.Cell().BorderBottom(1f).BorderColor(lineColor).Background(bgColor).Padding(4).AlignRight().Text(model.T("Description / Prestation"))
                        .Bold().FontSize(8).FontColor(txtColor);
                }
            });

            // Rows
            foreach (var line in model.Lines)
            {
                // Lines with Se set get a light red background on every cell. cellText is applied
                // only to the designation text, so the other cells keep the default text colour.
                var cellBg = line.Se ? Colors.Red.Lighten5 : Colors.White;
                var cellText = line.Se ? Colors.Red.Darken3 : Colors.Black;

                bool first = true;
                // Recomputed per line with the same terms as the column definitions, so the row's
                // cell count matches the table's columns.
                bool noneSelected = !model.Settings.ShowRefProduct && !model.Settings.ShowDateLine && !model.Settings.ShowQuantity &&
                                    !model.Settings.ShowPU && !model.Settings.ShowVatRate && !model.Settings.ShowTotalHt &&
                                    !model.HasDiscounts && model.TotalRestitutionTtc <= 0;

                if (model.Settings.ShowRefProduct)
                {
                    table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).Background(cellBg).Padding(4)
                        .Text(line.Code).FontSize(7.5f);
                }

                table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).Background(cellBg).Padding(4).PaddingLeft(first ? 6 : 4).Column(stack =>
                {
                    stack.Item().Text(line.Désignation).FontSize(8.5f).FontColor(cellText);
                    // The line's Desc appears under the designation only in the noneSelected
                    // layout.
                    if (noneSelected && !string.IsNullOrWhiteSpace(line.Desc))
                    {
                        stack.Item().Text(line.Desc).FontSize(7f).FontColor(Colors.Grey.Darken2).Italic();
                    }
                    // Lines with Se set also get a small red italic notice under the designation.
                    if (line.Se)
                    {
                        stack.Item().Text(model.T("TVA non applicable — Art. 293B du CGI")).FontSize(6f).FontColor(Colors.Red.Darken3).Italic();
                    }
                    // RistourneType must equal "SUR_PV_TTC" exactly to get the first wording; any
                    // other value, including null, gets the flat supplier rebate wording.
                    if (line.Ristournerable)
                    {
                        stack.Item().Text(line.RistourneType == "SUR_PV_TTC"
                            ? model.T("Restitution In-Facture sur PV TTC")
                            : model.T("Ristourne fournisseur forfaitaire")).FontSize(6.2f).FontColor(Colors.DeepPurple.Darken2).SemiBold();
                    }
                });
                first = false;

                if (model.Settings.ShowDateLine)
                {
                    // When line.Date is null, the document date is used instead. The '/' in a .NET
                    // custom format is replaced by the current culture's date separator.
                    table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).Background(cellBg).Padding(4)
                        .Text(line.Date ?? model.Date.ToString("dd/MM/yyyy")).FontSize(7.5f);
                }
                if (model.Settings.ShowQuantity)
                {
                    table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).Background(cellBg).Padding(4).AlignRight()
                        .Text(model.N(line.Qte)).FontSize(8.5f);
                }
                if (model.Settings.ShowPU)
                {
                    table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).Background(cellBg).Padding(4).AlignRight()
                        .Text(model.N(line.Pu)).FontSize(8.5f);
                }
                if (model.Settings.ShowCustomerNcc && model.Settings.ShowCustomerNccPerLine)
                {
                    // A null ClientNcc prints an em dash, so the cell is never empty.
                    table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).Background(cellBg).Padding(4).AlignCenter()
                        .Text(line.ClientNcc ?? "—").FontSize(7.5f);
                }
                if (model.Settings.ShowVatRate)
                {
                    table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).Background(cellBg).Padding(4).AlignCenter()
                        .Text(model.T("{0} %", line.TauxTva)).FontSize(8);
                }
                if (model.HasDiscounts || model.TotalRestitutionTtc > 0)
                {
                    // Priority is MontantRemise, then RistourniseHt, then a dash. Example:
                    // MontantRemise 0 and RistourniseHt 1500 print "- " followed by model.N(1500),
                    // while MontantRemise 200 prints "- " with model.N(200) whatever RistourniseHt
                    // holds.
                    table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).Background(cellBg).Padding(4).AlignRight()
                        .Text(line.MontantRemise > 0 ? $"- {model.N(line.MontantRemise)}" : (line.RistourniseHt > 0 ? $"- {model.N(line.RistourniseHt)}" : "—")).FontSize(7.5f);
                }
                if (model.Settings.ShowTotalHt)
                {
                    // ShowTotalNetDues on the line chooses Total over TotalHt; both are written as
                    // they are, without model.N.
                    table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).Background(cellBg).Padding(4).AlignRight()
                        .Text(line.ShowTotalNetDues ? line.Total : line.TotalHt).FontSize(8.5f).SemiBold();
                }

                if (noneSelected)
                {
                    // Fills the extra noneSelected column with the line's Desc, in the position
                    // its header and column definition take.
                    table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).Background(cellBg).Padding(4).AlignRight()
                        .Text(line.Desc).FontSize(7.5f).FontColor(Colors.Grey.Darken3).Italic();
                }
            }
        });
    }

    /// <summary>
    /// Two-column block at 3:2 with a 15-point gap. The left column holds the amount in words,
    /// payment details, support, exemption, QR, warranty and notes. The right column holds the
    /// stacked totals rows and the optional stamp box.
    /// </summary>
    private static void RenderTotalsAndNotes(IContainer container, DocumentModel model, string templateId)
    {
        container.Row(row =>
        {
            row.RelativeItem(3).Column(left =>
            {
                // The amount in words is printed for four exact document types. It uses NetAPayer
                // even when the NET À PAYER row is hidden by settings.
                if (model.DocumentType == "Facture" || model.DocumentType == "Facture d'avoir" || model.DocumentType == "Devis / Proforma" || model.DocumentType == "Encaissement / Acompte")
                {
                    left.Item().AlignLeft().Column(amt =>
                    {
                        amt.Item().Text(model.T("Arrêté à la somme de :")).Bold().FontSize(7.5f).FontColor(Colors.Grey.Darken2);
                        amt.Item().PaddingTop(2).Text(model.NombreEnLettres(model.NetAPayer)).Italic().FontSize(7.5f);
                    });
                }

                // The payment box needs ShowPaymentMethods and at least one of IBAN, MobileMoney
                // or MobileMoneyNumero to be non-blank.
                if (model.Settings.ShowPaymentMethods && (!string.IsNullOrWhiteSpace(model.IbanBanque) || !string.IsNullOrWhiteSpace(model.MobileMoney) || !string.IsNullOrWhiteSpace(model.MobileMoneyNumero)))
                {
                    left.Item().PaddingTop(8).Border(0.5f).BorderColor(Colors.Grey.Lighten2).Background(Colors.Grey.Lighten5).Padding(6).Column(pay =>
                    {
                        pay.Item().Text(model.T("INFORMATIONS DE RÈGLEMENT :")).Bold().FontSize(7.5f).FontColor(model.Settings.PrimaryColor);
                        if (!string.IsNullOrWhiteSpace(model.BanqueNom))
                        {
                            pay.Item().Text(model.T("Banque : {0}", model.BanqueNom)).FontSize(7f).FontColor(Colors.Grey.Darken3);
                        }
                        if (!string.IsNullOrWhiteSpace(model.IbanBanque))
                        {
                            pay.Item().Text(model.T("IBAN : {0}", model.IbanBanque)).Bold().FontSize(7.5f).FontColor(Colors.Black);
                        }
                        if (!string.IsNullOrWhiteSpace(model.MobileMoney))
                        {
                            pay.Item().Text(model.T("Mobile Money ({0}) : {1}", model.MobileMoney, model.MobileMoneyNumero)).Bold().FontSize(7.5f).FontColor(Colors.Black);
                        }
                    });
                }

                // The support line, VAT exemption text, QR code and warranty box are all nested
                // under showSupport. For types outside these five, such as "Devis / Proforma",
                // none of them appear whatever the settings say.
                var showSupport = model.DocumentType == "Facture"
                    || model.DocumentType == "Ticket de caisse"
                    || model.DocumentType == "Reçu de paiement"
                    || model.DocumentType == "Encaissement / Acompte"
                    || model.DocumentType == "Facture d'avoir";
                if (showSupport)
                {
                    const string dash = "—";
                    var supportLine = SupportContactLine(model, dash);
                    // A null result means neither phone nor email is set, so a generic sentence
                    // pointing to the header is written instead. WhatsAppCondition is shown only
                    // alongside a real support line.
                    if (supportLine != null)
                    {
                        left.Item().PaddingTop(6).Column(support =>
                        {
                            support.Item().Text(supportLine).FontSize(7f).FontColor(Colors.Grey.Darken2);
                            if (!string.IsNullOrWhiteSpace(model.WhatsAppCondition))
                            {
                                support.Item().Text(model.WhatsAppCondition).FontSize(6.8f).FontColor(Colors.Grey.Darken2);
                            }
                        });
                    }
                    else
                    {
                        left.Item().PaddingTop(6).Text(model.T("Pour toute question ou assistance technique, contactez-nous via les coordonnées du vendeur figurant en haut de cette facture."))
                            .FontSize(7f)
                            .FontColor(Colors.Grey.Darken2);
                    }

                    if (model.HasVatExemption)
                    {
                        left.Item().PaddingTop(2).Text(model.EffectiveVatExemptionText).Italic().FontSize(6.8f).FontColor(Colors.Grey.Darken3);
                    }

                    // The caption is added before decoding. Convert.FromBase64String throws
                    // FormatException on invalid input, which is caught, so the caption stays
                    // while the 55 by 55 point QR image is skipped.
                    if (!string.IsNullOrWhiteSpace(model.WhatsAppQrBase64))
                    {
                        left.Item().PaddingTop(6).Text(model.T("Scannez pour le support WhatsApp / contact direct :")).Bold().FontSize(6.5f).FontColor(Colors.Grey.Darken1);
                        try
                        {
                            // Decode base64 string to byte array dynamically
                            var qrBytes = Convert.FromBase64String(model.WhatsAppQrBase64);
                            left.Item().PaddingTop(2).Width(55).Height(55).Image(qrBytes).FitArea();
                        }
                        catch
                        {
                            // Fallback safely if base64 parsing fails
                        }
                    }

                    if (model.Settings.ShowWarrantyStatement)
                    {
                        left.Item().PaddingTop(8).Border(0.5f).BorderColor(Colors.Grey.Lighten2).Background(Colors.Grey.Lighten5).Padding(6).Column(warranty =>
                        {
                            // The heading uses SecondaryColor. The body is
                            // Settings.QuoteMentionText passed through model.T and then placed
                            // into a "{0}" format through model.T again.
                            warranty.Item().Text(model.T("CERTIFICAT DE GARANTIE & CONDITIONS DE RECONNAISSANCE :")).Bold().FontSize(7f).FontColor(model.Settings.SecondaryColor);
                            warranty.Item().Text(model.T("{0}", model.T(model.Settings.QuoteMentionText))).FontSize(6.5f).FontColor(Colors.Grey.Darken3);
                        });
                    }
                }

                // Client notes need both non-blank Notes and the ShowClientNotes setting.
                if (!string.IsNullOrWhiteSpace(model.Notes) && model.Settings.ShowClientNotes)
                {
                    left.Item().PaddingTop(6).Background(Colors.Grey.Lighten5).Border(0.5f).BorderColor(Colors.Grey.Lighten2).Padding(6).Text(model.T("NOTES & INSTRUCTIONS :\n{0}", model.Notes)).Italic().FontSize(7.5f).FontColor(Colors.Grey.Darken3);
                }
            });

            row.ConstantItem(15);

            row.RelativeItem(2).Column(right =>
            {
                right.Item().Column(totals =>
                {
                    // Local function that closes over totals and model and appends one bordered
                    // row with the label on the left and the value on the right. With highlight,
                    // the row gets the primary colour fill and white text. red only changes
                    // colours when highlight is also true, turning the row light red with dark red
                    // text.
                    void AddTotalRow(string label, string val, bool highlight = false, bool red = false)
                    {
                        totals.Item().Border(0.5f).BorderColor(Colors.Grey.Lighten2).Background(highlight ? (red ? Colors.Red.Lighten5 : (Color)model.Settings.PrimaryColor) : Colors.White).Padding(6).Row(r =>
                        {
                            r.RelativeItem().Text(label).FontSize(8).Bold().FontColor(highlight ? (red ? Colors.Red.Darken3 : Colors.White) : Colors.Black);
                            r.AutoItem().Text(val).FontSize(8).Bold().FontColor(highlight ? (red ? Colors.Red.Darken3 : Colors.White) : Colors.Black);
                        });
                    }

                    // Rows appear in this fixed order, each gated by its own setting. Every value
                    // is the model.N result followed by a space and Devise.
                    if (model.Settings.ShowTotalHt) AddTotalRow(model.T("Total HT"), model.N(model.TotalHt) + " " + model.Devise);
                    if (model.Settings.ShowTvaSummary) AddTotalRow(model.T("Total TVA"), model.N(model.TotalTva) + " " + model.Devise);
                    if (model.Settings.ShowTaxBreakdown) AddTotalRow(model.T("Total TTC"), model.N(model.TotalTtc) + " " + model.Devise);
                    // The withholding row needs both the setting and a positive RetenueSource. It
                    // is prefixed with "- " and highlighted like the net row. The "3 %" text is
                    // only part of the label; the amount is taken as it is from RetenueSource.
                    if (model.Settings.ShowRetenue && model.RetenueSource > 0) AddTotalRow(model.T("Retenue à la source (3 %)"), "- " + model.N(model.RetenueSource) + " " + model.Devise, true);
                    if (model.Settings.ShowEcotax) AddTotalRow(model.T("Contribution Écotaxe"), model.N(model.Ecotaxe) + " " + model.Devise);
                    if (model.Settings.ShowStamp) AddTotalRow(model.T("Timbre Fiscal"), model.N(model.TimbreFiscal) + " " + model.Devise);
                    if (model.Settings.ShowNetAPayer) AddTotalRow(model.T("NET À PAYER"), model.N(model.NetAPayer) + " " + model.Devise, true);
                });

                if (model.Settings.ShowStampSlot)
                {
                    // Empty item used only as 12 points of spacing before the stamp box.
                    right.Item().PaddingTop(12);
                    right.Item().AlignRight().Width(90).Height(40).Border(0.5f).BorderColor(Colors.Grey.Lighten3).Background(Colors.Grey.Lighten5).Padding(4).AlignCenter().AlignMiddle().Text(model.T("Zone Timbre Fiscal / Cachet Officiel")).FontSize(5.5f).FontColor(Colors.Grey.Darken2);
                }
            });
        });
    }

    /// <summary>
    /// Left column, weight 3, holds quote, legal, exemption and note texts. A weight-2 right column
    /// is added for an existing signature image or, for invoices, a blank signing line. When
    /// neither applies, the left relative item is the row's only item and takes the full width.
    /// </summary>
    private static void RenderFooterNotices(IContainer container, DocumentModel model, string templateId)
    {
        container.Row(row =>
        {
            row.RelativeItem(3).Column(c =>
            {
                // Quote validity text block
                if (model.DocumentType == "Devis / Proforma" && !string.IsNullOrWhiteSpace(model.QuoteMentionText))
                {
                    c.Item().Text(model.QuoteMentionText).Bold().FontSize(7.5f).FontColor(Colors.Grey.Darken3);
                }

                if (!string.IsNullOrWhiteSpace(model.LegalMentionsText))
                {
                    c.Item().Text(model.LegalMentionsText).FontSize(6.8f).FontColor(Colors.Grey.Darken2);
                }

                // The exemption text is repeated here only for the two invoice types.
                if (model.HasVatExemption && (model.DocumentType == "Facture" || model.DocumentType == "Facture d'avoir"))
                {
                    c.Item().PaddingTop(2).Text(model.EffectiveVatExemptionText).Italic().FontSize(6.8f).FontColor(Colors.Grey.Darken3);
                }

                if (!string.IsNullOrWhiteSpace(model.Notes))
                {
                    c.Item().PaddingTop(2).Text(model.T("Notes : {0}", model.Notes)).Italic().FontSize(7f).FontColor(Colors.Grey.Darken3);
                }
            });

            // Signature block
            if (model.Settings.ShowSignature && !string.IsNullOrWhiteSpace(model.SignaturePath) && File.Exists(model.SignaturePath))
            {
                // Reached only when ShowSignature is on, the path is non-blank and the file
                // exists. A missing file falls to the blank-line branch for invoices, or to no
                // right column otherwise.
                row.RelativeItem(2).AlignRight().Column(c =>
                {
                    c.Item().Text(model.T("Cachet & Signature :")).FontSize(7.5f).FontColor(Colors.Grey.Darken3);
                    try
                    {
                        // "Petit" maps to 35 points and "Grand" to 65. Any other value, including
                        // null, matches the discard and gives 48.
                        float signatureHeight = model.Settings.SignatureSize switch
                        {
                            "Petit" => 35,
                            "Grand" => 65,
                            _ => 48 // Moyen
                        };
                        // An exception while placing the image is discarded, leaving the caption
                        // without a signature below it.
                        c.Item().Height(signatureHeight).Image(model.SignaturePath).FitArea();
                    }
                    catch { }
                });
            }
            else if (model.DocumentType == "Facture" || model.DocumentType == "Facture d'avoir")
            {
                // Formal blank signature area for standard invoices
                row.RelativeItem(2).AlignRight().Column(c =>
                {
                    // Leaves a 110-point rule 22 points below the caption, as a space for a
                    // handwritten signature and stamp.
                    c.Item().Text(model.T("Cachet & Signature de l'émetteur")).FontSize(7.2f).FontColor(Colors.Grey.Darken2);
                    c.Item().PaddingTop(22).Row(r =>
                    {
                        r.AutoItem().Width(110).LineHorizontal(0.5f).LineColor(Colors.Grey.Lighten1);
                    });
                });
            }
        });
    }

    /// <summary>
    /// Page footer: a light rule, then a 4:1 row with company details on the left and "Page X / Y"
    /// on the right.
    /// </summary>
    private static void RenderPageFooter(IContainer container, DocumentModel model)
    {
        container.Column(col =>
        {
            col.Item().LineHorizontal(0.5f).LineColor(Colors.Grey.Lighten2);
            col.Item().PaddingTop(3).Row(row =>
            {
                // All five values go through a single model.T format, so each separator is printed
                // even when its value is blank.
                row.RelativeItem(4).Text(
                    model.T("{0}  ·  {1}  ·  {2}  ·  Tél : {3}  ·  {4}", model.CompanyName, model.FormeJuridique, model.Adresse, model.Telephone, model.Email)
                ).FontSize(6.8f).FontColor(Colors.Grey.Darken2);
                
                row.RelativeItem(1).AlignRight().Text(txt =>
                {
                    txt.Span(model.T("Page "));
                    // CurrentPageNumber and TotalPages are placeholders that QuestPDF fills in for
                    // each page during layout; their values are not known when this method runs.
                    txt.CurrentPageNumber();
                    txt.Span(" / ");
                    txt.TotalPages();
                });
            });
        });
    }
}
