/*
 * Records a cash transfer from a register session to the safe. The constructor fills the labels
 * from the session, app config and current user, and shows the expected drawer cash only to admins
 * or the "Comptable" role. Confirming parses the typed amount and asks a "Vendeur" user for a
 * supervisor's approval. It then records the drop through the register service, optionally writes
 * and opens a PDF ticket, and closes with the movement. Cancelling closes with null.
 */
using System;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.Views;

public partial class CashDropWindow : Window
{
    private readonly CashSession _session;
    /// <summary>
    /// Set once in the constructor; it decides whether the expected-cash panel is shown.
    /// </summary>
    private readonly bool _canViewExpected;

    public CashMovement? CreatedMovement { get; private set; }

    public CashDropWindow() : this(CashRegisterService.GetActiveSession() ?? new CashSession())
    {
    }

    public CashDropWindow(CashSession session)
    {
        InitializeComponent();
        _session = session ?? new CashSession();

        var user = CurrentSession.CurrentUser;
        _canViewExpected = user is { IsAdmin: true } or { Role: "Comptable" };

        TxtSessionSubtitle.Text = $"{_session.RegisterDisplay} • Session {_session.Numero} • Caissier : {user?.DisplayName ?? _session.CaissierNom}";

        LblAmount.Text = string.Concat("Montant à transférer au coffre (", AppConfig.Currency, ") *");

        // A blank configured account falls back to 572, and only 585 gets the internal-transfer
        // wording.
        var safe = string.IsNullOrWhiteSpace(AppConfig.SafeTreasuryAccountNumber) ? "572" : AppConfig.SafeTreasuryAccountNumber.Trim();
        TxtAccountingHint.Text = safe == "585" ? "Caisse (571) → Virements internes / Coffre (585)" : $"Caisse (571) → Coffre-fort ({safe})";

        BrdSupervisorNotice.IsVisible = user?.Role == "Vendeur";

        // Sessions without a positive Id skip the expected-cash lookup.
        if (_canViewExpected && _session.Id > 0)
        {
            var expected = CashRegisterService.ComputeExpectedCash(_session.Id);
            PnlDrawerInfo.IsVisible = true;
            TxtDrawerExpected.Text = AppConfig.FormatAmount(expected);
        }

        // Pressing Enter runs the same confirm path as the button, and marking the key handled
        // stops it from being processed further.
        TxtAmount.KeyDown += (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Enter)
            {
                e.Handled = true;
                OnConfirmClick(this, new RoutedEventArgs());
            }
        };

        Loaded += (_, _) => TxtAmount.Focus();
    }

    private void OnQuickAmountClick(object? sender, RoutedEventArgs e)
    {
        // The Tag is parsed invariantly, so "50000" is formatted as "50,000" and then shown as "50
        // 000".
        if (sender is Button btn && btn.Tag is string tag && decimal.TryParse(tag, NumberStyles.Any, CultureInfo.InvariantCulture, out var val))
        {
            TxtAmount.Text = val.ToString("N0", CultureInfo.InvariantCulture).Replace(",", " ");
            BrdError.IsVisible = false;
        }
    }

    private async void OnConfirmClick(object? sender, RoutedEventArgs e)
    {
        // Needed because the Enter handler can call this while a save is still running.
        if (!BtnConfirm.IsEnabled)
            return;

        BrdError.IsVisible = false;

        var user = CurrentSession.CurrentUser;
        if (user == null)
        {
            ShowError("Aucun utilisateur authentifié."); return;
        }

        // Spaces and non-breaking spaces are removed and a comma becomes the decimal point, so "50
        // 000,5" parses as 50000.5.
        var raw = (TxtAmount.Text ?? string.Empty).Replace(" ", "").Replace("\u00A0", "").Replace(",", ".").Trim();
        if (!decimal.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var amount) || amount <= 0)
        {
            ShowError("Saisissez un montant valide supérieur à zéro."); TxtAmount.Focus(); return;
        }

        // An admin counts as their own supervisor, and other roles that are not "Vendeur" record
        // the drop with no supervisor.
        User? supervisor = user.IsAdmin ? user : null;
        if (user.Role == "Vendeur")
        {
            var msg = $"Autorisation requise pour un dégagement coffre de {AppConfig.FormatAmount(amount)} ({_session.RegisterDisplay}).";
            var authorized = await new PosLockSwitchWindow(true, msg, true).ShowDialog<User?>(this);
            // A null result means approval was not given, so the dialog stays open unchanged.
            if (authorized == null)
                return;
            supervisor = authorized;
        }

        // Disabled during the save so that a second click or Enter cannot record the drop twice.
        // It is re-enabled only on failure, because success closes the window.
        BtnConfirm.IsEnabled = false;
        try
        {
            var mvt = await CashRegisterService.RecordCashDropAsync(_session.Id, user.Id, amount, TxtSealRef.Text, TxtNote.Text, supervisor?.Id);
            CreatedMovement = mvt;

            if (ChkPrintTicket.IsChecked == true)
            {
                // Ticket errors are only logged; the movement stays recorded and the window still
                // closes.
                try
                {
                    string reportsDir = System.IO.Path.Combine(AppConfig.DataDirectory, "reports");
                    System.IO.Directory.CreateDirectory(reportsDir);
                    // Slashes in the session number are replaced so it can be used in a file name.
                    string pdfPath = System.IO.Path.Combine(reportsDir, $"DegagementCoffre_{_session.Numero.Replace('/', '_')}_{mvt.Id}.pdf");

                    PdfExportService.GenerateCashDropTicket80mmPdf(mvt, _session, user.DisplayName, supervisor?.DisplayName, TxtSealRef.Text, pdfPath);
                    FileService.OpenFile(pdfPath);
                }
                catch (Exception ex) { LoggerService.LogException(ex, "CashDropWindow.GenerateTicket"); }
            }

            Close(mvt);
        }
        catch (Exception ex)
        {
            // The service's exception message is shown as is, and the user can retry.
            ShowError(ex.Message);
            BtnConfirm.IsEnabled = true;
        }
    }

    private void ShowError(string msg)
    {
        TxtError.Text = msg;
        BrdError.IsVisible = true;
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        CreatedMovement = null;
        Close(null);
    }
}
