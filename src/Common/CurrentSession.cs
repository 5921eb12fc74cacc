/*
 * Holds the signed-in user in shared static state and raises events when it changes. The
 * CurrentUser setter raises UserChanged only for a different reference, while UpdateCurrentUser
 * swaps the object and raises UserUpdated instead; both reset the activity clock. CheckInactivity
 * clears the user after the given timeout, raising AutoLogoutTriggered then UserChanged(null).
 */
using System;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.Common;

public static class CurrentSession
{
    private static User? _currentUser;

    public static User? CurrentUser
    {
        get => _currentUser;
        set
        {
            // Ne notifie que si l'utilisateur change réellement.
            if (!ReferenceEquals(_currentUser, value))
            {
                _currentUser = value;
                // Resetting the clock on sign-in keeps a new session from starting already timed
                // out.
                _lastActivity = DateTime.Now;
                UserChanged?.Invoke(_currentUser);
            }
        }
    }

    /// <summary>Déclenché à chaque changement d'utilisateur (connexion, déconnexion).</summary>
    public static event Action<User?>? UserChanged;

    /// <summary>Le profil de l'utilisateur connecté a été modifié sans changement
    /// d'identité.</summary>
    public static event Action<User>? UserUpdated;

    /// <summary>Publie une nouvelle version de l'utilisateur courant.</summary>
    public static void UpdateCurrentUser(User updated)
    {
        // A null update is ignored, so signing out must go through Logout or the setter.
        if (updated is null)
        {
            return;
        }

        _currentUser = updated;
        _lastActivity = DateTime.Now;
        UserUpdated?.Invoke(updated);
    }

    public static event Action? AutoLogoutTriggered;

    public static bool IsLoggedIn => _currentUser is not null;
    public static bool IsAdmin => _currentUser?.IsAdmin == true;

    private static DateTime _lastActivity = DateTime.Now;

    public static void RecordActivity()
    {
        _lastActivity = DateTime.Now;
    }

    // Déconnecte l'utilisateur après l'inactivité configurée
    public static void CheckInactivity(int autoLogoutMinutes)
    {
        // Zero or negative minutes disables the timeout. Example: with 15 and last activity 16
        // minutes ago, 16 >= 15 triggers the logout.
        if (autoLogoutMinutes <= 0 || _currentUser is null)
        {
            return;
        }

        var inactiveFor = DateTime.Now - _lastActivity;
        if (inactiveFor.TotalMinutes >= autoLogoutMinutes)
        {
            LoggerService.LogInfo($"Déconnexion automatique pour inactivité ({inactiveFor.TotalMinutes:F0} min) : {_currentUser.Email}");
            // Writing the field directly bypasses the setter, so UserChanged fires once,
            // explicitly, after AutoLogoutTriggered.
            _currentUser = null;
            AutoLogoutTriggered?.Invoke();
            UserChanged?.Invoke(null);
        }
    }

    public static void Logout()
    {
        if (_currentUser is not null)
        {
            LoggerService.LogInfo("Déconnexion manuelle de l'utilisateur : " + _currentUser.Email);
        }
        // Unlike the setter, Logout raises UserChanged even when nobody was signed in.
        _currentUser = null;
        UserChanged?.Invoke(null);
    }
}
