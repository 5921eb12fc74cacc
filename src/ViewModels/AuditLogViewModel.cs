/*
 * Backs an audit-log screen: filters, paging and integrity-check state live in observable
 * properties, and the commands turn them into AuditService calls. LoadLogsAsync reads the filters,
 * fetches one page plus the total count, and the paging and reset commands change PageNumber or
 * the filters before calling it again. Rights are read from the current user on each access, so
 * viewing and exporting are checked at call time, and accountants get only their allowed
 * categories. Exports reuse the same filters but fetch one large page, write a PDF or Excel file,
 * then log the export. UI actions come in as delegates and are skipped when null.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    public partial class AuditLogViewModel : ViewModelBase
    {
        /// <summary>
        /// Only used to load the user list; when null, a new AppDbContext is created directly.
        /// </summary>
        private readonly Func<AppDbContext>? _contextFactory;
        /// <summary>
        /// When null, the current user is taken from CurrentSession.
        /// </summary>
        private readonly Func<User>? _currentUserProvider;

        [ObservableProperty]
        private ObservableCollection<AuditLog> logs = new();

        [ObservableProperty]
        private AuditLog? selectedLog;

        [ObservableProperty]
        private ObservableCollection<string> categories = new();

        /// <summary>
        /// "Toutes" means no category filter: loading and exporting map it to null, so it must
        /// match the entry InitializeCategories adds.
        /// </summary>
        [ObservableProperty]
        private string selectedCategory = "Toutes";

        [ObservableProperty]
        private DateTimeOffset? dateDebut;

        [ObservableProperty]
        private DateTimeOffset? dateFin;

        [ObservableProperty]
        private string searchText = string.Empty;

        [ObservableProperty]
        private ObservableCollection<User> users = new();

        [ObservableProperty]
        private User? selectedUser;

        /// <summary>
        /// One-based. Changing it refreshes the derived paging properties but does not reload by
        /// itself; the commands call LoadLogsAsync after changing it.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(PaginationInfo))]
        [NotifyPropertyChangedFor(nameof(CanPreviousPage))]
        [NotifyPropertyChangedFor(nameof(CanNextPage))]
        [NotifyPropertyChangedFor(nameof(TotalPages))]
        private int pageNumber = 1;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(TotalPages))]
        [NotifyPropertyChangedFor(nameof(PaginationInfo))]
        private int pageSize = 25;

        /// <summary>
        /// Set from the service's total for the current filters, not from the number of rows on the
        /// page.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(TotalPages))]
        [NotifyPropertyChangedFor(nameof(CanNextPage))]
        [NotifyPropertyChangedFor(nameof(PaginationInfo))]
        private int totalCount = 0;

        [ObservableProperty]
        private bool isLoading;

        /// <summary>
        /// Null while no check has run or one is in progress; true or false once a check finishes.
        /// </summary>
        [ObservableProperty]
        private bool? integrityOk;

        [ObservableProperty]
        private string integrityMessage = string.Empty;

        [ObservableProperty]
        private bool isCheckingIntegrity;

        /// <summary>
        /// The category list is built here, so it reflects whichever user is current at
        /// construction.
        /// </summary>
        public AuditLogViewModel(Func<AppDbContext>? contextFactory = null, Func<User>? currentUserProvider = null)
        {
            _contextFactory = contextFactory;
            _currentUserProvider = currentUserProvider;
            InitializeCategories();
        }

        /// <summary>
        /// Evaluated again on every access, so all rights below follow the current user without
        /// caching.
        /// </summary>
        private User? CurrentUser => _currentUserProvider != null ? _currentUserProvider() : CurrentSession.CurrentUser;

        /// <summary>
        /// With no current user these default to false, so an unauthenticated context gets no
        /// rights, like the accountant check.
        /// </summary>
        public bool IsAdmin => CurrentUser?.IsAdmin ?? false;
        public bool CanView => CurrentUser?.CanViewAuditLog ?? false;
        public bool CanExport => CurrentUser?.CanExportAuditLog ?? false;
        /// <summary>
        /// A null user gives a null role, which is not equal to "Comptable", so this is false.
        /// </summary>
        public bool IsComptable => CurrentUser?.Role == "Comptable";

        /// <summary>
        /// Example: 51 entries at 25 per page gives 2.04, rounded up to 3 pages. With 0 entries the
        /// result is clamped to 1, and a page size of 0 or less is treated as 1 to avoid dividing
        /// by zero.
        /// </summary>
        public int TotalPages => Math.Max(1, (int)Math.Ceiling(TotalCount / (double)Math.Max(1, PageSize)));
        public bool CanPreviousPage => PageNumber > 1;
        public bool CanNextPage => PageNumber < TotalPages;
        public string PaginationInfo => $"Page {PageNumber} sur {TotalPages} ({TotalCount} entrées au total)";

        /// <summary>
        /// Set by the view; every call site checks for null and then simply shows nothing.
        /// </summary>
        public Func<string, Task>? ShowMessageAsync { get; set; }
        /// <summary>
        /// Takes a title, a default file name and a filter string, and returns the chosen path, or
        /// null or blank when the user cancels.
        /// </summary>
        public Func<string, string, string, Task<string?>>? SaveFileDialogAsync { get; set; }

        /// <summary>
        /// Accountants get no "Toutes" entry, so the selection falls to their first allowed
        /// category, or "Comptabilite" if that list is empty.
        /// </summary>
        public void InitializeCategories()
        {
            Categories.Clear();

            if (IsComptable)
            {
                foreach (var cat in AuditCategory.AccountantAllowed)
                {
                    Categories.Add(cat);
                }
                SelectedCategory = Categories.FirstOrDefault() ?? "Comptabilite";
            }
            else
            {
                Categories.Add("Toutes");
                foreach (var cat in AuditCategory.All)
                {
                    Categories.Add(cat);
                }
                SelectedCategory = "Toutes";
            }
        }

        [RelayCommand]
        public async Task LoadLogsAsync()
        {
            // Without view rights it returns quietly and leaves the current Logs untouched.
            if (!CanView) return;

            IsLoading = true;
            try
            {
                // Chargement des utilisateurs pour filtre
                if (Users.Count == 0)
                {
                    // The context is disposed when this block ends.
                    using var db = _contextFactory != null ? _contextFactory() : new AppDbContext();
                    var us = await db.Users.OrderBy(u => u.Nom).ToListAsync();
                    Users = new ObservableCollection<User>(us);
                }

                var user = CurrentUser;
                var cat = SelectedCategory == "Toutes" ? null : SelectedCategory;
                var userId = SelectedUser?.Id;
                var search = string.IsNullOrWhiteSpace(SearchText) ? null : SearchText;
                // Only the calendar date of the picked values is kept. The end bound becomes the
                // last tick of the picked day, so entries logged at any time that day still match.
                DateTime? debut = DateDebut?.DateTime.Date;
                DateTime? fin = DateFin?.DateTime.Date.AddDays(1).AddTicks(-1);

                // The current user is passed along with the filters.
                var result = await AuditService.GetPagedLogsAsync(debut, fin, cat, userId, search, PageNumber, PageSize, user);
                Logs = new ObservableCollection<AuditLog>(result.Items);
                TotalCount = result.TotalCount;

                // Raised again because the generated setters skip notification when the value is
                // unchanged, and CanPreviousPage is not tied to TotalCount.
                OnPropertyChanged(nameof(TotalPages));
                OnPropertyChanged(nameof(CanPreviousPage));
                OnPropertyChanged(nameof(CanNextPage));
                OnPropertyChanged(nameof(PaginationInfo));
            }
            catch (Exception ex)
            {
                // Errors are only logged; no message is shown, and the previous page stays
                // displayed.
                LoggerService.LogException(ex, "AuditLogViewModel.LoadLogsAsync");
            }
            finally
            {
                IsLoading = false;
            }
        }

        [RelayCommand]
        public async Task PreviousPageAsync()
        {
            // PageNumber changes before the reload, so bindings show the new page number while
            // loading.
            if (CanPreviousPage)
            {
                PageNumber--;
                await LoadLogsAsync();
            }
        }

        [RelayCommand]
        public async Task NextPageAsync()
        {
            if (CanNextPage)
            {
                PageNumber++;
                await LoadLogsAsync();
            }
        }

        [RelayCommand]
        public async Task ResetFiltersAsync()
        {
            // Matches InitializeCategories: accountants return to their first allowed category,
            // and everyone else to "Toutes".
            SelectedCategory = IsComptable ? (Categories.FirstOrDefault() ?? "Comptabilite") : "Toutes";
            DateDebut = null;
            DateFin = null;
            SearchText = string.Empty;
            SelectedUser = null;
            // Back to the first page, since the old page number may be past the end of the new
            // result set.
            PageNumber = 1;
            await LoadLogsAsync();
        }

        [RelayCommand]
        public async Task VerifyIntegrityAsync()
        {
            IsCheckingIntegrity = true;
            IntegrityMessage = "Vérification cryptographique de la chaîne en cours…";
            IntegrityOk = null;

            try
            {
                // Verification runs on the thread pool so the UI stays responsive during the
                // check.
                var res = await Task.Run(() => AuditService.VerifyIntegrity());
                IntegrityOk = res.IsValid;
                if (res.IsValid)
                {
                    IntegrityMessage = $"✓ Chaîne d'audit intègre et certifiée : {res.TotalCount} événements vérifiés sans altération.";
                }
                else
                {
                    IntegrityMessage = $"✗ Altération détectée ! Ligne #{res.FaultyLogId} ({res.FaultyDate}) : {res.ErrorMessage}";
                }

                // The dialog appears only when the check completes; if it throws, the error text
                // is set but no dialog is shown.
                if (ShowMessageAsync != null)
                {
                    await ShowMessageAsync(IntegrityMessage);
                }
            }
            catch (Exception ex)
            {
                IntegrityOk = false;
                IntegrityMessage = "Erreur lors du contrôle d'intégrité : " + ex.Message;
            }
            finally
            {
                IsCheckingIntegrity = false;
            }
        }

        [RelayCommand]
        public async Task ExportPdfAsync()
        {
            // Without export rights it returns quietly, with no message.
            if (!CanExport) return;

            try
            {
                var fileName = $"Journal_Audit_{DateTime.Now:yyyyMMdd_HHmmss}.pdf";
                string? targetPath;

                // With no dialog, the file goes to the reports folder under the data directory
                // with a timestamped name; CreateDirectory does nothing if the folder already
                // exists.
                if (SaveFileDialogAsync != null)
                {
                    targetPath = await SaveFileDialogAsync("Exporter le journal d'audit (PDF)", fileName, "Fichiers PDF (*.pdf)|*.pdf");
                }
                else
                {
                    var dest = Path.Combine(AppConfig.DataDirectory, "reports");
                    Directory.CreateDirectory(dest);
                    targetPath = Path.Combine(dest, fileName);
                }

                // A cancelled dialog gives null or blank, and the export stops without writing or
                // logging anything.
                if (string.IsNullOrWhiteSpace(targetPath)) return;

                var user = CurrentUser;
                var cat = SelectedCategory == "Toutes" ? null : SelectedCategory;
                DateTime? debut = DateDebut?.DateTime.Date;
                DateTime? fin = DateFin?.DateTime.Date.AddDays(1).AddTicks(-1);

                // Uses the same filters as the screen but asks for page 1 with 1000 rows, so the
                // PDF holds at most 1000 entries whatever the on-screen page size.
                var list = (await AuditService.GetPagedLogsAsync(debut, fin, cat, SelectedUser?.Id, string.IsNullOrWhiteSpace(SearchText) ? null : SearchText, 1, 1000, user)).Items;

                // A full period is printed when both bounds are set; a single bound is described
                // on its own, and no bound as all dates.
                var periodDesc = DescribePeriod();

                AuditService.ExportPdf(list, periodDesc, targetPath);
                // The export is itself recorded in the audit log under "Donnees", with the number
                // of rows written.
                AuditService.Log("Donnees", "AUDIT_EXPORT_PDF", $"Export PDF du journal d'audit ({list.Count} lignes)");

                if (ShowMessageAsync != null)
                {
                    await ShowMessageAsync("Le journal d'audit a été exporté en PDF avec succès :\n" + targetPath);
                }

                // Opened only after the success message has been awaited.
                FileService.OpenFile(targetPath);
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "AuditLogViewModel.ExportPdfAsync");
                if (ShowMessageAsync != null)
                {
                    await ShowMessageAsync("Erreur lors de l'export PDF : " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Example: with only DateFin set it returns "Jusqu'au" followed by that date in
        /// dd/MM/yyyy; with neither set it returns "Toutes les dates".
        /// </summary>
        private string DescribePeriod()
        {
            if (DateDebut != null && DateFin != null)
                return $"Période du {DateDebut.Value:dd/MM/yyyy} au {DateFin.Value:dd/MM/yyyy}";
            if (DateDebut != null)
                return $"À partir du {DateDebut.Value:dd/MM/yyyy}";
            if (DateFin != null)
                return $"Jusqu'au {DateFin.Value:dd/MM/yyyy}";
            return "Toutes les dates";
        }

        [RelayCommand]
        public async Task ExportExcelAsync()
        {
            // Same flow as the PDF export, with an .xlsx file and a 5000-row cap.
            if (!CanExport) return;

            try
            {
                var fileName = $"Journal_Audit_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx";
                string? targetPath;

                if (SaveFileDialogAsync != null)
                {
                    targetPath = await SaveFileDialogAsync("Exporter le journal d'audit (Excel)", fileName, "Classeur Excel (*.xlsx)|*.xlsx");
                }
                else
                {
                    var dest = Path.Combine(AppConfig.DataDirectory, "reports");
                    Directory.CreateDirectory(dest);
                    targetPath = Path.Combine(dest, fileName);
                }

                if (string.IsNullOrWhiteSpace(targetPath)) return;

                var user = CurrentUser;
                var cat = SelectedCategory == "Toutes" ? null : SelectedCategory;
                DateTime? debut = DateDebut?.DateTime.Date;
                DateTime? fin = DateFin?.DateTime.Date.AddDays(1).AddTicks(-1);

                var list = (await AuditService.GetPagedLogsAsync(debut, fin, cat, SelectedUser?.Id, string.IsNullOrWhiteSpace(SearchText) ? null : SearchText, 1, 5000, user)).Items;

                var periodDesc = DescribePeriod();

                AuditService.ExportExcel(list, periodDesc, targetPath);
                // Logged only after ExportExcel returns; if writing throws, the catch block runs
                // and nothing is logged.
                AuditService.Log("Donnees", "AUDIT_EXPORT_EXCEL", $"Export Excel du journal d'audit ({list.Count} lignes)");

                if (ShowMessageAsync != null)
                {
                    await ShowMessageAsync("Le journal d'audit a été exporté en Excel avec succès :\n" + targetPath);
                }

                FileService.OpenFile(targetPath);
            }
            catch (Exception ex)
            {
                // Failures are logged and shown to the user when a message delegate is set.
                LoggerService.LogException(ex, "AuditLogViewModel.ExportExcelAsync");
                if (ShowMessageAsync != null)
                {
                    await ShowMessageAsync("Erreur lors de l'export Excel : " + ex.Message);
                }
            }
        }
    }
}
