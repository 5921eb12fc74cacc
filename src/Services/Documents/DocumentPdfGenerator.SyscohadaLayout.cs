/*
 * Lays out business documents as QuestPDF pages from a DocumentModel. BuildSyscohadaDocument reads
 * page size, font size, margins and accent colour from the model's settings, adds a "Page X sur Y"
 * footer, and then branches on model.Kind. The "Empêchement agréé" and "Prérequis" kinds get an
 * attestation layout with lettered sections A to F and two signature blocks, and that branch
 * returns early. Every other kind gets a three-column issuer frame, a title block, a client block,
 * an optional QR code and a type banner, followed by the item table from ComposeLinesTable and the
 * totals row. The small IContainer helpers at the end supply the shared cell padding and borders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QRCoder;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using PdfColors = QuestPDF.Helpers.Colors;

namespace Mon_Gestionnaire_Pro.Services.Documents;

public static partial class DocumentPdfGenerator
{
    // ------------------------------------------------------------------
    //  FNE cachet (DGI • CI): double ring around the "fne" mark.
    //  monochrome = thermal printing (black & white only).
    // ------------------------------------------------------------------
    private static void RenderFneEmblem(IContainer container, bool monochrome = false,
                                        float size = 52f, string? label = null)
    {
        // The column stacks the round emblem and then, when one is given, a caption centred
        // beneath it.
        container.Column(col =>
        {
            // The emblem sits in a fixed size-by-size square. A corner radius of half the side
            // turns the square border into a circle, so with the default 52 the outer ring has
            // radius 26.
            col.Item()
               .Width(size).Height(size)
               .Element(c =>
               {
                   // The monochrome branch draws both rings and the text in black only. The inner
                   // ring's radius is (size - 6) / 2, which is 23 for the default size.
                   if (monochrome)
                   {
                       c.Border(1.2f).BorderColor(Colors.Black).CornerRadius(size / 2f)
                        .Padding(2.5f)
                        .Border(0.6f).BorderColor(Colors.Black).CornerRadius((size - 6f) / 2f)
                        .AlignCenter().AlignMiddle()
                        .Column(txt =>
                        {
                            // Text sizes scale with the emblem: at size 52 the "fne" mark is 16.64
                            // points and the "DGI • CI" line is 7.8 points.
                            txt.Item().AlignCenter().Text("fne").Bold().FontSize(size * 0.32f).FontColor(Colors.Black);
                            txt.Item().AlignCenter().Text("DGI • CI").Bold().FontSize(size * 0.15f).FontColor(Colors.Black);
                        });
                   }
                   else
                   {
                       // The colour branch uses the same two hex values that the attestation
                       // layout later names editOrange and editGreen. It has a thinner gap (2) and
                       // an inner radius of (size - 5) / 2, which is 23.5 at size 52, on a white
                       // fill.
                       c.Border(2f).BorderColor(Color.FromHex("#EA580C")).CornerRadius(size / 2f)
                        .Padding(2f)
                        .Border(1.5f).BorderColor(Color.FromHex("#16A34A")).CornerRadius((size - 5f) / 2f)
                        .Background(Colors.White)
                        .AlignCenter().AlignMiddle()
                        .Column(txt =>
                        {
                            // A row of two auto-sized items keeps "f" and "ne" side by side as one
                            // word while giving each its own colour.
                            txt.Item().AlignCenter().Row(r =>
                            {
                                // Both letter groups use 0.36 of the size, which is 18.72 points
                                // at the default 52.
                                r.AutoItem().Text("f").Bold().FontSize(size * 0.36f).FontColor(Color.FromHex("#EA580C"));
                                r.AutoItem().Text("ne").Bold().FontSize(size * 0.36f).FontColor(Color.FromHex("#16A34A"));
                            });
                            txt.Item().AlignCenter().Text("DGI • CI").Bold().FontSize(size * 0.14f).FontColor(Color.FromHex("#15803D"));
                        });
                   }
               });

            // Optional caption beneath the emblem.
            if (label != null)
            {
                // The caption is added only for a non-null label, so an empty string still adds an
                // (empty) item with its top padding.
                col.Item().AlignCenter().PaddingTop(3f)
                   .Text(label)
                   .Bold().FontSize(5.8f)
                   .FontColor(monochrome ? Colors.Black : Color.FromHex("#15803D"));
            }
        });
    }

    /// <summary>
    /// Composes a single page definition; QuestPDF continues the content onto further pages, which
    /// repeat the footer. Kinds matching "Empêchement agréé" or "Prérequis" (case-insensitive) take
    /// the attestation branch; every other kind takes the generic invoice-style branch.
    /// </summary>
    private static void BuildSyscohadaDocument(IDocumentContainer container, DocumentModel model, string format)
    {
        // The format comparison is exact and case-sensitive, so "A5" selects A5 while "a5", null
        // or any other value falls back to A4.
        var pageSize = format == "A5" ? PageSizes.A5 : PageSizes.A4;
        // isA5 is used again in the attestation branch to shrink the stripe, title sizes, card
        // width and paddings.
        bool isA5 = format == "A5";
        // Labels are translated into the document's language.
        string T(string french) => model.T(french);
        // Any FontSizeOption other than the two named ones, null included, falls back to 8.5
        // points.
        float baseFontSize = model.Settings.FontSizeOption switch
        {
            "Petite" => 7.6f,
            "Grande" => 9.8f,
            _ => 8.5f
        };
        // Margins follow the same pattern: unknown or null values fall back to 20 points on every
        // side.
        float margin = model.Settings.Margins switch
        {
            "Étroites" => 15f,
            "Larges" => 30f,
            _ => 20f
        };
        // Economic printing forces a black accent. Otherwise PrimaryColor is parsed as a hex
        // colour and drives the top bar, the "Client" heading and the type banner.
        var accent = model.Settings.EconomicPrinting ? Colors.Black : Color.FromHex(model.Settings.PrimaryColor);
        var headerBg = model.Settings.EconomicPrinting ? Colors.Grey.Lighten4 : Color.FromHex("#F1F5F9");

        // All content goes into this one page descriptor, so size, margin and default text style
        // apply to every generated page.
        container.Page(page =>
        {
            page.Size(pageSize);
            page.Margin(margin);
            // This default style applies to every text element that does not set its own family,
            // size or colour.
            page.DefaultTextStyle(x => x.FontFamily("Arial").FontSize(baseFontSize).FontColor(Colors.Black));

            // The footer has a fixed height of 25 points, and the page number and total are filled
            // in by QuestPDF at render time.
            page.Footer().Height(25).AlignCenter().Text(x =>
            {
                x.Span("Page ").FontSize(7);
                x.CurrentPageNumber().FontSize(7);
                x.Span(" sur ").FontSize(7);
                x.TotalPages().FontSize(7);
            });

            // The page content is one vertical column. The attestation branch adds its items and
            // returns, so the generic header below is built only for the other kinds.
            page.Content().Column(col =>
            {
                // =============================================================
                //  Empêchement agréé / Prérequis — en-tête dédié :
                //  filet vert, bloc émetteur à gauche, carte document à droite.
                // =============================================================
                if (model.Kind.Equals("Empêchement agréé", StringComparison.OrdinalIgnoreCase) ||
                    model.Kind.Equals("Prérequis", StringComparison.OrdinalIgnoreCase))
                {
                    // isPreq only switches the section C title and the section F text; every other
                    // part of the attestation layout is the same for both kinds.
                    bool isPreq = model.Kind.Equals("Prérequis", StringComparison.OrdinalIgnoreCase);

                    // These palette constants exist only inside this branch. The generic layout
                    // uses the settings accent instead.
                    const string editGreen  = "#16A34A"; // bright accent stripe
                    const string editGreenTxt   = "#15803D"; // darker for body text accents
                    const string editGreenHead  = "#166534"; // deepest, section titles
                    const string editGreenLight = "#F0FDF4"; // very light tint
                    const string editOrange = "#EA580C"; // fne logo accent

                    // ── Top stripe — reduced for A5 ─────
                    col.Item().Height(isA5 ? 3 : 5).Background(Color.FromHex(editGreen));

                    // ── Émetteur (gauche, prend l'espace) + Document card (droite, fixe) ─────────────────
                    col.Item().PaddingTop(isA5 ? 5 : 12).Row(r =>
                    {
                        // Left: issuer block.
                        r.RelativeItem().Column(co =>
                        {
                            // The issuer name is upper-cased with the invariant culture, so the
                            // result does not depend on the machine's locale.
                            co.Item().Text(model.BusinessName.ToUpperInvariant())
                              .Bold().FontSize(isA5 ? 12.5f : 16f)
                              .FontColor(Color.FromHex("#111827"));
                            // The registration line is added only when IssuerRccm is not blank,
                            // and the filter below picks which label, if any, goes in front of it.
                            if (!string.IsNullOrWhiteSpace(model.IssuerRccm))
                                co.Item().PaddingTop(1.5f).Text(string.Join(" — ",
                                    new[] { T("RCCM"), T("N°C.C."), T("N°NIU") }
                                        .Where((_, i) =>
                                        {
                                            // Each of the three candidate labels is tested against
                                            // the prefix of the same trimmed registration, so at
                                            // most one label survives. Index 0 (RCCM) matches an
                                            // "RC" prefix, and an "RC" prefix then rejects the
                                            // other two; index 1 matches "CC" or "CMCC"; index 2
                                            // matches "NIU" or "MF". For "RC-ABJ-01" only RCCM is
                                            // kept; for "XYZ" none is, and the line is then empty
                                            // but still added.
                                            var reg = model.IssuerRccm?.Trim() ?? string.Empty;
                                            if (string.IsNullOrEmpty(reg)) return false;
                                            if (i == 0) return reg.StartsWith("RC", StringComparison.OrdinalIgnoreCase);
                                            if (reg.StartsWith("RC", StringComparison.OrdinalIgnoreCase)) return false;
                                            if (i == 1) return reg.StartsWith("CC", StringComparison.OrdinalIgnoreCase)
                                                           || reg.StartsWith("CMCC", StringComparison.OrdinalIgnoreCase);
                                            if (i == 2) return reg.StartsWith("NIU", StringComparison.OrdinalIgnoreCase)
                                                           || reg.StartsWith("MF", StringComparison.OrdinalIgnoreCase);
                                            return false;
                                        })
                                        .Select(label => $"{label.Replace(" :", "").Replace(":", "")} {model.IssuerRccm}")))
                                   .FontSize(isA5 ? 6.5f : 8).FontColor(Color.FromHex("#6B7280"));

                            // The address line appears only when the address is not blank.
                            if (!string.IsNullOrWhiteSpace(model.IssuerAddress))
                                co.Item().PaddingTop(1.5f).Text(model.IssuerAddress!)
                                   .FontSize(isA5 ? 6.5f : 8).FontColor(Color.FromHex("#6B7280"));

                            // The contact line is chosen case by case. With both phone and email
                            // set, they are joined with a padded pipe; with one set, only that one
                            // is shown; with neither, phoneEmail stays null and no line is added.
                            string? phoneEmail = null;
                            if (!string.IsNullOrWhiteSpace(model.IssuerPhone) && !string.IsNullOrWhiteSpace(model.IssuerEmail))
                                phoneEmail = $"{T("Tél. :")} {model.IssuerPhone!}    |    {T("Email :")} {model.IssuerEmail!}";
                            else if (!string.IsNullOrWhiteSpace(model.IssuerPhone))
                                phoneEmail = $"{T("Tél. :")} {model.IssuerPhone}";
                            else if (!string.IsNullOrWhiteSpace(model.IssuerEmail))
                                phoneEmail = $"{T("Email :")} {model.IssuerEmail}";
                            if (phoneEmail != null)
                                co.Item().PaddingTop(1.5f).Text(phoneEmail)
                                   .FontSize(isA5 ? 6.5f : 8).FontColor(Color.FromHex("#6B7280"));
                        });

                        // Right: document card — dark slate, white title
                        r.ConstantItem(isA5 ? 110f : 170f).PaddingLeft(isA5 ? 8f : 16f)
                         .Background(Color.FromHex("#0F172A")).Padding(isA5 ? 6f : 10f).Column(co =>
                        {
                            // The dark card on the right has a fixed width (110 on A5, 170 on A4),
                            // and the relative issuer block takes the rest. It shows the kind
                            // upper-cased as the title with the document number below it.
                            co.Item().Text(model.Kind.ToUpperInvariant())
                              .Bold().FontSize(isA5 ? 8.5f : 13f)
                              .FontColor(Colors.White);
                            co.Item().PaddingTop(isA5 ? 2f : 4f).Text(model.Number)
                              .Bold().FontSize(isA5 ? 7f : 9.5f)
                              .FontColor(Color.FromHex("#E2E8F0"));
                        });
                    });

                    // ── Two-colour divider under the top block ────────────
                    col.Item().PaddingTop(8f).Height(4.5f).Row(rw =>
                    {
                        // Two relative items of equal weight split the 4.5-point divider into an
                        // orange half and a green half.
                        rw.RelativeItem().Background(Color.FromHex(editOrange));
                        rw.RelativeItem().Background(Color.FromHex(editGreen));
                    });

                    // ── A. Autorité compétente ─────────────────────────────────
                    col.Item().PaddingTop(11f).Column(co =>
                    {
                        // Section A names the issuing business as the authority, under a green
                        // rule.
                        co.Item().Text("A.  " + T("AUTORITÉ COMPÉTENTE"))
                          .Bold().FontSize(9f).FontColor(Color.FromHex(editGreenTxt));
                        co.Item().PaddingTop(1.5f).LineHorizontal(0.8f)
                          .LineColor(Color.FromHex(editGreen));
                        co.Item().PaddingTop(3).Text(T("Je soussigné(e)"))
                          .FontSize(8f).FontColor(Colors.Grey.Darken1);
                        // Without a registration, the signer line shows only the business name and
                        // the role line below it is skipped. With one, the registration is shown
                        // in brackets after the name.
                        bool noSigner = string.IsNullOrWhiteSpace(model.IssuerRccm);
                        co.Item().PaddingTop(2f).Text(
                            noSigner ? model.BusinessName
                                     : $"{model.BusinessName}  ({T("Reg. :")} {model.IssuerRccm})")
                          .Bold().FontSize(11f).FontColor(Color.FromHex(editGreenTxt));
                        if (!noSigner)
                            co.Item().PaddingTop(1.5f)
                               .Text(T("Directeur Général / Agent Certifié"))
                               .Italic().FontSize(7.5f).FontColor(Colors.Grey.Darken1);
                    });

                    // ── B. Bénéficiaire de la prestation ──────────────────────
                    col.Item().PaddingTop(10f).Column(co =>
                    {
                        // Section B lists the client details as label and value rows.
                        co.Item().Text("B.  " + T("BÉNÉFICIAIRE DE LA PRESTATION"))
                          .Bold().FontSize(9f).FontColor(Color.FromHex(editGreenTxt));
                        co.Item().PaddingTop(1.5f).LineHorizontal(0.8f)
                          .LineColor(Color.FromHex(editGreen));

                        // The relative columns 2.2 and 4.8 give the label about 31% of the table
                        // width (2.2 / 7).
                        co.Item().PaddingTop(3).Table(df =>
                        {
                            df.ColumnsDefinition(cols =>
                            {
                                cols.RelativeColumn(2.2f);
                                cols.RelativeColumn(4.8f);
                            });

                            // Each call adds exactly two cells, and the table fills left to right,
                            // so each call forms one row. The value cell is always created, even
                            // when empty, so later rows stay aligned. With placeholder set, the
                            // value cell holds a grey rule line whatever the value is.
                            void DocRow(string label, string? value, bool placeholder = false)
                            {
                                df.Cell().Element(CellPaddingDef).Column(c =>
                                {
                                    c.Item().Text(label).FontSize(7.2f).FontColor(Colors.Grey.Darken1);
                                });
                                df.Cell().Element(CellBottomBorderDef).Column(c =>
                                {
                                    if (string.IsNullOrWhiteSpace(value) && !placeholder) return;
                                    if (placeholder)
                                        c.Item().PaddingTop(5f).LineHorizontal(0.8f)
                                           .LineColor(Colors.Grey.Lighten2);
                                    else
                                        c.Item().Text(value)
                                            .FontSize(7.8f).FontColor(Colors.Black);
                                });
                            }

                            DocRow("Nom & Prénoms / Entreprise", model.ClientName);
                            // CampusRef falls back to the client tax id only when it is null; an
                            // empty CampusRef is passed on and leaves the value cell empty.
                            DocRow("N° CAMPUS / IFU", model.CampusRef ?? model.ClientTaxId);
                            DocRow("Adresse", model.ClientAddress);
                            DocRow("Téléphone", model.ClientPhone, true);
                            DocRow("Email", model.ClientEmail, true);
                        });
                    });

                    // ── C. Attestation officielle (bandeau) ─────────────
                    col.Item().PaddingTop(9f).Background(Color.FromHex(editGreenLight))
                      .Border(0.8f).BorderColor(Color.FromHex(editGreen)).Padding(7f).Column(co =>
                    {
                        // The banner title is the only place in section C that depends on isPreq.
                        co.Item().Text("C.  " + (isPreq
                                ? T("ATTESTATION DE PRÉREQUIS")
                                : T("ATTESTATION D'EMPÊCHEMENT AGRÉÉ")))
                          .Bold().FontSize(9.5f).FontColor(Color.FromHex(editGreenHead))
                          .AlignCenter();
                    });

                    // ── D. Identification du contrat ──────────────────────────
                    col.Item().PaddingTop(11f).Column(co =>
                    {
                        // Section D describes the contract the attestation belongs to, using the
                        // same two-column label and value table as section B.
                        co.Item().Text("D.  " + T("IDENTIFICATION DU CONTRAT"))
                          .Bold().FontSize(9f).FontColor(Color.FromHex(editGreenTxt));
                        co.Item().PaddingTop(1.5f).LineHorizontal(0.8f)
                          .LineColor(Color.FromHex(editGreen));

                        co.Item().PaddingTop(3).Table(ct =>
                        {
                            ct.ColumnsDefinition(cols =>
                            {
                                cols.RelativeColumn(2.2f);
                                cols.RelativeColumn(4.8f);
                            });

                            // Same two-cells-per-row pattern as DocRow: a blank value still
                            // creates its bordered cell, just without text.
                            void CRow(string label, string value, bool mono = false)
                            {
                                ct.Cell().Element(CellPaddingDef).Column(c =>
                                {
                                    c.Item().Text(label).FontSize(7.2f).FontColor(Colors.Grey.Darken1);
                                });
                                ct.Cell().Element(CellBottomBorderDef).Column(c =>
                                {
                                    if (string.IsNullOrWhiteSpace(value)) return;
                                    c.Item().Text(value)
                                       .FontSize(mono ? 7.8f : 7.8f).FontColor(Colors.Black)
                                       .FontFamily(mono ? "Consolas" : string.Empty);
                                });
                            }

                            // When SourceLabel is null, the object falls back to "Number — Kind",
                            // for example "F-0012 — Prérequis".
                            CRow("Objet du contrat", model.SourceLabel ?? $"{model.Number} — {model.Kind}");
                            CRow("Réf. contrat mère", model.SourceLabel ?? model.Number, mono: true);
                            // N0 rounds to whole units with current-culture group separators, so
                            // 1234567.8 prints as 1,234,568 under an English culture, followed by
                            // the currency.
                            CRow("Montant du contrat (HT)", $"{model.TotalHT:N0} {model.Currency}");
                            CRow("N° de facture PAPYRIS", model.Number, mono: true);
                            CRow("Date d'émission", model.DateEmission);
                        });
                    });

                    // ── E. Tableau récapitulatif ─────
                    if (model.Lines.Count > 0)
                    {
                        // Section E is built only when there is at least one line; otherwise the
                        // layout goes straight to section F.
                        col.Item().PaddingTop(10f).Column(lc =>
                        {
                            lc.Item().Text("E.  " + T("PRESTATIONS / FOURNITURES — TEXTE RÉCAPITULATIF"))
                              .Bold().FontSize(9f).FontColor(Color.FromHex(editGreenTxt));
                            lc.Item().PaddingTop(1.5f).LineHorizontal(0.8f)
                              .LineColor(Color.FromHex(editGreen));

                            lc.Item().PaddingTop(3).Border(0.5f).BorderColor(Colors.Grey.Lighten2)
                              .Table(lt =>
                            {
                                // The four constant columns take 270 points, and the description
                                // column takes whatever width is left.
                                lt.ColumnsDefinition(cols =>
                                {
                                    cols.ConstantColumn(30);  // N°
                                    cols.RelativeColumn(3.5f); // Désignation
                                    cols.ConstantColumn(55);   // Qté
                                    cols.ConstantColumn(90);   // PU
                                    cols.ConstantColumn(95);   // Montant
                                });
                                // A QuestPDF table header repeats at the top of each page the
                                // table spans.
                                lt.Header(header =>
                                {
                                    header.Cell().Element(HCellHeader).Text("N°").FontSize(7.5f).Bold();
                                    header.Cell().Element(HCellHeader).Text(T("Désignation")).FontSize(7.5f).Bold();
                                    header.Cell().Element(HCellHeader).AlignCenter().Text(T("Qté")).FontSize(7.5f).Bold();
                                    header.Cell().Element(HCellHeader).AlignRight().Text(T("PU HT")).FontSize(7.5f).Bold();
                                    header.Cell().Element(HCellHeader).AlignRight().Text(T("Montant")).FontSize(7.5f).Bold();
                                });
                                // One table row per model line, five cells each, in the same order
                                // as the column definitions.
                                foreach (var l in model.Lines)
                                {
                                    // CellListBodyDef applies ShowEntire, so a cell is not split
                                    // across a page break.
                                    lt.Cell().Element(CellListBodyDef).Text(l.Number).FontSize(7.5f);
                                    lt.Cell().Element(CellListBodyDef).Text(l.Description).FontSize(7.5f);
                                    lt.Cell().Element(CellListBodyDef).AlignCenter()
                                      .Text(Qty.Format(l.Quantite)).FontSize(8f);
                                    lt.Cell().Element(CellListBodyDef).AlignRight()
                                      .Text($"{l.PrixUnitaireHT:N0}").FontSize(7.5f);
                                    // The last column prints each line's TotalTTC, while the
                                    // unit-price column shows the pre-tax price.
                                    lt.Cell().Element(CellListBodyDef).AlignRight()
                                      .Text($"{l.TotalTTC:N0}").FontSize(8f);
                                }
                            });
                        });
                    }

                    // ── F. Attestation texte finale ─────────────────────────────
                    col.Item().PaddingTop(11f).Background(Color.FromHex(editGreenLight))
                      .Border(0.8f).BorderColor(Color.FromHex(editGreen))
                      .Padding(10f).Column(co =>
                    {
                        // Section F repeats the tinted, bordered style of section C and holds the
                        // closing declaration.
                        co.Item().Text("F.  " + T("TEXTE D'ATTESTATION OFFICIEL"))
                          .Bold().FontSize(9.5f).FontColor(Color.FromHex(editGreenHead));
                        co.Item().PaddingTop(3).LineHorizontal(0.8f).LineColor(Color.FromHex(editGreen));
                        // Each half of the declaration is translated separately and joined with a
                        // newline, so the break falls in the same place in every language.
                        co.Item().PaddingTop(10f).Text(
                            isPreq
                                ? T("Prérequis reçus — je déclare avoir obligatoirement besoin des éléments") + "\n" + T("ci-dessous pour exécuter la prestation ci-haute.")
                                : T("Certifié ne pas avoir pu obtenir les éléments matériels ci-dessus auprès")
                                  + "\n" + T("d'un autre fournisseur en raison d'une indisponibilité confirmée.")
                        )
                        .FontSize(9f).FontColor(Color.FromHex(editGreenTxt)).Bold()
                        .AlignCenter();
                    });

                    // ── Signature blocks ─────────────────────────────────────
                    col.Item().PaddingTop(18f).Row(sig =>
                    {
                        // The two signature blocks share the row width equally: the issuing
                        // business on the left and the client on the right.
                        sig.RelativeItem().Column(s1 =>
                        {
                            s1.Item().Text(T("AUTORITÉ GÉNÉRANT L'ATTESTATION"))
                              .Bold().FontSize(7.5f).FontColor(Color.FromHex(editGreenTxt));
                            s1.Item().PaddingTop(3).Text(model.BusinessName)
                              .FontSize(7.5f).FontColor(Colors.Grey.Darken1);
                            s1.Item().PaddingTop(2).LineHorizontal(0.8f).LineColor(Color.FromHex(editGreen));
                            // The issuer's signature block is dated with the emission date; the
                            // client's block instead reads "(Lu et accepté)".
                            s1.Item().PaddingTop(2).Text(model.DateEmission)
                              .FontSize(6.5f).FontColor(Colors.Grey.Medium);
                        });
                        sig.RelativeItem().PaddingLeft(2.5f).Column(s2 =>
                        {
                            s2.Item().Text(T("CLIENT BÉNÉFICIAIRE"))
                              .Bold().FontSize(7.5f).FontColor(Color.FromHex(editGreenTxt));
                            // Only a null client name shows the dash; an empty name prints as
                            // empty.
                            s2.Item().PaddingTop(3).Text(model.ClientName ?? "—")
                              .FontSize(7.5f).FontColor(Colors.Grey.Darken1);
                            s2.Item().PaddingTop(2).LineHorizontal(0.8f).LineColor(Color.FromHex(editGreen));
                            s2.Item().PaddingTop(2).Text(T("(Lu et accepté)"))
                              .FontSize(6.5f).FontColor(Colors.Grey.Medium);
                        });
                    });

                    // ── Footer ────────────────────────────────────────────────
                    col.Item().PaddingTop(10f).AlignCenter()
                       .Background(Color.FromHex(editGreenLight))
                       .PaddingVertical(5f).PaddingHorizontal(12f)
                       .Text(T("Attestation générée par") + " PAPYRIS — " + T("Copyright © 2026 VELNORIA"))
                       .FontSize(6.5f)
                       .FontColor(Color.FromHex(editGreenTxt));

                    // This orange and green bar mirrors the divider under the header and closes
                    // the attestation.
                    col.Item().Height(4.5f).Row(rwb =>
                    {
                        rwb.RelativeItem().Background(Color.FromHex(editOrange));
                        rwb.RelativeItem().Background(Color.FromHex(editGreen));
                    });
                    // Returning from the content lambda keeps the generic header, table and totals
                    // from being appended after the attestation.
                    return;
                }

                // =============================================================
                //  Bon de commande / Bon de livraison / Reçu / Facture
                //  En-tête commun : bloc émetteur, bloc titre (type du
                //  document), bloc client, QR code.
                // =============================================================

                // ── Marque de classement (Livraison / Facture) ───────────
                bool hasClassingMark = model.Kind.Equals("Bon de livraison", StringComparison.OrdinalIgnoreCase)
                    || model.Kind.Equals("Facture", StringComparison.OrdinalIgnoreCase);
                // Red is chosen for Facture and green for every other kind. The mark itself is
                // drawn only when hasClassingMark is true, that is for Facture and Bon de
                // livraison.
                Color cmColor = model.Kind.Equals("Facture", StringComparison.OrdinalIgnoreCase)
                    ? Colors.Red.Darken1
                    : Colors.Green.Darken1;
                // The mark's text is fixed French, not passed through T.
                string cmLabel = model.Kind.Equals("Facture", StringComparison.OrdinalIgnoreCase)
                    ? "FACTURE"
                    : "LIVRAISON";

                // ── Top bar ───────────────────────────────────────────────
                col.Item().Height(5).Background(accent);
                // The header row pairs the relative issuer frame on the left with the
                // constant-width title block on the right, 35 points below the top bar.
                col.Item().PaddingTop(35).Row(r =>
                {
                    // Cadre émetteur en 3 colonnes (Entreprise / Contribuable / Commercial).
                    var ig = model.Settings;
                    // The frame takes the width the title block leaves, and its columns share it.
                    r.RelativeItem().Row(r =>
                    {
                        // Each separator is an 8-point-wide strip with a thin grey border, placed
                        // before each of the three issuer columns.
                        void RenderColSeparator(IContainer elem)
                        {
                            elem.Width(8).AlignCenter()
                               .Border(0.5f).BorderColor(Colors.Grey.Lighten1);
                        }

                        // When the company column is hidden, companyName is null and the column
                        // title falls back to "—". When it is shown, a blank CompanyValue falls
                        // back to the business name.
                        var companyName = ig.ShowCompanyColumn
                            ? (string.IsNullOrWhiteSpace(ig.CompanyValue)
                                ? model.BusinessName
                                : ig.CompanyValue)
                            : null;

                        string businessType = string.IsNullOrWhiteSpace(ig.BusinessType) ? "" : ig.BusinessType;
                        // bThirdLine is computed here but printed in column 3, and only when role
                        // printing is enabled and a seller position exists.
                        string? bThirdLine = null;
                        if (ig.ShowBusinessTypeInPrint && !string.IsNullOrWhiteSpace(model.SellerPosition))
                            bThirdLine = T("Rôle : ") + model.SellerPosition!;

                        // Column shares of zero or less fall back to the defaults of 160, 160 and
                        // 170.
                        float compW = ig.PrintCompanyWidth > 0 ? (float)ig.PrintCompanyWidth : 160f;
                        // These widths act as relative weights, not points. With the defaults, the
                        // width left after the three 8-point separators is split 160:160:170, so
                        // the company column gets about 32.7%.
                        float taxW  = ig.PrintTaxpayerWidth > 0 ? (float)ig.PrintTaxpayerWidth : 160f;
                        float commW = ig.PrintCommercialWidth > 0 ? (float)ig.PrintCommercialWidth : 170f;

                        // Couleur du nom selon le préfixe du type (RC → CC → NIU/MF → CAMPUS).
                        Color hBusinessColor()
                        {
                            // The first matching prefix decides the colour, in this order: RC, CC,
                            // NIU or MF, then CAMPUS. "CMCC" starts with neither "RC" nor "CC", so
                            // it gets the grey default, as does a null or empty type.
                            var data = ig.BusinessType ?? string.Empty;
                            if (string.IsNullOrEmpty(data)) return Colors.Grey.Darken1;
                            if (data.StartsWith("RC", StringComparison.OrdinalIgnoreCase)) return Colors.Purple.Darken1;
                            if (data.StartsWith("CC", StringComparison.OrdinalIgnoreCase)) return Colors.Grey.Darken2;
                            if (data.StartsWith("NIU", StringComparison.OrdinalIgnoreCase)
                                || data.StartsWith("MF", StringComparison.OrdinalIgnoreCase)) return Colors.Blue.Darken1;
                            if (data.StartsWith("CAMPUS", StringComparison.OrdinalIgnoreCase)) return Colors.Orange.Darken1;
                            return Colors.Grey.Darken1;
                        }

                        // — Colonne 1 : ENTREPRISE
                        RenderColSeparator(r.ConstantItem(8));
                        // Column 1 shows the company name followed by optional detail lines, all
                        // gathered in compSubLines before rendering.
                        r.RelativeItem(compW).Column(cb =>
                        {
                            var compSubLines = new List<string>();
                            // All detail lines for this column depend on EmitContribuableLabels;
                            // when it is off, only the name is printed.
                            if (ig.EmitContribuableLabels)
                            {
                                // regs is the trimmed IssuerRccm, or the business type when
                                // IssuerRccm is null. Subloose can shorten it in place, so later
                                // prefix tests see the shortened value.
                                var regs = (model.IssuerRccm ?? businessType).Trim();
                                if (ig.ShowDisplayNameInPrint && !string.IsNullOrWhiteSpace(ig.DisplayNameInPrintValue))
                                    compSubLines.Add(ig.DisplayNameInPrintValue!);
                                // If regs starts with prefix followed by a whitespace and more
                                // text, that prefix and the whitespace are removed from regs
                                // itself. For kind "RC" the result is returned as is. For other
                                // kinds the kind is stripped the same way, but only from the
                                // returned string. For example, "RC N° 123" with prefix "RC N°"
                                // sets regs to "123".
                                string Subloose(string prefix, string kind)
                                {
                                    string pad = regs.Length >= prefix.Length ? regs[..prefix.Length] : regs;
                                    if (pad.Equals(prefix, StringComparison.OrdinalIgnoreCase))
                                        regs = regs.Length > prefix.Length + 1 &&
                                               char.IsWhiteSpace(regs[prefix.Length])
                                            ? regs[(prefix.Length + 1)..].TrimStart() : regs;
                                    if (!kind.Equals("RC", StringComparison.OrdinalIgnoreCase))
                                    {
                                        string padK = regs.Length >= kind.Length ? regs[..kind.Length] : regs;
                                        if (padK.Equals(kind, StringComparison.OrdinalIgnoreCase))
                                            return regs.Length > kind.Length + 1 &&
                                               char.IsWhiteSpace(regs[kind.Length])
                                            ? regs[(kind.Length + 1)..].TrimStart() : regs;
                                    }
                                    return regs;
                                }
                                // A registration containing a space uses the longer "RC N°"
                                // prefix. For "RC123" the short prefix matches, but the next
                                // character is not whitespace, so nothing is stripped and the line
                                // reads "RCCM RC123".
                                if ((ig.ShowRccmInPrint || ig.PrintRccmWhenEmpty) && !string.IsNullOrWhiteSpace(regs))
                                    compSubLines.Add(T("RCCM") + " " + (regs.Contains(' ') ? Subloose("RC N°", "RC") : Subloose("RC", "RC")));
                                // The C.C. line also requires the (possibly shortened) regs to
                                // start with CC or CMCC, and its value follows the label with no
                                // space added.
                                if ((ig.ShowCcInPrint || ig.PrintCcWhenEmpty) && !string.IsNullOrWhiteSpace(regs)
                                    && (regs.StartsWith("CC", StringComparison.OrdinalIgnoreCase)
                                        || regs.StartsWith("CMCC", StringComparison.OrdinalIgnoreCase)))
                                    compSubLines.Add(T("N°C.C.") + (regs.Contains(' ') ? Subloose("CC N°", "CC") : Subloose("CC", "CC")));
                                // niu / CAMPUS — mêmes règles
                                if (regs.StartsWith("NIU", StringComparison.OrdinalIgnoreCase) || regs.StartsWith("MF", StringComparison.OrdinalIgnoreCase))
                                    compSubLines.Add(T("Niu") + (regs.Contains(' ') ? Subloose("N° d'Imp\u00f4t", "NIU") : Subloose("NIU", "NIU")));
                                if (regs.StartsWith("CAMPUS", StringComparison.OrdinalIgnoreCase))
                                    compSubLines.Add(T("CAMPUS") + (regs.Contains(' ') ? Subloose("Ref EFEH", "CAMPUS") : Subloose("CAMPUS", "CAMPUS")));
                                if ((ig.ShowAddressInPrint || ig.PrintAddressWhenEmpty) && !string.IsNullOrWhiteSpace(model.IssuerAddress))
                                    compSubLines.Add(T("Adr.") + " " + model.IssuerAddress!);
                                if ((ig.ShowSectorInPrint || ig.PrintSectorWhenEmpty) && !string.IsNullOrWhiteSpace(ig.Sector))
                                    compSubLines.Add(T("Secteur") + Subloose("Secteur", "") + ig.Sector!);
                                if ((ig.ShowCompanySizeInPrint || ig.PrintCompanySizeWhenEmpty) && !string.IsNullOrWhiteSpace(ig.CompanySize))
                                    compSubLines.Add(T("Taille") + Subloose("Taille", "") + ig.CompanySize!);
                                if ((ig.ShowCompanyStatusInPrint || ig.PrintCompanyStatusWhenEmpty) && !string.IsNullOrWhiteSpace(ig.CompanyStatus))
                                    compSubLines.Add(T("Statut") + Subloose("Statut", "") + ig.CompanyStatus!);
                                if ((ig.ShowCountryInPrint || ig.PrintCountryWhenEmpty) && !string.IsNullOrWhiteSpace(ig.Country))
                                    compSubLines.Add(T("Pays") + Subloose("Pays", "") + ig.Country!);
                                if ((ig.ShowCurrencyInPrint || ig.PrintCurrencyWhenEmpty) && !string.IsNullOrWhiteSpace(ig.Currency))
                                    compSubLines.Add(T("Devise") + Subloose("Devise", "") + ig.Currency!);
                                if ((ig.ShowEmployeesInPrint || ig.PrintEmployeesWhenEmpty) && !string.IsNullOrWhiteSpace(ig.Employees))
                                    compSubLines.Add(T("Employ\u00e9s") + Subloose("Employ\u00e9s", "") + ig.Employees!);
                                if ((ig.ShowCapitalInPrint || ig.PrintCapitalWhenEmpty) && !string.IsNullOrWhiteSpace(ig.Capital))
                                    compSubLines.Add(T("Capital") + Subloose("Capital", "") + ig.Capital!);
                                if ((ig.ShowTaxInPrint || ig.PrintTaxWhenEmpty) && !string.IsNullOrWhiteSpace(ig.TaxProfile))
                                    compSubLines.Add(T("Impôt") + Subloose("N° d'Imp","") + ig.TaxProfile!);
                                if ((ig.ShowCampusInPrint || ig.PrintCampusWhenEmpty) && !string.IsNullOrWhiteSpace(ig.CampusRef))
                                    compSubLines.Add(T("CAMPUS") + Subloose("Ref EFEH","") + ig.CampusRef!);
                            }
                            // The name colour comes from BusinessType, not from the registration
                            // used in the detail lines.
                            var colCompanyName = hBusinessColor();
                            cb.Item().PaddingBottom(2)
                              .Text(companyName ?? "—").Bold().FontSize(7.3f).FontColor(colCompanyName);
                            // Detail lines are trimmed and drawn at 6.1 points directly under the
                            // name.
                            foreach (var raw in compSubLines)
                            {
                                var t = raw.Trim();
                                cb.Item().PaddingTop(0.1f)
                                  .Text(t).FontSize(6.1f).FontColor(Colors.Grey.Darken1);
                            }
                        });

                        // — Colonne 2 : CONTRIBUABLE
                        RenderColSeparator(r.ConstantItem(8));
                        r.RelativeItem(taxW).Column(cb =>
                        {
                            // Column 2 always shows ContribuableTitle. The legal form and VAT
                            // lines need both EmitContribuableLabels and their own Show flag, and
                            // they are printed even when the value is empty, giving "Forme : ".
                            cb.Item().PaddingBottom(2).Text(ig.ContribuableTitle).Bold().FontSize(7.3f).FontColor(Colors.Grey.Darken1);
                            var taxLbs = new List<string>();
                            if (ig.EmitContribuableLabels)
                            {
                                if (ig.ShowLegalStatusInPrint) taxLbs.Add($"{T("Forme")} : {ig.LegalStatus}");
                                if (ig.ShowTaxRateInPrint)     taxLbs.Add($"{T("TVA")} : {ig.TaxRate}");
                            }
                            foreach (var raw in taxLbs)
                            {
                                var t = raw.Trim();
                                cb.Item().PaddingTop(0.1f).Text(t).FontSize(6.1f).FontColor(Colors.Grey.Darken1);
                            }
                        });

                        // — Colonne 3 : COMMERCIAL
                        RenderColSeparator(r.ConstantItem(8));
                        r.RelativeItem(commW).Column(cb =>
                        {
                            // Column 3 is titled with the seller's legal name, or a dash when that
                            // is null.
                            cb.Item().PaddingBottom(2)
                              .Text(model.SellerLegalName ?? "—").Bold().FontSize(7.3f).FontColor(Colors.Grey.Darken1);
                            var commLines = new List<string>();

                            if (!string.IsNullOrWhiteSpace(model.DisplaySellerTypeLabel))
                                commLines.Add($"{T("Type")} : {model.DisplaySellerTypeLabel}");
                            if (!string.IsNullOrWhiteSpace(bThirdLine))
                                commLines.Add(bThirdLine);
                            if (!string.IsNullOrWhiteSpace(model.DisplayCommercialRole))
                                commLines.Add(T("Rôle : ") + model.DisplayCommercialRole!);

                            // The approval number needs both the model flag and a non-blank value.
                            if (model.ShowApprovalNumber && !string.IsNullOrWhiteSpace(model.DisplayCommercialApproval))
                                commLines.Add(T("Agrément : ") + model.DisplayCommercialApproval!);
                            // The signatory line appears only on the "Reçu" kind, with the block
                            // option enabled and a display name set.
                            if (ig.IncludeDisplayNameInContribuableBlock && model.Kind.Equals("Reçu", StringComparison.OrdinalIgnoreCase)
                                && !string.IsNullOrWhiteSpace(ig.DisplayNameInPrintValue))
                                commLines.Add($"{T("Signataire")} : {ig.DisplayNameInPrintValue!}");
                            foreach (var raw in commLines)
                            {
                                var t = raw.Trim();
                                cb.Item().PaddingTop(0.1f).Text(t).FontSize(6.1f).FontColor(Colors.Grey.Darken1);
                            }
                        });
                    });

                    // ── Bloc Titre & Métadonnées (droite) ────────────────────
                    r.ConstantItem((float)Math.Max(ig.PrintTitleBlockWidth, 100)).Column(co =>
                    {
                        // The title block has a fixed width of PrintTitleBlockWidth, but never
                        // less than 100 points, and shows the kind upper-cased at 16 points.
                        co.Item().Text(model.Kind.ToUpperInvariant())
                          .Bold().FontSize(16).FontColor(Colors.Black);

                        co.Item().PaddingTop(6).Column(meta =>
                        {
                            // The label takes the remaining width and the value sits in an
                            // 80-point right-aligned cell. A blank value leaves only the label on
                            // that row.
                            void Meta(string label, string value)
                            {
                                meta.Item().Row(mr =>
                                {
                                    mr.RelativeItem().Text(label).FontSize(7.5f).FontColor(Colors.Grey.Darken1);
                                    if (!string.IsNullOrWhiteSpace(value))
                                        mr.ConstantItem(80).AlignRight().Text(value).FontSize(8).Bold();
                                });
                            }
                            Meta(T("N°"), model.Number);
                            Meta(T("Date"), model.DateEmission);
                            // The validity row needs both ShowValidityDate and a non-blank diffuse
                            // validity date.
                            if (model.ShowValidityDate && !string.IsNullOrWhiteSpace(model.DateValiditeDiffuse))
                                Meta(T("Validité"), model.DateValiditeDiffuse!);
                            if (!string.IsNullOrWhiteSpace(model.SourceLabel))
                                Meta(T("Réf. Origine"), model.SourceLabel!);
                        });
                    });

                    // ── Client block ─
                    col.Item().PaddingTop(8).AlignRight().Column(co =>
                    {
                        // The enclosing block is appended to the outer page column from inside the
                        // row callback, so it stacks below the header row, aligned right.
                        co.Item().Text(T("Client")).Bold().FontSize(8).FontColor(accent);
                        if (!string.IsNullOrWhiteSpace(model.ClientName))
                            co.Item().PaddingTop(1).Text(model.ClientName!).Bold().FontSize(8.5f);
                        if (!string.IsNullOrWhiteSpace(model.ClientAddress))
                            co.Item().PaddingTop(1).Text(model.ClientAddress!).FontSize(7.5f).FontColor(Colors.Grey.Darken1);
                        // Only non-blank values among tax id, phone and email are kept, joined
                        // with " · ". When none remain, no line is added.
                        var ps = new[] { model.ClientTaxId, model.ClientPhone, model.ClientEmail }
                            .Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
                        if (ps.Count > 0) co.Item().PaddingTop(1).Text(string.Join(" · ", ps!)).FontSize(7).FontColor(Colors.Grey.Darken1);
                    });

                    // ── QR code (texte de référence) ───────────────────────
                    if (model.Settings.Modules.Contains("QR_CODE") && model.Settings.PrintQrCode)
                    {
                        // A non-blank QrText is used as is. Otherwise name, number, date and
                        // client are URI-escaped (so "A B" becomes "A%20B") and joined with pipes.
                        // The total is formatted with invariant N0, so 1500000 becomes
                        // "1,500,000", followed by the first three currency letters upper-cased,
                        // for example "fcfa" becomes "FCF".
                        string qrPayload = !string.IsNullOrWhiteSpace(model.Settings.QrText)
                             ? model.Settings.QrText
                             : $"{Uri.EscapeDataString(model.BusinessName)}|{Uri.EscapeDataString(model.Number)}|{Uri.EscapeDataString(model.DateEmission)}|Client:{Uri.EscapeDataString(model.ClientName ?? "")}|Total:{model.TotalTTC.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)} {model.Currency[..Math.Min(3, model.Currency.Length)].ToUpperInvariant()}";
                        // A null result means encoding failed, and the code is then left out
                        // rather than stopping the document.
                        byte[]? qrPng = GenerateQrCodeBytes(qrPayload);
                        if (qrPng != null)
                            col.Item().AlignRight().Image(qrPng).FitArea();
                    }
                });

                // ── Marque de classement : carte colorée alignée à droite.
                if (hasClassingMark)
                {
                    // The classing mark is a right-aligned white-on-colour card placed under the
                    // header, before the type banner.
                    col.Item().AlignRight()
                        .Background(cmColor)
                        .PaddingVertical(6).PaddingHorizontal(6)
                        .Text(cmLabel)
                        .Bold().FontSize(9).FontColor(Colors.White);
                }

                // ── Type ────────────────────
                col.Item().PaddingTop(2).AlignLeft()
                   .Background(accent)
                   .PaddingVertical(4).PaddingHorizontal(10)
                   .Text(model.DisplayType.ToUpperInvariant())
                   .Bold().FontSize(10).FontColor(PdfColors.White);

                //  Tableau d'articles
                col.Item().PaddingTop(10).Table(table => ComposeLinesTable(table, model, string.Empty));
                // The items table above is built with an empty template id, so ComposeLinesTable
                // uses its wider non-Compact widths and grey header. The totals row then receives
                // the base font size and 200.
                col.Item().PaddingTop(10).Row(row => ComposeTotalsRow(row, model, baseFontSize, 200));
            });
        });
    }

    /// <summary>
    /// The column definitions, header cells and body cells all test the same Show* flags in the
    /// same order, so the cell count per row always matches the columns. Description, quantity and
    /// total are always present: with every flag on there are 8 columns, with all off there are 3.
    /// "Compact" narrows columns and padding; "Moderne" colours the header.
    /// </summary>
    private static void ComposeLinesTable(TableDescriptor table, DocumentModel model, string templateId)
    {
        var s = model.Settings;
        table.ColumnsDefinition(cols =>
        {
            if (s.ShowReference) cols.ConstantColumn(templateId == "Compact" ? 60 : 75);
            cols.RelativeColumn(3);
            if (s.ShowUnit) cols.ConstantColumn(35);
            cols.ConstantColumn(35);
            if (s.ShowUnitPrice) cols.ConstantColumn(templateId == "Compact" ? 65 : 75);
            if (s.ShowDiscount) cols.ConstantColumn(templateId == "Compact" ? 50 : 55);
            if (s.ShowVatRate) cols.ConstantColumn(40);
            cols.ConstantColumn(templateId == "Compact" ? 75 : 85);
        });

        table.Header(header =>
        {
            // The header takes the primary colour only for "Moderne" without economic printing;
            // every other case uses light grey.
            var headerBgColor = s.EconomicPrinting ? Colors.Grey.Lighten3 : templateId == "Moderne" ? (Color)s.PrimaryColor : Colors.Grey.Lighten3;
            // White header text is used only when the Moderne primary colour is judged dark enough
            // by the contrast helper; otherwise the text is near-black.
            var isWhiteOnDarker = templateId == "Moderne" && !s.EconomicPrinting && ColorContrastHelper.ShouldUseWhiteText(s.PrimaryColor);
            var headerFontColor = isWhiteOnDarker ? Colors.White : Colors.Grey.Darken4;

            // Header cells use 3 points of padding in Compact and 5 otherwise.
            IContainer HeaderCell(IContainer c) => c.Background(headerBgColor).Padding(templateId == "Compact" ? 3f : 5f);

            if (s.ShowReference)
                HeaderCell(header.Cell()).Text(model.T("RÉF.")).Bold().FontSize(7.5f).FontColor(headerFontColor);
            HeaderCell(header.Cell()).Text(model.T("DÉSIGNATION / ARTICLE")).Bold().FontSize(7.5f).FontColor(headerFontColor);
            if (s.ShowUnit)
                HeaderCell(header.Cell()).AlignCenter().Text(model.T("UNITÉ")).Bold().FontSize(7.5f).FontColor(headerFontColor);
            HeaderCell(header.Cell()).AlignCenter().Text(model.T("QTÉ")).Bold().FontSize(7.5f).FontColor(headerFontColor);
            if (s.ShowUnitPrice)
                HeaderCell(header.Cell()).AlignRight().Text(model.T("P.U HT")).Bold().FontSize(7.5f).FontColor(headerFontColor);
            if (s.ShowDiscount)
                HeaderCell(header.Cell()).AlignRight().Text(model.T("REMISE")).Bold().FontSize(7.5f).FontColor(headerFontColor);
            if (s.ShowVatRate)
                HeaderCell(header.Cell()).AlignCenter().Text(model.T("TVA")).Bold().FontSize(7.5f).FontColor(headerFontColor);
            HeaderCell(header.Cell()).AlignRight().Text(model.T("TOTAL TTC")).Bold().FontSize(7.5f).FontColor(headerFontColor);
        });

        // Each line produces one body cell per defined column, in header order, so removing or
        // reordering a cell here must be matched in both blocks above.
        for (int i = 0; i < model.Lines.Count; i++)
        {
            var l = model.Lines[i];
            var rowBg = PdfColors.White;
            // Zebra striping colours odd indexes (the second, fourth and later rows) only for the
            // "Lignes alternées" style without economic printing.
            if (!s.EconomicPrinting && s.TableStyle == "Lignes alternées" && i % 2 == 1)
                rowBg = Colors.Grey.Lighten5;

            // "Bordures complètes" boxes every cell; any other style draws only a bottom rule.
            var hasBorder = s.TableStyle == "Bordures complètes";

            // Reference
            if (s.ShowReference)
                table.Cell().Element(c => CellBodyDef(c, ref rowBg, hasBorder)).Element(CellPaddingDef)
                     .Text(string.IsNullOrWhiteSpace(l.Reference) ? "—" : l.Reference).FontSize(7.5f).FontColor(Colors.Grey.Darken2);

            // The description cell always exists, and any non-blank details appear under it in
            // smaller grey text.
            table.Cell().Element(c => CellBodyDef(c, ref rowBg, hasBorder)).Element(CellPaddingDef)
                 .Column(col =>
                 {
                     col.Item().Text(l.Description).FontSize(7.5f);
                     if (!string.IsNullOrWhiteSpace(l.Details))
                         col.Item().Text(l.Details!).FontSize(6.5f).FontColor(Colors.Grey.Darken1);
                 });

            if (s.ShowUnit)
                table.Cell().Element(c => CellBodyDef(c, ref rowBg, hasBorder)).Element(CellPaddingDef)
                     .AlignCenter().Text(l.Unite).FontSize(7.5f);

            table.Cell().Element(c => CellBodyDef(c, ref rowBg, hasBorder)).Element(CellPaddingDef)
                 .AlignCenter().Text(Qty.Format(l.Quantite)).FontSize(8f).Bold();

            if (s.ShowUnitPrice)
                table.Cell().Element(c => CellBodyDef(c, ref rowBg, hasBorder)).Element(CellPaddingDef)
                     .AlignRight().Text($"{l.PrixUnitaireHT:N0}").FontSize(7.5f);

            // A positive discount is shown negated in orange, for example 500 as "-500". Zero or
            // negative values show a grey dash.
            if (s.ShowDiscount)
                table.Cell().Element(c => CellBodyDef(c, ref rowBg, hasBorder)).Element(CellPaddingDef)
                     .AlignRight().Text(l.Remise > 0 ? $"-{l.Remise:N0}" : "—").FontSize(7.5f).FontColor(l.Remise > 0 ? Colors.Orange.Darken2 : Colors.Grey.Darken1);

            // The "0.#" format drops a zero fraction and keeps one decimal, so 18 prints "18%" and
            // 5.5 prints "5.5%" with the culture's decimal separator.
            if (s.ShowVatRate)
                table.Cell().Element(c => CellBodyDef(c, ref rowBg, hasBorder)).Element(CellPaddingDef)
                     .AlignCenter().Text($"{l.TauxTva:0.#}%").FontSize(7).FontColor(Colors.Grey.Darken2);

            table.Cell().Element(c => CellBodyDef(c, ref rowBg, hasBorder)).Element(CellPaddingDef)
                 .AlignRight().Text($"{l.TotalTTC:N0}").FontSize(8f).Bold();
        }
    }

    /// <summary>
    /// Builds a PNG of the payload with error correction level M and 4 pixels per module, including
    /// the quiet zone. Any exception is swallowed and returned as null, which callers treat as "no
    /// image".
    /// </summary>
    private static byte[]? GenerateQrCodeBytes(string payload)
    {
        try
        {
            using var generator = new QRCodeGenerator();
            using var data = generator.CreateQrCode(
                payload,
                QRCodeGenerator.ECCLevel.M,
                forceUtf8: false);
            return new PngByteQRCode(data).GetGraphic(4, drawQuietZones: true);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Black header cell with 6 points of padding on all sides.
    /// </summary>
    private static IContainer DarkHeaderCell(IContainer c)
        => c.Background(Colors.Black).PaddingVertical(6).PaddingHorizontal(6);

    /// <summary>
    /// Value cell with a light bottom rule and 7 points of vertical padding; sections B and D use
    /// it for their value column.
    /// </summary>
    private static IContainer CellBottomBorderDef(IContainer c)
        => c.BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).PaddingVertical(7).PaddingHorizontal(6);

    /// <summary>
    /// Header cell filled with the given background colour.
    /// </summary>
    private static IContainer HeaderBackgroundCell(IContainer c, Color headBg)
        => c.Background(headBg).PaddingVertical(6).PaddingHorizontal(5);

    /// <summary>
    /// Body cell for section E, kept on one page by ShowEntire and underlined with a light grey
    /// rule.
    /// </summary>
    private static IContainer CellListBodyDef(IContainer c)
        => c.ShowEntire().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).PaddingVertical(6).PaddingHorizontal(5);

    /// <summary>
    /// Header cell fully boxed with a dark grey border on the given background.
    /// </summary>
    private static IContainer BoxedHeaderCell(IContainer c, Color hBg)
        => c.Background(hBg).Border(0.5f).BorderColor(Colors.Grey.Darken1).Padding(4);

    /// <summary>
    /// Plain 5-point padding; used alone for label cells and layered after CellBodyDef in the item
    /// table.
    /// </summary>
    private static IContainer CellPaddingDef(IContainer c)
        => c.PaddingVertical(5).PaddingHorizontal(5);

    /// <summary>
    /// Light grey header cell with a darker bottom rule, used for the section E table header.
    /// </summary>
    private static IContainer HCellHeader(IContainer c)
        => c.Background(Colors.Grey.Lighten3).BorderBottom(0.5f).BorderColor(Colors.Grey.Darken1).PaddingVertical(6).PaddingHorizontal(5);

    /// <summary>A body cell on the row's background, boxed when the table draws borders.</summary>
    private static IContainer CellBodyDef(IContainer c, ref Color rowBg, bool hasBorder)
        => hasBorder
            ? c.Background(rowBg).Border(0.5f).BorderColor(Colors.Grey.Lighten2)
            : c.Background(rowBg).BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2);
}
