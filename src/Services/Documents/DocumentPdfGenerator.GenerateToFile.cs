/*
 * Renders one commercial document from a DocumentModel as an A4 PDF and writes it to disk under a
 * name built from the document type and number. A single Generate call first works out the target
 * path. It then describes the page to QuestPDF in one nested composition: an optional tinted
 * background and rotated watermark, a header with the issuer and client blocks, a line-item table,
 * totals and payment status, bank details, a signature area with a QR code, and a legal footer
 * with page numbering. The model is only read. Colours worked out at the top of the body are
 * shared by the table and the notes box, and the column definitions, the header titles and each
 * row's cells are driven by the same Settings flags in the same order.
 */
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Services;
using System;
using System.IO;
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Mon_Gestionnaire_Pro.Services.Documents;

public static partial class DocumentPdfGenerator
{
    /// <summary>
    /// Writes the PDF and returns nothing. outputPath may be a folder or a file path, but the PDF's
    /// file name always comes from the model, so any file name inside outputPath is dropped.
    /// </summary>
    public static void Generate(DocumentModel model, string outputPath)
    {
        // The library license is assigned on every call, before any document is created. It is a
        // process-wide setting, so repeating it each time costs nothing.
        QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Community;

        // Nom de fichier propre basé sur le type et le numéro
        string cleanNumber = model.NumeroDocument.Replace("/", "-").Replace("\\", "-");
        // Slashes in the number become dashes so the number cannot open sub-folders. For example,
        // DocTypeName "Facture" with number "FA/12" gives "Facture_FA-12.pdf". DocTypeName itself
        // is used unchanged.
        string fileName = $"{model.DocTypeName}_{cleanNumber}.pdf";
        
        string finalOutputPath;
        // An existing directory receives the generated name directly. Any other value, such as a
        // file path or a folder that does not exist yet, is treated as a file path, and only its
        // parent directory is kept.
        if (Directory.Exists(outputPath))
        {
            finalOutputPath = Path.Combine(outputPath, fileName);
        }
        else
        {
            // GetDirectoryName returns null for a root or a bare file name. The empty fallback
            // then makes Path.Combine return just the file name, which resolves against the
            // process's current directory.
            string dir = Path.GetDirectoryName(outputPath) ?? "";
            finalOutputPath = Path.Combine(dir, fileName);
        }

        // This only describes the document. The composition lambdas below read the model and build
        // the layout, and the PDF is produced by the GeneratePdf call at the end.
        var doc = Document.Create(container =>
        {
            container.Page(page =>
            {
                // A4 with a 40-point margin on every side. The default text style of 8 pt dark
                // grey applies to every text element that does not set its own size or colour.
                page.Size(PageSizes.A4);
                page.Margin(40);
                page.DefaultTextStyle(x => x.FontSize(8f).FontColor(Colors.Grey.Darken3));

                // These four template names, compared case-sensitively and untrimmed, tint the
                // whole page with PrimaryColor. When the colour is empty, the page keeps its
                // default background.
                if ((model.Template == "Facture Lite" || model.Template == "Proforma Lite" || model.Template == "Devis Lite" || model.Template == "Devis Pro") && !string.IsNullOrWhiteSpace(model.PrimaryColor))
                    page.PageColor(QuestPDF.Infrastructure.Color.FromHex(model.PrimaryColor));

                // ─── FILIGRANE (Soldé / Payé) ─────────────────────────────────
                bool isSoldeDenied = model.DocumentType == "Proforma" &&
                    ((model.ReportedBalance < 0) || (model.DocTypeName != null && model.DocTypeName.Contains("Soldes non validés")));
                // isSoldeDenied, computed just above, holds only for a Proforma whose
                // ReportedBalance is negative or whose DocTypeName contains that phrase. It picks
                // a translucent red watermark instead of the green one. A null or empty watermark
                // text adds no foreground layer at all.
                string? wm = DocumentWatermark.GetText(model, true);
                if (!string.IsNullOrEmpty(wm))
                {
                    // The foreground layer is drawn over the page content, centred and rotated 30
                    // degrees counter-clockwise. The alpha values keep the 65 pt text faint enough
                    // for the table underneath to stay readable.
                    page.Foreground()
                        .AlignCenter().AlignMiddle()
                        .Rotate(-30)
                        .Text(model.T(wm))
                        .FontSize(65).Bold()
                        .FontColor(isSoldeDenied ? Colors.Red.Lighten3.WithAlpha(100) : Colors.Green.Lighten4.WithAlpha(120));
                }

                // ─── EN-TETE ─────────────────────────────────────────────────
                page.Header().PaddingBottom(8).Column(col =>
                {
                    // Upper header section
                    col.Item().Row(row =>
                    {
                        // Left: -- bloc Infos Société selon la demande --
                        row.RelativeItem(1).Column(c =>
                        {
                            // Logo Client
                            if (model.Settings.ShowLogo && !string.IsNullOrWhiteSpace(model.LogoPath) && System.IO.File.Exists(model.LogoPath))
                            {
                                // The logo appears only when ShowLogo is on and the file exists.
                                // An exception raised while adding the image is swallowed, so a
                                // broken logo leaves the block without it and generation
                                // continues.
                                try
                                {
                                    // MaxHeight(55) with FitArea scales the logo down to at most
                                    // 55 points high while keeping its proportions.
                                    c.Item().PaddingBottom(6).MaxHeight(55).Image(model.LogoPath).FitArea();
                                }
                                catch { }
                            }

                            // Badge Fiscal SYSCOHADA + devise comptable
                            if (!string.IsNullOrWhiteSpace(model.FiscalBadgeLine))
                            {
                                // The fiscal badge is a small bordered box holding FiscalBadgeLine
                                // followed by SyscohadaDevise. It is skipped when the badge line
                                // is blank.
                                c.Item().PaddingBottom(4).Row(badgeRow =>
                                {
                                    // A TVA total of zero or below switches the badge to the
                                    // orange palette, so a document without tax stands out from a
                                    // taxed one, which uses blue.
                                    bool isExempt = model.TotalTVA <= 0;
                                    string badgeText = model.FiscalBadgeLine + " " + model.SyscohadaDevise;

                                    badgeRow.AutoItem().PaddingRight(6).Border(0.8f)
                                        .BorderColor(isExempt ? Colors.Orange.Medium : Colors.Blue.Medium)
                                        .Background(isExempt ? Colors.Orange.Lighten4 : Colors.Blue.Lighten5)
                                        .Padding(3).Text(badgeText)
                                        .FontSize(7).Bold().FontColor(isExempt ? Colors.Orange.Darken2 : Colors.Blue.Darken2);
                                });
                            }

                            // Écriture Type + Numéro
                            c.Item().Text(model.DocTypeName.ToUpperInvariant())
                             .FontSize(20).Bold().FontColor(Colors.Black);

                            // Number and date sit on one line, with the date always in
                            // day/month/year form, for example "N° FA-12  ·  05/03/2024" for a
                            // document dated 5 March.
                            c.Item().PaddingTop(2).Text($"{model.T("N°")} {model.NumeroDocument}  ·  {model.DocDate:dd/MM/yyyy}")
                             .FontSize(9).FontColor(Colors.Blue.Darken2);

                            // RCCM
                            if (!string.IsNullOrWhiteSpace(model.Rccm))
                            {
                                // The RCCM line is printed only when a registration value exists.
                                // The same value is repeated in the footer's legal line.
                                c.Item().PaddingTop(4).Text($"{model.T("RCCM :")} {model.Rccm}")
                                 .FontSize(7.5f);
                            }

                            // Date de validité Devis
                            if (model.IsQuote && model.ValidUntil.HasValue)
                            {
                                // The expiry line needs both a quote and a ValidUntil value. A
                                // quote without a date, or any non-quote document, shows nothing
                                // here.
                                c.Item().PaddingTop(4).Text($"{model.T("Expire le :")} {model.ValidUntil.Value:dd/MM/yyyy}")
                                 .FontSize(7.5f).Bold().FontColor(Colors.Red.Darken1);
                            }
                        });

                        // Right: client + lieu de livraison + anti-doublon
                        row.RelativeItem(1).Column(c =>
                        {
                            // The right half of the header is right-aligned throughout. It holds
                            // the billing heading, then the client details and the status notices,
                            // each added only when its value is present.
                            c.Item().AlignRight().Text(model.T("FACTURÉ À"))
                             .FontSize(7).Bold().FontColor(Colors.Grey.Darken1);

                            // Only a null ClientName falls back to the "Client Inconnu" label. An
                            // empty string is printed as it is, which leaves a blank line.
                            c.Item().PaddingTop(3).AlignRight().Text(model.ClientName ?? model.T("Client Inconnu"))
                             .FontSize(10).Bold().FontColor(Colors.Black);

                            // The telephone number is printed as stored, without going through
                            // model.T.
                            if (!string.IsNullOrWhiteSpace(model.ClientTel))
                            {
                                c.Item().PaddingTop(2).AlignRight().Text(model.ClientTel)
                                 .FontSize(8).FontColor(Colors.Grey.Darken2);
                            }
                            // The name of whoever entered the document is shown in small grey text
                            // under the client block.
                            if (!string.IsNullOrWhiteSpace(model.CreatedBy))
                            {
                                c.Item().PaddingTop(2).AlignRight()
                                 .Text($"{model.T("Saisi par")} : {model.CreatedBy}")
                                 .FontSize(7).FontColor(Colors.Grey.Darken2);
                            }
                            // The delivery line carries a pin symbol. It appears only when a
                            // delivery location is recorded.
                            if (!string.IsNullOrWhiteSpace(model.DeliveryLocation))
                            {
                                c.Item().PaddingTop(5).AlignRight()
                                 .Text($"📍 {model.T("Livraison :")} {model.DeliveryLocation}")
                                 .FontSize(8).FontColor(Colors.Blue.Darken3);
                            }
                            // Nature de l'opération commerciale
                            if (!string.IsNullOrWhiteSpace(model.OperationNature))
                            {
                                // The operation nature is shown in italic purple when present.
                                c.Item().PaddingTop(3).AlignRight()
                                 .Text($"⚙ {model.T("Nature :")} {model.OperationNature}")
                                 .FontSize(7.5f).Italic().FontColor(Colors.Purple.Darken1);
                            }
                            // Cause d'annulation d'avoir
                            if (!string.IsNullOrWhiteSpace(model.AnnulationCause))
                            {
                                // The cancellation cause is shown in italic red when present.
                                c.Item().PaddingTop(3).AlignRight()
                                 .Text($"{model.T("Cause annulation :")} {model.AnnulationCause}")
                                 .FontSize(7.5f).Italic().FontColor(Colors.Red.Medium);
                            }
                            // Mention anti-doublon
                            var lData = LicenseService.GetCurrentLicense();
                            // The current license is fetched during composition. Under a "Trial"
                            // license the validity notice replaces the reprint notice, so a trial
                            // document never shows "COPIE N°" even when IsReprint is set.
                            if (lData.Type == "Trial")
                            {
                                c.Item().PaddingTop(4).AlignRight()
                                 .Text(model.T("DOCUMENT VALABLE 1 mois"))
                                 .FontSize(6).Bold().FontColor(Colors.Grey.Darken3);
                            }
                            else if (model.IsReprint)
                            {
                                // ReprintNumber is handed to model.T along with the "COPIE N°{0}"
                                // pattern, and the result is prefixed with a warning sign.
                                c.Item().PaddingTop(4).AlignRight()
                                 .Text($"⚠ {model.T("COPIE N°{0}", model.ReprintNumber)}")
                                 .FontSize(6.5f).Bold().FontColor(Colors.Red.Lighten1);
                            }
                            // Opération exonérée
                            if (model.IsTvaExemptOperation && !model.IsQuote && !model.IsProforma)
                            {
                                // The exempt-operation notice is limited to documents that are
                                // neither quotes nor proformas, even when IsTvaExemptOperation is
                                // set on them.
                                c.Item().PaddingTop(3).AlignRight()
                                 .Text(model.T("[ TVA OPÉRATION EXONÉRÉE ]"))
                                 .FontSize(7).Bold().FontColor(Colors.Orange.Darken3);
                            }
                        });
                    });
                });

                // ─── CORPS ───────────────────────────────────────────────────
                page.Content().PaddingVertical(8, Unit.Millimetre).Column(col =>
                {
                    // The template name is trimmed and lower-cased here, unlike the exact,
                    // case-sensitive check used for the page tint above. A null or blank template
                    // is treated as "pro".
                    var template = model.Template?.Trim().ToLower();
                    if (string.IsNullOrWhiteSpace(template)) template = "pro";
                    
                    // PrimaryColor falls back to "#0284C7". That value also counts as "not
                    // customised" in the white-row rule below.
                    var primaryHex = !string.IsNullOrWhiteSpace(model.PrimaryColor) ? model.PrimaryColor : "#0284C7";

                    // Each entry holds header, row and text colours, in that order. Four named
                    // palettes are fixed. Every other template, including "pro", takes its header
                    // colour from primaryHex.
                    string[] defaultConfig = template switch
                    {
                        "swift" => new[] { "#FF8C00", "#FFFFFF", "#333333" },
                        "ocean" => new[] { "#0369A1", "#F0F9FF", "#0C4A6E" },
                        "flash" => new[] { "#E11D48", "#FFF1F2", "#881337" },
                        "eco" => new[] { "#059669", "#ECFDF5", "#064E3B" },
                        _ => new[] { primaryHex, "#F8FAFC", "#1E293B" }
                    };

                    // Verify if database overrides exist and are not empty
                    string headerHex = !string.IsNullOrWhiteSpace(model.HeaderColor) ? model.HeaderColor : defaultConfig[0];
                    // A non-blank HeaderColor, RowColor or TextColor on the model replaces the
                    // matching palette slot, one slot at a time.
                    string rawRowHex = !string.IsNullOrWhiteSpace(model.RowColor) ? model.RowColor : defaultConfig[1];
                    string textHex = !string.IsNullOrWhiteSpace(model.TextColor) ? model.TextColor : defaultConfig[2];

                    // Si la ligne est le blanc pur par défaut (#FFFFFF) ou non définie, on applique le fond par défaut du design pro
                    if (string.IsNullOrWhiteSpace(rawRowHex) || rawRowHex.Equals("#FFFFFF", StringComparison.OrdinalIgnoreCase))
                    {
                        // When the row colour ends up white, all three colours are rebuilt, even
                        // ones that came from model overrides. For example, "swift" without
                        // overrides starts with row "#FFFFFF", so with primary "#0284C7" (treated
                        // as unchanged) the result is header "#FF8C00", row "#FFF7ED" and text
                        // "#7C2D12". A primary colour outside the three listed values would become
                        // the header colour instead.
                        var userChangedPrimary = !primaryHex.Equals("#4F46E5", StringComparison.OrdinalIgnoreCase) && !primaryHex.Equals("#0284C7", StringComparison.OrdinalIgnoreCase) && !primaryHex.Equals("#FFFFFF", StringComparison.OrdinalIgnoreCase);
                        headerHex = userChangedPrimary ? primaryHex : (template == "ocean" ? "#0369A1" : (template == "swift" ? "#FF8C00" : (template == "flash" ? "#E11D48" : (template == "eco" ? "#059669" : "#0284C7"))));
                        rawRowHex = template == "ocean" ? "#F0F9FF" : (template == "swift" ? "#FFF7ED" : (template == "flash" ? "#FFF1F2" : (template == "eco" ? "#ECFDF5" : "#F8FAFC")));
                        textHex = template == "ocean" ? "#0C4A6E" : (template == "swift" ? "#7C2D12" : (template == "flash" ? "#881337" : (template == "eco" ? "#064E3B" : "#1E293B")));
                    }

                    // The three hex strings become QuestPDF colours once here. They are shared by
                    // every header cell, the zebra rows, the row borders and the coloured text
                    // below.
                    QuestPDF.Infrastructure.Color headerColor = QuestPDF.Infrastructure.Color.FromHex(headerHex);
                    QuestPDF.Infrastructure.Color rowColor = QuestPDF.Infrastructure.Color.FromHex(rawRowHex);
                    QuestPDF.Infrastructure.Color textColor = QuestPDF.Infrastructure.Color.FromHex(textHex);

                    col.Item().Table(table =>
                    {
                        // Each Settings flag adds one column, and the header block and the per-row
                        // cells test the same flags in the same order. The table places cells left
                        // to right, so one missing or extra check would shift every following cell
                        // into the wrong column. Only the name column is relative; it takes
                        // whatever width the fixed columns leave.
                        table.ColumnsDefinition(cols =>
                        {
                            if (model.Settings.ShowColRowNum)  cols.ConstantColumn(20);
                            if (model.Settings.ShowColSap)     cols.ConstantColumn(30);
                            if (model.Settings.ShowColRef)     cols.ConstantColumn(45);
                            if (model.Settings.ShowColName)    cols.RelativeColumn(3.2f);
                            if (model.Settings.ShowColQty)     cols.ConstantColumn(24);
                            if (model.Settings.ShowColUnit)    cols.ConstantColumn(28);
                            if (model.Settings.ShowColPU)      cols.ConstantColumn(44);
                            if (model.Settings.ShowColRemise)  cols.ConstantColumn(34);
                            if (model.Settings.ShowColTVA)     cols.ConstantColumn(30);
                            if (model.Settings.ShowColTotal)          cols.ConstantColumn(62);
                            if (model.Settings.ShowColPoidsTotalLot) cols.ConstantColumn(50);
                            if (model.Settings.ShowColPoidNta)       cols.ConstantColumn(44);
                            if (model.Settings.ShowColPoidTotal)     cols.ConstantColumn(44);
                            if (model.Settings.ShowColOrigine)       cols.ConstantColumn(34);
                            if (model.Settings.ShowColVol)           cols.ConstantColumn(38);
                            if (model.Settings.ShowColDlc)           cols.ConstantColumn(40);
                            if (model.Settings.ShowColBureau2)        cols.ConstantColumn(42);
                        });

                        table.Header(header =>
                        {
                            // Helper for one header cell: header-coloured background, bold white
                            // 7.5 pt text, left aligned. The title goes through model.T.
                            Action<string, uint, bool> th = (title, p, isRight) =>
                                header.Cell().Background(headerColor).Padding(5).PaddingHorizontal(4)
                                      .AlignLeft().AlignMiddle()
                                      .Text(model.T(title)).FontSize(7.5f).Bold().FontColor(QuestPDF.Helpers.Colors.White);

                            if (model.Settings.ShowColRowNum) th("N°", 20, false);
                            if (model.Settings.ShowColSap)    th("SAP", 30, false);
                            if (model.Settings.ShowColRef)    th("RÉF", 45, false);
                            if (model.Settings.ShowColName)   th("DÉSIGNATION", 250, false);
                            // In box mode the quantity heading gets a " (BOX)" suffix. Trim
                            // removes stray spaces from the combined text.
                            if (model.Settings.ShowColQty)    th((model.T("QTÉ") + (model.ConversionActive ? " (BOX)" : string.Empty)).Trim(), 24, true);
                            if (model.Settings.ShowColUnit)   th("UNIT", 28, false);
                            // The unit-price heading always carries a suffix, " (BOX)" in box mode
                            // and " (CASE)" otherwise. The total heading follows the same rule.
                            if (model.Settings.ShowColPU)     th((model.T("PU HT") + (model.ConversionActive ? " (BOX)" : " (CASE)")).Trim(), 44, true);
                            if (model.Settings.ShowColRemise) th("REMISE", 34, false);
                            if (model.Settings.ShowColTVA)    th(model.T("TVA %"), 30, false);
                            if (model.Settings.ShowColTotal)          th(model.T("TOTAL HT") + (model.ConversionActive ? " (BOX)" : " (CASE)"), 62, true);
                            if (model.Settings.ShowColPoidsTotalLot) th(model.T("TTL LOT"), 50, true);
                            if (model.Settings.ShowColPoidNta)       th(model.T("PDS NTA"), 44, true);
                            if (model.Settings.ShowColPoidTotal)     th(model.T("PDS BRUT"), 44, true);
                            if (model.Settings.ShowColOrigine)       th(model.T("ORIG"), 34, false);
                            if (model.Settings.ShowColVol)           th(model.T("VOL"), 38, true);
                            if (model.Settings.ShowColDlc)           th(model.T("DLC"), 40, false);
                            if (model.Settings.ShowColBureau2)        th(model.T("BUR"), 42, false);
                        });

                        // rIdx counts rendered lines. It drives both the zebra shading and the
                        // 1-based row number, so it is incremented only after every cell of a line
                        // has been added.
                        int rIdx = 0;
                        foreach (var l in model.Lines)
                        {
                            // Even indexes take the row colour and odd ones are white: the first
                            // line is tinted, the second is white, and so on.
                            var bg = rIdx % 2 == 0 ? rowColor : QuestPDF.Helpers.Colors.White;
                            // The line amount is quantity times unit price. The total column
                            // prints it, and it is computed once per line.
                            decimal netHT = l.Quantite * l.PrixUnitaireHT;
                            // A positive RemiseLignePct turns on both the discount note under the
                            // article name and the coloured value in the discount column.
                            bool showDiscount = l.RemiseLignePct > 0;

                            // Row numbers start at 1, from rIdx + 1.
                            if (model.Settings.ShowColRowNum)
                                table.Cell().Background(bg).Padding(4).PaddingHorizontal(4).AlignLeft()
                                     .Text((rIdx + 1).ToString()).FontSize(7.2f).FontColor(textColor);

                            // A null SAP code prints as "-" so the cell keeps its height.
                            if (model.Settings.ShowColSap)
                                table.Cell().Background(bg).Padding(4).PaddingHorizontal(4).AlignLeft()
                                     .Text(l.SapCode ?? "-").FontSize(6.5f).FontColor(Colors.Grey.Darken1);

                            // The article code is printed as stored.
                            if (model.Settings.ShowColRef)
                                table.Cell().Background(bg).Padding(4).PaddingHorizontal(4).AlignLeft()
                                     .Text(l.CodeArticle).FontSize(7f).FontColor(Colors.Grey.Darken1);

                            if (model.Settings.ShowColName)
                            {
                                // The name cell is a small column. The bold article name comes
                                // first, then optional grammage, packaging, box-mode and discount
                                // lines, each only when it has something to show.
                                var nameBox = table.Cell().Background(bg)
                                     .BorderBottom(0.5f).BorderColor(rowColor)
                                     .Padding(4).PaddingHorizontal(4).AlignLeft();
                                nameBox.Column(col =>
                                {
                                    col.Item().Text(l.ArticleNom).FontSize(8f).Bold().FontColor(textColor);
                                    
                                    // Grammage appears only when non-blank.
                                    if (!string.IsNullOrWhiteSpace(l.Grammage))
                                        col.Item().PaddingTop(1).Text($"{model.T("Grammage : ")}{l.Grammage}").FontSize(6.5f).FontColor(Colors.Grey.Darken3);
                                    
                                    if (!string.IsNullOrWhiteSpace(l.Emballage))
                                    {
                                        col.Item().PaddingTop(1).Text($"{model.T("Conditionnement : ")}\"{l.Emballage}\"").FontSize(6.5f).FontColor(Colors.Grey.Darken3);
                                        // The pieces-per-box and pallet lines need box mode and a
                                        // non-blank Emballage, because they are nested inside the
                                        // packaging check.
                                        if (model.ConversionActive)
                                        {
                                            col.Item().PaddingTop(1).Text(model.T("Piéces inc. : \"{0}\"", l.UpTiPerBox)).FontSize(6.5f).FontColor(Colors.Blue.Darken1);
                                            col.Item().PaddingTop(1).Text(model.T("Cond. PALETTE : \"{0}\"", l.PalettisationInfo)).FontSize(6.5f).FontColor(Colors.Orange.Darken1);
                                        }
                                    }

                                    // The discount note repeats RemiseAffichage, the same text
                                    // shown in the discount column.
                                    if (showDiscount)
                                        col.Item().PaddingTop(2).Text($"{model.T("Remise : ")}{l.RemiseAffichage}")
                                             .FontSize(6.5f).Bold().FontColor(Colors.Orange.Darken2);
                                });
                            }

                            // In box mode the quantity is divided by UpCsPerBox, clamped to at
                            // least 1, and printed with no decimals. 48 units at 12 per box shows
                            // 4, 50 units shows 4 after rounding, and a pack size of 0 divides by
                            // 1.
                            if (model.Settings.ShowColQty)
                                table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(rowColor)
                                     .Padding(4).PaddingHorizontal(4).AlignRight()
                                     .Text((model.ConversionActive ? l.Quantite / Math.Max(l.UpCsPerBox, 1m) : l.Quantite).ToString("N0")).FontSize(8f).FontColor(textColor);

                            // The unit label goes through model.T and is printed in grey italic.
                            if (model.Settings.ShowColUnit)
                                table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(rowColor)
                                     .Padding(4).PaddingHorizontal(4).AlignLeft()
                                     .Text(model.T(l.Unite)).FontSize(7f).Italic().FontColor(Colors.Grey.Darken1);

                            // In box mode the unit price is multiplied by units per box, so 12 per
                            // box at 500 prints as 6000. Like the quantity, the pack size is
                            // clamped to at least 1.
                            if (model.Settings.ShowColPU)
                                table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(rowColor)
                                     .Padding(4).PaddingHorizontal(4).AlignRight()
                                     .Text($"{(model.ConversionActive ? l.PrixUnitaireHT * Math.Max(l.UpCsPerBox, 1m) : l.PrixUnitaireHT):N0}").FontSize(7.5f).FontColor(textColor);

                            // The discount column shows RemiseAffichage in orange when a discount
                            // applies, and a grey "-" otherwise.
                            if (model.Settings.ShowColRemise)
                                table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(rowColor)
                                     .Padding(4).PaddingHorizontal(4).AlignRight()
                                     .Text(showDiscount ? l.RemiseAffichage : "-").FontSize(7f).FontColor(showDiscount ? Colors.Orange.Darken2 : Colors.Grey.Medium);

                            // The TVA rate is printed as stored, followed by a percent sign, for
                            // example "18%".
                            if (model.Settings.ShowColTVA)
                                table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(rowColor)
                                     .Padding(4).PaddingHorizontal(4).AlignRight()
                                     .Text($"{l.TVATaux}%").FontSize(7f).FontColor(Colors.Grey.Darken1);

                            // In box mode the line total stays quantity times unit price; with 48
                            // units at 500 and 12 per box this prints 24000.
                            if (model.Settings.ShowColTotal)
                                table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(rowColor)
                                     .Padding(4).PaddingHorizontal(4).AlignRight()
                                     .Text($"{netHT:N0}").FontSize(8f).Bold().FontColor(textColor);

                            // The lot, net and gross weights use two decimals and "kg". A value of
                            // zero or below shows "-", so 12.5 prints "12.50 kg".
                            if (model.Settings.ShowColPoidsTotalLot)
                                table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(rowColor)
                                     .Padding(4).PaddingHorizontal(4).AlignRight()
                                     .Text(l.PoidsTotalLot > 0 ? $"{l.PoidsTotalLot:F2} kg" : "-").FontSize(6.8f).Bold().FontColor(Colors.Grey.Darken2);

                            if (model.Settings.ShowColPoidNta)
                                table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(rowColor)
                                     .Padding(4).PaddingHorizontal(4).AlignRight()
                                     .Text(l.PoidsNta > 0 ? $"{l.PoidsNta:F2} kg" : "-").FontSize(6.8f).Bold().FontColor(Colors.Grey.Darken2);

                            if (model.Settings.ShowColPoidTotal)
                                table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(rowColor)
                                     .Padding(4).PaddingHorizontal(4).AlignRight()
                                     .Text(l.PoidsBrut > 0 ? $"{l.PoidsBrut:F2} kg" : "-").FontSize(6.8f).Bold().FontColor(Colors.Grey.Darken1);

                            if (model.Settings.ShowColOrigine)
                                table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(rowColor)
                                     .Padding(4).PaddingHorizontal(4).AlignLeft()
                                     .Text(l.Origine ?? "-").FontSize(7f).FontColor(Colors.Grey.Darken1);

                            // Volume follows the same rule as the weights, two decimals with "M³"
                            // and "-" for zero or below.
                            if (model.Settings.ShowColVol)
                                table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(rowColor)
                                     .Padding(4).PaddingHorizontal(4).AlignRight()
                                     .Text(l.Volume > 0 ? $"{l.Volume:F2} M³" : "-").FontSize(6.8f).Bold().FontColor(Colors.Grey.Medium);

                            // DateTime.MinValue marks a missing expiry date and prints "-". Any
                            // other date is shown as day/month/year.
                            if (model.Settings.ShowColDlc)
                                table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(rowColor)
                                     .Padding(4).PaddingHorizontal(4).AlignLeft()
                                     .Text(l.DatePeremption == DateTime.MinValue ? "-" : l.DatePeremption.ToString("dd/MM/yyyy")).FontSize(7f).FontColor(Colors.Grey.Darken1);

                            // A null Bureau2 value prints as "-".
                            if (model.Settings.ShowColBureau2)
                                table.Cell().Background(bg).BorderBottom(0.5f).BorderColor(rowColor)
                                     .Padding(4).PaddingHorizontal(4).AlignLeft()
                                     .Text(l.Bureau2 ?? "-").FontSize(6.8f).FontColor(Colors.Grey.Medium);

                            // Moves to the next line's shading and row number.
                            rIdx++;
                        }
                    });

                    // ─── BLOC BAS (Totaux + NIF/Sign) ────────────────────────
                    col.Item().PaddingTop(8).Row(row =>
                    {
                        // The bottom block splits the width 3 to 2: the notes and the amount in
                        // words on the left, the totals on the right.
                        row.RelativeItem(3).Column(left =>
                        {
                            // Notes & Conditions
                            if (!string.IsNullOrWhiteSpace(model.Notes))
                            {
                                // The notes box has a light grey background with a bottom border
                                // in primaryHex, not in the table's header colour.
                                left.Item().Background(Colors.Grey.Lighten4)
                                    .BorderBottom(2).BorderColor(QuestPDF.Infrastructure.Color.FromHex(primaryHex))
                                    .CornerRadiusTopRight(4).CornerRadiusBottomRight(4)
                                    .Padding(6).Text(model.Notes ?? "")
                                    .FontSize(7).Italic().FontColor(Colors.Grey.Darken3);
                            }

                            // Montant en Lettres globalise
                            left.Item().PaddingTop(6).Border(0.5f).BorderColor(Colors.Grey.Lighten2)
                                .Padding(5).Text(text =>
                                {
                                    // A document flagged IsDevis uses the quote wording for the
                                    // amount-in-words label, and every other document uses the
                                    // settlement wording.
                                    text.Span(model.IsDevis ? model.T("Devis de: ") : model.T("Arrêté à la somme de: "))
                                        .FontSize(7.5f).Bold().FontColor(Colors.Grey.Darken1);
                                    // A prepared AmountInWords is used when present. If it is
                                    // null, the text comes from NumberToWordsConverter, which for
                                    // a quote receives ProjectedAmount.
                                    text.Span(model.AmountInWords ?? NumberToWordsConverter.ConvertToFrenchCurrency(model.IsDevis ? model.ProjectedAmount : 0))
                                        .FontSize(7.5f).Italic().FontColor(Colors.Grey.Darken3);
                                });
                        });

                        // The totals column is built from a list of label and value rows, followed
                        // by a rule, the grand total and the payment lines.
                        row.RelativeItem(2).PaddingLeft(12).Column(tot =>
                        {
                            // Adds one label/value row. bold makes both sides black and bold. A
                            // non-null color is applied last, so it overrides the black on the
                            // value side only, while the label stays black.
                            Action<string, string, bool, float, string?> addTotalLine = (label, val, bold, size, color) =>
                            {
                                tot.Item().PaddingVertical(1.5f).Row(r =>
                                {
                                    var lblText = r.RelativeItem().Text(model.T(label)).FontSize(size).FontColor(QuestPDF.Helpers.Colors.Grey.Darken3);
                                    if (bold) { lblText.Bold().FontColor(QuestPDF.Helpers.Colors.Black); }

                                    var valText = r.RelativeItem().AlignRight().Text(val).FontSize(size);
                                    if (bold) { valText.Bold().FontColor(QuestPDF.Helpers.Colors.Black); }
                                    if (color != null) { valText.FontColor(color); }
                                });
                            };

                            // Every amount below is printed with no decimals and followed by the
                            // configured currency.
                            string curr = AppConfig.Currency;

                            // The SYSCOHADA cascade walks from gross amount to net. The gross line
                            // is always shown. Commercial reductions and escompte each add a
                            // deduction line plus a bold subtotal, but only when positive.
                            // Transport and packaging add lines only when positive.
                            if (model.HasSyscohadaCascadeExtras)
                            {
                                addTotalLine("Montant Brut HT", $"{model.EffectiveMontantBrutHT:N0} {curr}", false, 8, null);
                                if (model.EffectiveReductionsCommercialesHT > 0)
                                {
                                    addTotalLine("Remise globale", $"-{model.EffectiveReductionsCommercialesHT:N0} {curr}", false, 8, Colors.Orange.Darken2);
                                    addTotalLine("Net commercial HT", $"{model.EffectiveNetCommercialHT:N0} {curr}", true, 8, null);
                                }
                                if (model.EscompteHT > 0)
                                {
                                    addTotalLine("Escompte", $"-{model.EscompteHT:N0} {curr}", false, 8, Colors.Orange.Darken2);
                                    addTotalLine("Net financier HT", $"{model.EffectiveNetFinancierHT:N0} {curr}", true, 8, null);
                                }
                                if (model.FraisTransportHT > 0)
                                    addTotalLine("Frais de transport", $"+{model.FraisTransportHT:N0} {curr}", true, 8, Colors.Blue.Darken2);
                                // EmballagesConsignes picks the returnable-packaging label,
                                // otherwise the plain packaging label.
                                if (model.EmballagesHT > 0)
                                    addTotalLine(model.EmballagesConsignes ? "Emballages consignés" : "Emballages", $"+{model.EmballagesHT:N0} {curr}", false, 8, Colors.Blue.Darken2);
                            }

                            // The subtotal and TVA lines are shown for every document, with or
                            // without the cascade.
                            addTotalLine("Sous-total HT", $"{model.TotalHT:N0} {curr}", true, 8, null);
                            // The TVA label shows the effective rate, TotalTVA divided by TotalHT
                            // times 100, to two decimals. 18000 on 100000 gives "18.00%". A
                            // TotalHT of zero or below shows 0 instead of dividing.
                            addTotalLine(model.T("TVA ({0:0.00}%)", model.TotalHT > 0 ? (model.TotalTVA / model.TotalHT) * 100m : 0m), $"{model.TotalTVA:N0} {curr}", true, 8, null);

                            // Other taxes appear only when positive, as an addition.
                            if (model.AutresTaxes > 0)
                                addTotalLine("Autres taxes", $"+{model.AutresTaxes:N0} {curr}", true, 8, null);

                            // Outside the cascade, the global discount is listed after the taxes.
                            // With the cascade it was already shown as a reduction above, so it
                            // never appears twice.
                            if (!model.HasSyscohadaCascadeExtras && model.RemiseGlobale > 0)
                                addTotalLine("Remise globale", $"-{model.RemiseGlobale:N0} {curr}", true, 8, Colors.Orange.Darken2);

                            // A thick black rule separates the detail lines from the grand total.
                            tot.Item().PaddingVertical(4).LineHorizontal(1.5f).LineColor(QuestPDF.Helpers.Colors.Black);

                            tot.Item().PaddingVertical(2).Row(r =>
                            {
                                // The TTC total is the largest text in the block, at 11 pt bold.
                                r.RelativeItem().Text(model.T("TOTAL TTC")).FontSize(11).Bold().FontColor(QuestPDF.Helpers.Colors.Black);
                                r.RelativeItem().AlignRight().Text($"{model.TotalTTC:N0} {curr}").FontSize(11).Bold().FontColor(QuestPDF.Helpers.Colors.Black);
                            });

                            // The document counts as fully paid when IsPaid is set, or when the
                            // total is positive, nothing remains and the amount received covers
                            // the total. Fully paid shows the TTC total, not the amount received,
                            // so 120000 received on 118000 still prints 118000.
                            if (model.IsPaid || (model.TotalTTC > 0 && model.ResteAPayer <= 0 && model.MontantRecu >= model.TotalTTC))
                            {
                                tot.Item().PaddingTop(2).Row(r =>
                                {
                                    r.RelativeItem().Text(model.T("Payé")).FontSize(9).Bold().FontColor(QuestPDF.Infrastructure.Color.FromHex("#16A34A"));
                                    r.RelativeItem().AlignRight().Text($"{model.TotalTTC:N0} {curr}").FontSize(9).Bold().FontColor(QuestPDF.Infrastructure.Color.FromHex("#16A34A"));
                                });
                            }
                            else if (model.MontantRecu > 0)
                            {
                                // Partial payment shows the amount received and then the remaining
                                // balance, both as stored on the model.
                                tot.Item().PaddingTop(2).Row(r =>
                                {
                                    r.RelativeItem().Text(model.T("Payé")).FontSize(8.5f).Bold().FontColor(QuestPDF.Infrastructure.Color.FromHex("#16A34A"));
                                    r.RelativeItem().AlignRight().Text($"{model.MontantRecu:N0} {curr}").FontSize(8.5f).Bold().FontColor(QuestPDF.Infrastructure.Color.FromHex("#16A34A"));
                                });
                                tot.Item().PaddingTop(1).Row(r =>
                                {
                                    r.RelativeItem().Text(model.T("Reste à payer")).FontSize(9.5f).Bold().FontColor(QuestPDF.Helpers.Colors.Red.Darken2);
                                    r.RelativeItem().AlignRight().Text($"{model.ResteAPayer:N0} {curr}").FontSize(9.5f).Bold().FontColor(QuestPDF.Helpers.Colors.Red.Darken2);
                                });
                            }
                            else if (model.ResteAPayer > 0)
                            {
                                // With no payment received but a positive balance, only the
                                // remaining amount is shown. When no branch matches, no payment
                                // line is added.
                                tot.Item().PaddingTop(2).Row(r =>
                                {
                                    r.RelativeItem().Text(model.T("Reste à payer")).FontSize(9.5f).Bold().FontColor(QuestPDF.Helpers.Colors.Red.Darken2);
                                    r.RelativeItem().AlignRight().Text($"{model.ResteAPayer:N0} {curr}").FontSize(9.5f).Bold().FontColor(QuestPDF.Helpers.Colors.Red.Darken2);
                                });
                            }
                        });
                    });

                    // ARRÊTÉ INVENTAIRE
                    if (!string.IsNullOrWhiteSpace(model.InventoryFooter))
                    {
                        // The inventory footer is centred under the totals, only when it has text.
                        col.Item().PaddingTop(12).AlignCenter().Text(model.InventoryFooter)
                           .FontSize(8.5f).Bold().Italic().FontColor(QuestPDF.Helpers.Colors.Grey.Darken3);
                    }

                    // SIGNATURES + CACHET + QR CODE
                    col.Item().PaddingTop(15).Row(row =>
                    {
                        // Bank & Mobile column (LEFT)
                        row.RelativeItem(3).Column(left =>
                        {
                            // The bank box appears when bank details, mobile payment or both
                            // exist. Its title is always shown and each detail is added only when
                            // non-blank.
                            if (!string.IsNullOrWhiteSpace(model.BankDetails) || !string.IsNullOrWhiteSpace(model.MobilePayment))
                            {
                                left.Item().Background(Colors.Grey.Lighten4).CornerRadius(4).Padding(8).Column(b =>
                                {
                                    b.Item().Text(model.T("Coordonnées Bancaires")).FontSize(8).Bold().FontColor(Colors.Black);
                                    if (!string.IsNullOrWhiteSpace(model.BankDetails))
                                    {
                                        b.Item().PaddingTop(2).Text(model.BankDetails).FontSize(7.2f).FontColor(Colors.Grey.Darken3);
                                    }
                                    if (!string.IsNullOrWhiteSpace(model.MobilePayment))
                                    {
                                        b.Item().PaddingTop(2).Text(model.T("Mobile Money : {0}", model.MobilePayment)).FontSize(7.2f).FontColor(Colors.Blue.Darken3);
                                    }
                                });
                            }
                            // The support line comes from SupportContactLine using "-" as its
                            // argument. A null result adds nothing.
                            var supportLine = DocumentPdfGenerator.SupportContactLine(model, "-");
                            if (supportLine != null)
                            {
                                left.Item().PaddingTop(4).Text(supportLine).FontSize(6.8f).FontColor(Colors.Grey.Darken2).Italic();
                            }
                        });

                        // A fixed 24-point gap separates the bank column from the signature
                        // column.
                        row.ConstantItem(24); // Gap

                        // Name & Signature column (RIGHT)
                        row.RelativeItem(2).AlignRight().Column(col =>
                        {
                            // Company Name as Signature title
                            col.Item().Text(model.CompanyName.ToUpperInvariant())
                               .FontSize(8.5f).Bold().FontColor(Colors.Black);

                            // Image Signature/Cachet
                            if (model.Settings.ShowSignature && !string.IsNullOrWhiteSpace(model.SignaturePath) && System.IO.File.Exists(model.SignaturePath))
                            {
                                // The stamp image needs ShowSignature, a non-blank path and an
                                // existing file. Any exception raised while adding it is
                                // swallowed. The else branch reserves space only when one of those
                                // three checks fails, not when the image itself fails.
                                try
                                {
                                    col.Item().PaddingTop(2).Height(35).Image(model.SignaturePath).FitArea();
                                }
                                catch { /* Silent */ }
                            }
                            else
                            {
                                // Reserve physical space for stamp
                                col.Item().PaddingTop(25);
                            }

                            // Ligne de signature
                            col.Item().Row(r =>
                            {
                                // The signature line is a fixed 110 points wide, whatever the
                                // column width.
                                r.AutoItem().Width(110).LineHorizontal(0.5f).LineColor(Colors.Grey.Lighten1);
                            });

                            // "Signature & Cachet" label
                            col.Item().PaddingTop(1).Text(model.T("Signature & Cachet")).FontSize(7f).FontColor(Colors.Grey.Darken2);

                            // QR Code under the signature block
                            var payload = DocumentQrPayload.Build(model);
                            // The QR payload is built from the model and turned into image bytes.
                            // A null result leaves out the QR code and its caption.
                            byte[] qrBytes = GenerateQrCodeBytes(payload);
                            if (qrBytes != null)
                            {
                                col.Item().PaddingTop(8).Row(qrRow =>
                                {
                                    qrRow.AutoItem().Column(qrCol =>
                                    {
                                        // The QR image is held to a 44-point square, with a small
                                        // caption underneath.
                                        qrCol.Item().Width(44).Height(44).Image(qrBytes).FitArea();
                                        qrCol.Item().PaddingTop(1).Text(model.T("Scannez pour vérifier")).FontSize(5.5f).FontColor(Colors.Grey.Darken2);
                                    });
                                });
                            }
                        });
                    });
                });

                // ─── PIED DE PAGE (LÉGAL) ────────────────────────────────────
                page.Footer().Column(footer =>
                {
                    // Footer Row: Legal Details on Left, Paging on Right
                    string legal1 = model.CompanyName +
                        (string.IsNullOrWhiteSpace(model.Ncc) ? "" : model.T(" • NIF: {0}", model.Ncc)) +
                        (string.IsNullOrWhiteSpace(model.Rccm) ? "" : model.T(" • RCCM: {0}", model.Rccm));

                    // Each legal line is assembled as one string. The NIF, RCCM and telephone
                    // segments are appended only when their value is non-blank, so a company with
                    // only an RCCM gets the name followed by just the RCCM segment. Adresse is
                    // used as it is.
                    string legal2 = model.Adresse +
                        (string.IsNullOrWhiteSpace(model.Telephone) ? "" : model.T(" · Tél: {0}", model.Telephone));

                    // The footer repeats on every page. The legal text takes the remaining width
                    // and the page counter takes only what it needs on the right.
                    footer.Item().Row(row =>
                    {
                        // Mentions Légales
                        row.RelativeItem().Column(col =>
                        {
                            col.Item().Text(legal1).FontSize(6.8f).FontColor(Colors.Grey.Darken2);
                            col.Item().Text(legal2).FontSize(6.8f).FontColor(Colors.Grey.Darken2);
                        });

                        // Paging "Page X / Y"
                        row.AutoItem().AlignRight().Text(t =>
                        {
                            // The default style applies to every span of the counter, including
                            // the page numbers, which have no style call of their own.
                            t.DefaultTextStyle(x => x.FontSize(7f).FontColor(Colors.Grey.Darken2));
                            t.Span(model.T("Page "));
                            // The current page and the total are filled in at render time, so they
                            // stay correct however many pages the table spills onto.
                            t.CurrentPageNumber();
                            t.Span(" / ");
                            t.TotalPages();
                        });
                    });
                });
            });
        });

        // Runs the whole composition and writes the PDF to the path chosen at the start.
        // Exceptions thrown inside the layout lambdas surface from this call.
        doc.GeneratePdf(finalOutputPath);
    }
}
