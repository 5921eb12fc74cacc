/*
 * Lays out receipts for thermal printers as one QuestPDF page with a fixed width and a height that
 * grows with the content. BuildTicketDocument derives the width, margin and base font size from
 * the format string and applies watermarks. It then either prints a draft layout for an
 * unvalidated cart and stops, or dispatches on the template id stored in settings to a renderer.
 * The two renderers shown here append rows to the same ColumnDescriptor. They size their text as
 * offsets from the base font size, and their column widths and logo height depend on the format.
 * The boutique renderer assigns letter codes to distinct VAT rates and ends with a per-rate tax
 * summary, while the barcode renderer lists numbered items with dotted leaders and prints the
 * ticket number under a simulated barcode.
 */
using Avalonia.Media.Imaging;

using System;
using System.IO;
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Services.Documents;

/// <summary>
/// Generates professional PDF documents using QuestPDF's fluent API.
/// Each document type has a dedicated layout method. All text is
/// pre-resolved from DocumentModel to avoid runtime resource lookups
/// inside PDF lambdas (which cannot perform async/dynamic operations).
/// </summary>
public static partial class DocumentPdfGenerator
{
    // ═══════════════════════════════════════════════════════════════
    // TICKET RENDERING (58 mm / 80 mm thermal format)
    // ═══════════════════════════════════════════════════════════════

    /// <summary>
    /// Renders a ticket using the active ticket template selected from the
    /// template library / configurator. The default retail ticket renderer is
    /// preserved as-is, while optional research MVP templates provide
    /// educational comparison renderers.
    /// </summary>
    private static void BuildTicketDocument(IDocumentContainer container, DocumentModel model, string format)
    {
        // Only the exact string "58 mm" selects the narrow paper; any other value, including null
        // or an unexpected label, falls back to 80 mm.
        var widthMm = format == "58 mm" ? 58f : 80f;
        // Resolved once, before the page lambda runs, and read only by the template switch further
        // down; the draft branch never consults it.
        var templateId = model.Settings.GetTemplateForType(model.DocumentType);

        container.Page(page =>
        {
            // ContinuousSize fixes the width but lets the page height follow the content, so the
            // whole receipt becomes one long page instead of paginated sheets.
            page.ContinuousSize(widthMm, Unit.Millimetre);
            page.Margin(format == "58 mm" ? 2 : 4, Unit.Millimetre);
            page.PageColor(Colors.White);

            // Every other size in the renderers is an offset from this value; on 58 mm paper, for
            // example, fontSize + 3 gives 9.5 and fontSize - 1.5 gives 5.
            float fontSize = format == "58 mm" ? 6.5f : 7.5f;
            page.DefaultTextStyle(x => x.FontSize(fontSize).FontFamily(model.Settings.FontFamilyName, "Lato"));

            ApplyWatermarks(page, model);

            page.Content().Column(col =>
            {
                // If it is a draft invoice (unvalidated cart), print an explicit proforma header warning
                if (model.IsDraft)
                {
                    // Draft tickets bypass the template library entirely and always use this fixed
                    // layout, whatever template is configured.
                    col.Item().AlignCenter().Text(model.CompanyName).FontSize(fontSize + 2).Bold();
                    col.Item().AlignCenter().PaddingVertical(4).Text(model.T("PANIER NON VALIDÉ")).FontSize(fontSize + 2).Bold();

                    col.Item().Text(model.T("Date : {0:dd/MM/yyyy HH:mm}", model.Date));
                    col.Item().Text(model.T("Client : {0}", model.CustomerName));
                    col.Item().Text(model.T("Vendeur : {0}", model.Vendeur));
                    col.Item().PaddingVertical(3).LineHorizontal(0.5f);

                    foreach (var line in model.Lines)
                    {
                        // ShowEntire asks QuestPDF to keep each cart line's block together rather
                        // than splitting it.
                        col.Item().ShowEntire().Column(item =>
                        {
                            item.Item().Text(line.FullDesignation).Bold();
                            item.Item().Text(line.Reference).FontSize(fontSize - 0.5f);
                            if (!string.IsNullOrWhiteSpace(line.OptionsDisplay))
                                item.Item().Text(line.OptionsDisplay);
                            if (!string.IsNullOrWhiteSpace(line.SerialNumber))
                                item.Item().Text(line.SerialNumber);
                            item.Item().Row(row =>
                            {
                                // Quantity goes through Qty.Format, while prices use N0, so
                                // amounts print with no decimals and with group separators from
                                // the current culture.
                                row.RelativeItem(1).Text($"{Qty.Format(line.Quantite)} × {line.PrixUnitaireTTC:N0}");
                                row.AutoItem().Text($"{line.TotalTTC:N0} {AppConfig.Currency}");
                            });
                        });
                    }

                    col.Item().PaddingVertical(3).LineHorizontal(0.5f);
                    // The discount row is printed only when the discount is strictly positive;
                    // zero or negative values are omitted.
                    if (model.RemiseGlobale > 0) col.Item().Text(model.T("Remise globale : {0:N0} {1}", model.RemiseGlobale, AppConfig.Currency));
                    col.Item().Text(model.T("Total HT : {0:N0} {1}", model.TotalHT, AppConfig.Currency));
                    col.Item().Text(model.T("TVA : {0:N0} {1}", model.TotalTVA, AppConfig.Currency));
                    col.Item().Text(model.T("Total TTC : {0:N0} {1}", model.TotalTTC, AppConfig.Currency)).Bold().FontSize(fontSize + 2);
                    col.Item().PaddingTop(5).Text(model.T("NON ENCAISSÉ — NE CONSTITUE PAS UNE PREUVE DE PAIEMENT")).Bold();
                    // Leaves the column lambda so the template switch below is not reached and
                    // draft content is never mixed with a finished ticket.
                    return;
                }

                // Matching uses exact, case-sensitive display names. Any other id, including an
                // empty or renamed one, falls to RenderTicketStandard, which also receives the id
                // itself.
                switch (templateId)
                {
                    case "Boutique (Style MyKomela)":
                        RenderTicketBoutique(col, model, fontSize, format);
                        break;
                    case "Moderne avec code-barres":
                        RenderTicketModerneBarcode(col, model, fontSize, format);
                        break;
                    case "Épuré / Reçu de caisse":
                        RenderTicketMinimaliste(col, model, fontSize, format);
                        break;
                    case "Fidélité & Avis client":
                        RenderTicketFideliteAvis(col, model, fontSize, format);
                        break;
                    case "Reçu FNE":
                        RenderTicketRecuFne(col, model, fontSize, format);
                        break;
                    default:
                        RenderTicketStandard(col, model, fontSize, format, templateId);
                        break;
                }
            });
        });
    }

    /// <summary>
    /// Renders the boutique-style ticket in this order: optional logo, company header, ticket
    /// metadata, a line table with lettered VAT codes, totals and payment rows, a tax breakdown per
    /// rate, and the thank-you message.
    /// </summary>
    private static void RenderTicketBoutique(
        ColumnDescriptor col, DocumentModel model, float fontSize, string format)
    {
        // 1. Logo (if exists)
        if (AppConfig.HasLogo && File.Exists(model.LogoPath))
        {
            // A logo is drawn only when configuration says one exists and the file is present. Any
            // exception thrown while adding it is swallowed, so the ticket still prints without
            // the image.
            try
            {
                col.Item().AlignCenter()
                   .Height(format == "58 mm" ? 24f : 32f)
                   .Image(model.LogoPath)
                   .FitArea();
            }
            catch { /* ignore logo errors on print */ }
        }

        // 2. Header info
        col.Item().PaddingTop(2).AlignCenter().Text(model.CompanyName.ToUpperInvariant()).FontSize(fontSize + 3).Bold();
        col.Item().AlignCenter().Text(model.T("Siège principal")).Bold().FontSize(fontSize + 0.5f);
        if (!string.IsNullOrWhiteSpace(model.Adresse))
            col.Item().AlignCenter().Text(model.Adresse).FontSize(fontSize - 0.5f);
        if (!string.IsNullOrWhiteSpace(model.Telephone))
            col.Item().AlignCenter().Text(model.T("Tél : {0}", model.Telephone)).FontSize(fontSize - 0.5f);
        // One line carries both identifiers and is printed when either is present, so the missing
        // one appears as an empty placeholder.
        if (!string.IsNullOrWhiteSpace(model.Rccm) || !string.IsNullOrWhiteSpace(model.Ncc))
            col.Item().AlignCenter().Text(model.T("RCCM: {0} / NCC: {1}", model.Rccm, model.Ncc)).FontSize(fontSize - 1.5f);

        // 3. Metadata
        col.Item().PaddingVertical(4); // dash line logical format fallback
        col.Item().Text(model.T("Ticket n°{0} du {1:dd/MM/yyyy-HH:mm}", model.Numero, model.Date)).FontSize(fontSize);
        col.Item().Text(model.T("CAISSE : {0}", model.Vendeur.ToUpperInvariant())).FontSize(fontSize);
        // A blank customer name is replaced by the translated cash-customer label; otherwise the
        // name is upper-cased to match the other header rows.
        string clientLabel = string.IsNullOrWhiteSpace(model.CustomerName) ? model.T("CLIENT COMPTANT") : model.CustomerName.ToUpperInvariant();
        col.Item().Text(clientLabel).FontSize(fontSize);

        col.Item().PaddingVertical(3);

        // 4. Line items table
        // Calculate unique float VAT rates for mapping codes A, B, C...
        var uniqueRates = model.Lines.Select(l => l.TauxTva).Distinct().OrderBy(t => t).ToList();
        // Rates are deduplicated and sorted ascending, and a rate's index becomes its letter. For
        // example, rates 0, 9 and 18 become A, B and C. With no lines, 18 is added so the tax
        // table still prints one row, "A 18%", with zero amounts.
        if (uniqueRates.Count == 0) uniqueRates.Add(18m);

        col.Item().Row(r =>
        {
            r.RelativeItem().Text(model.T("DÉSIGNATION")).Bold();
            // The TVA and MONTANT column widths here must match the widths used in the item rows
            // below, or the headers will not sit over their values.
            r.ConstantItem(format == "58 mm" ? 18f : 22f).AlignCenter().Text(model.T("TVA")).Bold();
            r.ConstantItem(format == "58 mm" ? 25f : 30f).AlignRight().Text(model.T("MONTANT")).Bold();
        });
        col.Item().PaddingTop(1).PaddingBottom(3).LineHorizontal(0.5f).LineColor(Colors.Black);

        foreach (var l in model.Lines)
        {
            // The rate always appears in uniqueRates because that list was built from these same
            // lines, so the index is never -1. The +1 here and -1 below cancel, giving 'A' for the
            // lowest rate.
            int codeTva = uniqueRates.IndexOf(l.TauxTva) + 1; // A=1, B=2...
            col.Item().PaddingVertical(1.5f).Row(r =>
            {
                r.RelativeItem().Text(l.FullDesignation).FontSize(fontSize);
                r.ConstantItem(format == "58 mm" ? 18f : 22f).AlignCenter().Text(((char)('A' + codeTva - 1)).ToString()).FontSize(fontSize);
                r.ConstantItem(format == "58 mm" ? 25f : 30f).AlignRight().Text($"{l.TotalTTC:N0} {AppConfig.Currency}").FontSize(fontSize);
            });
        }

        col.Item().PaddingVertical(4);

        // 5. Summaries & Totals
        decimal totalArticles = model.Lines.Sum(l => l.Quantite);
        col.Item().Row(r =>
        {
            // The amount to pay, the TTC row and the payment-mode row all show model.TotalTTC;
            // only change and remaining balance use their own fields.
            r.RelativeItem().Text(model.T("Total à payer")).FontSize(fontSize + 1.5f).Bold();
            r.AutoItem().Text($"{model.TotalTTC:N0} {AppConfig.Currency}").FontSize(fontSize + 1.5f).Bold();
        });
        col.Item().PaddingVertical(1); // Dot-line simulate

        col.Item().Row(r =>
        {
            r.RelativeItem().Text(model.T("Total TTC")).FontSize(fontSize);
            r.AutoItem().Text($"{model.TotalTTC:N0} {AppConfig.Currency}").FontSize(fontSize);
        });

        col.Item().PaddingVertical(2);

        col.Item().Row(r =>
        {
            // The payment mode value is itself passed through T before being inserted, so a stored
            // mode key is shown in translated form.
            r.RelativeItem().Text(model.T("Mode de règlement ({0})", model.T(model.ModePaiement))).FontSize(fontSize);
            r.AutoItem().Text($"{model.TotalTTC:N0} {AppConfig.Currency}").FontSize(fontSize);
        });

        // Change and remaining-balance rows appear only for strictly positive amounts.
        if (model.MonnaieRendue > 0)
        {
            col.Item().Row(r =>
            {
                r.RelativeItem().Text(model.T("Monnaie rendue")).FontSize(fontSize);
                r.AutoItem().Text($"{model.MonnaieRendue:N0} {AppConfig.Currency}").FontSize(fontSize);
            });
        }
        if (model.ResteAPayer > 0)
        {
            col.Item().Row(r =>
            {
                r.RelativeItem().Text(model.T("Reste à payer")).FontSize(fontSize).Bold();
                r.AutoItem().Text($"{model.ResteAPayer:N0} {AppConfig.Currency}").FontSize(fontSize).Bold();
            });
        }

        // 6. Tax Table (Code TVA / Base HT / Montant TVA / General TTC)
        col.Item().PaddingTop(8);
        col.Item().Row(r =>
        {
            r.RelativeItem().Text(model.T("Code TVA")).FontSize(fontSize - 0.5f).Bold();
            r.RelativeItem().AlignRight().Text(model.T("Base H.T")).FontSize(fontSize - 0.5f).Bold();
            r.RelativeItem().AlignRight().Text(model.T("Montant TVA")).FontSize(fontSize - 0.5f).Bold();
            r.RelativeItem().AlignRight().Text(model.T("Total T.T.C")).FontSize(fontSize - 0.5f).Bold();
        });

        for (int i = 0; i < uniqueRates.Count; i++)
        {
            var rate = uniqueRates[i];
            // Each rate's group sums stored HT and TTC line totals, and the VAT is derived as
            // their difference. For example, two 18% lines with HT 1000 and 500 and TTC 1180 and
            // 590 give base 1500, TTC 1770 and VAT 270.
            var group = model.Lines.Where(l => l.TauxTva == rate).ToList();
            decimal baseHt = group.Sum(l => l.TotalHT);
            decimal totTtc = group.Sum(l => l.TotalTTC);
            decimal totTva = totTtc - baseHt;
            int code = i + 1;

            col.Item().PaddingTop(1).Row(r =>
            {
                // The format 0.## drops trailing zeros, so 18 prints as "18%" and 5.5 as "5.5%",
                // using the culture's decimal separator.
                r.RelativeItem().Text($"{(char)('A' + code - 1)} {rate:0.##}%").FontSize(fontSize - 0.5f);
                r.RelativeItem().AlignRight().Text($"{baseHt:N0}").FontSize(fontSize - 0.5f);
                r.RelativeItem().AlignRight().Text($"{totTva:N0}").FontSize(fontSize - 0.5f);
                r.RelativeItem().AlignRight().Text($"{totTtc:N0}").FontSize(fontSize - 0.5f);
            });
        }

        // 7. Footer message
        col.Item().PaddingTop(6).AlignCenter().Text(model.ThankYouMessageText).Italic().FontSize(fontSize - 0.5f);

        // Add bottom spacing to ensure perforation line separator
        col.Item().Height(8);
    }

    /// <summary>
    /// Renders a compact ticket with a centred company name, labelled header rows, numbered items
    /// joined to their amounts by dotted leaders, totals in the same style, a thank-you line, a
    /// simulated barcode with the ticket number, and an optional website.
    /// </summary>
    private static void RenderTicketModerneBarcode(
        ColumnDescriptor col, DocumentModel model, float fontSize, string format)
    {
        
            // 0. Header : Nom de l'entreprise centre
            col.Item().AlignCenter().Text(model.CompanyName).FontSize(fontSize + 3.5f).Bold();
            col.Item().PaddingVertical(2);

            // 1. Informations d'en-tête client/ticket
            col.Item().Row(r =>
            {
                r.AutoItem().Text(model.T("Ticket :"));
                r.RelativeItem().PaddingLeft(4).Text(model.Numero).Bold();
            });
            col.Item().Row(r =>
            {
                r.AutoItem().Text(model.T("Responsable :"));
                r.RelativeItem().PaddingLeft(4).Text(model.Vendeur);
            });
            // The date includes seconds and is formatted directly rather than through T, so its
            // pattern does not change with translations.
            col.Item().Text($"{model.Date:dd/MM/yyyy HH:mm:ss}").FontSize(fontSize - 0.5f);
            if (!string.IsNullOrWhiteSpace(model.Adresse))
                col.Item().Text(model.Adresse).FontSize(fontSize - 0.5f);
            col.Item().Row(r =>
            {
                r.AutoItem().Text(model.T("Client :"));
                // A blank customer name falls back to the translated cash-customer label, in mixed
                // case, unlike the upper-case boutique layout.
                r.RelativeItem().PaddingLeft(4).Text(string.IsNullOrWhiteSpace(model.CustomerName) ? model.T("Client comptant") : model.CustomerName);
            });

            col.Item().PaddingVertical(4).LineHorizontal(0.5f).LineColor(Colors.Grey.Medium);

            // 2. Liste des articles pointillée
            for (int i = 0; i < model.Lines.Count; i++)
            {
                var l = model.Lines[i];
                // Items are numbered from 1 and show the formatted quantity in parentheses after
                // the designation.
                col.Item().Text($"{i + 1}. {l.FullDesignation} (x{Qty.Format(l.Quantite)})").FontSize(fontSize);
                // Pointillé
                col.Item().Row(r =>
                {
                    r.AutoItem().Text(model.T("   Prix"));
                    // A fixed run of grey dots in the flexible middle column acts as a leader
                    // between label and amount. AlignBottom keeps the dots on the text baseline.
                    r.RelativeItem().AlignBottom().PaddingHorizontal(2).Text("....................................................")
                        .FontColor(Colors.Grey.Lighten1);
                    // The amount on the "Prix" row is the line's TotalTTC, the
                    // quantity-times-price total, not the unit price.
                    r.AutoItem().Text($"{l.TotalTTC:N0} {AppConfig.Currency}").Bold();
                });
            }

            col.Item().PaddingVertical(3).LineHorizontal(0.5f).LineColor(Colors.Grey.Medium);

            // 3. Totaux pointillés
            col.Item().Row(r =>
            {
                r.AutoItem().Text(model.T("Total"));
                r.RelativeItem().AlignBottom().PaddingHorizontal(2).Text("....................................................")
                    .FontColor(Colors.Grey.Lighten1);
                r.AutoItem().Text($"{model.TotalTTC:N0} {AppConfig.Currency}").Bold().FontSize(fontSize + 1.5f);
            });

            col.Item().Row(r =>
            {
                r.AutoItem().Text(model.T("Mode ({0})", model.T(model.ModePaiement)));
                r.RelativeItem().AlignBottom().PaddingHorizontal(2).Text("....................................................")
                    .FontColor(Colors.Grey.Lighten1);
                // The payment-mode row repeats the full TotalTTC; this layout prints neither
                // change nor remaining balance.
                r.AutoItem().Text($"{model.TotalTTC:N0} {AppConfig.Currency}");
            });

            col.Item().PaddingTop(6).AlignCenter().Text(model.T("MERCI POUR VOS ACHATS !")).Bold().FontSize(fontSize + 0.5f);

            // 5. Code-barres Factice simulé par carreaux pseudo aléatoire basé sur le Numéro (image fallback)
            RenderSimulatedBarcode(col, model.Numero, format);

            // The human-readable ticket number sits under the barcode that RenderSimulatedBarcode
            // drew from the same number.
            col.Item().PaddingTop(2).AlignCenter().Text(model.Numero).FontSize(fontSize - 0.5f);

            // The website line is printed only when non-blank, and surrounding whitespace is
            // trimmed first.
            if (!string.IsNullOrWhiteSpace(model.SiteWeb))
            {
                col.Item().PaddingTop(3).AlignCenter().Text(model.SiteWeb.Trim()).FontSize(fontSize - 1f);
            }

            // Espacement final
            col.Item().Height(8);
    }
}
