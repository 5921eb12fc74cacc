/*
 * Lets one user's quick sign-in methods for the till be configured: a printable QR badge, a
 * keyboard-mode NFC/RFID card, a gesture pattern drawn twice, and a PIN. Each action calls a
 * PosQuickAuthService method keyed by _userId, sets _changed on success, then runs
 * RefreshUserStateAsync, which reloads the user from the database and redraws the status texts and
 * remove buttons. The pattern flow spans two PatternCompleted events, with the first trace kept in
 * _firstPatternStep until the second one confirms it. ShowFeedback reports every outcome, and
 * closing hands _changed back as the window's result.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Pos;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class PosQuickAuthConfigWindow : Window
    {
        /// <summary>
        /// Taken once from the constructor's user; every service call uses it, even after _user has
        /// been swapped for a reloaded copy.
        /// </summary>
        private readonly int _userId;
        /// <summary>
        /// Replaced by a fresh, untracked copy on each successful refresh, so the display reflects
        /// the database rather than the caller's object.
        /// </summary>
        private User _user;
        /// <summary>
        /// Becomes true after any successful save, enrolment, revocation or deletion, and is never
        /// reset.
        /// </summary>
        private bool _changed;
        /// <summary>
        /// Null means the window is at step 1. Otherwise it holds the first valid trace until a
        /// matching second trace arrives, a mismatch, save, save failure or reset click clears it.
        /// </summary>
        private List<int>? _firstPatternStep;

        public PosQuickAuthConfigWindow(User user)
        {
            InitializeComponent();
            _user = user;
            _userId = user.Id;

            // Every completed trace goes through OnPatternDrawnAsync, which rejects it, stores it
            // as the first step, or compares it with the stored one.
            ConfigPatternControl.PatternCompleted += async nodes => await OnPatternDrawnAsync(nodes);

            // Capture automatique de la carte NFC/RFID lue par clavier.
            // Un lecteur en mode clavier saisit l'identifiant de la carte suivi de Entrée :
            // le code est donc capturé dès la première séquence.
            TxtNfcEnroll.KeyDown += async (_, e) =>
            {
                // Keys other than Enter are left alone, so the reader's typed characters build up
                // in the text box until its final Enter.
                if (e.Key == Avalonia.Input.Key.Enter)
                {
                    // Marks the Enter key as consumed so the routed event goes no further once
                    // enrolment starts.
                    e.Handled = true;
                    await EnrollNfcAsync();
                }
            };

            // Loading waits until the window is shown, because the database read is asynchronous
            // and cannot run in the constructor.
            Opened += async (_, _) => await RefreshUserStateAsync();
        }

        private async Task RefreshUserStateAsync()
        {
            try
            {
                // A user id of zero or less skips the lookup and keeps the user object that was
                // passed in.
                if (_userId > 0)
                {
                    await using var db = new AppDbContext();
                    // The context is disposed right after this query, so the entity is read
                    // without tracking. If no row matches, the previous _user stays in use.
                    var fresh = await db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == _userId);
                    if (fresh != null) _user = fresh;
                }
            }
            catch (Exception ex) { LoggerService.LogException(ex, "PosQuickAuthConfigWindow.RefreshUserStateAsync"); }

            TxtAvatarInitial.Text = _user.AvatarInitial;
            // Brush.Parse throws on a colour string it cannot read; the avatar then keeps its
            // current background.
            try { BrdAvatar.Background = Avalonia.Media.Brush.Parse(_user.AvatarBg); }
            catch { }

            TxtUserName.Text = _user.DisplayName;
            TxtUserRole.Text = _user.Role + " • " + _user.Email;
            TxtSummary.Text = _user.PosQuickAuthSummary;

            TxtBadgeStatus.Text = _user.HasPosBadge
                ? "Actif : " + (_user.PosBadgeLabel ?? "Badge configuré")
                : "Aucun badge configuré";
            BtnRevokeBadge.IsVisible = _user.HasPosBadge;

            TxtPatternStatus.Text = _user.HasPosPattern
                ? "Actif (schéma gestuel enregistré)"
                : "Aucun schéma configuré";
            BtnClearStoredPattern.IsVisible = _user.HasPosPattern;

            TxtPinStatus.Text = _user.HasPosPin
                ? "Actif (code PIN enregistré)"
                : "Aucun code PIN configuré";
            BtnDeletePin.IsVisible = _user.HasPosPin;
        }

        // ================= Badge QR imprimable =================

        private async void OnGenerateQrBadgeClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // The raw token comes back only to be printed on the card below; the label is
                // shown in the success message.
                var (rawToken, label) = await PosQuickAuthService.GenerateAndAssignQrBadgeAsync(_userId);
                _changed = true;
                // The refresh runs before the PDF is built, so the card uses the reloaded user's
                // data.
                await RefreshUserStateAsync();

                // Génération immédiate du PDF imprimable
                var reportsDir = System.IO.Path.Combine(AppConfig.DataDirectory, "reports");
                System.IO.Directory.CreateDirectory(reportsDir);

                // Each character that is not a letter or digit becomes an underscore, e.g. "Caisse
                // 2/B" gives "Caisse_2_B", which keeps the file name valid.
                var safeUser = string.Concat(_user.DisplayName
                    .Select(c => char.IsLetterOrDigit(c) ? c : '_'));
                // The timestamp down to the second keeps successive badges for the same user from
                // overwriting each other.
                var pdfPath = System.IO.Path.Combine(
                    reportsDir,
                    $"BadgePOS_{safeUser}_{DateTime.Now:yyyyMMdd_HHmmss}.pdf");

                PosQuickAuthService.GenerateBadgeCardPdf(_user, rawToken, pdfPath);
                FileService.OpenFile(pdfPath);

                ShowFeedback("Badge généré (" + label + ") et ouvert en PDF pour impression. Tout ancien badge a été remplacé.", false);
            }
            catch (Exception ex) { ShowFeedback(ex.Message, true); }
        }

        // ================= NFC / RFID =================

        // Enrôlement avec un lecteur en MODE CLAVIER : le pointeur est dans le champ (focus),
        // on passe la carte devant le lecteur (le code <Entrée> final capture le code directement),
        // ou on valide avec le bouton.
        private async void OnEnrollNfcClick(object sender, RoutedEventArgs e)
        {
            await EnrollNfcAsync();
        }

        private async Task EnrollNfcAsync()
        {
            var raw = TxtNfcEnroll.Text;
            // An empty or blank field is refused without calling the service, and focus goes back
            // to the field so the next card swipe types into it.
            if (string.IsNullOrWhiteSpace(raw))
            {
                ShowFeedback("Cliquez dans le champ puis passez la carte NFC / RFID devant le lecteur.", true);
                TxtNfcEnroll.Focus();
                return;
            }
            try
            {
                var label = await PosQuickAuthService.EnrollExternalBadgeAsync(_userId, raw, TxtNfcLabel.Text);
                // Both fields are cleared only after the service accepts the card.
                TxtNfcEnroll.Text = string.Empty;
                TxtNfcLabel.Text = string.Empty;
                _changed = true;
                await RefreshUserStateAsync();
                ShowFeedback("Carte / badge enrôlé avec succès (" + label + ").", false);
            }
            catch (Exception ex)
            {
                // The rejected code is cleared so the next swipe does not add to it; the label is
                // kept for the retry.
                TxtNfcEnroll.Text = string.Empty;
                ShowFeedback(ex.Message, true);
            }
        }

        private async void OnRevokeBadgeClick(object sender, RoutedEventArgs e)
        {
            try
            {
                await PosQuickAuthService.RevokeBadgeAsync(_userId);
                _changed = true;
                await RefreshUserStateAsync();
                ShowFeedback("Le badge a été révoqué immédiatement.", false);
            }
            catch (Exception ex) { ShowFeedback(ex.Message, true); }
        }

        // ================= Schéma gestuel =================

        private async Task OnPatternDrawnAsync(IReadOnlyList<int> nodes)
        {
            // An invalid trace turns the control red for 450 ms so the user sees it before the
            // grid clears. The step does not change.
            if (!PosQuickAuthService.ValidatePattern(nodes, out var err))
            {
                ConfigPatternControl.IsErrorState = true;
                ShowFeedback(err ?? "Schéma invalide.", true);
                await Task.Delay(450);
                ConfigPatternControl.ClearPattern();
                return;
            }

            if (_firstPatternStep == null)
            {
                // The nodes are copied into a new list, so the second trace is compared against
                // this snapshot.
                _firstPatternStep = nodes.ToList();
                ConfigPatternControl.IsSuccessState = true;
                TxtPatternStep.Text = "Étape 2/2 : retracez exactement le même schéma pour confirmer.";
                ShowFeedback("Premier tracé enregistré. Confirmez-le une seconde fois.", false);
                await Task.Delay(350);
                ConfigPatternControl.ClearPattern();
                return;
            }

            // SequenceEqual checks order as well as points, so 1-2-3-4 against 4-3-2-1 counts as a
            // mismatch and restarts at step 1.
            if (!_firstPatternStep.SequenceEqual(nodes))
            {
                ConfigPatternControl.IsErrorState = true;
                _firstPatternStep = null;
                TxtPatternStep.Text = "Étape 1/2 : tracez votre schéma (minimum 4 points distincts).";
                ShowFeedback("Les deux tracés ne correspondent pas. Recommencez.", true);
                await Task.Delay(450);
                ConfigPatternControl.ClearPattern();
                return;
            }

            try
            {
                // The pattern is saved only after two identical valid traces.
                await PosQuickAuthService.SetPatternAsync(_userId, nodes);
                _firstPatternStep = null;
                _changed = true;
                ConfigPatternControl.IsSuccessState = true;
                TxtPatternStep.Text = "Schéma enregistré avec succès !";
                await RefreshUserStateAsync();
                ShowFeedback("Schéma gestuel caisse enregistré.", false);

                // The success state stays visible for 500 ms, then the control and prompt return
                // to step 1 for a new pattern.
                await Task.Delay(500);
                ConfigPatternControl.ClearPattern();
                TxtPatternStep.Text = "Étape 1/2 : tracez votre schéma (minimum 4 points distincts).";
            }
            catch (Exception ex)
            {
                // A failed save discards the first trace too, so the user starts again with two
                // new traces.
                _firstPatternStep = null;
                ConfigPatternControl.IsErrorState = true;
                ShowFeedback(ex.Message, true);
                await Task.Delay(450);
                ConfigPatternControl.ClearPattern();
                TxtPatternStep.Text = "Étape 1/2 : tracez votre schéma (minimum 4 points distincts).";
            }
        }

        private void OnConfigHideTrailChanged(object sender, RoutedEventArgs e)
        {
            // IsChecked is nullable; null counts as unchecked, so the trail is shown.
            ConfigPatternControl.HideTrail = ChkConfigHideTrail.IsChecked == true;
        }

        private void OnResetPatternStepClick(object sender, RoutedEventArgs e)
        {
            _firstPatternStep = null;
            ConfigPatternControl.ClearPattern();
            TxtPatternStep.Text = "Étape 1/2 : tracez votre schéma (minimum 4 points distincts).";
            // Any earlier message is hidden, since it described the discarded attempt.
            BrdFeedback.IsVisible = false;
        }

        private async void OnDeleteStoredPatternClick(object sender, RoutedEventArgs e)
        {
            try
            {
                await PosQuickAuthService.ClearPatternAsync(_userId);
                _changed = true;
                await RefreshUserStateAsync();
                ShowFeedback("Le schéma gestuel a été supprimé.", false);
            }
            catch (Exception ex) { ShowFeedback(ex.Message, true); }
        }

        // ================= PIN =================

        private async void OnSavePinClick(object sender, RoutedEventArgs e)
        {
            // Both entries are trimmed, and null becomes an empty string, so leading or trailing
            // spaces never count as part of the PIN.
            var pin = TxtNewPin.Text?.Trim() ?? string.Empty;
            var confirm = TxtConfirmPin.Text?.Trim() ?? string.Empty;

            // The format is checked before the confirmation, so an invalid PIN is reported even
            // when both entries match.
            if (!PosQuickAuthService.ValidatePin(pin, out var err))
            {
                ShowFeedback(err ?? "Code PIN invalide.", true);
                return;
            }

            if (pin != confirm)
            {
                ShowFeedback("Les deux codes PIN ne correspondent pas.", true);
                return;
            }

            try
            {
                await PosQuickAuthService.SetPinAsync(_userId, pin);
                // The PIN fields are cleared only on success, so a failed save leaves them for
                // correction.
                TxtNewPin.Text = string.Empty;
                TxtConfirmPin.Text = string.Empty;
                _changed = true;
                await RefreshUserStateAsync();
                ShowFeedback("Code PIN caisse enregistré avec succès.", false);
            }
            catch (Exception ex) { ShowFeedback(ex.Message, true); }
        }

        private async void OnDeletePinClick(object sender, RoutedEventArgs e)
        {
            try
            {
                await PosQuickAuthService.ClearPinAsync(_userId);
                _changed = true;
                await RefreshUserStateAsync();
                ShowFeedback("Le code PIN caisse a été supprimé.", false);
            }
            catch (Exception ex) { ShowFeedback(ex.Message, true); }
        }

        // ================= Feedback & Fermeture =================

        private void ShowFeedback(string message, bool isError)
        {
            TxtFeedback.Text = message;
            // Each colour first comes from a theme resource keyed Danger or Success, and the hex
            // value is used only when the resource is missing.
            BrdFeedback.Background = ResolveBrush(
                isError ? "DangerBg" : "SuccessBg",
                isError ? "#FEE2E2" : "#DCFCE7");
            BrdFeedback.BorderBrush = ResolveBrush(
                isError ? "DangerBorder" : "SuccessBorder",
                isError ? "#FCA5A5" : "#86EFAC");
            TxtFeedback.Foreground = ResolveBrush(
                isError ? "DangerFg" : "SuccessFg",
                isError ? "#991B1B" : "#166534");
            BrdFeedback.IsVisible = true;
        }

        private Avalonia.Media.IBrush ResolveBrush(string key, string fallbackHex)
        {
            // The lookup uses ActualThemeVariant so light and dark theme variants apply. A
            // resource found under the key that is not a brush also falls back to the hex colour.
            if (this.TryFindResource(key, ActualThemeVariant, out var v) && v is Avalonia.Media.IBrush b)
                return b;
            return Avalonia.Media.Brush.Parse(fallbackHex);
        }

        /// <summary>
        /// The boolean result tells the code that opened the window whether any quick sign-in
        /// setting changed.
        /// </summary>
        private void OnCloseClick(object sender, RoutedEventArgs e) => Close(_changed);
    }
}
