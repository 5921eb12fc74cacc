/*
 * Runs the sign-in side of the point-of-sale lock window. On opening, it checks which quick
 * sign-in methods any active user has set up, shows only those tab buttons and focuses the first
 * available input. The badge, PIN and password handlers share the _isBusy flag and the IsLockedOut
 * check, validate their input, authenticate, and pass a PosQuickAuthResult to HandleAuthResult.
 * Badge and PIN go through PosQuickAuthService, while the password path reads the user from the
 * database and applies the admin and role rules itself.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Pos;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;

public partial class PosLockSwitchWindow : Window
{
    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);

        // Defaults are true so that every tab stays reachable if the query throws before these are
        // assigned.
        bool hasBadge = true, hasPattern = true, hasCode = true;
        try
        {
            using var ctx = new AppDbContext();
            // Only the three hash columns of active users are loaded, untracked; a method is
            // offered when at least one active user has a non-blank hash for it.
            var users = ctx.Users
                .AsNoTracking()
                .Where(u => u.Actif)
                .Select(u => new { u.PosBadgeTokenHash, u.PosPatternHash, u.PosPinHash })
                .ToList();
            hasBadge = users.Any(u => !string.IsNullOrWhiteSpace(u.PosBadgeTokenHash));
            hasPattern = users.Any(u => !string.IsNullOrWhiteSpace(u.PosPatternHash));
            hasCode = users.Any(u => !string.IsNullOrWhiteSpace(u.PosPinHash));
        }
        catch
        {
            // On any database failure all tabs are shown rather than hiding a method that might
            // work.
            hasBadge = hasPattern = hasCode = true;
        }

        BtnTabBadge.IsVisible = hasBadge;
        BtnTabPattern.IsVisible = hasPattern;
        BtnTabPin.IsVisible = hasCode;
        // The password tab is always shown, so there is a way in even when no user has a quick
        // method.
        BtnTabPassword.IsVisible = true;

        // Takes the first available method in the order badge, pattern, PIN, password; with no
        // badges but some patterns this gives "pattern", which has no focus branch below.
        string tab = hasBadge ? "badge"
                   : hasPattern ? "pattern"
                   : hasCode ? "pin"
                   : "password";
        // Posted at Background priority so focus is set after higher-priority UI work already
        // queued.
        Dispatcher.UIThread.Post(() =>
        {
            if (tab == "badge")
            {
                TxtBadgeScan.Focus();
            }
            else if (tab == "pin")
            {
                TxtPin.Focus();
            }
            else if (tab == "password")
            {
                // Focus goes to the e-mail box only when it is empty, so a prefilled e-mail puts
                // the cursor on the password.
                if (string.IsNullOrWhiteSpace(TxtEmail.Text)) TxtEmail.Focus();
                else TxtPassword.Focus();
            }
        }, DispatcherPriority.Background);
    }

    private async void OnAuthenticateBadge(object? sender, RoutedEventArgs e)
    {
        // The busy flag stops a second click or Enter from starting another check while one is
        // awaited.
        if (_isBusy || IsLockedOut()) return;

        var payload = TxtBadgeScan.Text;
        if (string.IsNullOrWhiteSpace(payload))
        {
            ShowError("Scannez votre badge QR ou présentez votre carte NFC / RFID.");
            TxtBadgeScan.Focus();
            return;
        }

        _isBusy = true;
        try
        {
            var result = await PosQuickAuthService.AuthenticateByBadgeAsync(payload, _requireAdmin);
            // The scan text is cleared whatever the result, so a failed scan isn't sent again with
            // the next one.
            TxtBadgeScan.Text = string.Empty;
            HandleAuthResult(result);
            if (!result.Success)
            {
                TxtBadgeScan.Focus();
            }
        }
        finally
        {
            // Reset in finally so an exception from the service doesn't leave every handler
            // blocked.
            _isBusy = false;
        }
    }

    private async void OnAuthenticatePin(object? sender, RoutedEventArgs e)
    {
        if (_isBusy || IsLockedOut()) return;

        var pin = TxtPin.Text;
        if (string.IsNullOrWhiteSpace(pin))
        {
            ShowError("Saisissez votre code PIN.");
            TxtPin.Focus();
            return;
        }

        _isBusy = true;
        try
        {
            var result = await PosQuickAuthService.AuthenticateByPinAsync(pin, _requireAdmin);
            TxtPin.Text = string.Empty;
            HandleAuthResult(result);
            if (!result.Success)
            {
                TxtPin.Focus();
            }
        }
        finally
        {
            _isBusy = false;
        }
    }

    private async void OnAuthenticatePassword(object? sender, RoutedEventArgs e)
    {
        if (_isBusy || IsLockedOut()) return;

        string email = TxtEmail.Text?.Trim() ?? string.Empty;
        string password = TxtPassword.Text ?? string.Empty;
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
        {
            ShowError("Renseignez l'adresse e-mail et le mot de passe.");
            return;
        }

        _isBusy = true;
        try
        {
            await using var ctx = new AppDbContext();
            // Both sides are lowered, so the e-mail match ignores case; an inactive user counts as
            // not found.
            var user = await ctx.Users.AsNoTracking()
                .FirstOrDefaultAsync(u => u.Email.ToLower() == email.ToLower() && u.Actif);

            // An unknown e-mail, a locked account and a wrong password give the same message, so the
            // reply doesn't reveal which accounts exist or whether a password is right.
            if (user == null || user.IsLocked || !PasswordHelper.VerifyPassword(password, user.MotDePasseHash))
            {
                TxtPassword.Text = string.Empty;
                HandleAuthResult(new PosQuickAuthResult(false, null, "Identifiants incorrects.", "Mot de passe"));
                TxtPassword.Focus();
                return;
            }
            // When an admin is required, only admins pass, whatever their role.
            if (_requireAdmin && !user.IsAdmin)
            {
                HandleAuthResult(new PosQuickAuthResult(false, null, $"{user.DisplayName} n'a pas les droits Administrateur requis.", "Mot de passe"));
                return;
            }
            // Otherwise admins and users whose role is exactly "Vendeur" pass; a non-admin with
            // role "Gestion" is refused, with the role named in the message.
            if (!_requireAdmin && !user.IsAdmin && user.Role != "Vendeur")
            {
                HandleAuthResult(new PosQuickAuthResult(false, null, $"Le rôle « {user.Role} » n'est pas autorisé en Mode Caisse.", "Mot de passe"));
                return;
            }

            HandleAuthResult(new PosQuickAuthResult(true, user, null, "Mot de passe"));
        }
        finally
        {
            _isBusy = false;
        }
    }
}
