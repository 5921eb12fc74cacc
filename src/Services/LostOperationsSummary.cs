/*
 * Holds five operation counts plus a sales amount, and adds the counts into one total.
 */
using Microsoft.EntityFrameworkCore;

namespace Mon_Gestionnaire_Pro.Services
{
    public record LostOperationsSummary(
        int SalesCount,
        decimal SalesTotal,
        int PaymentsCount,
        int ReceptionsCount,
        int ExpensesCount,
        int JournalEntriesCount
    ) {
        /// <summary>
        /// SalesTotal is a money amount, not a count, so it stays out of this sum.
        /// </summary>
        public int TotalOperations => SalesCount + PaymentsCount + ReceptionsCount + ExpensesCount + JournalEntriesCount;
    }
}
