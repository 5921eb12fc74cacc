/*
 * Dialog that opens a cash session: it lists the registers, suggests an opening float for the
 * selected one, checks the amount entered and opens the session through CashRegisterService. The
 * constructor builds the register list and picks the first selection. RefreshSuggestedFloat runs
 * once at startup and again on every selection change, and it overwrites the amount field each
 * time. OnConfirmClick runs from the button or from Enter in the amount field, and it closes the
 * window with the new session as the result. Cancel closes with null.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using System;
using System.Globalization;
using System.Linq;

namespace Mon_Gestionnaire_Pro.Views;

/// <summary>
/// Fenêtre d'ouverture d'une session de caisse. Affiche l'utilisateur courant,
/// la date du jour et permet de saisir le fond de caisse initial et des notes
/// d'ouverture avant de démarrer la session.
/// </summary>
public partial class OpenCashSessionWindow : Window
{
    /// <summary>
    /// Set only when a session opens successfully, and also passed to Close as the dialog result.
    /// </summary>
    public CashSession? CreatedSession { get; private set; }
    /// <summary>
    /// Never empty: it either already contains the configured code or gets that code inserted, so
    /// indexing [0] as a fallback is valid.
    /// </summary>
    private readonly System.Collections.Generic.List<CashRegisterPreset> _registers;

    public OpenCashSessionWindow()
    {
        InitializeComponent();

        var currentUser = CurrentSession.CurrentUser;
        TxtUser.Text = currentUser != null
            ? $"{currentUser.Nom} ({currentUser.Role})"
            : "Administrateur";

        TxtDateTime.Text = AppConfig.FormatDateTime(DateTime.Now);
        LblFondCaisse.Text = $"Fond de caisse initial ({AppConfig.Currency}) *";

        _registers = CashRegisterService.PresetRegisters.ToList();
        // The configured register is compared case-insensitively after normalisation; if no preset
        // matches, it is added at the top of the list.
        string configuredCode = CashRegisterService.NormalizeRegisterCode(AppConfig.CashRegisterCode);
        if (!_registers.Any(r => string.Equals(r.Code, configuredCode, StringComparison.OrdinalIgnoreCase)))
        {
            _registers.Insert(0, new CashRegisterPreset(configuredCode,
                CashRegisterService.ResolveRegisterName(configuredCode, AppConfig.CashRegisterName)));
        }
        CmbRegister.ItemsSource = _registers;
        // Priority for the initial selection: the configured register if it has no active session,
        // then the first free register, then the first entry even if it is busy.
        CashRegisterPreset initialRegister = _registers.FirstOrDefault(r =>
            string.Equals(r.Code, configuredCode, StringComparison.OrdinalIgnoreCase) &&
            !CashRegisterService.HasActiveSession(r.Code))
            ?? _registers.FirstOrDefault(r => !CashRegisterService.HasActiveSession(r.Code))
            ?? _registers[0];
        CmbRegister.SelectedItem = initialRegister;
        // Subscribed after SelectedItem is set, so the initial refresh is the explicit call below
        // rather than a selection event.
        CmbRegister.SelectionChanged += (_, _) => RefreshSuggestedFloat();
        RefreshSuggestedFloat();

        TxtFondCaisse.KeyDown += (s, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Enter)
                OnConfirmClick(this, new RoutedEventArgs());
        };

        Loaded += (s, e) =>
        {
            TxtFondCaisse.Focus();
        };
    }

    private void RefreshSuggestedFloat()
    {
        // Falls back to the first register when nothing is selected.
        CashRegisterPreset selectedRegister = CmbRegister.SelectedItem as CashRegisterPreset ?? _registers[0];
        CashSession? lastClosedSession = CashRegisterService.GetLastClosedSession(selectedRegister.Code);
        decimal initialFloat;

        decimal? openingCash = null;
        // A database failure here is logged and ignored, so the suggestion falls through to the
        // last closure or the default float.
        try
        {
            using var context = new Data.AppDbContext();
            openingCash = Services.Commissioning.GoLiveService.GetOpeningCashFloat(context);
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "OpenCashSessionWindow - fond d'ouverture");
        }

        // Source order: the go-live opening cash, then the counted cash from the register's last
        // closure (only if above zero), then the default from settings.
        if (openingCash.HasValue)
        {
            initialFloat = openingCash.Value;
            TxtFondSource.Text = "Pré-rempli avec le solde d'espèces de l'ouverture (mise en service)";
        }
        else if (lastClosedSession != null && lastClosedSession.EspecesComptees > 0)
        {
            initialFloat = lastClosedSession.EspecesComptees;
            TxtFondSource.Text =
                $"Pré-rempli avec les espèces comptées de la clôture précédente ({lastClosedSession.RegisterDisplay} • {lastClosedSession.Numero})";
        }
        else
        {
            initialFloat = AppConfig.DefaultCashFloat;
            TxtFondSource.Text = "Fond de caisse par défaut des Paramètres";
        }

        // N0 rounds to whole units and uses invariant comma grouping, which is then swapped for
        // spaces, e.g. 1500 becomes "1,500" and then "1 500".
        TxtFondCaisse.Text = initialFloat.ToString("N0", CultureInfo.InvariantCulture)
            .Replace(",", " ");
    }

    private async void OnConfirmClick(object sender, RoutedEventArgs e)
    {
        TxtError.IsVisible = false;

        var currentUser = CurrentSession.CurrentUser;
        if (currentUser == null)
        {
            TxtError.Text = "Aucun utilisateur connecté.";
            TxtError.IsVisible = true;
            return;
        }

        // Strips normal and non-breaking spaces so the space-grouped text written by
        // RefreshSuggestedFloat parses back, e.g. "1 500" becomes "1500".
        string raw = (TxtFondCaisse.Text ?? string.Empty)
            .Replace(" ", "")
            .Replace("\u00A0", "")
            .Trim();

        // Invariant culture with NumberStyles.Any: the dot is the decimal separator. Negative
        // amounts are rejected; zero is allowed.
        if (!decimal.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var fondCaisse) || fondCaisse < 0)
        {
            TxtError.Text = "Veuillez saisir un montant de fond de caisse valide (supérieur ou égal à 0).";
            TxtError.IsVisible = true;
            return;
        }

        CashRegisterPreset register = CmbRegister.SelectedItem as CashRegisterPreset ?? _registers[0];

        try
        {
            CreatedSession = await CashRegisterService.OpenSessionAsync(
                currentUser.Id,
                fondCaisse,
                TxtNotes.Text,
                null,
                register.Code,
                register.Name);
            Close(CreatedSession);
        }
        catch (Exception ex)
        {
            TxtError.Text = ex.Message;
            TxtError.IsVisible = true;
        }
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        // Clears the result so a caller reading CreatedSession sees no session after cancelling.
        CreatedSession = null;
        Close(null);
    }
}
