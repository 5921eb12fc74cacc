/*
 * Builds the PDF voucher for one supplier return and writes it to filePath. It reloads the return
 * by Id with its supplier, user, originating reception and purchase order, and each line's
 * product, variant and serial number. The lines are grouped into table rows, and the QuestPDF
 * layout reads only the reloaded return and those rows. The page has a header, an information
 * block, the grouped table with a total footer, optional notes and two signature areas. A database
 * context is created only when the caller passes none, and the finally block disposes only that
 * one.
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

/// <summary>
/// Document "bon de retour fournisseur" — partial de PdfExportService : le produit, la quantité, la source,
/// le motif et la réception d'origine des articles renvoyés au fournisseur.
/// </summary>
public static partial class PdfExportService
{
    /// <summary>Génère le PDF d'un bon de retour fournisseur.</summary>
    public static void GenerateSupplierReturnVoucherPdf(SupplierReturn supplierReturn, string filePath, AppDbContext? existingDb = null)
    {
        // ownedDb is non-null only when this method created the context, which lets the finally
        // block dispose it without touching a context the caller still owns.
        var ownedDb = existingDb == null ? new AppDbContext() : null;
        try
        {
            // The null-forgiving operator holds because ownedDb was created exactly when
            // existingDb is null.
            var db = existingDb ?? ownedDb!;
            // Relu en base, avec les numéros de série des lignes.
            var r = db.SupplierReturns
                .AsNoTracking()
                .Include(x => x.Supplier)
                .Include(x => x.User)
                .Include(x => x.Reception).ThenInclude(rec => rec!.PurchaseOrder)
                .Include(x => x.Lines).ThenInclude(l => l.Product)
                .Include(x => x.Lines).ThenInclude(l => l.Variant)
                .Include(x => x.Lines).ThenInclude(l => l.SerialNumber)
                .First(x => x.Id == supplierReturn.Id);

            // Articles retournés, regroupés par produit, variante et source.
            var rows = r.Lines
                .GroupBy(l => new { l.ProductId, l.VariantId, l.Source })
                .Select(g => new
                {
                    Name = g.First().ProductName,
                    Reference = g.First().ProductReference,
                    Serials = string.Join(", ", g.Where(l => l.SerialNumber != null).Select(l => l.SerialNumber!.Numero)),
                    Quantite = g.Sum(l => l.Quantite),
                    Source = SupplierReturnSource.Display(g.Key.Source)
                })
                .ToList();

            // The layout uses only r and rows, which were fully loaded above with AsNoTracking and
            // ToList, so composing the page needs no further query.
            var doc = QuestPDF.Fluent.Document.Create(document =>
            {
                document.Page(page =>
                {
                    ApplyFormationWatermark(page);
                    page.Size(PageSizes.A4);
                    page.Margin(30);
                    page.DefaultTextStyle(t => t.FontSize(9.5f));

                    // The header shows a fixed title with the return number, and the footer comes
                    // from the shared helper at the end of the page, like the other exported
                    // documents.
                    page.Header().Element(c => ComposeDocumentHeader(c, "BON DE RETOUR FOURNISSEUR", $"N° {r.Numero}"));

                    page.Content().PaddingVertical(14).Column(col =>
                    {
                        // The check is an exact match on "Annule", so any other status value shows
                        // no banner. A cancelled return still produces a full voucher, marked only
                        // by this red band.
                        if (r.Statut == "Annule")
                        {
                            col.Item().PaddingBottom(8).Background(Colors.Red.Lighten4).Padding(6)
                                .Text("RETOUR ANNULÉ").Bold().FontColor(Colors.Red.Darken2);
                        }

                        InfoLine(col, "Date", AppConfig.FormatDate(r.Date));
                        InfoLine(col, "Fournisseur", r.SupplierName);
                        // The address and phone lines appear only when the supplier was loaded and
                        // the field is not blank. The null-forgiving operators rely on that check.
                        if (!string.IsNullOrWhiteSpace(r.Supplier?.Adresse))
                            InfoLine(col, "Adresse", r.Supplier!.Adresse!);
                        if (!string.IsNullOrWhiteSpace(r.Supplier?.Telephone))
                            InfoLine(col, "Téléphone", r.Supplier!.Telephone!);
                        InfoLine(col, "Motif du retour", r.Motif);
                        if (!string.IsNullOrWhiteSpace(r.Commentaire))
                            InfoLine(col, "Commentaire", r.Commentaire!);
                        // The origin line needs both the reception and its purchase order. The
                        // invoice suffix is empty when the supplier invoice number is blank, which
                        // gives for example "Commande X du <date>" with no trailing part.
                        if (r.Reception?.PurchaseOrder != null)
                        {
                            var facture = string.IsNullOrWhiteSpace(r.Reception.NumeroFactureFournisseur)
                                ? string.Empty
                                : $" — facture {r.Reception.NumeroFactureFournisseur}";
                            InfoLine(col, "Réception d'origine",
                                $"Commande {r.Reception.PurchaseOrder.Numero} du {AppConfig.FormatDate(r.Reception.DateReception)}{facture}");
                        }

                        col.Item().PaddingTop(14).Text("Articles retournés").FontSize(11).Bold();
                        col.Item().PaddingTop(4).Table(t =>
                        {
                            t.ColumnsDefinition(c =>
                            {
                                // The five relative widths add up to 8.2, so the serial-number
                                // column gets 2.6 / 8.2, about 32% of the table width. The order
                                // of these columns must match the order of the header, body and
                                // footer cells.
                                c.RelativeColumn(2.4f);
                                c.RelativeColumn(1.3f);
                                c.RelativeColumn(2.6f);
                                c.RelativeColumn(0.8f);
                                c.RelativeColumn(1.1f);
                            });
                            t.Header(h =>
                            {
                                h.Cell().Element(HeaderCell).Text("Produit").Bold();
                                h.Cell().Element(HeaderCell).Text("Référence").Bold();
                                h.Cell().Element(HeaderCell).Text("Numéros de série").Bold();
                                h.Cell().Element(HeaderCell).AlignRight().Text("Quantité").Bold();
                                h.Cell().Element(HeaderCell).Text("Source").Bold();
                            });
                            // Each row is one group of lines sharing product, variant and source.
                            // For example, three lines for the same product from the same source,
                            // two with serials A and B and quantities 1, 1 and 2, give one row
                            // showing "A, B" and 4. The same product from a different source gets
                            // its own row. Name and reference are taken from the first line of the
                            // group.
                            foreach (var row in rows)
                            {
                                t.Cell().Element(BodyCell).Text(row.Name);
                                t.Cell().Element(BodyCell).Text(row.Reference);
                                // A dash stands in when no line in the group has a serial number,
                                // so the cell is never left blank.
                                t.Cell().Element(BodyCell).Text(row.Serials.Length > 0 ? row.Serials : "—");
                                t.Cell().Element(BodyCell).AlignRight().Text(Qty.Format(row.Quantite)).SemiBold();
                                t.Cell().Element(BodyCell).Text(row.Source);
                            }

                            // The footer fills exactly five columns: a label spanning three, the
                            // quantity, and an empty cell under Source. Summing the grouped
                            // quantities equals summing every line, since grouping loses no line.
                            t.Footer(f =>
                            {
                                f.Cell().ColumnSpan(3).Element(HeaderCell).Text("Total des articles retournés").Bold();
                                f.Cell().Element(HeaderCell).AlignRight().Text(Qty.Format(rows.Sum(x => x.Quantite))).Bold();
                                f.Cell().Element(HeaderCell).Text(string.Empty);
                            });
                        });

                        if (!string.IsNullOrWhiteSpace(r.Notes))
                        {
                            col.Item()
                                .PaddingTop(10)
                                .Text($"Notes : {r.Notes}")
                                .FontColor(Colors.Grey.Darken2);
                        }

                        // The two relative items split the width equally. The left half shows the
                        // sender from User, or a dash when no user is linked. The right half is a
                        // bordered box for the supplier to fill by hand.
                        col.Item().PaddingTop(40).Row(row =>
                        {
                            row.RelativeItem().Column(c =>
                            {
                                c.Item().Text("Expédié par")
                                    .FontColor(Colors.Grey.Darken2);
                                c.Item().PaddingTop(2)
                                    .Text(r.User?.Nom ?? "—")
                                    .SemiBold();
                                c.Item().PaddingTop(30).PaddingRight(30)
                                    .LineHorizontal(0.7f)
                                    .LineColor(Colors.Grey.Darken1);
                                c.Item().PaddingTop(2)
                                    .Text("Signature")
                                    .FontSize(8)
                                    .FontColor(Colors.Grey.Darken1);
                            });

                            row.RelativeItem().Border(1).BorderColor(Colors.Grey.Lighten1).Padding(10).Column(c =>
                            {
                                c.Item().Text("Reçu par le fournisseur")
                                    .Bold();
                                c.Item().PaddingTop(6)
                                    .Text("Nom : ..........................................................")
                                    .FontColor(Colors.Grey.Darken2);
                                c.Item().PaddingTop(6)
                                    .Text("Date : ..........................................................")
                                    .FontColor(Colors.Grey.Darken2);
                                c.Item().PaddingTop(6)
                                    .Text("Signature et cachet :")
                                    .FontColor(Colors.Grey.Darken2);
                                // This fixed 42-point empty item reserves room inside the box for
                                // the handwritten signature and stamp.
                                c.Item().Height(42);
                            });
                        });
                    });

                    page.Footer().Element(ComposeDocumentFooter);
                });
            });

            // The document is rendered and written here. An exception from First, raised when no
            // return has this Id, or from writing the file propagates after the finally block
            // runs.
            doc.GeneratePdf(filePath);
        }
        finally
        {
            // This disposes only a context created by this method and leaves the caller's context
            // open.
            ownedDb?.Dispose();
        }
    }
}
