using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Cloud;

namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>
/// ViewModel de la fenêtre de changement de mot de passe.
/// </summary>
public partial class ChangePasswordViewModel : ViewModelBase
{
    [ObservableProperty]
    [AllowNull]
    private string _oldPassword = string.Empty;

    [ObservableProperty]
    [AllowNull]
    private string _newPassword = string.Empty;

    [ObservableProperty]
    [AllowNull]
    private string _confirmPassword = string.Empty;

    [ObservableProperty]
    [AllowNull]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    private bool _hasError;

    /// <summary>Indicateur visuel affiché pendant l'enregistrement du nouveau mot de passe en base sans figer la fenêtre.</summary>
    [ObservableProperty]
    private bool _isLoading;

    /// <summary>Délégué injecté par la vue pour pouvoir fermer la fenêtre (true si succès, false si annulation).</summary>
    public Action<bool>? RequestClose { get; set; }

    [RelayCommand]
    private async Task Save()
    {
        ErrorMessage = string.Empty;
        HasError = false;

        var current = CurrentSession.CurrentUser;
        if (current == null)
        {
            SetError("Aucune session utilisateur active.");
            return;
        }

        // Validations de la saisie côté UI
        if (string.IsNullOrWhiteSpace(OldPassword))
        {
            SetError("Veuillez saisir votre mot de passe actuel.");
            return;
        }

        // Length counts UTF-16 characters, so the minimum of 8 applies to characters typed, not to
        // bytes.
        if (string.IsNullOrWhiteSpace(NewPassword) || NewPassword.Length < 8)
        {
            SetError("Le nouveau mot de passe doit comporter au moins 8 caractères.");
            return;
        }

        if (NewPassword == OldPassword)
        {
            SetError("Le nouveau mot de passe doit être différent de l'ancien mot de passe.");
            return;
        }

        if (NewPassword != ConfirmPassword)
        {
            SetError("Le mot de passe de confirmation ne correspond pas.");
            return;
        }

        // Validation failures return before this point, so the indicator is only raised for the
        // database work.
        IsLoading = true;
        try
        {
            // On exécute l'accès disque de EF Core dans un thread d'arrière-plan pour ne jamais geler l'interface
            await Task.Run(() =>
            {
                // The context is created inside the worker so it is used on a single thread and
                // disposed there.
                using var context = new AppDbContext();

                // Vérification de l'ancien mot de passe directement en base pour plus de fraîcheur
                var dbUser = context.Users.Find(current.Id);
                // SetError posts to the UI thread because this code runs off it; the return only
                // leaves the lambda, and the dialogue stays open.
                if (dbUser == null)
                {
                    SetError("Utilisateur introuvable en base.");
                    return;
                }

                if (!PasswordHelper.VerifyPassword(OldPassword, dbUser.MotDePasseHash))
                {
                    SetError("L'ancien mot de passe saisi est incorrect.");
                    LoggerService.LogInfo($"Échec de changement de mot de passe (ancien mot de passe erroné) : {dbUser.Email}");
                    return;
                }

                // Capture pour la synchro cloud différée (l'ancien hash
                // ne sera plus relisible en base après l'enregistrement).
                var oldPasswordSnapshot = OldPassword;
                // The plain passwords are copied into locals so the detached cloud sync is
                // unaffected if the bound fields change afterwards.
                var newPasswordSnapshot = NewPassword;
                var userEmail = dbUser.Email;

                // Enregistrement du nouveau mot de passe
                var newHash = PasswordHelper.HashPassword(newPasswordSnapshot);
                dbUser.MotDePasseHash = newHash;
                // The hash is saved before the session copy is updated, so a save failure leaves
                // the session unchanged and falls into the catch.
                context.SaveChanges();

                // Mettre à jour aussi l'instance encapsulée dans la session courante
                current.MotDePasseHash = newHash;

                LoggerService.LogInfo($"Changement de mot de passe réussi pour l'utilisateur : {userEmail}");

                // Synchro cloud best-effort SANS bloquer la fenêtre de
                // changement.
                _ = Task.Run(() => CloudSync.TrySyncPasswordChangeAsync(
                    userEmail, oldPasswordSnapshot, newPasswordSnapshot));

                // Closing is posted to the UI thread only after a successful save; every failure
                // path skips it.
                Dispatcher.UIThread.Post(() =>
                {
                    RequestClose?.Invoke(true);
                });
            });
        }
        catch (Exception ex)
        {
            // Pas de throw : la fenêtre de changement doit pouvoir
            // rester ouverte avec le message d'erreur.
            SetError($"Erreur : {ex.Message}");
            LoggerService.LogException(ex, "ChangePasswordViewModel.Save");
        }
        finally
        {
            // This runs after the worker finishes, so the indicator can drop before the posted
            // close or error message is applied.
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        RequestClose?.Invoke(false);
    }

    private void SetError(string msg)
    {
        // Posting lets callers on any thread report an error; ErrorMessage and HasError are always
        // set together.
        Dispatcher.UIThread.Post(() =>
        {
            ErrorMessage = msg;
            HasError = true;
        });
    }
}
