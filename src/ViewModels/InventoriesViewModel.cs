/*
 * Loads a filtered, paged list of inventory counts with summary indicators, and exposes commands
 * that work through dialog and export delegates the view assigns. LoadAsync maps the selected
 * status index to a stored status, counts the matching rows, fetches one page newest first, copies
 * user names and line counts onto each row, then recomputes indicators across all inventories.
 * Commands that may change data reload afterwards and then raise DataChanged. A null delegate
 * makes its command do nothing, except ConfirmAsync, whose absence skips confirmation.
 */
using System;
using System.Collections.ObjectModel;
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
    /// <summary>Liste paginée des inventaires + indicateurs + actions.</summary>
    public partial class InventoriesViewModel : PagedListViewModel
    {
        public Func<Task<InventoryCount?>>? ShowNewInventoryDialogAsync { get; set; }
        public Func<InventoryCount, Task<bool>>? ShowCountDialogAsync { get; set; }
        public Func<string, Task<bool>>? ConfirmAsync { get; set; }
        public Func<InventoryCount, Task>? ExportCountSheetAsync { get; set; }
        public Func<InventoryCount, Task>? ExportGapReportAsync { get; set; }

        public event Action? DataChanged;

        [ObservableProperty] private ObservableCollection<InventoryCount> _counts = new();
        [ObservableProperty] private int _selectedStatusIndex;
        [ObservableProperty] private string _enCoursDisplay = "0";
        [ObservableProperty] private string _dernierInventaireDisplay = "Jamais";
        [ObservableProperty] private string _dernierInventaireDetail = "Aucun inventaire validé";
        [ObservableProperty] private string _dernierEcartDisplay = "—";

        [ObservableProperty] private string _manquantsDisplay = "0";

        public string[] StatusOptions { get; } = { "Tous les statuts", "En cours", "Validé", "Annulé" };
        /// <summary>
        /// Matched to StatusOptions by index: index 0 maps to null, which means no filter, and
        /// index 2 ("Validé") filters on "Valide".
        /// </summary>
        private static readonly string?[] StatusValues = { null, "EnCours", "Valide", "Annule" };

        public bool CanManageInventories => CurrentSession.CurrentUser?.CanManageInventories ?? false;
        public bool CanReviewInventories => CurrentSession.CurrentUser?.CanReviewInventories ?? false;

        partial void OnSelectedStatusIndexChanged(int value) => Reload();

        /// <summary>
        /// Both flags are computed from the current session user and have no backing field, so
        /// bound controls only pick up a change when this is called.
        /// </summary>
        public void NotifyPermissionsChanged()
        {
            OnPropertyChanged(nameof(CanManageInventories));
            OnPropertyChanged(nameof(CanReviewInventories));
        }

        public override async Task LoadAsync()
        {
            var user = CurrentSession.CurrentUser;
            // Returning here leaves the previous list and indicators unchanged.
            if (user == null || !user.CanAccessInventories) return;

            await using var db = new AppDbContext();
            var query = db.InventoryCounts.AsNoTracking().AsQueryable();
            // SelectedStatusIndex must stay between 0 and 3 or this indexing throws.
            var statut = StatusValues[SelectedStatusIndex];
            if (statut != null) query = query.Where(c => c.Statut == statut);

            // The total is taken from the filtered query before Skip/Take, so paging covers every
            // match. With CurrentPage 3 and PageSize 20, the next query skips 40 rows.
            SetPaging(await query.CountAsync());
            // Ordering by Id after the opening date keeps rows with the same date in a fixed order
            // from page to page. The projection computes the user name and both line counts inside
            // the query.
            var rows = await query
                .OrderByDescending(c => c.DateOuverture)
                .ThenByDescending(c => c.Id)
                .Skip((CurrentPage - 1) * PageSize)
                .Take(PageSize)
                .Select(c => new
                {
                    Count = c,
                    UserName = c.User != null ? c.User.Nom : "—",
                    Total = c.Lines.Count,
                    Counted = c.Lines.Count(l => l.QuantiteComptee != null)
                })
                .ToListAsync();
            // These properties are filled here from the projection. The entities are untracked, so
            // setting them saves nothing.
            foreach (var r in rows)
            {
                r.Count.UserName = r.UserName;
                r.Count.NombreProduits = r.Total;
                r.Count.NombreComptes = r.Counted;
            }
            Counts = new ObservableCollection<InventoryCount>(rows.Select(r => r.Count));

            // This count and the missing serial count below ignore the status filter and the
            // paging.
            EnCoursDisplay = (await db.InventoryCounts.CountAsync(c => c.Statut == "EnCours")).ToString();

            var last = await InventoryService.GetLastValidatedAsync(db);
            DernierInventaireDisplay = last.Exists
                ? AppConfig.FormatDate(last.Date!.Value)
                : "Jamais";
            DernierInventaireDetail = last.Exists
                ? $"{last.Count.Numero} — il y a {last.DaysAgo} jour(s)"
                : "Aucun inventaire validé";
            // The gap value is shown only to users who can review inventories. Others see a dash
            // even when a validated inventory exists.
            DernierEcartDisplay = last.Exists && user.CanReviewInventories
                ? AppConfig.FormatAmount(last.ValeurEcarts)
                : "—";

            ManquantsDisplay = (await db.SerialNumbers.CountAsync(s => s.Statut == "Manquant")).ToString();
        }

        /// <summary>
        /// The reload runs before DataChanged, so listeners are notified only after the list has
        /// been refreshed.
        /// </summary>
        private async Task AfterChangeAsync()
        {
            await SafeLoadAsync();
            DataChanged?.Invoke();
        }

        [RelayCommand]
        private async Task NewInventoryAsync()
        {
            if (!CanManageInventories || ShowNewInventoryDialogAsync == null) return;
            var created = await ShowNewInventoryDialogAsync();
            if (created == null) return;
            // The first reload shows the new count in the list before the count dialog opens. If
            // no count dialog is set, DataChanged is not raised.
            await SafeLoadAsync();
            if (ShowCountDialogAsync != null)
            {
                await ShowCountDialogAsync(created);
                await AfterChangeAsync();
            }
        }

        [RelayCommand]
        private async Task OpenCountAsync(InventoryCount? count)
        {
            if (count == null || ShowCountDialogAsync == null) return;
            await ShowCountDialogAsync(count);
            // The dialog's bool result is ignored, so the list always reloads.
            await AfterChangeAsync();
        }

        [RelayCommand]
        private async Task CancelCountAsync(InventoryCount? count)
        {
            if (count == null || !count.IsEnCours || !CanManageInventories) return;
            var user = CurrentSession.CurrentUser;
            if (user == null) return;
            if (ConfirmAsync != null &&
                !await ConfirmAsync("Annuler l'inventaire " + count.Numero + " ?\nLe comptage sera abandonné et le stock ne sera pas modifié."))
                return;
            // Errors from the cancellation or the reload are shown as a message. If
            // ShowMessageAsync is null, nothing is shown.
            try
            {
                await InventoryService.CancelAsync(count.Id, user);
                await AfterChangeAsync();
            }
            catch (Exception ex)
            {
                if (ShowMessageAsync != null) await ShowMessageAsync(ex.Message);
            }
        }

        [RelayCommand]
        private async Task ExportSheetAsync(InventoryCount? count)
        {
            // Exports change no data, so there is no reload.
            if (count != null && ExportCountSheetAsync != null)
                await ExportCountSheetAsync(count);
        }

        [RelayCommand]
        private async Task ExportReportAsync(InventoryCount? count)
        {
            if (count != null && ExportGapReportAsync != null)
                await ExportGapReportAsync(count);
        }
    }
}
