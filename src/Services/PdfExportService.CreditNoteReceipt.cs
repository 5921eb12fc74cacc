/*
 * Renders a credit note as an 80 mm thermal receipt PDF, and adds two X report entry points. The
 * note is first reloaded from a fresh database context together with its sale, customers, lines
 * (product, variant, sale line, serial number) and refunds, so the layout can read navigation
 * properties. If no stored row matches, the object passed in is used instead. QuestPDF's fluent
 * API then builds a header with the note's identity fields, a content column with one block per
 * line followed by totals and optional allocation and refund rows, and a footer notice. The X
 * report methods delegate to the Z report generators with non-final flags.
 */
using System.IO;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Documents;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;


namespace Mon_Gestionnaire_Pro.Services
{
    public static partial class PdfExportService
    {
        /// <summary>
        /// Génère la note de crédit en ticket de caisse thermique 80 mm.
        /// </summary>
        public static void GenerateCreditNoteReceiptPdf(
            CreditNote creditNote, string filePath)
        {
            // The Id is read in the query below, so a null note must be rejected before any
            // database work.
            if (creditNote == null)
                throw new System.ArgumentNullException(nameof(creditNote));
            // The using declaration keeps the context open until the method returns, which covers
            // composing and writing the document.
            using var db = new AppDbContext();
            // The Include chains load every related row the layout reads. With the ?? fallback, a
            // note that has no stored row still prints, but only with whatever related data the
            // caller already set on it.
            var fullCn = db.CreditNotes
                .Include(c => c.Sale).ThenInclude(s => s.Customer)
                .Include(c => c.Customer)
                .Include(c => c.Lines).ThenInclude(l => l.Product)
                .Include(c => c.Lines).ThenInclude(l => l.Variant)
                .Include(c => c.Lines).ThenInclude(l => l.SaleLine)
                .Include(c => c.Lines).ThenInclude(l => l.SerialNumber)
                .Include(c => c.Refunds)
                .FirstOrDefault(c => c.Id == creditNote.Id) ?? creditNote;

            Document.Create(container =>
            {
                container.Page(page =>
                {
                    ApplyFormationWatermark(page);
                    // The page has a fixed 220 mm height. QuestPDF flows longer content onto
                    // further pages of the same size and repeats the header and footer on each
                    // page.
                    page.Size(80, 220, Unit.Millimetre); // 80mm thermal receipt
                    page.Margin(4, Unit.Millimetre);
                    page.PageColor(Colors.White);
                    page.DefaultTextStyle(x => x.FontSize(8));

                    page.Header().Column(col =>
                    {
                        col.Item().AlignCenter().Text(AppConfig.CompanyName).FontSize(11).Bold();
                        col.Item().PaddingTop(2).LineHorizontal(0.5f).LineColor(Colors.Black);
                        col.Item().AlignCenter().Text("TICKET D'AVOIR").FontSize(10).Bold();
                        col.Item().AlignCenter().Text("NOTE DE CRÉDIT").FontSize(7.5f).SemiBold();
                        col.Item().PaddingTop(2).LineHorizontal(0.5f).LineColor(Colors.Black);
                        
                        col.Item().PaddingTop(2).Row(r =>
                        {
                            r.RelativeItem().Text($"N° Avoir : {fullCn.Numero}").FontSize(7.5f).Bold();
                            // A two-digit year keeps the date short enough to share the row with
                            // the note number.
                            r.RelativeItem().AlignRight().Text($"{fullCn.Date:dd/MM/yy}").FontSize(7);
                        });
                        col.Item().Row(r =>
                        {
                            r.RelativeItem().Text($"Origine : {fullCn.FactureOrigineAffichee}").FontSize(7);
                            r.RelativeItem().AlignRight().Text($"Client : {fullCn.ClientAffiche}").FontSize(7);
                        });
                        col.Item().Text($"Motif : {fullCn.Motif}").FontSize(7).Italic();
                        col.Item().PaddingTop(2).LineHorizontal(0.5f).LineColor(Colors.Black);
                    });

                    page.Content().PaddingVertical(3).Column(col =>
                    {
                        // Each line produces three rows: the product name, its serial number or
                        // return state, and then quantity times unit price beside the line total.
                        foreach (var line in fullCn.Lines)
                        {
                            col.Item().Text(line.ProductName).SemiBold().FontSize(8);
                            // Serialized items show the serial number with the return state in
                            // brackets. Other items show the state alone.
                            if (line.SerialNumber != null)
                                col.Item().Text($"  SN: {line.SerialNumber.Numero} ({line.EtatRetour})").FontSize(7).FontColor(Colors.Grey.Darken2);
                            else
                                col.Item().Text($"  État: {line.EtatRetour}").FontSize(7).FontColor(Colors.Grey.Darken2);
                            
                            col.Item().Row(r =>
                            {
                                // N0 drops decimals and adds group separators according to the
                                // current culture, so 12500.4 prints as 12,500 under an English
                                // culture.
                                r.RelativeItem().Text($"  {Qty.Format(line.Quantite)} x {line.PrixUnitaireTTC:N0}");
                                r.RelativeItem().AlignRight().Text($"{line.TotalTTC:N0} FCFA").Bold();
                            });
                        }
                        
                        col.Item().PaddingTop(3).LineHorizontal(0.5f).LineColor(Colors.Black);
                        // The totals are taken from the note's stored fields rather than summed
                        // from the lines printed above.
                        col.Item().Row(r => { r.RelativeItem().Text("Total HT :"); r.RelativeItem().AlignRight().Text($"{fullCn.TotalHT:N0} FCFA"); });
                        col.Item().Row(r => { r.RelativeItem().Text("Total TVA :"); r.RelativeItem().AlignRight().Text($"{fullCn.TotalTVA:N0} FCFA"); });
                        col.Item().Row(r =>
                        {
                            r.RelativeItem().Text("TOTAL AVOIR :").Bold();
                            r.RelativeItem().AlignRight().Text($"{fullCn.TotalTTC:N0} FCFA").Bold().FontSize(9);
                        });
                        
                        // This row appears only for a positive amount. Zero or negative values
                        // leave it off the ticket.
                        if (fullCn.MontantImputeReste > 0)
                        {
                            col.Item().Row(r => { r.RelativeItem().Text("Imputé reste :"); r.RelativeItem().AlignRight().Text($"{fullCn.MontantImputeReste:N0} FCFA"); });
                        }
                        
                        // The refund block needs both a positive refunded amount and a Refund
                        // object, because the mode and reference are read from that object.
                        if (fullCn.MontantRembourse > 0 && fullCn.Refund != null)
                        {
                            col.Item().PaddingTop(2).Row(r => { r.RelativeItem().Text("Remboursé :").Bold(); r.RelativeItem().AlignRight().Text($"{fullCn.MontantRembourse:N0} FCFA").Bold(); });
                            // The reference is appended in parentheses only when it is not blank,
                            // giving for example "Mode : X (R1)".
                            col.Item().Text($"Mode : {fullCn.Refund.Mode}" + (!string.IsNullOrWhiteSpace(fullCn.Refund.Reference) ? $" ({fullCn.Refund.Reference})" : "")).FontSize(7);
                        }
                    });

                    page.Footer().Column(col =>
                    {
                        col.Item().LineHorizontal(0.5f).LineColor(Colors.Black);
                        col.Item().PaddingTop(2).AlignCenter().Text("Document comptable définitif et non modifiable.").FontSize(6.5f);
                    });
                });
            })
            .GeneratePdf(filePath);
        }
        /// <summary>
        /// The A4 X report is the Z report layout with isFinalClosure set to false. Permission and
        /// context arguments are passed through unchanged.
        /// </summary>
        public static void GenerateXReportA4Pdf(CashSession session, string filePath, bool canViewExpectedAndDiscrepancy = true, Mon_Gestionnaire_Pro.Data.AppDbContext? existingDb = null)
            => GenerateZReportA4Pdf(session, filePath, canViewExpectedAndDiscrepancy, isFinalClosure: false, existingDb: existingDb);

        /// <summary>
        /// The X ticket reuses the 80 mm Z ticket generator as an intermediate report.
        /// </summary>
        public static void GenerateXReportTicket80mmPdf(CashSession session, string filePath, bool canViewExpectedAndDiscrepancy = true, Mon_Gestionnaire_Pro.Data.AppDbContext? existingDb = null)
            => GenerateZReportTicket80mmPdf(session, filePath, canViewExpectedAndDiscrepancy, isXReport: true, existingDb: existingDb);
    }
}
