/*
 * Gathers the main window's helpers for dialogs, file pickers, report files, PDF exports, backup
 * and restore, the help panel, and the wiring done once a MainViewModel exists. Most helpers open
 * a picker or a modal dialog owned by this window and return the chosen path or result, with null
 * standing for a cancel or a failure. ShowMessageAsync and ConfirmAsync are the shared callbacks
 * handed to FileService, BackupService and the distribution and support view models.
 * WireDistribution fills those view models' delegates, hooks the help buttons and subscribes
 * Opened to RunStartupTasksAsync, which runs once. The static PendingStartChoice and the
 * _helpCenter field carry state between these steps.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using System.Diagnostics;
using Avalonia.Interactivity;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.ViewModels;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Distribution;
using Mon_Gestionnaire_Pro.Services.Documents;
using Mon_Gestionnaire_Pro.Services.Help;
using Mon_Gestionnaire_Pro.Services.Reports;

namespace Mon_Gestionnaire_Pro.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Prépare le PDF en arrière-plan puis ouvre la fenêtre d'envoi au-dessus
    /// de la fenêtre active.
    /// </summary>
    async Task ShowDocumentShareAsync(Func<DocumentShare> prepare, string channel)
    {
        DocumentShare share;
        // The prepare delegate runs on a thread-pool thread so building the PDF does not freeze
        // the interface. Any exception it throws comes back through the await and is caught below,
        // where it is logged and shown, and no share window is opened.
        try
        {
            share = await Task.Run(prepare);
        }
        catch (Exception ex)
        {
            LoggerService.LogError("DOCSHARE", "Préparation du PDF à envoyer impossible", ex);
            await ShowMessageAsync("Le PDF n'a pas pu être préparé : " + ex.Message);
            return;
        }

        // The owner is the last active window in the desktop lifetime's list, so the share dialog
        // appears over whichever dialog asked for it. If no window is active, or the lifetime is
        // not a classic desktop one, this main window is used instead.
        Window owner = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)
            ?.Windows.LastOrDefault(w => w.IsActive) ?? this;
        await new DocumentShareWindow(new DocumentShareViewModel(share) { PreferredChannel = channel })
            .ShowDialog(owner);
    }

    async Task<CreditNote?> ShowReturnCreditNoteDialogAsync(int? saleId, bool isTotalCancellation)
    {
        var dialog = new ReturnCreditNoteWindow(new ReturnCreditNoteViewModel(saleId, isTotalCancellation));
        var result = await dialog.ShowDialog<CreditNote?>(this);
        // A null result means the dialog closed without producing a credit note, so nothing is
        // reloaded and null is returned to the caller.
        if (result != null)
        {
            // The direct cast requires DataContext to be a MainViewModel; any other value throws
            // here. Sales and credit notes reload synchronously, then cash, dashboard and
            // accounting are awaited one after another.
            var mainVm = (MainViewModel)DataContext!;
            mainVm.Sales.LoadSales();
            mainVm.Sales.LoadCreditNotes();
            await mainVm.Cash.LoadDataAsync();
            await mainVm.Dashboard.LoadDashboardAsync();
            await mainVm.Accounting.RefreshAllDataAsync();
        }
        return result;
    }

    async Task ExportCreditNotePdfAsync(CreditNote creditNote)
    {
        // The name is stamped to the minute, so a note numbered 42 gives avoir_42_, eight date
        // digits, an underscore and four time digits. Two exports of the same note within one
        // minute suggest the same name.
        var fileName = $"avoir_{creditNote.Numero}_{DateTime.Now:yyyyMMdd_HHmm}.pdf";
        // The generator is passed as a delegate that takes the path, so FileService picks the
        // destination and the generator writes only to it. ShowMessageAsync is handed over as its
        // way to show messages.
        await FileService.SaveAndOpenPdfAsync(
            this,
            fileName,
            path => PdfExportService.GenerateCreditNotePdfA4(creditNote, path),
            ShowMessageAsync);
    }

    async Task ExportCreditNoteReceiptPdfAsync(CreditNote creditNote)
    {
        // Same flow as the A4 credit-note export, with a ticket_avoir_ prefix and the receipt
        // generator.
        var fileName = $"ticket_avoir_{creditNote.Numero}_{DateTime.Now:yyyyMMdd_HHmm}.pdf";
        await FileService.SaveAndOpenPdfAsync(
            this,
            fileName,
            path => PdfExportService.GenerateCreditNoteReceiptPdf(creditNote, path),
            ShowMessageAsync);
    }

    async Task ExportFinancialReportAsync(FinancialReportData data)
    {
        // Stamped to the day only, so every financial report exported on the same day suggests the
        // same file name.
        var fileName = $"bilan_financier_{DateTime.Now:yyyyMMdd}.pdf";
        await FileService.SaveAndOpenPdfAsync(
            this,
            fileName,
            path => PdfExportService.GenerateFinancialReportPdf(data, path),
            ShowMessageAsync);
    }

    async Task ShowAllTopProductsDialogAsync(IReadOnlyList<TopProductItem> items, bool showMargins)
    {
        var win = new TopProductsModalWindow();
        // The data is set before ShowDialog so the window already has its rows and margin setting
        // when it appears.
        win.SetData(items, showMargins);
        await win.ShowDialog(this);
    }

    async Task ShowAlertDetailsDialogAsync(string title, string subtitle, System.Collections.IEnumerable items, string footer)
    {
        var win = new DashboardAlertDetailsWindow();
        // Content is set before the dialog is shown. items is an untyped IEnumerable, so any kind
        // of collection can be passed.
        win.SetContent(title, subtitle, items, footer);
        await win.ShowDialog(this);
    }

    /// <summary>
    /// Forwards to the overload that takes an owner window, with this main window as the owner.
    /// </summary>
    Task<bool> ShowImportWizardAsync(string type) => ShowImportWizardAsync(type, this);

    async Task<string?> PickExcelSavePathAsync(string suggestedName)
    {
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Enregistrer le fichier",
            SuggestedFileName = suggestedName,
            DefaultExtension = "xlsx",
            FileTypeChoices = new[]
            {
                new FilePickerFileType("Classeur Excel") { Patterns = new[] { "*.xlsx" } }
            }
        });
        // Both a cancelled picker (null file) and a storage item without a local path
        // (TryGetLocalPath returns null) give null.
        return file?.TryGetLocalPath();
    }

    // ===================== RAPPORTS =====================
    async Task OpenReportFileAsync(string path)
    {
        // A failure to open the file is turned into a message to the user instead of being thrown
        // back to the caller.
        try
        {
            FileService.OpenFile(path);
        }
        catch (Exception ex)
        {
            await ShowMessageAsync("Impossible d'ouvrir le fichier : " + ex.Message);
        }
    }

    static void RevealReportFile(string path)
    {
        try
        {
            // On Windows, when the file exists, Explorer opens with the file selected. The path is
            // quoted so a path with spaces stays a single argument.
            if (File.Exists(path) && OperatingSystem.IsWindows())
            {
                Process.Start("explorer.exe", "/select,\"" + path + "\"");
                return;
            }

            // Otherwise the containing folder is opened. If the path has no directory part, or
            // that folder no longer exists, the report storage directory from
            // ReportStorageService.EnsureDirectory is opened instead.
            var folder = Path.GetDirectoryName(path);
            FileService.OpenFile(!string.IsNullOrEmpty(folder) && Directory.Exists(folder)
                ? folder
                : ReportStorageService.EnsureDirectory());
        }
        catch (Exception ex)
        {
            // The method is static and cannot reach ShowMessageAsync, so a failure is only logged
            // and the user sees nothing.
            LoggerService.LogException(ex, "MainWindow.RevealReportFile");
        }
    }

    async Task SaveReportAsAsync(GeneratedReport report)
    {
        try
        {
            // The extension comes from the stored file, so rapport.xlsx gives "xlsx". That value
            // serves both as the default extension and as the "*.xlsx" filter pattern.
            var extension = Path.GetExtension(report.CheminFichier).TrimStart('.');
            var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Enregistrer le rapport sous…",
                SuggestedFileName = Path.GetFileName(report.CheminFichier),
                DefaultExtension = extension,
                FileTypeChoices = new[]
                {
                    new FilePickerFileType(report.IsPdf ? "Document PDF (*.pdf)" : "Classeur Excel (*.xlsx)")
                    {
                        Patterns = new[] { "*." + extension }
                    }
                }
            });
            // A null file means the user cancelled the picker, so nothing is copied or logged.
            if (file is null) return;

            // The report is copied, not moved, so the stored file stays where it is. The overwrite
            // flag lets the copy replace a file the user chose to overwrite in the picker.
            File.Copy(report.CheminFichier, file.Path.LocalPath, true);
            // The log line records the title, the destination and the session user's name, which
            // becomes empty when no user is set.
            LoggerService.Log("RAPPORTS",
                $"Rapport « {report.Titre} » enregistré sous {file.Path.LocalPath} — utilisateur : {Common.CurrentSession.CurrentUser?.Nom}");
        }
        catch (Exception ex)
        {
            await ShowMessageAsync("Impossible d'enregistrer le fichier : " + ex.Message);
        }
    }

    async Task PrintReportFileAsync(string path)
    {
        try
        {
            // The print verb goes through the shell's association for the file type, and a verb
            // needs UseShellExecute set to true.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, Verb = "print" });
        }
        catch (Exception)
        {
            // Pas d'imprimante associée : on ouvre le fichier à la place.
            await OpenReportFileAsync(path);
        }
    }

    /// <summary>
    /// Single selection only. An empty result, which is what a cancel gives, returns null.
    /// </summary>
    async Task<string?> PickFolderAsync(string title)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = title,
            AllowMultiple = false
        });
        return folders.Count > 0 ? folders[0].Path.LocalPath : null;
    }

    async Task<string?> PromptSaveFilePathAsync(string title, string defaultFileName, string filter)
    {
        try
        {
            // Without a TopLevel there is no storage provider to open a picker, so the call
            // behaves like a cancel.
            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel is null) return null;

            // When defaultFileName has no extension, the extension is empty and the filter falls
            // back to "*.*" so every file stays visible.
            var extension = Path.GetExtension(defaultFileName).TrimStart('.');
            var file = await topLevel.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = title,
                SuggestedFileName = defaultFileName,
                DefaultExtension = extension,
                FileTypeChoices = new[]
                {
                    new FilePickerFileType(filter)
                    {
                        Patterns = new[] { string.IsNullOrEmpty(extension) ? "*.*" : "*." + extension }
                    }
                }
            });
            // A cancel returns null here. Picker exceptions are logged and also return null, so
            // callers cannot tell the two apart.
            return file?.Path.LocalPath;
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "MainWindow.PromptSaveFilePathAsync");
            return null;
        }
    }

    async Task<string?> PickBackupFileAsync()
    {
        try
        {
            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel is null) return null;

            // Only one file can be chosen. The second filter lets the user pick a backup whose
            // extension is not among the three listed.
            var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Sélectionner un fichier de sauvegarde à restaurer",
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType("Sauvegardes SQLite (*.bak, *.db, *.enc)")
                    {
                        Patterns = new[] { "*.bak", "*.db", "*.enc" }
                    },
                    new FilePickerFileType("Tous les fichiers (*.*)")
                    {
                        Patterns = new[] { "*.*" }
                    }
                }
            });
            // The method returns the first file's local path. A cancel, an empty list or a caught
            // exception all end in the null returned below.
            if (files != null && files.Count > 0)
                return files[0].Path.LocalPath;
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "MainWindow.PickBackupFileAsync");
        }
        return null;
    }

    async Task<bool> ConfirmAsync(string message)
    {
        // The dialog's bool result is returned as the user's answer.
        var dialog = new ConfirmDialog(message);
        return await dialog.ShowDialog<bool>(this);
    }

    async Task ShowMessageAsync(string message)
    {
        // Uses the same dialog class with a second argument of true, and the bool result is
        // discarded. Callers only wait for the dialog to close.
        var dialog = new ConfirmDialog(message, true);
        await dialog.ShowDialog<bool>(this);
    }

    async Task ShowAboutDialogAsync()
    {
        var about = new AboutWindow();
        await about.ShowDialog(this);
    }

    /// <summary>
    /// Choix de démarrage en cours de route (entreprise déjà en place, mode
    /// formation) : il est exécuté une fois le tableau de bord atteint —
    /// pendant la connexion, l'application entrerait dans la fenêtre
    /// principale avant même que cette fenêtre-ci ne soit fermée.
    /// </summary>
    public static StartChoice? PendingStartChoice { get; set; }

    /// <summary>
    /// Raccorde les boutons de la bannière AppDistribution aux outils du
    /// poste portés par <see cref="DistributionViewModel"/>. Le ViewModel ne
    /// connaît pas les fenêtres : il reçoit ces délégués, comme les autres
    /// écrans du logiciel.
    /// </summary>
    void WireDistribution(MainViewModel viewModel)
    {
        var distribution = viewModel.Settings.Distribution;
        // These delegates let the distribution view model show dialogs and reveal files without
        // holding a reference to any window.
        distribution.ShowMessageAsync = ShowMessageAsync;
        distribution.ConfirmAsync = ConfirmAsync;
        distribution.RevealFileAsync = path =>
        {
            // Opens the folder that contains the file. A path without a directory part does
            // nothing, and a completed task is returned because the work is synchronous.
            var folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(folder))
                FileService.OpenFile(folder);
            return Task.CompletedTask;
        };
        // L'installation d'une AppDistribution exige l'arrêt de l'application.
        // Avant d'attendre, chaque ressource tenue librement par cette session
        // est relâchée, puis resynchronisée si le remplacement n'aboutit pas.
        distribution.CheckCanCloseForUpdateAsync = async () =>
        {
            // Any desktop window other than this one blocks the update, such as an open Help
            // Center (this window plus one other makes two). Under a lifetime that is not a
            // classic desktop one, the check passes.
            var otherWindows = Application.Current?.ApplicationLifetime
                                is IClassicDesktopStyleApplicationLifetime desktop
                && desktop.Windows.Any(window => !ReferenceEquals(window, this));
            if (otherWindows)
            {
                await ShowMessageAsync(
                    "Une autre fenêtre du logiciel est ouverte. Fermez-la avant "
                    + "de terminer la mise à jour.");
                return false;
            }

            return true;
        };
        distribution.ReleaseResourcesBeforeInstall = () =>
        {
            // Releases the single-instance hold and the running mutexes so the installer can
            // replace the application while it waits.
            DataProtectionService.ReleaseSingleInstance();
            Program.ReleaseRunningMutexes();
        };
        distribution.ReacquireResourcesAfterInstallFailure = () =>
        {
            // Re-takes the single-instance hold on the current database path and the mutexes after
            // a failed install. The out result of the acquire attempt is ignored.
            DataProtectionService.TryAcquireSingleInstance(
                Data.AppDbContext.DatabasePath,
                out _);
            Program.AcquireRunningMutexes();
        };
        distribution.RequestShutdown = () =>
        {
            // Shutdown is requested only under a classic desktop lifetime; under any other
            // lifetime the call does nothing.
            if (Application.Current?.ApplicationLifetime
                is IClassicDesktopStyleApplicationLifetime desktop)
                desktop.Shutdown();
        };
        distribution.DataChanged += () =>
        {
            // The refresh task is discarded, so the handler returns at once and the notification
            // sources reload on their own.
            _ = viewModel.RefreshNotificationSourcesAsync();
        };

        // LoadAsync is not awaited, so the wiring below goes on while the distribution data loads.
        distribution.LoadAsync();

        var support = viewModel.Settings.Support;
        support.ShowMessageAsync = ShowMessageAsync;
        support.ConfirmAsync = ConfirmAsync;
        support.LoadAsync();
        // The support view model reloads each time distribution raises SupportInfoChanged, after
        // its first load just above.
        distribution.SupportInfoChanged += () => support.LoadAsync();

        // Aide du logiciel : accueil du Centre d'aide dans l'interface admin,
        // volet rapide depuis l'entête de chaque page.
        viewModel.Dashboard.SupportInvitation.OpenSupportPage =
            () => ShowHelpCenter("support-entretien");
        HelpButton.Click += (_, __) => ToggleHelpPanel();
        HelpPanelClose.Click += (_, __) => HelpPanel.IsVisible = false;
        // Opens the Help Center at the current page's first topic, or at its home page when the
        // page has no help entry.
        HelpPanelOpenCenter.Click += (_, __) =>
            ShowHelpCenter(
                CurrentPageHelp()?.TopicIds.FirstOrDefault());
        viewModel.PropertyChanged += (_, e) =>
        {
            // The panel is refilled on navigation only while it is visible. A hidden panel gets
            // fresh content the next time ToggleHelpPanel fills it.
            if (e.PropertyName == nameof(MainViewModel.SelectedNavIndex)
                && HelpPanel.IsVisible)
                FillHelpPanel();
        };
        // Startup tasks wait for the window to be shown. The _startupTasksDone flag keeps them
        // from running twice if Opened fires again.
        Opened += async (_, __) => await RunStartupTasksAsync();
    }

    // ---- Aide du logiciel : volet rapide + Centre d'aide ----

    PageHelp? CurrentPageHelp()
    {
        // Returns null when no MainViewModel is set yet. Otherwise HelpService maps the selected
        // navigation index to that page's help, which may itself be null.
        if (DataContext is not MainViewModel vm) return null;
        return HelpService.ForNavIndex(vm.SelectedNavIndex);
    }

    void FillHelpPanel()
    {
        var page = CurrentPageHelp();
        HelpPanelTitle.Text = page is null ? "Aide" : "Aide — " + page.Page;
        // Without page help, a wrapped hint is shown. With page help, its markdown is parsed and
        // rendered in compact form for the narrow panel.
        HelpPanelContent.Content = page is null
            ? new TextBlock { Text = "Ouvrez le Centre d'aide pour consulter toutes les rubriques.", TextWrapping = global::Avalonia.Media.TextWrapping.Wrap }
            : MarkdownPresenter.Build(Markdown.Parse(page.Markdown), compact: true);
    }

    void OnMenuHelpCenterClick(object? sender, RoutedEventArgs e)
        => ShowHelpCenter(CurrentPageHelp()?.TopicIds.FirstOrDefault());

    public void ToggleHelpPanel()
    {
        if (HelpPanel.IsVisible)
        {
            HelpPanel.IsVisible = false;
            return;
        }

        // The panel is filled before it is shown so it matches the current page and not the page
        // it last showed.
        FillHelpPanel();
        HelpPanel.IsVisible = true;
    }

    /// <summary>
    /// Ouvre le Centre d'aide à la rubrique demandée (ou réactive la fenêtre
    /// déjà ouverte). Une seule occurrence à la fois.
    /// </summary>
    public void ShowHelpCenter(string? topicId = null)
    {
        // Only one Help Center can exist. A repeat call moves it to the topic when one is given,
        // then brings it forward.
        if (_helpCenter is not null)
        {
            if (topicId is not null) _helpCenter.Open(topicId);
            _helpCenter.Activate();
            return;
        }

        _helpCenter = new HelpCenterWindow(topicId);
        // Clearing the field on Closed lets the next call create a new window instead of reusing a
        // closed one.
        _helpCenter.Closed += (_, _) => _helpCenter = null;
        // Show with an owner keeps the window non-modal, so the main window stays usable while the
        // help is open.
        _helpCenter.Show(this);
    }

    async Task ShowValidationDossierAsync()
    {
        var currentUser = Common.CurrentSession.CurrentUser;
        var vm = new Mon_Gestionnaire_Pro.ViewModels.ValidationDossierViewModel(currentUser);
        // The async handler catches its own exceptions, because no caller awaits it. The refresh
        // runs only if Settings has a RefreshAfterDataResetAsync delegate.
        vm.DataChanged += async () => 
        {
            try
            {
                if (DataContext is MainViewModel main && main.Settings.RefreshAfterDataResetAsync != null)
                    await main.Settings.RefreshAfterDataResetAsync();
            }
            catch (Exception ex) { LoggerService.LogException(ex, "MainWindow.ShowValidationDossierAsync - DataChanged"); }
        };
        
        var win = new ValidationDossierWindow 
        { 
            DataContext = vm
        };
        await win.ShowDialog(this);
    }
    /// <summary>
    /// Tâches qui n'ont pas à retarder le premier affichage de la fenêtre
    /// principale : note de version, choix de démarrage en attente,
    /// inscription, sauvegarde après restauration, mise à jour et santé du
    /// système. Ne s'exécute qu'une fois. Les lectures disque se font en
    /// arrière-plan, les dialogues sur le thread d'interface.
    /// </summary>
    async Task RunStartupTasksAsync()
    {
        // The flag is set before the first await, so a second call arriving during the awaits
        // returns at once. Without a MainViewModel the flag stays unset, and a later call can
        // still run.
        if (_startupTasksDone || DataContext is not MainViewModel vm) return;
        _startupTasksDone = true;

        try
        {
            // Note de version affichée une seule fois après une mise à jour
            // de l'application. Lue en arrière-plan : l'affichage de la
            // fenêtre principale n'a pas à l'attendre.
            var whatsNew = await Task.Run(() =>
                Services.Distribution.UpdateService.ConsumeWhatsNew());
            if (whatsNew is not null)
            {
                var winNews = new WhatsNewWindow(whatsNew.Version, whatsNew.Notes);
                await winNews.ShowDialog(this);
            }

            // Porte d'accès AppDistribution : les choix « entreprise déjà en
            // place » et « mode formation » rendent la main ici, une fois le
            // tableau de bord visible — détachés pendant la connexion, ils
            // auraient introduit une seconde fenêtre principale.
            var pendingChoice = PendingStartChoice;
            PendingStartChoice = null;
            if (pendingChoice == StartChoice.EntrepriseExistante)
            {
                await ShowMessageAsync(
                    "Reprise d'une entreprise existante.\n\n"
                    + "L'assistant de mise en service va s'ouvrir : commencez "
                    + "par « Importer le catalogue » (produits, clients, "
                    + "fournisseurs), puis saisissez le stock, la trésorerie, "
                    + "les créances et les dettes à la date de bascule.");
                // Les imports vivent dans l'onglet « Mise en service » :
                // l'ouvrir avant l'assistant.
                vm.SelectedNavIndex = 3;
                // The message is awaited first, so the wizard opens only after the user has closed
                // it.
                await ShowGoLiveWizardAsync();
            }
            else if (pendingChoice == StartChoice.ModeFormation)
            {
                vm.SelectedNavIndex = 3;
                await vm.Settings.Commissioning.EnterTrainingCommand.ExecuteAsync(null);
            }

            // Le lien depuis le Centre de services ouvre la vraie inscription
            // sitôt la session ouverte.
            if (MainViewModel.OpenSignupAfterLogin)
            {
                MainViewModel.OpenSignupAfterLogin = false;
                // The signup flag is cleared before use, so it fires once. A message is shown only
                // when OpenCloudSignup returns a non-null string.
                if (vm.OpenCloudSignup() is { } signupMessage)
                    await ShowMessageAsync(signupMessage);
            }
            // Sauvegarde force apres restauration : le drapeau pose par
            // DataProtectionService.RestoreAsync amene l'onglet Options > Sauvegarde
            // pour valider immediatement la restauration par une copie sure.
            if (Services.DataProtectionService.OpenBackupSettingsAfterLogin)
            {
                // The backup flag is cleared first, then navigation and the Sauvegarde tab are
                // selected so the backup list is on screen behind the message.
                Services.DataProtectionService.OpenBackupSettingsAfterLogin = false;
                vm.SelectedNavIndex = 3;
                vm.Settings.SelectTabCommand.Execute("Sauvegarde");
                await ShowMessageAsync(
                    "Le contrôle d'intégrité du démarrage a trouvé un problème dans la base de données.\n\n"
                    + "Choisissez une sauvegarde récente dans la liste ci-dessous et restaurez-la. "
                    + "Le logiciel fait d'abord une copie de la base actuelle.");
            }

            // Vérification automatique de mise à jour, sur le poste admin
            // seulement.
            var distribution = vm.Settings.Distribution;
            // The && short-circuits, so ShouldAutoCheck runs on a background thread only for an
            // admin.
            var autoCheck = distribution.IsAdmin
                && await Task.Run(() =>
                    Services.Distribution.UpdateService.ShouldAutoCheck());
            if (autoCheck)
                await distribution.CheckForUpdateAsync(true);

            // Santé du système : l'onglet démarre sur ces deux calculs, la
            // vérification de fond complète automatiquement les tâches dues.
            var health = vm.Settings.SystemHealth;
            // RefreshIndicatorsAsync is awaited so CanView and IsWeeklyCheckDue hold fresh values
            // before the weekly check decision.
            await health.RefreshIndicatorsAsync();
            if (health.CanView && health.IsWeeklyCheckDue)
                health.RunAutomaticCheckAsync();
        }
        catch (Exception ex)
        {
            // All steps share this one try, so an exception in one step skips every later step. It
            // is logged without a message to the user.
            LoggerService.LogException(ex, "MainWindow.RunStartupTasksAsync");
        }
    }

    // ===================== EXPORT PDF =====================
    async Task ExportStockPdfAsync()
    {
        // Without a MainViewModel there is nothing to export.
        if (DataContext is not MainViewModel vm) return;
        var path = $"stock_{DateTime.Now:yyyy-MM-dd}.pdf";
        await FileService.SaveAndOpenPdfAsync(
            this,
            path,
            p => PdfExportService.GenerateStockPdf(
                    vm.Products.ToList(),
                    p,
                    vm.VariantsByProduct),
            ShowMessageAsync);
    }

    /// <summary>
    /// This window serves as the picker owner, and ShowMessageAsync reports the result.
    /// </summary>
    async Task BackupDatabaseAsync() => await BackupService.BackupDatabaseAsync(this, ShowMessageAsync);
    async Task RestoreDatabaseAsync()
    {
        // Nothing happens when no MainViewModel is set. Otherwise restore gets the confirm and
        // message callbacks and a reload action that refreshes products, sales, dashboard and
        // users in memory.
        if (DataContext is MainViewModel vm)
            // Live-reload : après restauration, les listes en mémoire sont
            // rafraîchies sans redémarrage du logiciel.
            await BackupService.RestoreDatabaseAsync(
                this,
                ConfirmAsync,
                ShowMessageAsync,
                () =>
                {
                    vm.LoadProducts();
                    vm.Sales.LoadSales();
                    vm.Dashboard.LoadDashboard();
                    vm.Settings.LoadUsers();
                });
    }
}
