/*
 * Gathers the figures and records describing one cash session into one object, set once through
 * init-only properties. The lists and risk summary start as empty instances, so any left unset
 * read as empty rather than null.
 */
using ClosedXML.Excel;
using System.Collections.Generic;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Pos;

namespace Mon_Gestionnaire_Pro.Services
{
    public sealed class CashSessionDetailSnapshot
    {
        /// <summary>
        /// Unlike the lists, Session gets no real instance; null! only quiets the nullable warning,
        /// so it must be set.
        /// </summary>
        public CashSession Session { get; init; } = null!;
        public decimal LiveExpectedCash { get; init; }
        public decimal TotalSalesTTC { get; init; }
        public decimal TotalCreditNotesTTC { get; init; }
        public int ValidSalesCount { get; init; }
        public List<Sale> Sales { get; init; } = new();
        public List<CashMovement> Movements { get; init; } = new();
        public List<CreditNote> CreditNotes { get; init; } = new();
        public List<Refund> Refunds { get; init; } = new();
        public List<CashSessionVatRow> VatBreakdown { get; init; } = new();
        public List<CashSessionCountingRow> CountingRows { get; init; } = new();
        public List<CashSessionNonCashReconciliationRow> NonCashReconciliationRows { get; init; } = new();
        public PosSessionRiskSummary RiskSummary { get; init; } = new();
    }
}
