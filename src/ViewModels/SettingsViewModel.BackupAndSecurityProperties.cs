using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.ViewModels;

public partial class SettingsViewModel : ViewModelBase
{
    /// <summary>
    /// Has no initializer, so it stays null until assigned. Code reading it before the list loads
    /// must handle null.
    /// </summary>
    [ObservableProperty]
    public partial ObservableCollection<BackupRecord> Backups { get; set; }

    /// <summary>
    /// Nullable; it is null whenever no backup is selected in the list.
    /// </summary>
    [ObservableProperty]
    public partial BackupRecord? SelectedBackup { get; set; }

    // default retention hints
    [ObservableProperty]
    public partial int BackupKeepDaily { get; set; } = 7;

    /// <summary>
    /// The default keeps four weekly backups, alongside seven daily and twelve monthly.
    /// </summary>
    [ObservableProperty]
    public partial int BackupKeepWeekly { get; set; } = 4;

    /// <summary>
    /// The generated setter raises change notification, so the retention screen updates when this
    /// is assigned.
    /// </summary>
    [ObservableProperty]
    public partial int BackupKeepMonthly { get; set; } = 12;

    // Backups management UI
    [ObservableProperty]
    public partial int BackupKeepBeforeOp { get; set; } = 20;

    /// <summary>
    /// Has no initializer, so it is null until a folder is set, not an empty string.
    /// </summary>
    [ObservableProperty]
    public partial string BackupExternalDirectory { get; set; }

    /// <summary>
    /// Explicit false is the same as the bool default; it is written out so the starting value is
    /// visible next to the other backup toggles.
    /// </summary>
    [ObservableProperty]
    public partial bool BackupRequireExternal { get; set; } = false;

    /// <summary>
    /// Off by default, so closing the app never starts a backup unless the user enables it.
    /// </summary>
    [ObservableProperty]
    public partial bool BackupOnExit { get; set; } = false;

    /// <summary>
    /// Si activé, effectue automatiquement une sauvegarde quand l'utilisateur clôture la caisse.
    /// </summary>
    [ObservableProperty]
    public partial bool BackupOnCashClose { get; set; } = false;

    /// <summary>
    /// Si activé, chaque nouvelle sauvegarde sera chiffrée automatiquement avec le mot de passe
    /// de chiffrement saisi par l'utilisateur.
    /// </summary>
    [ObservableProperty]
    public partial bool BackupEncrypt { get; set; } = false;

    /// <summary>
    /// Rappel de test de restauration : nombre de jours au bout duquel l'app
    /// rappelle de vérifier qu'une sauvegarde se restaure réellement.
    /// </summary>
    [ObservableProperty]
    public partial int RestoreTestReminderDays { get; set; } = 30;

    // Espace disque utilisé par le dossier Sauvegardes
    [ObservableProperty]
    public partial string UsedBackupSpace { get; set; }

    // Mot de passe utilisé pour OUVRIR/CREER les sauvegardes chiffrées.
    [ObservableProperty]
    public partial string BackupEncryptionPassword { get; set; }

    // Chargement de la liste des sauvegardes en cours
    [ObservableProperty]
    public partial bool IsLoadingBackups { get; set; }


    /// <summary>
    /// Durée de validité d'un mot de passe utilisateur, en jours.
    /// </summary>
    [ObservableProperty]
    public partial int PasswordExpirationDays { get; set; }


    // Clé de récupération administrateur : saisie du mot de passe courant
    [ObservableProperty]
    public partial string AdminRecoveryKeyCurrentPassword { get; set; }

    // Nouvelle clé de récupération générée
    [ObservableProperty]
    public partial string GeneratedAdminRecoveryKey { get; set; }

    // Indique si une clé de récupération administrateur a été générée
    [ObservableProperty]
    public partial bool HasAdminRecoveryKeyBeenGenerated { get; set; }

    // Indicateur "J'ai noté ma clé"
    [ObservableProperty]
    public partial bool HasAcknowledgedRecoveryKey { get; set; }

    // Message d'erreur de la clé de récupération
    [ObservableProperty]
    public partial string AdminRecoveryKeyErrorMessage { get; set; }

    // Message de succès de la clé de récupération
    [ObservableProperty]
    public partial string AdminRecoveryKeySuccessMessage { get; set; }


    /// <summary>
    /// True pendant qu'une sauvegarde est en cours.
    /// </summary>
    [ObservableProperty]
    public partial bool IsBackupRunning { get; set; }

    /// <summary>
    /// Libellé de progression de la sauvegarde en cours.
    /// </summary>
    [ObservableProperty]
    public partial string BackupProgressText { get; set; } = "Fichier de données…";

    // Retour utilisateur après "Enregistrer".
    // SaveStatusIsError indique si le message est une erreur.
    [ObservableProperty]
    public partial string SaveStatusMessage { get; set; }

    /// <summary>
    /// Read together with SaveStatusMessage. Set both when reporting a save result, or a new
    /// message may show the previous error state.
    /// </summary>
    [ObservableProperty]
    public partial bool SaveStatusIsError { get; set; }

    // --- Vérification hebdomadaire automatique de l'intégrité ---

    /// <summary>
    /// Active la vérification hebdomadaire automatique de l'intégrité de la base.
    /// </summary>
    [ObservableProperty]
    public partial bool AutoWeeklyHealthCheck { get; set; }

    // --- Notifications desktop ---

    /// <summary>
    /// Active la notification "sauvegarde trop ancienne".
    /// </summary>
    [ObservableProperty]
    public partial bool NotifySauvegardeAncienne { get; set; } = true;

    /// <summary>
    /// Active les notifications liées à la mise à jour de l'app.
    /// </summary>
    [ObservableProperty]
    public partial bool NotifyMiseAJour { get; set; }

    /// <summary>
    /// Active la notification "produits à péremption proche".
    /// </summary>
    [ObservableProperty]
    public partial bool NotifyPeremption { get; set; } = false;

    /// <summary>
    /// Verrouillage des paramètres monétaires.
    /// </summary>
    [ObservableProperty]
    public partial bool IsCurrencyLocked { get; set; }

    /// <summary>
    /// Recherche dans l'onglet Paramètres (mots-clés).
    /// </summary>
    [ObservableProperty]
    public partial string SettingsSearchText { get; set; }

    /// <summary>
    /// Initialized here, so the collection exists from construction on, unlike Backups, which has
    /// no initializer.
    /// </summary>
    [ObservableProperty]
    public partial ObservableCollection<SettingsSearchEntry> SearchResults { get; set; } = new();
}
