using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.Data;

/// <summary>
/// Accès à la base pour l'assistant de mise en place comptable : création de l'exercice et
/// reprise des opérations antérieures dans le journal.
/// </summary>
public sealed class DataService : IDisposable
{
    private readonly AppDbContext _db;

    public DataService(string dbPath)
    {
        _db = dbPath == AppDbContext.DatabasePath
            ? new AppDbContext()
            : new AppDbContext(new DbContextOptionsBuilder<AppDbContext>().UseSqlite($"Data Source={dbPath}").Options);
    }

    /// <summary>Crée l'exercice (ou reprend celui de même intitulé) et renvoie son identifiant.</summary>
    public async Task<int> InitializeFiscalYearAsync(DateTime dateDebut, DateTime dateFin, string libelle)
    {
        var existing = await _db.FiscalYears.FirstOrDefaultAsync(f => f.Libelle == libelle.Trim());
        if (existing != null) return existing.Id;
        var fy = await AccountingService.CreateFiscalYearAsync(libelle, dateDebut, dateFin);
        return fy.Id;
    }

    /// <summary>
    /// Comptabilise les opérations existantes à partir de <paramref name="catchupStart"/> ;
    /// les documents déjà au journal ne sont pas repris.
    /// </summary>
    public async Task<bool> PerformCatchupTransferAsync(DateTime newYearStart, DateTime catchupStart, DateTime catchupEnd)
    {
        int userId = CurrentSession.CurrentUser?.Id ?? 1;
        await AccountingService.BackfillFromDateAsync(catchupStart, userId, _db);
        return true;
    }

    public void Dispose() => _db.Dispose();
}
