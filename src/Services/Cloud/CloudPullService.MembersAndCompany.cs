/*
 * Applies data pulled from the cloud to the local database and settings, in three separate steps:
 * members, commissioning status and company profile. Members are matched to local users by
 * normalized email. Matched users are reactivated, given the cloud role, renamed or deactivated,
 * unknown active members are inserted, and all of it is saved in one call. Per-member statuses and
 * latest logins are then stored in the cloud installation state. Commissioning never moves a
 * validated record back, and the company profile copies non-blank cloud fields into AppConfig and
 * persists only the keys that differ.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

public static partial class CloudPullService
{
    /// <summary>
    /// Returns the number of local users inserted or changed, the local entity of the signed-in
    /// account if it changed, and whether this pull deactivated that account.
    /// </summary>
    private static async Task<(int UpdatedCount, Models.User? CurrentUserUpdated, bool CurrentUserRevoked)> ApplyMembersAsync(
        AppDbContext db, List<CloudPulledMemberDto> pulled, CancellationToken ct)
    {
        var localUsers = await db.Users.ToListAsync(ct);
        // If several local users share a normalized email, the first one is the one that gets
        // updated; users with a blank email are never matched. The full list is kept separately so
        // the last-administrator checks see every user.
        var users = localUsers
            .Where(u => !string.IsNullOrWhiteSpace(u.Email))
            .GroupBy(u => NormalizeKey(u.Email))
            .ToDictionary(g => g.Key, g => g.First());
        // Compared with each pulled email to tell whether the change touches the signed-in
        // account.
        var currentEmail = NormalizeKey(CurrentSession.CurrentUser?.Email);

        int updatedCount = 0;
        Models.User? currentUserUpdated = null;
        var currentUserRevoked = false;

        foreach (var m in pulled)
        {
            var email = NormalizeKey(m.Email);
            // Members without a usable email cannot be matched or created, so they are skipped
            // here, though they still feed the status map below.
            if (string.IsNullOrEmpty(email))
                continue;

            var role = MapCloudRoleToDesktop(m.Role);
            // Only these two status values count as revoked; any other status, unknown ones
            // included, is treated as active.
            var revoked = m.Status is "revoque" or "suspendu";

            if (users.TryGetValue(email, out var u))
            {
                var changed = false;
                if (!revoked)
                {
                    if (!u.Actif)
                    {
                        u.Actif = true;
                        changed = true;
                    }

                    if (!string.Equals(u.Role, role, StringComparison.Ordinal))
                    {
                        // Refuses to demote the user when no other active "Administrateur" exists
                        // locally, so the installation keeps at least one. The local role is then
                        // left as is, with no log line. Users inserted earlier in this loop are in
                        // localUsers and count as other administrators.
                        var losingLastAdmin = u.IsAdmin && role != "Administrateur"
                            && !localUsers.Any(x => x.Role == "Administrateur" && x.Actif && x.Id != u.Id);
                        if (!losingLastAdmin)
                        {
                            LoggerService.Log("CLOUD", $"Rôle synchronisé depuis le cloud pour {u.Email} : {u.Role} → {role}.");
                            u.Role = role;
                            changed = true;
                        }
                    }

                    var cloudName = m.Name?.Trim();
                    // The cloud name wins unless it is a generic role name while the local name is
                    // a real one. When both are generic, a name derived from the email replaces
                    // them.
                    if (!string.IsNullOrWhiteSpace(cloudName)
                        && (!Models.User.IsGenericRoleName(cloudName) || Models.User.IsGenericRoleName(u.Nom)))
                    {
                        var desired = Models.User.IsGenericRoleName(cloudName)
                            ? Models.User.FormatNameFromEmail(email)
                            : cloudName;
                        if (!string.IsNullOrWhiteSpace(desired) && !string.Equals(u.Nom, desired, StringComparison.Ordinal))
                        {
                            u.Nom = desired;
                            changed = true;
                        }
                    }
                    else if (Models.User.IsGenericRoleName(u.Nom))
                    {
                        var fallback = Models.User.FormatNameFromEmail(email);
                        if (!string.IsNullOrWhiteSpace(fallback) && !string.Equals(u.Nom, fallback, StringComparison.Ordinal))
                        {
                            u.Nom = fallback;
                            changed = true;
                        }
                    }
                }
                else if (u.Actif)
                {
                    // Same last-administrator guard as for role changes: a revoked sole active
                    // administrator stays active, and currentUserRevoked stays false.
                    var losingLastAdmin = u.IsAdmin &&
                        !localUsers.Any(x => x.Role == "Administrateur" && x.Actif && x.Id != u.Id);
                    if (!losingLastAdmin)
                    {
                        u.Actif = false;
                        changed = true;
                        if (email == currentEmail)
                        {
                            currentUserRevoked = true;
                        }
                    }
                }

                // A user counts once, however many of its fields changed.
                if (changed)
                {
                    updatedCount++;
                    if (email == currentEmail)
                    {
                        currentUserUpdated = u;
                    }
                }

                continue;
            }

            // Revoked or suspended members with no local account are not created.
            if (revoked)
                continue;

            // A user created from the cloud gets an empty password hash. Its creation date is the
            // invitation time converted to local time, or now if the cloud has none.
            var newUser = new Models.User
            {
                Email = email,
                Nom = !string.IsNullOrWhiteSpace(m.Name) && !Models.User.IsGenericRoleName(m.Name)
                    ? m.Name!.Trim()
                    : Models.User.FormatNameFromEmail(email),
                Role = role,
                Actif = true,
                MotDePasseHash = string.Empty,
                DateCreation = (m.InvitedAtUtc?.ToLocalTime() ?? DateTime.UtcNow.ToLocalTime()),
            };
            db.Users.Add(newUser);
            // Adding the user to both collections lets a later duplicate email in the pulled list
            // update it instead of inserting it twice. It also makes the user count in later
            // last-administrator checks.
            localUsers.Add(newUser);
            users[email] = newUser;
            updatedCount++;
        }

        // A single save covers every change made in the loop, and it is skipped when nothing
        // changed.
        if (updatedCount > 0)
            await db.SaveChangesAsync(ct);

        // Runs even when no user changed. The status map is rebuilt from scratch each pull, and
        // for duplicate emails the last pulled entry wins.
        CloudInstallation.Update(inst =>
        {
            inst.MemberStatuses = pulled
                .GroupBy(m => NormalizeKey(m.Email))
                .ToDictionary(g => g.Key, g => g.Last().Status);

            inst.MemberLastLoginsUtc ??= new Dictionary<string, DateTime>();
            foreach (var m in pulled)
            {
                if (!m.LastLoginAtUtc.HasValue) continue;
                var email = NormalizeKey(m.Email);
                var loginUtc = m.LastLoginAtUtc.Value.ToUniversalTime();
                // Keeps the most recent login per email, so an older cloud value never overwrites
                // a newer stored one.
                if (!inst.MemberLastLoginsUtc.TryGetValue(email, out var existing) || loginUtc > existing)
                    inst.MemberLastLoginsUtc[email] = loginUtc;
            }
        });
        return (updatedCount, currentUserUpdated, currentUserRevoked);
    }

    /// <summary>
    /// Returns true only when a GoLive row was created or changed and saved.
    /// </summary>
    private static async Task<bool> ApplyCommissioningAsync(AppDbContext db, CloudCommissioningDto commissioning, CancellationToken ct)
    {
        // Ne rien faire si le cloud n'a jamais été renseigné pour ce champ.
        if (string.IsNullOrWhiteSpace(commissioning.Status))
            return false;

        // Only the first GoLive row is considered; rows created here always use Id 1.
        var local = await db.GoLives.FirstOrDefaultAsync(ct);

        if (string.Equals(commissioning.Status, "Validee", StringComparison.Ordinal))
        {
            if (local == null)
            {
                // Missing cloud dates fall back to now. DateBascule keeps only the local date
                // part, and step 8 marks the validated state.
                db.GoLives.Add(new Models.GoLive
                {
                    Id = 1,
                    Statut = "Validee",
                    DateBascule = (commissioning.GoLiveDateUtc ?? DateTime.UtcNow).ToLocalTime().Date,
                    DateValidation = (commissioning.ValidatedAtUtc ?? DateTime.UtcNow).ToLocalTime(),
                    EtapeCourante = 8,
                });
                await db.SaveChangesAsync(ct);
                return true;
            }

            if (!local.IsValidated)
            {
                local.Statut = "Validee";
                // Existing local dates are kept; cloud dates only fill empty ones.
                local.DateBascule ??= (commissioning.GoLiveDateUtc ?? DateTime.UtcNow).ToLocalTime().Date;
                local.DateValidation ??= (commissioning.ValidatedAtUtc ?? DateTime.UtcNow).ToLocalTime();
                local.EtapeCourante = 8;
                await db.SaveChangesAsync(ct);
                return true;
            }

            // Already validated locally, so nothing to do.
            return false;
        }

        if (string.Equals(commissioning.Status, "EnPreparation", StringComparison.Ordinal))
        {
            if (local == null)
            {
                db.GoLives.Add(new Models.GoLive
                {
                    Id = 1,
                    Statut = "EnPreparation",
                    EtapeCourante = 1,
                });
                await db.SaveChangesAsync(ct);
                return true;
            }

            // Only a not-started record advances to preparation. Any other local status, validated
            // included, is left unchanged.
            if (local.Statut == "NonDemarree")
            {
                local.Statut = "EnPreparation";
                await db.SaveChangesAsync(ct);
                return true;
            }
        }

        // Reached for any other cloud status, or when the record already matches.
        return false;
    }

    /// <summary>
    /// Nom d'entreprise officiel : priorité au profil cloud ; repli sur le tenant si le cloud ne renvoie rien.
    /// </summary>
    private static bool ApplyCompanyProfile(
        AppDbContext db,
        CloudPulledCompanyDto? company,
        string? tenantName,
        string? tenantId = null)
    {
        // When neither a cloud name nor a tenant name is available, the method returns false
        // before touching any setting or the installation state.
        var officialName = !string.IsNullOrWhiteSpace(company?.Name)
            ? company!.Name!.Trim()
            : (string.IsNullOrWhiteSpace(tenantName) ? null : tenantName!.Trim());
        if (string.IsNullOrWhiteSpace(officialName))
            return false;

        // Blank optional fields become null and are then skipped, so the cloud can fill or replace
        // these settings but never clear them.
        var legalForm = string.IsNullOrWhiteSpace(company?.LegalForm)
            ? null
            : company!.LegalForm!.Trim();
        var address = string.IsNullOrWhiteSpace(company?.Address)
            ? null
            : company!.Address!.Trim();
        var phone = string.IsNullOrWhiteSpace(company?.PhoneNumber)
            ? null
            : company!.PhoneNumber!.Trim();
        var email = string.IsNullOrWhiteSpace(company?.Email)
            ? null
            : company!.Email!.Trim();
        var rccm = string.IsNullOrWhiteSpace(company?.RccmNumber)
            ? null
            : company!.RccmNumber!.Trim();
        var ncc = string.IsNullOrWhiteSpace(company?.TaxIdNumber)
            ? null
            : company!.TaxIdNumber!.Trim();
        var changes = new List<(string Key, string Value)>();

        if (!string.IsNullOrWhiteSpace(tenantId))
        {
            var cleanTenantId = tenantId.Trim();
            // The tenant id is compared without regard to case; the other settings are compared
            // ordinally against the trimmed local value.
            if (!string.Equals(AppConfig.CloudTenantId?.Trim(), cleanTenantId, StringComparison.OrdinalIgnoreCase))
            {
                AppConfig.CloudTenantId = cleanTenantId;
                changes.Add(("CloudTenantId", AppConfig.CloudTenantId));
            }
        }

        if (!string.Equals(AppConfig.CompanyName?.Trim(), officialName, StringComparison.Ordinal))
        {
            AppConfig.CompanyName = officialName;
            changes.Add(("CompanyName", officialName));
        }

        if (legalForm is not null && !string.Equals(AppConfig.FormeJuridique?.Trim(), legalForm, StringComparison.Ordinal))
        {
            AppConfig.FormeJuridique = legalForm;
            changes.Add(("FormeJuridique", AppConfig.FormeJuridique));
        }

        if (address is not null && !string.Equals(AppConfig.Adresse?.Trim(), address, StringComparison.Ordinal))
        {
            AppConfig.Adresse = address;
            changes.Add(("Adresse", AppConfig.Adresse));
        }

        if (phone is not null && !string.Equals(AppConfig.Telephone?.Trim(), phone, StringComparison.Ordinal))
        {
            AppConfig.Telephone = phone;
            changes.Add(("Telephone", AppConfig.Telephone));
        }

        if (email is not null && !string.Equals(AppConfig.Email?.Trim(), email, StringComparison.Ordinal))
        {
            AppConfig.Email = email;
            changes.Add(("Email", AppConfig.Email));
        }

        if (rccm is not null && !string.Equals(AppConfig.Rccm?.Trim(), rccm, StringComparison.Ordinal))
        {
            AppConfig.Rccm = rccm;
            changes.Add(("Rccm", AppConfig.Rccm));
        }

        if (ncc is not null && !string.Equals(AppConfig.Ncc?.Trim(), ncc, StringComparison.Ordinal))
        {
            AppConfig.Ncc = ncc;
            changes.Add(("Ncc", AppConfig.Ncc));
        }

        // TenantName is kept in line with the official name even when no AppConfig key changed.
        // That update does not affect the return value.
        CloudInstallation.Update(inst =>
        {
            if (!string.Equals(inst.TenantName, officialName, StringComparison.Ordinal))
                inst.TenantName = officialName;
        });

        if (changes.Count == 0)
            return false;

        try
        {
            // The AppConfig properties were already set in memory above. If persisting fails, only
            // a warning is logged and the method still returns true.
            AppConfig.SaveKeys(db, true, changes.ToArray());
        }
        catch (Exception ex)
        {
            LoggerService.LogWarning("CLOUD", "Mise à jour locale du nom d'entreprise ignorée : " + ex.Message);
        }

        return true;
    }
}
