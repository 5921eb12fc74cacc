/*
 * Shows a modal prompt for an administrator's email and password, checks them against the Users
 * table and closes with the matching User as its result, or with null on cancel. Failed attempts
 * are counted in static fields, so every instance of the window shares the counter and the
 * lockout. Three failures in a row lock all instances for 60 seconds. A per-window DispatcherTimer
 * updates the countdown each second and clears the lock and the counter when it runs out.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using System;
using System.Linq;

namespace Mon_Gestionnaire_Pro.Views;

public partial class AdminAuthorizationWindow : Window
{
    /// <summary>
    /// Set only when authorization succeeds. It is also passed to Close as the dialog result and
    /// reset to null on cancel.
    /// </summary>
    public User? AuthorizedAdmin { get; private set; }

    public AdminAuthorizationWindow()
    {
        // InitializeComponent must run first because CheckLockoutState reads and writes the named
        // controls.
        InitializeComponent();
        
        // --- PROTECTION BRUT FORCE : Vérifier l'état du verrouillage temporaire ---
        CheckLockoutState();

        // Permettre la validation rapide avec la touche Entrée
        TxtPassword.KeyDown += (s, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Enter)
            {
                // Enter calls the same handler as the button, so the lockout check and validation
                // apply here too.
                OnAuthorizeClick(this, new RoutedEventArgs());
            }
        };

        // Focus sur l'email au démarrage
        this.Loaded += (s, e) => 
        {
            // The lock is checked again at load time. If a lock set by another instance is still
            // running, the inputs stay disabled; otherwise the email box gets focus.
            if (_lockoutUntil.HasValue && DateTime.Now < _lockoutUntil.Value)
            {
                TxtPassword.IsEnabled = false;
                TxtEmail.IsEnabled = false;
                BtnAuthorize.IsEnabled = false;
            }
            else
            {
                TxtEmail.Focus();
            }
        };
    }

    // --- VARIABLES STATIQUES PARTAGÉES POUR LES ÉCHECS CONSÉCUTIFS ET LE VERROUILLAGE ---
    private static int _consecutiveFailures = 0;
    /// <summary>
    /// Static so a lockout survives closing and reopening the window; null means no lock. The timer
    /// below is per instance.
    /// </summary>
    private static DateTime? _lockoutUntil = null;
    private Avalonia.Threading.DispatcherTimer? _lockoutTimer;

    /// <summary>
    /// The prompt text also appears in the log entry written on success.
    /// </summary>
    public AdminAuthorizationWindow(string promptMessage) : this()
    {
        TxtPrompt.Text = promptMessage;
    }

    /// <summary>
    /// Vérifie si la fenêtre est actuellement en état de verrouillage temporaire.
    /// </summary>
    private void CheckLockoutState()
    {
        // If the stored lock time is still in the future, the locked UI and countdown are shown.
        // Otherwise the expired value is cleared and the inputs are re-enabled.
        if (_lockoutUntil.HasValue && DateTime.Now < _lockoutUntil.Value)
        {
            ApplyLockoutUi();
        }
        else
        {
            _lockoutUntil = null;
            TxtError.IsVisible = false;
            BtnAuthorize.IsEnabled = true;
            TxtEmail.IsEnabled = true;
            TxtPassword.IsEnabled = true;
        }
    }

    /// <summary>
    /// Applique l'interface de verrouillage temporaire et démarre le décompte visuel.
    /// </summary>
    private void ApplyLockoutUi()
    {
        // Truncates to whole seconds, so 59.7 s left shows as 59. A negative value is clamped to 0
        // in case the lock ended just after the caller checked it.
        int remaining = (int)(_lockoutUntil!.Value - DateTime.Now).TotalSeconds;
        if (remaining < 0) remaining = 0;

        TxtError.Text = $"Trop de tentatives infructueuses (3/3). Fenêtre verrouillée pendant {remaining} seconde(s).";
        TxtError.IsVisible = true;
        BtnAuthorize.IsEnabled = false;
        TxtEmail.IsEnabled = false;
        TxtPassword.IsEnabled = false;

        // Démarrer une minuterie de rafraîchissement visuel toutes les secondes si elle n'est pas active
        if (_lockoutTimer == null)
        {
            // The null check keeps one timer per window even when ApplyLockoutUi is called again.
            _lockoutTimer = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _lockoutTimer.Tick += (s, e) =>
            {
                if (_lockoutUntil.HasValue && DateTime.Now < _lockoutUntil.Value)
                {
                    int remainingSec = (int)(_lockoutUntil.Value - DateTime.Now).TotalSeconds;
                    if (remainingSec < 0) remainingSec = 0;
                    TxtError.Text = $"Trop de tentatives infructueuses (3/3). Fenêtre verrouillée pendant {remainingSec} seconde(s).";
                }
                else
                {
                    // When the lock expires, the timer is nulled so a later lockout starts a new
                    // one. The counter is reset so three new failures are needed.
                    _lockoutTimer?.Stop();
                    _lockoutTimer = null;
                    _lockoutUntil = null;
                    _consecutiveFailures = 0;

                    TxtError.Text = string.Empty;
                    TxtError.IsVisible = false;
                    BtnAuthorize.IsEnabled = true;
                    TxtEmail.IsEnabled = true;
                    TxtPassword.IsEnabled = true;
                    TxtEmail.Focus();
                }
            };
            _lockoutTimer.Start();
        }
    }

    private void OnAuthorizeClick(object? sender, RoutedEventArgs e)
    {
        // Bloquer si la fenêtre de verrouillage est encore active
        if (_lockoutUntil.HasValue && DateTime.Now < _lockoutUntil.Value)
        {
            // The attempt is ignored silently because the countdown is already shown.
            return;
        }

        // The email is trimmed but the password is not, so surrounding spaces count as part of the
        // password.
        string email = TxtEmail.Text?.Trim() ?? string.Empty;
        string password = TxtPassword.Text ?? string.Empty;

        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
        {
            TxtError.Text = "Veuillez renseigner l'email et le mot de passe administrateur.";
            TxtError.IsVisible = true;
            return;
        }

        try
        {
            using var context = new AppDbContext();
            // Matches the email ignoring case, and requires an active account with the exact role
            // string. A non-admin account fails the same way as a wrong password.
            var admin = context.Users.FirstOrDefault(u => 
                u.Email.ToLower() == email.ToLower() && 
                u.Actif == true && 
                u.Role == "Administrateur");

            // An unknown account and a wrong password take the same path and show the same
            // message.
            if (admin == null || !PasswordHelper.VerifyPassword(password, admin.MotDePasseHash))
            {
                // Incrémenter l'échec consécutif et journaliser la tentative échouée
                _consecutiveFailures++;
                LoggerService.Log("AUTORISATION", $"Tentative d'autorisation administrative refusée pour {email} (Échec {_consecutiveFailures}/3).");

                // On the third failure the count reaches 3 and the lock is set 60 s ahead.
                // ApplyLockoutUi then shows about 59 seconds because the remaining time is
                // truncated.
                if (_consecutiveFailures >= 3)
                {
                    // Verrouillage temporaire de 60 secondes
                    _lockoutUntil = DateTime.Now.AddSeconds(60);
                    ApplyLockoutUi();
                }
                else
                {
                    TxtError.Text = $"Identifiants incorrects ou compte non administrateur ({_consecutiveFailures}/3 tentatives).";
                    TxtError.IsVisible = true;
                    // Only the password is cleared, so the email stays for the next try.
                    TxtPassword.Text = string.Empty;
                    TxtPassword.Focus();
                }
            }
            else
            {
                // Réinitialiser le compteur d'échecs en cas de succès
                _consecutiveFailures = 0;
                // Clearing the shared fields on success also unlocks other instances.
                _lockoutUntil = null;

                // Succès ! Autorisation accordée
                AuthorizedAdmin = admin;
                LoggerService.Log("AUTORISATION", $"Autorisation administrative accordée par {admin.Nom} ({admin.Email}) pour : {TxtPrompt.Text}");
                Close(AuthorizedAdmin);
            }
        }
        catch (Exception ex)
        {
            // Database or hashing errors are shown here and do not count as failed attempts.
            TxtError.Text = $"Erreur système : {ex.Message}";
            TxtError.IsVisible = true;
        }
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        AuthorizedAdmin = null;
        // A null result tells the caller that no authorization was given.
        Close(null);
    }
}
