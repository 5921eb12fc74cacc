/*
 * Stores the document settings as one JSON value in the Settings table under a single key and
 * caches the deserialized object in a static field. Current loads it lazily, Save writes the row
 * and then replaces the cache and raises SettingsChanged, and ResetCache makes the next read of
 * Current go back to the database. Load and Save can use a caller's context or create and dispose
 * their own.
 */
using System;
using System.Linq;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Documents
{
    /// <summary>
    /// Gère la persistance et le cache mémoire des paramètres de documents (AppSettings DB).
    /// </summary>
    public static class DocumentSettingsManager
    {
        /// <summary>
        /// Key of the single Settings row holding the whole settings object as JSON; Load, Save and
        /// HasStoredSettings all look it up by this value.
        /// </summary>
        private const string SettingKey = "DocumentSettingsJson";
        private static readonly object _lock = new();
        /// <summary>
        /// Cached settings, null until loaded or after ResetCache; written only under _lock.
        /// </summary>
        private static DocumentSettings? _current;

        public static event Action? SettingsChanged;

        /// <summary>
        /// Double-checked lazy load: the outer null test avoids locking once cached, and ??= inside
        /// the lock stops two threads that both saw null from loading twice.
        /// </summary>
        public static DocumentSettings Current
        {
            get
            {
                if (_current == null)
                {
                    lock (_lock)
                    {
                        _current ??= Load();
                    }
                }
                
                return _current;
            }
        }

        /// <summary>
        /// Never throws and never returns null: a missing or blank row, JSON that deserializes to
        /// null, or any logged exception gives a new default DocumentSettings. The result is not
        /// cached here.
        /// </summary>
        public static DocumentSettings Load(Data.AppDbContext? existingDb = null)
        {
            try
            {
                // Only a context created here is disposed; with a supplied one newDb is null,
                // which using accepts, and the caller's context stays open.
                using var newDb = existingDb == null ? new Data.AppDbContext() : null;
                var dbContext = existingDb ?? newDb;
                
                var row = dbContext!.Settings.AsNoTracking().FirstOrDefault(s => s.Key == SettingKey);

                if (row != null && !string.IsNullOrWhiteSpace(row.Value))
                {
                    var settings = JsonSerializer.Deserialize<DocumentSettings>(row.Value);
                    if (settings != null)
                    {
                        settings.PrimaryColor = ColorContrastHelper.NormalizeHexOrDefault(settings.PrimaryColor, "#0066FF");
                        settings.SecondaryColor = ColorContrastHelper.NormalizeHexOrDefault(settings.SecondaryColor, "#F1F5F9");
                        return settings;
                    }
                }
            }
            catch(Exception ex)
            {
                LoggerService.LogException(ex, "DocumentSettingsManager.Load");
            }

            return new DocumentSettings();
        }

        public static void ResetCache()
        {
            lock (_lock)
            {
                _current = null;
            }
        }

        public static bool HasStoredSettings(Data.AppDbContext db)
        {
            try
            {
                return db.Settings.AsNoTracking()
                    .Any(s => s.Key == SettingKey && !string.IsNullOrWhiteSpace(s.Value));
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "DocumentSettingsManager.HasStoredSettings");
                return false;
            }
        }

        /// <summary>
        /// The passed object is modified in place (colours, timestamp, signature path) and becomes
        /// the cached instance itself. Any exception is logged and returns false.
        /// </summary>
        public static bool Save(DocumentSettings settings, Data.AppDbContext? existingDb = null, bool notifySettingsChanged = true)
        {
            try
            {
                settings.PrimaryColor = ColorContrastHelper.NormalizeHexOrDefault(settings.PrimaryColor, "#0066FF");
                settings.SecondaryColor = ColorContrastHelper.NormalizeHexOrDefault(settings.SecondaryColor, "#F1F5F9");
                // A silent save also leaves LastModifiedUtc unchanged.
                if (notifySettingsChanged)
                {
                    settings.LastModifiedUtc = DateTime.UtcNow;
                }

                using var newDb = existingDb == null ? new Data.AppDbContext() : null;
                var dbContext = existingDb ?? newDb!;
                // The signature path is settled before serialization so the stored JSON holds
                // KeepSignature's result, and it is staged on the same context before SaveChanges.
                settings.SignatureImagePath = CompanyFilesService.KeepSignature(settings.SignatureImagePath);
                CompanyFilesService.StageSignature(dbContext, settings.SignatureImagePath);
                
                var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
                
                // Tracked query, unlike Load, so assigning row.Value below is saved by
                // SaveChanges.
                var row = dbContext.Settings.FirstOrDefault(s => s.Key == SettingKey);
                if (row == null)
                {
                    dbContext.Settings.Add(new AppSetting { Key = SettingKey, Value = json });
                }
                else
                {
                    row.Value = json;
                }
                
                dbContext.SaveChanges();

                // The cache changes only after SaveChanges succeeds and before the event, so
                // handlers reading Current see the saved values.
                lock (_lock)
                {
                    _current = settings;
                }
                if (notifySettingsChanged)
                    SettingsChanged?.Invoke();

                return true;
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "DocumentSettingsManager.Save");
                return false;
            }
        }
    }
}
