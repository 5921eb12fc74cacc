/*
 * Records an expense through a form with date, category, label, supplier or free-text beneficiary,
 * pre-tax amount, VAT rate and payment mode. Every field change recomputes VAT and the total and
 * rebuilds an accounting-entry preview. The constructor wires control events to async handlers and
 * defers database loading to the Loaded event. InitializeAsync loads categories and suppliers,
 * then sets the payment mode, which runs OnModeChangedAsync to adapt the panels and treasury
 * accounts. Each handler opens its own short-lived AppDbContext, and BuildRequest turns the
 * current form into the ExpenseRequest used for the preview.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;

public partial class ExpenseWindow : Window
{
    /// <summary>
    /// Chooses the initial payment-mode index in InitializeAsync: 0 when true, 1 otherwise.
    /// </summary>
    private readonly bool _cashPreselected;
    /// <summary>
    /// Opens supplier creation and returns true when a supplier was added; when null, the
    /// new-supplier button stays hidden and its click does nothing.
    /// </summary>
    private readonly Func<Task<bool>>? _showAddSupplierAsync;
    /// <summary>
    /// Passed through to the request as PieceJustificativeSourcePath.
    /// </summary>
    private string? _justificatifPath;
    private bool _isSaving;

    public Expense? CreatedExpense { get; private set; }

    /// <summary>
    /// Neither preselects cash nor offers supplier creation.
    /// </summary>
    public ExpenseWindow() : this(false, null)
    {
    }

    public ExpenseWindow(bool cashPreselected, Func<Task<bool>>? showAddSupplierAsync)
    {
        InitializeComponent();
        _cashPreselected = cashPreselected;
        _showAddSupplierAsync = showAddSupplierAsync;

        // The due date defaults to 30 days after today and is only shown for the deferred "APayer"
        // mode.
        DpDate.SelectedDate = DateTimeOffset.Now;
        DpEcheance.SelectedDate = DateTimeOffset.Now.AddDays(30);

        // Order matters: SelectedTaux maps index 1 to 18 and any other index to 0.
        CmbTva.ItemsSource = new[] { "0 % (non récupérable)", "18 %" };
        CmbTva.SelectedIndex = 0;
        CmbMode.ItemsSource = ModeLabels;
        CmbOperateur.ItemsSource = SupplierPaymentMode.Operateurs;

        // Supplier creation needs both a callback and edit rights.
        BtnNewSupplier.IsVisible = showAddSupplierAsync != null && SupplierAuthorization.CanEdit;

        // Each of these events rebuilds the request and may query the database for the preview, so
        // typing a long amount triggers one refresh per keystroke.
        TxtMontantHT.TextChanged += async (_, _) => await RefreshAsync();
        TxtLibelle.TextChanged += async (_, _) => await RefreshAsync();
        CmbTva.SelectionChanged += async (_, _) => await RefreshAsync();
        CmbCategorie.SelectionChanged += async (_, _) => await RefreshAsync();
        CmbCompte.SelectionChanged += async (_, _) => await RefreshAsync();
        // The free beneficiary panel appears when the "Aucun" option (Id null) or nothing is
        // selected.
        CmbSupplier.SelectionChanged += (_, _) => PnlBeneficiaireLibre.IsVisible = !SelectedSupplierId.HasValue;
        CmbMode.SelectionChanged += async (_, _) => await OnModeChangedAsync();
        CmbOperateur.SelectionChanged += async (_, _) => await OnOperateurChangedAsync();

        Loaded += async (_, _) => await InitializeAsync();
    }

    private int? SelectedSupplierId => (CmbSupplier.SelectedItem as FilterOption)?.Id;

    /// <summary>
    /// With no selection the mode counts as cash; otherwise the index is read positionally from
    /// ExpensePaymentMode.All, so ModeLabels must list modes in the same order.
    /// </summary>
    private string SelectedMode =>
        CmbMode.SelectedIndex < 0 ? "Espèces" : ExpensePaymentMode.All[CmbMode.SelectedIndex];

    private decimal SelectedTaux => CmbTva.SelectedIndex == 1 ? 18m : 0m;

    private async Task InitializeAsync()
    {
        try
        {
            await using var db = new AppDbContext();
            CmbCategorie.ItemsSource = await ExpenseService.GetActiveCategoriesAsync(db);
            await LoadSuppliersAsync(db, null);
            // Set last so its SelectionChanged handler runs OnModeChangedAsync, which shows the
            // right panels and triggers the first refresh.
            CmbMode.SelectedIndex = _cashPreselected ? 0 : 1;
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "ExpenseWindow.InitializeAsync");
            ShowError("Chargement impossible : " + ex.Message);
        }
    }

    private async Task LoadSuppliersAsync(AppDbContext db, int? selectId)
    {
        // The null-Id entry comes first so it can serve as the fallback selection.
        var options = new List<FilterOption>
        {
            new FilterOption { Id = null, Label = "— Aucun (saisie libre) —" }
        };
        options.AddRange(await db.Suppliers
            .AsNoTracking()
            .Where(s => !s.IsArchived)
            .OrderBy(s => s.Name)
            .Select(s => new FilterOption { Id = s.Id, Label = s.Name })
            .ToListAsync());

        CmbSupplier.ItemsSource = options;
        // If selectId is null or no longer among active suppliers, the "Aucun" entry is selected.
        CmbSupplier.SelectedItem = options.FirstOrDefault(o => o.Id == selectId) ?? options[0];
    }

    private async void OnNewSupplierClick(object? sender, RoutedEventArgs e)
    {
        if (_showAddSupplierAsync == null)
            return;

        try
        {
            await using var before = new AppDbContext();
            // Captures the highest supplier Id before the dialog opens (0 for an empty table) so
            // that the supplier added by the dialog can be found afterwards as the newest Id above
            // it.
            var lastId = await before.Suppliers.MaxAsync(s => (int?)s.Id) ?? 0;

            if (!await _showAddSupplierAsync())
                return;

            await using var db = new AppDbContext();
            var newId = await db.Suppliers
                .Where(s => s.Id > lastId)
                .OrderByDescending(s => s.Id)
                .Select(s => (int?)s.Id)
                .FirstOrDefaultAsync();
            // If no newer Id exists, newId is null and the "Aucun" entry is selected.
            await LoadSuppliersAsync(db, newId);
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "ExpenseWindow.OnNewSupplierClick");
            ShowError(ex.Message);
        }
    }

    private async Task OnModeChangedAsync()
    {
        var mode = SelectedMode;
        var isCash = mode == "Espèces";
        var isDebt = mode == "APayer";

        PnlOperateur.IsVisible = mode == "Mobile Money";
        PnlEcheance.IsVisible = isDebt;
        // Account and reference fields only apply to bank and Mobile Money modes, not to cash or
        // debts.
        PnlCompte.IsVisible = !isCash && !isDebt;
        PnlReference.IsVisible = !isCash && !isDebt;
        TxtCompteLabel.Text = mode == "Mobile Money" ? "Compte Mobile Money *" : "Compte bancaire *";
        BrdModeInfo.IsVisible = isCash || isDebt;

        try
        {
            await using var db = new AppDbContext();
            if (isCash)
            {
                var session = await db.CashSessions
                    .AsNoTracking()
                    .FirstOrDefaultAsync(s => s.Statut == "Ouverte");
                // Cash expenses show the open session's expected cash, or a warning when no
                // session is open.
                TxtModeInfo.Text = session == null
                    ? "Aucune caisse n'est ouverte : une dépense en espèces exige une session de caisse ouverte."
                    : $"Session {session.Numero} — espèces attendues en caisse : {AppConfig.FormatAmount(CashRegisterService.ComputeExpectedCash(session.Id, db))}. Une sortie de caisse « Dépense » sera créée.";
            }
            else if (isDebt)
            {
                TxtModeInfo.Text = "La dépense devient une dette : elle apparaîtra dans l'onglet « À payer » jusqu'à son règlement. Un fournisseur enregistré est obligatoire.";
            }
            else
            {
                var accounts = await SupplierDebtService.GetTreasuryAccountsAsync(db, mode);
                var options = accounts
                    .Select(a => new FilterOption { Id = a.Id, Label = a.DisplayCodeAndName })
                    .ToList();
                CmbCompte.ItemsSource = options;

                // For Mobile Money the account matching the chosen operator is preferred; if none
                // matches, or the match is missing from the list, the first account is used.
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
            // Failures are only logged, and the refresh below still runs.
            LoggerService.LogException(ex, "ExpenseWindow.OnModeChangedAsync");
        }

        await RefreshAsync();
    }

    private async Task OnOperateurChangedAsync()
    {
        // The operator only drives account selection in Mobile Money mode.
        if (SelectedMode != "Mobile Money")
            return;

        try
        {
            await using var db = new AppDbContext();
            var accounts = await SupplierDebtService.GetTreasuryAccountsAsync(db, SelectedMode);
            var matched = AccountingService.MatchTreasuryAccountByOperator(accounts, CmbOperateur.SelectedItem as string);
            // The current account is replaced only when the matched account is present in the list
            // already loaded by OnModeChangedAsync.
            if (matched != null && CmbCompte.ItemsSource is IEnumerable<FilterOption> options)
            {
                var option = options.FirstOrDefault(o => o.Id == matched.Id);
                if (option != null)
                    CmbCompte.SelectedItem = option;
            }
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "ExpenseWindow.OnOperateurChangedAsync");
        }

        await RefreshAsync();
    }

    private ExpenseRequest BuildRequest()
    {
        // Missing inputs fall back to defaults: no date gives today and no category gives 0, which
        // RefreshAsync treats as incomplete.
        return new ExpenseRequest
        {
            Date = DpDate.SelectedDate?.DateTime ?? DateTime.Today,
            CategoryId = (CmbCategorie.SelectedItem as ExpenseCategory)?.Id ?? 0,
            Libelle = TxtLibelle.Text ?? string.Empty,
            SupplierId = SelectedSupplierId,
            NomBeneficiaire = TxtBeneficiaire.Text,
            NumeroPiece = TxtNumeroPiece.Text,
            MontantHT = AmountParser.Parse(TxtMontantHT.Text),
            TauxTVA = SelectedTaux,
            ModeReglement = SelectedMode,
            Operateur = CmbOperateur.SelectedItem as string,
            TreasuryAccountId = (CmbCompte.SelectedItem as FilterOption)?.Id,
            Reference = TxtReference.Text,
            PieceJustificativeSourcePath = _justificatifPath,
            DateEcheance = DpEcheance.SelectedDate?.DateTime,
            Notes = TxtNotes.Text
        };
    }

    private async Task RefreshAsync()
    {
        var request = BuildRequest();
        // Math.Round uses banker's rounding, so 1000.5 becomes 1000 and 1000.6 becomes 1001 before
        // VAT is computed.
        var montantHT = Math.Round(request.MontantHT);
        var (tva, ttc) = ExpenseService.ComputeAmounts(montantHT, request.TauxTVA);
        TxtTva.Text = AppConfig.FormatAmount(tva);
        TxtTtc.Text = AppConfig.FormatAmount(ttc);

        try
        {
            // VAT and total are already shown, but the entry preview is cleared until the amount
            // is positive and a category is chosen.
            if (montantHT <= 0 || request.CategoryId == 0)
            {
                IcPreview.ItemsSource = null;
                return;
            }

            await using var db = new AppDbContext();
            IcPreview.ItemsSource = await ExpenseService.PreviewEntryAsync(db, request);
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "ExpenseWindow.RefreshAsync");
        }
    }
}
