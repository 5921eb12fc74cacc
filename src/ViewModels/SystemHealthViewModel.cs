/*
 * Gathers data-protection and system-health indicators for display and runs the general health
 * check. The constructor starts RefreshIndicatorsAsync without awaiting it. That refresh reads the
 * database file size, free disk space and the newest backup, restore-test and audit rows, then
 * sets display strings and boolean flags. Those flags drive computed properties such as protection
 * level, colour, attention count, banner and tooltip, which are re-announced through
 * NotifyPropertyChangedFor attributes and NotifyProtection. The check methods run
 * SystemHealthService on a worker thread, keep the report, log an audit entry and refresh again;
 * ExportPdfReportAsync reuses or creates that report and writes a PDF through view-supplied dialog
 * delegates.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Localization;

namespace Mon_Gestionnaire_Pro.ViewModels;

public partial class SystemHealthViewModel : ViewModelBase
{
    /// <summary>
    /// When null, every refresh builds a new AppDbContext; the context is disposed by the refresh's
    /// using block, so a supplied factory must hand out a fresh instance per call.
    /// </summary>
    private readonly Func<AppDbContext>? _contextFactory;
    /// <summary>
    /// When null, CurrentUser falls back to CurrentSession.CurrentUser.
    /// </summary>
    private readonly Func<User?>? _currentUserProvider;

    private User? CurrentUser => _currentUserProvider == null
        ? CurrentSession.CurrentUser
        : _currentUserProvider();

    public SystemHealthViewModel(Func<AppDbContext>? contextFactory = null, Func<User?>? currentUserProvider = null)
    {
        _contextFactory = contextFactory;
        _currentUserProvider = currentUserProvider;
        // The task is discarded, but every statement of the refresh sits inside its try block, so
        // failures end up in the log rather than in an unobserved faulted task.
        _ = RefreshIndicatorsAsync();
    }

    /// <summary>
    /// With no current user this yields true; RunCheckAsync returns immediately when it is false.
    /// </summary>
    public bool CanView => CurrentUser?.CanViewSystemHealth ?? true;

    [ObservableProperty] private string _appVersion = AppConfig.AppVersion;
    [ObservableProperty] private int _schemaVersion = 50;
    /// <summary>
    /// These placeholder texts stay visible until the first refresh assigns real values.
    /// </summary>
    [ObservableProperty] private string _databaseSize = "Calcul…";
    [ObservableProperty] private string _freeDiskSpace = "Calcul…";
    [ObservableProperty] private string _lastIntegrityCheck = "Non vérifié";
    [ObservableProperty] private string _lastBackupInfo = "Aucune sauvegarde";
    [ObservableProperty] private string _lastExternalCopy = "Non configurée";
    [ObservableProperty] private string _lastRestoreTest = "Aucun test";
    [ObservableProperty] private string _auditIntegrityStatus = "Non vérifié";
    [ObservableProperty] private string _lastGeneralCheckDate = "Jamais exécuté";
    [ObservableProperty] private DateTime? _lastGeneralCheckAt;

    /// <summary>
    /// Each listed derived property is re-raised when this flag changes; the protection-related
    /// ones are raised separately by NotifyProtection.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAttentionPoints))]
    [NotifyPropertyChangedFor(nameof(ShowBackupStaleWarning))]
    [NotifyPropertyChangedFor(nameof(BackupStaleMessage))]
    [NotifyPropertyChangedFor(nameof(AttentionCount))]
    [NotifyPropertyChangedFor(nameof(AttentionBannerTitle))]
    [NotifyPropertyChangedFor(nameof(AttentionSummaryTooltip))]
    private bool _hasNoBackup;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAttentionPoints))]
    [NotifyPropertyChangedFor(nameof(ShowBackupStaleWarning))]
    [NotifyPropertyChangedFor(nameof(BackupStaleMessage))]
    [NotifyPropertyChangedFor(nameof(AttentionCount))]
    [NotifyPropertyChangedFor(nameof(AttentionBannerTitle))]
    [NotifyPropertyChangedFor(nameof(AttentionSummaryTooltip))]
    private bool _isBackupOutdated;

    /// <summary>
    /// The age only feeds the texts that print it, not the attention count or banner title.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BackupStaleMessage))]
    [NotifyPropertyChangedFor(nameof(AttentionSummaryTooltip))]
    private int _backupAgeDays;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAttentionPoints))]
    [NotifyPropertyChangedFor(nameof(AttentionCount))]
    [NotifyPropertyChangedFor(nameof(AttentionBannerTitle))]
    [NotifyPropertyChangedFor(nameof(AttentionSummaryTooltip))]
    private bool _hasNoExternalCopy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAttentionPoints))]
    [NotifyPropertyChangedFor(nameof(AttentionCount))]
    [NotifyPropertyChangedFor(nameof(AttentionBannerTitle))]
    [NotifyPropertyChangedFor(nameof(AttentionSummaryTooltip))]
    private bool _hasNoRestoreTest;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAttentionPoints))]
    [NotifyPropertyChangedFor(nameof(AttentionCount))]
    [NotifyPropertyChangedFor(nameof(AttentionBannerTitle))]
    [NotifyPropertyChangedFor(nameof(AttentionSummaryTooltip))]
    private bool _hasNoGeneralCheck;

    [ObservableProperty]
    private SystemHealthReport? _report;

    [ObservableProperty]
    private ObservableCollection<HealthCheckItem> _checks = new();

    [ObservableProperty]
    private bool _isRunningCheck;

    [ObservableProperty]
    private string _checkStatusText = string.Empty;

    /// <summary>
    /// The toolkit calls these hooks after a flag's value changes, covering the derived properties
    /// not named in the attributes.
    /// </summary>
    partial void OnHasNoBackupChanged(bool value) => NotifyProtection();
    partial void OnIsBackupOutdatedChanged(bool value) => NotifyProtection();
    partial void OnBackupAgeDaysChanged(int value) => NotifyProtection();
    partial void OnHasNoExternalCopyChanged(bool value) => NotifyProtection();
    partial void OnHasNoRestoreTestChanged(bool value) => NotifyProtection();
    partial void OnHasNoGeneralCheckChanged(bool value) => NotifyProtection();

    public bool ShowBackupStaleWarning => HasNoBackup || IsBackupOutdated;

    /// <summary>
    /// A backup problem dominates: IsBackupOutdated gives 2, only HasNoRestoreTest gives 1, no flag
    /// set gives 0.
    /// </summary>
    public int ProtectionLevel => ShowBackupStaleWarning ? 2 : (HasAttentionPoints ? 1 : 0);

    public string ProtectionColor => ProtectionLevel switch { 0 => "#16A34A", 1 => "#F59E0B", _ => "#DC2626" };
    public string ProtectionTitle => LocalizationService.Instance.Get(ProtectionLevel switch { 0 => "Settings.Protection_Ok", 1 => "Settings.Protection_Watch", _ => "Settings.Protection_Risk" });
    public string ProtectionDetail
    {
        get
        {
            var L = LocalizationService.Instance;
            // Any non-zero level implies at least one flag below is set, so the joined list is
            // never empty.
            if (ProtectionLevel == 0) return L.Get("Settings.Protection_OkDetail");
            var issues = new System.Collections.Generic.List<string>();
            // The else keeps a missing backup from also being listed as outdated; BackupAgeDays
            // fills the format placeholder.
            if (HasNoBackup) issues.Add(L.Get("Settings.Protection_ItemNoBackup"));
            else if (IsBackupOutdated) issues.Add(string.Format(L.Get("Settings.Protection_ItemOutdated"), BackupAgeDays));
            if (HasNoExternalCopy) issues.Add(L.Get("Settings.Protection_ItemExternal"));
            if (HasNoRestoreTest) issues.Add(L.Get("Settings.Protection_ItemTest"));
            if (HasNoGeneralCheck) issues.Add(L.Get("Settings.Protection_ItemCheck"));
            return L.Get("Settings.Protection_ToDo") + " " + string.Join(", ", issues) + ".";
        }
    }

    public bool LocalBackupOk => !ShowBackupStaleWarning;
    public bool ExternalCopyOk => !HasNoExternalCopy;
    public bool RestoreTestOk => !HasNoRestoreTest;

    private void NotifyProtection()
    {
        OnPropertyChanged(nameof(ProtectionLevel));
        OnPropertyChanged(nameof(ProtectionColor));
        OnPropertyChanged(nameof(ProtectionTitle));
        OnPropertyChanged(nameof(ProtectionDetail));
        OnPropertyChanged(nameof(LocalBackupOk));
        OnPropertyChanged(nameof(ExternalCopyOk));
        OnPropertyChanged(nameof(RestoreTestOk));
    }

    /// <summary>
    /// Unlike AttentionCount, this is a plain OR, so the two backup flags together still count as
    /// one point there.
    /// </summary>
    public bool HasAttentionPoints => HasNoBackup || IsBackupOutdated || HasNoExternalCopy || HasNoRestoreTest || HasNoGeneralCheck;

    /// <summary>
    /// The two backup flags share one slot: HasNoBackup plus HasNoExternalCopy gives 2.
    /// </summary>
    public int AttentionCount =>
        (ShowBackupStaleWarning ? 1 : 0) + (HasNoExternalCopy ? 1 : 0) +
        (HasNoRestoreTest ? 1 : 0) + (HasNoGeneralCheck ? 1 : 0);

    public string BackupStaleMessage
    {
        get
        {
            bool en = LocalizationService.Instance.IsEnglish;
            if (HasNoBackup)
                return en
                    ? "• No backup has been created yet (click \"Back up now\" in Settings > Backup)"
                    : "• Aucune sauvegarde effectuée (cliquez sur « Sauvegarder maintenant » dans Paramètres > Sauvegarde)";
            // Only the French text pluralises: 1 gives "1 jour", 8 gives "8 jours".
            if (IsBackupOutdated)
                return en
                    ? $"• No backup performed for {BackupAgeDays} days (click \"Back up now\" in Settings > Backup)"
                    : $"• Aucune sauvegarde effectuée depuis {BackupAgeDays} jour{(BackupAgeDays > 1 ? "s" : "")} (cliquez sur « Sauvegarder maintenant » dans Paramètres > Sauvegarde)";
            return string.Empty;
        }
    }

    public string AttentionBannerTitle
    {
        get
        {
            bool en = LocalizationService.Instance.IsEnglish;
            // Any count above 1 gets the plural text with the number; otherwise the singular text
            // with a fixed "1" is returned.
            int n = AttentionCount;
            if (en)
                return n > 1 ? $"Actions recommended to protect your data ({n} items):" : "Action recommended to protect your data (1 item):";
            return n > 1 ? $"Actions recommandées pour sécuriser vos données ({n} points) :" : "Action recommandée pour sécuriser vos données (1 point) :";
        }
    }

    public string AttentionSummaryTooltip
    {
        get
        {
            bool en = LocalizationService.Instance.IsEnglish;
            // With no flag set, a single all-clear sentence replaces the header-and-bullets layout
            // built below.
            if (!HasAttentionPoints)
                return en ? "Backups and system health are up to date." : "Sauvegardes et santé du système : tout est à jour.";

            var lines = new System.Collections.Generic.List<string>
            {
                en ? "Backup — action required:" : "Sauvegarde — action attendue :"
            };
            if (HasNoBackup)
                lines.Add(en ? "• No backup performed yet" : "• Aucune sauvegarde effectuée");
            else if (IsBackupOutdated)
                lines.Add(en ? $"• No backup performed for {BackupAgeDays} days" : $"• Aucune sauvegarde effectuée depuis {BackupAgeDays} jour{(BackupAgeDays > 1 ? "s" : "")}");
            if (HasNoExternalCopy)
                lines.Add(en ? "• No external copy configured (USB / external drive)" : "• Aucune copie externe configurée (clé USB ou disque externe)");
            if (HasNoRestoreTest)
                lines.Add(en ? "• No restore test performed" : "• Aucun test de restauration effectué");
            if (HasNoGeneralCheck)
                lines.Add(en ? "• General system health check never run" : "• Contrôle général du système jamais exécuté");

            return string.Join(Environment.NewLine, lines);
        }
    }

    public bool IsWeeklyCheckDue
    {
        get
        {
            if (!AppConfig.AutoWeeklyHealthCheck) return false;
            // Disabled setting gives false; no recorded check gives true; otherwise a check 6.5
            // days old gives false and one 7 days old gives true.
            return !LastGeneralCheckAt.HasValue || (DateTime.Now - LastGeneralCheckAt.Value).TotalDays >= 7;
        }
    }

    // ------------------------------------------------------------------
    // BOÎTE DE DIALOGUE MESSAGE (Inversion de contrôle pour la vue)
    // ------------------------------------------------------------------
    public Func<string, Task>? ShowMessageAsync { get; set; }

    /// <summary>
    /// Arguments are title, default file name and filter; a null or blank result makes
    /// ExportPdfReportAsync stop without exporting.
    /// </summary>
    public Func<string, string, string, Task<string?>>? SaveFileDialogAsync { get; set; }

    // ------------------------------------------------------------------
    // INDICATEURS
    // ------------------------------------------------------------------
    [RelayCommand]
    public async Task RefreshIndicatorsAsync()
    {
        try
        {
            // Taille base
            var dbPath = AppDbContext.DatabasePath;
            if (File.Exists(dbPath))
            {
                var len = new FileInfo(dbPath).Length;
                // 2,621,440 bytes shows "2.50 Mo", 1,536 shows "1.5 Ko", 800 shows "800 octets".
                DatabaseSize = len >= 1048576 ? $"{len / 1048576d:F2} Mo"
                             : len >= 1024     ? $"{len / 1024d:F1} Ko"
                             : $"{len} octets";
            }
            else DatabaseSize = "0 Ko";

            // Espace disque libre
            const long reserve = 50L * 1024 * 1024; // 50 Mo
            // Only the message is displayed; the boolean result is discarded.
            var (_, _, freeOk, freeMsg) = BackupService.CheckDiskSpace(null, reserve);
            FreeDiskSpace = freeMsg;

            // Backup + restore test
            using (var db = _contextFactory != null ? _contextFactory() : new AppDbContext())
            {
                // lastBak is the newest record whatever its status, and drives the three display
                // strings; lastIntegrity is the newest record with IntegriteOk and one of the
                // three accepted status spellings, and drives the stale alert. When no record
                // qualifies it stays null, so a backup that failed verification never clears
                // HasNoBackup.
                var lastBak = await db.BackupRecords.OrderByDescending(b => b.Date).FirstOrDefaultAsync();
                var lastIntegrity = await db.BackupRecords
                    .Where(b => b.IntegriteOk && (b.Statut == "Ok" || b.Statut == "OK" || b.Statut == "Réussie"))
                    .OrderByDescending(b => b.Date)
                    .FirstOrDefaultAsync();

                if (lastBak != null)
                {
                    // The same three spellings accepted by the integrity query above avoid the
                    // failure suffix.
                    LastBackupInfo = lastBak.ShortDate + " · " + lastBak.TypeBadgeLabel +
                                     (lastBak.Statut == "Ok" || lastBak.Statut == "OK" || lastBak.Statut == "Réussie" ? "" : " · échec");
                    // These texts follow the newest record, so they can show a failed verification
                    // while HasNoBackup stays false because an older verified backup exists.
                    LastIntegrityCheck = lastBak.IntegriteOk
                        ? "✓ " + lastBak.FormattedDate + " (Intègre)"
                        : "✗ " + lastBak.FormattedDate + " (Échec)";
                    LastExternalCopy = !string.IsNullOrEmpty(lastBak.CheminExterne)
                        ? "✓ " + lastBak.FormattedDate
                        : "Aucune copie externe";
                }
                else
                {
                    // No backup row at all resets the texts, so a database cleared since the last
                    // refresh no longer shows stale values.
                    LastBackupInfo = "Aucune sauvegarde";
                    LastIntegrityCheck = "Non vérifié";
                    LastExternalCopy = "Non configurée";
                }

                // Sauvegarde aussi ancienne qu'une semaine (ou absente) → alerte rappel
                if (lastIntegrity == null)
                {
                    HasNoBackup = true;
                    IsBackupOutdated = false;
                    BackupAgeDays = 0;
                }
                else
                {
                    HasNoBackup = false;
                    // Whole days are floored: 6.9 days gives 6 (not outdated), 7.2 gives 7
                    // (outdated); Math.Max keeps a record dated in the future at 0.
                    int age = (int)Math.Floor((DateTime.Now - lastIntegrity.Date).TotalDays);
                    BackupAgeDays = Math.Max(0, age);
                    IsBackupOutdated = BackupAgeDays >= 7;
                }

                var lastTest = await db.RestoreTests.OrderByDescending(t => t.Date).FirstOrDefaultAsync();
                if (lastTest != null)
                {
                    // The newest test by date is shown with its result text.
                    LastRestoreTest = $"{lastTest.Date:dd/MM/yyyy HH:mm} - {lastTest.Resultat}";
                }
                else
                {
                    LastRestoreTest = "Aucun test effectué";
                }

                // Audit
                var auditCount = await db.AuditLogs.CountAsync();
                // Only the row count is reported here; no chain verification happens in this
                // method.
                AuditIntegrityStatus = auditCount > 0 ? $"{auditCount} entrées enregistrées" : "Journal vide";

                // Dernier contrôle général (exécution manuelle ou automatique hebdo)
                var lastCheck = await db.AuditLogs.AsNoTracking()
                    .Where(a => a.Action.StartsWith("HEALTH_CHECK"))
                    .OrderByDescending(a => a.Id)
                    .Select(a => (DateTime?)a.DateLocale)
                    .FirstOrDefaultAsync();
                // The newest HEALTH_CHECK row by Id matches both the manual and automatic action
                // codes; null sets HasNoGeneralCheck and makes IsWeeklyCheckDue true.
                LastGeneralCheckAt = lastCheck;
                // When a report is held, RunCheckAsync has already set the date from it, so the
                // audit date does not replace it.
                if (lastCheck.HasValue && Report == null)
                    LastGeneralCheckDate = lastCheck.Value.ToString("dd/MM/yyyy à HH:mm");
                HasNoGeneralCheck = !lastCheck.HasValue;

                HasNoRestoreTest = lastTest == null;
                // This looks at every backup record, not just the newest, so the flag can be clear
                // while LastExternalCopy reports no copy on the latest backup.
                bool hasExternalCopy = await db.BackupRecords.AnyAsync(b => b.CheminExterne != null && b.CheminExterne != "");
                HasNoExternalCopy = !hasExternalCopy;
            }
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed; values assigned before the failing step remain.
            LoggerService.LogException(ex, "SystemHealthViewModel.RefreshIndicatorsAsync");
        }
    }

    /// <summary>
    /// Both entry points share RunCheckAsync and differ only in audit action code and text; the
    /// common HEALTH_CHECK prefix is what the refresh searches for.
    /// </summary>
    [RelayCommand]
    public Task RunGeneralCheckAsync()
        => RunCheckAsync("HEALTH_CHECK_MANUAL", "Contrôle général exécuté");

    public Task RunAutomaticCheckAsync()
        => RunCheckAsync("HEALTH_CHECK_AUTO", "Contrôle général automatique (hebdomadaire) exécuté");

    private async Task RunCheckAsync(string auditAction, string auditText)
    {
        // Without permission nothing changes: the running flag and status text are untouched.
        if (!CanView) return;
        IsRunningCheck = true;
        CheckStatusText = "Contrôle général du système en cours…";
        try
        {
            // Progress captures the calling synchronization context, so step texts from the worker
            // thread are posted back before updating CheckStatusText.
            var progress = new Progress<string>(step => CheckStatusText = step);
            // Task.Run unwraps the async lambda, so the awaited result is the report itself.
            var report = await Task.Run(() => SystemHealthService.RunGeneralHealthCheckAsync(null, progress));

            Report = report;
            Checks = new ObservableCollection<HealthCheckItem>(report.Checks);
            // This date is why the refresh skips the audit-derived date while Report is set.
            LastGeneralCheckDate = report.Date.ToString("dd/MM/yyyy à HH:mm");

            // Met à jour les autres indicateurs systématiques
            LastIntegrityCheck = report.Checks.FirstOrDefault(c => c.Name.Contains("SQLite"))?.Status == HealthStatus.Ok ? "✓ Intègre" : "✗ Erreur";
            // This line and the one above pick checks by name substring; a missing check gives a
            // null status and thus the error text.
            AuditIntegrityStatus = report.Checks.FirstOrDefault(c => c.Name.Contains("audit"))?.Status == HealthStatus.Ok ? "✓ Chaîne certifiée" : "✗ Altération";

            // The action code logged here is the one the refresh later finds by prefix.
            AuditService.Log("Donnees", auditAction, $"{auditText} : statut {report.GlobalStatus}");
            CheckStatusText = "Contrôle terminé : " + report.GlobalSummary;

            // The refresh rewrites LastIntegrityCheck and AuditIntegrityStatus from the database,
            // replacing the report-based texts above; LastGeneralCheckDate survives because Report
            // is now set.
            await RefreshIndicatorsAsync();
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "SystemHealthViewModel.RunGeneralCheckAsync");
            // The exception message is shown in the status line as well as logged, and Report
            // keeps its previous value.
            CheckStatusText = "Erreur lors du contrôle : " + ex.Message;
        }
        finally
        {
            // Cleared on success and on error alike.
            IsRunningCheck = false;
        }
    }

    [RelayCommand]
    public async Task ExportPdfReportAsync()
    {
        // With no stored report a manual check runs first, which also needs CanView.
        if (Report == null)
        {
            await RunGeneralCheckAsync();
        }
        // Still null means the check was refused or failed, so there is nothing to export.
        if (Report == null) return;

        try
        {
            // The seconds-resolution timestamp keeps repeated exports from sharing a default name.
            var defaultName = $"Rapport_Sante_Systeme_{DateTime.Now:yyyyMMdd_HHmmss}.pdf";
            string? targetPath;

            if (SaveFileDialogAsync != null)
            {
                // The filter uses the "description|pattern" form of Windows file dialogs.
                targetPath = await SaveFileDialogAsync("Exporter le rapport de santé (PDF)", defaultName, "Fichiers PDF (*.pdf)|*.pdf");
            }
            else
            {
                // Fallback de secours
                var dir = Path.Combine(AppConfig.DataDirectory, "reports");
                // CreateDirectory does nothing when the folder already exists, so repeated exports
                // reuse it.
                Directory.CreateDirectory(dir);
                targetPath = Path.Combine(dir, defaultName);
            }

            // A cancelled dialog returns null or blank and ends the export silently.
            if (string.IsNullOrWhiteSpace(targetPath)) return;

            SystemHealthService.ExportHealthReportPdf(Report, targetPath);
            // The audit entry is written only after the PDF call returns without throwing.
            AuditService.Log("Donnees", "HEALTH_REPORT_EXPORT", $"Export PDF du rapport de santé du système");

            if (ShowMessageAsync != null)
            {
                await ShowMessageAsync($"Le rapport de santé du système a été exporté en PDF :\n{targetPath}");
            }

            // The file opens only after the confirmation message task completes.
            FileService.OpenFile(targetPath);
        }
        catch (Exception ex)
        {
            // Errors from the dialog, export, audit or opening are logged and, when a message
            // delegate exists, shown to the user.
            LoggerService.LogException(ex, "SystemHealthViewModel.ExportPdfReportAsync");
            if (ShowMessageAsync != null)
            {
                await ShowMessageAsync("Erreur lors de l'export PDF : " + ex.Message);
            }
        }
    }
}
