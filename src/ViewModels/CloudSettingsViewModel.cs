using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Cloud;
using Mon_Gestionnaire_Pro.Services.Localization;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    /// <summary>
    /// Everything the "Cloud" screen needs: status, pairing, activation, the
    /// cloud backup and restore, and the diagnostics. Nothing in here blocks
    /// the POS: every wait happens off the UI thread.
    /// </summary>
    public partial class CloudSettingsViewModel : ViewModelBase
    {
        /// <summary>
        /// Key material built by PrepareBackupAsync and held until ConfirmBackupAsync commits it or
        /// CancelBackupSetup drops it; null means no backup setup is in progress, and
        /// ConfirmBackupAsync then does nothing.
        /// </summary>
        private CloudBackupService.SetupDraft? _draft;
        /// <summary>
        /// Outcome of the last restore that completed, kept so ExportNewerEventsAsync can write its
        /// newer events to CSV; it stays null until a restore has finished, and the export returns
        /// early while it is null.
        /// </summary>
        private CloudRestoreOutcome? _lastRestore;

        /// <summary>
        /// True only while RunAsync is executing a command; a second command started in that time
        /// returns at once, and ToggleInvitation ignores clicks while it is set.
        /// </summary>
        [ObservableProperty] private bool _isBusy;
        [ObservableProperty] private bool _messageIsError;
        /// <summary>
        /// Copied from each status; its change handler raises HasQueueWarning so the warning block
        /// can show or hide.
        /// </summary>
        [ObservableProperty] private string? _queueWarning;
        [ObservableProperty] private string? _clockWarning;
        /// <summary>
        /// IsPaired, IsSyncEnabled, IsRevoked and HasTenant are the inputs of the section
        /// visibility properties; each of their change handlers calls NotifySections.
        /// </summary>
        [ObservableProperty] private bool _isPaired;
        [ObservableProperty] private bool _isSyncEnabled;
        [ObservableProperty] private bool _isRevoked;
        [ObservableProperty] private bool _hasTenant;
        [ObservableProperty] private bool _acceptTerms;
        /// <summary>
        /// Mirrors CloudBackupService.IsConfigured on every RefreshInstallation and feeds
        /// BackupSummary and the BackupNowAsync guard.
        /// </summary>
        [ObservableProperty] private bool _backupConfigured;
        /// <summary>
        /// Must be checked by the user before ConfirmBackupAsync commits the backup keys;
        /// PrepareBackupAsync resets it to false each time.
        /// </summary>
        [ObservableProperty] private bool _acknowledgeLoss;
        /// <summary>
        /// True from a successful PrepareBackupAsync until the key is confirmed or the setup is
        /// cancelled.
        /// </summary>
        [ObservableProperty] private bool _showRecoveryKey;
        [ObservableProperty] private CloudBackupRow? _selectedBackup;
        /// <summary>
        /// Tells RestoreAsync whether RestoreSecret holds the recovery key or the backup
        /// passphrase; it also picks the wording of the empty-secret error.
        /// </summary>
        [ObservableProperty] private bool _useRecoveryKey;
        [ObservableProperty] private bool _hasNewerEvents;

        /// <summary>
        /// Request sent in signup step one; ResendSignupCodeAsync resends it unchanged and
        /// ConfirmSignupAsync confirms it, and AbandonSignup clears it.
        /// </summary>
        private CloudSignupRequest? _signupRequest;
        /// <summary>
        /// Challenge returned by the server for the last code sent; ConfirmSignupAsync returns
        /// without doing anything while it is null.
        /// </summary>
        private string? _signupChallengeId;
        /// <summary>
        /// Server address in use when the code was sent; EnsureSignupServer compares it with the
        /// current one before a resend or a confirmation.
        /// </summary>
        private string? _signupServerUrl;

        /// <summary>
        /// True between a successfully sent code and AbandonSignup; while it is true, PrefillSignup
        /// leaves every signup field as typed.
        /// </summary>
        [ObservableProperty] private bool _signupCodeSent;
        /// <summary>
        /// Switches the unlinked screen between the invitation-code pairing and the signup or join
        /// panels; changing it abandons any signup in progress and unchecks AcceptTerms.
        /// </summary>
        [ObservableProperty] private bool _useInvitation;

        [ObservableProperty] private string _activity = string.Empty;
        [ObservableProperty] private string _message = string.Empty;
        /// <summary>
        /// Starting title, and the one RefreshInstallation puts back whenever the device is not
        /// paired outside formation mode.
        /// </summary>
        [ObservableProperty] private string _statusTitle = "Cloud non configuré";
        [ObservableProperty] private string _statusDetail = string.Empty;
        [ObservableProperty] private string _statusColor = "#94A3B8";
        [ObservableProperty] private string _pendingText = "0";
        [ObservableProperty] private string _lastSyncText = "Jamais";
        [ObservableProperty] private string _tenantName = string.Empty;
        [ObservableProperty] private string _deviceDisplay = string.Empty;
        [ObservableProperty] private string _deviceNameText = string.Empty;
        [ObservableProperty] private string _deviceRoleText = string.Empty;
        [ObservableProperty] private string _invitationCode = string.Empty;
        /// <summary>
        /// Name used by invitation pairing and, trimmed, saved into the installation by JoinAsync
        /// before pairing.
        /// </summary>
        [ObservableProperty] private string _deviceName = Environment.MachineName;
        [ObservableProperty] private string _acceptedTermsText = string.Empty;
        /// <summary>
        /// Cleared, together with its confirmation, as soon as PrepareBackupAsync has built the
        /// draft.
        /// </summary>
        [ObservableProperty] private string _passphrase = string.Empty;
        [ObservableProperty] private string _passphraseConfirm = string.Empty;
        /// <summary>
        /// Recovery key shown once during backup setup; RecoveryKeyTyped must match it through the
        /// draft's Matches check.
        /// </summary>
        [ObservableProperty] private string _recoveryKey = string.Empty;
        [ObservableProperty] private string _recoveryKeyTyped = string.Empty;
        [ObservableProperty] private string _lastBackupText = "Aucune";
        [ObservableProperty] private string _lastTestText = "Aucun test";

        /// <summary>
        /// Signup fields are filled by PrepareSignup defaults; a field still holding the previous
        /// default is replaced when defaults change, a field the user edited is kept.
        /// </summary>
        [ObservableProperty] private string _signupCompanyName = string.Empty;
        [ObservableProperty] private string _signupLegalForm = "SARL";
        [ObservableProperty] private string _signupCountry = "Côte d'Ivoire";
        [ObservableProperty] private string _signupCity = "Abidjan";
        [ObservableProperty] private string _signupManagerName = string.Empty;
        [ObservableProperty] private string _signupPhoneNumber = string.Empty;
        [ObservableProperty] private string _signupEmail = string.Empty;
        [ObservableProperty] private string _signupPassword = string.Empty;
        [ObservableProperty] private string _signupPasswordConfirm = string.Empty;
        [ObservableProperty] private string _signupDeviceName = "Caisse principale";
        /// <summary>
        /// Defaults to checked and is put back to checked by AbandonSignup.
        /// </summary>
        [ObservableProperty] private bool _signupAcceptTerms = true;
        [ObservableProperty] private string _signupCode = string.Empty;
        [ObservableProperty] private string _signupMaskedEmail = string.Empty;
        /// <summary>
        /// Filled from the session user's email only while it is blank.
        /// </summary>
        [ObservableProperty] private string _joinEmail = string.Empty;
        [ObservableProperty] private string _joinPassword = string.Empty;

        /// <summary>
        /// Loads the legal texts, prefills the signup form, subscribes to status and session
        /// events, then applies the current status so the screen is filled before the first event
        /// arrives.
        /// </summary>
        public CloudSettingsViewModel()
        {
            Legal = CloudLegal.Load();
            PrefillSignup();

            // StatusChanged can be raised from a background sync loop, so ApplyStatus is posted to
            // the UI thread instead of being called directly.
            CloudSync.StatusChanged += status =>
                Dispatcher.UIThread.Post(() => ApplyStatus(status));

            // When the session picks up the cloud account (maybe a few seconds
            // after the login window opened), refresh the whole panel so the
            // Administration menu and the status show up without a restart.
            System.Action refreshUser = () => Dispatcher.UIThread.Post(() =>
            {
                // IsAdmin and CanUse are computed from the session and have no backing field, so
                // they must be raised by hand for the bindings to re-read them.
                OnPropertyChanged(nameof(IsAdmin));
                OnPropertyChanged(nameof(CanUse));
                // AbandonSignup runs first because it clears SignupCodeSent; otherwise
                // PrefillSignup would return early and keep the previous user's signup data.
                AbandonSignup();
                PrefillSignup();
                NotifySections();
            });
            // A new user and an update of the same user take the same refresh path.
            CurrentSession.UserChanged += _ => refreshUser();
            CurrentSession.UserUpdated += _ => refreshUser();

            ApplyStatus(CloudSync.Status);
        }

        /// <summary>
        /// Legal texts and their versions, loaded once; PairAsync, StartSignupAsync and
        /// ActivateAsync read them.
        /// </summary>
        public CloudLegal Legal { get; }

        /// <summary>True when the logged-in account manages the cloud. Non-admin see the status only.</summary>
        public bool IsAdmin => CurrentSession.CurrentUser?.IsAdmin ?? true;

        /// <summary>A demo must never touch the cloud.</summary>
        public bool IsFormation => Mon_Gestionnaire_Pro.Common.AppEnvironment.IsFormation;
        /// <summary>
        /// Gate checked by nearly every command: the account must manage the cloud and the app must
        /// not be in formation mode; with no logged-in user IsAdmin yields true, so only formation
        /// mode then blocks.
        /// </summary>
        public bool CanUse => IsAdmin && !IsFormation;

        /// <summary>Asks the View to confirm a destructive step.</summary>
        public Func<string, Task<bool>>? ConfirmAsync { get; set; }

        /// <summary>Shows a small message without disturbing the current screen.</summary>
        public Func<string, Task>? ShowMessageAsync { get; set; }

        /// <summary>Asks for the typed confirmation word before a destructive action.</summary>
        public Func<string, string, string, Task<string?>>? ConfirmWordAsync { get; set; }

        /// <summary>Opens the native Save dialog (CSV export).</summary>
        public Func<string, string, string, Task<string?>>? SaveFileDialogAsync { get; set; }

        /// <summary>Called once a cloud restore has replaced the local database.</summary>
        public Action? AfterRestore { get; set; }

        /// <summary>
        /// Read from the secret store once per binding; it has no change notification.
        /// </summary>
        public bool IsSecretStoreSupported => CloudSecretStore.Current.IsSupported;
        /// <summary>
        /// Filled by LoadBackupsAsync, newest first.
        /// </summary>
        public ObservableCollection<CloudBackupRow> CloudBackups { get; } = new();
        /// <summary>
        /// Filled after a restore with the operations the cloud holds beyond the restored backup.
        /// </summary>
        public ObservableCollection<CloudNewerEventRow> NewerEvents { get; } = new();

        /// <summary>
        /// Cleared after a restore succeeds; left as typed when the restore fails so the user can
        /// retry.
        /// </summary>
        [ObservableProperty] private string _restoreSecret = string.Empty;
        [ObservableProperty] private string _restoreSummary = string.Empty;
        /// <summary>
        /// Editable server address; RefreshInstallation fills it from the installation only while
        /// it is empty, so an unsaved edit survives status updates.
        /// </summary>
        [ObservableProperty] private string _serverUrl = string.Empty;
        [ObservableProperty] private string _diagnosticsText = string.Empty;

        /// <summary>
        /// Filled by LoadCloudDetailsAsync with paired devices first, then browser sessions.
        /// </summary>
        public ObservableCollection<LinkedComputerRow> LinkedComputers { get; } = new();
        /// <summary>
        /// Non-owner members followed by pending invitations; HasInvitedUsers is raised by hand
        /// after each refill.
        /// </summary>
        public ObservableCollection<InvitedUserRow> InvitedUsers { get; } = new();
        [ObservableProperty] private string _configurationText = "Pas encore publiée.";

        /// <summary>
        /// Computed from QueueWarning and raised by its change handler.
        /// </summary>
        public bool HasQueueWarning => !string.IsNullOrEmpty(QueueWarning);
        public bool HasClockWarning => !string.IsNullOrEmpty(ClockWarning);

        /// <summary>This device still has to be linked to a business (never paired, or access revoked).</summary>
        public bool NeedsLink => CanUse && (!IsPaired || IsRevoked);
        /// <summary>
        /// Invitation-code panel: the device needs a link and the user chose the invitation route.
        /// </summary>
        public bool ShowPairing => NeedsLink && UseInvitation;
        /// <summary>
        /// Activation panel: paired, sync not enabled, and access not revoked.
        /// </summary>
        public bool ShowActivation => CanUse && IsPaired && !IsSyncEnabled && !IsRevoked;
        /// <summary>
        /// Running panel: paired with sync enabled; this property does not read IsRevoked.
        /// </summary>
        public bool ShowRunning => CanUse && IsPaired && IsSyncEnabled;

        /// <summary>
        /// The section flags below are computed properties without backing fields, so views only
        /// re-read them when raised here; any new flag depending on IsPaired, IsSyncEnabled,
        /// IsRevoked, HasTenant or UseInvitation must be added to this list.
        /// </summary>
        private void NotifySections()
        {
            OnPropertyChanged(nameof(NeedsLink));
            OnPropertyChanged(nameof(ShowPairing));
            OnPropertyChanged(nameof(ShowJoin));
            OnPropertyChanged(nameof(ShowActivation));
            OnPropertyChanged(nameof(ShowRunning));
            OnPropertyChanged(nameof(ShowSignup));
            OnPropertyChanged(nameof(ShowInvitationLink));
            OnPropertyChanged(nameof(CanRefresh));
        }

        /// <summary>
        /// Maps a sync state to the hex colour of the status badge; every state not named, such as
        /// the unconfigured one, gets the same colour as the initial StatusColor.
        /// </summary>
        public static string ColorFor(CloudSyncState state)
        {
            return state switch
            {
                CloudSyncState.Connecte => "#16A34A",
                CloudSyncState.Synchronisation or CloudSyncState.EnAttente => "#F59E0B",
                CloudSyncState.Erreur or CloudSyncState.AccesRevoque => "#DC2626",
                _ => "#94A3B8"
            };
        }

        /// <summary>
        /// Copies one status snapshot into the display strings, then re-reads the installation,
        /// which can overwrite StatusTitle for an unpaired device.
        /// </summary>
        private void ApplyStatus(CloudStatus status)
        {
            StatusTitle = status.Title;
            StatusDetail = status.Detail;
            StatusColor = ColorFor(status.State);
            // Counts use N0 with the current culture; the size part is added only when
            // PendingBytes is positive, and 1536 bytes gives 1.5 which N0 rounds to "2 Ko", so 3
            // events and 1536 bytes show "3 événement(s) — 2 Ko".
            PendingText = $"{status.PendingCount:N0} événement(s){(status.PendingBytes > 0L ? $" — {status.PendingBytes / 1024d:N0} Ko" : string.Empty)}";
            // A null last-sync time means no sync has succeeded; otherwise the UTC time is shown
            // in local time.
            LastSyncText = status.LastSyncUtc == null
                ? "Jamais"
                : status.LastSyncUtc.Value.ToLocalTime().ToString("dd/MM/yyyy à HH:mm");
            QueueWarning = status.QueueWarning;
            ClockWarning = status.ClockWarning;
            RefreshInstallation();
        }

        /// <summary>
        /// Reads the CloudInstallation.Current snapshot and copies it into properties; it runs from
        /// ApplyStatus, from LoadAsync and in the finally of every RunAsync, so it must stay cheap
        /// and never throw.
        /// </summary>
        private void RefreshInstallation()
        {
            CloudInstallation installation = CloudInstallation.Current;
            IsPaired = installation.IsPaired;
            // Outside formation an unpaired device always shows the unconfigured title, whatever
            // title the status carried.
            if (!IsPaired && !IsFormation)
                StatusTitle = "Cloud non configuré";
            IsRevoked = installation.Revoked;
            TenantName = installation.TenantName ?? string.Empty;

            // Only "secondaire" and "lecture" are recognised, ignoring case; any other value, null
            // or empty included, is shown as the principal device.
            string role = string.Equals(installation.DeviceRole, "secondaire", StringComparison.OrdinalIgnoreCase)
                ? "poste secondaire"
                : string.Equals(installation.DeviceRole, "lecture", StringComparison.OrdinalIgnoreCase)
                    ? "poste en lecture seule"
                    : "poste principal";
            // The device code is appended with a separator only when it is not blank.
            string code = !string.IsNullOrWhiteSpace(installation.DeviceCode) ? " · " + installation.DeviceCode : string.Empty;

            // For DeviceName "Caisse 2", role "secondaire" and code "C2", DeviceDisplay is "Caisse
            // 2 (poste secondaire · C2)" and DeviceRoleText is "Poste secondaire · C2".
            DeviceDisplay = installation.IsPaired ? $"{installation.DeviceName} ({role}{code})" : string.Empty;
            DeviceNameText = installation.IsPaired ? (installation.DeviceName ?? string.Empty) : string.Empty;
            // role is always one of three non-empty labels, so taking its first character cannot
            // hit an empty string.
            DeviceRoleText = installation.IsPaired
                ? char.ToUpperInvariant(role[0]) + role.Substring(1) + code
                : string.Empty;

            // A tenant id in the app configuration or in the installation record counts; this flag
            // decides between the join panel and the signup panel.
            HasTenant = !string.IsNullOrWhiteSpace(AppConfig.CloudTenantId) || !string.IsNullOrWhiteSpace(installation.TenantId);
            // Keeps a non-empty typed address; only an empty field is reloaded from the
            // installation.
            ServerUrl = string.IsNullOrEmpty(ServerUrl) ? installation.ServerUrl : ServerUrl;
            BackupConfigured = CloudBackupService.IsConfigured;

            CloudBackupSettings backup = installation.Backup;
            // With a backup date the status defaults to "Réussie" when none is stored; without a
            // date only the exact status "Échec" produces the failure text, anything else shows
            // "Aucune".
            LastBackupText = backup.LastBackupAtUtc != null
                ? $"{backup.LastBackupAtUtc.Value.ToLocalTime():dd/MM/yyyy à HH:mm} ({backup.LastBackupStatus ?? "Réussie"})"
                : backup.LastBackupStatus == "Échec"
                    ? "Dernière tentative en échec"
                    : "Aucune";
            // A test date with LastRestoreTestOk false or null is shown as a failed test.
            LastTestText = backup.LastRestoreTestAtUtc != null
                ? $"{backup.LastRestoreTestAtUtc.Value.ToLocalTime():dd/MM/yyyy à HH:mm} — {(backup.LastRestoreTestOk == true ? "réussi" : "en échec")}"
                : "Aucun test";
            // Empty until terms were accepted on this installation; otherwise it states both
            // accepted versions and the local acceptance time.
            AcceptedTermsText = installation.AcceptedAtUtc != null
                ? $"Conditions {installation.AcceptedTermsVersion} et politique de confidentialité {installation.AcceptedPrivacyVersion} acceptées le {installation.AcceptedAtUtc.Value.ToLocalTime():dd/MM/yyyy à HH:mm}."
                : string.Empty;
        }

        /// <summary>
        /// Called when the screen opens: it refreshes the local view, may auto-register or
        /// auto-activate the device, reads whether sync is on, then refreshes diagnostics and
        /// linked details. It does not use RunAsync, so errors in the middle block are only logged
        /// and never shown as a Message.
        /// </summary>
        [RelayCommand]
        public async Task LoadAsync()
        {
            RefreshInstallation();
            PrefillSignup();
            try
            {
                // Automatic linking is only tried for an unpaired device with no recorded stop
                // time, so a user who stopped sync is not re-linked behind their back.
                if (CanUse && !IsPaired && CloudInstallation.Current.StoppedAtUtc == null)
                {
                    // With a tenant id configured, the screen only reports the last automatic
                    // pairing error; without one it tries to register and activate this device
                    // itself.
                    if (!string.IsNullOrWhiteSpace(AppConfig.CloudTenantId))
                    {
                        if (!string.IsNullOrWhiteSpace(CloudSync.LastAutoPairError))
                            Say("Ce poste n'est pas encore rattaché au Cloud : " + CloudSync.LastAutoPairError, true);
                    }
                    else
                    {
                        // The call runs off the UI thread; RefreshInstallation afterwards picks up
                        // any pairing it produced.
                        await Task.Run(() => CloudSync.TryAutoRegisterAndActivateAsync(null));
                        RefreshInstallation();
                    }
                }

                // A missing state row is treated the same as a disabled engine.
                CloudStateRow? state = await Task.Run(() => new CloudSyncEngine(CloudSync.DbFactory).GetStateAsync());
                // A paired device whose engine is off is activated automatically, unless a stop
                // was recorded or the app is in formation mode; the state is then read again to
                // reflect the activation.
                if (IsPaired && state?.Enabled != true
                    && CloudInstallation.Current.StoppedAtUtc == null && !IsFormation)
                {
                    await Task.Run(CloudSync.ActivateAsync);
                    state = await Task.Run(() => new CloudSyncEngine(CloudSync.DbFactory).GetStateAsync());
                }
                // Formation mode always reports sync as off, whatever the engine row says.
                IsSyncEnabled = state?.Enabled == true && !IsFormation;
                await Task.Run(CloudSync.RefreshStatusAsync);
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "CloudSettingsViewModel.LoadAsync");
            }
            RefreshDiagnostics();
            // This goes through RunAsync, so it is skipped if another command is still busy.
            await LoadCloudDetailsAsync();
        }

        /// <summary>
        /// Sets the message shown under the panel; error selects the error styling.
        /// </summary>
        private void Say(string text, bool error = false)
        {
            Message = text;
            MessageIsError = error;
        }

        /// <summary>
        /// Runs one command with the busy flag, an activity text and error handling. Validation
        /// failures are thrown as InvalidOperationException and land in the first catch as a
        /// readable error; CloudApiException shows its DisplayMessage; any other exception is
        /// logged and replaced by a generic message. The finally always clears the busy state and
        /// re-reads the installation, so the sections match reality even after a failure.
        /// </summary>
        private async Task RunAsync(string activity, Func<Task> work)
        {
            // Returning instead of queueing means a double click runs the command only once.
            if (IsBusy)
                return;
            IsBusy = true;
            Activity = activity;
            // The previous message is cleared before the work so an old success or error does not
            // sit next to the new activity.
            Message = string.Empty;
            try
            {
                await work();
            }
            catch (Exception ex) when (ex is CloudApiException || ex is CloudBackupException
                                       || ex is InvalidOperationException || ex is UnauthorizedAccessException
                                       || ex is IOException)
            {
                Say(ex is CloudApiException apiError ? apiError.DisplayMessage : ex.Message, true);
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "CloudSettingsViewModel");
                Say("Une erreur inattendue est survenue. Le détail technique est dans le journal du logiciel.", true);
            }
            finally
            {
                IsBusy = false;
                Activity = string.Empty;
                RefreshInstallation();
            }
        }

        /// <summary>
        /// Pairs this device with an invitation code. The checks run in order: usable, legal texts
        /// complete, terms accepted, code typed, device name typed; the first failing one becomes
        /// the error message.
        /// </summary>
        [RelayCommand]
        private Task PairAsync() => RunAsync("Connexion au cloud…", async () =>
        {
            if (!CanUse)
                return;
            // When the legal texts are incomplete, their TermsText is shown as the error instead
            // of a fixed message.
            if (!Legal.IsComplete)
                throw new InvalidOperationException(Legal.TermsText);
            if (!AcceptTerms)
                throw new InvalidOperationException("Lisez et acceptez les conditions du cloud et la politique de confidentialité pour continuer.");
            if (string.IsNullOrWhiteSpace(InvitationCode))
                throw new InvalidOperationException("Saisissez le code d'invitation remis par l'administrateur de la plateforme.");
            if (string.IsNullOrWhiteSpace(DeviceName))
                throw new InvalidOperationException("Donnez un nom à ce poste (ex. Caisse principale).");

            try
            {
                // The versions of the accepted terms and privacy texts are sent along with the
                // code and device name.
                var result = await Task.Run(() => CloudSync.PairAsync(InvitationCode, DeviceName, Legal.TermsVersion, Legal.PrivacyVersion));
                // The code is cleared only after a successful pairing; on failure it stays for a
                // retry.
                InvitationCode = string.Empty;
                Say("Poste connecté à la boutique « " + result.TenantName + " ». Activez maintenant la synchronisation de cette base, ou restaurez une sauvegarde cloud s'il s'agit d'un nouveau poste.");
            }
            catch (CloudApiException ex) when (ex.Code == "POSTE_PRINCIPAL_EXISTANT")
            {
                // A primary-device conflict is rethrown with a localized explanation appended, so
                // RunAsync shows both parts through DisplayMessage.
                throw new CloudApiException(
                    ex.DisplayMessage + "\n\n" + LocalizationService.Instance.Get("CloudError.Client_Remplacement_de_poste"),
                    0, null, null, false, null);
            }
        });

        /// <summary>
        /// Asks for confirmation with the data notice when the view supplied ConfirmAsync; without
        /// that delegate activation proceeds without asking.
        /// </summary>
        [RelayCommand]
        private Task ActivateAsync() => RunAsync("Activation de la synchronisation…", async () =>
        {
            if (!CanUse)
                return;
            if (ConfirmAsync != null && !await ConfirmAsync("Activer la synchronisation avec le cloud ?\n\n" + Legal.DataNotice))
                return;

            await Task.Run(CloudSync.ActivateAsync);
            // Set only after activation returns; an exception skips it and leaves sync shown as
            // off.
            IsSyncEnabled = true;
            Say("Synchronisation activée : la situation actuelle (ligne de base et indicateurs) part en arrière-plan. Aucune vente n'attend le réseau.");
        });

        /// <summary>
        /// Stops sending after confirmation; local data stays untouched and IsSyncEnabled turns
        /// false only if the stop call succeeds.
        /// </summary>
        [RelayCommand]
        private Task StopAsync() => RunAsync("Arrêt de la synchronisation…", async () =>
        {
            if (!CanUse)
                return;
            if (ConfirmAsync != null && !await ConfirmAsync(
                    "Arrêter la synchronisation avec le cloud ?\n\nL'envoi s'arrête ; les données de ce poste restent intactes et le logiciel continue de fonctionner normalement.\n\nLes données déjà envoyées restent dans le cloud : pour les faire supprimer, adressez une demande à l'administrateur de la plateforme (suppression sous 30 jours)."))
                return;

            await Task.Run(CloudSync.StopSyncAsync);
            IsSyncEnabled = false;
            Say("Synchronisation arrêtée. Pour supprimer les données du cloud, contactez l'administrateur de la plateforme.");
        });

        /// <summary>
        /// Wakes the sync loop without waiting for the exchange itself, then refreshes the status
        /// once.
        /// </summary>
        [RelayCommand]
        private Task SyncNowAsync() => RunAsync("Synchronisation…", async () =>
        {
            if (!CanUse || !IsSyncEnabled)
                return;
            CloudSync.Wake();
            await Task.Run(CloudSync.RefreshStatusAsync);
            Say("Synchronisation lancée : les opérations en attente partent et celles des autres postes arrivent.");
        });

        /// <summary>
        /// Not wrapped in RunAsync, so it runs even while another command is busy; it only queues a
        /// full recalculation in the background.
        /// </summary>
        [RelayCommand]
        private void RefreshAll()
        {
            if (!CanUse || !IsSyncEnabled)
                return;
            CloudSync.RequestFullRefresh();
            Say("Tous les indicateurs vont être recalculés et envoyés en arrière-plan.");
        }

        // ---------------- Sauvegarde cloud ----------------

        public string BackupSummary => !BackupConfigured
            ? LocalizationService.Instance.Get(IsPaired ? "Settings.Backup_CloudOff" : "Settings.Backup_CloudNotLinked")
            : LastBackupText;

        /// <summary>
        /// Validates the passphrase pair, builds the key draft off the UI thread, then shows the
        /// recovery key for the user to copy; ValidatePassphrase returns an error text or null.
        /// </summary>
        [RelayCommand]
        private Task PrepareBackupAsync() => RunAsync("Préparation des clés de chiffrement…", async () =>
        {
            if (!CanUse)
                return;
            string? error = CloudBackupService.ValidatePassphrase(Passphrase, PassphraseConfirm);
            if (error != null)
                throw new InvalidOperationException(error);

            // The passphrase is read into a local before the background call, so the worker thread
            // never reads the bound property.
            string passphrase = Passphrase;
            _draft = await Task.Run(() => CloudBackupService.Prepare(passphrase));
            // The typed copy and the loss acknowledgment are reset so values from an earlier
            // attempt cannot confirm the new key.
            Passphrase = PassphraseConfirm = string.Empty;
            RecoveryKey = _draft.RecoveryKey;
            RecoveryKeyTyped = string.Empty;
            AcknowledgeLoss = false;
            ShowRecoveryKey = true;
        });

        /// <summary>
        /// Second backup step: needs a draft, the loss acknowledgment and an exact retyped key
        /// before committing.
        /// </summary>
        [RelayCommand]
        private Task ConfirmBackupAsync() => RunAsync("Activation de la sauvegarde cloud…", async () =>
        {
            if (_draft == null)
                return;
            if (!AcknowledgeLoss)
                throw new InvalidOperationException("Cochez la case confirmant que vous avez compris le risque de perte définitive.");
            if (!_draft.Matches(RecoveryKeyTyped))
                throw new InvalidOperationException("La clé recopiée ne correspond pas à la clé de récupération affichée. Vérifiez chaque groupe de 4 caractères.");

            // The draft is captured before the background commit; the field is cleared only after
            // the commit returns, so a failed commit keeps it for a retry.
            var draft = _draft;
            await Task.Run(() => CloudBackupService.Commit(draft));
            _draft = null;
            RecoveryKey = RecoveryKeyTyped = string.Empty;
            ShowRecoveryKey = false;
            Say("Sauvegarde cloud activée : une sauvegarde chiffrée partira chaque jour et avant chaque mise à jour du logiciel.");
            // Wakes the sync loop once the backup settings are committed.
            CloudSync.Wake();
        });

        /// <summary>
        /// Drops the draft and both key fields; nothing was committed, so no backup is configured.
        /// </summary>
        [RelayCommand]
        private void CancelBackupSetup()
        {
            _draft = null;
            RecoveryKey = RecoveryKeyTyped = string.Empty;
            ShowRecoveryKey = false;
        }

        /// <summary>
        /// Sends a backup at once; each progress text replaces Activity, and Progress created here
        /// posts its callbacks to the UI context.
        /// </summary>
        [RelayCommand]
        private Task BackupNowAsync() => RunAsync("Sauvegarde cloud en cours…", async () =>
        {
            if (!CanUse || !BackupConfigured)
                return;

            Progress<string> progress = new(p => Activity = p);
            await Task.Run(async () =>
            {
                // A fresh client is created per call and disposed when the background lambda ends.
                using var api = CloudSync.CreateClient();
                await CloudBackupService.BackupNowAsync(CloudSync.DbFactory, api, new CloudSyncEngine(CloudSync.DbFactory), "manuelle", progress);
            });
            Say("Sauvegarde chiffrée envoyée et vérifiée par le serveur (empreinte SHA-256 identique).");
        });

        /// <summary>
        /// Runs a restore test; its result message is shown, marked as an error when Success is
        /// false.
        /// </summary>
        [RelayCommand]
        private Task TestRestoreAsync() => RunAsync("Test de la restauration cloud…", async () =>
        {
            if (!CanUse)
                return;

            Progress<string> progress = new(p => Activity = p);
            var result = await Task.Run(async () =>
            {
                using var api = CloudSync.CreateClient();
                return await CloudBackupService.TestRestoreAsync(api, CloudSync.DbFactory, null, false, progress);
            });
            Say(result.Message, !result.Success);
        });

        /// <summary>
        /// Lists the cloud backups of this business, newest first, and preselects the newest.
        /// </summary>
        [RelayCommand]
        private Task LoadBackupsAsync() => RunAsync("Liste des sauvegardes du cloud…", async () =>
        {
            if (!CanUse || !IsPaired)
                return;

            var backups = await Task.Run(async () =>
            {
                using var api = CloudSync.CreateClient();
                return await api.ListBackupsAsync();
            });

            CloudBackups.Clear();
            foreach (var info in backups.OrderByDescending(b => b.CreatedAt))
                CloudBackups.Add(new CloudBackupRow(info));
            // SelectedBackup is null when the list is empty, which makes RestoreAsync return
            // without doing anything.
            SelectedBackup = CloudBackups.FirstOrDefault();
            if (CloudBackups.Count == 0)
                Say("Aucune sauvegarde dans le cloud pour cette boutique.");
        });

        /// <summary>
        /// Replaces the local database with the selected backup. It needs a selection and a secret,
        /// then the typed word when the view provides ConfirmWordAsync; afterwards it lists newer
        /// cloud operations, restarts sync and calls AfterRestore.
        /// </summary>
        [RelayCommand]
        private Task RestoreAsync() => RunAsync("Restauration depuis le cloud…", async () =>
        {
            if (!CanUse || SelectedBackup == null)
                return;
            if (string.IsNullOrWhiteSpace(RestoreSecret))
                throw new InvalidOperationException(UseRecoveryKey ? "Saisissez la clé de récupération." : "Saisissez la phrase secrète de la sauvegarde.");

            CloudBackupInfo backup = SelectedBackup.Info;
            // A cancelled prompt returns null and any word other than RESTAURER, compared ignoring
            // case, aborts silently; without the delegate there is no prompt.
            if (ConfirmWordAsync != null)
            {
                string? typed = await ConfirmWordAsync(
                    "Restaurer depuis le cloud",
                    $"La base de ce poste va être REMPLACÉE par la sauvegarde cloud du {backup.CreatedAt.ToLocalTime():dd/MM/yyyy à HH:mm}.\n\n"
                        + "Une sauvegarde locale « AvantRestauration » de la base actuelle est faite d'abord. Ce poste devient le poste principal de la boutique.\n\nPour confirmer, tapez le mot « RESTAURER » :",
                    "RESTAURER");
                if (!string.Equals(typed, "RESTAURER", StringComparison.OrdinalIgnoreCase))
                    return;
            }

            // Secret and mode are copied into locals so the background lambda does not read bound
            // properties.
            string secret = RestoreSecret;
            bool recovery = UseRecoveryKey;
            Progress<string> progress = new(p => Activity = p);
            var outcome = await Task.Run(async () =>
            {
                using var api = CloudSync.CreateClient();
                return await CloudBackupService.RestoreFromCloudAsync(api, backup, secret, recovery, progress);
            });

            // The secret is cleared only after a successful restore; if the restore throws it
            // remains for a retry.
            RestoreSecret = string.Empty;
            _lastRestore = outcome;
            NewerEvents.Clear();
            foreach (var newer in outcome.NewerEvents)
                NewerEvents.Add(new CloudNewerEventRow(newer));
            HasNewerEvents = NewerEvents.Count > 0;

            // The summary counts the newer operations and adds a truncation note when the outcome
            // was cut; with none it says the cloud knows nothing newer.
            RestoreSummary = NewerEvents.Count != 0
                ? $"Base restaurée depuis la sauvegarde du {backup.CreatedAt.ToLocalTime():dd/MM/yyyy à HH:mm}. Le cloud connaît {NewerEvents.Count} opération(s) plus récente(s) {(outcome.Truncated ? "(liste tronquée) " : string.Empty)}: elles ne sont PAS dans la base restaurée. Ressaisissez-les si nécessaire (liste ci-dessous, exportable)."
                : $"Base restaurée depuis la sauvegarde du {backup.CreatedAt.ToLocalTime():dd/MM/yyyy à HH:mm}. Le cloud ne connaît aucune opération plus récente.";

            // Sync is marked on and restarted, then AfterRestore lets the host react to the
            // replaced database.
            IsSyncEnabled = true;
            CloudSync.Start();
            AfterRestore?.Invoke();
            Say("Restauration terminée. La synchronisation repart sur une nouvelle ligne de base.");
        });

        /// <summary>
        /// Writes the newer events of the last restore to a CSV chosen in the Save dialog; it runs
        /// outside RunAsync, and only IO and access errors are caught and shown.
        /// </summary>
        [RelayCommand]
        private async Task ExportNewerEventsAsync()
        {
            if (_lastRestore == null || SaveFileDialogAsync == null)
                return;

            string? path = await SaveFileDialogAsync(
                "Exporter les opérations plus récentes",
                $"operations-plus-recentes-{DateTime.Now:yyyyMMdd-HHmm}.csv",
                "Fichier CSV");
            if (string.IsNullOrWhiteSpace(path))
                return;

            try
            {
                // UTF8Encoding(true) writes a byte order mark at the start of the file.
                await File.WriteAllTextAsync(path, CloudBackupService.ToCsv(_lastRestore), new UTF8Encoding(true));
                Say("Liste exportée : " + Path.GetFileName(path));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Say(ex.Message, true);
            }
        }

        // ---------------- Serveur ----------------

        [RelayCommand]
        private async Task SaveServerUrlAsync()
        {
            // Validates the address, normalises it without a final slash so both spellings compare
            // equal, and does nothing when it matches the stored one; a paired device asks for
            // confirmation first. Validation failures arrive as CloudApiException and are shown.
            if (!CanUse)
                return;
            try
            {
                Uri uri = CloudApiClient.ValidateBaseUrl(ServerUrl);
                string value = uri.ToString().TrimEnd('/');
                if (value == CloudInstallation.Current.ServerUrl)
                    return;

                if (IsPaired && ConfirmAsync != null
                    && !await ConfirmAsync("Ce poste est connecté à un serveur. Changer l'adresse demandera un nouvel appairage sur le nouveau serveur. Continuer ?"))
                    return;

                // Only the address is saved; the existing pairing is not cleared here.
                CloudInstallation.Update(i => i.ServerUrl = value);
                ServerUrl = value;
                Say("Adresse du serveur enregistrée.");
            }
            catch (CloudApiException ex)
            {
                Say(ex.DisplayMessage, true);
            }
        }

        /// <summary>
        /// Only fills the edit field with the default address; nothing is stored until
        /// SaveServerUrlAsync runs.
        /// </summary>
        [RelayCommand]
        private void ResetServerUrl()
        {
            ServerUrl = "https://cloud.example";
        }

        /// <summary>
        /// Raised by hand after the invited users list is refilled, because the collection count
        /// has no change notification of its own.
        /// </summary>
        public bool HasInvitedUsers => InvitedUsers.Count > 0;

        /// <summary>
        /// Published time and version when available, otherwise a note that publication waits for
        /// the next sync pass.
        /// </summary>
        private void RefreshConfigurationText()
        {
            CloudInstallation installation = CloudInstallation.Current;
            ConfigurationText = installation.ConfigurationPublishedAtUtc == null
                ? "Configuration pas encore publiée : elle part au prochain passage de la synchronisation."
                : $"Configuration publiée le {installation.ConfigurationPublishedAtUtc.Value.ToLocalTime():dd/MM/yyyy à HH:mm} (version {installation.ConfigurationVersion}).";
        }

        /// <summary>
        /// Refreshes the configuration text even when the device cannot use the cloud, then for a
        /// paired, unrevoked device syncs members and lists linked computers in one background
        /// call. Owners are left out of the invited list and local pending invitations are appended
        /// after the members.
        /// </summary>
        [RelayCommand]
        public Task LoadCloudDetailsAsync() => RunAsync("Lecture des utilisateurs et ordinateurs liés…", async () =>
        {
            RefreshConfigurationText();
            if (!CanUse || !IsPaired || IsRevoked)
                return;

            var (members, devices) = await Task.Run(async () =>
            {
                using var api = CloudSync.CreateClient();
                var m = await CloudMembersService.SyncAsync(api, () => new AppDbContext());
                var d = await api.ListComputersAsync();
                return (m, d);
            });

            InvitedUsers.Clear();
            // Members are sorted by email; pending invitations are added after them in their
            // stored order.
            foreach (var member in members
                .Where(m => m.Role != "Proprietaire")
                .OrderBy(m => m.Email))
            {
                InvitedUsers.Add(new InvitedUserRow(
                    member.Email,
                    RoleLabel(member.Role),
                    CloudMembersService.Label(member.Status)));
            }
            foreach (var pending in CloudInstallation.Current.PendingInvitations)
            {
                InvitedUsers.Add(new InvitedUserRow(
                    pending.Email,
                    RoleLabel(pending.Role),
                    CloudMembersService.Label("attente")));
            }
            OnPropertyChanged(nameof(HasInvitedUsers));

            LinkedComputers.Clear();
            foreach (var device in devices.Devices)
            {
                // Here any role other than principal or secondaire is labelled read-only.
                string kind = string.Equals(device.Role, "principal", StringComparison.OrdinalIgnoreCase)
                    ? "poste principal"
                    : string.Equals(device.Role, "secondaire", StringComparison.OrdinalIgnoreCase)
                        ? "poste secondaire"
                        : "poste en lecture seule";
                string badge = string.Equals(device.Role, "principal", StringComparison.OrdinalIgnoreCase)
                    ? "Principal"
                    : string.Equals(device.Role, "secondaire", StringComparison.OrdinalIgnoreCase)
                        ? "Secondaire"
                        : "Lecture seule";

                // Revocation is offered only for an active device other than this one; this device
                // gets a suffix in its title.
                LinkedComputers.Add(new LinkedComputerRow(
                    device.Id, false,
                    device.Name + " — " + kind + (device.Id == CloudInstallation.Current.DeviceId ? " (ce poste)" : string.Empty),
                    "Dernière activité : " + When(device.LastSyncAt)
                        + " · version " + (device.SoftwareVersion ?? "inconnue"),
                    device.IsActive && device.Id != CloudInstallation.Current.DeviceId,
                    device.Name, badge, device.Id == CloudInstallation.Current.DeviceId, device.IsActive));
            }

            // Browser sessions are appended after devices and can always be disconnected.
            foreach (var session in devices.Sessions)
            {
                LinkedComputers.Add(new LinkedComputerRow(
                    session.Id, true,
                    session.DeviceName + " — consultation de " + session.Email,
                    session.Email + " (" + RoleLabel(session.Role) + ") · "
                        + "dernière activité : " + When(session.LastSeenAt)
                        + (session.RememberDevice ? " · appareil mémorisé" : string.Empty),
                    true,
                    session.DeviceName, "Consultation", false, true));
            }
        });

        /// <summary>
        /// The owner role gets its accented label, null or empty becomes a dash, and any other role
        /// is shown unchanged.
        /// </summary>
        private static string RoleLabel(string role)
        {
            return role switch
            {
                "Proprietaire" => "Propriétaire",
                "" or null => "—",
                _ => role
            };
        }

        /// <summary>
        /// The value is treated as UTC whatever its Kind, then shown in local time; null gives
        /// "jamais".
        /// </summary>
        private static string When(DateTime? utc)
        {
            if (utc == null)
                return "jamais";
            DateTime value = DateTime.SpecifyKind(utc.Value, DateTimeKind.Utc);
            value = value.ToLocalTime();
            return value.ToString("dd/MM/yyyy HH:mm");
        }

        /// <summary>
        /// Publishes the configuration with force set, then shows the refreshed configuration text
        /// as the message.
        /// </summary>
        [RelayCommand]
        private Task PublishConfigurationAsync() => RunAsync("Publication de la configuration…", async () =>
        {
            if (!CanUse || !IsPaired)
                return;

            await Task.Run(async () =>
            {
                using var api = CloudSync.CreateClient();
                await CloudConfigurationService.PublishIfChangedAsync(CloudSync.DbFactory, api, force: true);
            });
            RefreshConfigurationText();
            Say(ConfigurationText);
        });

        /// <summary>
        /// Asks the server to revoke a device or end a session after confirmation, logs it to the
        /// audit trail and removes the row locally without reloading the list.
        /// </summary>
        [RelayCommand]
        private Task RevokeComputerAsync(LinkedComputerRow row) => RunAsync("Révocation de l'ordinateur…", async () =>
        {
            if (row == null || !row.CanRevoke)
                return;

            string question = row.IsSession
                ? "Déconnecter « " + row.Title + " » ? La personne devra se reconnecter sur cet ordinateur."
                : "Révoquer « " + row.Title + " » ? Ce poste ne pourra plus rien envoyer au cloud ; il faudra un nouvel appairage.";

            if (ConfirmAsync != null && !await ConfirmAsync(question))
                return;

            await Task.Run(async () =>
            {
                using var api = CloudSync.CreateClient();
                await api.RevokeComputerAsync(row.Id, row.IsSession);
            });

            AuditService.Log("Securite", "CLOUD_ORDINATEUR_REVOQUE", "Ordinateur lié retiré : " + row.Title);
            LinkedComputers.Remove(row);
            Say("Ordinateur retiré de la boutique.");
        });

        // ---------------- États ----------------

        /// <summary>Signup of a new business from this device: only for the owner, never for the sales demo.</summary>
        public bool ShowSignup => CanUse && !IsPaired && !HasTenant && !UseInvitation;

        /// <summary>Signup when the business already exists: enter its login once.</summary>
        public bool ShowJoin => NeedsLink && HasTenant && !UseInvitation;

        /// <summary>Offers an invitation or join link when this device is not paired yet.</summary>
        public bool ShowInvitationLink => NeedsLink;

        /// <summary>The main spinner refresh only has something to refresh when there is a Cloud link.</summary>
        public bool CanRefresh => CanUse && IsPaired;

        /// <summary>
        /// Defaults written by the last PrefillSignup; a field still equal to its old default is
        /// treated as untouched. Before the first call every member is null, so comparisons use an
        /// empty string.
        /// </summary>
        private (string Company, string Legal, string City, string Phone, string Email, string Owner) _signupDefaults;

        /// <summary>Prefills the signup fields from the local company settings and the logged-in account.</summary>
        private void PrefillSignup()
        {
            if (SignupCodeSent)
                return; // never overwrite what was typed during an ongoing signup

            // The manager defaults to the session user's name, or to the company name when that is
            // blank.
            string managerDefault = !string.IsNullOrWhiteSpace(CurrentSession.CurrentUser?.Nom)
                ? CurrentSession.CurrentUser!.Nom
                : AppConfig.CompanyName;
            string legalDefault = !string.IsNullOrWhiteSpace(AppConfig.FormeJuridique) ? AppConfig.FormeJuridique : "SARL";
            // The city default is taken from the company address setting.
            string cityDefault = !string.IsNullOrWhiteSpace(AppConfig.Adresse) ? AppConfig.Adresse : "Abidjan";
            string emailDefault = !string.IsNullOrWhiteSpace(AppConfig.Email)
                ? AppConfig.Email
                : CurrentSession.CurrentUser?.Email ?? string.Empty;

            // If the user already changed a field themselves, keep their value.
            if (SignupCompanyName == (_signupDefaults.Company ?? string.Empty))
                SignupCompanyName = AppConfig.CompanyName;
            // Legal form and city are also refilled when blank; company, phone, email and manager
            // only when they still equal their previous default. On the first call
            // SignupCompanyName is empty and equals the null default read as empty, so it receives
            // the company name.
            if (SignupLegalForm == (_signupDefaults.Legal ?? string.Empty) || string.IsNullOrWhiteSpace(SignupLegalForm))
                SignupLegalForm = legalDefault;
            if (SignupCity == (_signupDefaults.City ?? string.Empty) || string.IsNullOrWhiteSpace(SignupCity))
                SignupCity = cityDefault;
            if (SignupPhoneNumber == (_signupDefaults.Phone ?? string.Empty))
                SignupPhoneNumber = AppConfig.Telephone;
            if (SignupEmail == (_signupDefaults.Email ?? string.Empty))
                SignupEmail = emailDefault;
            if (SignupManagerName == (_signupDefaults.Owner ?? string.Empty))
                SignupManagerName = managerDefault;
            // The device name only gets its default back when blank.
            if (string.IsNullOrWhiteSpace(SignupDeviceName))
                SignupDeviceName = "Caisse principale";

            if (string.IsNullOrWhiteSpace(JoinEmail))
                JoinEmail = CurrentSession.CurrentUser?.Email ?? string.Empty;

            // Stored last so the next call can tell untouched fields from edited ones.
            _signupDefaults = (AppConfig.CompanyName, legalDefault, cityDefault, AppConfig.Telephone, emailDefault, managerDefault);
        }

        /// <summary>Silent first-contact signup: creates the cloud account from the logged-in admin account, assigns this PC as the principal device, and starts sync if needed.</summary>
        [RelayCommand]
        private Task AutoSignupAsync() => RunAsync("Activation automatique du cloud…", async () =>
        {
            // Only runs while the signup panel is shown.
            if (!ShowSignup)
                return;

            try
            {
            // The two passwords are compared only when at least one was typed; both empty is
            // allowed when a stored hash exists.
            if (SignupPassword.Length > 0 || SignupPasswordConfirm.Length > 0)
            {
                if (SignupPassword != SignupPasswordConfirm)
                    throw new InvalidOperationException("Les deux mots de passe ne correspondent pas.");
            }

            // Without a hash on the session user, the first active administrator, or else the
            // first active user, is read from the database in the background.
            string? passwordHash = CurrentSession.CurrentUser?.MotDePasseHash;
            if (string.IsNullOrWhiteSpace(passwordHash))
            {
                // Use the owner account already unlocked in this session.
                await Task.Run(() =>
                {
                    using var context = CloudSync.DbFactory();
                    var admin = context.Users.FirstOrDefault(u => u.Role == "Administrateur" && u.Actif)
                                ?? context.Users.FirstOrDefault(u => u.Actif);
                    passwordHash = admin?.MotDePasseHash;
                });
            }

            // Either a typed password or a stored hash is required.
            if (string.IsNullOrWhiteSpace(SignupPassword) && string.IsNullOrWhiteSpace(passwordHash))
                throw new InvalidOperationException("Saisissez le mot de passe du compte propriétaire.");

            var installation = CloudInstallation.Current;
            // When the legal texts are incomplete, fixed version strings are sent instead of the
            // loaded ones.
            string termsVersion = Legal.IsComplete ? Legal.TermsVersion : "2026-11";
            string privacyVersion = Legal.IsComplete ? Legal.PrivacyVersion : "2026-11";
            // Each field falls back to a configuration value or a fixed text when blank, so the
            // request never carries an empty company name, city, phone or device name.
            string companyName = !string.IsNullOrWhiteSpace(SignupCompanyName)
                ? SignupCompanyName.Trim()
                : (!string.IsNullOrWhiteSpace(AppConfig.CompanyName) ? AppConfig.CompanyName.Trim() : "Mon Entreprise");
            string legalForm = !string.IsNullOrWhiteSpace(SignupLegalForm) ? SignupLegalForm.Trim() : "SARL";
            string country = !string.IsNullOrWhiteSpace(SignupCountry) ? SignupCountry.Trim() : "Côte d'Ivoire";
            string city = !string.IsNullOrWhiteSpace(SignupCity) ? SignupCity.Trim() : "Abidjan";
            string managerName = !string.IsNullOrWhiteSpace(SignupManagerName) ? SignupManagerName.Trim() : companyName;
            string phone = !string.IsNullOrWhiteSpace(SignupPhoneNumber) ? SignupPhoneNumber.Trim() : "00000000";
            string email = !string.IsNullOrWhiteSpace(SignupEmail) ? SignupEmail.Trim() : CurrentSession.CurrentUser?.Email ?? AppConfig.Email;
            string device = !string.IsNullOrWhiteSpace(SignupDeviceName) ? SignupDeviceName.Trim() : "Caisse principale";
            // An empty password is sent as null rather than as an empty string.
            string? pwd = string.IsNullOrWhiteSpace(SignupPassword) ? null : SignupPassword;

            // Si un identifiant cloud existe déjà, d'abord pairing/bootstrap via login (pas de création automatique).
            if (!string.IsNullOrWhiteSpace(AppConfig.CloudTenantId) && !string.IsNullOrWhiteSpace(pwd))
            {
                // With a tenant id and a typed password, login pairing is tried first; the login
                // email prefers the session user's email over the signup email.
                string? loginEmail = !string.IsNullOrWhiteSpace(CurrentSession.CurrentUser?.Email) ? CurrentSession.CurrentUser!.Email : email;
                // A successful pairing ends the command; a returned error is shown; otherwise
                // execution falls through to creating the account.
                var result = await Task.Run(() => CloudSync.EnsurePairedAndBootstrapAtLoginAsync(loginEmail!, pwd, AppConfig.CloudTenantId, activateIfPossible: true));
                if (result.Paired)
                {
                    IsSyncEnabled = true;
                    AbandonSignup();
                    Say("Ce poste est maintenant rattaché à « " + (CloudInstallation.Current.TenantName ?? companyName) + " » et la synchronisation Cloud est active.");
                    return;
                }
                if (!string.IsNullOrWhiteSpace(result.ErrorMessage))
                    throw new InvalidOperationException(result.ErrorMessage);
            }

            // The request carries both the typed password, possibly null, and the stored hash,
            // along with the company details from the configuration.
            var request = new CloudAutoSignupRequest(
                    companyName, legalForm, country, city,
                    managerName, phone, email, device,
                    installation.InstallationId, AppConfig.AppVersion,
                    termsVersion, privacyVersion, pwd, passwordHash,
                    AppConfig.Currency, AppConfig.Adresse, AppConfig.Rccm, AppConfig.Ncc);

            var result2 = await Task.Run(() => CloudSync.AutoSignupAsync(request));
            IsSyncEnabled = true;
            AbandonSignup();
            Say("Le cloud est activé pour « " + result2.TenantName + " ». Ce poste est le poste principal et la synchronisation a démarré automatiquement.");
            }
            finally
            {
                // The passwords are cleared whether the signup succeeded or threw.
                SignupPassword = SignupPasswordConfirm = string.Empty;
            }
        });

        /// <summary>First pairing of a POS on a business that already exists: admin login + device name.</summary>
        [RelayCommand]
        private Task JoinAsync() => RunAsync("Rattachement de ce poste…", async () =>
        {
            // Joins an existing business with its cloud login; the password field is cleared in
            // the finally on every path.
            try
            {
                if (!ShowJoin)
                    return;
                if (string.IsNullOrWhiteSpace(JoinEmail) || JoinPassword.Length == 0)
                    throw new InvalidOperationException("Saisissez l'email et le mot de passe du compte cloud de l'entreprise.");

                // Persist the chosen device name up front so the server sees it
                // when it assigns the desktop role; the pairing happens inside the
                // same call as sync activation.
                if (!string.IsNullOrWhiteSpace(DeviceName) && !CloudInstallation.Current.IsPaired)
                    CloudInstallation.Update(i => i.DeviceName = DeviceName.Trim());

                // Progress messages from the pairing call are relayed through IProgress so they
                // reach Activity on the UI context.
                Progress<string> progress = new(p => Activity = p);
                string email = JoinEmail.Trim();
                string password = JoinPassword;
                // A blank configured tenant id is sent as null.
                string? tenant = string.IsNullOrWhiteSpace(AppConfig.CloudTenantId) ? null : AppConfig.CloudTenantId;

                var result = await Task.Run(() => CloudSync.EnsurePairedAndBootstrapAtLoginAsync(
                    email, password, tenant, activateIfPossible: true,
                    onProgress: message => ((IProgress<string>)progress).Report(message)));

                // A failed pairing becomes an error, with a default text when the server gave
                // none.
                if (!result.Paired)
                    throw new InvalidOperationException(result.ErrorMessage ?? "Le rattachement de ce poste a échoué.");

                IsSyncEnabled = true;
                Say("Ce poste est rattaché à « " + (CloudInstallation.Current.TenantName ?? AppConfig.CompanyName) + " » et la synchronisation est active.");
            }
            finally
            {
                JoinPassword = string.Empty;
            }
        });

        /// <summary>Step 1: send the signup code to the owner's email.</summary>
        [RelayCommand]
        private Task StartSignupAsync() => RunAsync("Envoi du code d'inscription…", async () =>
        {
            // Step one checks the panel, legal texts, acceptance and passwords before sending; the
            // request uses the fields as typed, without the trimming or fallbacks of the automatic
            // signup.
            if (!ShowSignup)
                return;
            if (!Legal.IsComplete)
                throw new InvalidOperationException(Legal.TermsText);
            if (!SignupAcceptTerms)
                throw new InvalidOperationException("Lisez et acceptez les conditions du cloud et la politique de confidentialité pour continuer.");
            CheckSignupPasswords();

            var installation = CloudInstallation.Current;
            var request = new CloudSignupRequest(
                SignupCompanyName, SignupLegalForm, SignupCountry, SignupCity,
                SignupManagerName, SignupPhoneNumber, SignupEmail, SignupDeviceName,
                installation.InstallationId, AppConfig.AppVersion,
                Legal.TermsVersion, Legal.PrivacyVersion);

            await SendSignupCodeAsync(request);
        });

        /// <summary>
        /// The password must be non-empty and equal to its confirmation; it is checked again at
        /// confirmation.
        /// </summary>
        private void CheckSignupPasswords()
        {
            if (string.IsNullOrEmpty(SignupPassword))
                throw new InvalidOperationException("Saisissez le mot de passe du compte propriétaire.");
            if (SignupPassword != SignupPasswordConfirm)
                throw new InvalidOperationException("Les deux mots de passe ne correspondent pas.");
        }

        /// <summary>
        /// Reads the server address before the call and stores request, challenge and address only
        /// once the code was sent, so a failed send leaves the earlier state intact.
        /// </summary>
        private async Task SendSignupCodeAsync(CloudSignupRequest request)
        {
            string server = CloudInstallation.Current.ServerUrl;
            var challenge = await Task.Run(() => CloudSync.StartSignupAsync(request));
            _signupRequest = request;
            _signupChallengeId = challenge.ChallengeId;
            _signupServerUrl = server;
            SignupCode = string.Empty;
            SignupMaskedEmail = challenge.MaskedEmail;
            SignupCodeSent = true;
            // Integer division: 600 seconds shows 10 minutes, 90 seconds shows 1.
            Say($"Un code a été envoyé à {challenge.MaskedEmail}. Il est valable {challenge.ExpiresInSeconds / 60} minutes.");
        }

        /// <summary>
        /// Sends the stored request again and gets a fresh challenge, after checking that the
        /// server address did not change.
        /// </summary>
        [RelayCommand]
        private Task ResendSignupCodeAsync() => RunAsync("Renvoi du code d'inscription…", async () =>
        {
            if (!ShowSignup || this._signupRequest == null)
                return;
            EnsureSignupServer();
            await SendSignupCodeAsync(this._signupRequest);
        });

        /// <summary>Step 2: the typed code activates the server account; sync starts.</summary>
        [RelayCommand]
        private Task ConfirmSignupAsync() => RunAsync("Activation du cloud…", async () =>
        {
            // Confirms the code on the same server, creates the account with the typed password,
            // activates sync and clears the signup state; the passwords are cleared in the finally
            // on every path.
            try
            {
                if (!ShowSignup || this._signupRequest == null || this._signupChallengeId == null)
                    return;
                EnsureSignupServer();
                CheckSignupPasswords();
                var request = this._signupRequest;
                string challengeId = this._signupChallengeId;
                string code = SignupCode;
                string password = SignupPassword;
                var result = await Task.Run(() => CloudSync.ConfirmSignupAsync(request, challengeId, code, password));
                // Activation runs after the confirmation returns, so a rejected code never
                // activates sync.
                await Task.Run(CloudSync.ActivateAsync);
                IsSyncEnabled = true;
                AbandonSignup();
                Say("Le cloud est activé pour « " + result.TenantName + " ». Ce poste est le poste principal et la synchronisation a démarré. Vous pouvez maintenant activer la sauvegarde cloud ci-dessous.");
            }
            finally
            {
                SignupPassword = SignupPasswordConfirm = string.Empty;
            }
        });

        /// <summary>
        /// Guards resend and confirmation against an address changed after the code was sent.
        /// </summary>
        private void EnsureSignupServer()
        {
            if (_signupServerUrl != CloudInstallation.Current.ServerUrl)
                throw new InvalidOperationException("L'adresse du serveur a changé : modifiez les informations et demandez un nouveau code.");
        }

        /// <summary>
        /// Clears the signup secrets, code, challenge and stored request; the prefilled company
        /// fields are kept.
        /// </summary>
        [RelayCommand]
        public void AbandonSignup()
        {
            SignupPassword = SignupPasswordConfirm = string.Empty;
            SignupCode = string.Empty;
            SignupAcceptTerms = true;
            SignupCodeSent = false;
            _signupChallengeId = null;
            _signupRequest = null;
            _signupServerUrl = null;
        }

        /// <summary>
        /// Ignored while a command is running; the change handler then abandons the signup and
        /// unchecks the terms.
        /// </summary>
        [RelayCommand]
        private void ToggleInvitation()
        {
            if (!IsBusy)
                UseInvitation = !UseInvitation;
        }
        // ---------------- Diagnostics ----------------

        [RelayCommand]
        public void RefreshDiagnostics()
        {
            // Builds the diagnostics text from installation identifiers, secret store support,
            // outbox timing figures and the last twenty entries of RecentDiagnostics in reverse
            // order.
            var builder = new System.Text.StringBuilder();
            var installation = CloudInstallation.Current;
            builder.AppendLine($"Identifiant d'installation : {installation.InstallationId}");
            builder.AppendLine($"Serveur : {installation.ServerUrl}");
            builder.AppendLine($"Poste : {(installation.IsPaired ? installation.DeviceId : "non connecté")}");
            builder.AppendLine($"Stockage protégé des secrets : {(CloudSecretStore.Current.IsSupported ? "disponible (DPAPI Windows)" : "non disponible sur ce système")}");
            // Average, maximum and count of the time spent writing events inside transactions
            // since start-up.
            var overhead = CloudOutbox.Overhead;
            builder.AppendLine($"Écriture d'un événement dans la transaction : moyenne {overhead.AverageMs:0.00} ms, maximum {overhead.MaxMs:0.00} ms ({overhead.Count} événement(s) depuis le démarrage)");
            builder.AppendLine($"Contrôle « cloud actif ? » quand il est désactivé : moyenne {CloudOutbox.DisabledOverhead.AverageMs:0.000} ms");
            foreach (var line in CloudSync.RecentDiagnostics.Reverse().Take(20))
                builder.AppendLine("• " + line);
            DiagnosticsText = builder.ToString();
        }

        // ---------------- Notifications des propriétés ----------------

        partial void OnQueueWarningChanged(string? value) => OnPropertyChanged(nameof(HasQueueWarning));

        partial void OnClockWarningChanged(string? value) => OnPropertyChanged(nameof(HasClockWarning));

        /// <summary>
        /// BackupSummary also picks its text from IsPaired, so it is raised here as well.
        /// </summary>
        partial void OnIsPairedChanged(bool value)
        {
            NotifySections();
            OnPropertyChanged(nameof(BackupSummary));
        }

        partial void OnIsSyncEnabledChanged(bool value) => NotifySections();

        partial void OnIsRevokedChanged(bool value) => NotifySections();

        partial void OnHasTenantChanged(bool value) => NotifySections();

        /// <summary>
        /// BackupSummary depends on this flag and on LastBackupText, so both handlers raise it.
        /// </summary>
        partial void OnBackupConfiguredChanged(bool value) => OnPropertyChanged(nameof(BackupSummary));

        partial void OnLastBackupTextChanged(string value) => OnPropertyChanged(nameof(BackupSummary));

        /// <summary>
        /// Switching route drops any signup in progress and requires the terms to be accepted
        /// again.
        /// </summary>
        partial void OnUseInvitationChanged(bool value)
        {
            AbandonSignup();
            AcceptTerms = false;
            NotifySections();
        }
    }
}
