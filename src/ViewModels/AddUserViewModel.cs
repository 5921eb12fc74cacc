/*
 * Backs a dialog that either creates a user account or edits an existing one, depending on whether
 * the constructor receives a User. The Save command re-checks the session's rights and validates
 * the name, email and password. It then writes through a fresh AppDbContext and logs an audit
 * entry, and on a workstation linked to the cloud it either invites the new member or passes a
 * changed role on. Results reach the view through bound properties: ErrorMessage and HasError on a
 * failure, CloudNotice for the cloud outcome, then RequestClose(true) on success or
 * RequestClose(false) on cancel. CloudNotice is set before RequestClose is invoked, so the host
 * can read it inside its close callback.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Cloud;
using Mon_Gestionnaire_Pro.Services.Localization;
using Mon_Gestionnaire_Pro.Services.Security;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    public partial class AddUserViewModel : ViewModelBase
    {
        /// <summary>
        /// Set only by the constructor; null means the dialog creates a user, and a value selects
        /// the row that Save reloads and updates.
        /// </summary>
        private readonly int? _editingUserId;

        [ObservableProperty]
        private bool _isEditMode;

        [ObservableProperty]
        private string _title = "Ajouter un utilisateur";

        [ObservableProperty]
        private string _nom = string.Empty;

        [ObservableProperty]
        private string _email = string.Empty;

        [ObservableProperty]
        private string _role = "Vendeur";

        /// <summary>
        /// Built from UserRole.AllRoles when the instance is created, so each dialog gets its own
        /// collection.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<string> _availableRoles = new(UserRole.AllRoles);

        /// <summary>
        /// Plain text typed by the administrator; it is required on creation, and on edit a blank
        /// value keeps the stored hash.
        /// </summary>
        [ObservableProperty]
        private string _password = string.Empty;

        [ObservableProperty]
        private bool _actif = true;

        [ObservableProperty]
        private string _errorMessage = string.Empty;

        [ObservableProperty]
        private bool _hasError;

        /// <summary>
        /// Invitation au cloud demandée à la création (cochée par défaut
        /// quand le poste est relié au cloud).
        /// </summary>
        [ObservableProperty]
        private bool _giveCloudAccess = CloudMembersService.IsAvailable;

        /// <summary>Langue de l'email d'invitation.</summary>
        [ObservableProperty]
        private string _cloudLanguage = LocalizationService.ToDisplayName(
            CloudMembersService.EmailLanguage(null));

        public AddUserViewModel(User? existingUser = null)
        {
            if (existingUser != null)
            {
                // The id is kept apart from the bound fields so the row to update cannot change
                // even if the user edits the name or email.
                _editingUserId = existingUser.Id;
                IsEditMode = true;
                Title = $"Modifier l'utilisateur — {existingUser.Nom}";

                Nom = existingUser.Nom;
                Email = existingUser.Email;
                Role = existingUser.Role;
                Actif = existingUser.Actif;
            }
            else
            {
                IsEditMode = false;
                Title = "Ajouter un utilisateur";
                // Resets the role to the same default as the field initializer, so a new account
                // starts as a seller.
                Role = "Vendeur";
            }
        }

        [RelayCommand]
        private async Task Save()
        {
            // Clears any earlier error first, so a run that succeeds leaves no stale message on
            // screen.
            ErrorMessage = string.Empty;
            HasError = false;

            // Defense in depth : the command re-checks the caller's rights.
            try
            {
                // Throws UnauthorizedAccessException when the session user may not manage users;
                // the message is shown and nothing is validated or saved.
                UserAdministrationService.EnsureCanManageUsers(CurrentSession.CurrentUser);
            }
            catch (UnauthorizedAccessException ex)
            {
                SetError(ex.Message);
                return;
            }

            var nomTrim = Nom?.Trim() ?? string.Empty;
            var emailTrim = Email?.Trim() ?? string.Empty;

            if (string.IsNullOrWhiteSpace(nomTrim))
            {
                SetError("Le nom de l'utilisateur est obligatoire.");
                return;
            }

            if (string.IsNullOrWhiteSpace(emailTrim) ||
                !Regex.IsMatch(emailTrim, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
            {
                SetError("Veuillez saisir une adresse email valide.");
                return;
            }

            // UX-03 : every account gets a temporary password the user must
            // change at first login (required on creation, optional on edit
            // as a reset).
            if (!IsEditMode)
            {
                // On creation the temporary password must pass PasswordHelper's rules; the
                // helper's own message is preferred over the generic one.
                if (!PasswordHelper.ValidatePassword(Password, out string? pwdError))
                {
                    SetError(pwdError ?? "Le mot de passe provisoire est non conforme.");
                    return;
                }
            }
            else if (!string.IsNullOrWhiteSpace(Password) &&
                     !PasswordHelper.ValidatePassword(Password, out string? editPwdError))
            {
                // On edit a blank password skips validation entirely, and only a typed value is
                // checked as a reset.
                SetError(editPwdError ?? "Le nouveau mot de passe est non conforme.");
                return;
            }

            try
            {
                // One short-lived context per save, disposed when the try block ends, including
                // after an early return.
                using var db = new AppDbContext();

                // Both sides are lowered so the check ignores case. On edit, the user's own row is
                // excluded. On creation the id is compared with 0, so every row with a real id
                // counts as a clash.
                if (db.Users.Any(u => u.Email.ToLower() == emailTrim.ToLower() &&
                                      u.Id != (_editingUserId ?? 0)))
                {
                    SetError("Cette adresse email est déjà utilisée par un autre compte.");
                    return;
                }

                if (IsEditMode && _editingUserId.HasValue)
                {
                    // The row is reloaded instead of trusting the object given to the constructor;
                    // null means it was deleted in the meantime.
                    var user = await db.Users.FindAsync(_editingUserId.Value);
                    if (user == null)
                    {
                        SetError("Utilisateur introuvable.");
                        return;
                    }

                    // Only deactivating one's own account is blocked here; changing one's own role
                    // is limited only by the last-administrator rule below.
                    if (CurrentSession.CurrentUser?.Id == user.Id && !Actif)
                    {
                        SetError("Vous ne pouvez pas désactiver votre propre compte.");
                        return;
                    }

                    // Dernier administrateur actif : impossible de lui retirer
                    // le rôle Administrateur ni de le désactiver.
                    if (user.Role == "Administrateur" &&
                        (Role != "Administrateur" || !Actif))
                    {
                        // Counts the other active administrators. With two active admins, demoting
                        // one finds 1 and is allowed; with a single one the count is 0 and the
                        // change is refused.
                        int activeAdmins = db.Users.Count(u =>
                            u.Role == "Administrateur" && u.Actif && u.Id != user.Id);
                        if (activeAdmins == 0)
                        {
                            SetError("Impossible de modifier le rôle ou de désactiver le dernier administrateur actif.");
                            return;
                        }
                    }

                    // Read before user.Role is overwritten, since comparing afterwards would
                    // always give false.
                    bool roleChanged = user.Role != Role;

                    user.Nom = nomTrim;
                    user.Email = emailTrim;
                    user.Role = Role;
                    user.Actif = Actif;

                    if (!string.IsNullOrWhiteSpace(Password))
                    {
                        // Reset du mot de passe par l'admin : changement
                        // obligatoire, compteur remis à zéro (US-07, UX-03).
                        user.MotDePasseHash = PasswordHelper.HashPassword(Password);
                        // Forces a password change at the next login and clears the failed-attempt
                        // counter and any lockout, so a locked user can sign in with the new
                        // password.
                        user.MustChangePassword = true;
                        user.PasswordChangedAt = DateTime.Now;
                        user.FailedLoginCount = 0;
                        user.LockedUntil = null;

                        AuditService.Log("Securite", "PASSWORD_RESET",
                            $"Mot de passe réinitialisé pour {user.Email} (changement obligatoire à la connexion).",
                            "User", user.Id.ToString());
                    }

                    // The local change is saved before anything touches the cloud, so a cloud
                    // failure cannot undo it.
                    await db.SaveChangesAsync();

                    AuditService.Log("Securite", "USER_MODIFIED",
                        $"Modification de l'utilisateur : {user.Nom} ({user.Email}, Rôle: {user.Role}, Actif: {user.Actif})",
                        "User", user.Id.ToString());

                    // A role changed here is also applied on the cloud
                    // when this workstation is linked.
                    if (roleChanged)
                        CloudNotice = await PropagateRoleAsync(emailTrim, Role);
                }
                else
                {
                    var newUser = new User
                    {
                        Nom = nomTrim,
                        Email = emailTrim,
                        Role = Role,
                        Actif = Actif,
                        MotDePasseHash = PasswordHelper.HashPassword(Password),
                        DateCreation = DateTime.Now,
                        PasswordChangedAt = DateTime.Now,
                        MustChangePassword = true
                    };

                    db.Users.Add(newUser);
                    // The audit entry below reads newUser.Id only after this save.
                    await db.SaveChangesAsync();

                    AuditService.Log("Securite", "USER_CREATED",
                        $"Création de l'utilisateur : {newUser.Nom} ({newUser.Email}, Rôle: {newUser.Role})",
                        "User", newUser.Id.ToString());

                    // Cloud invitation (US-12) — optional : the account is
                    // useful locally even if the invitation cannot go out.
                    if (ShowCloudAccess && GiveCloudAccess)
                    {
                        // Runs only on creation on a linked workstation with the box ticked; the
                        // chosen display name is turned back into a language code.
                        CloudNotice = await InviteAsync(
                            newUser, LocalizationService.NormalizeLanguageCode(CloudLanguage));
                    }
                }

                // Reached only when no check returned early; true tells the host the account was
                // saved.
                RequestClose?.Invoke(true);
            }
            catch (Exception ex)
            {
                // Any other exception is shown and logged and the dialog stays open; a failure
                // after SaveChangesAsync leaves the saved change in the database.
                SetError($"Erreur : {ex.Message}");
                LoggerService.LogException(ex, "AddUserViewModel.Save");
            }
        }

        /// <summary>
        /// Invites a new colleague to the shared cloud account with their
        /// role. A refused invitation never blocks the local creation —
        /// returns the notice shown to the administrator.
        /// </summary>
        public static async Task<string> InviteAsync(User user, string? language = null)
        {
            // Shared with other callers since it is public and static; it turns the service
            // outcome into a localized notice instead of throwing.
            var loc = LocalizationService.Instance;
            try
            {
                return await CloudMembersService.InviteAsync(
                           user.Email, user.Nom, user.Role, CurrentSession.CurrentUser,
                           language)
                       switch
                       {
                           // Sent and Queued both name the email address; any other outcome falls
                           // to the message that the workstation is not linked.
                           CloudInviteOutcome.Sent => loc.Format("AddUser.Code_Invitation_au_cloud_envoyee_a_0", user.Email),
                           CloudInviteOutcome.Queued => loc.Format("AddUser.Code_Cloud_injoignable_invitation_en_attente_0", user.Email),
                           _ => loc.Get("AddUser.Code_Utilisateur_cree_poste_non_connecte_au_cloud")
                       };
            }
            catch (CloudApiException ex)
            {
                // Only CloudApiException is turned into a notice; other exception types reach the
                // caller, and in Save that is its general handler.
                return loc.Format("AddUser.Code_Utilisateur_cree_invitation_refusee_0", ex.DisplayMessage);
            }
        }

        /// <summary>
        /// Changing a role updates the member too on the cloud.
        /// Returns the notice to show, or null when nothing to say.
        /// </summary>
        private static async Task<string?> PropagateRoleAsync(string email, string role)
        {
            // Returns early without creating a client when the workstation is not linked.
            if (!CloudMembersService.IsAvailable) return null;
            try
            {
                // The client is disposed when the method returns, on every path.
                using var api = CloudSync.CreateClient();
                // Matches by email ignoring case and skips members whose status is "revoque", so a
                // revoked entry never receives the new role.
                var member = (await api.ListMembersAsync()).FirstOrDefault(m =>
                    string.Equals(m.Email, email, StringComparison.OrdinalIgnoreCase) &&
                    m.Status != "revoque");
                // No live cloud member for this email leaves nothing to report, and the notice
                // stays null.
                if (member == null) return null;
                await CloudMembersService.ChangeRoleAsync(member.Id, role,
                    CurrentSession.CurrentUser);
                return LocalizationService.Instance.Format("AddUser.Code_Role_mis_a_jour_aussi_dans_le_cloud_0", email);
            }
            catch (CloudApiException ex)
            {
                // A cloud refusal only adds a notice; the local role change already saved is kept.
                return LocalizationService.Instance.Format("AddUser.Code_Role_modifie_pas_dans_le_cloud_0", ex.DisplayMessage);
            }
        }

        [RelayCommand]
        private void Cancel()
        {
            // Closes with false, and nothing is validated or saved.
            RequestClose?.Invoke(false);
        }

        /// <summary>
        /// Whether the cloud invitation is offered — creation only, on a
        /// workstation linked to the cloud.
        /// </summary>
        public bool ShowCloudAccess =>
            !IsEditMode && CloudMembersService.IsAvailable;

        /// <summary>Languages offered for the emails.</summary>
        public static string[] CloudLanguages =>
            LocalizationService.SupportedLanguageDisplays;

        /// <summary>
        /// Outcome of an operation just run on this account (cloud
        /// invitation, role propagation), or null.
        /// </summary>
        public string? CloudNotice { get; private set; }

        /// <summary>
        /// Set by the host window; while it is null, Save and Cancel finish without closing
        /// anything.
        /// </summary>
        public Action<bool>? RequestClose { get; set; }

        /// <summary>
        /// Each validation failure goes through here so the message and the HasError flag are
        /// always set together.
        /// </summary>
        private void SetError(string message)
        {
            ErrorMessage = message;
            HasError = true;
        }
    }
}
