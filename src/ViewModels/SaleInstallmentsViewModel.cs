/*
 * Loads a credit sale's net remaining balance and its stored installment plan into editable draft
 * rows. The user can regenerate the rows from a count, interval and first date, or add and remove
 * rows, and then save or clear the plan through SaleInstallmentService. Each draft is hooked so
 * that editing its amount recomputes the running total against the remaining balance. After a
 * successful save or clear, the view model sets HasChanges and reloads from the database, so the
 * rows then reflect what was stored. Every operation opens and disposes its own database context
 * from the factory.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.ViewModels;

// Échéancier d'une vente à crédit : le plan est proposé en échéances calculées
// ou en lignes pré-remplies — le gérant ajuste les montants et les dates puis
// enregistre, ou supprime le plan pour revenir à une échéance unique.
public partial class SaleInstallmentsViewModel : ObservableObject
{
    private readonly Func<AppDbContext> _dbFactory;
    private readonly Func<User?> _currentUser;
    private readonly int _saleId;

    public ObservableCollection<InstallmentDraft> Items { get; } = [];

    [ObservableProperty] private string _title = string.Empty;
    [ObservableProperty] private decimal _resteAPayer;
    /// <summary>
    /// Nombre and Intervalle are decimals but are truncated with an int cast where they are used,
    /// so 2.7 becomes 2.
    /// </summary>
    [ObservableProperty] private decimal _nombre = 3;
    [ObservableProperty] private decimal _intervalle = 30;
    [ObservableProperty] private DateTime? _premiereEcheance = DateTime.Today.AddDays(30);
    [ObservableProperty] private string _totalDisplay = string.Empty;
    [ObservableProperty] private bool _totalIsValid;
    [ObservableProperty] private string _statusMessage = string.Empty;
    [ObservableProperty] private bool _statusIsError;
    [ObservableProperty] private bool _hasPlan;

    public SaleInstallmentsViewModel(int saleId, Func<AppDbContext>? dbFactory = null,
        Func<User?>? currentUser = null)
    {
        _saleId = saleId;
        // Both factories can be injected; without them, a fresh AppDbContext and the session user
        // are used.
        _dbFactory = dbFactory ?? (() => new AppDbContext());
        _currentUser = currentUser ?? (() => CurrentSession.CurrentUser);
    }

    public string FormattedReste => AppConfig.FormatAmount(ResteAPayer);

    /// <summary>
    /// This is set after a successful save or clear and is never reset here, so it tells the caller
    /// that stored data changed at least once.
    /// </summary>
    public bool HasChanges { get; private set; }

    partial void OnResteAPayerChanged(decimal value) => OnPropertyChanged(nameof(FormattedReste));

    [RelayCommand]
    public async Task LoadAsync()
    {
        await using var db = _dbFactory();
        // FirstAsync throws if no sale has this id.
        var sale = await db.Sales
            .AsNoTracking()
            .Include(s => s.Customer)
            .Include(s => s.CreditNotes)
            .ThenInclude(c => c.Refunds)
            .FirstAsync(s => s.Id == _saleId);
        Title = $"Échéancier — {sale.NumeroDisplay} — {sale.Customer?.Nom ?? sale.NomClient}";
        // The balance is assigned before UpdateTotal runs below, so the total is checked against
        // the freshly loaded balance.
        ResteAPayer = sale.ResteAPayerNet;

        var lines = await SaleInstallmentService.GetPlanAsync(db, _saleId);
        // HasPlan reflects the stored lines only; unsaved drafts do not change it.
        HasPlan = lines.Count > 0;
        Items.Clear();
        foreach (var line in lines)
            Add(new InstallmentDraft
            {
                Rang = line.Rang,
                Date = line.DateEcheance,
                Montant = line.Montant,
                Statut = $"{line.Statut} — reste {line.FormattedReste}"
            });
        UpdateTotal();
    }

    private void Add(InstallmentDraft draft)
    {
        draft.PropertyChanged += (_, e) =>
        {
            // Only amount edits refresh the total; date edits do not.
            if (e.PropertyName == nameof(InstallmentDraft.Montant)) UpdateTotal();
        };
        Items.Add(draft);
    }

    private void UpdateTotal()
    {
        var total = Items.Sum(i => i.Montant ?? 0m);
        // A gap of up to 1 is tolerated. With a balance of 1000, a total of 999.50 is valid, while
        // 998 is not and shows a gap of 2. The gap is positive when the rows fall short.
        TotalIsValid = Items.Count > 0 && Math.Abs(total - ResteAPayer) <= 1m;
        TotalDisplay = Items.Count == 0 ? string.Empty
            : TotalIsValid
                ? $"Total : {AppConfig.FormatAmount(total)} — conforme au reste à payer."
                : $"Total : {AppConfig.FormatAmount(total)} — écart de "
                  + $"{AppConfig.FormatAmount(ResteAPayer - total)} avec le reste à payer.";
    }

    [RelayCommand]
    private void Generate()
    {
        try
        {
            // A missing first date falls back to 30 days from today. Invalid inputs surface as an
            // ArgumentException, which is reported in the status message.
            var plan = SaleInstallmentService.BuildEqualPlan(
                ResteAPayer, (int)Nombre, PremiereEcheance ?? DateTime.Today.AddDays(30), (int)Intervalle);
            Items.Clear();
            var rang = 1;
            foreach (var (date, montant) in plan)
                Add(new InstallmentDraft { Rang = rang++, Date = date, Montant = montant });
            UpdateTotal();
            StatusMessage = string.Empty;
        }
        catch (ArgumentException ex)
        {
            StatusIsError = true;
            StatusMessage = ex.Message;
        }
    }

    [RelayCommand]
    private void AddLine()
    {
        var last = Items.LastOrDefault();
        // The new row comes one interval after the last row, or after today if there are no rows.
        // The interval is floored at one day, so an interval of 0 still moves the date forward.
        var nextDate = (last?.Date ?? DateTime.Today).AddDays((int)Math.Max(1, Intervalle));
        // The new row takes the uncovered part of the balance: a balance of 1000 with 600 already
        // planned gives 400, and an over-covered balance gives 0.
        var reste = Math.Max(0m, ResteAPayer - Items.Sum(i => i.Montant ?? 0m));
        Add(new InstallmentDraft { Rang = Items.Count + 1, Date = nextDate, Montant = reste });
        UpdateTotal();
    }

    [RelayCommand]
    private void RemoveLine(InstallmentDraft? draft)
    {
        if (draft == null) return;
        Items.Remove(draft);
        // Ranks are renumbered so that they stay contiguous from 1.
        for (var i = 0; i < Items.Count; i++) Items[i].Rang = i + 1;
        UpdateTotal();
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        var user = _currentUser();
        // With no current user, nothing is saved and no message is shown.
        if (user == null) return;
        try
        {
            // Dates are checked before a context is opened; empty amounts are sent as 0.
            if (Items.Any(i => i.Date == null))
                throw new ArgumentException("Chaque échéance doit avoir une date.");
            await using var db = _dbFactory();
            await SaleInstallmentService.SetPlanAsync(db, _saleId,
                Items.Select(i => (i.Date!.Value, i.Montant ?? 0m)).ToList(), user);
            HasChanges = true;
            // Reloading replaces the drafts with the stored lines, including their status text.
            await LoadAsync();
            StatusIsError = false;
            StatusMessage = "Échéancier enregistré : les relances et les retards suivent désormais ces dates.";
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException
            or UnauthorizedAccessException)
        {
            StatusIsError = true;
            StatusMessage = ex.Message;
        }
    }

    [RelayCommand]
    private async Task ClearAsync()
    {
        var user = _currentUser();
        if (user == null) return;
        try
        {
            await using var db = _dbFactory();
            await SaleInstallmentService.ClearPlanAsync(db, _saleId, user);
            HasChanges = true;
            await LoadAsync();
            StatusIsError = false;
            StatusMessage = "Échéancier supprimé : la vente reprend une échéance unique.";
        }
        catch (UnauthorizedAccessException ex)
        {
            StatusIsError = true;
            StatusMessage = ex.Message;
        }
    }
}
