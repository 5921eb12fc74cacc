/*
 * Builds one PDF for a DocumentModel with QuestPDF and writes it to the given path, in a layout
 * whose page header is a black band across the full width. The paper format picks the page size
 * and base font size, and the settings' template combined with the format decides which body
 * blocks appear and which of four item layouts is drawn. The header holds the logo or company
 * name, the document title, the number and a status badge. The content column then stacks the
 * agent title, client and seller details, items, totals, payment details, notes, legal terms,
 * signatures and traceability data. The footer holds an optional QR code, the footer text and page
 * numbering. Local helper functions capture the model, format and base font size, so rows they
 * build line up with the rows built inline.
 */
using System;
using System.IO;
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Services.Documents;

public static partial class DocumentPdfGenerator
{

    /// <summary>
    /// Composes the whole document in one Document.Create call and saves it to filePath; nothing is
    /// returned. Settings, Items and the other members read below are dereferenced directly. Items
    /// is enumerated several times (grouping, sums, Any, table loops), so it has to be a collection
    /// that can be enumerated again.
    /// </summary>
    public static void BuildBandeauNoirDocument(DocumentModel model, string filePath)
    {
        // Forcer la langue de l'application pour cette génération
        Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.SetLanguage(model.Settings.Language, persist: false, notifyChanged: false);

        // Formats are matched by exact text ("58 mm", "80 mm", "A5", "A6"). Any other value, null
        // included, falls to the A4 default in the switch below and keeps the 10.5 pt default
        // font.
        var format = model.PaperFormat;
        var template = model.Settings.DocumentTemplate;

        // Thermal widths are millimetres converted to points (1 in = 25.4 mm = 72 pt). 58 mm ≈
        // 164.4 pt, rounded up to 165, and 80 mm ≈ 226.8 pt, rounded up to 227. A height of 1000
        // pt is about 353 mm. A longer ticket spills onto another page, and that page repeats the
        // header and footer.
        var pageSize = format switch
        {
            "58 mm" => new PageSize(165f, 1000f), // Hauteur 1000 pour le défilement thermique
            "80 mm" => new PageSize(227f, 1000f),
            "A5"    => PageSizes.A5,
            "A6"    => PageSizes.A6,
            _       => PageSizes.A4                // A4 par défaut
        };

        // Only 58 mm and A6 lower the base size to 9.5 pt. 80 mm and A5 set 10.5 pt explicitly,
        // which is the same as the default, and A4 or an unknown format keeps that default. Every
        // other size below is an offset from this value, for example baseFontSize - 0.5f gives 9
        // pt on a 58 mm ticket.
        float baseFontSize = 10.5f;
        if (format == "58 mm") baseFontSize = 9.5f;
        else if (format == "80 mm") baseFontSize = 10.5f;
        else if (format == "A6") baseFontSize = 9.5f;
        else if (format == "A5") baseFontSize = 10.5f;

        // The single page descriptor below is laid out across as many physical pages as the
        // content needs. The file is produced only when GeneratePdf runs at the end of this chain.
        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(pageSize);
                // With no page margin, the black header background reaches the page edges. Header,
                // content and footer each apply 24 pt of horizontal padding, so their text columns
                // start and end at the same x positions.
                page.Margin(0); // Zero margin, padding is applied on header/content/footer explicitly
                page.PageColor(Colors.White);
                // The second argument to FontFamily is a fallback family, which QuestPDF uses for
                // glyphs that the configured family lacks, such as Arabic when the language is set
                // to العربية.
                page.DefaultTextStyle(x => x.FontSize(baseFontSize)
                    .FontFamily(model.Settings.FontFamilyName, "Lato")
                );

                // Watermarks are attached to the same page descriptor before the header, content
                // and footer are defined.
                ApplyWatermarks(page, model);

                // QuestPDF repeats the header on every page, so a multi-page document shows the
                // black band, title and badge at the top of each one.
                page.Header().Element(header =>
                {
                    // The row is split 3:2 in relative units. On A4 (595 pt wide, minus 2 × 24 pt
                    // padding = 547 pt), the logo column gets about 328 pt and the title column
                    // about 219 pt.
                    header
                        .Background(Colors.Black)
                        .PaddingHorizontal(24)
                        .PaddingVertical(18)
                        .Row(row =>
                        {
                            // Gauche : Logo + Slogan
                            row.RelativeItem(3).Column(col =>
                            {
                                // All three checks must pass before a logo is tried: the app-level
                                // flag, a non-blank path and an existing file. If any one fails,
                                // the else branch prints the company name in upper case instead.
                                if (AppConfig.HasLogo && !string.IsNullOrWhiteSpace(model.LogoPath) && File.Exists(model.LogoPath))
                                {
                                    // If building the image element throws while the document is
                                    // being composed (for example an unreadable file), the catch
                                    // writes the same upper-case company name as the else branch,
                                    // so the left column never ends up empty.
                                    try
                                    {
                                        col.Item().Row(r => {
                                            // The white rounded box lets a logo with dark or
                                            // transparent areas stay visible on the black band.
                                            // The height is fixed at 38 pt, and FitArea scales the
                                            // image to fit that box without distorting it.
                                            r.AutoItem().Background(Colors.White)
                                                       .CornerRadius(4)
                                                       .Padding(4)
                                                       .Height(38f)
                                                       .Image(model.LogoPath)
                                                       .FitArea();
                                        });
                                    }
                                    catch
                                    {
                                        col.Item().Text(model.CompanyName.ToUpperInvariant()).Bold().FontSize(16).FontColor(Colors.White);
                                    }
                                }
                                else
                                {
                                    col.Item().Text(model.CompanyName.ToUpperInvariant()).Bold().FontSize(16).FontColor(Colors.White);
                                }

                                // The business sector from the model wins when it is non-blank.
                                // Otherwise a translated default line is shown, in the same small
                                // italic grey style.
                                var slogan = !string.IsNullOrWhiteSpace(model.SecteurActivite) 
                                    ? model.SecteurActivite 
                                    : model.T("Solutions Informatiques & High-Tech");
                                col.Item().PaddingTop(4).Text(slogan).Italic().FontSize(8.5f).FontColor(Colors.Grey.Lighten2);
                            });

                            // Droite : Titre du document, Numéro & Badge de statut
                            row.RelativeItem(2).AlignRight().Column(col =>
                            {
                                // A proforma always shows the proforma title, whatever
                                // DocumentType holds. For other documents the translated type is
                                // upper-cased with invariant rules, so the result doesn't depend
                                // on the thread culture.
                                var docTitle = model.IsProforma ? model.T("FACTURE PROFORMA") : model.T(model.DocumentType).ToUpperInvariant();
                                col.Item().Text(docTitle).Bold().FontSize(22).FontColor(Colors.White);

                                // The number is passed as a format argument to T, so the
                                // translated pattern controls where the number appears, and the
                                // number itself is never translated.
                                col.Item().PaddingTop(2)
                                    .Text(model.T("N° {0}", model.Numero))
                                    .FontSize(9.5f).FontColor(Colors.Grey.Lighten3);

                                // Badge de statut (ex : PAYÉE en vert)
                                string badgeText;
                                string badgeBg;

                                // The badge is picked by the first matching condition in this
                                // chain, so the order sets priority. A cancelled document that is
                                // also paid shows ANNULÉE, and a draft proforma shows BROUILLON.
                                // Type-based badges are reached only when no status flag or
                                // payment rule matched.
                                if (model.IsCancelled)
                                {
                                    badgeText = model.T("ANNULÉE");
                                    badgeBg = "#DC2626"; // Rouge
                                }
                                else if (model.IsDraft)
                                {
                                    badgeText = model.T("BROUILLON");
                                    badgeBg = "#64748B"; // Gris slate
                                }
                                else if (model.IsProforma)
                                {
                                    badgeText = model.T("PROFORMA");
                                    badgeBg = "#7C3AED"; // Violet
                                }
                                else if (model.IsPaid || (model.TotalTTC > 0 && model.ResteAPayer <= 0 && model.MontantRecu >= model.TotalTTC))
                                {
                                    // Paid means IsPaid is set, or all three amount checks hold.
                                    // For example, TotalTTC 10,000 with MontantRecu 10,000 and
                                    // ResteAPayer 0 gives PAYÉE. A TotalTTC of 0 never passes the
                                    // amount rule, so a zero-value document needs IsPaid to get
                                    // this badge.
                                    badgeText = model.T("PAYÉE");
                                    badgeBg = "#16A34A"; // Vert
                                }
                                else if (model.MontantRecu > 0 && model.ResteAPayer > 0)
                                {
                                    // Needs both a positive amount received and a positive
                                    // balance. For example, TotalTTC 10,000, MontantRecu 4,000 and
                                    // ResteAPayer 6,000 fall here, while MontantRecu 0 with
                                    // ResteAPayer 10,000 drops through to the type-based badges.
                                    badgeText = model.T("PARTIELLEMENT PAYÉE");
                                    badgeBg = "#D97706"; // Orange
                                }
                                else if (model.DocumentType == DocumentTypes.Devis)
                                {
                                    // Devis, delivery note and order share the same blue
                                    // background and differ only in their label. Each is compared
                                    // against the shared DocumentTypes constants, so the
                                    // comparison is exact and case-sensitive.
                                    badgeText = model.T("DEVIS");
                                    badgeBg = "#2563EB"; // Bleu
                                }
                                else if (model.DocumentType == DocumentTypes.BonLivraison)
                                {
                                    badgeText = model.T("LIVRAISON");
                                    badgeBg = "#2563EB"; // Bleu
                                }
                                else if (model.DocumentType == DocumentTypes.BonCommande)
                                {
                                    badgeText = model.T("COMMANDE");
                                    badgeBg = "#2563EB"; // Bleu
                                }
                                else if (model.DocumentType == DocumentTypes.Avoir)
                                {
                                    badgeText = model.T("AVOIR");
                                    badgeBg = "#EA580C"; // Orange foncé
                                }
                                else
                                {
                                    // The last resort uses Statut when it isn't null, translated
                                    // and upper-cased. A null Statut shows the translated VALIDÉ
                                    // label. Both cases use the green background.
                                    badgeText = (model.Statut != null ? model.T(model.Statut).ToUpperInvariant() : model.T("VALIDÉ"));
                                    badgeBg = "#16A34A"; // Vert
                                }

                                // Wrapping the badge in a Row with an AutoItem makes the coloured
                                // background hug the text. A plain column item would stretch the
                                // background across the whole right column.
                                col.Item().PaddingTop(6).Row(r =>
                                {
                                    r.AutoItem().Background(Color.FromHex(badgeBg))
                                                .CornerRadius(4)
                                                .PaddingHorizontal(10)
                                                .PaddingVertical(3)
                                                .Text(badgeText)
                                                .Bold()
                                                .FontSize(8.5f)
                                                .FontColor(Colors.White);
                                });
                            });
                        });
                });




                // The content column takes the remaining page height between header and footer.
                // Its 24 pt horizontal padding matches the header band, so labels line up with the
                // company name above.
                page.Content().PaddingHorizontal(24).PaddingVertical(14).Column(col =>
                {

                    // ══════════════════════════════════════════════════════
                    // CORPS DU DOCUMENT
                    // ══════════════════════════════════════════════════════

                    bool hasBilling = !(template == DocumentTemplates.BonLivraison ||
                                     (template == DocumentTemplates.Recapitulatif && format == "58 mm"));
                    // hasBilling drops the client block for delivery notes and for the 58 mm
                    // recap. hasPayment drops payment for delivery notes, but on the 58 mm recap
                    // it keeps payment whenever ModePaiement is non-blank. For example, a 58 mm
                    // recap paid in cash keeps payment but loses the client rows.
                    bool hasPayment = !(template == DocumentTemplates.BonLivraison ||
                                     (template == DocumentTemplates.Recapitulatif && format == "58 mm" && string.IsNullOrWhiteSpace(model.ModePaiement)));
                    // Notes need a non-blank Description and are suppressed by the same two
                    // template cases as the client block. With a blank Description, nothing is
                    // shown for any template.
                    bool hasNotes = !string.IsNullOrWhiteSpace(model.Description) &&
                                     !(template == DocumentTemplates.BonLivraison || (template == DocumentTemplates.Recapitulatif && format == "58 mm"));

                    // Formatage de la date en ligne complète
                    var cultureName = model.Settings.Language == "English" ? "en-US" : 
                                      model.Settings.Language == "العربية" ? "ar-SA" : "fr-FR";
                    // English maps to en-US, العربية to ar-SA, and any other language (French
                    // included) to fr-FR. GetCultureInfo returns a cached read-only culture, so
                    // repeated generations don't build new culture objects.
                    var culture = System.Globalization.CultureInfo.GetCultureInfo(cultureName);
                    // The "D" standard pattern writes the long date, with weekday and month names
                    // in the chosen culture. Only this date uses that culture. Amounts formatted
                    // with N0 in interpolated strings below follow the thread's current culture
                    // instead.
                    string dateLongue = model.Date.ToString("D", culture);

                    // Helper pour les lignes des tableaux de totaux
                    void WriteTotalLine(RowDescriptor r)
                    {
                        // Builds the column header row of the 58 mm ticket. Its fixed widths (18,
                        // 36 and 10 pt on 58 mm) match the quantity, amount and VAT-code cells of
                        // each item row. The empty last cell keeps the header aligned above the
                        // code column.
                        r.RelativeItem().Text(model.T("Article")).FontSize(baseFontSize);
                        r.AutoItem().Width(format == "58 mm" ? 18f : 24f).AlignRight().Text(model.T("Qté")).FontSize(baseFontSize);
                        r.AutoItem().Width(format == "58 mm" ? 36f : 50f).AlignRight().Text(model.T("Prix")).FontSize(baseFontSize);
                        r.AutoItem().Width(format == "58 mm" ? 10f : 14f).AlignRight().Text(""); // placeholder pour l'alignement de "T"
                    }

                    // Pre-calcul des résumés par taux de TVA pour le pied de page / récapitulatif
                    var tvaGroups = model.Items.GroupBy(l => l.TauxTva).ToList();
                    // Lines are grouped by VAT rate. ToList lets Count and indexing be used later
                    // without regrouping. totalArticles adds up quantities, not line counts, so
                    // quantities 2, 3 and 0.5 give 5.5.
                    decimal totalArticles = model.Items.Sum(l => l.Quantite);
                    // The hybrid case needs IFU mode on, a VAT mode of HorsTaxe or Mixte, and at
                    // least one line at a 0 rate. It only controls whether the net-without-taxes
                    // line appears on the 58 mm recap.
                    bool isHybrid = model.Settings.IfuMode == IfuModes.Enabled && 
                                   (model.Settings.VatMode == VatModes.HorsTaxe || model.Settings.VatMode == VatModes.Mixte) && 
                                   model.Items.Any(l => l.TauxTva == 0);

                    void WriteRecapLine(RowDescriptor r)
                    {
                        // The label takes its natural width and the count fills the rest of the
                        // row right-aligned, half a point larger than the base size and bold.
                        r.AutoItem().Text(model.T("Nombre d'articles")).FontSize(baseFontSize + 0.5f);
                        r.RelativeItem().AlignRight().Text($"{totalArticles}").FontSize(baseFontSize + 0.5f).Bold();
                    }

                    void WriteNetSansTaxesLine(RowDescriptor r)
                    {
                        // The label takes its natural width, so the translated text stays on one
                        // line.
                        r.AutoItem().Text(model.T("Net sans taxes")).FontSize(baseFontSize);
                        // N0 rounds to whole units and adds group separators. For example,
                        // 12,345.6 prints as 12,346 under en-US and with spaces as separators
                        // under fr-FR, depending on the thread's culture.
                        r.RelativeItem().AlignRight().Text($"{model.TotalHT:N0}").FontSize(baseFontSize);
                    }

                    void WriteTvaLigneLine(int code, decimal rate, decimal baseHt, decimal totTva, decimal totTtc)
                    {
                        // Unlike the other helpers, this one appends its own row to the outer
                        // content column, so rows appear in the order the method is called. The
                        // code column is fixed-width and the four figures share the rest equally.
                        col.Item().PaddingHorizontal(4).Row(r =>
                        {
                            // The 12 pt (58 mm) or 16 pt code column matches the width used by the
                            // code header cells, so the codes sit under their heading.
                            r.AutoItem().Width(format == "58 mm" ? 12f : 16f).Text($"{code}").FontSize(baseFontSize - 0.5f).Bold();
                            r.RelativeItem().AlignRight().Text($"{baseHt:N0}").FontSize(baseFontSize - 0.5f);
                            // "0.#" drops a zero decimal and keeps at most one digit, so a rate of
                            // 18 prints "18" and 5.5 prints "5.5".
                            r.RelativeItem().AlignRight().Text($"{rate:0.#}").FontSize(baseFontSize - 0.5f);
                            r.RelativeItem().AlignRight().Text($"{totTva:N0}").FontSize(baseFontSize - 0.5f);
                            r.RelativeItem().AlignRight().Text($"{totTtc:N0}").FontSize(baseFontSize - 0.5f);
                        });
                    }

                    void WriteTtcLine(RowDescriptor r)
                    {
                        // The label carries the configured currency as a format argument. The
                        // amount is drawn half a point larger than the label (+2 against +1.5) to
                        // stand out.
                        r.AutoItem().Text(model.T("Total TTC en {0}", AppConfig.Currency)).FontSize(baseFontSize + 1.5f).Bold();
                        r.RelativeItem().AlignRight().Text($"{model.TotalTTC:N0}").FontSize(baseFontSize + 2).Bold();
                    }

                    void WriteInfosPaiementLine(RowDescriptor r)
                    {
                        r.AutoItem().Text(model.T("Règlement :   {0}", model.T(model.ModePaiement))).FontSize(baseFontSize + 0.5f).Italic();
                        decimal displayRecu = model.MontantRecu > 0 ? model.MontantRecu : model.TotalTTC;
                        r.RelativeItem().AlignRight().Text($"{displayRecu:N0}").FontSize(baseFontSize + 1).Bold();
                    }

                    void WriteMonnaieRendueLine(RowDescriptor r)
                    {
                        r.AutoItem().Text(model.T("Monnaie rendue :")).FontSize(baseFontSize);
                        r.RelativeItem().AlignRight().Text($"{model.MonnaieRendue:N0}").FontSize(baseFontSize);
                    }

                    void WriteResteAPayerLine(RowDescriptor r)
                    {
                        r.AutoItem().Text(model.T("Reste à payer :")).Bold();
                        r.RelativeItem().AlignRight().Text($"{model.ResteAPayer:N0}").Bold();
                    }

                    void WriteIfuHeaderLine(RowDescriptor r)
                    {
                        // The empty fixed-width first cell keeps the HT, rate, VAT and TTC
                        // headings above the same columns as the per-group rows of the IFU detail,
                        // whose first cell holds the VAT code.
                        r.AutoItem().Width(format == "58 mm" ? 12f : 16f).Text("").FontSize(baseFontSize - 0.5f);
                        r.RelativeItem().AlignRight().Text(model.T("HT")).FontSize(baseFontSize - 0.5f);
                        r.RelativeItem().AlignRight().Text(model.T("Taux")).FontSize(baseFontSize - 0.5f);
                        r.RelativeItem().AlignRight().Text(model.T("TVA")).FontSize(baseFontSize - 0.5f);
                        r.RelativeItem().AlignRight().Text(model.T("TTC")).FontSize(baseFontSize - 0.5f);
                    }

                    // ── 1. Logo (pour les modèles simples : Récapitulatif 58mm, Bon de livraison, Reçu) ──
                    bool showCentralLogo = AppConfig.HasLogo && !string.IsNullOrWhiteSpace(model.LogoPath) && File.Exists(model.LogoPath) &&
                                          (template == DocumentTemplates.BonLivraison || (template == DocumentTemplates.Recapitulatif && format == "58 mm"));

                    // The centred logo is shown only for the delivery-note template and the 58 mm
                    // recap, and it applies the same file checks as the header logo.
                    if (showCentralLogo)
                    {
                        try
                        {
                            // MaxHeight caps the logo at 60 pt and FitHeight scales it to that
                            // height. If the image fails, the empty catch leaves the block out and
                            // composition goes on.
                            col.Item().AlignCenter().MaxHeight(60).Image(model.LogoPath).FitHeight();
                        }
                        catch { }
                    }

                    // ── 2. En-tête : Titre de la boîte AGENT (Services/Vendeur) ──
                    var agentBadgeTitle = model.DocumentType == DocumentTypes.Devis ? model.T("BY") : model.T("AGENT");
                    // Devis documents show the translated BY heading and every other type shows
                    // AGENT. The fixed second line under it is not passed through T.
                    col.Item().Column(c =>
                    {
                        c.Item().AlignCenter().Text(agentBadgeTitle).Bold().FontSize(baseFontSize + 1.2f);
                        c.Item().PaddingTop(2).AlignCenter().Text($"GESTION PRO").FontSize(baseFontSize - 0.5f);
                    });

                    // A thin grey rule separates the agent heading from the client and seller
                    // rows.
                    col.Item().PaddingVertical(3).LineHorizontal(0.8f).LineColor(Colors.Grey.Lighten2);

                    // ── 3. Informations Client ──
                    if (hasBilling)
                    {
                        // Each client field becomes a label–value row only when it is non-blank,
                        // so missing data leaves no empty rows. The label takes its natural width
                        // and the value wraps inside the remaining width after a 4 pt gap.
                        if (!string.IsNullOrWhiteSpace(model.ClientNom))
                        {
                            col.Item().Row(r =>
                            {
                                r.AutoItem().Text($"{model.T("À l'Adresse de")} :").FontSize(baseFontSize).Bold();
                                r.RelativeItem().PaddingLeft(4).Text(model.ClientNom).FontSize(baseFontSize + 0.5f).Bold();
                            });
                        }

                        if (!string.IsNullOrWhiteSpace(model.ClientTelephone))
                        {
                            col.Item().Row(r =>
                            {
                                r.AutoItem().Text($"{model.T("N° de Téléphone")} :").FontSize(baseFontSize).Bold();
                                r.RelativeItem().PaddingLeft(4).Text(model.ClientTelephone).FontSize(baseFontSize);
                            });
                        }

                        if (!string.IsNullOrWhiteSpace(model.ClientVille))
                        {
                            col.Item().Row(r =>
                            {
                                r.AutoItem().Text($"{model.T("Location")} :").FontSize(baseFontSize).Bold();
                                r.RelativeItem().PaddingLeft(4).Text(model.ClientVille).FontSize(baseFontSize);
                            });
                        }

                        if (!string.IsNullOrWhiteSpace(model.ClientIfu))
                        {
                            col.Item().Row(r =>
                            {
                                r.AutoItem().Text($"{model.T("N° IFU Client")} :").FontSize(baseFontSize).Bold();
                                r.RelativeItem().PaddingLeft(4).Text(model.ClientIfu).FontSize(baseFontSize);
                            });
                        }
                    }

                    // ── 4. Pro-Forma Status ──
                    if (model.IsProforma)
                    {
                        // Proformas get an extra status row with the PRO-FORMA label 2 pt larger
                        // than the base size. The header badge already shows PROFORMA for the same
                        // flag.
                        col.Item().PaddingTop(2).Row(r =>
                        {
                            r.AutoItem().Text(model.T("Status")).FontSize(baseFontSize).Bold();
                            r.RelativeItem().PaddingLeft(4).Text(model.T("PRO-FORMA")).FontSize(baseFontSize + 2f).Bold();
                        });
                    }

                    // ── 5. Date (Aujourd'hui) ──
                    col.Item().PaddingTop(2).Row(r =>
                    {
                        // The date row is always printed. It uses the long culture-specific date
                        // built from model.Date above.
                        r.AutoItem().Text($"{model.T("Aujourd'hui")} :").FontSize(baseFontSize).Bold();
                        r.RelativeItem().PaddingLeft(4).Text(dateLongue).FontSize(baseFontSize);
                    });

                    // ── 6. Informations Entreprise (Vendeur) ──
                    if (!string.IsNullOrWhiteSpace(model.Settings.Ifu))
                    {
                        // The seller block is built from Settings fields, each printed only when
                        // non-blank, in a fixed order: IFU, RCCM, phone, email, website, address
                        // lines, city, state, postal code and country.
                        col.Item().Row(r =>
                        {
                            r.AutoItem().Text($"{model.T("N° IFU Assujetti")} :").FontSize(baseFontSize).Bold();
                            r.RelativeItem().PaddingLeft(4).Text(model.Settings.Ifu).FontSize(baseFontSize);
                        });
                    }

                    if (!string.IsNullOrWhiteSpace(model.Settings.Rccm))
                    {
                        col.Item().Row(r =>
                        {
                            r.AutoItem().Text($"{model.T("N° RCCM")} :").FontSize(baseFontSize).Bold();
                            r.RelativeItem().PaddingLeft(4).Text(model.Settings.Rccm).FontSize(baseFontSize);
                        });
                    }

                    if (!string.IsNullOrWhiteSpace(model.Settings.Telephone))
                    {
                        col.Item().Row(r =>
                        {
                            r.AutoItem().Text($"{model.T("Téléphone")} :").FontSize(baseFontSize).Bold();
                            r.RelativeItem().PaddingLeft(4).Text(model.Settings.Telephone).FontSize(baseFontSize);
                        });
                    }

                    if (!string.IsNullOrWhiteSpace(model.Settings.Email))
                    {
                        col.Item().Row(r =>
                        {
                            r.AutoItem().Text($"{model.T("Email")} :").FontSize(baseFontSize).Bold();
                            r.RelativeItem().PaddingLeft(4).Text(model.Settings.Email).FontSize(baseFontSize);
                        });
                    }

                    if (!string.IsNullOrWhiteSpace(model.Settings.Website))
                    {
                        col.Item().Row(r =>
                        {
                            r.AutoItem().Text($"{model.T("Site Web")} :").FontSize(baseFontSize).Bold();
                            r.RelativeItem().PaddingLeft(4).Text(model.Settings.Website).FontSize(baseFontSize);
                        });
                    }

                    if (!string.IsNullOrWhiteSpace(model.Settings.Address1))
                    {
                        col.Item().Row(r =>
                        {
                            r.AutoItem().Text($"{model.T("Adresse")} :").FontSize(baseFontSize).Bold();
                            r.RelativeItem().PaddingLeft(4).Text(model.Settings.Address1).FontSize(baseFontSize);
                        });
                    }
                    // The address rows follow the same pattern as the rows above. A blank field
                    // leaves no row, so a seller without a second address line moves straight on
                    // to the city.
                    if (!string.IsNullOrWhiteSpace(model.Settings.Address2))
                    {
                        col.Item().Row(r =>
                        {
                            r.AutoItem().Text($"{model.T("Adresse 2")} :").FontSize(baseFontSize).Bold();
                            r.RelativeItem().PaddingLeft(4).Text(model.Settings.Address2).FontSize(baseFontSize);
                        });
                    }
                    if (!string.IsNullOrWhiteSpace(model.Settings.City))
                    {
                        col.Item().Row(r =>
                        {
                            r.AutoItem().Text($"{model.T("Ville")} :").FontSize(baseFontSize).Bold();
                            r.RelativeItem().PaddingLeft(4).Text(model.Settings.City).FontSize(baseFontSize);
                        });
                    }
                    if (!string.IsNullOrWhiteSpace(model.Settings.State))
                    {
                        col.Item().Row(r =>
                        {
                            r.AutoItem().Text($"{model.T("État")} :").FontSize(baseFontSize).Bold();
                            r.RelativeItem().PaddingLeft(4).Text(model.Settings.State).FontSize(baseFontSize);
                        });
                    }
                    if (!string.IsNullOrWhiteSpace(model.Settings.ZipCode))
                    {
                        col.Item().Row(r =>
                        {
                            r.AutoItem().Text($"{model.T("Code postal")} :").FontSize(baseFontSize).Bold();
                            r.RelativeItem().PaddingLeft(4).Text(model.Settings.ZipCode).FontSize(baseFontSize);
                        });
                    }
                    if (!string.IsNullOrWhiteSpace(model.Settings.Country))
                    {
                        col.Item().Row(r =>
                        {
                            r.AutoItem().Text($"{model.T("Pays")} :").FontSize(baseFontSize).Bold();
                            r.RelativeItem().PaddingLeft(4).Text(model.Settings.Country).FontSize(baseFontSize);
                        });
                    }





                    // ── 8. Tableau des Articles ──
                    if (format == "58 mm" && template == DocumentTemplates.Recapitulatif)
                    {
                        // Format ticket thermique 58 mm
                        col.Item().Row(WriteTotalLine);

                        // The 58 mm recap draws plain rows instead of a table: the header row from
                        // WriteTotalLine, then one row per item with a wrapping description column
                        // and three fixed-width columns.
                        foreach (var l in model.Items)
                        {
                            // The VAT code is printed on each ticket line so it can be matched
                            // with the code column of the VAT summary rows drawn later.
                            int codeTva = l.CodeTva;

                            // Ligne article (désignation, quantité, montant, code TVA)
                            col.Item().Row(r =>
                            {
                                r.RelativeItem().Column(cellCol =>
                                {
                                    cellCol.Item().Text(l.FullDesignation).FontSize(baseFontSize);
                                    // The unit price line appears only when quantity exceeds 1. A
                                    // quantity of 1 or a fractional 0.5 shows no unit price.
                                    // Options and serial number lines follow only when non-blank.
                                    if (l.Quantite > 1)
                                    {
                                        cellCol.Item().Text(model.T("  ({0:N0} l'unité)", l.PrixUnitaireTTC)).FontSize(baseFontSize - 1).FontColor(Colors.Grey.Darken2);
                                    }
                                    if (!string.IsNullOrWhiteSpace(l.OptionsDisplay))
                                    {
                                        cellCol.Item().Text("  + " + l.OptionsDisplay).FontSize(baseFontSize - 1).Italic();
                                    }
                                    if (!string.IsNullOrWhiteSpace(l.SerialNumber))
                                    {
                                        cellCol.Item().Text(model.T("  SN: {0}", l.SerialNumber)).FontSize(baseFontSize - 1).FontColor(Colors.Grey.Darken2);
                                    }
                                });
                                // The quantity text comes from Qty.Format. A null result prints as
                                // an empty cell rather than failing.
                                r.AutoItem().Width(format == "58 mm" ? 18f : 24f).AlignRight().Text(Qty.Format(l.Quantite) ?? "").Bold().FontSize(baseFontSize);
                                r.AutoItem().Width(format == "58 mm" ? 36f : 50f).AlignRight().Text($"{l.TotalTTC:N0}").FontSize(baseFontSize);
                                r.AutoItem().Width(format == "58 mm" ? 10f : 14f).AlignRight().Text($"{codeTva}").FontSize(baseFontSize);
                            });
                        }
                    }
                    else if (template == DocumentTemplates.BonLivraison)
                    {
                        // Format spécial Bon de Livraison (sans colonne prix)
                        col.Item().PaddingTop(16).Table(table =>
                        {
                            // The 1:6:2:2 ratio splits 11 parts, so the description gets 6/11 of
                            // the table width and each quantity column gets 2/11.
                            table.ColumnsDefinition(c =>
                            {
                                c.RelativeColumn(1);    // #
                                c.RelativeColumn(6);    // Désignation
                                c.RelativeColumn(2);    // Qté Commandée
                                c.RelativeColumn(2);    // Qté Reçue
                            });

                            table.Header(h =>
                            {
                                h.Cell().Element(e => e.Background(Colors.Grey.Lighten4).Padding(3).Text(model.T("N°")).Bold().FontSize(baseFontSize));
                                h.Cell().Element(e => e.Background(Colors.Grey.Lighten4).Padding(3).Text(model.T("Désignation")).Bold().FontSize(baseFontSize));
                                h.Cell().Element(e => e.Background(Colors.Grey.Lighten4).Padding(3).AlignRight().Text(model.T("Qté Commandée")).Bold().FontSize(baseFontSize));
                                h.Cell().Element(e => e.Background(Colors.Grey.Lighten4).Padding(3).AlignRight().Text(model.T("Qté Reçue")).Bold().FontSize(baseFontSize));
                            });

                            foreach (var l in model.Items)
                            {
                                // The first cell shows each line's NoItem value. Together with the
                                // header cell, this makes four cells per row for the four columns.
                                table.Cell().Element(e => e.BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3).Padding(3).Text($"{l.NoItem}").FontSize(baseFontSize));
                                table.Cell().Element(e => e.BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3).Padding(3).Element(cellCol =>
                                {
                                    cellCol.Column(c =>
                                    {
                                        c.Item().Text(l.FullDesignation).FontSize(baseFontSize);
                                        if (l.Quantite > 1)
                                        {
                                            c.Item().Text(model.T("  ({0:N0} l'unité)", l.PrixUnitaireTTC)).FontSize(baseFontSize - 1).FontColor(Colors.Grey.Darken2);
                                        }
                                        if (!string.IsNullOrWhiteSpace(l.OptionsDisplay))
                                        {
                                            c.Item().Text("  + " + l.OptionsDisplay).FontSize(baseFontSize - 1).Italic();
                                        }
                                        if (!string.IsNullOrWhiteSpace(l.SerialNumber))
                                        {
                                            c.Item().Text(model.T("  SN: {0}", l.SerialNumber)).FontSize(baseFontSize - 1).FontColor(Colors.Grey.Darken2);
                                        }
                                    });
                                }));
                                // "0.#" keeps at most one decimal, so 3 prints "3", 2.5 prints
                                // "2.5" and 1.24 prints "1.2", followed by the line's unit of
                                // measure.
                                table.Cell().Element(e => e.BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3).Padding(3).AlignRight().Text($"{l.Quantite:0.#} {l.UniteMesure}").FontSize(baseFontSize));
                                // The received-quantity cell is a fixed underline, left blank for
                                // a handwritten count on delivery.
                                table.Cell().Element(e => e.BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3).Padding(3).AlignRight().Text("____________").FontSize(baseFontSize));
                            }
                        });
                    }
                    else if (template == DocumentTemplates.Recu)
                    {
                        // Format spécial Reçu de Caisse
                        col.Item().PaddingTop(16).Table(table =>
                        {
                            // The receipt table has five columns in a 1:6:2:3:3 ratio. The unit
                            // price and amount columns are both wider than quantity, because they
                            // hold formatted currency values.
                            table.ColumnsDefinition(c =>
                            {
                                c.RelativeColumn(1);
                                c.RelativeColumn(6);
                                c.RelativeColumn(2);
                                c.RelativeColumn(3);
                                c.RelativeColumn(3);
                            });

                            table.Header(h =>
                            {
                                h.Cell().Element(e => e.Background(Colors.Grey.Lighten4).Padding(3).Text(model.T("N°")).Bold().FontSize(baseFontSize));
                                h.Cell().Element(e => e.Background(Colors.Grey.Lighten4).Padding(3).Text(model.T("Désignation")).Bold().FontSize(baseFontSize));
                                h.Cell().Element(e => e.Background(Colors.Grey.Lighten4).Padding(3).AlignRight().Text(model.T("Qté")).Bold().FontSize(baseFontSize));
                                h.Cell().Element(e => e.Background(Colors.Grey.Lighten4).Padding(3).AlignRight().Text(model.T("Prix Unit.")).Bold().FontSize(baseFontSize));
                                h.Cell().Element(e => e.Background(Colors.Grey.Lighten4).Padding(3).AlignRight().Text(model.T("Montant")).Bold().FontSize(baseFontSize));
                            });

                            foreach (var l in model.Items)
                            {
                                table.Cell().Element(e => e.BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3).Padding(3).Text($"{l.NoItem}").FontSize(baseFontSize));
                                table.Cell().Element(e => e.BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3).Padding(3).Element(cellCol =>
                                {
                                    cellCol.Column(c =>
                                    {
                                        c.Item().Text(l.FullDesignation).FontSize(baseFontSize);
                                        if (l.Quantite > 1)
                                        {
                                            c.Item().Text(model.T("  ({0:N0} l'unité)", l.PrixUnitaireTTC)).FontSize(baseFontSize - 1).FontColor(Colors.Grey.Darken2);
                                        }
                                        if (!string.IsNullOrWhiteSpace(l.OptionsDisplay))
                                        {
                                            c.Item().Text("  + " + l.OptionsDisplay).FontSize(baseFontSize - 1).Italic();
                                        }
                                        if (!string.IsNullOrWhiteSpace(l.SerialNumber))
                                        {
                                            c.Item().Text(model.T("  SN: {0}", l.SerialNumber)).FontSize(baseFontSize - 1).FontColor(Colors.Grey.Darken2);
                                        }
                                    });
                                }));
                                table.Cell().Element(e => e.BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3).Padding(3).AlignRight().Text($"{l.Quantite:0.#} {l.UniteMesure}").FontSize(baseFontSize));
                                // The receipt shows tax-inclusive figures, both the unit price TTC
                                // and the line total TTC, unlike the standard table, which shows
                                // HT unit prices.
                                table.Cell().Element(e => e.BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3).Padding(3).AlignRight().Text($"{l.PrixUnitaireTTC:N0}").FontSize(baseFontSize));
                                table.Cell().Element(e => e.BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3).Padding(3).AlignRight().Text($"{l.TotalTTC:N0}").FontSize(baseFontSize));
                            }
                        });
                    }
                    else
                    {
                        // Format standard A4/A5/A6
                        col.Item().PaddingTop(16).Table(table =>
                        {
                            // The standard table is used for every remaining template and format,
                            // including a 58 mm page whose template is neither the recap, the
                            // delivery note nor the receipt.
                            table.ColumnsDefinition(c =>
                            {
                                c.RelativeColumn(1);    // N°
                                c.RelativeColumn(6);    // Désignation
                                c.RelativeColumn(1.5f); // Qté
                                c.RelativeColumn(2.5f); // P.U. HT
                                c.RelativeColumn(1.5f); // TVA %
                                c.RelativeColumn(2.5f); // Total HT
                            });

                            table.Header(h =>
                            {
                                h.Cell().Element(e => e.Background(Colors.Grey.Lighten4).Padding(3).Text(model.T("N°")).Bold().FontSize(baseFontSize));
                                h.Cell().Element(e => e.Background(Colors.Grey.Lighten4).Padding(3).Text(model.T("Désignation")).Bold().FontSize(baseFontSize));
                                h.Cell().Element(e => e.Background(Colors.Grey.Lighten4).Padding(3).AlignRight().Text(model.T("Qté")).Bold().FontSize(baseFontSize));
                                h.Cell().Element(e => e.Background(Colors.Grey.Lighten4).Padding(3).AlignRight().Text(model.T("P.U. HT")).Bold().FontSize(baseFontSize));
                                h.Cell().Element(e => e.Background(Colors.Grey.Lighten4).Padding(3).AlignRight().Text(model.T("TVA %")).Bold().FontSize(baseFontSize));
                                
                                // The last column's heading depends on format and VAT mode. On 58
                                // mm it reads Total, under the Franchise VAT mode it reads Total
                                // TTC, and otherwise it reads Total HT. The values in the loop
                                // below follow the same choice.
                                var totalHtLabel = format == "58 mm" ? model.T("Total") : (model.Settings.VatMode == VatModes.Franchise ? model.T("Total TTC") : model.T("Total HT"));
                                h.Cell().Element(e => e.Background(Colors.Grey.Lighten4).Padding(3).AlignRight().Text(totalHtLabel).Bold().FontSize(baseFontSize));
                            });

                            foreach (var l in model.Items)
                            {
                                table.Cell().Element(e => e.BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3).Padding(3).Text($"{l.NoItem}").FontSize(baseFontSize));
                                table.Cell().Element(e => e.BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3).Padding(3).Element(cellCol =>
                                {
                                    cellCol.Column(c =>
                                    {
                                        c.Item().Text(l.FullDesignation).FontSize(baseFontSize);
                                        if (l.Quantite > 1)
                                        {
                                            c.Item().Text(model.T("  ({0:N0} l'unité)", l.PrixUnitaireHT)).FontSize(baseFontSize - 1).FontColor(Colors.Grey.Darken2);
                                        }
                                        if (!string.IsNullOrWhiteSpace(l.OptionsDisplay))
                                        {
                                            c.Item().Text("  + " + l.OptionsDisplay).FontSize(baseFontSize - 1).Italic();
                                        }
                                        if (!string.IsNullOrWhiteSpace(l.SerialNumber))
                                        {
                                            c.Item().Text(model.T("  SN: {0}", l.SerialNumber)).FontSize(baseFontSize - 1).FontColor(Colors.Grey.Darken2);
                                        }
                                    });
                                }));
                                table.Cell().Element(e => e.BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3).Padding(3).AlignRight().Text($"{l.Quantite:0.#} {l.UniteMesure}").FontSize(baseFontSize));
                                table.Cell().Element(e => e.BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3).Padding(3).AlignRight().Text($"{l.PrixUnitaireHT:N0}").FontSize(baseFontSize));
                                // The rate is printed with up to one decimal, followed by the
                                // model's Symbol, so a rate of 18 reads as 18 then the symbol.
                                table.Cell().Element(e => e.BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3).Padding(3).AlignRight().Text($"{l.TauxTva:0.#}{model.Symbol}").FontSize(baseFontSize));
                                
                                // Uses the line's TotalTTC on 58 mm or under Franchise, and
                                // TotalHT otherwise. For example, a line of HT 10,000 with TTC
                                // 11,800 shows 11,800 under Franchise and 10,000 in other VAT
                                // modes.
                                var totalHtValue = format == "58 mm" ? l.TotalTTC : (model.Settings.VatMode == VatModes.Franchise ? l.TotalTTC : l.TotalHT);
                                table.Cell().Element(e => e.BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3).Padding(3).AlignRight().Text($"{totalHtValue:N0}").FontSize(baseFontSize));
                            }
                        });
                    }


                    // ── 9. Bloc des totaux ──
                    if (template == DocumentTemplates.BonLivraison)
                    {
                        // Delivery notes get no totals box, only this bold heading 1 pt larger
                        // than the base size.
                        col.Item().PaddingTop(14).Text(model.T("Total Articles")).Bold().FontSize(baseFontSize + 1f);
                    }
                    else
                    {
                        // The right-aligned tot column is the totals container. Its handler runs
                        // while the layout is being described, so anything its branches add
                        // through col.Item() is placed in the outer column after this item. On 58
                        // mm nothing goes into tot itself.
                        col.Item().PaddingTop(format == "58 mm" ? 16 : 20).AlignRight().Column(tot =>
                        {
                            tot.Spacing(4);

                            // The 58 mm branch builds a full-width ticket summary. Other formats
                            // build a bordered box whose width depends on the format.
                            if (format == "58 mm")
                            {
                                // Récapitulatif thermique 58 mm
                                col.Item().PaddingTop(0).Column(tc =>
                                {
                                    // The summary starts with the article count. The
                                    // net-without-taxes line follows only in the hybrid IFU case
                                    // computed above.
                                    tc.Item().PaddingHorizontal(4).Row(WriteRecapLine);
                                    if (isHybrid)
                                    {
                                        tc.Item().PaddingHorizontal(4).Row(WriteNetSansTaxesLine);
                                    }
                                    // The code/base/rate/VAT/TTC heading is skipped only when
                                    // every line is at a 0 rate, meaning a single group keyed 0.
                                    if (!(tvaGroups.Count == 1 && tvaGroups[0].Key == 0))
                                    {
                                        tc.Item().Row(r =>
                                        {
                                            r.AutoItem().Width(format == "58 mm" ? 12f : 16f).Text(model.T("Code")).FontSize(baseFontSize - 0.5f).Bold();
                                            r.RelativeItem().AlignRight().Text(model.T(model.TvaLabel)).FontSize(baseFontSize - 0.5f).Bold();
                                            r.RelativeItem().AlignRight().Text(model.T("%")).FontSize(baseFontSize - 0.5f).Bold();
                                            r.RelativeItem().AlignRight().Text(model.T("TVA")).FontSize(baseFontSize - 0.5f).Bold();
                                            r.RelativeItem().AlignRight().Text("TTC").FontSize(baseFontSize - 0.5f).Bold();
                                        });
                                    }
                                });

                                // On the 58 mm recap, the per-rate lines are left out when there
                                // is a single rate, or two rates one of which is 0. For example,
                                // rates 0 and 18 give no lines, while 0, 9 and 18 give three.
                                // Other templates on 58 mm always list them.
                                if (!(template == DocumentTemplates.Recapitulatif && format == "58 mm" && (
                                      tvaGroups.Count == 1 || (tvaGroups.Count == 2 && tvaGroups.Any(g => g.Key == 0)))))
                                {
                                    foreach (var g in tvaGroups)
                                    {
                                        // Each group passes the VAT code of its first line, its
                                        // rate key and three sums. For example, two lines at 18
                                        // with HT 5,000 and 3,000 give a base of 8,000.
                                        WriteTvaLigneLine(
                                            g.First().CodeTva,
                                            g.Key,
                                            g.Sum(l => l.TotalHT),
                                            g.Sum(l => l.MontantTva),
                                            g.Sum(l => l.TotalTTC)
                                        );
                                    }
                                }

                                // The separator and the TTC line are both drawn in the outer col,
                                // so the total follows the separator directly.
                                col.Item().PaddingVertical(1).LineHorizontal(1.2f);
                                // The TTC line comes straight after the heavier 1.2 pt separator,
                                // in the outer column and at full width, not inside the
                                // right-aligned tot column.
                                col.Item().Row(WriteTtcLine);
                            }
                            else
                            {
                                // Layout avancé A4/A5/A6
                                tot.Item().Width(format == "A4" ? 300f : (format == "A5" ? 240f : 200f))
                                   .Border(0.8f).BorderColor("#0F172A").Background("#F8FAFC").Padding(10).Column(box =>
                                   {
                                       // A 6 pt gap separates each totals row inside the box. The
                                       // rows themselves are added in order below: count, optional
                                       // net line, VAT detail, then Total TTC.
                                       box.Spacing(6);

                                       // Nombre d'articles
                                       box.Item().Row(WriteRecapLine);

                                       // Total HT (sauf franchise et récap hybride déjà en TTC)
                                       if (model.Settings.VatMode != VatModes.Franchise && !(model.Settings.VatMode == VatModes.HorsTaxe && template == DocumentTemplates.Recapitulatif && format != "58 mm"))
                                       {
                                           box.Item().Row(WriteNetSansTaxesLine);
                                       }

                                       // The IFU breakdown needs the recap template outside 58 mm,
                                       // either the IfuHybrid VAT mode or IFU mode with the Mixte
                                       // VAT mode, and at least one VAT group. When these hold,
                                       // the generic breakdown in the else-if below is not drawn.
                                       if (template == DocumentTemplates.Recapitulatif && format != "58 mm" &&
                                           (model.Settings.VatMode == VatModes.IfuHybrid || (model.Settings.IfuMode == IfuModes.Enabled && model.Settings.VatMode == VatModes.Mixte)) &&
                                           tvaGroups.Any())
                                       {
                                           // Detail IFU Hybride
                                           box.Item().PaddingTop(6).LineHorizontal(0.5f).LineColor(Colors.Grey.Lighten2);
                                           box.Item().Row(WriteIfuHeaderLine);
                                           // The sums build up inside the loop and feed the bold
                                           // total row. For example, a group at rate 0 (HT 5,000,
                                           // TVA 0, TTC 5,000) plus a group at 18 (HT 10,000, TVA
                                           // 1,800, TTC 11,800) give 15,000, 1,800 and 16,800.
                                           decimal sumHt = 0, sumTva = 0, sumTtc = 0;
                                           foreach (var g in tvaGroups)
                                           {
                                               decimal ht = g.Sum(l => l.TotalHT);
                                               decimal tva = g.Sum(l => l.MontantTva);
                                               decimal ttc = g.Sum(l => l.TotalTTC);
                                               sumHt += ht; sumTva += tva; sumTtc += ttc;
                                               box.Item().Row(r =>
                                               {
                                                   r.AutoItem().Width(format == "58 mm" ? 12f : 16f).Text($"{g.First().CodeTva}").FontSize(baseFontSize - 0.5f).Bold();
                                                   r.RelativeItem().AlignRight().Text($"{ht:N0}").FontSize(baseFontSize - 0.5f);
                                                   r.RelativeItem().AlignRight().Text($"{g.Key:0.#}").FontSize(baseFontSize - 0.5f);
                                                   r.RelativeItem().AlignRight().Text($"{tva:N0}").FontSize(baseFontSize - 0.5f);
                                                   r.RelativeItem().AlignRight().Text($"{ttc:N0}").FontSize(baseFontSize - 0.5f);
                                               });
                                           }
                                           box.Item().Row(r =>
                                           {
                                               r.AutoItem().Width(format == "58 mm" ? 12f : 16f).Text("").Bold();
                                               r.RelativeItem().AlignRight().Text($"{sumHt:N0}").FontSize(baseFontSize - 0.5f).Bold();
                                               r.RelativeItem().AlignRight().Text("").FontSize(baseFontSize - 0.5f);
                                               r.RelativeItem().AlignRight().Text($"{sumTva:N0}").FontSize(baseFontSize - 0.5f).Bold();
                                               r.RelativeItem().AlignRight().Text($"{sumTtc:N0}").FontSize(baseFontSize - 0.5f).Bold();
                                           });
                                       }
                                       else if (model.Settings.VatMode != VatModes.Franchise && !(model.Settings.VatMode == VatModes.HorsTaxe && template == DocumentTemplates.Recapitulatif && format != "58 mm"))
                                       {
                                           // The generic breakdown uses the same condition as the
                                           // net-without-taxes line above. Its three totals are
                                           // computed before any rows are drawn, by summing each
                                           // group and then summing the groups.
                                           decimal sumHt = tvaGroups.Sum(g => g.Sum(l => l.TotalHT));
                                           decimal sumTva = tvaGroups.Sum(g => g.Sum(l => l.MontantTva));
                                           decimal sumTtc = tvaGroups.Sum(g => g.Sum(l => l.TotalTTC));
                                           box.Item().PaddingTop(6).LineHorizontal(0.5f).LineColor(Colors.Grey.Lighten2);
                                           box.Item().Row(r =>
                                           {
                                               r.AutoItem().Width(format == "58 mm" ? 12f : 16f).Text(model.T("Code")).FontSize(baseFontSize - 0.5f).Bold();
                                               r.RelativeItem().AlignRight().Text(model.T(model.TvaLabel)).FontSize(baseFontSize - 0.5f);
                                               r.RelativeItem().AlignRight().Text(model.T("%")).FontSize(baseFontSize - 0.5f);
                                               r.RelativeItem().AlignRight().Text(model.T("TVA")).FontSize(baseFontSize - 0.5f);
                                               r.RelativeItem().AlignRight().Text("TTC").FontSize(baseFontSize - 0.5f);
                                           });
                                           // One row per VAT group, in the order GroupBy met each
                                           // rate in Items. Each row repeats the sums inline
                                           // rather than reusing the totals computed above.
                                           foreach (var g in tvaGroups)
                                           {
                                               box.Item().Row(r =>
                                               {
                                                   r.AutoItem().Width(format == "58 mm" ? 12f : 16f).Text($"{g.First().CodeTva}").FontSize(baseFontSize - 0.5f).Bold();
                                                   r.RelativeItem().AlignRight().Text($"{g.Sum(l => l.TotalHT):N0}").FontSize(baseFontSize - 0.5f);
                                                   r.RelativeItem().AlignRight().Text($"{g.Key:0.#}").FontSize(baseFontSize - 0.5f);
                                                   r.RelativeItem().AlignRight().Text($"{g.Sum(l => l.MontantTva):N0}").FontSize(baseFontSize - 0.5f);
                                                   r.RelativeItem().AlignRight().Text($"{g.Sum(l => l.TotalTTC):N0}").FontSize(baseFontSize - 0.5f);
                                               });
                                           }
                                           box.Item().Row(r =>
                                           {
                                               r.AutoItem().Width(format == "58 mm" ? 12f : 16f).Text("").Bold();
                                               r.RelativeItem().AlignRight().Text($"{sumHt:N0}").FontSize(baseFontSize - 0.5f).Bold();
                                               r.RelativeItem().AlignRight().Text("").FontSize(baseFontSize - 0.5f);
                                               r.RelativeItem().AlignRight().Text($"{sumTva:N0}").FontSize(baseFontSize - 0.5f).Bold();
                                               r.RelativeItem().AlignRight().Text($"{sumTtc:N0}").FontSize(baseFontSize - 0.5f).Bold();
                                           });
                                       }

                                       // Total TTC
                                       box.Item().Row(r =>
                                       {
                                           // Total TTC always closes the box, drawn larger here
                                           // (+2.5 label, +4 value) than on the 58 mm ticket.
                                           r.AutoItem().Text(model.T("Total TTC en {0}", AppConfig.Currency)).FontSize(baseFontSize + 2.5f).Bold();
                                           r.RelativeItem().AlignRight().Text($"{model.TotalTTC:N0}").FontSize(baseFontSize + 4).Bold();
                                       });
                                   });
                            }

                            // ── 10. Paiement / Reçu ──
                            if (hasPayment)
                            {
                                // The payment block is added to the outer column right after the
                                // totals content. Its top gap is 4 pt on 58 mm and 6 pt elsewhere,
                                // and 4 pt separates its rows.
                                col.Item().PaddingTop(format == "58 mm" ? 4 : 6).Column(p =>
                                {
                                    p.Spacing(4);
                                    if (format == "58 mm")
                                    {
                                        p.Item().PaddingVertical(1).PaddingHorizontal(4).Row(r =>
                                        {
                                            // On 58 mm, the payment mode is a plain label and
                                            // value. The label gets a fixed 100 pt width, so the
                                            // colon-prefixed value starts at the same x on every
                                            // ticket.
                                            r.AutoItem().Width(format == "58 mm" ? 100f : 130f).Text(model.T("Mode de paiement")).FontSize(baseFontSize);
                                            r.RelativeItem().Text($": {model.T(model.ModePaiement)}").FontSize(baseFontSize);
                                        });
                                    }
                                    else
                                    {
                                        // Larger formats show the payment mode in a green-bordered
                                        // box with a check mark. The font drops to 9.5 pt on A6
                                        // and is 10.5 pt elsewhere.
                                        p.Item().PaddingTop(4).Background("#F0FDF4").Border(0.5f).BorderColor("#16A34A").CornerRadius(4)
                                         .Padding(8).Row(r =>
                                         {
                                             r.AutoItem().Text($"✔ {model.T("Mode de paiement")} :").FontSize(format == "A6" ? 9.5f : 10.5f).Bold().FontColor("#16A34A");
                                             r.AutoItem().PaddingLeft(4).Text(model.T(model.ModePaiement)).FontSize(format == "A6" ? 9.5f : 10.5f).FontColor("#15803D");
                                         });
                                    }

                                    // The payment breakdown needs a positive cash amount or at
                                    // least one positive other amount, and it is never drawn on 58
                                    // mm.
                                    if ((model.ChangeAmount > 0 || model.OtherAmounts.Any(o => o.Amount > 0)) && format != "58 mm")
                                    {
                                        p.Item().PaddingVertical(2).Background("#F8FAFC").Border(0.5f).BorderColor(Colors.Grey.Lighten2).CornerRadius(4)
                                         .Padding(8).Row(r =>
                                         {
                                             r.AutoItem().Text(model.T("Détail du paiement :")).FontSize(format == "A6" ? 9f : 10f).Bold().FontColor("#64748B");
                                             // The cash segment appears when ChangeAmount is
                                             // positive, or when the payment mode matches the cash
                                             // constant ignoring case. In the second case it can
                                             // print 0.
                                             if (model.ChangeAmount > 0 || string.Equals(model.ModePaiement, DocumentPaymentModes.Espece, StringComparison.OrdinalIgnoreCase))
                                             {
                                                 r.AutoItem().PaddingLeft(12f).Text(model.T("Espèces:")).FontSize(format == "A6" ? 9f : 10f).Bold();
                                                 r.AutoItem().PaddingLeft(4).Text($"{model.ChangeAmount:N0}").FontSize(format == "A6" ? 9f : 10f);
                                             }
                                             foreach (var o in model.OtherAmounts.Where(x => x.Amount > 0))
                                             {
                                                 // Each positive other amount is labelled with its
                                                 // Label, or its Type when the label is blank. All
                                                 // segments sit side by side as auto-width items in
                                                 // one row.
                                                 var lbl = string.IsNullOrWhiteSpace(o.Label) ? o.Type : o.Label;
                                                 r.AutoItem().PaddingLeft(12f).Text($"{lbl}:").FontSize(format == "A6" ? 9f : 10f).Bold();
                                                 r.AutoItem().PaddingLeft(4).Text($"{o.Amount:N0}").FontSize(format == "A6" ? 9f : 10f);
                                             }
                                         });
                                    }

                                    // The document status row is shown only off 58 mm and only for
                                    // a non-blank Statut, which is passed through T before being
                                    // printed.
                                    if (!string.IsNullOrWhiteSpace(model.Statut) && format != "58 mm")
                                    {
                                        p.Item().PaddingTop(2).Row(r =>
                                        {
                                            r.AutoItem().Text($"{model.T("Statut du document")} :").FontSize(baseFontSize).Bold();
                                            r.AutoItem().PaddingLeft(6).Text(model.T(model.Statut)).FontSize(baseFontSize).FontColor("#15803D").Bold();
                                        });
                                    }

                                    // Montant Reçu & Reste à payer
                                    if (format != "58 mm" && (model.MontantRecu > 0 || model.ReceivedAmount > 0 || model.OtherAmounts.Any(o => o.Amount > 0)))
                                    {
                                        p.Item().Row(r =>
                                        {
                                            r.AutoItem().Text(model.T("Montant Reçu :")).FontSize(baseFontSize).Bold();
                                            // The amount shown falls back to TotalTTC when
                                            // MontantRecu is 0 or below. For example, MontantRecu
                                            // 0 with a TotalTTC of 12,000 prints 12,000.
                                            r.AutoItem().PaddingLeft(4).Text($"{(model.MontantRecu > 0 ? model.MontantRecu : model.TotalTTC):N0}").FontSize(baseFontSize).Bold();
                                        });

                                        // The change-given row appears only for a positive
                                        // MonnaieRendue, in grey under the received amount.
                                        if (model.MonnaieRendue > 0)
                                        {
                                            p.Item().Row(r =>
                                            {
                                                r.AutoItem().Text(model.T("Monnaie Rendue :")).FontSize(baseFontSize).FontColor(Colors.Grey.Darken2);
                                                r.AutoItem().PaddingLeft(4).Text($"{model.MonnaieRendue:N0}").FontSize(baseFontSize).FontColor(Colors.Grey.Darken2);
                                            });
                                        }

                                        // A positive balance is shown in red with a leading minus,
                                        // so ResteAPayer 3,500 prints as -3,500. It is never shown
                                        // on a proforma.
                                        if (model.ResteAPayer > 0 && !model.IsProforma)
                                        {
                                            p.Item().Row(r =>
                                            {
                                                r.AutoItem().Text(model.T("Reste à payer :")).FontSize(baseFontSize).FontColor("#DC2626").Bold();
                                                r.AutoItem().PaddingLeft(4).Text($"-{model.ResteAPayer:N0}").FontSize(baseFontSize).FontColor("#DC2626").Bold();
                                            });
                                        }
                                    }
                                });
                            }
                        });
                    }

                    // ── 11. Description / Notes (au bas du document) ──
                    if (hasNotes)
                    {
                        // Notes sit in a pale box with a 2.5 pt amber left border. The gap above
                        // them is 4 pt on 58 mm and 16 pt elsewhere.
                        col.Item().PaddingTop(format == "58 mm" ? 4 : 16).Background("#FFFAEB")
                           .BorderLeft(2.5f).BorderColor("#D97706").Padding(8).Column(c =>
                           {
                               c.Item().Text($"{model.T("Note")} :").FontSize(baseFontSize - 0.5f).Bold().FontColor("#D97706");
                               // The description text itself goes through T, so a note that
                               // matches a translation key is replaced by its translation.
                               c.Item().PaddingTop(2).Text(model.T(model.Description)).FontSize(baseFontSize - 0.5f).FontColor("#92400E");
                           });
                    }

                    // ── 12. Conditions Légales (si définies) ──
                    if (model.Settings.ShowTermsOnInvoices && !string.IsNullOrWhiteSpace(model.Settings.LegalText))
                    {
                        // A configured terms title wins and is passed through T. Only a blank
                        // title falls back to a heading picked by template.
                        var invTitle = model.Settings.InvoiceTermsTitle;
                        if (string.IsNullOrWhiteSpace(invTitle))
                        {
                            // Each known template gets its own heading. The three standard formats
                            // share the invoice heading. The receipt and any template not listed
                            // share the general conditions heading.
                            invTitle = template switch
                            {
                                DocumentTemplates.Recapitulatif => model.T("CONDITIONS DE VENTE - RÉCAPITULATIF"),
                                DocumentTemplates.Proforma      => model.T("CONDITIONS TARIFAIRES & VALIDATION - PROFORMA"),
                                DocumentTemplates.ProformaTelmevan => model.T("CONDITIONS TARIFAIRES & VALIDATION - PROFORMA TELMEVAN"),
                                DocumentTemplates.ProformaPlus  => model.T("CONDITIONS TARIFAIRES & VALIDATION - PROFORMA PLUS"),
                                DocumentTemplates.StandardA5    => model.T("CONDITIONS DE VENTE - FACTURE"),
                                DocumentTemplates.StandardA6    => model.T("CONDITIONS DE VENTE - FACTURE"),
                                DocumentTemplates.StandardA4    => model.T("CONDITIONS DE VENTE - FACTURE"),
                                DocumentTemplates.BonLivraison  => model.T("CONDITIONS DE LIVRAISON"),
                                DocumentTemplates.Recu          => model.T("CONDITIONS GÉNÉRALES DE VENTE"),
                                _                               => model.T("CONDITIONS GÉNÉRALES DE VENTE")
                            };
                        }
                        else
                        {
                            invTitle = model.T(invTitle);
                        }

                        // The terms block is drawn only when ShowTermsOnInvoices is set and
                        // LegalText is non-blank. It starts 6 pt below the previous block on 58 mm
                        // and 20 pt below elsewhere.
                        col.Item().PaddingTop(format == "58 mm" ? 6 : 20).Column(c =>
                        {
                            // Ligne de séparation
                            c.Item().LineHorizontal(0.8f).LineColor(Colors.Grey.Lighten2);

                            // Titre des conditions
                            c.Item().PaddingTop(6).Text($"  {invTitle}  ").FontSize(8.5f).Bold().FontColor("#64748B");

                            // Corps des conditions
                            c.Item().PaddingTop(4).PaddingHorizontal(4).Text(model.T(model.Settings.LegalText)).FontSize(baseFontSize - 0.5f).FontColor("#64748B");
                        });
                    }

                    // ── 13. Signatures ──
                    if ((model.Settings.ShowSignatureOnQuotes || model.Settings.ShowSignatureOnInvoices) && template != DocumentTemplates.Recu)
                    {
                        // Signatures appear when either signature setting is on, regardless of
                        // document type, and never on the receipt template.
                        col.Item().PaddingTop(format == "58 mm" ? 8 : 32).Column(c =>
                        {
                            // Ligne de séparation fine
                            c.Item().LineHorizontal(0.5f).LineColor(Colors.Grey.Lighten1);

                            c.Item().PaddingTop(14).Row(row =>
                            {
                                // Receipts label the left signature with the collected-by heading.
                                // Other documents use the establishment heading. The second label
                                // is fixed text.
                                row.AutoItem().Text(model.T(model.IsReceipt ? "ENCAISSÉ PAR" : "POUR L'ÉTABLISSEMENT")).FontSize(baseFontSize).Bold().FontColor(Colors.Grey.Darken2);
                                row.AutoItem().PaddingLeft(12).Text("POUR INFORMATION").FontSize(baseFontSize).Bold().FontColor(Colors.Grey.Darken2);
                            });

                            // Espace pour le cachet / signature
                            c.Item().PaddingTop(30);
                        });
                    }

                    // ── 14. Motifs et Traçabilité ──
                    if (format != "58 mm" && (!string.IsNullOrWhiteSpace(model.Nfp) || model.Settings.RcsMode == RcsModes.Enabled))
                    {
                        // The traceability box is drawn off 58 mm when there is a non-blank NFP,
                        // or when RCS mode is on, even if the NFP is blank.
                        col.Item().PaddingTop(16).Background("#F8FAFC").Border(0.3f).BorderColor(Colors.Grey.Lighten2).Padding(8).Column(c =>
                        {
                            c.Item().Text(model.T("INFORMATIONS FISCALES & TRAÇABILITÉ")).FontSize(8).Bold().FontColor("#64748B");
                            c.Item().PaddingTop(4).Row(row =>
                            {
                                if (!string.IsNullOrWhiteSpace(model.Nfp))
                                {
                                    row.AutoItem().Text($"{model.T("NFP")} : {model.Nfp}").FontSize(8.5f).FontColor(Colors.Grey.Darken2);
                                }
                                if (model.Settings.RcsMode == RcsModes.Enabled)
                                {
                                    // With RCS mode on, the model's Id is printed after the SCM
                                    // label, followed by the source application only when one is
                                    // set.
                                    row.AutoItem().PaddingLeft(12).Text($"SCM : {model.Id}").FontSize(8.5f).FontColor(Colors.Grey.Darken2);
                                    if (!string.IsNullOrWhiteSpace(model.SourceApp))
                                    {
                                        // A fixed prefix is removed from SourceApp with an ordinal
                                        // Replace before it is shown, so only the rest of the name
                                        // follows the label.
                                        row.AutoItem().PaddingLeft(12).Text($"Depuis {model.SourceApp.Replace("VELRATIX ", "")}").FontSize(8.5f).FontColor(Colors.Grey.Darken2);
                                    }
                                }
                            });
                        });
                    }
                });

                // ══════════════════════════════════════════════════════
                // PIED DE PAGE
                // ══════════════════════════════════════════════════════ 
                page.Footer().PaddingHorizontal(24).PaddingBottom(12).Column(col =>
                {

                    // QR Code au-dessus du texte du footer si défini
                    byte[]? qrImg = null;
                    try
                    {
                        // The QR code is requested on every page build of the footer. It encodes
                        // the number, the amount (MontantRecu when positive, otherwise TotalTTC),
                        // the company name and the date. Any exception is swallowed and the footer
                        // goes on without it.
                        qrImg = ReceiptsService.Generate(
                            "QRCODE", model.Numero,
                            model.MontantRecu > 0 ? model.MontantRecu : model.TotalTTC,
                            model.CompanyName, model.Date, "");
                    }
                    catch { }

                    // Only a non-null, non-empty byte array is drawn, centred and capped at 65 pt
                    // high above the footer text.
                    if (qrImg != null && qrImg.Length > 0)
                    {
                        col.Item().AlignCenter().PaddingBottom(4).MaxHeight(65).Image(qrImg);
                    }

                    // The custom footer text is optional and sits between two thin top borders, in
                    // small grey italics.
                    if (!string.IsNullOrWhiteSpace(model.FooterText))
                    {
                        col.Item()
                           .BorderTop(0.8f)
                           .BorderColor(Colors.Grey.Lighten2)
                           .PaddingVertical(3)
                           .AlignCenter()
                           .Text(model.FooterText)
                           .FontSize(7.5f)
                           .FontColor(Colors.Grey.Darken1)
                           .Italic();
                    }

                    // The closing line is always printed, so every page shows the generator, the
                    // company, the local generation time and page numbering.
                    col.Item()
                       .BorderTop(0.8f)
                       .BorderColor(Colors.Grey.Lighten2)
                       .PaddingVertical(3)
                       .AlignCenter()
                       .Text(text =>
                       {
                           text.DefaultTextStyle(s => s.FontSize(8.5f).FontColor(Colors.Grey.Darken1));
                           text.Span($"Généré par {AppConfig.AppName} De ").SemiBold();
                           // DateTime.Now is read while the footer is being composed and written
                           // as day/month/year hour:minute, with the slashes taken from the
                           // current culture's date separator.
                           text.Span($"{model.CompanyName} · {DateTime.Now:dd/MM/yyyy HH:mm} · Page ");
                           // CurrentPageNumber and TotalPages are placeholders that QuestPDF fills
                           // in during layout. The result reads as page 2/3 on the second of three
                           // pages.
                           text.CurrentPageNumber();
                           text.Span("/");
                           text.TotalPages();
                       });
                });
            });
        }).GeneratePdf(filePath);
    }
}
