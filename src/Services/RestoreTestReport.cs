using System;
using System.Collections.Generic;

namespace Mon_Gestionnaire_Pro.Services
{
    /// <summary>
    /// Result of a trial restore. IsSuccess is stored separately from the individual checks, so
    /// nothing here forces it to match IntegrityCheckOk or the coherence flags.
    /// </summary>
    public record RestoreTestReport(
        bool IsSuccess,
        DateTime Date,
        string BackupFileName,
        string Sha256,
        bool IntegrityCheckOk,
        int SchemaVersion,
        int UsersCount,
        int ProductsCount,
        int SalesCount,
        int CustomersCount,
        int JournalEntriesCount,
        int StockMovementsCount,
        bool AccountingBalanced,
        decimal TotalDebit,
        decimal TotalCredit,
        bool StockCoherent,
        bool SerialsCoherent,
        List<string> CoherenceNotes,
        string SummaryMessage
    );
}
