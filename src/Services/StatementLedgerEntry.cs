/*
 * Plain settable data row holding a date, piece, label, debit, credit and cumulative balance; both
 * strings start empty rather than null.
 */
using System;

namespace Mon_Gestionnaire_Pro.Services
{
    public class StatementLedgerEntry
    {
        public DateTime Date { get; set; }
        public decimal Debit { get; set; }
        public decimal Credit { get; set; }
        public decimal SoldeCumule { get; set; }
        public string Piece { get; set; } = string.Empty;
        public string Libelle { get; set; } = string.Empty;
    }
}
