/*
 * Loads one credit note, with its customer, original sale, lines, and refunds, in a single
 * read-only query. It then turns that data into display strings, totals, and line rows, all fixed
 * in get-only properties during construction. Nothing reloads afterwards, so the view shows a
 * snapshot taken when the view model was built. The two export commands forward to callbacks that
 * the hosting view assigns after construction, and they do nothing while those callbacks are
 * unset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    public partial class CreditNoteDetailViewModel : ViewModelBase
    {
        public CreditNote CreditNoteEntity { get; }
        public string Title { get; }
        public string Customer { get; }
        public string SaleInfo { get; }
        public string MotifInfo { get; }
        public string RefundInfo { get; }

        public decimal TotalHT { get; }
        public decimal TotalTVA { get; }
        public decimal TotalTTC { get; }
        public decimal MontantImputeReste { get; }
        public decimal MontantRembourse { get; }

        public IReadOnlyList<CreditNoteDetailLineRow> Lines { get; }

        /// <summary>
        /// Assigned from outside after construction. When it is null, the matching command
        /// completes without doing anything.
        /// </summary>
        public Func<Task>? ExportPdfAsync { get; set; }
        public Func<Task>? ExportReceiptPdfAsync { get; set; }

        public CreditNoteDetailViewModel(int creditNoteId)
        {
            // The context is disposed when the constructor ends. Every navigation the properties
            // read below must therefore come from these Includes.
            using var db = new AppDbContext();
            // First throws InvalidOperationException when no credit note has the given id, so an
            // unknown id fails construction.
            var credit = db.CreditNotes
                .AsNoTracking()
                .Include(c => c.Customer)
                .Include(c => c.Sale).ThenInclude(s => s.Customer)
                .Include(c => c.Lines).ThenInclude(l => l.Product)
                .Include(c => c.Lines).ThenInclude(l => l.Variant)
                .Include(c => c.Lines).ThenInclude(l => l.SerialNumber)
                .Include(c => c.Lines).ThenInclude(l => l.SaleLine)
                .Include(c => c.Refunds)
                .First(c => c.Id == creditNoteId);

            CreditNoteEntity = credit;
            Title = $"Avoir {credit.Numero} — {credit.Date:dd/MM/yyyy}";
            Customer = "Client : " + credit.ClientAffiche;
            SaleInfo = "Facture d'origine : " + credit.FactureOrigineAffichee;
            // The comment is appended in parentheses only when it has visible text. An empty or
            // whitespace comment leaves just the motif.
            MotifInfo = "Motif : " + credit.Motif + (!string.IsNullOrWhiteSpace(credit.Commentaire) ? $" ({credit.Commentaire})" : string.Empty);
            
            // A cash refund takes priority, but only when the amount is positive and a Refund
            // object is present. For example, MontantRembourse 0 with MontantImputeReste 5000
            // falls through to the imputed-amount text. N0 formatting drops decimals.
            if (credit.MontantRembourse > 0 && credit.Refund != null)
            {
                RefundInfo = $"Remboursement : {credit.MontantRembourse:N0} FCFA par {credit.Refund.Mode}" +
                             (!string.IsNullOrWhiteSpace(credit.Refund.Reference) ? $" (Réf: {credit.Refund.Reference})" : string.Empty);
            }
            else if (credit.MontantImputeReste > 0)
            {
                RefundInfo = $"Montant imputé sur le reste à payer : {credit.MontantImputeReste:N0} FCFA";
            }
            else
            {
                RefundInfo = "Aucun remboursement en numéraire.";
            }

            TotalHT = credit.TotalHT;
            TotalTVA = credit.TotalTVA;
            TotalTTC = credit.TotalTTC;
            MontantImputeReste = credit.MontantImputeReste;
            MontantRembourse = credit.MontantRembourse;

            // Rows follow line Id order. A line without a loaded product shows "Article #" plus
            // its ProductId, with a dash for reference. A line without a serial number shows a
            // dash for it.
            Lines = credit.Lines
                .OrderBy(l => l.Id)
                .Select(l => new CreditNoteDetailLineRow
                {
                    ProductName = l.Product?.Name ?? $"Article #{l.ProductId}",
                    Reference = l.Product?.Reference ?? "—",
                    SerialNumero = l.SerialNumber?.Numero ?? "—",
                    Quantite = l.Quantite,
                    EtatRetour = l.EtatRetour,
                    TotalTTC = l.TotalTTC
                })
                .ToList();
        }

        /// <summary>
        /// The toolkit generates an ExportPdfCommand property from this method for binding.
        /// </summary>
        [RelayCommand]
        private async Task ExportPdf()
        {
            if (ExportPdfAsync != null)
            {
                await ExportPdfAsync();
            }
        }

        [RelayCommand]
        private async Task ExportReceiptPdf()
        {
            if (ExportReceiptPdfAsync != null)
            {
                await ExportReceiptPdfAsync();
            }
        }
    }

    /// <summary>
    /// Flat, init-only row bound to the credit note's line grid.
    /// </summary>
    public class CreditNoteDetailLineRow
    {
        public string ProductName { get; init; } = string.Empty;
        public string Reference { get; init; } = string.Empty;
        public string SerialNumero { get; init; } = string.Empty;
        public decimal Quantite { get; init; }
        public string EtatRetour { get; init; } = string.Empty;
        public decimal TotalTTC { get; init; }
    }
}
