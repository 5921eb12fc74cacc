using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Localization;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

/// <summary>
/// Gestion des membres de la boutique depuis le poste, via le cloud
/// (docs/architecture/modules/utilisateurs-droits.md §6.9) : liste, invitation
/// envoyée par le cloud (e-mail), renvoi, suspension, rétablissement,
/// révocation, puis synchronisation des statuts dans l'onglet « Cloud » et du
/// rôle dans les comptes locaux — tout étant tracé dans le journal d'audit.
/// </summary>
public static class CloudMembersService
{
    public const string StatusInvited = "invite";
    public const string StatusActive = "actif";
    public const string StatusSuspended = "suspendu";
    public const string StatusRevoked = "revoque";
    public const string StatusExpired = "expire";

    /// <summary>Le poste est jumelé au cloud et peut lancer des actions sur les membres.</summary>
    public static bool IsAvailable
    {
        get
        {
            // Training mode or a missing pairing file disables every member action before the
            // installation record is even read.
            if (AppEnvironment.IsFormation || !System.IO.File.Exists(CloudInstallation.FilePath)) return false;
            var c = CloudInstallation.Current;
            return c.IsPaired && !c.Revoked;
        }
    }

    /// <summary>Libellé français d'un statut, y compris ceux sans ligne de membre.</summary>
    public static string Label(string status) => status switch
    {
        StatusInvited => "Invité",
        StatusActive => "Actif",
        StatusSuspended => "Suspendu",
        StatusRevoked => "Révoqué",
        StatusExpired => "Expiré",
        "attente" => "Invitation en attente d'envoi",
        "aucun" => "Pas d'accès",
        _ => "—",
    };

    private static string Key(string email) => email.Trim().ToLowerInvariant();

    private static void Audit(string action, string summary, User? actor)
    {
        using var db = CloudSync.DbFactory();
        AuditService.Log("Securite", action, summary, "User", context: db, user: actor);
    }

    /// <summary>
    /// Langue utilisée pour l'e-mail du cloud lorsque la boîte de dialogue ne fournit
    /// pas de paramètre explicite. Le poste reste français par défaut ; il n'envoie
    /// l'anglais que pour un administrateur qui travaille réellement en anglais.
    /// </summary>
    public static string EmailLanguage(string? language = null)
    {
        var normalized = LocalizationService.NormalizeLanguageCode(
            language ?? LocalizationService.Instance.CurrentLanguage);
        // Any code other than "en" after normalization, including unknown ones, yields French.
        return string.Equals(normalized, "en", System.StringComparison.Ordinal) ? "en" : "fr";
    }

    /// <summary>
    /// Invite une personne : l'e-mail d'invitation part du cloud (adresse no-reply
    /// centralisée), pas du poste. Si le cloud est injoignable, l'invitation est
    /// mise en attente de la personne et sera envoyée au prochain contact du poste.
    /// </summary>
    public static async Task<CloudInviteOutcome> InviteAsync(string email, string name, string role,
        User? actor, string? language = null)
    {
        if (!IsAvailable) return CloudInviteOutcome.NotConnected;
        var emailLanguage = EmailLanguage(language);
        try
        {
            using var api = CloudSync.CreateClient();
            await api.InviteMemberAsync(email.Trim(), name.Trim(), role, emailLanguage);
            Audit("CLOUD_INVITATION", $"Invitation au cloud envoyée à {email.Trim()} (rôle {role})", actor);
            return CloudInviteOutcome.Sent;
        }
        catch (CloudApiException ex) when (ex.IsNetwork)
        {
            CloudInstallation.Update(i =>
            {
                i.PendingInvitations.RemoveAll(p => Key(p.Email) == Key(email));
                i.PendingInvitations.Add(new PendingCloudInvitation
                {
                    Email = email.Trim(),
                    Name = name.Trim(),
                    Role = role,
                    QueuedAtUtc = System.DateTime.UtcNow,
                    Language = emailLanguage,
                });
            });
            Audit("CLOUD_INVITATION_EN_ATTENTE", $"Cloud injoignable : invitation de {email.Trim()} mise en attente", actor);
            return CloudInviteOutcome.Queued;
        }
        // Erreur applicative (e-mail refusé, rôle interdit…) : remontée telle quelle.
    }

    /// <summary>
    /// Envoie les invitations mises en attente pendant une coupure. Chaque
    /// invitation envoyée est tracée ; celles refusées par le cloud (e-mail
    /// invalide…) sont abandonnées avec mention dans l'audit. À appeler après
    /// une synchronisation réussie, donc cloud joignable.
    /// </summary>
    public static async Task ProcessPendingAsync(CloudApiClient api)
    {
        // The loop walks a snapshot because each pass rewrites the stored list through Update;
        // enumerating the live list while it changes would throw.
        foreach (var p in CloudInstallation.Current.PendingInvitations.ToList())
        {
            try
            {
                await api.InviteMemberAsync(p.Email, p.Name, p.Role, p.Language);
                Audit("CLOUD_INVITATION", $"Invitation au cloud en attente envoyée à {p.Email} (rôle {p.Role})", null);
            }
            catch (CloudApiException ex) when (!ex.IsNetwork && !ex.IsAccessRevoked && ex.Status != 429)
            {
                CloudSync.AddDiagnostic($"Invitation de {p.Email} refusée par le cloud : {ex.Message}");
                Audit("CLOUD_INVITATION_REFUSEE", $"Invitation de {p.Email} refusée par le cloud : {ex.Message}", null);
            }
            // Arrêt pour perte réseau, révocation ou limite de débit : les invitations
            // restantes attendent tout simplement le prochain contact.
            CloudInstallation.Update(i =>
                i.PendingInvitations.RemoveAll(x => Key(x.Email) == Key(p.Email)));
        }
    }

    /// <summary>
    /// Synchronise les membres depuis le cloud : mémorise les statuts apparues
    /// depuis la dernière vérification (journal + compte local désactivé en cas
    /// de retrait d'accès) et resynchronise les rôles des comptes locaux déjà
    /// liés, sans jamais toucher à un compte créé à la main sur le poste.
    /// </summary>
    public static async Task<List<CloudMemberDto>> SyncAsync(CloudApiClient api,
        System.Func<AppDbContext> dbFactory)
    {
        var members = await api.ListMembersAsync();
        var known = CloudInstallation.Current.MemberStatuses;

        await using var db = dbFactory();
        foreach (var member in members)
        {
            var key = Key(member.Email);
            // An unknown address leaves previous null, so a member seen for the first time counts
            // as a change and a first sync already disables revoked or suspended local accounts.
            known.TryGetValue(key, out var previous);
            if (previous != member.Status)
            {
                // The "or" pattern binds to previous alone: the test reads Active and (previous is
                // Invited or Expired).
                if (member.Status == StatusActive && previous is StatusInvited or StatusExpired)
                    AuditService.Log("Securite", "CLOUD_INVITATION_ACCEPTEE",
                        $"{member.Email} a accepté l'invitation au cloud (rôle {member.Role})",
                        "User", context: db);
                if (member.Status is StatusRevoked or StatusSuspended)
                    await DisableLocalUserAsync(db, member);
            }

            var desktopRole = CloudPullService.MapCloudRoleToDesktop(member.Role);
            // Matching lower-cases the stored e-mail on the query side, while key is already
            // trimmed and lower-cased, so only local addresses without surrounding spaces can
            // match.
            var localUser = await db.Users
                .FirstOrDefaultAsync(u => u.Email.ToLower() == key);
            // Revoked, suspended and expired members keep their local role; only active or invited
            // members have their role aligned.
            if (localUser != null
                && member.Status is StatusActive or StatusInvited
                && localUser.Role != desktopRole)
            {
                // Jamais de rétrogradation du dernier administrateur du poste.
                var wouldOrphan = localUser.IsAdmin && desktopRole != "Administrateur"
                    && !await db.Users.AnyAsync(u =>
                        u.Role == "Administrateur" && u.Actif && u.Id != localUser.Id);
                if (!wouldOrphan)
                {
                    localUser.Role = desktopRole;
                    await db.SaveChangesAsync();
                    // The open session holds its own copy of the user, so a role change for the
                    // logged-in person is pushed into it to take effect at once.
                    if (CurrentSession.CurrentUser != null
                        && string.Equals(CurrentSession.CurrentUser.Email, localUser.Email,
                            System.StringComparison.OrdinalIgnoreCase))
                        CurrentSession.UpdateCurrentUser(localUser);
                }
            }
        }

        CloudInstallation.Update(i =>
        {
            // The stored statuses are replaced wholesale, so members missing from the cloud list
            // are forgotten; with duplicate keys the last entry in list order wins.
            i.MemberStatuses = members
                .GroupBy(m => Key(m.Email))
                .ToDictionary(g => g.Key, g => g.Last().Status);
            // Connexions aux comptes liés, reportées depuis le cloud (comptes
            // distants jamais connectés sur le poste) : on ne retient que les
            // informations plus récentes que celles déjà mémorisées.
            i.MemberLastLoginsUtc ??= new Dictionary<string, System.DateTime>();
            foreach (var member in members)
            {
                if (member.LastLoginAt is not System.DateTime remote) continue;
                var key = Key(member.Email);
                var utc = remote.ToUniversalTime();
                // A remote login is kept only when newer than the remembered one, so a stale cloud
                // value never overwrites a later local login.
                if (!i.MemberLastLoginsUtc.TryGetValue(key, out var known) || utc > known)
                    i.MemberLastLoginsUtc[key] = utc;
            }
        });
        return members;
    }

    /// <summary>
    /// Désactive le compte local lié à un accès retiré dans le cloud — mais jamais
    /// le dernier administrateur actif du poste (verrou du module), auquel cas le
    /// retrait d'accès est tracé sans toucher au compte local.
    /// </summary>
    private static async Task DisableLocalUserAsync(AppDbContext db, CloudMemberDto member)
    {
        var key = Key(member.Email);
        var user = await db.Users.FirstOrDefaultAsync(u => u.Email.ToLower() == key);
        if (user == null || !user.Actif) return;
        // Same last-administrator rule as role changes: the account stays active and only a
        // CLOUD_ACCES_RETIRE entry is written.
        if (user.IsAdmin && !await db.Users.AnyAsync(u =>
                u.Role == "Administrateur" && u.Actif && u.Id != user.Id))
        {
            AuditService.Log("Securite", "CLOUD_ACCES_RETIRE",
                $"Accès cloud de {member.Email} {Label(member.Status).ToLowerInvariant()} ; compte local conservé actif (dernier administrateur)",
                "User", user.Id.ToString(), context: db);
            return;
        }
        // Only reached for an active account that is not the last active administrator; inactive
        // or unlinked accounts return earlier unchanged.
        user.Actif = false;
        await db.SaveChangesAsync();
        AuditService.Log("Securite", "USER_DISABLED",
            $"Compte local de « {user.Nom} » désactivé : accès cloud {(member.Status == StatusRevoked ? "révoqué" : StatusSuspended)}",
            "User", user.Id.ToString(), context: db);
    }

    /// <summary>Suspend, rétablit, révoque ou renvoie l'invitation d'un membre, puis resynchronise.</summary>
    public static async Task<CloudMemberDto> ActAsync(string memberId, string action,
        System.Func<AppDbContext> dbFactory, User? actor)
    {
        using var api = CloudSync.CreateClient();
        var result = await api.MemberActionAsync(memberId, action);
        // Any action other than resend, revoke or suspend is labelled as a restoration.
        var label = action switch
        {
            "resend" => "Invitation renvoyée",
            "revoke" => "Accès cloud révoqué",
            "suspend" => "Accès cloud suspendu",
            _ => "Accès cloud rétabli",
        };
        Audit(action == "resend" ? "CLOUD_INVITATION" : "CLOUD_ACCES", $"{label} : {result.Email}", actor);
        // The full sync runs after the action so local accounts and stored statuses reflect the
        // change right away; an exception from it surfaces after the audit entry was already
        // written.
        await SyncAsync(api, dbFactory);
        return result;
    }

    /// <summary>Change le rôle distant d'un membre.</summary>
    public static async Task<CloudMemberDto> ChangeRoleAsync(string memberId, string role, User? actor)
    {
        using var api = CloudSync.CreateClient();
        // Unlike ActAsync, no sync follows, so the local role changes only on the next SyncAsync.
        var result = await api.ChangeMemberRoleAsync(memberId, role);
        Audit("CLOUD_ROLE", $"Rôle cloud de {result.Email} : {role}", actor);
        return result;
    }
}
