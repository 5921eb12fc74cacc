/*
 * Builds a monthly per-seller view of net pre-tax revenue, objectives and estimated commissions.
 * The constructor fills a list of months and selects the newest one. Changing the selected month
 * starts a reload, which queries SellerPerformanceService for that month and the current user,
 * replaces the rows, keeps the same seller selected where possible and rebuilds the summary text.
 * Selecting a row copies its objective and rate into editable drafts, and the save command sends
 * those drafts to the service and then reloads. A version counter ensures that only the most
 * recent load applies its results.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    /// <summary>
    /// CA HT net par vendeur sur un mois + objectifs (modifiables par l'administrateur,
    /// simple consultation pour les commerciaux) + indication des
    /// commissions estimées selon les objectifs atteints.
    /// </summary>
    public partial class SellerPerformanceViewModel : ObservableObject
    {
        /// <summary>
        /// Each load or save opens and disposes its own context through this factory; by default it
        /// creates a new AppDbContext.
        /// </summary>
        private readonly Func<AppDbContext> _dbFactory;
        private readonly Func<User?> _currentUser;
        /// <summary>
        /// Every LoadAsync call increments this counter; a load whose number is stale by the time
        /// its query returns discards its results.
        /// </summary>
        private int _loadVersion;

        /// <summary>Mois disponibles : les 13 derniers mois.</summary>
        public ObservableCollection<SellerPeriod> Periods { get; } = new();

        public ObservableCollection<SellerPerformance> Rows { get; } = new();

        [ObservableProperty] private SellerPeriod _selectedPeriod;

        /// <summary>Ligne sélectionnée pour poser/modifier un objectif (administrateur).</summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanEdit))]
        [NotifyCanExecuteChangedFor(nameof(SaveObjectiveCommand))]
        private SellerPerformance? _selectedRow;

        // Brouillon de l'objectif édité pour la ligne sélectionnée.
        [ObservableProperty] private decimal? _editObjectif;
        [ObservableProperty] private decimal? _editTaux;

        [ObservableProperty] private string _summary = string.Empty;
        [ObservableProperty] private string _statusMessage = string.Empty;
        [ObservableProperty] private bool _statusIsError;

        public SellerPerformanceViewModel(
            Func<AppDbContext>? dbFactory = null,
            Func<User?>? currentUser = null,
            DateTime? today = null)
        {
            _dbFactory = dbFactory ?? (() => new AppDbContext());
            _currentUser = currentUser ?? (() => CurrentSession.CurrentUser);

            DateTime now = today ?? DateTime.Today;
            // Periods start from the first day of the current month and go back one month per
            // step, newest first. If today falls in March, the list runs from this March back to
            // March of the previous year.
            var first = new DateTime(now.Year, now.Month, 1);
            for (int i = 0; i < 13; i++)
            {
                var day = first.AddMonths(-i);
                Periods.Add(new SellerPeriod(day.Year, day.Month));
            }

            // This assigns the field directly, so OnSelectedPeriodChanged does not run and no load
            // starts here; LoadAsync has to be called separately for the first display.
            _selectedPeriod = Periods[0];
        }

        /// <summary>
        /// This is re-read from the user callback on every access, and a null user counts as not
        /// admin.
        /// </summary>
        public bool IsAdmin => _currentUser()?.Role == "Administrateur";
        public bool CanEdit => IsAdmin && SelectedRow != null;

        partial void OnSelectedPeriodChanged(SellerPeriod value)
        {
            // The returned task is discarded, so an exception from this load is not observed here.
            _ = LoadAsync();
        }

        partial void OnSelectedRowChanged(SellerPerformance? value)
        {
            // A null row clears both drafts.
            EditObjectif = value?.Objectif;
            EditTaux = value?.TauxCommission;
        }

        [RelayCommand]
        public async Task LoadAsync()
        {
            // The version and period are captured before the first await, so a selection change
            // during the query makes this call stale.
            int version = ++_loadVersion;
            var period = SelectedPeriod;

            await using var db = _dbFactory();
            var rows = await SellerPerformanceService.GetMonthAsync(db, period.Annee, period.Mois, _currentUser());
            if (version != _loadVersion)
            {
                return; // une sélection plus récente a pris le dessus
            }

            // The previous seller id is remembered so the same seller stays selected after a
            // refresh; otherwise selection falls back to the first row.
            int? previous = SelectedRow?.UserId;

            Rows.Clear();
            foreach (var row in rows)
            {
                Rows.Add(row);
            }

            SelectedRow = Rows.FirstOrDefault(r => previous != null && r.UserId == previous.Value)
                ?? Rows.FirstOrDefault();

            Summary = BuildSummary(rows);
        }

        private string BuildSummary(System.Collections.Generic.List<SellerPerformance> rows)
        {
            if (rows.Count == 0)
            {
                return "Aucune vente rattachée à un commercial sur ce mois.";
            }

            if (!IsAdmin)
            {
                // Un commercial ne voit que sa propre ligne : on annonce son rang.
                var mine = rows[0];
                // The objective clause is added only when the objective is positive.
                string objectf = mine.Objectif > 0
                    ? " — objectif atteint à " + mine.AtteinteDisplay + ", reste " + AppConfig.FormatAmount(mine.ResteAFaire)
                    : string.Empty;
                return $"Votre rang : {mine.RangDisplay} sur {mine.NbCommerciaux}{objectf}. " +
                       $"Commission estimée : {mine.FormattedCommission}.";
            }

            var avecObjectif = rows.Where(r => r.Objectif > 0).ToList();
            // Rows with objectives 10000, 5000 and 0 and revenue 12000, 4000 and 3000 give two
            // rows with an objective and one reached, so the summary reads "atteint par 1 sur 2".
            int atteints = avecObjectif.Count(r => r.CaHtNet >= r.Objectif);
            string reconduit = rows.Any(r => r.ObjectifReconduit) ? " (* objectif reconduit du mois précédent)" : string.Empty;

            return $"{rows.Count} commercial(aux) — CA HT net {AppConfig.FormatAmount(rows.Sum(r => r.CaHtNet))}, " +
                   $"commissions {AppConfig.FormatAmount(rows.Sum(r => r.Commission))}" +
                   (avecObjectif.Count > 0 ? $", objectif atteint par {atteints} sur {avecObjectif.Count}." : ".") +
                   reconduit;
        }

        /// <summary>
        /// The command is enabled only while CanEdit is true; it is re-evaluated when SelectedRow
        /// changes, but not when only the user changes.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanEdit))]
        private async Task SaveObjectiveAsync()
        {
            var row = SelectedRow;
            var user = _currentUser();
            // The check is repeated because the command may run after the selection or the session
            // has changed.
            if (row == null || user == null)
            {
                return;
            }

            try
            {
                await using var db = _dbFactory();
                var seller = await db.Users.FindAsync(row.UserId)
                    ?? throw new InvalidOperationException("Commercial introuvable.");

                // Null drafts are sent as 0.
                await SellerPerformanceService.SetObjectiveAsync(
                    db, seller, SelectedPeriod.Annee, SelectedPeriod.Mois, EditObjectif ?? 0, EditTaux ?? 0, user);

                StatusIsError = false;
                StatusMessage = $"Objectif de {row.Vendeur} enregistré à partir de {SelectedPeriod.Label} (reconduit les mois suivants).";

                // The reload shows the saved values, and its own errors of the filtered types are
                // reported below as well.
                await LoadAsync();
            }
            catch (Exception ex) when (ex is ArgumentException or UnauthorizedAccessException or InvalidOperationException)
            {
                // Only argument, authorization and invalid-operation errors become a status
                // message; any other exception escapes the command.
                StatusIsError = true;
                StatusMessage = ex.Message;
            }
        }
    }
}
