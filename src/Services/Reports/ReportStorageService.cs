/*
 * Manages the files that reports produce and their history rows in the database. BuildFilePath
 * resolves the output folder and a file name that does not collide with an existing file;
 * RegisterAsync then records the file with its size on disk. Visible and RecentAsync filter
 * history by owner, and also share "BIL-OUV" reports with users who can view Go Live. DeleteAsync
 * and PurgeAsync remove both the file and the row, and a failed file deletion is only logged.
 * Favorites are rows keyed by user and report id that ToggleFavoriteAsync adds or removes.
 */
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Reports;

/// <summary>
/// Stockage des rapports générés : dossier local, nommage des fichiers, historique, suppression et purge automatique.
/// </summary>
public static class ReportStorageService
{
    /// <summary>Dossier des rapports générés (chemin configuré ou dossier par défaut).</summary>
    public static string EnsureDirectory()
    {
        // A blank or whitespace-only configured path falls back to the default folder.
        // CreateDirectory does nothing when the folder already exists, so this runs on every call.
        string dir = string.IsNullOrWhiteSpace(AppConfig.ReportsDirectory)
            ? AppConfig.DefaultReportsDirectory
            : AppConfig.ReportsDirectory;
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Chemin du fichier : Nom du rapport - période - date de génération.extension</summary>
    public static string BuildFilePath(string reportName, string periodText, string format, DateTime? now = null)
    {
        var dir = EnsureDirectory();
        // The stamp is only precise to the minute, so two identical reports made in the same
        // minute share a base name; the loop below resolves that clash.
        string stamp = (now ?? DateTime.Now).ToString("yyyyMMdd-HHmm");
        // Example: the period "Stock: Dépôt A/B" becomes "Stock Dépôt A-B". An empty period drops
        // the middle segment.
        string baseName = string.IsNullOrWhiteSpace(periodText)
            ? $"{Sanitize(reportName)} - {stamp}"
            : $"{Sanitize(reportName)} - {Sanitize(periodText)} - {stamp}";
        string ext = ReportFormat.Extension(format);
        string path = Path.Combine(dir, baseName + ext);
        // Numbering starts at 2: if "X.pdf" exists the name becomes "X (2).pdf", then "X (3).pdf",
        // and so on.
        int n = 2;
        while (File.Exists(path))
        {
            path = Path.Combine(dir, $"{baseName} ({n}){ext}");
            n++;
        }
        return path;
    }

    private static string Sanitize(string text)
    {
        // Slashes become hyphens before the generic pass, so separators in periods stay readable.
        // Every other invalid file-name character becomes a space.
        string clean = text.Replace('/', '-').Replace('\\', '-').Replace(':', ' ');
        foreach (char bad in Path.GetInvalidFileNameChars())
        {
            clean = clean.Replace(bad, ' ');
        }
        // Splitting with RemoveEmptyEntries and joining again collapses runs of spaces and trims
        // the ends. Input made only of invalid characters yields an empty string.
        return string.Join(' ', clean.Split(' ', StringSplitOptions.RemoveEmptyEntries)).Trim();
    }

    // ------------------------------------------------------------------ historique

    public static async Task<GeneratedReport> RegisterAsync(AppDbContext db, User user, string reportId, string name, string format, string periodText, string parametersJson, string filePath)
    {
        // Taille is 0 when the file is not on disk yet, so the file should be written before this
        // call. PurgeAsync later compares its limit against DateGeneration, not against the file's
        // own timestamp.
        var entry = new GeneratedReport
        {
            ReportId = reportId,
            Nom = name,
            Format = format,
            Periode = periodText,
            Parametres = parametersJson,
            CheminFichier = filePath,
            Taille = File.Exists(filePath) ? new FileInfo(filePath).Length : 0,
            DateGeneration = DateTime.Now,
            UserId = user.Id
        };
        db.GeneratedReports.Add(entry);
        await db.SaveChangesAsync();
        LoggerService.Log("RAPPORTS", $"Rapport « {name} » généré — période : {periodText}, format : {format}, utilisateur : {user.Nom}");
        return entry;
    }

    /// <summary>
    /// Rapports visibles par l'utilisateur : tous pour un administrateur, sinon les siens
    /// (plus les bilans d'ouverture s'il a accès à Go Live).
    /// </summary>
    public static IQueryable<GeneratedReport> Visible(AppDbContext db, User user)
    {
        // The rows are read-only snapshots. The Include loads each row's User along with it.
        var query = db.GeneratedReports.AsNoTracking().Include(g => g.User).AsQueryable();
        if (user.IsAdmin)
        {
            return query;
        }
        string opening = "BIL-OUV";
        if (!user.CanViewGoLive)
        {
            return query.Where(g => g.UserId == user.Id);
        }
        return query.Where(g => g.UserId == user.Id || g.ReportId == opening);
    }

    /// <summary>
    /// Unlike Visible, this gives administrators no extra rows, only their own and the Go Live
    /// ones. Id breaks ties between rows with equal timestamps.
    /// </summary>
    public static Task<List<GeneratedReport>> RecentAsync(AppDbContext db, User user, int count = 5) =>
        db.GeneratedReports.AsNoTracking().Include(g => g.User)
            .Where(g => g.UserId == user.Id || user.CanViewGoLive && g.ReportId == "BIL-OUV")
            .OrderByDescending(g => g.DateGeneration).ThenByDescending(g => g.Id).Take(count).ToListAsync();

    /// <summary>Supprime le rapport de l'historique (et, par défaut, le fichier sur le disque).</summary>
    public static async Task DeleteAsync(AppDbContext db, User user, int id, bool deleteFile = true)
    {
        // An unknown id is ignored silently.
        var entry = await db.GeneratedReports.FirstOrDefaultAsync(g => g.Id == id);
        if (entry == null)
        {
            return;
        }
        // The owner check runs before any file or row is touched.
        if (!user.IsAdmin && entry.UserId != user.Id)
        {
            throw new UnauthorizedAccessException("Vous ne pouvez supprimer que vos propres rapports.");
        }
        // With deleteFile false only the history row is removed, and the log records the removal
        // as a regeneration.
        if (deleteFile)
        {
            // A failed file deletion is only logged, so the row is still removed.
            TryDeleteFile(entry.CheminFichier);
        }
        db.GeneratedReports.Remove(entry);
        await db.SaveChangesAsync();
        LoggerService.Log("RAPPORTS", (deleteFile
            ? "Fichier de rapport supprimé : " + Path.GetFileName(entry.CheminFichier)
            : "Rapport régénéré, ancienne ligne d'historique retirée : " + Path.GetFileName(entry.CheminFichier))
            + " — utilisateur : " + user.Nom);
    }

    private static void TryDeleteFile(string path)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "ReportStorageService - suppression de fichier");
        }
    }

    /// <summary>
    /// Purge les rapports (fichier + ligne d'historique) plus vieux que la durée de conservation configurée.
    /// </summary>
    public static async Task<int> PurgeAsync(AppDbContext? existingDb = null, DateTime? now = null)
    {
        // A retention of zero or less turns purging off and returns 0.
        if (AppConfig.ReportsRetentionDays <= 0)
        {
            return 0;
        }
        // With a retention of 30, rows generated more than 30 days before now are removed.
        DateTime limit = (now ?? DateTime.Now).AddDays(-AppConfig.ReportsRetentionDays);
        // Only a context created here is disposed in finally. A context passed in by the caller is
        // left open.
        var ownedDb = existingDb == null ? new AppDbContext() : null;
        var db = existingDb ?? ownedDb!;
        try
        {
            var old = await db.GeneratedReports.Where(g => g.DateGeneration < limit).ToListAsync();
            foreach (var entry in old)
            {
                TryDeleteFile(entry.CheminFichier);
                LoggerService.Log("RAPPORTS", $"Purge : fichier de rapport supprimé ({Path.GetFileName(entry.CheminFichier)}, généré le {AppConfig.FormatDate(entry.DateGeneration)})");
            }
            // Rows are removed in a single SaveChanges, whether or not their files could be
            // deleted.
            db.GeneratedReports.RemoveRange(old);
            await db.SaveChangesAsync();
            return old.Count;
        }
        finally
        {
            if (ownedDb != null)
            {
                await ownedDb.DisposeAsync();
            }
        }
    }

    /// <summary>Purge silencieuse au démarrage de l'application (ne doit jamais bloquer le démarrage).</summary>
    public static void PurgeAtStartup()
    {
        try
        {
            // Blocks synchronously, and any exception is logged and swallowed so startup goes on.
            PurgeAsync().GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "ReportStorageService.PurgeAtStartup");
        }
    }

    // ------------------------------------------------------------------ favoris

    public static Task<List<ReportFavorite>> FavoritesAsync(AppDbContext db, User user) =>
        db.ReportFavorites.AsNoTracking().Where(f => f.UserId == user.Id).OrderBy(f => f.DateCreation).ToListAsync();

    /// <summary>Ajoute ou retire un favori (bascule) : renvoie true si le favori existe après l'opération.</summary>
    public static async Task<bool> ToggleFavoriteAsync(AppDbContext db, User user, string reportId, string? parametersJson)
    {
        // An existing favorite is removed whatever parametersJson holds, and its stored parameters
        // are never updated through this method.
        var existing = await db.ReportFavorites.FirstOrDefaultAsync(f => f.UserId == user.Id && f.ReportId == reportId);
        if (existing != null)
        {
            db.ReportFavorites.Remove(existing);
            await db.SaveChangesAsync();
            return false;
        }
        db.ReportFavorites.Add(new ReportFavorite
        {
            UserId = user.Id,
            ReportId = reportId,
            Parametres = parametersJson,
            DateCreation = DateTime.Now
        });
        await db.SaveChangesAsync();
        return true;
    }
}
