/*
 * Builds QuestPDF documents from a DocumentModel and either writes them to a PDF file or
 * rasterizes each page to PNG bytes. Both outputs go through BuildDocument. BuildDocument reads
 * the format configured for the document type and sends thermal formats and draft receipts to the
 * ticket renderer. Other documents get either two page sets that differ only in their copy
 * mention, or a single page set. BuildPageDocument hands four named templates to their own
 * builders and otherwise assembles a page from a header style, parties block, lines table, totals,
 * notices and footer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mon_Gestionnaire_Pro.Common;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Mon_Gestionnaire_Pro.Services.Documents
{
    /// <summary>
    /// Moteur de génération de PDF utilisant QuestPDF.
    /// Gère plusieurs modèles visuels de documents, les tickets thermiques et les filigranes en arrière-plan.
    /// </summary>
    public static partial class DocumentPdfGenerator
    {
        /// <summary>
        /// C# runs the static constructor once, before the first use of any member of the class, so
        /// these QuestPDF settings are in place for every document built here.
        /// </summary>
        static DocumentPdfGenerator()
        {
            // QuestPDF requires a license type to be declared before it will generate documents.
            QuestPDF.Settings.License = LicenseType.Community;
            // Lets the family name stored in the settings resolve to a font installed on the
            // machine.
            QuestPDF.Settings.UseSystemFonts = true;
            // Évite tout plantage si un caractère ou une police n'est pas résolue — on dégrade proprement.
            QuestPDF.Settings.ThrowOnMissingTextGlyphs = false;
            // Together with the glyph setting above, an unknown family name from the settings
            // falls back silently instead of aborting generation.
            QuestPDF.Settings.ThrowOnMissingFontFamilies = false;
        }

        /// <summary>
        /// Goes through BuildDocument, so the saved file has exactly the pages and layout that
        /// GenerateImageBytes would rasterize.
        /// </summary>
        public static void GeneratePdf(DocumentModel model, string filePath)
        {
            var document = BuildDocument(model);
            document.GeneratePdf(filePath);
        }

        /// <summary>Rend chaque page du PDF en image raster PNG (via QuestPDF).</summary>
        public static List<byte[]> GenerateImageBytes(DocumentModel model)
        {
            // Yields one entry per rendered page, so dual copies produce the pages of both copies
            // in order.
            var document = BuildDocument(model);
            return document.GenerateImages().ToList();
        }

        public static IDocument BuildDocument(DocumentModel model)
        {
            return Document.Create(container =>
            {
                // The comparison is an exact string match: only "80 mm" and "58 mm" count as
                // thermal, and anything else, including unknown values, takes the page layout
                // path.
                string format = model.Settings.GetFormatForType(model.DocumentType);
                bool isThermal = format == "80 mm" || format == "58 mm";

                // Brouillon : les tickets sont rendus en ticket simplifié.
                // Les factures et autres documents retombent sur le rendu classique ci-dessous.
                if (model.IsDraft && model.DocumentType == "Ticket de caisse")
                {
                    // A draft receipt always becomes a ticket, keeping "58 mm" and mapping every
                    // other format to "80 mm". For example, a receipt configured for "A4" renders
                    // as an 80 mm ticket.
                    BuildTicketDocument(container, model, format == "58 mm" ? format : "80 mm");
                    return;
                }

                // Non-draft documents of any type with a thermal format also return here, so dual
                // copies are never applied to ticket output.
                if (isThermal)
                {
                    BuildTicketDocument(container, model, format);
                    return;
                }

                // Pour les factures (paramétrable), deux exemplaires
                // (copie client + copie fournisseur), sauf réimpression ou brouillon.
                bool dualCopies = model.IncludeDualCopies
                    || (model.Settings.PrintDualCopiesOnInvoice
                        && (model.DocumentType == "Facture" || model.DocumentType == "Facture d'avoir")
                        && !model.IsDuplicate && !model.IsDraft);

                // IncludeDualCopies forces two copies for any type. Otherwise the setting must be
                // on, the type must be "Facture" or "Facture d'avoir", and the document must be
                // neither a duplicate nor a draft.
                if (dualCopies)
                {
                    // Each call adds its own page set to the same container, so the client copy's
                    // pages come first and the supplier copy's pages follow. Clones are passed so
                    // the caller's model is not modified.
                    BuildPageDocument(container, CloneWithExemplaire(model, "ORIGINAL — CLIENT"), format);
                    BuildPageDocument(container, CloneWithExemplaire(model, "COPIE — FOURNISSEUR"), format);
                    return;
                }

                BuildPageDocument(container, model, format);
            });
        }
        
        /// <summary>
        /// MemberwiseClone is protected on Object, so it is invoked through reflection to get a
        /// shallow copy. Reference members such as Settings stay shared with the source, and only
        /// the two members assigned below are changed on the copy.
        /// </summary>
        private static DocumentModel CloneWithExemplaire(DocumentModel source, string mention)
        {
            var clone = (DocumentModel)typeof(object)
                .GetMethod("MemberwiseClone", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
                .Invoke(source, null)!;
            clone.ExemplaireMention = mention;
            clone.IncludeDualCopies = false;
            return clone;
        }

        private static void BuildPageDocument(IDocumentContainer container, DocumentModel model, string format)
        {
            // The four names checked next go to dedicated builders that receive the format and lay
            // out their own pages. Every other template id, including Moderne, Sobre, Compact and
            // unknown values, uses the generic layout below.
            string templateId = model.Settings.GetTemplateForType(model.DocumentType);

            if (templateId == "SYSCOHADA Révisé")
            {
                BuildSyscohadaDocument(container, model, format);
                return;
            }
            if (templateId == "Bandeau Noir")
            {
                BuildBandeauNoirDocument(container, model, format);
                return;
            }
            if (templateId == "Bandeau Latéral")
            {
                BuildBandeauLateralDocument(container, model, format);
                return;
            }
            if (templateId == "Facture FNE")
            {
                BuildFactureFneDocument(container, model, format);
                return;
            }

            // Only "A5" selects A5; every other format string falls back to A4.
            var pageSize = format switch
            {
                "A5" => PageSizes.A5,
                _ => PageSizes.A4
            };

            // Margins are in points: "Étroites" gives 16, "Larges" gives 36, and any other option
            // gives 24.
            var margin = model.Settings.Margins switch
            {
                "Étroites" => 16f,
                "Larges" => 36f,
                _ => 24f
            };

            // Le style Compact resserre les marges globales pour maximiser l'espace utile
            if (templateId == DocumentTemplateIds.Compact)
            {
                // This replaces whichever margin option was chosen, so Compact always uses 14
                // points.
                margin = 14f;
            }

            container.Page(page =>
            {
                page.Size(pageSize);
                page.Margin(margin);
                page.PageColor(Colors.White);

                // Unknown size options give 9 points, and Compact later overrides every option
                // with 7.8.
                var baseFontSize = model.Settings.FontSizeOption switch
                {
                    "Petite" => 8f,
                    "Grande" => 10.5f,
                    _ => 9f
                };

                // Le style Compact réduit la taille de police de base
                if (templateId == DocumentTemplateIds.Compact)
                {
                    baseFontSize = 7.8f;
                }

                // "Lato" is listed as the fallback family for text the configured family cannot
                // render.
                page.DefaultTextStyle(x => x.FontSize(baseFontSize).FontFamily(model.Settings.FontFamilyName, "Lato"));

                ApplyWatermarks(page, model);

                page.Header().Element(header =>
                {
                    // Unknown template ids reach the default branch and get the Classique header.
                    switch (templateId)
                    {
                        case DocumentTemplateIds.Moderne:
                            RenderHeaderModerne(header, model);
                            break;
                        case DocumentTemplateIds.Sobre:
                            RenderHeaderSobre(header, model);
                            break;
                        case DocumentTemplateIds.Compact:
                            RenderHeaderCompact(header, model);
                            break;
                        default:
                            RenderHeaderClassique(header, model);
                            break;
                    }
                });

                // Compact halves every vertical gap in the body: 4 instead of 8 around the
                // content, and 6 instead of 12 before the table and the totals.
                page.Content().PaddingVertical(templateId == DocumentTemplateIds.Compact ? 4f : 8f).Element(content =>
                {
                    content.Column(col =>
                    {
                        // Bloc Adresses (Émetteur et Destinataire)
                        RenderPartiesBlock(col.Item(), model, templateId);

                        // Tableau des lignes
                        col.Item().PaddingTop(templateId == DocumentTemplateIds.Compact ? 6f : 12f)
                                  .Element(tbl => RenderLinesTable(tbl, model, templateId));

                        // Bloc Totaux & Règlement
                        col.Item().PaddingTop(templateId == DocumentTemplateIds.Compact ? 6f : 12f)
                                  .Element(tot => RenderTotalsAndNotes(tot, model, templateId));

                        // Mentions et Signature
                        col.Item().PaddingTop(templateId == DocumentTemplateIds.Compact ? 4f : 8f)
                                  .Element(foot => RenderFooterNotices(foot, model, templateId));
                    });
                });

                // QuestPDF repeats the footer slot on every page, so RenderPageFooter output
                // appears on each page of the document.
                page.Footer().Element(footer => RenderPageFooter(footer, model));
            });
        }

        // ===================================================================================
        // === STYLES VISUELS DE DOCUMENTS ===
        // ===================================================================================
        
        /// <summary>Classique : émetteur à gauche, références du document à droite, filet de séparation.</summary>
        private static void RenderHeaderClassique(IContainer container, DocumentModel model)
        {
            // The left column takes three fifths of the width for the issuer, and the right column
            // takes two fifths for the document references.
            container.Column(col =>
            {
                col.Item().Row(row =>
                {
                    row.RelativeItem(3).Column(c =>
                    {
                        RenderLogo(c, model, 42f);
                        c.Item().Text(model.CompanyName).FontSize(15).Bold().FontColor(model.Settings.PrimaryColor);
                        if (!string.IsNullOrWhiteSpace(model.FormeJuridique) || !string.IsNullOrWhiteSpace(model.CapitalSocial))
                        {
                            // The capital phrase is appended only when CapitalSocial has text. A
                            // null FormeJuridique concatenates as empty, so a capital alone still
                            // produces a line.
                            string legalMention = model.FormeJuridique + (string.IsNullOrWhiteSpace(model.CapitalSocial) ? "" : model.T(" au capital de {0}", model.CapitalSocial));
                            c.Item().Text(legalMention).FontSize(8).FontColor(Colors.Grey.Darken2);
                        }
                        if (!string.IsNullOrWhiteSpace(model.Adresse))
                            c.Item().Text(model.Adresse).FontSize(8).FontColor(Colors.Grey.Darken2);
                        // This line appears whenever a phone number exists, with Email placed
                        // beside it even when Email is empty.
                        if (!string.IsNullOrWhiteSpace(model.Telephone))
                            c.Item().Text(model.T("Tél : {0}  ·  {1}", model.Telephone, model.Email)).FontSize(8).FontColor(Colors.Grey.Darken2);
                        // The identifier line appears when either RCCM or NCC is present; the
                        // other one is printed as it stands.
                        if (!string.IsNullOrWhiteSpace(model.Rccm) || !string.IsNullOrWhiteSpace(model.Ncc))
                            c.Item().Text(model.T("RCCM : {0}  ·  NCC : {1}", model.Rccm, model.Ncc)).FontSize(7.5f).FontColor(Colors.Grey.Darken3);
                    });

                    row.RelativeItem(2).AlignRight().Column(c =>
                    {
                        // Affichage du badge d'exemplaire original / copie
                        if (!string.IsNullOrWhiteSpace(model.EffectiveExemplaireBadge))
                        {
                            // The badge is amber when the model is flagged as a duplicate or its
                            // mention contains "COPIE" in any case. The "COPIE — FOURNISSEUR"
                            // clone therefore shows amber, and "ORIGINAL — CLIENT" shows blue.
                            var isDuplicate = model.IsDuplicate || model.ExemplaireMention.Contains("COPIE", StringComparison.OrdinalIgnoreCase);
                            c.Item()
                                    .Background(isDuplicate ? Colors.Amber.Lighten4 : Colors.Blue.Lighten5)
                                    .PaddingHorizontal(8).PaddingVertical(2)
                                    .Text(model.EffectiveExemplaireBadge)
                                    .FontSize(8.5f)
                                    .Bold()
                                    .FontColor(isDuplicate ? Colors.Amber.Darken3 : Colors.Blue.Darken3);
                        }

                        // The document type is passed through model.T before being upper-cased
                        // with invariant culture rules.
                        c.Item().Text(model.T(model.DocumentType).ToUpperInvariant())
                            .FontSize(18).Bold().FontColor(model.Settings.PrimaryColor);
                        c.Item().Text(model.T("N° : {0}", model.Numero)).FontSize(11).Bold().FontColor(Colors.Grey.Darken4);
                        c.Item().Text(model.T("Date : {0:dd/MM/yyyy}", model.Date)).FontSize(8.5f).FontColor(Colors.Grey.Darken2);
                        if (model.DateEcheance.HasValue)
                            c.Item().Text(model.T("Échéance : {0:dd/MM/yyyy}", model.DateEcheance.Value)).FontSize(8.5f).FontColor(Colors.Grey.Darken2);
                        // The seller is shown only when the setting is enabled and a name is
                        // present.
                        if (model.Settings.ShowSellerName && !string.IsNullOrWhiteSpace(model.Vendeur))
                            c.Item().Text(model.T("Vendeur : {0}", model.Vendeur)).FontSize(8).FontColor(Colors.Grey.Darken1);
                    });
                });

                // A thin grey rule separates the header from the body on every page.
                col.Item().PaddingTop(6).LineHorizontal(1).LineColor(Colors.Grey.Lighten2);
            });
        }

        /// <summary>
        /// Moderne : bandeau plein fond avec contraste automatique du texte (blanc ou foncé).
        /// </summary>
        private static void RenderHeaderModerne(IContainer container, DocumentModel model)
        {
            string primaryColor = model.Settings.PrimaryColor;
            // The band uses the primary color as its background, and the text shade is chosen from
            // it. Secondary lines use light greys on a dark band and dark greys on a light one.
            bool whiteText = ColorContrastHelper.ShouldUseWhiteText(primaryColor);

            // Couleurs de texte adaptées au bandeau
            var textColor = whiteText ? Colors.White : Colors.Grey.Darken4;

            container.Column(col =>
            {
                col.Item().Background(primaryColor).Padding(12).Row(row =>
                {
                    row.RelativeItem(3).Row(r =>
                    {
                        // Logo optionnel
                        if (AppConfig.HasLogo && System.IO.File.Exists(model.LogoPath))
                        {
                            try
                            {
                                r.AutoItem().PaddingRight(12).Height(38).Image(model.LogoPath).FitArea();
                            }
                            catch { }
                        }

                        r.RelativeItem().Column(c =>
                        {
                            c.Item().Text(model.CompanyName).FontSize(14).Bold().FontColor(textColor);
                            if (!string.IsNullOrWhiteSpace(model.FormeJuridique) || !string.IsNullOrWhiteSpace(model.SecteurActivite))
                            {
                                // Only the non-empty values are joined, so a lone sector prints
                                // with no separator.
                                var subtitle = string.Join(" · ", new[] { model.FormeJuridique, model.SecteurActivite }.Where(s => !string.IsNullOrWhiteSpace(s)));
                                c.Item().Text(subtitle).FontSize(8).FontColor(whiteText ? Colors.Grey.Lighten3 : Colors.Grey.Darken2);
                            }
                            // If both address and phone are blank, the joined string is empty and
                            // the line is skipped.
                            var address = string.Join("  ·  ", new[] { model.Adresse, model.Telephone }.Where(s => !string.IsNullOrWhiteSpace(s)));
                            if (!string.IsNullOrWhiteSpace(address))
                                c.Item().Text(address).FontSize(7.5f).FontColor(whiteText ? Colors.Grey.Lighten4 : Colors.Grey.Darken1);
                            if (!string.IsNullOrWhiteSpace(model.Rccm) || !string.IsNullOrWhiteSpace(model.Ncc))
                                c.Item().Text(model.T("RCCM : {0}  ·  NCC : {1}", model.Rccm, model.Ncc)).FontSize(7.2f).FontColor(whiteText ? Colors.Grey.Lighten3 : Colors.Grey.Darken2);
                        });
                    });

                    row.RelativeItem(2).AlignRight().Column(c =>
                    {
                        if (!string.IsNullOrWhiteSpace(model.EffectiveExemplaireBadge))
                        {
                            // Unlike Classique, the badge keeps a white background and orange text
                            // whether or not the document is a copy, so it stays readable on any
                            // band color.
                            c.Item()
                                    .Background(Colors.White)
                                    .PaddingHorizontal(6).PaddingVertical(1)
                                    .Text(model.EffectiveExemplaireBadge)
                                    .FontSize(7.8f)
                                    .Bold()
                                    .FontColor(Colors.Orange.Darken3);
                        }

                        c.Item().Text(model.T(model.DocumentType).ToUpperInvariant())
                            .FontSize(16).Bold().FontColor(textColor);
                        c.Item().Text(model.T("N° {0}", model.Numero)).FontSize(10).Bold()
                            .FontColor(whiteText ? Colors.Grey.Lighten3 : Colors.Grey.Darken3);
                        c.Item().Text(model.T("Date : {0:dd/MM/yyyy}", model.Date))
                            .FontSize(8).FontColor(whiteText ? Colors.Grey.Lighten4 : Colors.Grey.Darken2);
                    });
                });
            });
        }
    }
}
