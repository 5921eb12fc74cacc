/*
 * Runs the first-launch screen that creates the administrator account, then shows the recovery key
 * once before the main window opens. CreateAdmin validates the form, hashes the password and a
 * freshly generated recovery key on a background thread, saves the user and base settings, writes
 * two audit entries and makes the new user the session user. Only then does it switch the view to
 * the recovery-key step, where PrintRecoveryKey can write the key to a text file. FinishSetup must
 * come last: it hands control to the host through RequestOpenMainWindowAction only once
 * HasConfirmedSavedKey is ticked.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.ViewModels;

public partial class SetupAdminViewModel : ViewModelBase
{
    // --- Données du formulaire ---
    [ObservableProperty]
    private string _nom = "ZENLELIO TECH SARL";

    [ObservableProperty]
    private string _email = "admin@zenlelio-tech.example";

    [ObservableProperty]
    private string _password = string.Empty;

    [ObservableProperty]
    private string _confirmPassword = string.Empty;

    /// <summary>
    /// This text is fixed; the actual check is PasswordHelper.ValidatePassword, whose own message
    /// is the one shown on failure.
    /// </summary>
    public string PasswordRuleMessage => "8 caractères minimum avec au moins une lettre et un chiffre.";

    // --- État de l'interface ---
    [ObservableProperty]
    private bool _hasError;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    private bool _isLoading;

    /// <summary>
    /// Becomes true only after the account has been saved, through the UI-thread post at the end of
    /// CreateAdmin.
    /// </summary>
    [ObservableProperty]
    private bool _isRecoveryKeyStep;

    /// <summary>
    /// The plain key exists only here in memory; the database receives only its hash.
    /// </summary>
    [ObservableProperty]
    private string _generatedRecoveryKey = string.Empty;

    /// <summary>
    /// Gates FinishSetup; the setup cannot close until this is true.
    /// </summary>
    [ObservableProperty]
    private bool _hasConfirmedSavedKey;

    /// <summary>
    /// Action invoquée lorsque le setup est terminé et on peut ouvrir la fenêtre principale.
    /// </summary>
    public Action? RequestOpenMainWindowAction { get; set; }

    [RelayCommand]
    private async Task CreateAdmin()
    {
        // Clearing first means a retry that passes every check shows no leftover message.
        ErrorMessage = string.Empty;
        HasError = false;

        // Null form fields become empty strings; the password is not trimmed, so leading or
        // trailing spaces count as characters.
        string nomTrim = Nom?.Trim() ?? string.Empty;
        string emailTrim = Email?.Trim() ?? string.Empty;
        string pass = Password ?? string.Empty;
        string confirm = ConfirmPassword ?? string.Empty;

        // Checks run in order and stop at the first failure, so only one message is shown at a
        // time.
        if (string.IsNullOrWhiteSpace(nomTrim))
        {
            SetError("Veuillez saisir votre nom ou raison sociale.");
            return;
        }
        
        if (string.IsNullOrWhiteSpace(emailTrim) || !Regex.IsMatch(emailTrim, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
        {
            SetError("Veuillez saisir une adresse email valide.");
            return;
        }

        if (!PasswordHelper.ValidatePassword(pass, out string? passwordError))
        {
            // Falls back to a generic message when the helper reports failure without an error
            // text.
            SetError(passwordError ?? "Mot de passe invalide.");
            return;
        }

        // Compared only after the rule check, so a weak password reports the rule message even
        // when the two fields differ.
        if (pass != confirm)
        {
            SetError("Les deux mots de passe ne correspondent pas.");
            return;
        }

        IsLoading = true;

        try
        {
            // Hashing and database work run off the UI thread so the form stays responsive while
            // IsLoading is true.
            await Task.Run(() =>
            {
                var hash = PasswordHelper.HashPassword(pass);
                var recoveryKey = PasswordHelper.GenerateRecoveryKey();
                var recoveryKeyHash = PasswordHelper.HashRecoveryKey(recoveryKey);

                using var context = new AppDbContext();

                var newUser = new User
                {
                    Nom = nomTrim,
                    Email = emailTrim,
                    MotDePasseHash = hash,
                    Role = "Administrateur",
                    Actif = true,
                    DateCreation = DateTime.Now,
                    PasswordChangedAt = DateTime.Now,
                    RecoveryKeyHash = recoveryKeyHash,
                    MustChangePassword = false,
                    NotifyRappelsEcheances = true
                };

                context.Users.Add(newUser);
                // The audit entries below read newUser.Id after this save.
                context.SaveChanges();

                // Personnalisation du nom de l'entreprise et des paramètres de sécurité de base
                AppConfig.CompanyName = nomTrim;
                AppConfig.Email = emailTrim;
                // Sets the default inactivity logout for the new installation to 30 minutes.
                AppConfig.AutoLogoutMinutes = 30;
                AppConfig.SaveToDatabase(null);

                // Journaliser la création dans l'audit trail
                AuditService.Log(
                    "Securite",
                    "USER_CREATED",
                    $"Initialisation système : Création du compte administrateur initial {newUser.Email}",
                    "User",
                    newUser.Id.ToString(),
                    null,
                    newUser,
                    null);
                
                AuditService.Log(
                    "Securite",
                    "RECOVERY_KEY_GENERATED",
                    $"Génération de la clé de récupération initiale pour {newUser.Email}",
                    "User",
                    newUser.Id.ToString(),
                    null,
                    newUser,
                    null);

                // The new administrator becomes the session user, so opening the main window needs
                // no separate login.
                CurrentSession.CurrentUser = newUser;

                // Passer à l'étape de la clé de récupération
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    GeneratedRecoveryKey = recoveryKey;
                    IsRecoveryKeyStep = true;
                });
            });
        }
        catch (Exception ex)
        {
            // Shows the exception text in the form and also logs the full exception.
            SetError("Erreur lors de la création : " + ex.Message);
            LoggerService.LogException(ex, "SetupAdminViewModel.CreateAdmin");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Finalise le processus de configuration initiale et ouvre la fenêtre principale de l'application.
    /// </summary>
    [RelayCommand]
    private void FinishSetup()
    {
        if (!HasConfirmedSavedKey)
        {
            SetError("Vous devez confirmer avoir conservé la clé de récupération avant de continuer.");
            return;
        }

        // When no action has been assigned, the confirmed setup simply stays on this screen.
        RequestOpenMainWindowAction?.Invoke();
    }

    /// <summary>
    /// Sauvegarde la clé de récupération dans un fichier sur le disque local du client et l'ouvre.
    /// </summary>
    [RelayCommand]
    private async Task PrintRecoveryKey()
    {
        try
        {
            var dir = AppConfig.ReportsDirectory;
            // Creates the reports folder on first use so the write below does not fail on a
            // missing directory.
            if (!System.IO.Directory.Exists(dir))
            {
                System.IO.Directory.CreateDirectory(dir);
            }

            // The name carries a timestamp to the second, so two prints within the same second
            // target the same file and the later write replaces the earlier.
            var keyFile = System.IO.Path.Combine(dir, $"Cle_Recuperation_Admin_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
            var content =
                $"====================================================\n" +
                $"MON GESTIONNAIRE PRO — CLÉ DE RÉCUPÉRATION ADMINISTRATEUR\n" +
                $"====================================================\n\n" +
                $"Entreprise : {AppConfig.CompanyName}\n" +
                $"Administrateur : {Nom} ({Email})\n" +
                $"Date d'émission : {DateTime.Now:dd/MM/yyyy à HH:mm}\n\n" +
                $"CLÉ DE RÉCUPÉRATION :\n" +
                $"----------------------------------------------------\n" +
                $"  {GeneratedRecoveryKey}\n" +
                $"----------------------------------------------------\n\n" +
                $"ATTENTION : Conservez cette clé en lieu sûr (coffre-fort, gestionnaire de mots de passe).\n" +
                $"Cette clé est indispensable pour réinitialiser le mot de passe administrateur en cas d'oubli.\n";

            await System.IO.File.WriteAllTextAsync(keyFile, content);
            FileService.OpenFile(keyFile);
        }
        catch (Exception ex)
        {
            // Failures are only logged; nothing is shown in the form, so the user sees no file
            // open.
            LoggerService.LogException(ex, "SetupAdminViewModel.PrintRecoveryKey");
        }
    }

    /// <summary>
    /// Both properties are set together so the view shows the message and its error state at once.
    /// </summary>
    private void SetError(string msg)
    {
        ErrorMessage = msg;
        HasError = true;
    }
}
