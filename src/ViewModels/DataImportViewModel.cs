using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Import;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    public partial class DataImportViewModel : ViewModelBase
    {
        private readonly Func<AppDbContext> _contextFactory;
        private readonly Func<User?> _currentUser;

        /// <summary>Anti double-clic : une annulation n'est pas relançable en parallèle.</summary>
        private bool _isCancelling;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasNoBatches))]
        private bool _hasBatches;

        [ObservableProperty]
        private bool _isLoading;

        [ObservableProperty]
        private ObservableCollection<ImportBatch> _batches = new();

        public DataImportViewModel(Func<AppDbContext>? contextFactory = null, Func<User?>? currentUser = null)
        {
            _contextFactory = contextFactory ?? (() => new AppDbContext());
            _currentUser = currentUser ?? (() => CurrentSession.CurrentUser);

            // CanImport est un getter calculé pur : on notifie, les commandes se réévaluent.
            // Les handlers souscrivent seulement quand on a retenu la source globale. Un test qui
            // fournit sa propre session ne s'abonne pas à l'événement global.
            var uiDispatcher = Dispatcher.UIThread;
            // Tests the parameter, not the field, which is never null here: only when the global
            // session is used does this subscribe to UserChanged. The handler is never removed, so
            // the session keeps this instance alive.
            if (currentUser is null)
            {
                // UserChanged may be raised off the UI thread; the notification is posted to the
                // dispatcher captured at construction so bindings update on the UI thread.
                CurrentSession.UserChanged += _ => { if (uiDispatcher.CheckAccess()) OnPropertyChanged(nameof(CanImport)); else uiDispatcher.Post(() => OnPropertyChanged(nameof(CanImport))); };
            }
        }

        /// <summary>Imports proposés par l'assistant.</summary>
        public IReadOnlyList<ImportDefinition> Types => ImportDefinitions.All;

        /// <summary>
        /// Vrai si l'utilisateur courant a le droit d'importer des données dans la base.
        /// </summary>
        public bool CanImport => ImportService.CanImport(_currentUser());

        /// <summary>
        /// Ouvre l'assistant d'import, éventuellement pré-rempli avec un type. La vue la fournit,
        /// car elle sait ouvrir une fenêtre et choisir un fichier. Tout le reste
        /// de cette classe reste testable sans interface graphique.
        /// </summary>
        public Func<string?, Task<bool>>? OpenWizardAsync { get; set; }

        /// <summary>Affiche le détail d'un import : ce qu'il a créé ou modifié dans la base.</summary>
        public Func<ImportBatchDetailViewModel, Task>? ShowDetailAsync { get; set; }

        /// <summary>Ouvre un document avec son application associée (rapport d'erreurs, copie source).</summary>
        public Func<string, Task>? OpenFileAsync { get; set; }

        /// <summary>Demande un nom de fichier pour enregistrer un modèle ; vide si l'utilisateur annule.</summary>
        public Func<string, Task<string?>>? PickSaveFileAsync { get; set; }

        /// <summary>Demande une confirmation avant une action qui modifie la base.</summary>
        public Func<string, Task<bool>>? ConfirmAsync { get; set; }

        /// <summary>Affiche un message.</summary>
        public Func<string, Task>? ShowMessageAsync { get; set; }

        /// <summary>Déclenché quand un import modifie la base.</summary>
        public event Action? DataChanged;

        /// <summary>Vrai quand aucun import n'a encore été réalisé.</summary>
        public bool HasNoBatches => !HasBatches;

        private Task NotifyAsync(string message)
            => ShowMessageAsync?.Invoke(message) ?? Task.CompletedTask;

        /// <summary>
        /// Recharge l'historique depuis la base. Appelé après chaque import ou annulation,
        /// pour que la liste ne montre jamais un état périmé.
        /// </summary>
        public async Task LoadAsync()
        {
            // The user is read once and reused for the check and the query, so a session change
            // during the load cannot mix two users.
            var user = _currentUser();
            // Lecture soumise au même contrôle de rôle qu'à l'écriture.
            if (!ImportService.CanImport(user))
            {
                // Without the right the history is emptied rather than left showing a previous
                // user's imports.
                Batches = new ObservableCollection<ImportBatch>();
                HasBatches = false;
                return;
            }

            IsLoading = true;
            try
            {
                // The context is created and disposed inside the background task, so it is never
                // used across threads; the history is capped at 200 batches.
                var batches = await Task.Run(async () =>
                {
                    await using var db = _contextFactory();
                    return await ImportService.HistoryAsync(db, user, 200);
                });
                Batches = new ObservableCollection<ImportBatch>(batches);
                HasBatches = batches.Count > 0;
            }
            catch (Exception ex)
            {
                // A load failure is only logged: the previous list stays and no message is shown.
                LoggerService.LogException(ex, "DataImportViewModel.Load");
            }
            finally
            {
                IsLoading = false;
            }
        }

        [RelayCommand]
        private Task Refresh() => LoadAsync();

        [RelayCommand]
        private async Task StartImport(string? type)
        {
            if (!CanImport)
            {
                await NotifyAsync("Accès refusé : seul un administrateur peut importer des données, annuler un import ou télécharger les modèles et les rapports.");
                return;
            }

            if (OpenWizardAsync is null)
                return;

            var imported = await OpenWizardAsync(type);
            // Reloaded even when the wizard reports nothing imported, because the wizard may have
            // recorded a batch anyway; DataChanged fires only on a true result.
            await LoadAsync();
            if (imported)
                DataChanged?.Invoke();
        }

        [RelayCommand]
        private async Task DownloadTemplate(string? type)
        {
            // The same user value is passed to CreateTemplate; the null-forgiving operator relies
            // on CanImport having refused a null user.
            var user = _currentUser();
            if (!ImportService.CanImport(user))
            {
                await NotifyAsync("Accès refusé : seul un administrateur peut importer des données, annuler un import ou télécharger les modèles et les rapports.");
                return;
            }

            // A null type or a missing file picker ends the command silently, with no message.
            if (type is null || PickSaveFileAsync is null)
                return;

            var definition = ImportDefinitions.Get(type);
            var path = await PickSaveFileAsync(definition.TemplateFileName);
            // An empty or whitespace path means the user cancelled the save dialog.
            if (string.IsNullOrWhiteSpace(path))
                return;

            try
            {
                // En tâche de fond : l'écriture du classeur ne gèle pas l'interface.
                await Task.Run(() => ImportService.CreateTemplate(user!, type, path));
                if (OpenFileAsync is not null)
                    await OpenFileAsync(path);
            }
            catch (Exception ex)
            {
                await NotifyAsync("Le modèle n'a pas pu être enregistré : " + ex.Message);
            }
        }

        [RelayCommand]
        private async Task ShowDetail(ImportBatch? batch)
        {
            var user = _currentUser();
            if (batch is null || ShowDetailAsync is null || !ImportService.CanImport(user))
                return;

            try
            {
                var (lines, total) = await Task.Run(async () =>
                {
                    await using var db = _contextFactory();
                    // Only the first 500 lines are loaded; the total is counted separately so the
                    // detail can say how many were left out.
                    var firstLines = await ImportService.RecordLinesAsync(db, user, batch.Id, 500);
                    var count = await ImportService.RecordCountAsync(db, batch.Id);
                    return (firstLines, count);
                });
                await ShowDetailAsync(new ImportBatchDetailViewModel(batch, lines, total));
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "DataImportViewModel.ShowDetail");
                await NotifyAsync("Le détail de l'import n'a pas pu être affiché : " + ex.Message);
            }
        }

        [RelayCommand]
        private async Task OpenReport(ImportBatch? batch)
        {
            if (batch is null || !CanImport)
                return;

            // HasReport false covers two cases: no path recorded means no problems were found, a
            // recorded path means the file is missing.
            if (!batch.HasReport)
            {
                await NotifyAsync(string.IsNullOrWhiteSpace(batch.CheminRapport)
                    ? "Cet import n'a relevé aucun problème : il n'y a pas de rapport d'erreurs."
                    : "Le rapport d'erreurs est introuvable :\n" + batch.CheminRapport);
                return;
            }

            if (OpenFileAsync is not null)
                await OpenFileAsync(batch.CheminRapport);
        }

        [RelayCommand]
        private async Task OpenSource(ImportBatch? batch)
        {
            if (batch is null || !CanImport)
                return;

            if (!batch.HasSourceCopy)
            {
                await NotifyAsync("La copie du fichier source est introuvable :\n" + batch.CheminCopie);
                return;
            }

            if (OpenFileAsync is not null)
                await OpenFileAsync(batch.CheminCopie);
        }

        [RelayCommand]
        private async Task CancelBatch(ImportBatch? batch)
        {
            var user = _currentUser();
            // Checked before the role check and the prompt, so a second click while a cancellation
            // is running returns silently with no message.
            if (batch is null || _isCancelling)
                return;

            if (!ImportService.CanImport(user))
            {
                await NotifyAsync("Accès refusé : seul un administrateur peut importer des données, annuler un import ou télécharger les modèles et les rapports.");
                return;
            }

            if (batch.IsCancelled)
            {
                await NotifyAsync("Cet import a déjà été annulé.");
                return;
            }

            // A null ConfirmAsync counts as confirmed, so the cancellation runs without any
            // prompt; the message shows what will be deleted and restored before the user agrees.
            var confirmed = ConfirmAsync is null || await ConfirmAsync(
                $"Annuler l'import {batch.Numero} ({batch.TypeLabel}) du {batch.FormattedDate} ?\n\n" +
                $"Fichier : {batch.NomFichier}\n" +
                $"{batch.NbCreees:N0} enregistrement(s) créé(s) seront supprimés et {batch.NbMisesAJour:N0} " +
                "modification(s) seront rétablies.\n\n" +
                "L'annulation est refusée si les données importées ont déjà été utilisées " +
                "(vente, réception, ajustement, inventaire, avoir…).");
            if (!confirmed)
                return;

            // Set only after confirmation, so a declined prompt never blocks later attempts; the
            // finally block clears it on every outcome, including exceptions.
            _isCancelling = true;
            try
            {
                // L'annulation se fait en tâche de fond pour ne pas geler l'interface.
                var result = await Task.Run(async () =>
                {
                    await using var db = _contextFactory();
                    return await ImportService.CancelAsync(db, batch.Id, user!);
                });

                // The list is reloaded before the result message, so the cancelled state is
                // visible whatever the outcome; DataChanged fires only when the service reports
                // success.
                await LoadAsync();
                if (result.Success)
                    DataChanged?.Invoke();
                await NotifyAsync(result.Message);
            }
            catch (Exception ex) when (ex is ImportException or UnauthorizedAccessException)
            {
                await NotifyAsync(ex.Message);
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "DataImportViewModel.CancelBatch");
                await NotifyAsync("L'annulation a échoué, rien n'a été modifié : " + ex.Message);
            }
            finally
            {
                _isCancelling = false;
            }
        }
    }

    /// <summary>Détail d'un import : ce qu'il a créé ou modifié, avec la liste des enregistrements.</summary>
    public sealed class ImportBatchDetailViewModel
    {
        public ImportBatchDetailViewModel(ImportBatch batch, IReadOnlyList<ImportRecordLine> lines, int total)
        {
            Batch = batch;
            Lines = lines;
            // Three wordings: nothing changed at all, a truncated list (for example 1,200 total
            // with 500 shown), or the full list.
            Summary = total == 0
                ? "Aucun enregistrement n'a été créé ni modifié."
                : lines.Count < total
                    ? $"{total:N0} enregistrement(s) créé(s) ou modifié(s) — les {lines.Count:N0} premiers sont affichés."
                    : $"{total:N0} enregistrement(s) créé(s) ou modifié(s).";
        }

        public ImportBatch Batch { get; }

        public IReadOnlyList<ImportRecordLine> Lines { get; }

        public string Summary { get; }

        public string Title => "Import " + Batch.Numero + " — " + Batch.TypeLabel;

        /// <summary>
        /// Empty when the batch has no cancellation date, so the view can show nothing.
        /// </summary>
        public string CancelledText => Batch.DateAnnulation is null
            ? string.Empty
            : "Annulé le " + AppConfig.FormatDateTime(Batch.DateAnnulation.Value);

        public bool IsCancelled => Batch.IsCancelled;

        public string ReportText => Batch.HasReport ? Batch.CheminRapport : "Aucun rapport d'erreurs";
    }
}
