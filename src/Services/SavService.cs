/*
 * Plain data classes carry the inputs for supplier returns, supplier credit notes, supplier
 * refunds and scrapping. They hold no logic: each property has a public setter, so callers fill
 * them in before passing them on. Collection properties start as empty lists, so a new request has
 * zero lines rather than a null list.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services
{
    public class SupplierReturnLineInput
    {
        public int ProductId { get; set; }
        public decimal Quantite { get; set; }
        /// <summary>
        /// Unless the caller sets it, each line is tagged with the source value "EnStock".
        /// </summary>
        public string Source { get; set; } = "EnStock";
        public List<int> SerialNumberIds { get; set; } = new();
        public int? VariantId { get; set; }
        public int? LotId { get; set; }
    }

    public class SupplierReturnRequest
    {
        public int SupplierId { get; set; }
        public string Motif { get; set; } = "Produit défectueux";
        public string? Commentaire { get; set; }
        public int? ReceptionId { get; set; }
        public string? Notes { get; set; }
        public List<SupplierReturnLineInput> Lines { get; set; } = new();
    }

    public class SupplierCreditNoteLineInput
    {
        /// <summary>
        /// A credit note line points back to a return line by its id and carries its own amount.
        /// </summary>
        public int ReturnLineId { get; set; }
        public decimal MontantHT { get; set; }
    }

    public class SupplierCreditNoteRequest
    {
        public int ReturnId { get; set; }
        /// <summary>
        /// DateTime.Today is read when the object is constructed, giving that day's local date at
        /// midnight.
        /// </summary>
        public DateTime Date { get; set; } = DateTime.Today;
        public string NumeroFournisseur { get; set; } = string.Empty;
        public string? Notes { get; set; }
        public List<SupplierCreditNoteLineInput> Lines { get; set; } = new();
    }

    public class SupplierRefundRequest
    {
        public int SupplierId { get; set; }
        public string Mode { get; set; } = "Virement";
        public string? Operateur { get; set; }
        public decimal Montant { get; set; }
        public DateTime Date { get; set; } = DateTime.Today;
        public string? Reference { get; set; }
        public int? TreasuryAccountId { get; set; }
    }

    public class ScrapRequest
    {
        public int ProductId { get; set; }
        public decimal Quantite { get; set; }
        public List<int> SerialNumberIds { get; set; } = new(); // Numéros de série spécifiques à mettre au rebut
        public string Motif { get; set; } = "Irréparable";
        public int? VariantId { get; set; }
    }
}
