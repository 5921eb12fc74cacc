/*
 * Keeps this workstation's cloud state in a single JSON file, backed by one shared in-memory
 * instance, and loads the shipped legal texts. Current reads the file on first use, or creates a
 * fresh default instance if the file is missing or unreadable. Update applies a change and writes
 * the result back, and Reload drops the cached instance so the next read comes from disk; all of
 * these go through one lock. Writes go to a temporary file that then replaces the real one.
 * CloudLegal picks English or French texts at load time and falls back to a warning text when the
 * file cannot be used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Services.Localization;

namespace Mon_Gestionnaire_Pro.Services.Cloud
{
    /// <summary>Envoi de sauvegarde en attente.</summary>
    public sealed class PendingCloudUpload
    {
        public string BackupId { get; set; } = string.Empty;
        public string FilePath { get; set; } = string.Empty;
        public string Sha256 { get; set; } = string.Empty;
        public long SizeBytes { get; set; }
        public string Reason { get; set; } = "quotidienne";
        public DateTime CreatedAtUtc { get; set; }

        /// <summary>Numéro de modification de la base couvert par cette sauvegarde.</summary>
        public long LastDeviceSeq { get; set; }

        /// <summary>Échéance du blob côté serveur.</summary>
        public DateTime ExpiresAtUtc { get; set; }
    }

    /// <summary>Invitation saisie hors ligne, en attente d'envoi.</summary>
    public sealed class PendingCloudInvitation
    {
        public string Email { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Role { get; set; } = string.Empty;
        public DateTime QueuedAtUtc { get; set; }
        public string? LastError { get; set; }

        /// <summary>Langue retenue pour l'invitation.</summary>
        public string? Language { get; set; }
    }

    /// <summary>Réglages de la sauvegarde cloud de ce poste.</summary>
    public sealed class CloudBackupSettings
    {
        public bool Enabled { get; set; }
        /// <summary>
        /// These initial values apply to new instances and also to files without these properties,
        /// because the JSON deserializer keeps initializer values for absent members.
        /// </summary>
        public int DailyHour { get; set; } = 20;
        public int IntervalMinutes { get; set; } = 30;
        public long LastBackupDeviceSeq { get; set; }
        public int KdfId { get; set; }
        public int KdfIterations { get; set; }
        public int KdfMemoryKiB { get; set; }
        public int KdfParallelism { get; set; }
        public string? PassphraseSalt { get; set; }
        public string? RecoverySalt { get; set; }
        public DateTime? LastBackupAtUtc { get; set; }
        public string? LastBackupId { get; set; }
        public string? LastBackupStatus { get; set; }
        public DateTime? LastAttemptAtUtc { get; set; }
        public PendingCloudUpload? PendingUpload { get; set; }
        public DateTime? LastRestoreTestAtUtc { get; set; }
        public bool? LastRestoreTestOk { get; set; }
    }

    /// <summary>
    /// Installation de ce poste vis-à-vis du cloud. Stockée dans
    /// <c>cloud/installation.json</c> du dossier de données de l'application.
    /// </summary>
    public sealed class CloudInstallation
    {
        /// <summary>Serveur officiel par défaut.</summary>
        public const string DefaultServerUrl = "https://api-server.example";

        public const string LegacyServerUrl = "https://old-server-1.example";

        /// <summary>
        /// Anciennes adresses officielles, conservées seulement pour reconnaître une
        /// installation encore appairée sur une adresse historique.
        /// </summary>
        public static readonly string[] PreviousOfficialServerUrls =
        {
            "https://old-server-1.example",
            "https://old-server-2.example"
        };

        /// <summary>
        /// Whitespace and trailing slashes are trimmed and letter case is ignored, so an official
        /// address written with a final slash or in capitals still counts; null gives false.
        /// </summary>
        public static bool IsOfficialServer(string? url)
        {
            url = url?.Trim().TrimEnd('/');
            return url != null
                && (string.Equals(url, DefaultServerUrl, StringComparison.OrdinalIgnoreCase)
                    || PreviousOfficialServerUrls.Any(old =>
                        string.Equals(url, old, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Only a previous official address is replaced, using the same trimming and case rule; any
        /// other value, including null, is returned exactly as passed, untrimmed.
        /// </summary>
        public static string? WithoutLegacyAddress(string? url)
            => url is not null && PreviousOfficialServerUrls.Any(old =>
                string.Equals(url.Trim().TrimEnd('/'), old, StringComparison.OrdinalIgnoreCase))
                    ? DefaultServerUrl
                    : url;

        /// <summary>
        /// Stays null until the first read of Current, and again after Reload; it is only read or
        /// assigned while holding Gate.
        /// </summary>
        private static CloudInstallation? _current;

        /// <summary>
        /// Serializes cache access and file writes. Update and NextSnapshotVersion read Current
        /// while already holding this lock, which works because C# lock is reentrant on the same
        /// thread.
        /// </summary>
        private static readonly object Gate = new();

        /// <summary>
        /// Each new instance gets a fresh identifier. A stored value replaces it on load, so the
        /// identifier stays stable only once it has been written to the file.
        /// </summary>
        public string InstallationId { get; set; } = Guid.NewGuid().ToString("D");

        private string _serverUrl = DefaultServerUrl;

        public string ServerUrl
        {
            get => _serverUrl;
            // A null becomes the default address and a historical official address is swapped for
            // the default. The deserializer also goes through this setter, so a file still holding
            // an old address loads with the current one.
            set => _serverUrl = WithoutLegacyAddress(value) ?? DefaultServerUrl;
        }
        public string? DeviceId { get; set; }
        public string? DeviceCode { get; set; }
        public string? DeviceName { get; set; }
        public string? DeviceRole { get; set; }
        public string? TenantId { get; set; }
        public string? TenantName { get; set; }
        public DateTime? PairedAtUtc { get; set; }
        public string? AcceptedTermsVersion { get; set; }
        public string? AcceptedPrivacyVersion { get; set; }
        public DateTime? AcceptedAtUtc { get; set; }
        public bool Revoked { get; set; }

        /// <summary>Message du serveur expliquant la révocation.</summary>
        public string? RevokedMessage { get; set; }
        public DateTime? StoppedAtUtc { get; set; }

        /// <summary>Dernière version attribuée à un instantané.</summary>
        public long LastSnapshotVersion { get; set; }
        public CloudBackupSettings Backup { get; set; } = new();
        public List<PendingCloudInvitation> PendingInvitations { get; set; } = new();

        /// <summary>Statuts connus des comptes.</summary>
        public Dictionary<string, string> MemberStatuses { get; set; } = new();

        /// <summary>Dernières connexions connues des comptes.</summary>
        public Dictionary<string, DateTime> MemberLastLoginsUtc { get; set; } = new();

        /// <summary>Hachage + version de la configuration appliquée sur ce poste.</summary>
        public string? ConfigurationHash { get; set; }
        public long? ConfigurationVersion { get; set; }
        public DateTime? ConfigurationPublishedAtUtc { get; set; }

        /// <summary>
        /// Depends only on DeviceId being non-empty; Revoked is not taken into account here. As a
        /// public getter, it is written to the JSON but ignored when reading.
        /// </summary>
        public bool IsPaired => !string.IsNullOrEmpty(DeviceId);

        // Curseurs de synchronisation inventaire / stock.
        public long? LastPullCursorUtc { get; set; }
        public DateTime? LastPullAtUtc { get; set; }
        public string? CatalogPushHash { get; set; }
        public DateTime? LastCatalogPushAtUtc { get; set; }
        public DateTime? LastUploadSyncedAtUtc { get; set; }
        public string? LastCertainsSyncUtc { get; set; }
        public string? PendingStockPushId { get; set; }
        public int PendingStockBatchCount { get; set; }
        public List<string> SyncedDraftUids { get; set; } = new();
        public List<string> SyncedMiscDraftKeys { get; set; } = new();
        public List<string> SyncedRecurringKeys { get; set; } = new();
        public List<string> SyncedPosPromotionKeys { get; set; } = new();

        public bool SalesSyncBootstrapped { get; set; }

        public bool ModulesSyncBootstrapped { get; set; }

        public bool ProductIdentitySyncBootstrapped { get; set; }

        /// <summary>
        /// Recomputed on each access from AppConfig.DataDirectory, so both paths follow that
        /// directory.
        /// </summary>
        public static string Folder => Path.Combine(AppConfig.DataDirectory, "cloud");
        public static string FilePath => Path.Combine(Folder, "installation.json");

        public static CloudInstallation Current
        {
            get
            {
                lock (Gate)
                {
                    // A missing, corrupt or literal-null file yields a default instance that is
                    // cached but not saved until an Update or NextSnapshotVersion call.
                    _current ??= Read() ?? new CloudInstallation();
                    return _current;
                }
            }
        }

        /// <summary>
        /// The delegate runs inside the lock, so it must not wait on another thread that needs
        /// Gate. If it throws, partial changes remain in memory but are not written. If Write
        /// throws, memory and disk disagree until the next successful write.
        /// </summary>
        public static void Update(Action<CloudInstallation> change)
        {
            lock (Gate)
            {
                var value = Current;
                change(value);
                Write(value);
            }
        }

        /// <summary>Oublie l'état en mémoire : la prochaine lecture repart du disque.</summary>
        public static void Reload()
        {
            lock (Gate)
            {
                // Objects obtained before this call become detached, and later changes made on
                // them are no longer saved by Update.
                _current = null;
            }
        }

        private static CloudInstallation? Read()
        {
            try
            {
                // Any read or parse error is logged and treated like a missing file, so Current
                // falls back to a default instance.
                return File.Exists(FilePath)
                    ? JsonSerializer.Deserialize<CloudInstallation>(File.ReadAllText(FilePath))
                    : null;
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "CloudInstallation.Read");
                return null;
            }
        }

        private static void Write(CloudInstallation value)
        {
            // Creating an existing directory is a no-op, so this call is safe on every write.
            Directory.CreateDirectory(Folder);
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true }));
            // The real file is replaced only after the full content has been written, so an
            // interrupted write leaves the previous file intact. A leftover temporary file is
            // simply overwritten next time.
            File.Move(tmp, FilePath, overwrite: true);
        }

        /// <summary>Version croissante persistée pour les instantanés de ce poste.</summary>
        public static long NextSnapshotVersion()
        {
            lock (Gate)
            {
                var current = Current;
                // Taking the larger of the clock and the last value plus one keeps versions
                // strictly increasing even if the clock goes back or two calls land in the same
                // millisecond. With last 1000 and a clock of 1000, the result is 1001; with a
                // clock of 5000, it is 5000.
                var next = Math.Max(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), current.LastSnapshotVersion + 1);
                current.LastSnapshotVersion = next;
                // The value is saved before it is returned, so a restart cannot hand out the same
                // version again.
                Write(current);
                return next;
            }
        }
    }

    /// <summary>
    /// Conditions légales du cloud. Les textes sont livrés avec le logiciel
    /// (fichier <c>cloud-conditions.json</c> à la racine de l'installation) afin d'être
    /// relisibles hors ligne au moment de l'acceptation.
    /// </summary>
    public sealed class CloudLegal
    {
        public const string FileName = "cloud-conditions.json";

        /// <summary>
        /// These defaults remain when the file is missing or lacks the version keys.
        /// </summary>
        public string TermsVersion { get; init; } = "2026-11";
        public string PrivacyVersion { get; init; } = "2026-11";
        public string TermsText { get; init; } = string.Empty;
        public string PrivacyText { get; init; } = string.Empty;
        public string DataNotice { get; init; } = string.Empty;

        /// <summary>
        /// Serves as a marker: IsComplete compares text by value, so a file text identical to this
        /// sentence would also count as missing.
        /// </summary>
        private const string Missing = "Texte introuvable : le fichier « cloud-conditions.json » du dossier du logiciel est absent ou illisible. Réinstallez le logiciel avant d'activer le cloud.";

        public bool IsComplete => TermsText != Missing && PrivacyText != Missing && DataNotice != Missing;

        public static CloudLegal Load(string? folder = null)
        {
            // Without an explicit folder, the file is looked for next to the program.
            var path = Path.Combine(folder ?? AppContext.BaseDirectory, FileName);
            try
            {
                if (File.Exists(path))
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(path));
                    var root = doc.RootElement;
                    // The language is read once, so a later language change needs another Load to
                    // take effect.
                    var english = LocalizationService.Instance.IsEnglish;
                    // A property is accepted only when it is a non-blank string; otherwise the
                    // fallback is used.
                    string Read(string name, string fallback)
                        => root.TryGetProperty(name, out var value)
                           && value.ValueKind == JsonValueKind.String
                           && !string.IsNullOrWhiteSpace(value.GetString())
                            ? value.GetString()!
                            : fallback;
                    // French comes from the plain key, or the warning text when absent. English
                    // reads the key with an "En" suffix and falls back to that French result, so a
                    // missing termsTextEn shows the French termsText.
                    string Text(string name)
                    {
                        var fr = Read(name, Missing);
                        return english ? Read(name + "En", fr) : fr;
                    }
                    return new CloudLegal
                    {
                        TermsVersion = Read("termsVersion", "2026-11"),
                        PrivacyVersion = Read("privacyVersion", "2026-11"),
                        TermsText = Text("termsText"),
                        PrivacyText = Text("privacyText"),
                        DataNotice = Text("dataNotice")
                    };
                }
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
            {
                // Only I/O, JSON and access errors are caught here; any other exception reaches
                // the caller.
                LoggerService.LogException(ex, "CloudLegal.Load");
            }
            // Reached when the file is absent or a caught error occurred. Versions keep their
            // defaults and IsComplete is false.
            return new CloudLegal
            {
                TermsText = Missing,
                PrivacyText = Missing,
                DataNotice = Missing
            };
        }
    }
}
