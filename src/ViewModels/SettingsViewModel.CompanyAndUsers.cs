/*
 * Keeps the company settings, the display options, user accounts, notification preferences, the
 * admin recovery key and the backup list of the settings screen in step with AppConfig and the
 * database. SyncDisplayOptionsFromConfig copies stored configuration into the bound properties.
 * SaveCompanyInfo validates the identity fields, lets ApplyLogo copy or delete the logo file in
 * the data directory, then writes AppConfig. User commands check the rights of
 * CurrentSession.CurrentUser, work on a short-lived AppDbContext and end with LoadUsers. LoadUsers
 * fills Users at once, then starts LoadCloudStatusesAsync, which replaces the collection again
 * once cloud statuses are known. Messages, confirmations and dialogs come through nullable
 * delegates; when one is null, that message or prompt is skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Security;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    public partial class SettingsViewModel : ViewModelBase
    {
        // Callbacks de sauvegarde, de restauration et de rafraîchissement après réinitialisation des données.
        public Func<Task>? RunBackupNowAsync { get; set; }
        public Func<Task>? RunRestoreBackupAsync { get; set; }
        public Func<Task>? RefreshAfterDataResetAsync { get; set; }

        /// <summary>
        /// Calcule les deux lettres affichées dans le logo sans image.
        /// </summary>
        private void UpdateCompanyLogoInitial()
        {
            // A null, empty or all-blank name skips the split and falls through to the fixed
            // two-letter default in the else branch.
            if (!string.IsNullOrWhiteSpace(CompanyName))
            {
                // Two or more words give their first letters, so "  mon gestionnaire pro " gives
                // "MG". A single word gives its first two characters uppercased, so "acme" gives
                // "AC". A one-character name falls back to the default.
                var parts = CompanyName.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                CompanyLogoInitial = parts.Length >= 2
                    ? $"{char.ToUpperInvariant(parts[0][0])}{char.ToUpperInvariant(parts[1][0])}"
                    : CompanyName.Length >= 2 ? CompanyName[..2].ToUpperInvariant() : "LB";
            }
            else
            {
                CompanyLogoInitial = "LB";
            }
        }

        /// <summary>
        /// Synchronise les options d'affichage à partir de la configuration
        /// </summary>
        private void SyncDisplayOptionsFromConfig()
        {
            SelectedTheme = AppConfig.Theme;
            
            // Langue
            SelectedLanguage = Mon_Gestionnaire_Pro.Services.Localization.LocalizationService.Instance.CurrentLanguageDisplay;
            // Raised by hand so that controls bound to the index re-read it after SelectedLanguage
            // is set.
            OnPropertyChanged(nameof(SelectedLanguageIndex));
            
            // Police
            SelectedFontSize = AppConfig.FontSizeOption;
            
            // Format de date
            SelectedDateFormat = AppConfig.DateFormat;
            
            // Devise - utiliser la valeur directe de AppConfig.Currency
            var currencyValue = AppConfig.Currency;
            string currencyDisplay;
            // Maps the stored currency code to its display label. Any value other than "EUR" or
            // "USD", including null or an empty string, shows the FCFA label.
            switch (currencyValue)
            {
                case "EUR":
                    currencyDisplay = "EUR (€)";
                    break;
                case "USD":
                    currencyDisplay = "USD ($)";
                    break;
                default:
                    currencyDisplay = "FCFA (Franc CFA)";
                    break;
            }
            SelectedCurrencyDisplay = currencyDisplay;
            
            // Déconnexion automatique
            var autoLogoutMinutes = AppConfig.AutoLogoutMinutes;
            string autoLogoutDisplay;
            // Only 5, 15 and 30 have a label. Any other stored value, for example 0 or 60, is
            // shown as disabled.
            switch (autoLogoutMinutes)
            {
                case 5:
                    autoLogoutDisplay = "5 minutes";
                    break;
                case 15:
                    autoLogoutDisplay = "15 minutes";
                    break;
                case 30:
                    autoLogoutDisplay = "30 minutes";
                    break;
                default:
                    autoLogoutDisplay = "Désactivée";
                    break;
            }
            SelectedAutoLogout = autoLogoutDisplay;

            // Sauvegarde automatique
            LastBackupDate = AppConfig.LastBackupDateString;
            LastBackupStatus = AppConfig.LastBackupStatus;
            AutoBackupFrequency = AppConfig.AutoBackupFrequency;

            // Crédit & vendeurs
            MaxSellerDiscountPercentage = AppConfig.MaxSellerDiscountPercentage;
            DefaultCustomerPaymentDays = AppConfig.DefaultCustomerPaymentDays;
            BlockCreditWhenOverdue = AppConfig.BlockCreditWhenOverdue;
            OverdueToleranceDays = AppConfig.OverdueToleranceDays;
            ReminderPaymentInfo = AppConfig.ReminderPaymentInfo;
            AllowSellersToCollectPayments = AppConfig.AllowSellersToCollectPayments;
        }

        [RelayCommand]
        private async Task ChangeLogo()
        {
            // A null session user passes this check. Only a logged-in user without
            // CanAccessSettings is refused.
            if (CurrentSession.CurrentUser != null && !CurrentSession.CurrentUser.CanAccessSettings)
            {
                if (ShowMessageAsync != null) await ShowMessageAsync("Action non autorisée : seuls les administrateurs peuvent modifier le logo.");
                return;
            }

            // Without a file picker the command does nothing. The chosen path is only staged in
            // LogoPath; files are copied by ApplyLogo when the company info is saved.
            if (PickLogoFileCallback == null) return;
            var selectedPath = await PickLogoFileCallback();
            // A cancelled pick (null or empty) or a path that no longer exists leaves the staged
            // logo unchanged.
            if (!string.IsNullOrWhiteSpace(selectedPath) && System.IO.File.Exists(selectedPath))
            {
                LogoPath = selectedPath;
            }
        }

        [RelayCommand]
        private void RemoveLogo()
        {
            // Only clears the staged path. The stored copies are deleted later by ApplyLogo during
            // SaveCompanyInfo.
            LogoPath = null;
        }

        private void ApplyLogo()
        {
            // When AppConfig.HasLogo is false, the stored path counts as null, whatever
            // AppConfig.LogoPath still holds.
            var current = AppConfig.HasLogo ? AppConfig.LogoPath : null;
            // The comparison is case-insensitive and treats null as empty. For example, removing
            // the logo when none is stored returns here without touching any file.
            if (string.Equals(LogoPath ?? string.Empty, current ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                return; // logo inchangé

            // The bytes are read before the old copies are deleted, so a chosen file that is
            // itself one of those copies is still written back.
            byte[]? bytes = string.IsNullOrWhiteSpace(LogoPath) ? null : System.IO.File.ReadAllBytes(LogoPath);

            // Supprime aussi les copies de logo obsolètes (autres extensions) et leur cache
            foreach (var oldLogo in System.IO.Directory.GetFiles(AppConfig.DataDirectory, "company_logo.*"))
            {
                System.IO.File.Delete(oldLogo);
                // Each deleted path is invalidated so that a new file with the same name, for
                // example company_logo.png replacing company_logo.png, is not served from the
                // image cache.
                ProductImageService.Invalidate(oldLogo);
            }

            if (bytes == null)
            {
                // On removal the method returns before the palette refresh, so the document
                // colours stay as they were.
                AppConfig.LogoPath = null;
                return;
            }
            else
            {
                // The copy keeps the source extension: a chosen C:\img\logo.JPG is written as
                // company_logo.JPG in DataDirectory.
                var destPath = System.IO.Path.Combine(AppConfig.DataDirectory,
                    "company_logo" + System.IO.Path.GetExtension(LogoPath));
                System.IO.File.WriteAllBytes(destPath, bytes);
                AppConfig.LogoPath = destPath;
            }

            // Recalcule la palette maîtresse à partir du nouveau logo (l'entreprise peut avoir
            // changé sans que la vue Documents soit rechargée) ; applique les couleurs tant que
            // les suggestions de la charte graphique sont actives.
            Documents.RefreshLogoPalette();
            // Colours are applied and saved only while the documents settings follow the logo.
            // Otherwise only the palette suggestions are refreshed.
            if (Documents.FollowLogoColors)
            {
                Documents.ApplyLogoColors();
                Documents.SaveSettings();
            }
        }

        /// <summary>
        /// Returns true only when every required field passes and the settings have been written.
        /// Both messages are cleared first so that no stale text stays on screen.
        /// </summary>
        private bool SaveCompanyInfo()
        {
            CompanyErrorMessage = string.Empty;
            CompanySuccessMessage = string.Empty;

            if (CurrentSession.CurrentUser != null && !CurrentSession.CurrentUser.CanAccessSettings)
            {
                CompanyErrorMessage = "Action non autorisée : seuls les administrateurs peuvent enregistrer les paramètres de l'entreprise.";
                return false;
            }

            // Champs d'identité : `TextBox.Text` est nullable (le designer le garde tel quel) → on normalise avec `?.Trim()`.
            var newName = CompanyName?.Trim() ?? string.Empty;
            var newForme = FormeJuridique?.Trim() ?? string.Empty;
            var newSecteur = SecteurActivite?.Trim() ?? string.Empty;
            var newAddress = Adresse?.Trim() ?? string.Empty;
            var newPhone = Telephone?.Trim() ?? string.Empty;
            var newEmail = Email?.Trim() ?? string.Empty;

            // Validation obligatoire stricte
            if (string.IsNullOrWhiteSpace(newName))
            {
                CompanyErrorMessage = "La raison sociale est obligatoire.";
                return false;
            }
            if (string.IsNullOrWhiteSpace(newForme))
            {
                CompanyErrorMessage = "La forme juridique est obligatoire.";
                return false;
            }
            if (string.IsNullOrWhiteSpace(newSecteur))
            {
                CompanyErrorMessage = "Le secteur d'activité est obligatoire.";
                return false;
            }
            if (string.IsNullOrWhiteSpace(newAddress))
            {
                CompanyErrorMessage = "L'adresse est obligatoire.";
                return false;
            }
            // The length is counted after trimming and includes spaces and symbols. For example,
            // "01 23" has 5 characters and is rejected.
            if (string.IsNullOrWhiteSpace(newPhone) || newPhone.Length < 6)
            {
                CompanyErrorMessage = "Veuillez saisir un numéro de téléphone valide.";
                return false;
            }
            if (string.IsNullOrWhiteSpace(newEmail) || !System.Text.RegularExpressions.Regex.IsMatch(newEmail, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
            {
                CompanyErrorMessage = "Veuillez saisir une adresse email professionnelle valide.";
                return false;
            }

            // The logo is handled only after validation succeeds, so a rejected form never deletes
            // or writes logo files. ApplyLogo sets AppConfig.LogoPath itself before SaveSettingsAs
            // is called.
            ApplyLogo();

            AppConfig.CompanyName = newName;
            AppConfig.FormeJuridique = newForme;
            AppConfig.SecteurActivite = newSecteur;
            AppConfig.Adresse = newAddress;
            AppConfig.Telephone = newPhone;
            AppConfig.Email = newEmail;
            // Facultatifs : texte si renseigné, sinon vide.
            AppConfig.Rccm = Rccm?.Trim() ?? string.Empty;
            AppConfig.Ncc = Ncc?.Trim() ?? string.Empty;
            AppConfig.SiteWeb = SiteWeb?.Trim() ?? string.Empty;
            AppConfig.CapitalSocial = CapitalSocial?.Trim() ?? string.Empty;
            AppConfig.RegimeImposition = RegimeImposition?.Trim() ?? string.Empty;
            AppConfig.CentreImpots = CentreImpots?.Trim() ?? string.Empty;
            AppConfig.SaveSettingsAs(CurrentSession.CurrentUser, null);

            LoggerService.LogInfo("Informations de l'entreprise mises à jour : " + AppConfig.CompanyName);

            return true;
        }

        [RelayCommand]
        public void SetTheme(string theme)
        {
            SelectedTheme = theme;
            // Only marks the General tab as changed; nothing is written to AppConfig here.
            MarkDirty(TabGeneral);
        }

        #region Gestion des utilisateurs

        [RelayCommand]
        public void LoadUsers()
        {
            try
            {
                using var db = new AppDbContext();
                // The entities are loaded untracked and sorted by name. LoadCloudStatusesAsync
                // later changes these same objects in memory.
                var list = db.Users.AsNoTracking().OrderBy(u => u.Nom).ToList();
                FillLastLogins(db, list);
                // The cloud task started next is not awaited, so local data shows at once and
                // Users is assigned a second time when the cloud statuses arrive.
                Users = new System.Collections.ObjectModel.ObservableCollection<User>(list);
                // Les statuts cloud sont chargés en arrière-plan, puis la liste est rafraîchie.
                _ = LoadCloudStatusesAsync(list);
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "SettingsViewModel.LoadUsers");
            }
        }

        /// <summary>Vrai quand les actions cloud sur les utilisateurs sont disponibles sur ce poste.</summary>
        public bool IsCloudUsersAvailable => Mon_Gestionnaire_Pro.Services.Cloud.CloudMembersService.IsAvailable;

        /// <summary>
        /// Interroge le cloud et remplit <c>CloudStatus</c> / <c>CloudMemberId</c> de chaque user,
        /// puis rafraîchit la liste. Sans réponse du cloud : « attente » si une invitation locale
        /// est en attente, sinon « aucun ».
        /// </summary>
        private async Task LoadCloudStatusesAsync(List<User> list)
        {
            // When the cloud is unavailable, the users keep whatever CloudStatus they already had
            // and Users is not replaced.
            if (!Mon_Gestionnaire_Pro.Services.Cloud.CloudMembersService.IsAvailable) return;

            // Emails are lowercased here, in the cloud lookup and in the loop below, so matching
            // ignores case.
            var pending = Mon_Gestionnaire_Pro.Services.Cloud.CloudInstallation.Current.PendingInvitations
                .Select(p => p.Email.ToLowerInvariant()).ToHashSet();

            List<Mon_Gestionnaire_Pro.Services.Cloud.CloudMemberDto> cloudMembers;
            try
            {
                // Runs the sync on a pool thread. The API client is disposed when the call ends.
                cloudMembers = await Task.Run(async () =>
                {
                    using var api = Mon_Gestionnaire_Pro.Services.Cloud.CloudSync.CreateClient();
                    return await Mon_Gestionnaire_Pro.Services.Cloud.CloudMembersService.SyncAsync(api, () => new AppDbContext());
                });
            }
            catch (Mon_Gestionnaire_Pro.Services.Cloud.CloudApiException)
            {
                // Only a CloudApiException is absorbed. With an empty result, every user falls
                // back to the pending-invitation or none status.
                cloudMembers = new List<Mon_Gestionnaire_Pro.Services.Cloud.CloudMemberDto>();
            }

            // When several cloud members share an email, the last one in the response wins.
            var byEmail = cloudMembers.GroupBy(m => m.Email.ToLowerInvariant())
                .ToDictionary(g => g.Key, g => g.Last());

            using (var db = new AppDbContext())
            {
                // Relis l'état local des users affichés (activation locale, renommages).
                var locals = db.Users.AsNoTracking().ToDictionary(u => u.Id);
                foreach (var user in list)
                {
                    // Users are matched by Id. A user that is no longer in the database keeps the
                    // values it was loaded with.
                    if (locals.TryGetValue(user.Id, out var local))
                    {
                        user.Actif = local.Actif;
                        user.Role = local.Role;
                    }
                }
                // Last logins are read again with the same context, after the sync.
                FillLastLogins(db, list);
            }

            foreach (var user in list)
            {
                var email = user.Email.ToLowerInvariant();
                if (byEmail.TryGetValue(email, out var cm))
                {
                    user.CloudStatus = cm.Status;
                    user.CloudMemberId = cm.Id;
                }
                else
                {
                    // For example, a local user invited from this machine who is not yet in the
                    // cloud response shows "attente". Every other unmatched user shows "aucun".
                    user.CloudStatus = pending.Contains(email) ? "attente" : "aucun";
                }
            }
            // A new collection is assigned, not the old one changed, so the bound list is rebuilt
            // with the updated fields.
            Users = new System.Collections.ObjectModel.ObservableCollection<User>(list);
        }

        [RelayCommand]
        private Task InviteCloudUser(User user) => CloudUserActionAsync(user, async u =>
        {
            var result = await AddUserViewModel.InviteAsync(u);
            if (ShowMessageAsync != null) await ShowMessageAsync(result);
        });

        [RelayCommand]
        private Task ResendCloudInvitation(User user) => CloudMemberActionAsync(user, "resend",
            "Renvoyer l'invitation au cloud de « {0} » ? Un nouveau mot de passe provisoire lui sera envoyé.");

        [RelayCommand]
        private Task SuspendCloudAccess(User user) => CloudMemberActionAsync(user, "suspend",
            "Suspendre l'accès au cloud de « {0} » ? Son compte sur ce poste sera aussi désactivé.");

        [RelayCommand]
        private Task ReactivateCloudAccess(User user) => CloudMemberActionAsync(user, "reactivate",
            "Rétablir l'accès au cloud de « {0} » ? (Son compte sur ce poste reste à réactiver s'il est désactivé.)");

        [RelayCommand]
        private Task RevokeCloudAccess(User user) => CloudMemberActionAsync(user, "revoke",
            "Révoquer l'accès au cloud de « {0} » ? Ses sessions sont fermées tout de suite et son compte sur ce poste est désactivé (jamais supprimé).");

        /// <summary>Action sur le membre cloud, après confirmation, puis rafraîchissement de la liste.</summary>
        private Task CloudMemberActionAsync(User user, string action, string question)
            => CloudUserActionAsync(user, async u =>
            {
                // A user with no cloud member id (status "attente" or "aucun") gets no action, but
                // the list is still reloaded afterwards.
                if (u.CloudMemberId == null) return;
                // Without a ConfirmAsync delegate the action runs without asking.
                if (ConfirmAsync != null && !await ConfirmAsync(string.Format(question, u.Nom))) return;
                // The id is copied into a local so the pool-thread call uses the value read here.
                var memberId = u.CloudMemberId;
                await Task.Run(() => Mon_Gestionnaire_Pro.Services.Cloud.CloudMembersService.ActAsync(
                    memberId, action, () => new AppDbContext(), CurrentSession.CurrentUser));
            });

        /// <summary>Filtre commun du menu cloud d'un user : jamais pour soi-même, CanManageUsers requis.</summary>
        private async Task CloudUserActionAsync(User user, Func<User, Task> action)
        {
            // Every cloud command exits silently when no user is given or the cloud is
            // unavailable.
            if (user == null || !IsCloudUsersAvailable) return;
            var cur = CurrentSession.CurrentUser;
            // Your own account is ignored without any message, unlike the rights check below.
            if (cur != null && cur.Id == user.Id) return;               // jamais pour soi-même
            if (cur != null && !cur.CanManageUsers)
            {
                if (ShowMessageAsync != null) await ShowMessageAsync("Action non autorisée : gestion des utilisateurs requise.");
                return;
            }
            await action(user);
            // Runs after the action even when it returned early, for example after a cancelled
            // confirmation. If the action throws, the reload is skipped and the exception
            // propagates.
            LoadUsers(); // rafraîchit la liste et les statuts cloud
        }

        [RelayCommand]
        private async Task AddUser()
        {
            if (ShowAddOrEditUserDialogAsync != null)
            {
                // A null user opens the dialog in creation mode. The list is reloaded only when
                // the dialog reports success.
                var success = await ShowAddOrEditUserDialogAsync(null);
                if (success)
                {
                    LoadUsers();
                }
            }
        }

        [RelayCommand]
        private async Task EditUser(User user)
        {
            if (user == null || ShowAddOrEditUserDialogAsync == null) return;

            var success = await ShowAddOrEditUserDialogAsync(user);
            if (success)
            {
                LoadUsers();
            }
        }

        [RelayCommand]
        private async Task ConfigurePosQuickAuth(User user)
        {
            // The dialog is required; without it the command does nothing.
            if (user == null || ShowPosQuickAuthConfigDialogAsync == null) return;

            var success = await ShowPosQuickAuthConfigDialogAsync(user);
            if (success)
            {
                LoadUsers();
            }
        }

        [RelayCommand]
        private async Task UnlockUser(User user)
        {
            if (user == null) return;
            try
            {
                using var db = new AppDbContext();
                // No rights check is made here. A refusal comes back as the
                // UnauthorizedAccessException caught below, whose message is shown with a code and
                // not logged.
                LoginService.Unlock(db, user.Id, CurrentSession.CurrentUser);
                LoadUsers();
                if (ShowMessageAsync != null)
                    await ShowMessageAsync($"La connexion de « {user.Nom} » est débloquée.");
            }
            catch (UnauthorizedAccessException ex)
            {
                // Other failures are logged and then shown through UserError.From.
                if (ShowMessageAsync != null) await ShowMessageAsync(UserError.WithCode(ex.Message));
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "SettingsViewModel.UnlockUser");
                if (ShowMessageAsync != null) await ShowMessageAsync(UserError.From(ex, "Le déblocage n'a pas pu se faire"));
            }
        }

        [RelayCommand]
        private async Task ToggleUserStatus(User user)
        {
            if (user == null) return;

            try
            {
                // Same pattern as elsewhere: a null session user is not refused.
                if (CurrentSession.CurrentUser != null && !CurrentSession.CurrentUser.CanManageUsers)
                {
                    if (ShowMessageAsync != null) await ShowMessageAsync("Action non autorisée : seuls les administrateurs peuvent activer/désactiver un compte.");
                    return;
                }

                // You cannot deactivate your own account, because that would lock the current
                // session out.
                if (CurrentSession.CurrentUser != null && user.Id == CurrentSession.CurrentUser.Id)
                {
                    if (ShowMessageAsync != null) await ShowMessageAsync("Vous ne pouvez pas désactiver votre propre compte.");
                    return;
                }

                using var db = new AppDbContext();
                // The new status is the opposite of the stored value, not of the displayed one, so
                // a stale list row still flips the current database state.
                var dbUser = db.Users.Find(user.Id);
                if (dbUser != null)
                {
                    dbUser.Actif = !dbUser.Actif;
                    db.SaveChanges();
                    LoadUsers();
                    // The log line runs after the reload and reports the status just saved.
                    LoggerService.LogInfo($"Utilisateur {user.Nom} {(dbUser.Actif ? "activé" : "désactivé")}");
                }
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "SettingsViewModel");
            }
        }

        [RelayCommand]
        private async Task ResetPassword(User user)
        {
            // The add/edit dialog is needed even though the confirmation comes first; without it
            // nothing is asked.
            if (user == null || ShowAddOrEditUserDialogAsync == null) return;

            if (ConfirmAsync != null)
            {
                var confirmed = await ConfirmAsync($"Voulez-vous réinitialiser le mot de passe de « {user.Nom} » ?");
                if (!confirmed) return;
            }

            // Utilise le dialog d'ajout/modification comme pour la réinitialisation classique
            await ShowAddOrEditUserDialogAsync(user);
            LoadUsers();
        }

        private void LoadUserNotificationPreferences()
        {
            // With no session user, the notification properties keep their current values.
            var cur = CurrentSession.CurrentUser;
            if (cur != null)
            {
                NotifyNouvellesVentes = cur.NotifyNouvellesVentes;
                NotifyNouveauxAchats = cur.NotifyNouveauxAchats;
                NotifyStockFaible = cur.NotifyStockFaible;
                NotifyRappelsEcheances = cur.NotifyRappelsEcheances;
            }
        }

        [RelayCommand]
        public void SaveNotificationPreferences()
        {
            var cur = CurrentSession.CurrentUser;
            if (cur != null)
            {
                try
                {
                    using var db = new AppDbContext();
                    // The user is read again from the database by Id. The stored row is saved
                    // first, then the extra preferences. The session copy is updated only after
                    // both succeed. Any exception is only logged and leaves the session flags
                    // unchanged.
                    var user = db.Users.Find(cur.Id);
                    if (user != null)
                    {
                        user.NotifyNouvellesVentes = NotifyNouvellesVentes;
                        user.NotifyNouveauxAchats = NotifyNouveauxAchats;
                        user.NotifyStockFaible = NotifyStockFaible;
                        user.NotifyRappelsEcheances = NotifyRappelsEcheances;
                        db.SaveChanges();
                        SaveExtraNotificationPreferences(cur);
                        
                        // Mettre à jour la session courante
                        cur.NotifyNouvellesVentes = NotifyNouvellesVentes;
                        cur.NotifyNouveauxAchats = NotifyNouveauxAchats;
                        cur.NotifyStockFaible = NotifyStockFaible;
                        cur.NotifyRappelsEcheances = NotifyRappelsEcheances;
                    }
                }
                catch (Exception ex)
                {
                    LoggerService.LogException(ex, "SettingsViewModel");
                }
            }
        }

        #endregion

        #region Changement de mot de passe

        [RelayCommand]
        private async Task OpenChangePassword()
        {
            if (ShowChangePasswordDialogAsync != null)
            {
                var success = await ShowChangePasswordDialogAsync();
                if (success && ShowMessageAsync != null)
                {
                    await ShowMessageAsync("Votre mot de passe a été modifié avec succès.");
                }
            }
        }

        #endregion

        #region Clé de récupération administrateur

        /// <summary>
        /// Génère une nouvelle clé de récupération pour l'administrateur connecté,
        /// en remplacement de la précédente. Le mot de passe actuel est exigé ;
        /// la clé brute n'est affichée qu'une seule fois, seul son hash est conservé.
        /// </summary>
        [RelayCommand]
        public async Task GenerateAdminRecoveryKeyAsync()
        {
            AdminRecoveryKeyErrorMessage = string.Empty;
            AdminRecoveryKeySuccessMessage = string.Empty;

            var cur = CurrentSession.CurrentUser;
            // Requires IsAdmin, a stricter test than the CanAccessSettings check used for company
            // info. An empty session is refused here.
            if (cur == null || !cur.IsAdmin)
            {
                AdminRecoveryKeyErrorMessage = "Seul un administrateur peut générer une clé de récupération.";
                return;
            }

            if (string.IsNullOrWhiteSpace(AdminRecoveryKeyCurrentPassword))
            {
                AdminRecoveryKeyErrorMessage = "Veuillez saisir votre mot de passe actuel pour générer une clé de récupération.";
                return;
            }

            using var db = new AppDbContext();
            var user = await db.Users.FindAsync(cur.Id);
            // A missing account and a wrong password give the same message.
            if (user == null || !PasswordHelper.VerifyPassword(AdminRecoveryKeyCurrentPassword, user.MotDePasseHash))
            {
                AdminRecoveryKeyErrorMessage = "Mot de passe administrateur incorrect.";
                return;
            }

            // Only the hash is stored. The raw key exists only in GeneratedAdminRecoveryKey for
            // display.
            var rawKey = PasswordHelper.GenerateRecoveryKey();
            var hash = PasswordHelper.HashRecoveryKey(rawKey);

            // Saving the new hash replaces the previous one, so the old key no longer matches.
            user.RecoveryKeyHash = hash;
            await db.SaveChangesAsync();
            // synchronise aussi l'instance en mémoire de la session
            cur.RecoveryKeyHash = hash;

            GeneratedAdminRecoveryKey = rawKey;
            HasAdminRecoveryKeyBeenGenerated = true;
            // Acknowledgement is reset so that the admin has to confirm again that this new key
            // was saved.
            HasAcknowledgedRecoveryKey = false;
            // The typed password is cleared once it has been used.
            AdminRecoveryKeyCurrentPassword = string.Empty;
            AdminRecoveryKeySuccessMessage = "Nouvelle clé de récupération administrateur générée. Conservez-la impérativement en lieu sûr !";

            AuditService.Log("Securite", "RECOVERY_KEY_GENERATED", $"Génération d'une nouvelle clé de récupération par {cur.Nom}", null, null, null, cur, null);
        }

        #endregion

        #region Méthodes auxiliaires

        [RelayCommand]
        public async Task LoadBackupsAsync()
        {
            // The loading flag is set for the whole call and reset in finally, even when loading
            // fails.
            IsLoadingBackups = true;
            try
            {
                using var db = new AppDbContext();
                var backups = await BackupService.GetBackupsAsync(db);
                Backups = new System.Collections.ObjectModel.ObservableCollection<BackupRecord>(backups);
                // Only the formatted used-space text of the returned tuple is kept.
                var (_, _, usedStr) = BackupService.GetUsedBackupSpace();
                UsedBackupSpace = usedStr;
                
                // The first record is taken as the latest backup. With an empty list, the date and
                // status loaded from AppConfig stay on screen.
                var lastBackup = backups.FirstOrDefault();
                if (lastBackup != null)
                {
                    LastBackupDate = lastBackup.FormattedDate;
                    LastBackupStatus = lastBackup.Statut;
                }
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "SettingsViewModel.LoadBackupsAsync");
            }
            finally
            {
                IsLoadingBackups = false;
            }
        }

        /// <summary>
        /// Avertissement affiché quand le chiffrement des sauvegardes est demandé alors
        /// qu'aucun mot de passe de chiffrement n'est enregistré sur ce poste ; vide sinon.
        /// </summary>
        public string BackupEncryptionWarning
        {
            get
            {
                // Empty when encryption is off or a password is already stored on this machine.
                // The text shows only when encryption is requested with no stored password.
                if (!BackupEncrypt || BackupService.HasEncryptionPassword)
                    return string.Empty;
                return "Aucun mot de passe de chiffrement n'est enregistré sur ce poste : tant "
                     + "qu'il n'est pas saisi puis enregistré, les sauvegardes ne sont pas chiffrées.";
            }
        }

        /// <summary>
        /// Mot de passe de chiffrement saisi dans les Paramètres, ou null s'il est vide.
        /// </summary>
        private string? TypedBackupPassword
            => string.IsNullOrEmpty(BackupEncryptionPassword) ? null : BackupEncryptionPassword;

        private void AfterDatabaseRestored()
        {
            // LoadBackupsAsync and RefreshIndicatorsAsync are started without being awaited, so
            // ReloadAll runs while they may still be loading.
            LoadUsers();
            LoadBackupsAsync();
            SystemHealth.RefreshIndicatorsAsync();
            // Recharge les écrans après le remplacement de la base.
            ReloadAll();
        }

        #endregion
    }
}
