/*
 * Keeps the company logo and signature image in the settings table and on disk, so that either
 * copy can rebuild the other. Stage reads a file, hashes it and records it as a JSON setting
 * holding its extension, SHA-256 and Base64 bytes. Restore writes that stored content back into
 * the data directory. SyncWithDatabase runs both directions, first for the logo and then for the
 * signature. It stages whichever file still exists and otherwise restores it from the database.
 * Staged rows are only added or modified in the context, so the caller's SaveChanges, or the one
 * inside SyncWithDatabase, is what persists them.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Documents;

namespace Mon_Gestionnaire_Pro.Services;

public static class CompanyFilesService
{
    /// <summary>
    /// Setting keys under which the serialized StoredFile JSON is kept; files larger than MaxBytes
    /// (4 MiB) are never staged.
    /// </summary>
    public const string LogoKey = "Fichier.Logo";
    public const string SignatureKey = "Fichier.Signature";
    public const int MaxBytes = 4 * 1024 * 1024;

    private sealed record StoredFile(string Extension, string Sha256, string Base64);

    /// <summary>
    /// Looks in the change tracker's local cache first, so a row added or modified earlier in the
    /// same unsaved unit of work is found instead of a stale or missing database copy.
    /// </summary>
    private static AppSetting? Row(AppDbContext db, string key)
    {
        var local = db.Settings.Local.FirstOrDefault(s => s.Key == key);
        return local ?? db.Settings.FirstOrDefault(s => s.Key == key);
    }

    /// <summary>
    /// Yields null for a missing row, a blank value or JSON that fails to deserialize, so callers
    /// treat all three as "nothing stored".
    /// </summary>
    private static StoredFile? Read(AppDbContext db, string key)
    {
        var raw = Row(db, key)?.Value;
        if (string.IsNullOrWhiteSpace(raw))
            return null;
        try
        {
            return JsonSerializer.Deserialize<StoredFile>(raw);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static void Stage(AppDbContext db, string key, string? path)
    {
        var row = Row(db, key);
        // A blank or vanished path clears any stored content to an empty string rather than
        // deleting the row.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            if (row != null && !string.IsNullOrEmpty(row.Value))
                row.Value = string.Empty;
            return;
        }

        var bytes = File.ReadAllBytes(path);
        // Empty or oversized files are ignored and leave the previously stored value untouched.
        if (bytes.Length == 0 || bytes.Length > MaxBytes)
            return;
        var hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        // Skips rewriting the row when the stored hash already matches, so unchanged files produce
        // no modification.
        if (Read(db, key)?.Sha256 == hash)
            return;
        var json = JsonSerializer.Serialize(
            new StoredFile(Path.GetExtension(path).ToLowerInvariant(), hash, Convert.ToBase64String(bytes)));
        if (row == null)
            db.Settings.Add(new AppSetting { Key = key, Value = json });
        else
            row.Value = json;
    }

    public static void StageLogo(AppDbContext db, string? logoPath) => Stage(db, LogoKey, logoPath);
    public static void StageSignature(AppDbContext db, string? signaturePath) => Stage(db, SignatureKey, signaturePath);

    /// <summary>
    /// Copies a signature image from outside the data directory to "document_signature" plus its
    /// lowercased extension there, overwriting any earlier copy, and returns the new path. Paths
    /// already inside the directory (case-insensitive prefix test), blank or missing paths and
    /// failed copies return the input unchanged.
    /// </summary>
    public static string? KeepSignature(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return path;
        try
        {
            var dir = Path.GetFullPath(AppConfig.DataDirectory);
            if (Path.GetFullPath(path).StartsWith(dir, StringComparison.OrdinalIgnoreCase))
                return path;
            Directory.CreateDirectory(dir);
            var target = Path.Combine(dir,
                "document_signature" + Path.GetExtension(path).ToLowerInvariant());
            File.Copy(path, target, true);
            return target;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            LoggerService.LogWarning("DOCUMENTS", "Image de signature non copiée dans le dossier de données : " + e.Message);
            return path;
        }
    }

    private static string? Restore(StoredFile stored, string baseName)
    {
        try
        {
            var bytes = Convert.FromBase64String(stored.Base64);
            Directory.CreateDirectory(AppConfig.DataDirectory);
            // Accepts the stored extension only if it starts with a dot and has 2 to 6 characters,
            // e.g. ".jpeg" is kept while "" or "png" becomes ".png".
            var ext = stored.Extension is { Length: > 1 and <= 6 } e && e.StartsWith('.') ? e : ".png";
            var dest = Path.Combine(AppConfig.DataDirectory, baseName + ext);
            File.WriteAllBytes(dest, bytes);
            return dest;
        }
        catch (Exception e) when (e is FormatException or IOException or UnauthorizedAccessException)
        {
            LoggerService.LogWarning("DOCUMENTS", "Fichier « " + baseName + " » non restauré : " + e.Message);
            return null;
        }
    }

    public static void SyncWithDatabase(AppDbContext db)
    {
        try
        {
            var logoRow = Row(db, "LogoPath");
            var logo = logoRow?.Value;
            // Falls back to the first "company_logo.*" file in the data directory when the
            // LogoPath setting is blank or points to a missing file.
            if (string.IsNullOrWhiteSpace(logo) || !File.Exists(logo))
            {
                logo = Directory.Exists(AppConfig.DataDirectory)
                    ? Directory.GetFiles(AppConfig.DataDirectory, "company_logo.*").FirstOrDefault()
                    : null;
            }

            if (logo != null)
            {
                StageLogo(db, logo);
            }
            else
            {
                var stored = Read(db, LogoKey);
                // With no logo on disk, the stored copy is written back and both the LogoPath
                // setting and AppConfig.LogoPath are pointed at it.
                if (stored != null && Restore(stored, "company_logo") is { } restoredLogo)
                {
                    if (logoRow == null)
                        db.Settings.Add(new AppSetting { Key = "LogoPath", Value = restoredLogo });
                    else
                        logoRow.Value = restoredLogo;
                    AppConfig.LogoPath = restoredLogo;
                }
            }

            var document = DocumentSettingsManager.Load(db);
            if (!string.IsNullOrWhiteSpace(document.SignatureImagePath)
                && File.Exists(document.SignatureImagePath))
            {
                StageSignature(db, document.SignatureImagePath);
            }
            else
            {
                var stored = Read(db, SignatureKey);
                if (stored != null && Restore(stored, "document_signature") is { } restored)
                {
                    // Pending staged changes are saved before the document settings are updated
                    // with the restored path.
                    db.SaveChanges();
                    document.SignatureImagePath = restored;
                    DocumentSettingsManager.Save(document, db, notifySettingsChanged: false);
                }
            }

            db.SaveChanges();
        }
        catch (Exception e)
        {
            // Clearing the tracker discards every change staged during this call, so a failed sync
            // never leaves half-applied rows for a later SaveChanges.
            db.ChangeTracker.Clear();
            LoggerService.LogException(e, "CompanyFilesService.SyncWithDatabase");
        }
    }
}
