/*
 * Lets the user settle one supplier's open debts. When the window loads, InitializeAsync lists
 * only suppliers with a positive balance due and sets up the initial payment mode. Choosing a
 * supplier runs LoadDebtsAsync, which reads the supplier's unallocated credit and open debts,
 * builds one allocation row per debt, and rebuilds the modes so that credit compensation is
 * offered only when credit exists. Changes to the mode, operator, account or rows all end in
 * RefreshPreviewAsync, which builds a request from the current controls through BuildRequest and
 * shows the resulting accounting preview. _rows and _creditAvailable are replaced on each debt
 * load and read by the other methods.
 */
using System.Globalization;
using Avalonia.Controls;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;

public partial class SupplierPaymentWindow : Window
{
    /// <summary>
    /// Selects this supplier once, in InitializeAsync, and is then ignored.
    /// </summary>
    private readonly int? _initialSupplierId;
    /// <summary>
    /// Compared with every loaded debt's Key on each debt load, so a matching row starts selected.
    /// </summary>
    private readonly string? _initialDebtKey;
    private bool _isSaving;
    /// <summary>
    /// Together with _reloadDebtsPending, this makes LoadDebtsAsync run one load at a time and
    /// apply only the latest supplier choice.
    /// </summary>
    private bool _isLoadingDebts;
    private bool _reloadDebtsPending;
    private decimal _creditAvailable; // crédit fournisseur non imputé du fournisseur sélectionné

    /// <summary>
    /// Opens with no supplier or debt preselected.
    /// </summary>
    public SupplierPaymentWindow() : this(null, null) { }

    /// <summary>
    /// Each row has OnRowChanged attached, so the list must be detached before it is replaced or
    /// old rows would keep triggering previews.
    /// </summary>
    private List<DebtAllocationRow> _rows = new List<DebtAllocationRow>();

    public SupplierPaymentWindow(int? supplierId, string? debtKey)
    {
        InitializeComponent();
        _initialSupplierId = supplierId;
        _initialDebtKey = debtKey;

        DpDate.SelectedDate = DateTimeOffset.Now;
        // _creditAvailable is still 0 here, so only the standard modes are offered; SelectedMode
        // falls back to "Espèces" because nothing is selected yet.
        RebuildModes();
        CmbOperateur.ItemsSource = SupplierPaymentMode.Operateurs;

        CmbSupplier.SelectionChanged += async (_, _) => await LoadDebtsAsync();
        CmbMode.SelectionChanged += async (_, _) => await OnModeChangedAsync();
        CmbOperateur.SelectionChanged += async (_, _) => await OnOperateurChangedAsync();
        CmbCompte.SelectionChanged += async (_, _) => await RefreshPreviewAsync();

        KeyDown += OnWindowKeyDown;
        // Database work waits for Loaded so the constructor stays synchronous.
        Loaded += async (_, _) => await InitializeAsync();
    }

    private async Task InitializeAsync()
    {
        try
        {
            await using var db = new AppDbContext();
            var balances = await SupplierDebtService.GetSupplierBalancesAsync(db);
            var suppliers = await db.Suppliers.AsNoTracking().OrderBy(s => s.Name).ToListAsync();
            // Suppliers missing from the balance dictionary or owing 0 or less are left out, so
            // the combo box only offers suppliers with something to pay.
            var options = suppliers.Where(s => balances.TryGetValue(s.Id, out var b) && b.SoldeDu > 0)
                .Select(s => new FilterOption
                {
                    Id = s.Id,
                    Label = s.Name + " — solde dû : " + AppConfig.FormatAmount(balances[s.Id].SoldeDu)
                })
                .ToList();
            CmbSupplier.ItemsSource = options;
            await OnModeChangedAsync(); // compte/caisse du mode initial avant le chargement des dettes
            if (_initialSupplierId.HasValue)
            {
                // Assigning SelectedItem raises SelectionChanged, which starts LoadDebtsAsync. A
                // supplier without open debt is not in options, so the selection stays null and
                // the message explains why.
                CmbSupplier.SelectedItem = options.FirstOrDefault(o => o.Id == _initialSupplierId);
                if (CmbSupplier.SelectedItem == null)
                    TxtNoDebts.Text = "Ce fournisseur n'a aucune dette ouverte.";
            }
            else if (options.Count == 0)
            {
                TxtNoDebts.Text = "Aucun fournisseur n'a de dette ouverte.";
            }
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "SupplierPaymentWindow.InitializeAsync");
            ShowError("Chargement impossible : " + ex.Message);
        }
    }

    private int? SelectedSupplierId => (CmbSupplier.SelectedItem as FilterOption)?.Id;
    /// <summary>
    /// "Espèces" (cash) is the default whenever no mode item is selected.
    /// </summary>
    private string SelectedMode => (CmbMode.SelectedItem as ModeOption)?.Value ?? "Espèces";
    /// <summary>
    /// "CreditFournisseur" is the value of the extra option that RebuildModes adds only when
    /// _creditAvailable is positive.
    /// </summary>
    private bool IsCreditMode => SelectedMode == "CreditFournisseur";

    /// <summary>Modes de SupplierPaymentMode.All, complétés par un mode de
    /// compensation « Crédit fournisseur » quand le fournisseur a du crédit
    /// non imputé : compensation des dettes par le crédit, sans mouvement de
    /// trésorerie ni nouvelle écriture comptable (l'avoir est déjà au 401).</summary>
    private void RebuildModes()
    {
        // Captured before ItemsSource is replaced so the same mode can be selected again. If
        // credit mode was chosen and the new supplier has no credit, the selection falls back to
        // the first option.
        var current = SelectedMode;
        var options = SupplierPaymentMode.All
            .Select(m => new ModeOption(m, m))
            .ToList();
        if (_creditAvailable > 0)
            options.Add(new ModeOption("CreditFournisseur",
                "Crédit fournisseur (" + AppConfig.FormatAmount(_creditAvailable) + " disponible)"));
        CmbMode.ItemsSource = options;
        // A change of selection here raises CmbMode.SelectionChanged and so runs
        // OnModeChangedAsync.
        CmbMode.SelectedItem = options.FirstOrDefault(m => m.Value == current) ?? options[0];
    }

    private async Task LoadDebtsAsync()
    {
        // Guards against re-entry while a load is already running. A supplier change arriving
        // during the awaits below is queued and reloaded once the running load ends.
        if (_isLoadingDebts)
        {
            _reloadDebtsPending = true;
            return;
        }
        _isLoadingDebts = true;
        try
        {
            HideError();
            // Detaches the discarded rows so their edits no longer refresh the preview.
            foreach (var row in _rows)
                row.Changed -= OnRowChanged;
            _rows = [];
            // Reset before the query so that with no supplier, or when loading fails, the credit
            // mode is not offered.
            _creditAvailable = 0;
            if (SelectedSupplierId is int supplierId)
            {
                await using var db = new AppDbContext();
                _creditAvailable = await SupplierReturnService.GetUnallocatedCreditAsync(db, supplierId);
                var debts = await SupplierDebtService.GetOpenDebtsAsync(db, supplierId);
                _rows = debts.Select(d => new DebtAllocationRow(d)).ToList();
                foreach (var row in _rows)
                    row.Changed += OnRowChanged;
                var preselected = _rows.FirstOrDefault(r => r.Debt.Key == _initialDebtKey);
                if (preselected != null)
                    preselected.IsSelected = true;
            }
            // Runs after _creditAvailable is known so the credit mode reflects the newly selected
            // supplier.
            RebuildModes();
            IcDebts.ItemsSource = _rows;
            BrdNoDebts.IsVisible = _rows.Count == 0;
            if (_rows.Count == 0 && SelectedSupplierId is int)
                TxtNoDebts.Text = "Ce fournisseur n'a aucune dette ouverte.";
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "SupplierPaymentWindow.LoadDebtsAsync");
            ShowError("Chargement des dettes impossible : " + ex.Message);
        }
        finally
        {
            _isLoadingDebts = false;
        }
        // Checked after the finally has cleared the flag. If the supplier changed twice during the
        // awaits, a single reload reads the latest selection. The return skips the preview because
        // the reload ends with its own preview.
        if (_reloadDebtsPending)
        {
            _reloadDebtsPending = false;
            await LoadDebtsAsync();
            return;
        }
        await RefreshPreviewAsync();
    }

    private async void OnRowChanged()
    {
        await RefreshPreviewAsync();
    }

    private async Task OnModeChangedAsync()
    {
        var mode = SelectedMode;
        var isCash = mode == "Espèces";
        var isCredit = IsCreditMode;
        PnlOperateur.IsVisible = mode == "Mobile Money";
        // Cash and credit compensation use no treasury account or reference, so those panels are
        // hidden and the information box is shown instead.
        PnlCompte.IsVisible = !(isCash || isCredit);
        PnlReference.IsVisible = !(isCash || isCredit);
        BrdCashInfo.IsVisible = isCash || isCredit;
        TxtCompteLabel.Text = mode == "Mobile Money" ? "Compte Mobile Money *" : "Compte bancaire *";
        try
        {
            await using var db = new AppDbContext();
            if (isCredit)
            {
                TxtCashInfo.Text = "Compensation par le crédit fournisseur non imputé ("
                    + AppConfig.FormatAmount(_creditAvailable) + " disponible) : aucun mouvement de trésorerie "
                    + "et aucune nouvelle écriture comptable.";
            }
            else if (isCash)
            {
                // Uses the first session whose Statut is "Ouverte"; without one, a cash payment is
                // reported as not possible.
                var session = await db.CashSessions.AsNoTracking().FirstOrDefaultAsync(s => s.Statut == "Ouverte");
                TxtCashInfo.Text = session == null
                    ? "Aucune caisse n'est ouverte : un règlement en espèces exige une session de caisse ouverte."
                    : $"Session {session.Numero} — espèces attendues en caisse : {AppConfig.FormatAmount(CashRegisterService.ComputeExpectedCash(session.Id, db))}. "
                      + "Une sortie de caisse « Paiement fournisseur » sera créée.";
            }
            else
            {
                var accounts = await SupplierDebtService.GetTreasuryAccountsAsync(db, mode);
                var options = accounts.Select(a => new FilterOption { Id = a.Id, Label = a.DisplayCodeAndName }).ToList();
                CmbCompte.ItemsSource = options;
                // For Mobile Money, the account matching the chosen operator is preferred.
                // Otherwise, or when the match is not among the options, the first account is
                // used, and nothing is selected when the list is empty.
                var matched = mode == "Mobile Money"
                    ? AccountingService.MatchTreasuryAccountByOperator(accounts, CmbOperateur.SelectedItem as string)
                    : null;
                CmbCompte.SelectedItem = matched == null
                    ? options.FirstOrDefault()
                    : options.FirstOrDefault(o => o.Id == matched.Id) ?? options.FirstOrDefault();
            }
        }
        catch (Exception ex)
        {
            // Errors are only logged, and the preview below is still refreshed.
            LoggerService.LogException(ex, "SupplierPaymentWindow.OnModeChangedAsync");
        }
        await RefreshPreviewAsync();
    }

    private async Task OnOperateurChangedAsync()
    {
        // The operator only affects account choice in Mobile Money mode.
        if (SelectedMode != "Mobile Money")
            return;
        try
        {
            await using var db = new AppDbContext();
            var accounts = await SupplierDebtService.GetTreasuryAccountsAsync(db, SelectedMode);
            var matched = AccountingService.MatchTreasuryAccountByOperator(accounts, CmbOperateur.SelectedItem as string);
            // Without a match, the current account selection is left unchanged.
            if (matched != null && CmbCompte.ItemsSource is IEnumerable<FilterOption> options)
            {
                var option = options.FirstOrDefault(o => o.Id == matched.Id);
                if (option != null)
                    CmbCompte.SelectedItem = option;
            }
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "SupplierPaymentWindow.OnOperateurChangedAsync");
        }
        await RefreshPreviewAsync();
    }

    private SupplierPaymentRequest BuildRequest()
    {
        return new SupplierPaymentRequest
        {
            SupplierId = SelectedSupplierId ?? 0,
            Date = DpDate.SelectedDate?.DateTime ?? DateTime.Today,
            Mode = SelectedMode,
            Operateur = CmbOperateur.SelectedItem as string,
            TreasuryAccountId = (CmbCompte.SelectedItem as FilterOption)?.Id,
            Reference = TxtReference.Text,
            Notes = TxtNotes.Text,
            Allocations = _rows
                .Where(r => r.IsSelected && r.Montant > 0)
                .Select(r => new SupplierDebtAllocationInput
                {
                    SourceType = r.Debt.SourceType,
                    SourceId = r.Debt.SourceId,
                    Montant = r.Montant
                })
                .ToList()
        };
    }

    private async Task RefreshPreviewAsync()
    {
        var request = BuildRequest();
        // The total is updated before the early returns, so it stays current even when no preview
        // can be built.
        TxtTotal.Text = AppConfig.FormatAmount(request.Allocations.Sum(a => a.Montant));
        try
        {
            if (request.SupplierId == 0 || request.Allocations.Count == 0)
            {
                IcPreview.ItemsSource = null;
                return;
            }
            // Compensation par crédit : aucune écriture comptable supplémentaire (le 401 est déjà à l'avoir).
            if (IsCreditMode)
            {
                // Shows a single explanatory line instead of querying, because compensation posts
                // no entry.
                IcPreview.ItemsSource = new[]
                {
                    new EntryPreviewLine { Compte = "Aucune écriture comptable", Libelle = "Le compte 401 reflète déjà l'avoir du fournisseur" }
                };
                return;
            }
            await using var db = new AppDbContext();
            IcPreview.ItemsSource = await SupplierDebtService.PreviewPaymentEntryAsync(db, request);
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "SupplierPaymentWindow.RefreshPreviewAsync");
        }
    }

    private void OnAutoAllocateClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        HideError();
        if (_rows.Count == 0)
            return;
        var amount = AmountParser.Parse(TxtMontantADistribuer.Text);
        // A missing or non-positive amount means paying every debt in full. Otherwise the amount
        // is spread over debts in due-date order, then by date.
        var toAll = amount <= 0;
        foreach (var row in _rows.OrderBy(r => r.Debt.DateEcheance).ThenBy(r => r.Debt.Date))
        {
            // Example: with 150 to distribute and remaining balances of 100 and 80, the first row
            // gets 100 and the second gets 50. Any later row gets Math.Min(0, Reste) = 0 and is
            // unticked.
            var alloc = toAll ? row.Debt.Reste : Math.Min(amount, row.Debt.Reste);
            if (alloc > 0)
            {
                row.IsSelected = true;
                // The value is written with the invariant culture so the row can parse it back
                // whatever the UI culture is.
                row.MontantText = alloc.ToString(CultureInfo.InvariantCulture);
                amount -= alloc;
            }
            else
            {
                row.IsSelected = false;
            }
        }
        // Example: 250 over balances of 100 and 80 leaves 70. That excess is reported and not kept
        // as an advance.
        if (!toAll && amount > 0)
            ShowError("Le montant dépasse le total des dettes de " + AppConfig.FormatAmount(amount) + " : seules les dettes ont été affectées (pas d'acompte ni d'avance).");
    }

    private async void OnValidateClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        await ValidateAsync();
    }

    private void OnCancelClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Closes the window with false as its result.
        Close(false);
    }

    private void ShowError(string message)
    {
        // TxtError stays visible until HideError runs at the next debt load or automatic
        // allocation.
        TxtError.Text = message;
        TxtError.IsVisible = true;
    }
}
