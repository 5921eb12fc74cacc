/*
 * Runs a six-step import wizard: choose a type, load a file, map its columns, check the file, set
 * options, then import. Next moves the wizard forward. Step 2 reads the file, step 3 saves the
 * mapping and runs the check, and step 4 cannot be left while the check reports a file error. On
 * step 5, Import asks for confirmation, switches to step 6 and calls ImportService.ExecuteAsync.
 * Each database call opens its own context from the factory and disposes it afterwards. From step
 * 4 on, changing an option reruns the check, and a version counter keeps only the newest result.
 * The parent window supplies pickers, confirmation and file opening through delegates; a null
 * picker or ConfirmAsync stops the command that needs it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Import;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    /// <summary>
    /// Assistant d'import en 6 étapes.
    ///
    /// Avant l'import, le fichier est contrôlé en lecture seule (AnalyzeAsync) : chaque problème
    /// détecté est rattaché à une ligne et à une colonne. L'import lui-même passe par
    /// ImportService.ExecuteAsync.
    /// </summary>
    public partial class ImportWizardViewModel : ViewModelBase
    {
        /// <summary>
        /// The user is passed to every ImportService call, and IsAllowed is computed from it.
        /// </summary>
        private readonly User _user;
        /// <summary>
        /// Produces a new context for each unit of work. Every caller disposes the context in a
        /// finally block, so no context outlives the call that made it.
        /// </summary>
        private readonly Func<AppDbContext> _contextFactory;
        /// <summary>
        /// Exists only while ExecuteAsync runs; Import creates it, and Import's finally block
        /// disposes it and sets it back to null.
        /// </summary>
        private CancellationTokenSource? _importCancellation;

        // Fichier chargé en cours.
        private ImportTable? _table;
        /// <summary>
        /// Each RunAnalysisAsync call increments this counter and keeps its own copy. A run whose
        /// copy no longer matches on return is stale: it discards its result and leaves IsBusy to
        /// the newer run.
        /// </summary>
        private int _analysisVersion;
        /// <summary>
        /// Set by SetOptionsAsync while it assigns several options, so their change handlers start
        /// no analysis; that method then runs a single analysis itself.
        /// </summary>
        private bool _suspendOptionAnalysis;

        /// <summary>
        /// When contextFactory is null, a new AppDbContext is created for each unit of work. When
        /// preselectedType matches no definition, the first definition is used, so
        /// ImportDefinitions.All must not be empty.
        /// </summary>
        public ImportWizardViewModel(User user, string? preselectedType = null, Func<AppDbContext>? contextFactory = null)
        {
            _user = user;
            _contextFactory = contextFactory ?? (() => new AppDbContext());

            Types = ImportDefinitions.All.Select(d => new ImportTypeChoice(d)).ToList();
            // Example: with preselectedType "Produits", the choice whose definition type is
            // "Produits" is preselected; with null or an unknown type, Types[0] is.
            var first = Types.FirstOrDefault(t => t.Definition.Type == preselectedType) ?? Types[0];
            first.IsSelected = true;
            SelectedType = first;

            Steps = new[]
            {
                new ImportStepItem(1, "Type"),
                new ImportStepItem(2, "Fichier"),
                new ImportStepItem(3, "Colonnes"),
                new ImportStepItem(4, "Contrôle"),
                new ImportStepItem(5, "Options"),
                new ImportStepItem(6, "Import"),
            };
            // Marks step 1 as current before any view binds to the step list.
            UpdateSteps();

            // The wizard still opens for a user who lacks the right. ShowNext is false, and every
            // command that touches data returns early, so only this message and Close are useful.
            if (!IsAllowed)
            {
                ErrorMessage = "Accès refusé : seul un administrateur peut importer des données, annuler un import ou télécharger les modèles et les rapports.";
            }
        }

        // -------------------------------------------------------------------------------------
        // Dialogues et synchronisation avec la fenêtre parente
        // -------------------------------------------------------------------------------------

        public Func<Task<string?>>? PickOpenFileAsync { get; set; }
        /// <summary>
        /// Receives a suggested file name and returns the chosen path, or null or blank when the
        /// user cancels.
        /// </summary>
        public Func<string, Task<string?>>? PickSaveFileAsync { get; set; }
        /// <summary>
        /// Import proceeds only when this returns true. If it is null, no import is ever confirmed.
        /// </summary>
        public Func<string, Task<bool>>? ConfirmAsync { get; set; }
        /// <summary>
        /// Used after a template or report is saved. When null, the file is still written but not
        /// opened.
        /// </summary>
        public Func<string, Task>? OpenFileAsync { get; set; }

        /// <summary>Appelé quand l'assistant se ferme. Le booléen indique si des données ont été importées.</summary>
        public Action<bool>? CloseAction { get; set; }

        /// <summary>Levé quand l'aperçu du contrôle change.</summary>
        public event Action? PreviewChanged;

        /// <summary>
        /// Computed from the user on every read; it is not a stored flag.
        /// </summary>
        public bool IsAllowed => ImportService.CanImport(_user);
        /// <summary>Vrai si au moins un import a été effectué pendant cet assistant.</summary>
        public bool Imported { get; private set; }

        // -------------------------------------------------------------------------------------
        // Navigation entre les étapes
        // -------------------------------------------------------------------------------------

        public IReadOnlyList<ImportTypeChoice> Types { get; }
        public IReadOnlyList<ImportStepItem> Steps { get; }

        /// <summary>
        /// Current step, from 1 to 6. The attributes raise change notifications for every
        /// step-dependent property, and OnStepChanged refreshes the step list.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsStep1), nameof(IsStep2), nameof(IsStep3), nameof(IsStep4), nameof(IsStep5), nameof(IsStep6))]
        [NotifyPropertyChangedFor(nameof(CanGoBack), nameof(ShowNext), nameof(ShowImport), nameof(CloseLabel))]
        private int _step = 1;

        partial void OnStepChanged(int value) => UpdateSteps();

        public bool IsStep1 => Step == 1;
        public bool IsStep2 => Step == 2;
        public bool IsStep3 => Step == 3;
        public bool IsStep4 => Step == 4;
        public bool IsStep5 => Step == 5;
        public bool IsStep6 => Step == 6;

        /// <summary>
        /// True while a file read or an analysis is running. Next, Browse and SelectType check it
        /// to ignore clicks during the work.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanGoBack), nameof(ShowNext), nameof(ShowImport), nameof(CanLaunch))]
        private bool _isBusy;

        [ObservableProperty]
        private string _busyText = string.Empty;

        /// <summary>
        /// An empty string means no error. HasError tests the length, so the string must stay
        /// non-null.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasError))]
        private string _errorMessage = string.Empty;

        public bool HasError => ErrorMessage.Length > 0;

        /// <summary>
        /// Going back is blocked during work and, once data has been imported, on the result step,
        /// because the result must not be left behind.
        /// </summary>
        public bool CanGoBack => Step > 1 && !IsBusy && !IsImporting && (Step != 6 || !Imported);
        /// <summary>
        /// On step 5 the Next button gives way to ShowImport.
        /// </summary>
        public bool ShowNext => Step < 5 && IsAllowed;
        /// <summary>
        /// The Import button appears only on step 5.
        /// </summary>
        public bool ShowImport => Step == 5;

        /// <summary>
        /// Le bouton devient "Fermer" après l'import. Pendant l'import, c'est lui qui annule
        /// l'opération en cours.
        /// </summary>
        public string CloseLabel => Step == 6 && !IsImporting ? "Fermer" : "Annuler";

        /// <summary>
        /// A step counts as done when it is before the current one. After a successful import every
        /// step counts as done, including step 6 itself.
        /// </summary>
        private void UpdateSteps()
        {
            foreach (var s in Steps)
            {
                s.IsCurrent = s.Number == Step;
                // Example: on step 4, steps 1 to 3 are done; on step 6 after a failed import,
                // steps 1 to 5 are done; after a successful one, all six are.
                s.IsDone = s.Number < Step || (Step == 6 && Imported);
            }
        }

        [RelayCommand]
        private async Task Next()
        {
            // Also guards calls that reach this method while a load or an analysis is still
            // running.
            if (IsBusy || !IsAllowed) return;
            ErrorMessage = string.Empty;

            switch (Step)
            {
                case 1:
                    Step = 2;
                    break;

                case 2:
                    // If the same path was already loaded, LoadFileAsync returns true without
                    // reading the file again.
                    if (await LoadFileAsync()) Step = 3;
                    break;

                case 3:
                    // La correspondance est enregistrée : elle sera reproposée au prochain import du même type.
                    await SaveMappingAsync();
                    // The mapping is saved before the check, and a failed save is only logged, so
                    // a save error never keeps the wizard on step 3. Step 4 is reached only when
                    // this analysis is still the newest one.
                    if (await RunAnalysisAsync()) Step = 4;
                    break;

                case 4:
                    // A file error means the mapping itself is unusable, so the options step is
                    // not offered; row errors do not block here.
                    if (Analysis is { HasFileError: true })
                    {
                        ErrorMessage = "Corrigez d'abord la correspondance des colonnes (bouton « Précédent »).";
                        return;
                    }
                    Step = 5;
                    break;
            }
        }

        [RelayCommand]
        private void Back()
        {
            // Applies the same conditions as the bound CanGoBack property, for calls made while
            // the button is disabled.
            if (!CanGoBack) return;
            ErrorMessage = string.Empty;

            // Quitter l'étape résultat efface le résultat précédent.
            if (Step == 6) ResetResult();
            Step--;
        }

        [RelayCommand]
        private void Close()
        {
            // While an import runs, the close button cancels it instead of closing the wizard,
            // matching CloseLabel.
            if (IsImporting)
            {
                CancelImport();
                return;
            }
            // Passes whether any import succeeded during this wizard, not just the last attempt.
            CloseAction?.Invoke(Imported);
        }

        // -------------------------------------------------------------------------------------
        // Étape 1 : choix du type
        // -------------------------------------------------------------------------------------

        public ImportDefinition Definition => SelectedType.Definition;
        public bool IsProducts => Definition.Type == "Produits";

        /// <summary>
        /// Set in the constructor before any binding reads it, so null! is never observed. The
        /// attributes refresh every property derived from the definition.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(Definition), nameof(IsProducts), nameof(UpdateModeLabel), nameof(TypeNotes))]
        private ImportTypeChoice _selectedType = null!;

        public string UpdateModeLabel => Definition.ModeUpdateLabel;
        /// <summary>
        /// Each note becomes a bulleted line; with no notes the text is empty.
        /// </summary>
        public string TypeNotes => string.Join("\n", Definition.Notes.Select(n => "• " + n));

        [RelayCommand]
        private void SelectType(ImportTypeChoice? choice)
        {
            // The type can only change on step 1 and never during work, because a later change
            // would make the loaded table and the mapping disagree.
            if (choice == null || IsBusy || Step != 1) return;
            // Keeps exactly one choice selected, so the list shows only the chosen type.
            foreach (var t in Types) t.IsSelected = t == choice;
            SelectedType = choice;

            // Changer de type annule le fichier et l'analyse déjà faits.
            _table = null;
            // FilePath is kept; clearing _loadedPath forces the next LoadFileAsync to read the
            // file again and rebuild the mapping for the new type's fields.
            _loadedPath = string.Empty;
            Analysis = null;
        }

        [RelayCommand]
        private async Task DownloadTemplate()
        {
            if (!IsAllowed || PickSaveFileAsync == null) return;
            ErrorMessage = string.Empty;

            // The definition's template name is offered as the default file name.
            var path = await PickSaveFileAsync(Definition.TemplateFileName);
            if (string.IsNullOrWhiteSpace(path)) return;

            try
            {
                // The type is copied to a local so the background task uses the type chosen when
                // the command started.
                var type = Definition.Type;
                await Task.Run(() => ImportService.CreateTemplate(_user, type, path));
                if (OpenFileAsync != null) await OpenFileAsync(path);
            }
            catch (Exception ex)
            {
                // The exception message is shown to the user; nothing is logged here.
                ErrorMessage = "Le modèle n'a pas pu être enregistré : " + ex.Message;
            }
        }

        // -------------------------------------------------------------------------------------
        // Étape 2 : fichier
        // -------------------------------------------------------------------------------------

        public bool HasFile => FilePath.Length > 0;
        /// <summary>
        /// Shows only the file name; the full path stays in FilePath.
        /// </summary>
        public string FileName => HasFile ? Path.GetFileName(FilePath) : "Aucun fichier choisi";

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasFile), nameof(FileName))]
        private string _filePath = string.Empty;

        [ObservableProperty]
        private string _fileInfo = string.Empty;

        /// <summary>
        /// Any new path makes the previous file summary obsolete; LoadFileAsync fills it again
        /// after a successful read.
        /// </summary>
        partial void OnFilePathChanged(string value)
        {
            FileInfo = string.Empty;
        }

        [RelayCommand]
        private async Task Browse()
        {
            if (PickOpenFileAsync == null || IsBusy) return;
            var path = await PickOpenFileAsync();
            // A cancelled picker leaves the previous file and its mapping untouched.
            if (string.IsNullOrWhiteSpace(path)) return;

            ErrorMessage = string.Empty;
            FilePath = path;
            // The file is read as soon as it is picked, so its summary appears on step 2; the
            // later Next then finds it already loaded.
            await LoadFileAsync();
        }

        /// <summary>
        /// Lit le fichier choisi et construit la correspondance des colonnes. Retourne faux
        /// (avec un message d'erreur) si le fichier est illisible.
        /// </summary>
        private async Task<bool> LoadFileAsync()
        {
            // No path has been chosen yet.
            if (!HasFile)
            {
                ErrorMessage = "Choisissez un fichier .xlsx ou .csv.";
                return false;
            }

            // Déjà chargé : on ne relit pas (utile quand on revient en arrière).
            if (_table != null && _loadedPath == FilePath) return true;

            IsBusy = true;
            BusyText = "Lecture du fichier…";

            try
            {
                // Path and type are copied to locals before moving to a background thread, so that
                // work does not depend on later changes to the view model.
                string path = FilePath;
                string type = Definition.Type;

                // Runs the file read and the lookup of the saved mapping together on a background
                // task, so the window stays responsive; the context is disposed even if the lookup
                // throws.
                var (table, savedMapping) = await Task.Run(async () =>
                {
                    var t = ImportFileReader.Read(path);
                    var db = _contextFactory();
                    try
                    {
                        var m = await ImportService.LoadSavedMappingAsync(db, type);
                        return (t, m);
                    }
                    finally
                    {
                        await db.DisposeAsync();
                    }
                });

                // The table and its path are recorded together; the cache check above relies on
                // both being set only after a successful read.
                _table = table;
                _loadedPath = path;

                // Uses group-separated formatting for the current culture: 1234 rows with 8
                // columns gives something like "1 234 ligne(s) de données, 8 colonne(s)" followed
                // by the format information.
                FileInfo = $"{table.Rows.Count:N0} ligne(s) de données, {table.Headers.Count} colonne(s) — {table.FormatInfo}";

                // Correspondance automatique, puis celle déjà enregistrée l'emporte.
                var mapping = ImportService.AutoMap(Definition, table.Headers, savedMapping);

                // Index 0 of the option list means "do not import", so file column i sits at
                // option i + 1. A blank header is shown as its 1-based position, for example
                // "(colonne 3 sans titre)".
                var options = new List<string> { "— Ne pas importer —" }
                    .Concat(table.Headers.Select((h, i) => h.Length > 0 ? h : $"(colonne {i + 1} sans titre)"))
                    .ToList();

                // One row per field of the definition. Indexing the mapping assumes AutoMap
                // returned an entry for every field key.
                MappingRows = new System.Collections.ObjectModel.ObservableCollection<ImportMappingRow>(
                    Definition.Fields.Select(field => new ImportMappingRow(field, table, options, mapping[field.Key])));

                // The rows are new objects each time a file is loaded, so each one gets its own
                // handler; the summary is recalculated whenever a selected column changes.
                foreach (var row in MappingRows)
                {
                    row.PropertyChanged += (_, e) =>
                    {
                        if (e.PropertyName == nameof(ImportMappingRow.SelectedIndex)) UpdateMappingSummary();
                    };
                }
                UpdateMappingSummary();

                // A new table invalidates any earlier check, which must be rerun from step 3.
                Analysis = null;
                return true;
            }
            catch (ImportException ex)
            {
                // An ImportException carries a message meant for the user, so it is shown as is
                // and not logged.
                _table = null;
                ErrorMessage = ex.Message;
                return false;
            }
            catch (Exception ex)
            {
                // Other exceptions are logged and shown with a prefix. In both cases the table is
                // dropped, so the cache check cannot reuse a partly read file.
                _table = null;
                LoggerService.LogException(ex, "ImportWizardViewModel.LoadFile");
                ErrorMessage = "Le fichier n'a pas pu être lu : " + ex.Message;
                return false;
            }
            finally
            {
                // Runs on success, failure and early exits after the busy flag was set.
                IsBusy = false;
            }
        }

        // -------------------------------------------------------------------------------------
        // Étape 3 : correspondance des colonnes
        // -------------------------------------------------------------------------------------

        [ObservableProperty]
        private System.Collections.ObjectModel.ObservableCollection<ImportMappingRow> _mappingRows = new();

        public bool HasMappingWarning => MappingWarning.Length > 0;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasMappingWarning))]
        private string _mappingWarning = string.Empty;

        [ObservableProperty]
        private string _mappingSummary = string.Empty;

        /// <summary>
        /// Rebuilds the count, the missing required fields and the duplicate columns from the
        /// current rows. A ColumnIndex below zero counts as unmapped.
        /// </summary>
        private void UpdateMappingSummary()
        {
            // Example: 5 of 7 fields mapped gives "5 colonne(s) associée(s) sur 7."
            int used = MappingRows.Count(r => r.ColumnIndex >= 0);
            MappingSummary = $"{used} colonne(s) associée(s) sur {MappingRows.Count}. Les colonnes du fichier qui ne sont pas associées sont ignorées.";

            var missing = MappingRows.Where(r => r.IsMissing).Select(r => "« " + r.Field.Header + " »").ToList();

            // Une même colonne du fichier ne peut servir qu'une fois.
            var dup = MappingRows.Where(r => r.ColumnIndex >= 0)
                .GroupBy(r => r.ColumnIndex)
                .Where(g => g.Count() > 1)
                .Select(g => "« " + g.First().Options[g.Key + 1] + " »")
                .ToList();

            var parts = new List<string>();
            if (missing.Count > 0) parts.Add("Colonne(s) obligatoire(s) non associée(s) : " + string.Join(", ", missing) + ".");
            if (dup.Count > 0) parts.Add("Colonne(s) du fichier associée(s) plusieurs fois : " + string.Join(", ", dup) + ".");
            // The warnings are joined into one string; when neither list has entries, the result
            // is empty and HasMappingWarning turns false.
            MappingWarning = string.Join(" ", parts);
        }

        /// <summary>
        /// Field key to file column index, rebuilt from the rows on each call, so it always
        /// reflects the current selections.
        /// </summary>
        private Dictionary<string, int> CurrentMapping()
            => MappingRows.ToDictionary(r => r.Field.Key, r => r.ColumnIndex);

        /// <summary>
        /// Saves the current mapping along with the file headers. Without a table or without the
        /// right, it does nothing.
        /// </summary>
        private async Task SaveMappingAsync()
        {
            // An unauthorised user never saves a mapping, even though Next already stops such
            // users.
            if (_table == null || !IsAllowed) return;
            try
            {
                var mapping = CurrentMapping();
                var headers = _table.Headers;
                var type = Definition.Type;

                // Mapping, headers and type are captured before the background task runs, so later
                // edits on step 3 do not change what is saved.
                await Task.Run(async () =>
                {
                    var db = _contextFactory();
                    try
                    {
                        await ImportService.SaveMappingAsync(db, _user, type, mapping, headers);
                    }
                    finally
                    {
                        await db.DisposeAsync();
                    }
                });
            }
            catch (Exception ex)
            {
                // Enregistrer la correspondance est confortable, pas indispensable : l'import doit quand même aboutir.
                LoggerService.LogException(ex, "ImportWizardViewModel.SaveMapping");
            }
        }

        // -------------------------------------------------------------------------------------
        // Étape 4 : contrôle du fichier
        // -------------------------------------------------------------------------------------

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasAnalysis), nameof(CanLaunch))]
        private ImportAnalysis? _analysis;

        /// <summary>
        /// False before the first check and after any change that invalidates it.
        /// </summary>
        public bool HasAnalysis => Analysis != null;
        public bool HasBlockingMessage => BlockingMessage.Length > 0;

        [ObservableProperty]
        private int _readCount;

        [ObservableProperty]
        private int _createCount;

        [ObservableProperty]
        private int _updateCount;

        [ObservableProperty]
        private int _ignoredCount;

        [ObservableProperty]
        private int _errorCount;

        [ObservableProperty]
        private int _warningCount;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasBlockingMessage))]
        private string _blockingMessage = string.Empty;

        [ObservableProperty]
        private string _controlSummary = string.Empty;

        [ObservableProperty]
        private bool _hasIssues;

        /// <summary>0 = tous, 1 = erreurs, 2 = avertissements.</summary>
        [ObservableProperty]
        private int _issueFilterIndex;

        [ObservableProperty]
        private string _issueSearch = string.Empty;

        [ObservableProperty]
        private string _issueCountText = string.Empty;

        [ObservableProperty]
        private System.Collections.ObjectModel.ObservableCollection<ImportIssue> _visibleIssues = new();

        [ObservableProperty]
        private System.Collections.ObjectModel.ObservableCollection<string> _newItems = new();

        [ObservableProperty]
        private bool _hasNewItems;

        /// <summary>
        /// Plain properties without change notifications; ShowAnalysis raises PreviewChanged after
        /// replacing them so the view can rebuild the preview grid.
        /// </summary>
        public IReadOnlyList<string> PreviewHeaders { get; private set; } = Array.Empty<string>();
        public IReadOnlyList<string[]> PreviewRows { get; private set; } = Array.Empty<string[]>();

        [ObservableProperty]
        private string _previewTitle = string.Empty;

        /// <summary>
        /// True means create and update; false means create only. IsModeCreate is its inverse.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsModeCreate))]
        private bool _isModeUpdate;

        /// <summary>
        /// Setting IsModeCreate to true clears IsModeUpdate, while setting it to false changes
        /// nothing; only the choice being switched on acts, as with a pair of exclusive choices.
        /// </summary>
        public bool IsModeCreate { get => !IsModeUpdate; set { if (value) IsModeUpdate = false; } }

        [ObservableProperty]
        private bool _autoCreate = true;

        /// <summary>
        /// True skips rows in error; false means all or nothing. IsAllOrNothing is its inverse and
        /// behaves the same way as IsModeCreate.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsAllOrNothing))]
        private bool _skipErrors;

        /// <summary>
        /// Setting IsAllOrNothing to true clears SkipErrors; setting it to false does nothing.
        /// </summary>
        public bool IsAllOrNothing { get => !SkipErrors; set { if (value) SkipErrors = false; } }

        [ObservableProperty]
        private bool _generateReferences;

        /// <summary>
        /// Starts at today's date; OnStockDateChanged brings any future date back to today.
        /// </summary>
        [ObservableProperty]
        private DateTimeOffset? _stockDate = DateTime.Today;

        /// <summary>
        /// Upper bound for the stock date, recalculated as today's date on each read.
        /// </summary>
        public DateTimeOffset MaxStockDate => DateTime.Today;

        /// <summary>
        /// Rebuilds the visible issue list from the current analysis, the filter and the search
        /// text. Without an analysis it works on an empty list.
        /// </summary>
        private void RefreshIssues()
        {
            var issues = Analysis?.Issues ?? new List<ImportIssue>();

            // Any filter value other than 1 or 2 shows every issue.
            IEnumerable<ImportIssue> selected = IssueFilterIndex switch
            {
                1 => issues.Where(i => i.IsError),
                2 => issues.Where(i => !i.IsError),
                _ => issues
            };

            string search = IssueSearch.Trim();
            if (search.Length > 0)
            {
                selected = selected.Where(i =>
                    i.Message.Contains(search, StringComparison.OrdinalIgnoreCase)
                    || i.Column.Contains(search, StringComparison.OrdinalIgnoreCase)
                    || i.LineDisplay.Equals(search, StringComparison.OrdinalIgnoreCase));
            }

            // The sort by line keeps the analysis order for issues on the same line.
            var list = selected.OrderBy(i => i.Line).ToList();
            VisibleIssues = new System.Collections.ObjectModel.ObservableCollection<ImportIssue>(list);
            // HasIssues uses the unfiltered count, so the issue area stays visible even when the
            // search matches nothing.
            HasIssues = issues.Count > 0;
            // Example: with 10 issues and 3 matching the filter, the text reads "3 problème(s)
            // affiché(s) sur 10".
            IssueCountText = issues.Count == 0 ? "Aucun problème relevé."
                : $"{list.Count:N0} problème(s) affiché(s) sur {issues.Count:N0}";
        }

        [ObservableProperty]
        private string _progressText = string.Empty;

        /// <summary>
        /// Converts the option properties into what ImportService expects. Reference generation
        /// only applies to products, and a missing stock date falls back to today with the time
        /// removed.
        /// </summary>
        private ImportOptions CurrentOptions() => new()
        {
            Mode = IsModeUpdate ? "CreationEtMiseAJour" : "Creation",
            AutoCreate = AutoCreate,
            SkipErrors = SkipErrors,
            GenerateReferences = IsProducts && GenerateReferences,
            StockDate = StockDate.HasValue ? StockDate.Value.Date : DateTime.Today,
        };

        /// <summary>
        /// Both handlers re-filter the existing analysis; neither one reruns the check.
        /// </summary>
        partial void OnIssueFilterIndexChanged(int value) => RefreshIssues();
        partial void OnIssueSearchChanged(string value) => RefreshIssues();

        /// <summary>
        /// The table is taken as non-null, so callers must check _table first, as RunAnalysisAsync
        /// and Import do.
        /// </summary>
        private ImportRequest CurrentRequest() => new()
        {
            Type = Definition.Type,
            Table = _table!,
            Mapping = CurrentMapping(),
            Options = CurrentOptions()
        };

        // Changer une option relance le contrôle du fichier.
        partial void OnIsModeUpdateChanged(bool value) => OnOptionChanged();
        partial void OnAutoCreateChanged(bool value) => OnOptionChanged();
        partial void OnSkipErrorsChanged(bool value) => OnOptionChanged();
        partial void OnGenerateReferencesChanged(bool value) => OnOptionChanged();
        /// <summary>
        /// Only clamps the date and explains why. The new date is read when the next request is
        /// built; this handler starts no analysis itself.
        /// </summary>
        partial void OnStockDateChanged(DateTimeOffset? value) { if (value.HasValue && value.Value.Date > DateTime.Today) { StockDate = DateTime.Today; ErrorMessage = "La date du stock initial ne peut pas être dans le futur : elle a été ramenée à aujourd'hui."; } }

        /// <summary>
        /// Copies the analysis counts, summary, list of new items and preview into bound
        /// properties, then refreshes the issue list.
        /// </summary>
        private void ShowAnalysis(ImportAnalysis analysis)
        {
            Analysis = analysis;
            ReadCount = analysis.Read;
            CreateCount = analysis.ToCreate;
            UpdateCount = analysis.ToUpdate;
            IgnoredCount = analysis.Ignored;
            ErrorCount = analysis.ErrorRows;
            WarningCount = analysis.WarningCount;
            BlockingMessage = analysis.BlockingMessage;

            // When the file cannot be imported, the summary repeats the blocking message instead
            // of counts.
            ControlSummary = analysis.CanImport
                ? $"{analysis.ToCreate:N0} création(s) et {analysis.ToUpdate:N0} mise(s) à jour prêtes à être importées."
                : analysis.BlockingMessage;

            // Synthèse de ce qui sera créé automatiquement.
            var lines = new List<string>();
            // Only importable product rows decide which new reference values are listed; rows in
            // error do not.
            var products = analysis.ImportableRows.Select(r => r.Plan).OfType<ProductPlan>().ToList();

            // Lists a group only when it has values, showing at most 15. Example: 20 new units
            // give "(20)", the first 15 names and an ellipsis.
            void add(string label, IReadOnlyCollection<string> values)
            {
                if (values.Count == 0) return;
                var shown = values.Take(15).ToList();
                lines.Add($"{label} ({values.Count}) : {string.Join(", ", shown)}{(values.Count > shown.Count ? "…" : string.Empty)}");
            }

            // Un libellé nouveau n'est signalé que s'il est utilisé par une ligne importable.
            add("Catégories nouvelles à créer", analysis.NewCategories.Where(c =>
                products.Any(p => p.Categorie == c || (p.Categorie ?? string.Empty).StartsWith(c + " > ", StringComparison.Ordinal))).ToList());
            add("Unités nouvelles à créer", analysis.NewUnits.Where(u => products.Any(p => p.Unite == u)).ToList());
            add("Marques créées", analysis.NewBrands.Where(b => products.Any(p => p.Marque == b)).ToList());
            var withVariants = products.Where(p => p.HasVariants).ToList();

            // Attribute names are compared after ProductCategory.Normalize, so names that differ
            // only in the way Normalize ignores still match.
            add("Attributs nouveaux à créer", analysis.NewAttributes.Where(n => withVariants.Any(
                p => p.AttributeNames.Any(x => ProductCategory.Normalize(x) == ProductCategory.Normalize(n)))).ToList());
            // A new value is written "name : value". It is rebuilt from each variant by pairing
            // attribute k with value k, so the two lists must stay aligned by position.
            add("Valeurs d'attributs nouvelles à créer", analysis.NewAttributeValues.Where(v => withVariants.Any(
                p => p.Variants.Any(x =>
                    p.AttributeNames.Select((n, k) => n + " : " + x.Values[k]).Contains(v)))).ToList());
            if (withVariants.Count > 0)
                lines.Add($"Articles à variantes : {withVariants.Count:N0} article(s), {withVariants.Sum(p => p.Variants.Count):N0} variante(s).");
            add("Emplacements créés", analysis.NewLocations.Where(l => products.Any(p => p.Emplacement == l)).ToList());
            add("Fournisseurs créés", analysis.NewSuppliers.Where(s => products.Any(p => p.Supplier == s)).ToList());
            // New customers are listed only when their key is used by an importable warranty row;
            // the set makes each lookup direct.
            var customerKeys = analysis.ImportableRows.Select(r => r.Plan).OfType<WarrantyPlan>().Select(p => p.CustomerKey).ToHashSet();
            add("Clients créés", analysis.NewCustomers.Where(c => customerKeys.Contains(c.Key)).Select(c => c.Name).ToList());

            NewItems = new System.Collections.ObjectModel.ObservableCollection<string>(lines);
            HasNewItems = lines.Count > 0;

            PreviewHeaders = analysis.PreviewHeaders;
            PreviewRows = analysis.PreviewRows.ToList();
            // Example: 120 rows to import give "Aperçu des 50 première(s) ligne(s)"; 8 give 8.
            int total = analysis.ToCreate + analysis.ToUpdate;
            PreviewTitle = total == 0
                ? "Aperçu : aucune ligne à importer"
                : $"Aperçu des {Math.Min(50, total)} première(s) ligne(s) telles qu'elles seront enregistrées";
            PreviewChanged?.Invoke();
            RefreshIssues();
        }

        /// <summary>
        /// Writes the issues of the current analysis to a workbook whose suggested name is taken
        /// from the source file.
        /// </summary>
        [RelayCommand]
        private async Task DownloadErrorReport()
        {
            if (Analysis == null || PickSaveFileAsync == null || !IsAllowed) return;
            ErrorMessage = string.Empty;

            var path = await PickSaveFileAsync("Rapport d'erreurs - " + Path.GetFileNameWithoutExtension(Analysis.Table.FileName) + ".xlsx");
            if (string.IsNullOrWhiteSpace(path)) return;

            try
            {
                // The analysis is copied to a local so the background export uses the one in place
                // when the command started.
                var analysis = Analysis;
                await Task.Run(() => ImportService.ExportErrorReport(_user, analysis, path));
                if (OpenFileAsync != null) await OpenFileAsync(path);
            }
            catch (Exception ex)
            {
                ErrorMessage = "Le rapport n'a pas pu être enregistré : " + ex.Message;
            }
        }

        /// <summary>
        /// Relance le contrôle. Retourne faux si l'analyse a échoué ou a été remplacée
        /// entre-temps (l'utilisateur a fait un autre choix).
        /// </summary>
        public async Task<bool> RunAnalysisAsync()
        {
            if (_table == null || !IsAllowed) return false;

            // Example: an option change during a running check gives version 2; when check 1
            // returns, 1 ≠ 2, so its result is dropped and IsBusy stays set until check 2
            // finishes.
            int version = ++_analysisVersion;
            IsBusy = true;
            BusyText = "Contrôle du fichier…";
            try
            {
                // The request is built on the calling thread, before the background task starts,
                // from the current mapping and options.
                var request = CurrentRequest();
                var analysis = await Task.Run(async () =>
                {
                    var db = _contextFactory();
                    try
                    {
                        return await ImportService.AnalyzeAsync(db, _user, request);
                    }
                    finally
                    {
                        await db.DisposeAsync();
                    }
                });

                if (version != _analysisVersion) return false;
                ShowAnalysis(analysis);
                return true;
            }
            catch (Exception ex)
            {
                // ImportException and UnauthorizedAccessException carry messages meant for the
                // user and are shown as is; anything else is logged and shown with a prefix.
                if (ex is not ImportException and not UnauthorizedAccessException)
                    LoggerService.LogException(ex, "ImportWizardViewModel.RunAnalysis");
                ErrorMessage = ex is ImportException or UnauthorizedAccessException
                    ? ex.Message
                    : "Le contrôle a échoué : " + ex.Message;
                return false;
            }
            finally
            {
                // Only the newest run clears IsBusy, so an older run finishing first does not
                // unlock the controls while a newer check is still running.
                if (version == _analysisVersion)
                    IsBusy = false;
            }
        }

        private void OnOptionChanged()
        {
            // Avant l'étape de contrôle, ou pendant l'import, une option modifiée ne relance pas l'analyse.
            if (_suspendOptionAnalysis || _table == null || Step < 4 || IsImporting) return;
            // Fire and forget: RunAnalysisAsync catches its own exceptions, so discarding the task
            // loses only its result.
            _ = RunAnalysisAsync();
        }

        // -------------------------------------------------------------------------------------
        // Étape 5 : lancement de l'import
        // -------------------------------------------------------------------------------------

        public bool CanLaunch => Analysis is { CanImport: true } && !IsBusy && !IsImporting;

        /// <summary>
        /// Set for the whole Import command, from the confirmation prompt to the result. The
        /// attributes refresh the navigation and launch states.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanGoBack), nameof(CloseLabel), nameof(CanLaunch))]
        private bool _isImporting;

        [ObservableProperty]
        private double _progressPercent;

        [ObservableProperty]
        private bool _hasResult;

        [ObservableProperty]
        private bool _resultIsSuccess;

        [ObservableProperty]
        private string _resultTitle = string.Empty;

        [ObservableProperty]
        private string _resultText = string.Empty;

        [ObservableProperty]
        private bool _hasResultReport;

        /// <summary>Lot d'import créé par le dernier import réussi.</summary>
        public ImportBatch? ResultBatch { get; private set; }

        /// <summary>
        /// Path of the file behind _table. LoadFileAsync compares it with FilePath to skip a second
        /// read.
        /// </summary>
        private string _loadedPath = string.Empty;

        /// <summary>
        /// Clears the result and the progress shown on step 6; it runs before a new launch and when
        /// going back from step 6.
        /// </summary>
        private void ResetResult()
        {
            HasResult = false;
            ResultTitle = string.Empty;
            ResultText = string.Empty;
            HasResultReport = false;
            ProgressPercent = 0;
            ProgressText = string.Empty;
        }

        [RelayCommand]
        private async Task Import()
        {
            // Repeats the launch conditions for calls made while the button is disabled, and makes
            // sure a table and an analysis exist for the messages below.
            if (!CanLaunch || _table == null || Analysis == null) return;
            // Set before the duplicate check and the confirmation, so Import and Back stay
            // disabled while the prompt is open.
            IsImporting = true;
            ErrorMessage = string.Empty;

            try
            {
                var request = CurrentRequest();

                // The confirmation shows the counts from the last analysis. The line about rows in
                // error appears only when there are any.
                string confirm = $"Lancer l'import « {Definition.Label} » du fichier « {_table.FileName} » ?"
                    + $"\n\n{Analysis.ToCreate:N0} création(s), {Analysis.ToUpdate:N0} mise(s) à jour"
                    + (Analysis.ErrorRows > 0 ? $", {Analysis.ErrorRows:N0} ligne(s) en erreur ignorée(s)" : string.Empty) + ".\nUne sauvegarde de la base est faite juste avant.";

                {
                    var db = _contextFactory();
                    try
                    {
                        // Compares the file hash with earlier imports of the same type; when one
                        // matches, a warning with its date and number is placed before the usual
                        // question.
                        var previous = await ImportService.FindSameFileAsync(db, request.Type, _table.Hash);
                        if (previous != null)
                        {
                            confirm = $"ATTENTION : ce fichier a déjà été importé le {previous.FormattedDate} (import {previous.Numero}).\n"
                                + "L'importer une seconde fois peut créer des doublons ou échouer.\n\n" + confirm;
                        }
                    }
                    finally
                    {
                        await db.DisposeAsync();
                    }
                }

                bool confirmed = ConfirmAsync != null && await ConfirmAsync(confirm);
                // A refused or missing confirmation leaves the wizard on step 5; the finally block
                // then leaves HasResult false.
                if (!confirmed) return;

                ResetResult();
                // The wizard moves to the result step before the work starts, so progress is shown
                // there.
                Step = 6;
                ProgressText = "Préparation…";
                _importCancellation = new CancellationTokenSource();
                var token = _importCancellation.Token;

                void report(ImportProgress p)
                {
                    ProgressPercent = p.Percent;
                    ProgressText = p.Message;
                }
                // Progress<T> sends each report to the synchronization context captured here, so
                // the bound progress properties are updated on the calling thread.
                var progress = new Progress<ImportProgress>(report);

                var result = await Task.Run(async () =>
                {
                    var db = _contextFactory();
                    try
                    {
                        return await ImportService.ExecuteAsync(db, _user, request, progress, token);
                    }
                    finally
                    {
                        await db.DisposeAsync();
                    }
                });

                // Set only after ExecuteAsync returns normally; it stays true for the rest of the
                // wizard and then locks step 6 through CanGoBack.
                Imported = true;
                ResultBatch = result.Batch;
                ProgressPercent = 100;
                ResultIsSuccess = true;
                ResultTitle = "Import terminé";
                ResultText = $"{result.Batch.NbCreees:N0} créé(s), {result.Batch.NbMisesAJour:N0} mis à jour, "
                    + $"{result.Batch.NbIgnorees:N0} ignoré(s), {result.Batch.NbErreurs:N0} en erreur, {result.Batch.NbAvertissements:N0} avertissement(s).\n\n"
                    + $"Sauvegarde préalable : {result.Batch.CheminSauvegarde}\n"
                    + "L'import peut être annulé depuis Paramètres > Données > Historique des imports, tant que les données importées n'ont pas été utilisées.";
                // The report button appears only when the batch says it has a report;
                // OpenResultReport checks the same flag.
                HasResultReport = result.Batch.HasReport;
            }
            catch (OperationCanceledException)
            {
                // Reached when CancelImport triggers the token; the result step then shows the
                // cancellation.
                ResultIsSuccess = false;
                ResultTitle = "Import annulé";
                ResultText = "L'import a été interrompu : aucune donnée n'a été enregistrée.";
            }
            catch (Exception ex)
            {
                if (ex is not ImportException and not UnauthorizedAccessException)
                    LoggerService.LogException(ex, "ImportWizardViewModel.Import");
                ResultIsSuccess = false;
                ResultTitle = "Import impossible";
                // The result text says that no data was saved, after the exception message.
                ResultText = ex.Message + "\n\nAucune donnée n'a été enregistrée.";
            }
            finally
            {
                // The source is disposed and cleared in every case, so a later CancelImport finds
                // null and returns.
                _importCancellation?.Dispose();
                _importCancellation = null;
                // Le résultat n'apparaît que si l'étape 6 a bien été atteinte (import lancé).
                HasResult = Step == 6;
                IsImporting = false;
                // Imported is not an observable property, so the step marks and CanGoBack are
                // refreshed here by hand.
                UpdateSteps();
                OnPropertyChanged(nameof(CanGoBack));
            }
        }

        [RelayCommand]
        private void CancelImport()
        {
            // Does nothing outside an import. Cancellation is cooperative: ExecuteAsync stops when
            // it next checks the token.
            if (!IsImporting || _importCancellation == null) return;
            ProgressText = "Annulation en cours…";
            // A disposed source throws on Cancel; that case is ignored, so a late click has no
            // effect.
            try { _importCancellation.Cancel(); }
            catch (ObjectDisposedException) { }
        }

        [RelayCommand]
        private async Task OpenResultReport()
        {
            var batch = ResultBatch;
            // Opens the report path of the last successful batch only when that batch reports one
            // and the window provides a way to open files.
            if (batch is { HasReport: true } && OpenFileAsync != null)
            {
                await OpenFileAsync(batch.CheminRapport!);
            }
        }

        // -------------------------------------------------------------------------------------
        // Réglages posés depuis la fenêtre parente
        // -------------------------------------------------------------------------------------

        /// <summary>Charge un fichier déjà choisi (depuis la fenêtre parente).</summary>
        public async Task<bool> SetFileAsync(string path)
        {
            // Does not change the step; it only loads the file and builds the mapping, as Browse
            // does without the picker.
            FilePath = path;
            return await LoadFileAsync();
        }

        /// <summary>Règle les options avant le lancement. Retourne faux si le contrôle a échoué.</summary>
        public async Task<bool> SetOptionsAsync(bool update, bool autoCreate, bool skipErrors, bool generateReferences = false)
        {
            // Without this flag each assignment below would start its own analysis through
            // OnOptionChanged once step 4 is reached; the flag is cleared even if an assignment
            // throws.
            _suspendOptionAnalysis = true;
            try
            {
                IsModeUpdate = update;
                AutoCreate = autoCreate;
                SkipErrors = skipErrors;
                GenerateReferences = generateReferences;
            }
            finally { _suspendOptionAnalysis = false; }
            // Runs one check whatever the current step; it returns false when no table is loaded,
            // when the check fails or when a newer check has replaced it.
            return await RunAnalysisAsync();
        }
    }
}
