/*
 * Builds three exports for miscellaneous-operation rows: an Excel journal, a landscape A4 PDF
 * journal, and an A5 landscape voucher PDF for a single operation. The two journal exports take an
 * already-loaded list of MiscOperationRow and only lay it out, computing totals from the validated
 * rows alone. The voucher path is the only one that touches the database: GenerateVoucherAsync
 * asks LoadVoucherAsync to reread the operation into a private VoucherData, from either the legacy
 * Expenses table or MiscOperations depending on the row, then renders it. QuestPDF settings are
 * set once in the static constructor, which runs before any of these methods.
 */
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Services.Documents;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using QuestPDF.Elements.Table;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Mon_Gestionnaire_Pro.Services.MiscOperations;

/// <summary>
/// Exports du journal des opérations diverses : tableau Excel et PDF paysage avec en-tête
/// société/logo et totaux, conformes aux états du reste de l'application.
/// </summary>
public static class MiscOperationExportService
{
    /// <summary>
    /// Voucher titles for settled operations; a deferred operation gets its own title in
    /// LoadVoucherAsync instead.
    /// </summary>
    public const string BonDecaissement = "Bon de décaissement";
    public const string RecuEncaissement = "Reçu d'encaissement";

    /// <summary>
    /// Runs once, before the first use of the class. The QuestPDF settings it writes are global, so
    /// they also apply to PDFs built elsewhere in the process.
    /// </summary>
    static MiscOperationExportService()
    {
        QuestPDF.Settings.License = LicenseType.Community;
        QuestPDF.Settings.UseSystemFonts = true;
        // With both Throw flags off, a missing glyph or font family does not stop generation; the
        // PDF is still produced.
        QuestPDF.Settings.ThrowOnMissingTextGlyphs = false;
        QuestPDF.Settings.ThrowOnMissingFontFamilies = false;
    }

    /// <summary>
    /// Sheet layout: title in row 1, company/period/count in row 2, row 3 blank, headers in row 4,
    /// one line per row from row 5, then a blank line and three total lines.
    /// </summary>
    public static void ExportExcel(IReadOnlyList<MiscOperationRow> rows, string periodTitle, string filePath)
    {
        using var workbook = new XLWorkbook();
        var ws = workbook.Worksheets.Add("Opérations diverses");

        ws.Cell(1, 1).Value = "Opérations diverses";
        ws.Cell(1, 1).Style.Font.Bold = true;
        ws.Cell(1, 1).Style.Font.FontSize = 14;
        ws.Cell(2, 1).Value = $"{AppConfig.CompanyName} — {periodTitle} — {rows.Count} opération(s)";

        string[] headers = ["N°", "Date", "Type", "Libellé", "Nature", "Tiers", "Moyen et compte de trésorerie", "Montant", "Pièce jointe", "Statut"];
        for (var c = 0; c < headers.Length; c++)
        {
            var header = ws.Cell(4, c + 1);
            header.Value = headers[c];
            header.Style.Font.Bold = true;
            header.Style.Fill.BackgroundColor = XLColor.FromHtml("#0F172A");
            header.Style.Font.FontColor = XLColor.White;
        }

        var r = 5;
        foreach (var row in rows)
        {
            ws.Cell(r, 1).Value = row.Numero;
            ws.Cell(r, 2).Value = row.Date;
            ws.Cell(r, 2).Style.DateFormat.Format = "dd/MM/yyyy";
            ws.Cell(r, 3).Value = row.TypeDisplay;
            ws.Cell(r, 4).Value = row.Libelle;
            ws.Cell(r, 5).Value = row.NatureLibelle ?? string.Empty;
            ws.Cell(r, 6).Value = row.TiersNom ?? string.Empty;
            ws.Cell(r, 7).Value = row.MoyenDisplay;
            // Cancelled rows stay in the list but show 0 in the amount column.
            ws.Cell(r, 8).Value = row.IsCancelled ? 0m : row.SignedAmount;
            ws.Cell(r, 8).Style.NumberFormat.Format = "#,##0";
            // Only the Depense and Recette types get a colour; any other type keeps the default
            // font colour.
            if (row.Type == "Depense") ws.Cell(r, 8).Style.Font.FontColor = XLColor.FromHtml("#DC2626");
            if (row.Type == "Recette") ws.Cell(r, 8).Style.Font.FontColor = XLColor.FromHtml("#16A34A");
            ws.Cell(r, 9).Value = row.HasAttachment ? "Oui" : "Non";
            ws.Cell(r, 10).Value = row.StatutDisplay + (row.IsLegacy ? " (ancienne saisie)" : string.Empty);
            r++;
        }

        // Totaux en fin de tableau (seules les opérations validées réelles entrent dans le solde).
        var validated = rows.Where(x => x.IsValidated).ToList();
        var sorties = validated.Where(x => x.Type == "Depense").Sum(x => x.Montant);
        var entrees = validated.Where(x => x.Type == "Recette").Sum(x => x.Montant);
        r++;
        // Outflows are written as a negative number.
        ws.Cell(r, 7).Value = "Sorties validées"; ws.Cell(r, 8).Value = -sorties;
        ws.Cell(r + 1, 7).Value = "Entrées validées"; ws.Cell(r + 1, 8).Value = entrees;
        // Only Depense and Recette rows feed the net balance, so any other type is left out.
        ws.Cell(r + 2, 7).Value = "Solde net (hors virements internes)"; ws.Cell(r + 2, 8).Value = validated.Where(x => x.Type == "Depense" || x.Type == "Recette").Sum(x => x.SignedAmount);
        // Styles the three total lines written above, starting at r.
        for (var i = 0; i < 3; i++)
        {
            ws.Cell(r + i, 7).Style.Font.Bold = true;
            ws.Cell(r + i, 8).Style.Font.Bold = true;
            ws.Cell(r + i, 8).Style.NumberFormat.Format = "#,##0";
        }

        ws.Columns().AdjustToContents();
        // Caps the label column at width 50 after auto-fit, so a very long label cannot widen the
        // sheet without limit.
        ws.Column(4).Width = Math.Min(ws.Column(4).Width, 50);
        // Runs after every cell is written and before saving, so all written values pass through
        // it.
        SpreadsheetSafety.NeutralizeFormulas(workbook);
        workbook.SaveAs(filePath);
    }

    /// <summary>
    /// Unlike the Excel export, the net balance here is computed as entrees minus sorties. Like the
    /// Excel export, the totals use only validated rows, while the table lists every row.
    /// </summary>
    public static void ExportPdf(IReadOnlyList<MiscOperationRow> rows, string periodTitle, string filePath)
    {
        var validated = rows.Where(x => x.IsValidated).ToList();
        var sorties = validated.Where(x => x.Type == "Depense").Sum(x => x.Montant);
        var entrees = validated.Where(x => x.Type == "Recette").Sum(x => x.Montant);

        Document.Create(container =>
        {
            container.Page(page =>
            {
                // Watermark is applied first, then the page size and margins.
                PdfExportService.ApplyFormationWatermark(page);
                page.Size(PageSizes.A4.Landscape());
                page.Margin(1.2f, Unit.Centimetre);
                page.DefaultTextStyle(x => x.FontSize(8.5f));

                page.Header().Element(c => PdfExportService.ComposeDocumentHeader(c, "Opérations diverses", $"{periodTitle} — {rows.Count} opération(s)"));
                page.Footer().Element(PdfExportService.ComposeDocumentFooter);

                // A summary line of four equal-width cells sits above the table.
                page.Content().PaddingVertical(10).Column(col =>
                {
                    col.Spacing(8);
                    col.Item().Row(row =>
                    {
                        row.RelativeItem(1).Text("Sorties : " + AppConfig.FormatAmount(sorties)).SemiBold().FontColor("#DC2626");
                        row.RelativeItem(1).Text("Entrées : " + AppConfig.FormatAmount(entrees)).SemiBold().FontColor("#16A34A");
                        row.RelativeItem(1).Text("Solde net : " + AppConfig.FormatAmount(entrees - sorties)).SemiBold();
                        row.RelativeItem(1).AlignRight().Text("Virements internes exclus des totaux").FontColor("#64748B");
                    });

                    col.Item().Table(table =>
                    {
                        // Eight columns, matching the eight header titles and the eight cells
                        // added per row. QuestPDF fills cells in order, so changing one count
                        // without the others shifts every later row.
                        table.ColumnsDefinition(cd =>
                        {
                            cd.ConstantColumn(78);
                            cd.ConstantColumn(56);
                            cd.RelativeColumn(2.6f);
                            cd.RelativeColumn(1.4f);
                            cd.RelativeColumn(2.0f);
                            cd.ConstantColumn(80);
                            cd.ConstantColumn(34);
                            cd.ConstantColumn(60);
                        });

                        table.Header(h =>
                        {
                            foreach (var title in new[] { "N°", "Date", "Libellé (nature)", "Tiers", "Moyen et compte", "Montant", "PJ", "Statut" })
                                h.Cell().Background("#0F172A").Padding(4).Text(title).FontColor(Colors.White).SemiBold();
                        });

                        foreach (var row in rows)
                        {
                            table.Cell().Element(TdCompact).Text(row.Numero);
                            table.Cell().Element(TdCompact).Text(row.DateDisplay);
                            // Two lines in one cell: the label, then the smaller grey SubLine.
                            table.Cell().Element(TdCompact).Text(t =>
                            {
                                t.Line(row.Libelle);
                                t.Span(row.SubLine).FontSize(7).FontColor("#64748B");
                            });
                            table.Cell().Element(TdCompact).Text(row.TiersDisplay);
                            table.Cell().Element(TdCompact).Text(row.MoyenDisplay);
                            table.Cell().Element(TdCompact).AlignRight().Text(row.MontantDisplay).SemiBold().FontColor(row.MontantColor);
                            table.Cell().Element(TdCompact).AlignCenter().Text(row.HasAttachment ? "Oui" : "—");
                            table.Cell().Element(TdCompact).Text(row.StatutDisplay);
                        }
                    });
                });
            });
        }).GeneratePdf(filePath);

        // Shared style for body cells: bottom border and compact padding. It is a local static
        // function, so it captures nothing.
        static IContainer TdCompact(IContainer c) =>
            c.BorderBottom(1).BorderColor("#E2E8F0").PaddingVertical(3).PaddingHorizontal(4);
    }

    /// <summary>
    /// Génère le bon de décaissement (ou, pour un encaissement, le reçu) A5 paysage de
    /// l'opération : en-tête société, référence, tiers/objet, moyen de paiement, montants
    /// (TTC arrêté littéralement) et zones de signature.
    /// </summary>
    public static async Task<bool> GenerateVoucherAsync(MiscOperationRow row, string filePath)
    {
        var data = await LoadVoucherAsync(row);
        if (data is null) return false;

        var settings = DocumentSettingsManager.Current;
        // A blank configured colour falls back to the default blue.
        var primary = string.IsNullOrWhiteSpace(settings.PrimaryColor) ? "#0066FF" : settings.PrimaryColor;
        // Any Margins value other than the two named ones, including null, gives the middle margin
        // of 26 points.
        var margin = settings.Margins switch
        {
            "Étroites" => 16f,
            "Larges" => 36f,
            _ => 26f
        };

        Document.Create(container =>
        {
            container.Page(page =>
            {
                PdfExportService.ApplyFormationWatermark(page);
                page.Size(PageSizes.A5.Landscape());
                page.Margin(margin);
                page.DefaultTextStyle(x => x.FontSize(9.5f).FontFamily(settings.FontFamilyName, "Lato"));

                // Cancelled takes priority over draft. The "#33" prefix on the colours is the
                // alpha channel, which makes the diagonal stamp faint.
                if (data.IsCancelled || data.IsDraft)
                {
                    page.Foreground().AlignCenter().AlignMiddle()
                        .Rotate(-25)
                        .Text(data.IsCancelled ? "ANNULÉ" : "BROUILLON")
                        .FontSize(64).Bold()
                        .FontColor(data.IsCancelled ? "#33DC2626" : "#33B45309");
                }

                // En-tête société.
                page.Header().Row(header =>
                {
                    // A logo that fails to load is logged, and the header is still drawn with the
                    // text block only.
                    if (AppConfig.HasLogo)
                    {
                        try { header.ConstantItem(60).Height(46).Image(AppConfig.LogoPath).FitArea(); }
                        catch (Exception ex) { LoggerService.LogException(ex, "MiscOperationExportService - logo"); }
                    }

                    header.RelativeItem().PaddingLeft(AppConfig.HasLogo ? 10 : 0).Column(c =>
                    {
                        c.Item().Text(AppConfig.CompanyName).Bold().FontSize(12);
                        if (!string.IsNullOrWhiteSpace(AppConfig.Adresse))
                            c.Item().Text(AppConfig.Adresse).FontSize(8).FontColor("#475569");

                        // Blank entries are dropped before joining, so with only a phone number
                        // the line shows the phone with no separator, and with neither the line is
                        // skipped.
                        var contact = string.Join(" · ", new[] { AppConfig.Telephone, AppConfig.Email }.Where(s => !string.IsNullOrWhiteSpace(s)));
                        if (contact.Length > 0)
                            c.Item().Text(contact).FontSize(8).FontColor("#475569");
                    });

                    // A fixed 190-point block on the right holds the title, number and date, so
                    // the company block takes the remaining width.
                    header.ConstantItem(190).AlignRight().Column(c =>
                    {
                        c.Item().AlignRight().Text(data.Title.ToUpperInvariant()).Bold().FontSize(13).FontColor(primary);
                        c.Item().AlignRight().Text("N° " + data.Numero).SemiBold();
                        c.Item().AlignRight().Text("Date : " + AppConfig.FormatDate(data.Date)).FontColor("#475569");
                    });
                });

                page.Content().PaddingTop(12).Column(col =>
                {
                    col.Spacing(6);

                    col.Item().Background(primary).Padding(8).Row(r =>
                    {
                        // Deferred wins over direction, so a deferred outflow reads "à payer"
                        // rather than "payé".
                        r.RelativeItem().Text(data.IsDeferred ? "Montant TTC (à payer)" : (data.IsOutflow ? "Montant payé" : "Montant reçu")).FontColor(Colors.White).SemiBold();
                        r.RelativeItem().AlignRight().Text(AppConfig.FormatAmount(data.TTC)).FontColor(Colors.White).Bold().FontSize(13);
                    });

                    // Spells out the TTC amount in words with the FCFA currency name, as the
                    // written amount on the voucher.
                    col.Item().Text("Arrêté à la somme de : " + NumberToWordsConverter.Convert(data.TTC, "FCFA")).Italic().FontSize(8.5f);

                    // Local helper that appends a grey label and bold value row to the content
                    // column. The order of the calls below is the order printed.
                    void Line(string label, string value) => col.Item().Row(r =>
                    {
                        r.ConstantItem(150).Text(label).FontColor("#64748B");
                        r.RelativeItem().Text(value).SemiBold();
                    });

                    Line(data.IsOutflow ? "Bénéficiaire" : "Remis par", data.Tiers);
                    Line("Objet", data.Libelle);
                    Line("Nature", data.Nature);
                    Line("Moyen de paiement", data.Paiement);
                    // Reference, the HT/TVA detail and Observations appear only when they have
                    // content; the detail line needs a positive TVA.
                    if (!string.IsNullOrWhiteSpace(data.Reference)) Line("Référence", data.Reference);
                    if (data.TVA > 0) Line("Détail", $"HT {AppConfig.FormatAmount(data.HT)} · TVA {AppConfig.FormatAmount(data.TVA)} · TTC {AppConfig.FormatAmount(data.TTC)}");
                    if (!string.IsNullOrWhiteSpace(data.Description)) Line("Observations", data.Description);

                    col.Item().PaddingTop(14).Row(r =>
                    {
                        // Deferred operations and outflows get three signature zones; receipts get
                        // two, with no manager visa.
                        var zones = data.IsDeferred
                            ? new[] { "Établi par", "Comptabilité", "Visa du responsable" }
                            : data.IsOutflow
                                ? new[] { "Le caissier", "Le bénéficiaire", "Visa du responsable" }
                                : new[] { "Le caissier", "Le remettant" };
                        for (var i = 0; i < zones.Length; i++)
                        {
                            var zone = zones[i];
                            r.RelativeItem().PaddingHorizontal(6).Column(z =>
                            {
                                z.Item().Text(zone).SemiBold().FontSize(8.5f);
                                z.Item().Text("Nom et signature").FontSize(7).FontColor("#94A3B8");
                                // The signature image can only appear in the "Visa du responsable"
                                // zone, so a receipt never carries it. It also needs ShowSignature
                                // and an existing file.
                                if (zone == "Visa du responsable"
                                    && settings.ShowSignature
                                    && !string.IsNullOrWhiteSpace(settings.SignatureImagePath)
                                    && File.Exists(settings.SignatureImagePath))
                                {
                                    try { z.Item().Height(42).Image(settings.SignatureImagePath).FitArea(); }
                                    catch (Exception ex) { LoggerService.LogException(ex, "MiscOperationExportService - signature"); z.Item().Height(42); }
                                }
                                else z.Item().Height(42);
                                z.Item().BorderBottom(1).BorderColor("#94A3B8");
                            });
                        }
                    });
                });

                // The print timestamp is taken at generation time, not from the operation.
                page.Footer().AlignCenter().Text("Document édité le " + AppConfig.FormatDateTime(DateTime.Now) + " — " + AppConfig.CompanyName)
                    .FontSize(7).FontColor("#94A3B8");
            });
        }).GeneratePdf(filePath);

        return true;
    }

    /// <summary>
    /// Returns null when no record matches row.Id. Opens a short-lived context per call and reads
    /// without tracking.
    /// </summary>
    private static async Task<VoucherData?> LoadVoucherAsync(MiscOperationRow row)
    {
        await using var db = new AppDbContext();

        // Legacy rows are looked up by Id in the Expenses table, not in MiscOperations.
        if (row.IsLegacy)
        {
            var expense = await db.Expenses.AsNoTracking().Include(x => x.Category).Include(x => x.Supplier).Include(x => x.TreasuryAccount)
                .FirstOrDefaultAsync(x => x.Id == row.Id);
            if (expense is null) return null;
            // Title, IsOutflow and IsDraft are not set here, so a legacy expense keeps the
            // VoucherData defaults: the disbursement title, outflow, and no draft stamp.
            return new VoucherData
            {
                Numero = expense.Numero,
                Date = expense.Date,
                Libelle = expense.Libelle,
                Nature = row.NatureDisplay,
                Tiers = expense.BeneficiaireDisplay,
                Paiement = expense.ModeDisplay + (expense.TreasuryAccount != null ? " — " + expense.TreasuryAccount.Libelle : string.Empty),
                Reference = expense.Reference ?? expense.NumeroPiece,
                HT = expense.MontantHT,
                TVA = expense.MontantTVA,
                TTC = expense.MontantTTC,
                IsCancelled = expense.Statut == "Annulee",
                IsDeferred = expense.ModeReglement == "APayer",
                Description = expense.Notes
            };
        }

        var op = await db.MiscOperations.AsNoTracking().Include(x => x.Nature).Include(x => x.TreasuryAccount)
            .FirstOrDefaultAsync(x => x.Id == row.Id);
        if (op is null) return null;

        var outflow = op.Type == "Depense";
        // Deferral decides the title, the payment line and the signature zones below.
        var deferred = MiscPaymentMethod.IsDeferred(op.ModePaiement);
        return new VoucherData
        {
            Title = deferred ? "Pièce de dépense à payer" : (outflow ? BonDecaissement : RecuEncaissement),
            IsOutflow = outflow,
            Numero = op.NumeroDisplay,
            Date = op.Date,
            Libelle = op.Libelle,
            Nature = op.Nature?.Libelle ?? "—",
            Tiers = string.IsNullOrWhiteSpace(op.TiersNom) ? "—" : op.TiersNom,
            Paiement = deferred ? $"À payer (échéance {AppConfig.FormatDate(op.DateEcheance ?? op.Date)})" : op.ModePaiement + " — " + (op.TreasuryAccount?.Libelle ?? "—"),
            Reference = op.ReferencePaiement ?? op.ReferencePiece,
            HT = op.MontantHT,
            TVA = op.MontantTVA,
            TTC = op.MontantTTC,
            IsCancelled = op.IsCancelled,
            IsDraft = op.IsDraft,
            IsDeferred = deferred,
            Description = op.Description
        };
    }

    /// <summary>
    /// Recette gives the receipt prefix and every other type gives the disbursement prefix. '/' in
    /// the number is replaced because it separates folders in a path, so "OD/12" becomes
    /// "bon_decaissement_OD-12.pdf".
    /// </summary>
    public static string VoucherFileName(MiscOperationRow row) =>
        (row.Type == "Recette" ? "recu_encaissement" : "bon_decaissement") + "_" + row.Numero.Replace('/', '-') + ".pdf";

    /// <summary>
    /// Flat, already-formatted values for one voucher, filled by LoadVoucherAsync and read only by
    /// GenerateVoucherAsync.
    /// </summary>
    private sealed class VoucherData
    {
        /// <summary>
        /// The defaults here are what the legacy branch relies on, because it never assigns these
        /// properties.
        /// </summary>
        public string Title { get; set; } = "Bon de décaissement";
        public bool IsOutflow { get; set; } = true;
        public string Numero { get; set; } = string.Empty;
        public DateTime Date { get; set; }
        public string Libelle { get; set; } = string.Empty;
        public string Nature { get; set; } = string.Empty;
        public string Tiers { get; set; } = string.Empty;
        public string Paiement { get; set; } = string.Empty;
        public string? Reference { get; set; }
        public decimal HT { get; set; }
        public decimal TVA { get; set; }
        public decimal TTC { get; set; }
        public bool IsCancelled { get; set; }
        public bool IsDraft { get; set; }
        /// <summary>
        /// When true, the amount label, title and signature zones switch to the "à payer" layout.
        /// </summary>
        public bool IsDeferred { get; set; }
        public string? Description { get; set; }
    }
}
