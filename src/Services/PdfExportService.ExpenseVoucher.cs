/*
 * Builds a one-page A4 PDF voucher for a single expense and writes it to the given file path. The
 * expense is reloaded from the database by its Id, together with its category and that category's
 * account, supplier, treasury account and user. The page layout is then built from that fresh
 * copy: a header, a detail list, a totals block, optional notes, a signature row and a footer. The
 * caller may pass a database context to use; if it doesn't, the method creates its own and
 * disposes of it when done.
 */
using System.IO;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Mon_Gestionnaire_Pro.Services;

public static partial class PdfExportService
{
    /// <summary>
    /// Only expense.Id is read from the argument. Every printed value comes from the reloaded row,
    /// so unsaved edits on the passed object do not appear in the PDF.
    /// </summary>
    public static void GenerateExpenseVoucherPdf(Expense expense, string filePath, AppDbContext? existingDb = null)
    {
        // ownedDb is non-null only when this method created the context. This lets the finally
        // block dispose of its own context while leaving a caller's context open.
        var ownedDb = existingDb is null ? new AppDbContext() : null;
        try
        {
            var db = existingDb ?? ownedDb!;
            // The Includes load the related entities that the labels read. AsNoTracking keeps
            // these read-only copies out of a shared context's change tracker. First throws if no
            // row has the Id, and the finally block still runs.
            var x = db.Expenses
                .Include(e => e.Category).ThenInclude(c => c!.Account)
                .Include(e => e.Supplier)
                .Include(e => e.TreasuryAccount)
                .Include(e => e.User)
                .AsNoTracking()
                .First(e => e.Id == expense.Id);

            // GeneratePdf renders the whole document and writes it to filePath. Any rendering or
            // I/O exception propagates to the caller after the context cleanup.
            Document.Create(doc =>
            {
                doc.Page(page =>
                {
                    ApplyFormationWatermark(page);
                    page.Size(PageSizes.A4);
                    page.Margin(30);
                    page.DefaultTextStyle(t => t.FontSize(9.5f));

                    page.Header().Element(c =>
                        ComposeDocumentHeader(c, "PIÈCE DE DÉPENSE", $"N° {x.Numero}"));

                    page.Content().PaddingVertical(14).Column(col =>
                    {
                        // The cancellation banner is added before the details so that it is the
                        // first thing shown in the content area.
                        if (x.IsAnnulee)
                            col.Item().PaddingBottom(8).Background(Colors.Red.Lighten4).Padding(6)
                                .Text("DÉPENSE ANNULÉE — écriture contre-passée")
                                .Bold().FontColor(Colors.Red.Darken2);

                        InfoLine(col, "Date", AppConfig.FormatDate(x.Date));
                        InfoLine(col, "Catégorie", x.Category?.DisplayText ?? "—");
                        InfoLine(col, "Libellé", x.Libelle);
                        InfoLine(col, "Bénéficiaire", x.BeneficiaireDisplay);
                        // Optional fields are left out entirely when they are null, empty or
                        // whitespace, rather than printed as blank lines.
                        if (!string.IsNullOrWhiteSpace(x.NumeroPiece))
                            InfoLine(col, "N° de pièce", x.NumeroPiece);
                        InfoLine(col, "Mode de règlement", x.ModeDisplay);
                        if (x.TreasuryAccount != null)
                            InfoLine(col, "Compte de trésorerie", x.TreasuryAccount.DisplayCodeAndName);
                        if (!string.IsNullOrWhiteSpace(x.Reference))
                            InfoLine(col, "Référence", x.Reference);
                        if (x.DateEcheance.HasValue)
                            InfoLine(col, "Échéance", AppConfig.FormatDate(x.DateEcheance.Value));
                        InfoLine(col, "Statut", x.StatutDisplay);

                        col.Item().PaddingTop(14).AlignRight().Width(280).Column(c =>
                        {
                            c.Item().PaddingVertical(3).Row(r =>
                            {
                                r.RelativeItem().Text("Montant HT");
                                r.RelativeItem().AlignRight().Text(x.FormattedHT);
                            });
                            c.Item().PaddingVertical(3).Row(r =>
                            {
                                // For a decimal rate, G29 drops trailing zeros, so a rate of 18.00
                                // is printed as "18 %".
                                r.RelativeItem().Text($"TVA récupérable ({x.TauxTVA:G29} %)");
                                r.RelativeItem().AlignRight().Text(x.FormattedTVA);
                            });
                            c.Item().PaddingTop(4).Background(Colors.Blue.Lighten5).Padding(8).Row(r =>
                            {
                                r.RelativeItem().Text("MONTANT TTC").Bold();
                                r.RelativeItem().AlignRight().Text(x.FormattedTTC).FontSize(12).Bold()
                                    .FontColor(Colors.Blue.Darken3);
                            });
                        });

                        if (!string.IsNullOrWhiteSpace(x.Notes))
                            col.Item().PaddingTop(12).Text("Notes : " + x.Notes)
                                .FontColor(Colors.Grey.Darken2);

                        // The signature row has two equal columns. The left one shows who entered
                        // the expense, or a dash if no user is linked. The right one leaves 34
                        // points of space above a rule for a handwritten visa.
                        col.Item().PaddingTop(36).Row(r =>
                        {
                            r.RelativeItem().Column(c =>
                            {
                                c.Item().Text("Saisie par").FontColor(Colors.Grey.Darken2);
                                c.Item().PaddingTop(2).Text(x.User?.Nom ?? "—").SemiBold();
                            });
                            r.RelativeItem().Column(c =>
                            {
                                c.Item().Text("Visa").FontColor(Colors.Grey.Darken2);
                                c.Item().PaddingTop(34).LineHorizontal(0.7f).LineColor(Colors.Grey.Darken1);
                            });
                        });
                    });

                    page.Footer().Element(ComposeDocumentFooter);
                });
            }).GeneratePdf(filePath);
        }
        finally
        {
            // This disposes of the context only when it was created above.
            ownedDb?.Dispose();
        }
    }
}
