using System;
using System.Collections.Generic;

namespace Mon_Gestionnaire_Pro.Services
{
    /// <summary>
    /// Result of a trial restore. IsSuccess is stored separately from the individual checks, so
    /// nothing here forces it to match SqliteIntegrityOk or the coherence flags.
    /// </summary>
    public record RestoreTestReport(
        bool IsSuccess,
        DateTime Date,
        string BackupName,
        string Sha256,
        bool SqliteIntegrityOk,
        int SchemaVersion,
        int UsersCount,
        int ProductsCount,
        int SalesCount,
        int CustomersCount,
        int JournalEntriesCount,
        int MovementsCount,
        bool AccountingBalanced,
        decimal TotalDebit,
        decimal TotalCredit,
        bool RelationsValid,
        bool SeriesConsistent,
        List<string> Errors,
        string Message
    );
}
