/*
 * Identifies a cashier or an administrator by badge scan, drawn pattern, PIN, or email and
 * password, then closes with the matched User as the dialog result. The constructor sets the
 * header from the current session and hooks Enter keys and pattern completion to the four
 * authentication methods. It then opens the tab for the first method that any eligible active user
 * has set up, and shows any lockout still running. Each attempt that reaches PosQuickAuthService
 * is passed to HandleAuthResult. On success that method records the user and closes; on failure it
 * counts toward a lockout kept in static fields, so the count carries across instances.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Pos;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace Mon_Gestionnaire_Pro.Views;

public partial class PosLockSwitchWindow : Window
{
    /// <summary>
    /// Set only after a successful attempt, just before closing, and the same user is passed to
    /// Close as the dialog result; a cancel sets it back to null.
    /// </summary>
    public User? AuthenticatedUser { get; private set; }
    /// <summary>
    /// Holds the service's label for the method that succeeded; it stays empty if the window closes
    /// without a success.
    /// </summary>
    public string UsedMethodLabel { get; private set; } = string.Empty;

    private readonly bool _requireAdmin;
    private readonly bool _allowCancel;
    /// <summary>
    /// When cancelling is not allowed, the Closing handler refuses every close until this becomes
    /// true.
    /// </summary>
    private bool _authenticated;
    /// <summary>
    /// Stops a second attempt from starting while one is still awaiting the service, for example
    /// when Enter is pressed twice on a slow lookup.
    /// </summary>
    private bool _isBusy;

    /// <summary>
    /// Static, so the failure count and lockout end survive closing this window and opening another
    /// in the same process. Five failures in a row trigger a lockout.
    /// </summary>
    private static int _consecutiveFailures;
    private static DateTime? _lockoutUntil;
    /// <summary>
    /// One timer per window drives the lockout countdown; the Closing handler stops it.
    /// </summary>
    private DispatcherTimer? _lockoutTimer;

    /// <summary>
    /// Plain cashier switch: no admin requirement, no prompt, cancel allowed.
    /// </summary>
    public PosLockSwitchWindow() : this(false, null, true) { }

    public PosLockSwitchWindow(bool requireAdmin, string? promptMessage = null, bool allowCancel = true)
    {
        InitializeComponent();

        _requireAdmin = requireAdmin;
        _allowCancel = allowCancel;

        // ConfigureHeader fills TxtEmail, which the password tab's focus choice reads.
        // CheckLockoutState runs last because SelectTab calls HideError, which would otherwise
        // wipe a lockout message shown earlier.
        ConfigureHeader(promptMessage);
        WireInputs();
        SelectBestInitialTab();
        CheckLockoutState();
    }

    private void ConfigureHeader(string? promptMessage)
    {
        var currentUser = CurrentSession.CurrentUser;

        if (_requireAdmin)
        {
            Title = "Autorisation superviseur requise";
            TxtTitle.Text = "Autorisation administrateur";
            TxtSubtitle.Text = "Badge QR/NFC, schéma, code PIN ou mot de passe d'un administrateur.";
            TxtHint.Text = "Cette autorisation est enregistrée dans le journal d'audit.";
            BtnValidatePassword.Content = "Autoriser (Administrateur)";
            // In admin mode the current cashier panel is hidden, and the prompt appears only when
            // a non-blank message was given.
            BrdCurrentCashier.IsVisible = false;

            if (!string.IsNullOrWhiteSpace(promptMessage))
            {
                TxtPrompt.Text = promptMessage;
                BrdPrompt.IsVisible = true;
            }
        }
        else
        {
            Title = _allowCancel ? "Changer de caissier" : "Poste caisse verrouillé";
            TxtTitle.Text = _allowCancel ? "Changement rapide de caissier" : "Poste caisse verrouillé";
            TxtSubtitle.Text = _allowCancel
                ? "Scannez un badge, tracez un schéma ou saisissez un code PIN pour passer la main."
                : "Poste protégé (Ctrl+L). Identifiez-vous pour reprendre ou passer la main.";
            TxtCurrentCashier.Text = currentUser != null ? currentUser.DisplayName : "Aucun caissier";
            BtnCancel.IsVisible = _allowCancel;
        }

        // The email is prefilled only when the current user could satisfy the request: anyone in
        // cashier mode, only an admin in admin mode.
        if (currentUser != null && (!_requireAdmin || currentUser.IsAdmin))
        {
            TxtEmail.Text = currentUser.Email;
        }
    }

    private void WireInputs()
    {
        // A completed pattern starts an attempt at once; the pattern tab has no validate button.
        PatternControl.PatternCompleted += async (nodes) => await AuthenticatePatternAsync(nodes);

        TxtBadgeScan.KeyDown += async (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                await AuthenticateBadgeAsync();
            }
        };

        TxtPin.KeyDown += async (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                await AuthenticatePinAsync();
            }
        };

        TxtPassword.KeyDown += async (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                await AuthenticatePasswordAsync();
            }
        };

        // With cancel disabled this blocks every close, including the title-bar button, until a
        // successful authentication sets _authenticated.
        Closing += (_, e) =>
        {
            if (!_allowCancel && !_authenticated)
            {
                e.Cancel = true;
                return;
            }
            _lockoutTimer?.Stop();
        };
    }

    /// <summary>
    /// Picks the first tab in the order badge, pattern, PIN, password for which at least one
    /// eligible active user has the matching hash. Admin mode considers only "Administrateur";
    /// cashier mode also accepts "Vendeur". Example: nobody has a badge or pattern but one seller
    /// has a PIN, so the PIN tab opens.
    /// </summary>
    private void SelectBestInitialTab()
    {
        try
        {
            using var db = new Data.AppDbContext();
            // Only the three hash columns are loaded, without tracking, since they are only tested
            // for blankness.
            var candidates = db.Users
                .AsNoTracking()
                .Where(u => u.Actif && (_requireAdmin ? u.Role == "Administrateur" : u.Role == "Administrateur" || u.Role == "Vendeur"))
                .Select(u => new
                {
                    u.PosBadgeTokenHash,
                    u.PosPatternHash,
                    u.PosPinHash
                })
                .ToList();

            if (candidates.Any(u => !string.IsNullOrWhiteSpace(u.PosBadgeTokenHash)))
            {
                SelectTab("badge");
            }
            else if (candidates.Any(u => !string.IsNullOrWhiteSpace(u.PosPatternHash)))
            {
                SelectTab("pattern");
            }
            else if (candidates.Any(u => !string.IsNullOrWhiteSpace(u.PosPinHash)))
            {
                SelectTab("pin");
            }
            else
            {
                SelectTab("password");
            }
        }
        catch
        {
            // Any failure while reading users falls back to the badge tab.
            SelectTab("badge");
        }
    }

    private void SelectTab(string tab)
    {
        HideError();

        PanelBadge.IsVisible = tab == "badge";
        PanelPattern.IsVisible = tab == "pattern";
        PanelPin.IsVisible = tab == "pin";
        PanelPassword.IsVisible = tab == "password";

        SetTabSelected(BtnTabBadge, tab == "badge");
        SetTabSelected(BtnTabPattern, tab == "pattern");
        SetTabSelected(BtnTabPin, tab == "pin");
        SetTabSelected(BtnTabPassword, tab == "password");

        // Focus is posted to the UI thread queue so it runs after the panel visibility changes
        // above take effect. The pattern tab gets no text focus.
        Dispatcher.UIThread.Post(() =>
        {
            if (tab == "badge") TxtBadgeScan.Focus();
            else if (tab == "pin") TxtPin.Focus();
            else if (tab == "password")
            {
                if (string.IsNullOrWhiteSpace(TxtEmail.Text)) TxtEmail.Focus();
                else TxtPassword.Focus();
            }
        });
    }

    private static void SetTabSelected(Button btn, bool selected)
    {
        if (selected)
        {
            // The Contains check keeps the class from being added twice when a tab is reselected.
            if (!btn.Classes.Contains("selected")) btn.Classes.Add("selected");
        }
        else
        {
            btn.Classes.Remove("selected");
        }
    }

    private void OnSelectTabBadge(object sender, RoutedEventArgs e) => SelectTab("badge");
    private void OnSelectTabPattern(object sender, RoutedEventArgs e) => SelectTab("pattern");
    private void OnSelectTabPin(object sender, RoutedEventArgs e) => SelectTab("pin");
    private void OnSelectTabPassword(object sender, RoutedEventArgs e) => SelectTab("password");

    private void OnHideTrailChanged(object sender, RoutedEventArgs e)
    {
        PatternControl.HideTrail = ChkHideTrail.IsChecked == true;
    }

    private void OnClearPatternClick(object sender, RoutedEventArgs e)
    {
        PatternControl.ClearPattern();
        HideError();
    }

    // PIN numpad
    private void OnPinDigitClick(object sender, RoutedEventArgs e)
    {
        // The digit comes from the button's Tag, and the PIN is capped at six characters. For
        // example, "12345" plus "6" is accepted, and a seventh press is ignored, though the error
        // is still cleared.
        if (sender is Button btn && btn.Tag is string digit)
        {
            var current = TxtPin.Text ?? string.Empty;
            if (current.Length < 6)
            {
                TxtPin.Text = current + digit;
            }
            HideError();
        }
    }

    private void OnPinClearClick(object sender, RoutedEventArgs e)
    {
        TxtPin.Text = string.Empty;
        HideError();
    }

    private void OnPinBackspaceClick(object sender, RoutedEventArgs e)
    {
        var current = TxtPin.Text ?? string.Empty;
        if (current.Length > 0)
        {
            TxtPin.Text = current[..^1];
        }
        HideError();
    }

    /// <summary>
    /// These click handlers must be async void to match the event signature; they only await the
    /// shared methods also used by the Enter key.
    /// </summary>
    private async void OnValidateBadgeClick(object sender, RoutedEventArgs e)
    {
        await AuthenticateBadgeAsync();
    }

    private async void OnValidatePinClick(object sender, RoutedEventArgs e)
    {
        await AuthenticatePinAsync();
    }

    private async void OnValidatePasswordClick(object sender, RoutedEventArgs e)
    {
        await AuthenticatePasswordAsync();
    }

    private async Task AuthenticateBadgeAsync()
    {
        // IsLockedOut also refreshes the lockout message, so a blocked attempt still tells the
        // user how long to wait.
        if (_isBusy || IsLockedOut()) return;

        var raw = TxtBadgeScan.Text;
        if (string.IsNullOrWhiteSpace(raw))
        {
            ShowError("Veuillez scanner un badge valide.");
            return;
        }

        _isBusy = true;
        try
        {
            var result = await PosQuickAuthService.AuthenticateByBadgeAsync(raw, _requireAdmin);
            HandleAuthResult(result);
            // After a failed scan the box is emptied and refocused so the next scan does not
            // append to the old text.
            if (!result.Success)
            {
                TxtBadgeScan.Text = string.Empty;
                TxtBadgeScan.Focus();
            }
        }
        finally
        {
            _isBusy = false;
        }
    }

    private async Task AuthenticatePatternAsync(IReadOnlyList<int> nodes)
    {
        // While busy or locked out, a drawn pattern is cleared and dropped without counting as a
        // failure.
        if (_isBusy || IsLockedOut())
        {
            PatternControl.ClearPattern();
            return;
        }

        _isBusy = true;
        try
        {
            var result = await PosQuickAuthService.AuthenticateByPatternAsync(nodes, _requireAdmin);
            if (result.Success)
            {
                PatternControl.IsSuccessState = true;
                HandleAuthResult(result);
            }
            else
            {
                PatternControl.IsErrorState = true;
                HandleAuthResult(result);
                // The error state is shown for 450 ms before the grid clears. _isBusy stays true
                // during this delay, so a pattern finished in that time is discarded.
                await Task.Delay(450);
                PatternControl.ClearPattern();
            }
        }
        finally
        {
            _isBusy = false;
        }
    }

    private async Task AuthenticatePinAsync()
    {
        if (_isBusy || IsLockedOut()) return;

        var pinStr = TxtPin.Text;
        if (string.IsNullOrWhiteSpace(pinStr))
        {
            ShowError("Veuillez saisir votre code PIN.");
            return;
        }

        _isBusy = true;
        try
        {
            var result = await PosQuickAuthService.AuthenticateByPinAsync(pinStr, _requireAdmin);
            HandleAuthResult(result);
            if (!result.Success)
            {
                // A failed PIN is wiped, like a failed badge scan. The password field keeps its
                // text after a failure.
                TxtPin.Text = string.Empty;
                TxtPin.Focus();
            }
        }
        finally
        {
            _isBusy = false;
        }
    }

    private async Task AuthenticatePasswordAsync()
    {
        if (_isBusy || IsLockedOut()) return;

        var email = TxtEmail.Text ?? string.Empty;
        var password = TxtPassword.Text ?? string.Empty;

        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
        {
            ShowError("Veuillez renseigner l'e-mail et le mot de passe.");
            return;
        }

        _isBusy = true;
        try
        {
            var result = await PosQuickAuthService.AuthenticateByPasswordAsync(email, password, _requireAdmin);
            HandleAuthResult(result);
        }
        finally
        {
            _isBusy = false;
        }
    }

    private void HandleAuthResult(PosQuickAuthResult result)
    {
        // A result counts as success only if it also carries a user; Success with a null User is
        // treated as a failure.
        if (result.Success && result.User != null)
        {
            _consecutiveFailures = 0;
            _lockoutUntil = null;

            AuthenticatedUser = result.User;
            UsedMethodLabel = result.MethodLabel;

            // _authenticated must be set before Close so the Closing handler lets the window shut
            // when cancel is disabled.
            _authenticated = true;
            Close(AuthenticatedUser);
        }
        else
        {
            // Failures one to four show "(Tentative n/5)". The fifth sets the lockout end 30
            // seconds ahead on the local clock and replaces the message with a countdown.
            _consecutiveFailures++;
            if (_consecutiveFailures >= 5)
            {
                _lockoutUntil = DateTime.Now.AddSeconds(30);
                ApplyLockoutUi();
            }
            else
            {
                ShowError($"{result.ErrorMessage ?? "Authentification refusée."} (Tentative {_consecutiveFailures}/5)");
            }
        }
    }

    /// <summary>
    /// Lockout is judged against DateTime.Now, so the check depends on the local system clock.
    /// </summary>
    private bool IsLockedOut()
    {
        if (_lockoutUntil.HasValue && DateTime.Now < _lockoutUntil.Value)
        {
            ApplyLockoutUi();
            return true;
        }
        return false;
    }

    private void CheckLockoutState()
    {
        if (_lockoutUntil.HasValue && DateTime.Now < _lockoutUntil.Value)
        {
            ApplyLockoutUi();
        }
    }

    private void ApplyLockoutUi()
    {
        SetInputsEnabled(false);

        // Remaining time is truncated to whole seconds and never goes below zero; 12.7 seconds
        // left shows as 12.
        var remaining = (int)Math.Max(0, (_lockoutUntil!.Value - DateTime.Now).TotalSeconds);
        ShowError($"Trop de tentatives infructueuses (5/5). Patientez {remaining} seconde(s).");

        // Only the first call creates the timer; later calls only refresh the message and disable
        // inputs again.
        if (_lockoutTimer == null)
        {
            _lockoutTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _lockoutTimer.Tick += (_, _) =>
            {
                if (_lockoutUntil.HasValue && DateTime.Now < _lockoutUntil.Value)
                {
                    var rem = (int)Math.Max(0, (_lockoutUntil!.Value - DateTime.Now).TotalSeconds);
                    ShowError($"Trop de tentatives infructueuses (5/5). Patientez {rem} seconde(s).");
                }
                else
                {
                    // At expiry the timer discards itself and resets the shared counters, so five
                    // new failures are needed for the next lockout.
                    _lockoutTimer?.Stop();
                    _lockoutTimer = null;
                    _lockoutUntil = null;
                    _consecutiveFailures = 0;
                    SetInputsEnabled(true);
                    HideError();
                }
            };
            _lockoutTimer.Start();
        }
    }

    /// <summary>
    /// Tab buttons and Cancel are left enabled, so the user can switch tabs or cancel during a
    /// lockout. Switching tabs hides the message until the next timer tick rewrites it.
    /// </summary>
    private void SetInputsEnabled(bool enabled)
    {
        TxtBadgeScan.IsEnabled = enabled;
        BtnValidateBadge.IsEnabled = enabled;
        PatternControl.IsEnabled = enabled;
        TxtPin.IsEnabled = enabled;
        BtnValidatePin.IsEnabled = enabled;
        TxtEmail.IsEnabled = enabled;
        TxtPassword.IsEnabled = enabled;
        BtnValidatePassword.IsEnabled = enabled;
    }

    private void ShowError(string message)
    {
        TxtError.Text = message;
        BrdError.IsVisible = true;
    }

    private void HideError()
    {
        TxtError.Text = string.Empty;
        BrdError.IsVisible = false;
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        // Ignored when cancel is disabled. Otherwise the dialog closes with a null result and no
        // user.
        if (!_allowCancel) return;
        AuthenticatedUser = null;
        Close(null);
    }
}
