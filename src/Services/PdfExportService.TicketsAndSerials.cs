/*
 * Renders three kinds of PDF with QuestPDF: an 80 mm cash-drop receipt, an 80 mm gift receipt with
 * no prices, and an A4 report of a product's serial numbers. Each public method builds a single
 * page declaratively, and the document is only laid out and written when GeneratePdf(filePath)
 * runs at the end. The two ticket methods first create the target directory if needed, and the
 * gift receipt also reloads the sale with its lines and line options before rendering. Shared
 * state comes only from AppConfig and AppEnvironment settings. SummaryRow is the label/value row
 * helper used by the cash-drop receipt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Mon_Gestionnaire_Pro.Services;

/// <summary>
/// Génère les justificatifs de dégagement coffre, les tickets cadeau et les rapports de numéros de série.
/// </summary>
public static partial class PdfExportService
{
    /// <summary>Justificatif de dégagement d'argent du tiroir vers le coffre.</summary>
    public static void GenerateCashDropTicket80mmPdf(
        Mon_Gestionnaire_Pro.Models.CashMovement movement,
        Mon_Gestionnaire_Pro.Models.CashSession session,
        string cashierName,
        string supervisorName,
        string sealReference,
        string filePath)
    {
        // GetDirectoryName gives null or empty for a bare file name, so nothing is created in that
        // case and the PDF is written relative to the current directory.
        string dir = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);

        // A blank configured account falls back to "572"; otherwise surrounding whitespace is
        // trimmed so it prints cleanly in the imputation row.
        string safeAccount = string.IsNullOrWhiteSpace(AppConfig.SafeTreasuryAccountNumber)
            ? "572"
            : AppConfig.SafeTreasuryAccountNumber.Trim();

        QuestPDF.Fluent.Document.Create(container =>
        {
            container.Page(page =>
            {
                ApplyFormationWatermark(page);
                // Fixed 80 × 155 mm page; content taller than this would not fit on a single
                // ticket page.
                page.Size(80, 155, Unit.Millimetre);
                page.Margin(4, Unit.Millimetre);
                page.PageColor(Colors.White);
                page.DefaultTextStyle(x => x.FontSize(8).FontColor(Colors.Black));

                page.Content().Column(col =>
                {
                    col.Item().AlignCenter().Text(AppConfig.CompanyName).Bold().FontSize(10.5f);
                    col.Item().AlignCenter().Text("JUSTIFICATIF DÉGAGEMENT COFFRE").Bold().FontSize(9);
                    col.Item().AlignCenter()
                        .Text(session.RegisterDisplay + " • " + session.Numero)
                        .FontSize(8);
                    col.Item().PaddingVertical(3).LineHorizontal(0.6f).LineColor(Colors.Black);

                    SummaryRow(col, "Date / Heure :", movement.Date.ToString("dd/MM/yyyy HH:mm"));
                    // D5 zero-pads the id to five digits, e.g. Id 42 prints "#M-00042"; larger ids
                    // simply print more digits.
                    SummaryRow(col, "Réf. mouvement :", $"#M-{movement.Id:D5}");
                    // The seal row appears only when a non-blank reference is given, and it is
                    // trimmed and printed in bold to stand out.
                    if (!string.IsNullOrWhiteSpace(sealReference))
                        SummaryRow(col, "Scellé / Enveloppe :", sealReference.Trim(), bold: true);
                    // The source account is fixed in the text and only the destination comes from
                    // configuration.
                    SummaryRow(col, "Imputation :", $"571 → {safeAccount}");
                    // An explicit cashier name wins; a null, empty or whitespace-only name falls
                    // back to the user name stored on the movement.
                    SummaryRow(col, "Caissier(ère) :",
                        string.IsNullOrWhiteSpace(cashierName) ? movement.UserNom : cashierName);
                    if (!string.IsNullOrWhiteSpace(supervisorName))
                        SummaryRow(col, "Responsable :", supervisorName);

                    col.Item().PaddingVertical(4).LineHorizontal(0.8f).LineColor(Colors.Black);

                    col.Item().AlignCenter()
                        .Text("MONTANT PRÉLEVÉ")
                        .SemiBold().FontSize(8);
                    col.Item().AlignCenter()
                        .Text(AppConfig.FormatAmount(movement.Montant))
                        .Bold().FontSize(13);
                    col.Item().PaddingVertical(4).LineHorizontal(0.6f).LineColor(Colors.Black);

                    if (!string.IsNullOrWhiteSpace(movement.Libelle))
                    {
                        col.Item().PaddingBottom(4).Text("Libellé : " + movement.Libelle)
                            .FontSize(7.5f);
                    }

                    // Two equal-width boxes with a fixed 38 pt height, separated by a 4 pt spacer,
                    // leave blank room for handwritten signatures.
                    col.Item().PaddingTop(6).Row(row =>
                    {
                        row.RelativeItem(1).Border(0.5f).BorderColor(Colors.Grey.Darken1).Padding(4)
                            .Height(38)
                            .Column(s =>
                            {
                                s.Item().Text("Signature Caissier(ère)").FontSize(6.5f).SemiBold();
                            });
                        row.ConstantItem(4);
                        row.RelativeItem(1).Border(0.5f).BorderColor(Colors.Grey.Darken1).Padding(4)
                            .Height(38)
                            .Column(s =>
                            {
                                s.Item().Text("Signature Responsable").FontSize(6.5f).SemiBold();
                            });
                    });

                    col.Item().PaddingTop(6).AlignCenter()
                        .Text("Conserver dans l'enveloppe coffre • " + AppConfig.AppName)
                        .FontSize(6.5f).FontColor(Colors.Grey.Darken2);
                });
            });
        }).GeneratePdf(filePath);
    }

    /// <summary>Ligne « libellé : valeur » du justificatif de dégagement.</summary>
    private static void SummaryRow(ColumnDescriptor col, string label, string value, bool bold = false) =>
        col.Item().Row(r =>
        {
            // Label and value get equal relative widths, so each takes half the row; the value is
            // right-aligned within its half.
            r.RelativeItem().Text(label);
            var text = r.RelativeItem().AlignRight().Text(value);
            // Bold is applied to the value span only, never to the label.
            if (bold) text.Bold();
        });

    /// <summary>
    /// Génère un ticket cadeau (sans prix) au format 80 mm thermique.
    /// </summary>
    /// <param name="exchangeDeadlineDays">Délai d'échange affiché au pied du ticket. Null =
    /// valeur globale <c>AppConfig.ReturnDeadlineDays</c>.</param>
    /// <param name="existingDb">DbContext déjà ouvert à réutiliser. Si null, un contexte dédié
    /// est créé puis libéré.</param>
    public static void GenerateGiftReceipt80mmPdf(
        Mon_Gestionnaire_Pro.Models.Sale sale,
        string filePath,
        int? exchangeDeadlineDays = null,
        Mon_Gestionnaire_Pro.Data.AppDbContext? existingDb = null)
    {
        // Same directory handling as the cash-drop receipt: create the parent folder only when the
        // path actually has one.
        string dir = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);

        // Recharger avec lignes + options de ligne
        Mon_Gestionnaire_Pro.Models.Sale fullSale;
        // When a context is passed in, db is null and using does nothing with it, so the caller
        // keeps ownership; only a context created here is disposed at the end of the block.
        using (var db = existingDb == null ? new Mon_Gestionnaire_Pro.Data.AppDbContext() : null)
        {
            var dbCtx = existingDb ?? db!;
            // AsNoTracking avoids attaching the reloaded sale to a caller's context. If no row
            // matches the id, the sale object passed in is used as is, with whatever lines and
            // options it already holds.
            fullSale = dbCtx.Sales.AsNoTracking()
                .Include(s => s.Lines)
                    .ThenInclude(l => l.Options)
                .FirstOrDefault(s => s.Id == sale.Id) ?? sale;
        }

        // An explicit argument is used even if it is zero or negative; otherwise the configured
        // value is used only when positive. Example: argument null and ReturnDeadlineDays 0 gives
        // 30 days.
        int days = exchangeDeadlineDays
                   ?? (AppConfig.ReturnDeadlineDays > 0 ? AppConfig.ReturnDeadlineDays : 30);

        QuestPDF.Fluent.Document.Create(container =>
        {
            container.Page(page =>
            {
                ApplyFormationWatermark(page);
                // The page is slightly taller than the cash-drop ticket; the height is fixed, so a
                // long list of lines has to fit in 170 mm.
                page.Size(80, 170, Unit.Millimetre);
                page.Margin(4, Unit.Millimetre);
                page.PageColor(Colors.White);
                page.DefaultTextStyle(x => x.FontSize(8).FontColor(Colors.Black));

                page.Content().Column(col =>
                {
                    col.Item().AlignCenter().Text(AppConfig.CompanyName).Bold().FontSize(11f);
                    // Address and phone lines are omitted entirely when not configured, rather
                    // than printed blank.
                    if (!string.IsNullOrWhiteSpace(AppConfig.Adresse))
                        col.Item().AlignCenter().Text(AppConfig.Adresse).FontSize(7f).FontColor(Colors.Grey.Darken2);
                    if (!string.IsNullOrWhiteSpace(AppConfig.Telephone))
                        col.Item().AlignCenter().Text("Tél : " + AppConfig.Telephone).FontSize(7f).FontColor(Colors.Grey.Darken2);

                    col.Item().PaddingVertical(4).LineHorizontal(0.7f).LineColor(Colors.Black);
                    col.Item().AlignCenter().Text("★ TICKET CADEAU ★").Bold().FontSize(10.5f);
                    col.Item().AlignCenter().Text("Sans indication de prix").FontSize(7.5f).Italic()
                        .FontColor(Colors.Grey.Darken2);
                    col.Item().PaddingVertical(3).LineHorizontal(0.5f).LineColor(Colors.Black);

                    col.Item().Row(row =>
                    {
                        // The sale number and date are printed so the ticket can be matched to the
                        // sale on exchange; no amounts appear anywhere on this ticket.
                        row.RelativeItem().Text("Réf. échange : " + fullSale.NumeroDisplay).SemiBold().FontSize(7.5f);
                        row.AutoItem().Text(fullSale.DateVente.ToString("dd/MM/yyyy")).FontSize(7.5f);
                    });

                    col.Item().PaddingTop(5).Text("ARTICLES OFFERTS").Bold().FontSize(8);
                    col.Item().PaddingVertical(2).LineHorizontal(0.4f).LineColor(Colors.Grey.Darken1);

                    // Lines are printed in the order the loaded collection returns them; each
                    // shows quantity, name, optional reference and optional options.
                    foreach (var line in fullSale.Lines)
                    {
                        col.Item().PaddingVertical(2).Row(row =>
                        {
                            // The quantity column is a fixed 28 pt, and Qty.Format decides how the
                            // quantity text looks.
                            row.ConstantItem(28).Text(Mon_Gestionnaire_Pro.Common.Qty.Format(line.Quantite) + " ×").Bold();
                            row.RelativeItem().Column(c =>
                            {
                                c.Item().Text(line.EffectiveProductName).SemiBold();
                                if (!string.IsNullOrWhiteSpace(line.EffectiveReference))
                                    c.Item().Text("Réf : " + line.EffectiveReference).FontSize(6.5f)
                                        .FontColor(Colors.Grey.Darken2);
                                // Option choice names are joined with " · " on one italic line;
                                // the null check skips lines whose Options collection was not
                                // loaded.
                                if (line.Options != null && line.Options.Count > 0)
                                    c.Item().Text(string.Join(" · ", line.Options.Select(o => o.ChoiceName))).FontSize(6.5f).Italic();
                            });
                        });
                    }

                    col.Item().PaddingVertical(5).LineHorizontal(0.5f).LineColor(Colors.Black);
                    // The deadline computed above is the only variable part of the footer text.
                    col.Item().AlignCenter().Text($"Échange possible sous {days} jours sur présentation de ce ticket cadeau.")
                        .FontSize(7.5f).SemiBold();
                    col.Item().PaddingTop(3).AlignCenter().Text("Merci et à très bientôt !")
                        .FontSize(7.5f).Italic().FontColor(Colors.Grey.Darken2);
                });
            });
        }).GeneratePdf(filePath);
    }

    /// <summary>
    /// Fills in line options for a sale that has lines but no options loaded, using a fresh
    /// short-lived context.
    /// </summary>
    private static void EnsureLineOptions(Mon_Gestionnaire_Pro.Models.Sale sale)
    {
        // Skipped for unsaved sales (Id ≤ 0) and for sales without lines, since there are no line
        // ids to query.
        if (sale.Id <= 0 || sale.Lines == null || sale.Lines.Count == 0) return;
        // If any single line already has options, the sale is treated as already loaded, so no
        // line is topped up and nothing is added twice.
        if (sale.Lines.Any(l => l.Options.Count > 0)) return;
        try
        {
            using var db = new Mon_Gestionnaire_Pro.Data.AppDbContext();
            var ids = sale.Lines.Select(l => l.Id).ToList();
            // One query fetches options for all line ids at once instead of one query per line.
            var opts = db.SaleLineOptions.AsNoTracking().Where(o => ids.Contains(o.SaleLineId)).ToList();
            // Options are grouped back onto their own line and appended in SortOrder, so the
            // display order follows SortOrder.
            foreach (var line in sale.Lines)
                foreach (var o in opts.Where(x => x.SaleLineId == line.Id).OrderBy(x => x.SortOrder))
                    line.Options.Add(o);
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed; the sale keeps whatever options were already
            // added, which may be none.
            LoggerService.LogException(ex, "PdfExportService.EnsureLineOptions");
        }
    }

    /// <summary>
    /// Rapport PDF détaillé des numéros de série d'un produit sérialisé.
    /// </summary>
    public static void GenerateProductSerialsPdf(
        Mon_Gestionnaire_Pro.Models.Product product,
        System.Collections.Generic.IReadOnlyList<Mon_Gestionnaire_Pro.Models.SerialNumber> serials,
        string filePath)
    {
        // Counts use exact, case-sensitive string matches, so statuses like "SAV" or "Retourné"
        // are in the total but in neither of these two counts.
        int inStockCount = serials.Count(s => s.Statut == "En stock");
        int soldCount = serials.Count(s => s.Statut == "Vendu");

        QuestPDF.Fluent.Document.Create(container =>
        {
            container.Page(page =>
            {
                // Unlike the tickets, this report uses A4 with 2 cm margins and no directory
                // creation, so the folder of filePath must already exist.
                page.Size(QuestPDF.Helpers.PageSizes.A4);
                page.Margin(2, QuestPDF.Infrastructure.Unit.Centimetre);
                page.PageColor(QuestPDF.Helpers.Colors.White);
                page.DefaultTextStyle(x => x.FontSize(9).FontColor(QuestPDF.Helpers.Colors.Black));

                page.Header().Column(col =>
                {
                    col.Item().Text("Mon Gestionnaire").Bold().FontSize(10).FontColor(QuestPDF.Helpers.Colors.Grey.Darken2);
                    col.Item().Text("Rapport Numéros de Série").Bold().FontSize(16);
                    col.Item().PaddingTop(4).Row(row =>
                    {
                        row.RelativeItem().Text(txt =>
                        {
                            txt.Span("Produit : ").SemiBold();
                            txt.Span(product.Name);
                        });
                    });
                    col.Item().Row(row =>
                    {
                        row.RelativeItem().Text(txt =>
                        {
                            txt.Span("Référence : ").SemiBold();
                            // A blank reference shows a dash instead of an empty value.
                            txt.Span(string.IsNullOrWhiteSpace(product.Reference) ? "—" : product.Reference);
                        });
                    });
                    col.Item().PaddingTop(2).Row(row =>
                    {
                        row.RelativeItem().Text(txt =>
                        {
                            txt.Span("Généré le : ").SemiBold();
                            // The timestamp is taken when the header content is built, using local
                            // time.
                            txt.Span(DateTime.Now.ToString("dd/MM/yyyy HH:mm"));
                        });
                        row.RelativeItem().AlignRight().Text(txt =>
                        {
                            txt.Span("Total : ").SemiBold();
                            // The total is the full list count, so it can exceed in-stock plus
                            // sold when other statuses are present.
                            txt.Span(serials.Count.ToString());
                            txt.Span("  |  En stock : ");
                            txt.Span(inStockCount.ToString()).SemiBold().FontColor(QuestPDF.Helpers.Colors.Blue.Darken2);
                            txt.Span("  |  Vendus : ");
                            txt.Span(soldCount.ToString()).SemiBold().FontColor(QuestPDF.Helpers.Colors.Orange.Darken2);
                        });
                    });
                    col.Item().PaddingTop(8).LineHorizontal(1.5f).LineColor(QuestPDF.Helpers.Colors.Blue.Darken2);
                });

                page.Content().PaddingTop(10).Column(col =>
                {
                    col.Item().Table(table =>
                    {
                        table.ColumnsDefinition(cols =>
                        {
                            // The first column is a fixed 30 pt for the row number; the other four
                            // share the remaining width in the ratio 2.5 : 1.5 : 1.2 : 1.5.
                            cols.ConstantColumn(30);
                            cols.RelativeColumn(2.5f);
                            cols.RelativeColumn(1.5f);
                            cols.RelativeColumn(1.2f);
                            cols.RelativeColumn(1.5f);
                        });

                        // Cells declared in the table header are repeated at the top of each page
                        // when the table spans several pages.
                        table.Header(header =>
                        {
                            header.Cell().Background(QuestPDF.Helpers.Colors.Grey.Lighten3)
                                .Padding(4).Text("#").SemiBold().FontSize(8);
                            header.Cell().Background(QuestPDF.Helpers.Colors.Grey.Lighten3)
                                .Padding(4).Text("SN / IMEI").SemiBold().FontSize(8);
                            header.Cell().Background(QuestPDF.Helpers.Colors.Grey.Lighten3)
                                .Padding(4).Text("Catégorie").SemiBold().FontSize(8);
                            header.Cell().Background(QuestPDF.Helpers.Colors.Grey.Lighten3)
                                .Padding(4).Text("Statut").SemiBold().FontSize(8);
                            header.Cell().Background(QuestPDF.Helpers.Colors.Grey.Lighten3)
                                .Padding(4).Text("Enregistré le").SemiBold().FontSize(8);
                        });

                        // rowIndex is both the printed row number and the stripe selector: rows 1,
                        // 3, 5… get the light grey background and rows 2, 4, 6… stay white.
                        int rowIndex = 1;
                        foreach (var s in serials)
                        {
                            var bgColor = rowIndex % 2 == 0
                                ? QuestPDF.Helpers.Colors.White
                                : QuestPDF.Helpers.Colors.Grey.Lighten5;

                            // Each row adds five cells in column order; the table fills them left
                            // to right, so the order of these calls must match the column
                            // definitions.
                            table.Cell().Background(bgColor)
                                .Border(0.5f).BorderColor(QuestPDF.Helpers.Colors.Grey.Lighten3)
                                .Padding(4).Text(rowIndex.ToString()).FontSize(8);

                            table.Cell().Background(bgColor)
                                .Border(0.5f).BorderColor(QuestPDF.Helpers.Colors.Grey.Lighten3)
                                .Padding(4).Text(s.Numero).FontSize(8).SemiBold();

                            // A blank variant label shows a dash.
                            table.Cell().Background(bgColor)
                                .Border(0.5f).BorderColor(QuestPDF.Helpers.Colors.Grey.Lighten3)
                                .Padding(4).Text(string.IsNullOrWhiteSpace(s.VariantLabel) ? "—" : s.VariantLabel)
                                .FontSize(8);

                            // Status colour is chosen by exact string match: "Vendu" orange, "SAV"
                            // red, "Retourné" grey; any other status, including "En stock", gets
                            // blue.
                            var statusColor = s.Statut == "Vendu" ? QuestPDF.Helpers.Colors.Orange.Darken1
                                : s.Statut == "SAV" ? QuestPDF.Helpers.Colors.Red.Medium
                                : s.Statut == "Retourné" ? QuestPDF.Helpers.Colors.Grey.Darken1
                                : QuestPDF.Helpers.Colors.Blue.Darken2;

                            table.Cell().Background(bgColor)
                                .Border(0.5f).BorderColor(QuestPDF.Helpers.Colors.Grey.Lighten3)
                                .Padding(4).Text(s.Statut).SemiBold().FontSize(8)
                                .FontColor(statusColor);

                            table.Cell().Background(bgColor)
                                .Border(0.5f).BorderColor(QuestPDF.Helpers.Colors.Grey.Lighten3)
                                .Padding(4).Text(s.DateAjout.ToString("dd/MM/yyyy")).FontSize(8);

                            // Incremented after all five cells so number and stripe stay in step
                            // for the next serial.
                            rowIndex++;
                        }
                    });
                });

                page.Footer().Column(col =>
                {
                    // The footer text depends on the environment mode: a training notice in
                    // orange, or the normal credit line.
                    if (Common.AppEnvironment.IsFormation)
                    {
                        col.Item().AlignCenter().Text($"— FORMATION EN COURS — Données d'entraînement —   |   {AppConfig.AppName} v{AppConfig.AppVersion}")
                            .FontSize(7.5f)
                            .FontColor(QuestPDF.Helpers.Colors.Orange.Darken2);
                    }
                    else
                    {
                        // DateTime.Now is read separately for the year and for the timestamp. The
                        // header also reads it separately, so the two printed times can differ
                        // slightly.
                        col.Item().Text($"{AppConfig.AppName} v{AppConfig.AppVersion} — (c) {DateTime.Now.Year} — Créé par {Common.AppInfo.Publisher} — Document généré le {DateTime.Now:dd/MM/yyyy HH:mm}")
                            .FontSize(7)
                            .FontColor(QuestPDF.Helpers.Colors.Grey.Medium);
                    }
                });
            });
        }).GeneratePdf(filePath);
    }
}
