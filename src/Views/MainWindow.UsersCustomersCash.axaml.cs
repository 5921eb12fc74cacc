/*
 * Opens the dialogs and secondary windows for users, customers, cash sessions, the POS cash mode,
 * the go-live wizard and stock shortcuts, and turns their results into view-model refreshes or
 * follow-up dialogs. Most methods build a view model, give it to a window, await ShowDialog with
 * this window as owner and return the typed result, where null or false comes back when the dialog
 * closes without a result. Callbacks raised by child view models are posted to the UI thread
 * before they reach the MainViewModel found in DataContext. The logout paths share the inactivity
 * timer and the AutoLogoutTriggered subscription, stopping the one and removing the other before
 * the window closes.
 */
using System;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.Input;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using Mon_Gestionnaire_Pro.ViewModels;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Help;
using Mon_Gestionnaire_Pro.Services.Catalog;
using Mon_Gestionnaire_Pro.Services.MiscOperations;
using Mon_Gestionnaire_Pro.Services.ProjectSupport;

namespace Mon_Gestionnaire_Pro.Views;

public partial class MainWindow : Window
{
    // Logique de l'Interface Utilisateur

    /// <summary>
    /// Déconnecte l'utilisateur courant suite au délai d'inactivité
    /// paramétré, puis revient à la fenêtre de connexion. Le traitement est
    /// posté sur le thread UI.
    /// </summary>
    private void OnAutoLogoutTriggered()
    {
        // Posting lets the event be raised from any thread, and the timer is stopped and the
        // handler removed before the awaited message, so a second trigger cannot queue another
        // logout while the message is open.
        Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
        {
            _inactivityTimer?.Stop();
            // HandleLogout repeats both steps; removing a handler that is no longer attached does
            // nothing, so the repetition has no effect.
            CurrentSession.AutoLogoutTriggered -= OnAutoLogoutTriggered;
            // Informe l'utilisateur avant de revenir à l'écran de connexion.
            await ShowMessageAsync("Vous avez été déconnecté suite à une période d'inactivité.");
            // Runs only after the user has dismissed the message.
            HandleLogout();
        });
    }

    private void OnConfigSaveFailed(Exception ex)
    {
        // Post sur le thread UI pour afficher la modale en toute sécurité.
        // IsVisible est vérifié ici pour ne pas afficher une modale sur une
        // fenêtre cachée.
        Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
        {
            // The flag drops any failure reported while a message is already open, so repeated
            // save errors do not stack modals; resetting it in finally lets the next failure after
            // dismissal show again, even if the message throws.
            if (_configSaveErrorShown || !IsVisible) return;
            _configSaveErrorShown = true;
            try
            {
                await ShowMessageAsync(
                    "Les paramètres n'ont pas pu être enregistrés : " + ex.Message +
                    "\n\nVos modifications seront perdues à la fermeture de l'application.");
            }
            finally { _configSaveErrorShown = false; }
        });
    }

    /// <summary>
    /// Shared by the logout button and the auto-logout path; outside a classic desktop lifetime no
    /// login window is opened and only Close runs.
    /// </summary>
    private void HandleLogout()
    {
        _inactivityTimer?.Stop();
        CurrentSession.AutoLogoutTriggered -= OnAutoLogoutTriggered;
        // Gestion du bouton Déconnexion via cycle de vie de l'application
        if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime lifetime)
        {
            App.OpenLogin(lifetime, fromLogout: true);
        }
        Close();
    }

    /// <summary>
    /// Returns the local path of the chosen image, or null when there is no top level, the picker
    /// is cancelled or an exception is logged.
    /// </summary>
    private async Task<string?> PickLogoFileAsync()
    {
        try
        {
            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel == null) return null;

            var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Sélectionner le logo de l'entreprise",
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType("Images (*.png, *.jpg, *.jpeg)") { Patterns = new[] { "*.png", "*.jpg", "*.jpeg" } }
                }
            });

            if (files != null && files.Count > 0)
            {
                // With AllowMultiple off only the first entry matters; LocalPath turns the file
                // URI into a file-system path.
                return files[0].Path.LocalPath;
            }
        }
        catch (Exception ex)
        {
            Mon_Gestionnaire_Pro.Services.LoggerService.LogException(ex, "MainWindow");
        }

        return null;
    }

    /// <summary>
    /// Returns true only when the dialog reports a save; the CloudNotice text from the view model
    /// is shown only in that case.
    /// </summary>
    private async Task<bool> ShowAddOrEditUserDialogAsync(User? user)
    {
        var vm = new AddUserViewModel(user);
        var window = new AddUserWindow { DataContext = vm };

        var saved = await window.ShowDialog<bool>(this);
        // Après enregistrement, affiche l'avis éventuel lié à la synchronisation.
        if (saved && vm.CloudNotice != null)
        {
            await new ConfirmDialog(vm.CloudNotice, true).ShowDialog<bool>(this);
        }

        return saved;
    }

    private async Task<bool> ShowPosQuickAuthConfigDialogAsync(User user)
    {
        var window = new PosQuickAuthConfigWindow(user);
        return await window.ShowDialog<bool>(this);
    }

    private async Task<bool> ShowChangePasswordDialogAsync()
    {
        var vm = new ChangePasswordViewModel();
        var window = new ChangePasswordWindow { DataContext = vm };

        return await window.ShowDialog<bool>(this);
    }

    private async Task<bool> ShowAutoBackupConfigDialogAsync()
    {
        var vm = new AutoBackupConfigViewModel();
        var window = new AutoBackupConfigWindow { DataContext = vm };

        return await window.ShowDialog<bool>(this);
    }

    // ── Dialogues Clients / Agenda ─────────────────────────────────────────

    private async Task<Customer?> ShowAddOrEditCustomerDialogAsync(Customer? existing)
    {
        // Null comes back when the window closes without setting a customer.
        var vm = new AddCustomerViewModel(existing);
        var window = new AddCustomerWindow(vm);
        return await window.ShowDialog<Customer?>(this);
    }

    private async Task ShowCustomerDetailDialogAsync(Customer customer)
    {
        var vm = new CustomerDetailViewModel(customer);
        // All callbacks are assigned before the window is shown so the detail sheet can call them
        // at any time while it is open.
        vm.RequestCashPaymentAction = c =>
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
            {
                var receipt = await ShowCustomerPaymentDialogAsync(c);
                // A null receipt means the payment was cancelled, so no success dialog is shown and
                // the open sheet keeps its figures; otherwise it reloads the new balance and payment.
                if (receipt != null)
                {
                    vm.LoadCustomerData();
                    await ShowReceiptSuccessDialogAsync(receipt);
                }
            });
        };
        // The sheet's chosen period is passed on; null bounds mean an unfiltered statement, as in
        // the one-argument overload below.
        vm.ExportStatementPdfAsync = (c, debut, fin) => ExportCustomerStatementPdfAsync(c, debut, fin);
        // The customer argument is not used: the POS opens with no target session.
        vm.RequestNewSaleAction = c =>
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // Ouvre la caisse rapide.
                OpenCashModePOS();
            });
        };
        vm.RequestReportAction = c =>
        {
            // Rapport « Ventes par client » filtré sur ce client, dans la page Rapports.
            Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
            {
                // Does nothing when DataContext is not the MainViewModel; the report code and the
                // customer Id filter are passed as they stand.
                if (DataContext is MainViewModel main)
                    await main.OpenReportAsync("V3", filters: new() { ["client"] = c.Id.ToString() });
            });
        };
        var window = new CustomerDetailWindow(vm);
        await window.ShowDialog(this);
    }

    /// <summary>Encaissement sur compte client : affiche <c>CustomerPaymentWindow</c>, retourne le reçu ou null.</summary>
    private async Task<PaymentReceiptModel?> ShowCustomerPaymentDialogAsync(Customer customer)
    {
        var vm = new CustomerPaymentViewModel(customer);
        var window = new CustomerPaymentWindow(vm);
        return await window.ShowDialog<PaymentReceiptModel?>(this);
    }

    /// <summary>Confirmation d'encaissement sur compte client : affiche le succès + aperçu reçu standard.</summary>
    private async Task ShowReceiptSuccessDialogAsync(PaymentReceiptModel receipt)
    {
        // The print callback names the file from the receipt number and a minute-level timestamp,
        // e.g. receipt number 42 printed at 14:05 gives recu_42_<yyyyMMdd>_1405.pdf.
        var dialog = new PaymentReceiptSuccessDialog(receipt)
        {
            PrintReceiptAsync = async r =>
            {
                var fileName = $"recu_{r.ReceiptNumber}_{DateTime.Now:yyyyMMdd_HHmm}.pdf";
                await FileService.SaveAndOpenPdfAsync(this,
                    fileName,
                    path => Services.PdfExportService.GeneratePaymentReceiptPdf(r, path),
                    ShowMessageAsync);
            }
        };
        await dialog.ShowDialog(this);
    }

    /// <summary>Export PDF relevé complet (sans filtre de dates).</summary>
    private Task ExportCustomerStatementPdfAsync(Customer customer)
        => ExportCustomerStatementPdfAsync(customer, null, null);

    /// <summary>Export PDF du relevé de compte sur la période choisie.</summary>
    private async Task ExportCustomerStatementPdfAsync(Customer customer, DateTime? debut, DateTime? fin)
    {
        // Only spaces are replaced, so a name "A B" gives releve_A_B_<yyyyMMdd>.pdf; other
        // characters are kept in the file name.
        var fileName = $"releve_{customer.Nom.Replace(" ", "_")}_{DateTime.Now:yyyyMMdd}.pdf";
        await FileService.SaveAndOpenPdfAsync(this,
            fileName,
            path => Services.PdfExportService.GenerateCustomerStatementPdf(customer, debut, fin, path),
            ShowMessageAsync);
    }

    /// <summary>Export PDF de la liste clients filtrée (toutes ses pages).</summary>
    private async Task ExportCustomersListPdfAsync(IReadOnlyList<Customer> list, string filterName)
    {
        // The list is exported as given together with the filter name, so the caller decides which
        // customers are included.
        var fileName = $"liste_clients_{DateTime.Now:yyyyMMdd_HHmm}.pdf";
        await FileService.SaveAndOpenPdfAsync(this,
            fileName,
            path => Services.PdfExportService.GenerateCustomersListPdf(list, filterName, path),
            ShowMessageAsync);
    }

    // ── Dialogues Session de Caisse ────────────────────────────────────────

    private async Task<CashSession?> ShowOpenSessionDialogAsync()
    {
        // Null when the opening dialog is cancelled.
        var window = new OpenCashSessionWindow();
        return await window.ShowDialog<CashSession?>(this);
    }

    private async Task<CashSession?> ShowCloseSessionDialogAsync(CashSession session)
    {
        // Null when the closing dialog is cancelled; otherwise the session returned by the window.
        var window = new CloseCashSessionWindow(session);
        return await window.ShowDialog<CashSession?>(this);
    }

    private async Task<CashMovement?> ShowCashMovementDialogAsync(string type)
    {
        var window = new CashMovementWindow(type);
        var movement = await window.ShowDialog<CashMovement?>(this);
        // The expense form opens only when no movement was recorded and the window asked for it;
        // the method still returns null so the caller records no movement.
        if (movement == null && window.ExpenseFormRequested)
        {
            await OpenCashExpenseEntryAsync();
        }
        return movement;
    }

    /// <summary>
    /// Same flow as ShowCashMovementDialogAsync, but the window is bound to the given session.
    /// </summary>
    private async Task<CashMovement?> ShowCashMovementForSessionDialogAsync(CashSession session, string type)
    {
        var window = new CashMovementWindow(session, type);
        var movement = await window.ShowDialog<CashMovement?>(this);
        if (movement == null && window.ExpenseFormRequested)
        {
            await OpenCashExpenseEntryAsync();
        }
        return movement;
    }

    private async Task OpenCashExpenseEntryAsync()
    {
        // When the user may use the misc-operations page, navigation runs first so that page is
        // shown before its cash-expense form opens; otherwise the standalone expense dialog is
        // used.
        if (MiscOperationService.CanUse(CurrentSession.CurrentUser)
            && DataContext is MainViewModel vm)
        {
            await vm.SelectNavCommand.ExecuteAsync("12");
            await vm.MiscOperations.OpenCashExpenseAsync();
            return;
        }

        await ShowNewExpenseDialogAsync(true);
    }

    private async Task ShowCashSessionDetailDialogAsync(CashSession session, bool canViewExpected)
    {
        var window = new CashSessionDetailWindow(session, canViewExpected);
        await window.ShowDialog(this);
    }

    // ── Caisse Mode POS Mini ────────────────────────────────────────────

    private void OpenCashModePOS()
    {
        // Opens the POS without a target session.
        OpenCashModePOS(null);
    }

    private void OpenCashModePOS(CashSession? targetSession)
    {
        // With no target session, both the session Id and the register code are passed as null.
        var viesouVm = new CashModePOSViewModel(
            true,
            targetSession?.Id,
            targetSession?.RegisterCode);
        // Both POS events are posted to the UI thread before notifying the MainViewModel.
        viesouVm.SaleCompleted += _ =>
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (DataContext is MainViewModel mainVm)
                    mainVm.NotifySaleCompleted(true);
            });
        // Une vente/modification/annulation de ticket dans la caisse concerne
        // le même jeu de données que les pages principales : on les notifie.
        viesouVm.SalesDataChanged += () =>
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (DataContext is MainViewModel mainVm)
                    mainVm.NotifySalesDataChanged();
            });

        // The flag is set before the window is shown and cleared in Closed, so it stays true for
        // the whole time the POS window is open.
        var viesouW = new CashModePOSWindow(viesouVm);
        // Signale à l'invitation de support que le mode caisse est actif.
        SupportInvitationService.CashModeActive = true;
        // On close the main pages reload their sales data and the support invitation is refreshed
        // again.
        viesouW.Closed += (_, _) =>
        {
            SupportInvitationService.CashModeActive = false;
            // Retour à l'écran principal : rafraîchit les ventes et
            // l'état de l'invitation de support.
            if (DataContext is MainViewModel mainVm)
            {
                mainVm.NotifySalesDataChanged();
                mainVm.Dashboard.SupportInvitation.Refresh();
            }
        };
        // Rafraîchit l'invitation de support à l'ouverture du mode caisse.
        if (DataContext is MainViewModel mainVmOuverture)
            mainVmOuverture.Dashboard.SupportInvitation.Refresh();
        // Show, not ShowDialog: the POS is non-modal, this method returns at once and the main
        // window stays usable.
        viesouW.Show(this);
    }

    /// <summary>
    /// F1 sur l'écran principal → centre d'aide.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        // The base handler runs first, so controls lower in the tree get the key before these
        // shortcuts.
        base.OnKeyDown(e);

        // F1 is handled whatever has focus; when the page has no help entry or no topics, null is
        // passed to the help centre.
        if (e.Key == Key.F1)
        {
            e.Handled = true;
            // Ouvre le centre d'aide sur le premier sujet de la page courante.
            ShowHelpCenter(CurrentPageHelp()?.TopicIds.FirstOrDefault());
            return;
        }

        // The shortcuts apply only on nav index 9 and not while a TextBox is the source, so typing
        // 7 or 9 into a field is left alone.
        if (DataContext is MainViewModel vm && vm.SelectedNavIndex == 9 // Comptabilité
            && e.Source is not TextBox)
        {
            // Handled is set only when the command actually ran, so a key whose command cannot
            // execute keeps going.
            if (e.Key == Key.D7 && vm.Accounting.OpenNewEntryCommand.CanExecute(null))
            {
                vm.Accounting.OpenNewEntryCommand.Execute(null);
                e.Handled = true;
            }
            else if (e.Key == Key.D9 && vm.Accounting.ExportPdfCommand.CanExecute(null))
            {
                vm.Accounting.ExportPdfCommand.Execute(null);
                e.Handled = true;
            }
        }
    }

    // ── Assistant d'import (fichiers légers) ──
    private static async Task<bool> ShowImportWizardAsync(string type, Window owner)
    {
        // Static with an explicit owner so the go-live wizard can parent the import window to its
        // own window; Imported is read after the dialog closes.
        var wiz = new ImportWizardViewModel(CurrentSession.CurrentUser, type);
        var w = new ImportWizardWindow(wiz);
        await w.ShowDialog(owner);
        return wiz.Imported;
    }

    // ── Mise en service (déploiement) ──

    private async Task ShowGoLiveWizardAsync()
    {
        // Without the MainViewModel the wizard is not shown at all.
        if (DataContext is not MainViewModel vm) return;
        var commissioning = vm.Settings.Commissioning;

        var wiz = new GoLiveWizardViewModel(CurrentSession.CurrentUser)
        {
            OpenFileAsync = OpenReportFileAsync,
            RequestResetAsync = commissioning.ResetAsync
        };
        // The window is created before OpenImportAsync is assigned because that callback uses it
        // as the import dialog's owner.
        var w = new GoLiveWizardWindow(wiz);
        wiz.OpenImportAsync = async type =>
        {
            var imported = await ShowImportWizardAsync(type, w);
            // Settings imports reload only when something was imported.
            if (imported) await vm.Settings.Imports.LoadAsync();
            return imported;
        };
        wiz.StateChanged += () => commissioning.RefreshAfterChangeAsync();
        wiz.OpenActivityTypeAsync = async () =>
        {
            // Ouvre le catalogue sur l'onglet des types d'activité.
            await new CatalogWindow(new CatalogViewModel(null, null, 5)).ShowDialog(w);
        };
        // Activity types are loaded before the wizard is shown.
        wiz.RefreshActivityTypes();
        // The wizard closes first, which ends the ShowDialog below, and only then does the main
        // window switch page.
        wiz.NavigateTo = page =>
        {
            w.Close();
            OpenPageFromGoLive(vm, page);
        };
        await w.ShowDialog(this);

        // Commissioning state is reloaded however the wizard was closed, including through
        // NavigateTo.
        await commissioning.LoadAsync();
    }

    /// <summary>Raccourcis vers les écrans nécessaires à une étape de mise en service.</summary>
    private static void OpenPageFromGoLive(MainViewModel vm, string page)
    {
        // Page names not listed change nothing; for example "Inventaires" sets nav index 0 and
        // then stock tab 2.
        switch (page)
        {
            case "Stock":
                vm.SelectedNavIndex = 0;
                vm.Stock.SelectedTabIndex = 0;
                break;
            case "Inventaires":
                vm.SelectedNavIndex = 0;
                vm.Stock.SelectedTabIndex = 2;
                break;
            case "Entreprise":
                vm.SelectedNavIndex = 3;
                vm.Settings.SelectTabCommand.Execute("Entreprise");
                break;
            case "Import":
                vm.SelectedNavIndex = 3;
                vm.Settings.SelectTabCommand.Execute("Données");
                break;
        }
    }

    /// <summary>
    /// Gives the check window the same report-file opener as the go-live wizard.
    /// </summary>
    private async Task ShowParallelCheckAsync()
    {
        var vm = new ParallelCheckViewModel(CurrentSession.CurrentUser)
        {
            OpenFileAsync = OpenReportFileAsync
        };
        var w = new ParallelCheckWindow(vm);
        await w.ShowDialog(this);
    }

    /// <summary>
    /// Relance l'application par son propre exécutable, puis ferme
    /// l'instance courante.
    /// </summary>
    private void RestartApplication()
    {
        // Starts a new process from this executable with the base directory as working directory;
        // if the path is empty or the start fails (the error is logged), the current instance is
        // still shut down with exit code 0.
        try
        {
            var exe = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(exe))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe)
                {
                    UseShellExecute = false,
                    WorkingDirectory = AppContext.BaseDirectory
                });
            }
        }
        catch (Exception ex)
        {
            Mon_Gestionnaire_Pro.Services.LoggerService.LogException(ex, "MainWindow.RestartApplication");
        }

        _inactivityTimer?.Stop();
        (Avalonia.Application.Current?.ApplicationLifetime
            as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.Shutdown(0);
    }

    // ── Raccourcis Catalogue / Fournisseurs / Stock ──

    private async Task OpenCatalogAsync()
    {
        // The third argument is 0 here, where the go-live wizard passes 5 to open the
        // activity-type tab.
        await new CatalogWindow(new CatalogViewModel(null, null, 0)).ShowDialog(this);
    }

    /// <summary>
    /// These shortcuts only map an entity to its Id, passing the remaining arguments as null, and
    /// forward to the matching dialog methods.
    /// </summary>
    private Task OpenSupplierPaymentDetailAsync(SupplierPayment payment)
        => ShowSupplierPaymentDetailDialogAsync(payment.Id);

    private Task<bool> OpenNewSupplierReturnAsync()
        => ShowSupplierReturnDialogAsync(null, null, null);

    private Task<bool> OpenSupplierReturnDetailAsync(SupplierReturn r)
        => ShowSupplierReturnDetailDialogAsync(r.Id);

    private Task<bool> OpenSupplierCreditNoteAsync(SupplierReturn r)
        => ShowSupplierCreditNoteDialogAsync(r.Id);

    private Task OpenWarehousesAsync()
        => new WarehousesWindow(new WarehousesViewModel(null, null)).ShowDialog(this);

    private Task<bool> OpenSupplierReturnForProductAsync(Product product)
        => ShowSupplierReturnDialogAsync(product.Id, null, null);

    private Task<bool> OpenScrapForProductAsync(Product product)
        => ShowScrapDialogAsync(product.Id, null);

    private Task<bool> OpenInventoryCountAsync(InventoryCount count)
        => ShowInventoryCountDialogAsync(count.Id);

    /// <summary>
    /// Returns the typed reason, or null when the prompt is cancelled.
    /// </summary>
    private async Task<string?> PromptExpiredRemovalReasonAsync(string question)
    {
        var window = new TextPromptWindow(
            "Retirer du stock (périmé)",
            question + " Indiquez le motif (obligatoire).",
            "Ex. : contrôle du rayon frais");
        return await window.ShowDialog<string?>(this);
    }

    /// <summary>
    /// Returns the authorising user, or null when authorisation is not given.
    /// </summary>
    private async Task<User?> RequestExpiredRemovalAuthorizationAsync(string reason)
    {
        var window = new AdminAuthorizationWindow("Retrait de produits périmés — " + reason);
        return await window.ShowDialog<User?>(this);
    }

    private async Task ShowLotTraceAsync(string numero)
    {
        // The trace window gets PickExcelSavePathAsync so it can ask for an export path itself.
        var window = new LotTraceWindow(numero, PickExcelSavePathAsync);
        await window.ShowDialog(this);
    }

    /// <summary>Export Excel des lots (péremptions).</summary>
    private async Task ExportExpiringLotsExcelAsync(IReadOnlyList<LotStockRow> rows)
    {
        var path = await PickExcelSavePathAsync($"peremptions_{DateTime.Now:yyyyMMdd}.xlsx");
        // A cancelled save dialog ends the export without any message.
        if (path == null) return;

        try
        {
            // Any exception from the export is shown to the user instead of being thrown; on
            // success the saved path is shown.
            Services.LotExportService.ExportLotsExcel(rows, path);
            await ShowMessageAsync("Export enregistré : " + path);
        }
        catch (Exception ex)
        {
            await ShowMessageAsync("Export impossible : " + ex.Message);
        }
    }

    /// <summary>Export PDF des lots (péremptions).</summary>
    private async Task ExportExpiringLotsPdfAsync(IReadOnlyList<LotStockRow> rows)
    {
        var fileName = $"peremptions_{DateTime.Now:yyyyMMdd}.pdf";
        // Goes through SaveAndOpenPdfAsync like the other PDF exports, with ShowMessageAsync for
        // its messages.
        await FileService.SaveAndOpenPdfAsync(this,
            fileName,
            path => Services.LotExportService.ExportLotsPdf(rows, path),
            ShowMessageAsync);
    }
}
