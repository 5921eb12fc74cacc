/*
 * Administrator-only account activation: SetActiveAsync first calls the guard, then loads the
 * target user, refuses self-deactivation and deactivating the last remaining active administrator,
 * and saves only when the status actually changes. After a successful save it writes an audit
 * entry and an info log.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Security;

/// <summary>
/// Gestion des comptes utilisateurs.
/// Réservé aux administrateurs : chaque action sensible est tracée dans
/// l'audit.
/// </summary>
public static class UserAdministrationService
{
    /// <summary>Garde centrale : lève UnauthorizedAccessException si l'utilisateur n'est pas admin.</summary>
    public static void EnsureCanManageUsers(User? currentUser)
    {
        if (currentUser == null || !currentUser.IsAdmin)
            throw new UnauthorizedAccessException("Accès refusé : seul un administrateur peut créer, modifier ou désactiver un compte utilisateur.");
    }

    /// <summary>Active ou désactive un compte ; une désactivation est soft delete (compte conservé).</summary>
    public static async Task<User> SetActiveAsync(AppDbContext db, int userId, bool actif, User? currentUser)
    {
        EnsureCanManageUsers(currentUser);

        var user = await db.Users.FirstOrDefaultAsync(u => u.Id == userId)
                   ?? throw new InvalidOperationException("Utilisateur introuvable.");

        // currentUser cannot be null here, because the guard above throws for a null caller.
        if (!actif && user.Id == currentUser!.Id)
            throw new InvalidOperationException("Vous ne pouvez pas désactiver votre propre compte.");

        // Counts other users with role "Administrateur" who are still active; with two active
        // admins, disabling one passes, with one it throws.
        if (!actif && user.IsAdmin && !await db.Users.AnyAsync(u => u.Role == "Administrateur" && u.Actif && u.Id != user.Id))
            throw new InvalidOperationException("Impossible de désactiver le dernier administrateur actif.");

        // Returning early when the status already matches skips the save, audit and log, so
        // repeated calls add no duplicate audit entries.
        if (user.Actif == actif) return user;

        user.Actif = actif;
        await db.SaveChangesAsync();

        AuditService.Log("Securite",
            actif ? "USER_ENABLED" : "USER_DISABLED",
            $"Compte de « {user.Nom} » {(actif ? "activé" : "désactivé")} par {currentUser!.Nom}",
            nameof(User), user.Id.ToString(), null, currentUser, db);
        LoggerService.LogInfo($"Changement de statut utilisateur : {user.Nom} ({user.Email}) -> Actif = {user.Actif}");
        return user;
    }
}
