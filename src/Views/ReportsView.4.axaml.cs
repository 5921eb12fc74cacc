/*
 * Code-behind for the reports screen. It sets the number of card grid columns from the view width
 * and starts report loading only after a render pass, using a shared counter so stale or unloaded
 * requests are dropped. It watches the view model's loading flag to run a process scan on each new
 * load. Two row buttons handle audits: one opens a detail page through the retractable menu's
 * navigation controller, briefly opening that menu; the other writes a JSON restore file built
 * from the row's suspect entries and restore values matched by key.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class ReportsView : UserControl
    {
        /// <summary>
        /// Tags each deferred load request; both a new request and Unloaded increment it, so a
        /// waiting request whose captured id no longer matches is abandoned.
        /// </summary>
        private int _loadSequence;
        /// <summary>
        /// Kept with the exact delegate below so that same delegate can be detached later; a fresh
        /// lambda could not be removed from PropertyChanged.
        /// </summary>
        private ReportsViewModel? _subscribedViewModel;
        private System.ComponentModel.PropertyChangedEventHandler? _viewModelPropertyChangedHandler;

        /// <summary>
        /// Read by the card panel binding and written from OnSizeChanged.
        /// </summary>
        public static readonly StyledProperty<int> CardColumnCountProperty =
            AvaloniaProperty.Register<ReportsView, int>(nameof(CardColumnCount));

        public int CardColumnCount
        {
            get => GetValue(CardColumnCountProperty);
            set => SetValue(CardColumnCountProperty, value);
        }

        /// <summary>
        /// Shared template whose UniformGrid binds Columns to CardColumnCount on the nearest
        /// ReportsView ancestor, so every panel built from it follows resizes without code touching
        /// the panel.
        /// </summary>
        private static readonly FuncTemplate<Panel?> CardItemsPanelTemplate = new(() =>
        {
            var panel = new UniformGrid();
            panel.Bind(UniformGrid.ColumnsProperty, new Binding(nameof(CardColumnCount))
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ReportsView)
                }
            });
            return panel;
        });

        public ReportsView()
        {
            InitializeComponent();
            this.DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object? sender, EventArgs e)
        {
            // The same instance is already subscribed; subscribing again would run detection twice
            // per loading change.
            if (ReferenceEquals(DataContext, _subscribedViewModel))
            {
                return;
            }

            if (_subscribedViewModel is not null && _viewModelPropertyChangedHandler is not null)
            {
                _subscribedViewModel.PropertyChanged -= _viewModelPropertyChangedHandler;
            }

            // Cleared before the type check so a null or foreign DataContext leaves no
            // subscription behind.
            _subscribedViewModel = null;
            _viewModelPropertyChangedHandler = null;

            if (DataContext is ReportsViewModel vm)
            {
                _viewModelPropertyChangedHandler = (_, args) =>
                {
                    // Only a change to IsReportLoading that leaves it true starts detection; the
                    // change back to false is ignored.
                    if (args.PropertyName == nameof(ReportsViewModel.IsReportLoading) && vm.IsReportLoading)
                    {
                        DetectDevelopmentInfoAsync(vm);
                    }
                };
                vm.PropertyChanged += _viewModelPropertyChangedHandler;
                _subscribedViewModel = vm;
            }
        }

        protected override void OnSizeChanged(SizeChangedEventArgs e)
        {
            base.OnSizeChanged(e);
            // Example: width 1500 gives 3 columns, 1800 or more gives 4, anything below 1320 gives
            // 2.
            CardColumnCount = e.NewSize.Width >= 1800
                ? 4
                : e.NewSize.Width >= 1320
                    ? 3
                    : 2;
        }

        private void Root_OnUnloaded(object? sender, RoutedEventArgs e)
        {
            // Invalidates any LoadReportsAfterShellRenderedAsync still waiting, so a view removed
            // from the tree does not start loading.
            _loadSequence++;
        }

        public async Task LoadReportsAfterShellRenderedAsync()
        {
            var requestId = ++_loadSequence;

            // Queuing an empty action at Render priority and then yielding lets pending UI work
            // run before the report load starts.
            await Dispatcher.UIThread.InvokeAsync(
                () => { },
                DispatcherPriority.Render);

            await Task.Yield();

            // Stop when a newer request or an unload changed the counter, the context is not a
            // ReportsViewModel, or the view is hidden.
            if (requestId != _loadSequence ||
                DataContext is not ReportsViewModel vm ||
                !IsVisible)
            {
                return;
            }

            await vm.LoadReportsAsync();
        }

        private async void BtnAuditAccountingOtherModule_Click(object? sender, RoutedEventArgs e)
        {
            // Rows with a count of zero or less do nothing.
            if (sender is not Button { DataContext: AccountingOtherModuleAuditViewModel row } button ||
                row.Count <= 0 ||
                DataContext is not ReportsViewModel vm)
            {
                return;
            }

            var retractableMenu = FindParentRetractableMenu();
            // Prior menu state is captured so the finally block can put back only what this
            // handler changed.
            var wasPinned = retractableMenu?.IsPinned == true;
            var wasOpen = retractableMenu?.IsOpen == true;

            // Lorsque le menu retractable est en mode "detache" (IsPinned=false et IsOpen=false),
            // il doit etre ouvert pour que les ContextFlyout non partages s'affichent au-dessus.
            if (retractableMenu is not null && !wasPinned)
            {
                retractableMenu.SetCurrentValue(Mon_Gestionnaire_Pro.Controls.RetractableMenu.IsOpenProperty, true);
            }

            try
            {
                // Awaited before the page is built because the subtitle reports items.Count
                // against row.SuspiciousCount.
                var items = await vm.LoadAccountingOtherModuleRowsForAuditAsync(row);

                // The page view model gets callbacks bound to vm, so edits made on that page act
                // through the reports view model.
                var page = new OtherModuleTransfersView
                {
                    DataContext = new OtherModuleTransfersPageViewModel(
                        vm.RefreshMainViewData,
                        vm.RestoreAdjustment,
                        (sourceModule, referenceId, newAmount, restoreOriginalBeforeUpdate) => vm.UpdateSourceRequestedAmount(sourceModule, referenceId, newAmount, restoreOriginalBeforeUpdate),
                        (sourceModule, referenceId) => vm.RestoreSourceRequestedAmount(sourceModule, referenceId))
                    {
                        Title = row.ExportTitle,
                        Subtitle = $"Elements modifies dans {row.CombinedTargetModule ?? row.IndividualTargetModule ?? row.SourceModule} - {items.Count} element(s) conserve(s) sur {row.SuspiciousCount} detecte(s)."
                    }
                };

                // Without a NavigationController on the menu, the page is built but never shown.
                if (retractableMenu?.Controller is NavigationController navigationController)
                {
                    navigationController.NavigateTo(page);
                }
            }
            finally
            {
                // Runs even if loading throws; it closes the menu only when this handler opened
                // it, leaving pinned menus and menus that were already open as they were.
                if (retractableMenu is not null && !wasPinned && !wasOpen)
                {
                    retractableMenu.SetCurrentValue(Mon_Gestionnaire_Pro.Controls.RetractableMenu.IsOpenProperty, false);
                }
            }
        }

        private async void BtnSaveAccountingOtherModuleFile_Click(object? sender, RoutedEventArgs e)
        {
            // Requires a positive count, a ReportsViewModel context and a TopLevel for the storage
            // provider.
            if (sender is not Button { DataContext: AccountingOtherModuleAuditViewModel item } button ||
                item.Count <= 0 ||
                DataContext is not ReportsViewModel vm ||
                TopLevel.GetTopLevel(this) is not { } topLevel)
            {
                return;
            }

            var file = await topLevel.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Enregistrer le fichier incoherent",
                SuggestedFileName = $"MGP_{item.SuspectModuleName}_{item.SourceReferenceId}.json",
                DefaultExtension = "json",
                FileTypeChoices =
                [
                    new FilePickerFileType("Fichier sauvegarde JSON")
                    {
                        Patterns = ["*.json"],
                        MimeTypes = ["application/json"]
                    }
                ]
            });

            // A null result means the picker was cancelled, so nothing is loaded or written.
            if (file is null)
            {
                return;
            }

            // Only suspect rows are exported; the header's suspect_count counts them while
            // total_count keeps item.Count.
            var suspectItems = item.DistinctItems
                .Where(row => row.IsSuspect)
                .ToList();
            var values = await vm.LoadOtherModuleFileRestoreValuesAsync(item);
            // Resolved once and stamped on every exported item as well as on the file header.
            var (suspectModuleName, suspectReferenceId) = TryResolveSuspectModuleReference(item);
            var fileItems = suspectItems.Select(row =>
            {
                // This key is looked up in the loaded restore values; when it is missing, the
                // mgp_requested and mgp_validated fields fall back to the row's own values.
                var key = BuildFileRestoreKey(
                    row.OriginModuleName,
                    row.OriginReferenceId,
                    row.Reference,
                    row.Title,
                    row.EntryDate,
                    row.EntryType);
                var restore = values.TryGetValue(key, out var value) ? value : null;
                // Anonymous member names are serialized as written, so renaming one changes the
                // JSON property name in the file.
                return new
                {
                    module_collection = RestoreFileExport.ToCollectionName(row.OriginModuleName),
                    module_label = row.OriginModuleName,
                    comptabilite_label = row.SourceModule,
                    reference_id = row.OriginReferenceId,
                    key,
                    date = row.EntryDate,
                    reference = row.Reference,
                    designation = row.Title,
                    amount = row.Amount,
                    entry_type = row.EntryType,
                    state = row.State,
                    beneficiary = row.Beneficiary,
                    reason = row.Reason,
                    delivery_method = row.DeliveryMethod,
                    bank_name = row.BankName,
                    observation = row.Observation,
                    suspect_module = suspectModuleName,
                    suspect_reference_id = suspectReferenceId,
                    mgp_requested = restore?.RequestedValue ?? row.MgpRequested,
                    mgp_validated = restore?.ValidatedValue ?? row.MgpValidatedDisplay,
                    comptabilite_amount = row.Amount,
                    accounting_state = row.State,
                    accounting_beneficiary = row.Beneficiary,
                    accounting_reason = row.Reason,
                    accounting_delivery_method = row.DeliveryMethod,
                    accounting_bank_name = row.BankName,
                    accounting_observation = row.Observation
                };
            }).ToList();

            // The same fileItems list is written three times: under items, data.items and
            // restore_items.
            var backup = new
            {
                app = RestoreFileExport.AppName,
                app_user = "demo_user",
                backup_type = "mgp_restore_file",
                version = 1,
                exported_at = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                module = item.SuspectModuleName,
                module_collection = RestoreFileExport.ToCollectionName(item.SuspectModuleName),
                module_label = item.SuspectModuleName,
                comptabilite_label = item.SourceModule,
                source_reference_id = item.SourceReferenceId,
                designation = item.Title,
                total_count = item.Count,
                suspect_count = suspectItems.Count,
                total_requested = item.RequestedText,
                total_validated = item.ValidatedText,
                total_suspect = item.SuspectText,
                suspect_module = suspectModuleName,
                suspect_reference_id = suspectReferenceId,
                items = fileItems,
                data = new
                {
                    items = fileItems
                },
                restore_items = fileItems
            };

            var json = System.Text.Json.JsonSerializer.Serialize(backup, new System.Text.Json.JsonSerializerOptions
            {
                WriteIndented = true
            });

            var fileName = string.IsNullOrWhiteSpace(file.Name)
                ? $"MGP_{item.SuspectModuleName}_{item.SourceReferenceId}.json"
                : file.Name;
            if (!fileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                fileName += ".json";
            }

            await using var stream = await file.OpenWriteAsync();
            // UTF8Encoding(false) writes no byte order mark; the writer is disposed before the
            // stream, so its buffer is flushed first.
            await using var writer = new StreamWriter(stream, new System.Text.UTF8Encoding(false));
            await writer.WriteAsync(json);
        }

        /// <summary>
        /// Reads the suspect module and id from ComparisonText. Example: "- BDD Foo\n- x → Bar à la
        /// ligne 12." trims to "BDD Foo" and "x → Bar à la ligne 12.", sets the name to "Foo", then
        /// the right side "Bar à la ligne 12" returns ("Bar", 12).
        /// </summary>
        private static (string SuspectModuleName, int SuspectReferenceId) TryResolveSuspectModuleReference(AccountingOtherModuleAuditViewModel row)
        {
            // These defaults are returned unchanged when no line matches a pattern.
            var suspectModuleName = row.SuspectModuleName?.Trim() ?? "";
            var suspectReferenceId = row.SourceReferenceId;

            var lines = (row.ComparisonText ?? "")
                .Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Trim().TrimStart('-').Trim())
                .ToArray();

            var first = lines.Length > 0 ? lines[0] : "";
            // The first line only overrides the name when it starts with "BDD "; its text after
            // those four characters becomes the module name.
            if (first.StartsWith("BDD ", StringComparison.OrdinalIgnoreCase))
            {
                suspectModuleName = first[4..].Trim();
            }

            if (lines.Length > 1)
            {
                // Splits into at most two parts at the arrow; without an arrow, the whole second
                // line is parsed.
                var secondParts = lines[1].Split('→', 2, StringSplitOptions.TrimEntries);
                var rightSide = secondParts.Length > 1
                    ? secondParts[1].Trim().TrimEnd('.')
                    : lines[1].Trim().TrimEnd('.');

                var byIndex = System.Text.RegularExpressions.Regex.Match(
                    rightSide,
                    @"\s+à\s+la\s+ligne\s+(\d+)",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                // The "à la ligne N" form wins and returns at once; the "id N" form is only tried
                // when it is absent, fails to parse, or leaves an empty name.
                if (byIndex.Success && int.TryParse(byIndex.Groups[1].Value, out var index))
                {
                    var candidate = rightSide[..byIndex.Index].Trim().TrimEnd('.');
                    if (!string.IsNullOrWhiteSpace(candidate))
                    {
                        suspectModuleName = candidate;
                        suspectReferenceId = index;
                        return (suspectModuleName, suspectReferenceId);
                    }
                }

                var byId = System.Text.RegularExpressions.Regex.Match(
                    rightSide,
                    @"\s+id\s+(\d+)",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                // Digits that overflow int fail TryParse and leave the earlier values in place.
                if (byId.Success && int.TryParse(byId.Groups[1].Value, out var id))
                {
                    var candidate = rightSide[..byId.Index].Trim().TrimEnd('.');
                    if (!string.IsNullOrWhiteSpace(candidate))
                    {
                        suspectModuleName = candidate;
                        suspectReferenceId = id;
                    }
                }
            }

            return (suspectModuleName, suspectReferenceId);
        }

        /// <summary>
        /// A positive referenceId gives a short key such as "Module|42"; otherwise five trimmed
        /// fields are joined, for example "Module|REF|Title|date|type", with null treated as empty.
        /// </summary>
        private static string BuildFileRestoreKey(
            string moduleName,
            int referenceId,
            string reference,
            string title,
            string entryDate,
            string entryType)
        {
            var module = (moduleName ?? "").Trim();
            if (referenceId > 0)
            {
                return $"{module}|{referenceId}";
            }

            return $"{module}|{(reference ?? "").Trim()}|{(title ?? "").Trim()}|{(entryDate ?? "").Trim()}|{(entryType ?? "").Trim()}";
        }

        /// <summary>
        /// Scans for two process names one after the other on the thread pool, then passes both
        /// flags to the view model on the UI thread.
        /// </summary>
        private async void DetectDevelopmentInfoAsync(ReportsViewModel vm)
        {
            var isVsCodeRunning = await Task.Run(() => Process.GetProcessesByName("Code").Length > 0);
            var isRiderRunning = await Task.Run(() => Process.GetProcessesByName("rider64").Length > 0);

            // After the awaits the code may already be on the UI thread, in which case the view
            // model is updated directly instead of being queued.
            if (Dispatcher.UIThread.CheckAccess())
            {
                vm.SetDetectedDevelopmentIdes(isVsCodeRunning, isRiderRunning);
                return;
            }

            await Dispatcher.UIThread.InvokeAsync(() =>
                vm.SetDetectedDevelopmentIdes(isVsCodeRunning, isRiderRunning));
        }
    }
}
