/*
 * Records a refund received from a supplier against that supplier's unallocated credit. It also
 * shows a live preview of the accounting entry. On load, it reads the credit per supplier and
 * fills the supplier list. Each change to the supplier, mode, operator, account or amount
 * recomputes the preview from a request built out of the current form fields. Validation builds
 * the same request, checks it, and passes it to SupplierReturnService. A confirmation then closes
 * the window with true. Escape or Cancel close it with false.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.ViewModels;
using Microsoft.EntityFrameworkCore;

namespace Mon_Gestionnaire_Pro.Views;

/// <summary>
/// Saisie d'un remboursement reçu d'un fournisseur pour un CRÉDIT NON IMPUTÉ,
/// avec montant saisi manuellement (le fournisseur peut rembourser
/// partiellement) et aperçu de l'écriture comptable.
/// </summary>
public partial class SupplierRefundWindow : Window
{
    /// <summary>
    /// Supplier to preselect once loading finishes; it is only used if that supplier appears among
    /// the suppliers that have a credit.
    /// </summary>
    private readonly int? _initialSupplierId;
    /// <summary>
    /// Maps supplier id to its unallocated credit amount. It is filled by InitializeAsync and read
    /// when the supplier changes to show the credit and prefill the amount.
    /// </summary>
    private Dictionary<int, decimal> _credits = new();
    /// <summary>
    /// Blocks a second save while one is running, since both the button and F10 reach
    /// ValidateAsync.
    /// </summary>
    private bool _isSaving;

    public SupplierRefundWindow() : this(null) { }

    public SupplierRefundWindow(int? supplierId)
    {
        InitializeComponent();
        _initialSupplierId = supplierId;
        DpDate.SelectedDate = DateTimeOffset.Now;
        CmbMode.ItemsSource = SupplierRefundReceived.Modes;
        CmbOperateur.ItemsSource = SupplierPaymentMode.Operateurs;

        // Each handler ends by refreshing the preview, so any field change keeps the entry preview
        // in sync.
        CmbSupplier.SelectionChanged += async (_, _) => await OnSupplierChangedAsync();
        CmbMode.SelectionChanged += async (_, _) => await OnModeChangedAsync();
        CmbOperateur.SelectionChanged += async (_, _) => await OnOperateurChangedAsync();
        CmbCompte.SelectionChanged += async (_, _) => await RefreshPreviewAsync();
        TxtMontant.TextChanged += async (_, _) => await RefreshPreviewAsync();
        // Database loading waits for Loaded, so the controls are already built when the supplier
        // list is assigned.
        Loaded += async (_, _) => await InitializeAsync();
    }

    private int? SelectedSupplierId =>
        (CmbSupplier.SelectedItem as FilterOption)?.Id;

    /// <summary>
    /// Falls back to "Virement" when no mode is selected, so the request always carries a mode.
    /// </summary>
    private string SelectedMode =>
        CmbMode.SelectedItem as string ?? "Virement";

    private async Task InitializeAsync()
    {
        try
        {
            await using var db = new AppDbContext();
            _credits = await SupplierReturnService.GetUnallocatedCreditsAsync(db);

            // Libellés + tri alphabétique des fournisseurs ayant un crédit.
            var names = await db.Suppliers.AsNoTracking()
                .Where(s => _credits.Keys.Contains(s.Id))
                .ToDictionaryAsync(s => s.Id, s => s.Name);

            // Builds labels as name plus formatted credit. A supplier id with no matching name row
            // gets the generic "Fournisseur". The options are sorted by the full label.
            var options = _credits
                .Select(c => new FilterOption
                {
                    Id = c.Key,
                    Label = (names.TryGetValue(c.Key, out var n) ? n : "Fournisseur")
                            + " — crédit : " + AppConfig.FormatAmount(c.Value)
                })
                .OrderBy(o => o.Label)
                .ToList();
            CmbSupplier.ItemsSource = options;
            // Setting the index fires SelectionChanged, which runs OnModeChangedAsync and loads
            // the treasury accounts for that mode.
            CmbMode.SelectedIndex = 1;

            // With no supplier holding a credit, validation is disabled and no supplier is
            // preselected.
            if (options.Count == 0)
            {
                TxtCredit.Text = "Aucun fournisseur n'a de crédit non imputé à rembourser.";
                BtnValidate.IsEnabled = false;
                return;
            }

            // Picks the requested supplier if it has a credit. Otherwise it picks the single
            // option when exactly one exists, and otherwise nothing.
            CmbSupplier.SelectedItem =
                options.FirstOrDefault(o => o.Id == _initialSupplierId)
                ?? (options.Count == 1 ? options[0] : null);
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "SupplierRefundWindow.InitializeAsync");
            ShowError($"Chargement impossible : {ex.Message}");
        }
    }

    private async Task OnSupplierChangedAsync()
    {
        if (SelectedSupplierId is int sid && _credits.TryGetValue(sid, out var c))
        {
            TxtCredit.Text = "Crédit non imputé disponible : " + AppConfig.FormatAmount(c);
            // Prefills the full credit with no decimals in invariant format, for example 15000.4
            // becomes "15000". The user can lower it for a partial refund.
            TxtMontant.Text = c.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
        }
        await RefreshPreviewAsync();
    }

    private async Task OnModeChangedAsync()
    {
        var mode = SelectedMode;
        // The operator choice only applies to Mobile Money, so its panel is hidden for other
        // modes.
        PnlOperateur.IsVisible = mode == "Mobile Money";
        TxtCompteLabel.Text = mode == "Mobile Money"
            ? "Compte Mobile Money *" : "Compte bancaire *";

        try
        {
            await using var db = new AppDbContext();
            var accounts = await Services.SupplierDebtService.GetTreasuryAccountsAsync(db, mode);
            CmbCompte.ItemsSource = accounts.Select(a => new FilterOption
            {
                Id = a.Id,
                Label = a.DisplayCodeAndName
            }).ToList();
            // For Mobile Money the account linked to the chosen operator is preferred. If there is
            // no match, or the match is not in the list, the first account is selected.
            var matched = mode == "Mobile Money"
                ? AccountingService.MatchTreasuryAccountByOperator(accounts, CmbOperateur.SelectedItem as string)
                : null;
            CmbCompte.SelectedItem = matched == null
                ? ((System.Collections.Generic.List<FilterOption>)CmbCompte.ItemsSource!).FirstOrDefault()
                : ((System.Collections.Generic.List<FilterOption>)CmbCompte.ItemsSource!)
                    .FirstOrDefault(o => o.Id == matched.Id)
                  ?? ((System.Collections.Generic.List<FilterOption>)CmbCompte.ItemsSource!).FirstOrDefault();
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "SupplierRefundWindow.OnModeChangedAsync");
        }
        await RefreshPreviewAsync();
    }

    private async Task OnOperateurChangedAsync()
    {
        // Operator changes are ignored outside Mobile Money, where the account does not depend on
        // the operator.
        if (SelectedMode != "Mobile Money") return;
        try
        {
            await using var db = new AppDbContext();
            var accounts = await Services.SupplierDebtService.GetTreasuryAccountsAsync(db, SelectedMode);
            var matched = AccountingService.MatchTreasuryAccountByOperator(accounts, CmbOperateur.SelectedItem as string);
            // The account selection only changes when the matched account exists in the list
            // already shown; otherwise the current choice stays.
            if (matched != null && CmbCompte.ItemsSource is IEnumerable<FilterOption> src)
            {
                var pick = src.FirstOrDefault(o => o.Id == matched.Id);
                if (pick != null) CmbCompte.SelectedItem = pick;
            }
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "SupplierRefundWindow.OnOperateurChangedAsync");
        }
        await RefreshPreviewAsync();
    }

    /// <summary>
    /// Reads the form into a request. A missing supplier becomes id 0, which callers treat as "not
    /// chosen". The amount is rounded to whole units, so a parsed 1250.6 becomes 1251.
    /// </summary>
    private SupplierRefundRequest BuildRequest() => new()
    {
        SupplierId = SelectedSupplierId ?? 0,
        Date = DpDate.SelectedDate?.DateTime ?? DateTime.Today,
        Mode = SelectedMode,
        Operateur = CmbOperateur.SelectedItem as string,
        Montant = Math.Round(AmountParser.Parse(TxtMontant.Text)),
        Reference = TxtReference.Text,
        TreasuryAccountId = (CmbCompte.SelectedItem as FilterOption)?.Id
    };

    private async Task RefreshPreviewAsync()
    {
        try
        {
            var request = BuildRequest();
            // Without a supplier or a positive amount the preview is cleared rather than computed.
            if (request.SupplierId == 0 || request.Montant <= 0)
            {
                IcPreview.ItemsSource = null;
                return;
            }
            await using var db = new AppDbContext();
            IcPreview.ItemsSource = await SupplierReturnService.PreviewRefundEntryAsync(db, request);
        }
        catch (Exception ex)
        {
            // Preview failures are only logged; the user sees no error while typing.
            LoggerService.LogException(ex, "SupplierRefundWindow.RefreshPreviewAsync");
        }
    }

    private async void OnValidateClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => await ValidateAsync();

    /// <summary>
    /// F10 validates and marks the key handled. Escape closes with a false result, like Cancel.
    /// </summary>
    protected override async void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Key == Key.F10)
        {
            e.Handled = true;
            await ValidateAsync();
        }
        else if (e.Key == Key.Escape)
        {
            Close(false);
        }
    }

    private async Task ValidateAsync()
    {
        // Clears any previous error before rechecking the user, the supplier and the amount in
        // that order.
        if (_isSaving) return;
        HideError();
        var user = CurrentSession.CurrentUser;
        if (user == null) { ShowError("Aucun utilisateur connecté."); return; }

        var request = BuildRequest();
        if (request.SupplierId == 0) { ShowError("Choisissez le fournisseur."); return; }
        if (request.Montant <= 0)
        {
            ShowError("Saisissez un montant supérieur à 0.");
            TxtMontant.Focus();
            return;
        }

        // The flag and the disabled button are both reset in finally, so a failed save leaves the
        // form usable again.
        _isSaving = true;
        BtnValidate.IsEnabled = false;
        try
        {
            var refund = await SupplierReturnService.RegisterRefundAsync(request, user, null);
            await new ConfirmDialog($"Remboursement {refund.Numero} de {refund.FormattedMontant} enregistré.", true)
                .ShowDialog<bool>(this);
            Close(true);
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException)
        {
            ShowError(ex.Message);
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "SupplierRefundWindow.ValidateAsync");
            ShowError("Erreur lors de l'enregistrement du remboursement : " + ex.Message);
        }
        finally
        {
            _isSaving = false;
            BtnValidate.IsEnabled = true;
        }
    }

    private void OnCancelClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Close(false);

    /// <summary>
    /// Shows the message in the error text block; HideError only hides it, leaving the old text
    /// until the next ShowError.
    /// </summary>
    private void ShowError(string message)
    {
        TxtError.Text = message;
        TxtError.IsVisible = true;
    }

    private void HideError() => TxtError.IsVisible = false;
}
