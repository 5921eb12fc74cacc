/*
 * Holds a supplier's account statement for a period and recomputes the invoice total, payment
 * total and closing balance from its ledger entries on each read.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Mon_Gestionnaire_Pro.Services
{
    /// <summary>
    /// Relevé de compte d'un fournisseur sur une période donnée.
    /// </summary>
    public sealed class SupplierStatement
    {
        public DateTime? DateDebut { get; init; }
        public DateTime? DateFin { get; init; }
        public decimal SoldeInitial { get; init; }
        public List<StatementLedgerEntry> Entries { get; init; } = new();
        public decimal TotalFactures => Entries.Sum(e => e.Credit);
        public decimal TotalReglements => Entries.Sum(e => e.Debit);
        /// <summary>
        /// Credits minus debits of Entries: for example, 500 invoiced and 200 paid give 300.
        /// </summary>
        public decimal SoldeFinal => TotalFactures - TotalReglements;
    }
}
