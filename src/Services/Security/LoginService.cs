using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Cloud;

namespace Mon_Gestionnaire_Pro.Services.Security;

/// <summary>
/// Logique de la connexion sécurisée : blocage après échecs répétés, vérification locale,
/// rattachement Cloud et déblocage par un administrateur.
///
/// Une <see cref="AppDbContext"/> est toujours passée en paramètre par l'appelant.
/// </summary>
public static class LoginService
{
    /// <summary>Échecs consécutifs autorisés avant le blocage temporaire.</summary>
    public const int MaxFailures = 5;

    /// <summary>Durée du blocage temporaire.</summary>
    public static readonly TimeSpan LockDuration = TimeSpan.FromMinutes(15);

    /// <summary>Message neutre : mauvais mot de passe et compte inexistant sont identiques.</summary>
    public const string InvalidTitle = "Adresse email ou mot de passe incorrect.";

    /// <summary>Guide l'utilisateur sans dévoiler la cause exacte.</summary>
    public const string InvalidDetail = "Vérifiez vos informations puis réessayez.";

    /// <summary>Indication de déblocage : Administrateur ou clé de récupération.</summary>
    public const string NoRecoveryKeyMessage = "Contactez votre Administrateur ou utilisez la clé de récupération remise lors de l'installation.";

    /// <summary>Refus neutre (voie Admin) : ne dévoile jamais l'existence d'un autre compte.</summary>
    public const string UnlockAdminOnlyMessage = "Accès refusé : seul un administrateur peut débloquer la connexion d'un compte.";

    public const string AuditSuccess = "LOGIN_SUCCESS";
    public const string AuditFailed = "LOGIN_FAILED";
    public const string AuditLocked = "ACCOUNT_LOCKED";
    public const string AuditBlockedAttempt = "LOGIN_BLOCKED";
    public const string AuditUnlocked = "ACCOUNT_UNLOCKED";

    /// <summary>Message pour un compte au poste explicitement désactivé.</summary>
    public const string CloudLoginDisabledMessage = "Ce compte est désactivé sur cet ordinateur. Un administrateur doit le réactiver dans l'écran Utilisateurs.";

    /// <summary>Normalise l'email : ne jamais stocker ni clé de verrou sans cette étape.</summary>
    public static string NormalizeEmail(string email) => (email ?? string.Empty).Trim().ToLowerInvariant();

    /// <summary>Empreinte SHA-256 de l'email normalisé (salt fixe applicatif) : aucun email en clair en base.</summary>
    public static string EmailHash(string email)
    {
        var normalized = NormalizeEmail(email);
        // The fixed prefix is part of every stored key. Changing it or the normalization makes
        // existing LoginLockout rows unreachable, so their counters and locks stop applying.
        var bytes = System.Text.Encoding.UTF8.GetBytes("StockPro-connexion|" + normalized);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();
    }

    /// <summary>
    /// Version masquée pour l'affichage/audit : j***@exemple.com quand la saisie est un email
    /// valide, sinon un libellé neutre. Une saisie inconnue n'est jamais réenregistrée en clair.
    /// </summary>
    public static string MaskEmail(string email)
    {
        var e = (email ?? string.Empty).Trim();
        var at = e.IndexOf('@');
        // This rejects input with nothing before '@', several '@', nothing after '@', any space,
        // or no dot in the domain.
        if (at < 1 || at != e.LastIndexOf('@') || at == e.Length - 1
            || e.Contains(' ') || !e[(at + 1)..].Contains('.'))
            return "(saisie qui n'a pas la forme d'une adresse email, non enregistrée)";
        return e[0] + "***" + e[at..].ToLowerInvariant();
    }

    /// <summary>
    /// An empty normalized address returns null without a query. Stored emails are lowered in the
    /// query, so the match ignores their case.
    /// </summary>
    private static User? FindUser(AppDbContext db, string normalized)
        => normalized.Length == 0 ? null
            : db.Users.FirstOrDefault(u => u.Email.ToLower() == normalized);

    /// <summary>Trace d'audit locale.</summary>
    private static void Log(AppDbContext db, string category, string action, string summary,
        User? user = null, string? entityId = null)
        => AuditService.Log(category, action, summary, entityId == null ? null : "User", entityId, user: user, context: db);

    /// <summary>
    /// Fin du verrou en cours (le plus tardif entre le verrou du compte et le verrou d'email
    /// encore actif à <paramref name="nowUtc"/>), ou null si aucun. Lecture seule : aucune
    /// remise à zéro des compteurs ici.
    /// </summary>
    public static DateTime? LockedUntil(AppDbContext db, string email, DateTime nowUtc)
    {
        var normalized = NormalizeEmail(email);
        if (normalized.Length == 0) return null;
        var hash = EmailHash(normalized);
        // This is read only: nothing is reset or saved here, even for an expired lock.
        var lockout = db.LoginLockouts.FirstOrDefault(l => l.EmailHash == hash);
        var user = FindUser(db, normalized);

        DateTime? until = null;
        // Only a lock that is still in the future counts, and the later of the row's lock and the
        // user's lock wins.
        if (lockout?.LockedUntilUtc is { } l && l > nowUtc) until = l;
        if (user?.LockedUntil is { } u && u > nowUtc && (until is null || u > until)) until = u;
        return until;
    }

    /// <summary>
    /// Voie en ligne : accepte (<c>Success</c>), refuse (<c>InvalidOrLocked</c>) ou bloque
    /// temporairement (<c>Locked</c>) selon le mot de passe et le verrou actuel.
    /// </summary>
    public static LoginResult Authenticate(AppDbContext db, string email, string password, DateTime nowUtc)
    {
        // Missing input is rejected before any database access, so it never increments a failure
        // counter.
        if (string.IsNullOrWhiteSpace(email)) return new LoginResult(LoginStatus.MissingEmail);
        if (string.IsNullOrEmpty(password)) return new LoginResult(LoginStatus.MissingPassword);

        var trimmed = email.Trim();
        var normalized = NormalizeEmail(trimmed);
        var hash = EmailHash(normalized);
        var lockout = db.LoginLockouts.FirstOrDefault(l => l.EmailHash == hash);
        var user = FindUser(db, normalized);
        // Email du compte s'il existe, sinon version masquée de la saisie.
        var maskedEmail = user?.Email ?? MaskEmail(trimmed);

        // Un verrou échu repart à zéro dès cette première lecture.
        if (lockout?.LockedUntilUtc is { } ll && ll <= nowUtc)
        {
            lockout.LockedUntilUtc = null;
            lockout.FailedCount = 0;
        }
        if (user?.LockedUntil is { } ul && ul <= nowUtc)
        {
            user.LockedUntil = null;
            user.FailedLoginCount = 0;
        }

        // LockedUntil runs after the expired-lock resets above, so a lock that has just ended is
        // no longer reported. The tracked entities were changed in memory, and LockedUntil reads
        // them back through FindUser and FirstOrDefault.
        if (LockedUntil(db, normalized, nowUtc) is { } until)
        {
            // Saving here keeps the resets of expired locks even when another lock is still active
            // and the attempt is refused.
            db.SaveChanges();
            Log(db, "Connexion", AuditBlockedAttempt,
                $"Tentative de connexion refusée : connexion bloquée jusqu'à {until.ToLocalTime():HH:mm} pour {maskedEmail}",
                user);
            return new LoginResult(LoginStatus.Locked, LockedUntilUtc: until);
        }

        // Vérification toujours effectuée, même pour un compte inconnu ou désactivé,
        // pour que la réponse ne trahisse pas l'existence d'un compte.
        var passwordOk = PasswordHelper.VerifyPassword(password, user?.MotDePasseHash ?? DummyHash.Value);
        // A correct password for a disabled account still counts as a failure and moves the lock
        // counter forward.
        if (user == null || !user.Actif) passwordOk = false;

        if (!passwordOk)
        {
            // The lock row is keyed on the address hash, not on a user, so unknown addresses also
            // build up failures and get locked.
            lockout ??= db.LoginLockouts.Add(new LoginLockout { EmailHash = hash }).Entity;
            lockout.FailedCount++;
            lockout.LastFailureUtc = nowUtc;
            var locked = lockout.FailedCount >= MaxFailures;
            // With MaxFailures = 5, the fifth failure at 10:00 UTC locks until 10:15 UTC.
            if (locked) lockout.LockedUntilUtc = nowUtc + LockDuration;
            if (user != null)
            {
                // The user's counter mirrors the address-level counter, so both stay equal for a
                // known account.
                user.FailedLoginCount = lockout.FailedCount;
                if (locked) user.LockedUntil = lockout.LockedUntilUtc;
            }
            db.SaveChanges();

            var reason = user == null ? "adresse inconnue"
                       : !user.Actif ? "compte désactivé"
                       : "mot de passe incorrect";
            Log(db, "Connexion", AuditFailed,
                $"Échec de connexion ({reason}, {Math.Min(lockout.FailedCount, MaxFailures)}/{MaxFailures}) : {maskedEmail}", user);

            if (!locked)
                return new LoginResult(LoginStatus.InvalidOrLocked);
            Log(db, "Connexion", AuditLocked,
                $"Connexion bloquée {LockDuration.TotalMinutes:0} minutes après {MaxFailures} échecs consécutifs : {maskedEmail}",
                user, user?.Id.ToString(System.Globalization.CultureInfo.InvariantCulture));
            return new LoginResult(LoginStatus.Locked, LockedUntilUtc: lockout.LockedUntilUtc);
        }

        // At this point passwordOk is true, which needs user != null and Actif. The lock row is
        // deleted outright rather than zeroed.
        if (lockout != null) db.LoginLockouts.Remove(lockout);
        // user cannot be null here, because passwordOk was set to false whenever user was null.
        user!.FailedLoginCount = 0;
        user.LockedUntil = null;
        db.SaveChanges();

        Log(db, "Connexion", AuditSuccess,
            $"Connexion réussie : {user.Email} (rôle : {user.Role})", user);

        return new LoginResult(LoginStatus.Success, User: user);
    }

    /// <summary>
    /// Voie hors-ligne : vérifie un compte déjà présent localement. N'enregistre rien et ne
    /// journalise aucun succès : la réussite n'est écrite que par <see cref="RecordLocalSuccess"/>.
    /// </summary>
    public static LocalCheckResult CheckLocal(AppDbContext db, string email, string password, DateTime nowUtc)
    {
        if (string.IsNullOrWhiteSpace(email)) return new LocalCheckResult(LocalCheckStatus.MissingEmail);
        if (string.IsNullOrEmpty(password)) return new LocalCheckResult(LocalCheckStatus.MissingPassword);

        var normalized = NormalizeEmail(email);
        var hash = EmailHash(normalized);
        var lockout = db.LoginLockouts.FirstOrDefault(l => l.EmailHash == hash);
        var user = FindUser(db, normalized);

        // Même nettoyage des verrous échus que la voie en ligne.
        if (lockout?.LockedUntilUtc is { } ll && ll <= nowUtc)
        {
            lockout.LockedUntilUtc = null;
            lockout.FailedCount = 0;
        }
        if (user?.LockedUntil is { } ul && ul <= nowUtc)
        {
            user.LockedUntil = null;
            user.FailedLoginCount = 0;
        }

        // Nothing is saved in this method, so the expired-lock resets above stay pending on the
        // context until a later SaveChanges, for example in RecordLocalSuccess or RecordFailure.
        if (LockedUntil(db, normalized, nowUtc) is { } until)
            return new LocalCheckResult(LocalCheckStatus.Locked, user, until);
        // The lock is checked before the account exists, so a locked unknown address reports
        // Locked, not UnknownUser.
        if (user == null) return new LocalCheckResult(LocalCheckStatus.UnknownUser);
        if (!user.Actif) return new LocalCheckResult(LocalCheckStatus.Disabled, user);
        // Unlike Authenticate, this path returns a specific status per cause and records no
        // failure. Failures are counted only when the caller calls RecordFailure.
        if (!PasswordHelper.VerifyPassword(password, user.MotDePasseHash))
            return new LocalCheckResult(LocalCheckStatus.WrongPassword, user);

        return new LocalCheckResult(LocalCheckStatus.Success, user);
    }

    /// <summary>Remet à zéro verrou et compteurs après une connexion locale réussie, avec un audit.</summary>
    public static void RecordLocalSuccess(AppDbContext db, User user)
    {
        // EmailHash normalizes internally, so the stored email's case and spaces do not change the
        // key.
        var hash = EmailHash(user.Email);
        var lockout = db.LoginLockouts.FirstOrDefault(l => l.EmailHash == hash);
        if (lockout != null) db.LoginLockouts.Remove(lockout);
        user.FailedLoginCount = 0;
        user.LockedUntil = null;
        db.SaveChanges();
        Log(db, "Connexion", AuditSuccess,
            $"Connexion réussie (locale) : {user.Email} (rôle : {user.Role})", user);
    }

    /// <summary>
    /// Voie hors-ligne : compte les échecs par adresse email puis pose le verrou
    /// (au 5e échec). Clé = empreinte SHA-256 salée de l'email normalisé. Retourne la fin du
    /// verrou, ou null tant que le verrou n'est pas atteint.
    ///
    /// N'écrit que dans <see cref="LoginLockout"/> et, si le compte est connu, dans ses champs
    /// <c>FailedLoginCount</c>/<c>LockedUntil</c>, mêmes champs que <see cref="Authenticate"/>.
    /// </summary>
    public static DateTime? RecordFailure(AppDbContext db, string email, DateTime nowUtc, string reason)
    {
        var trimmed = (email ?? string.Empty).Trim();
        var normalized = NormalizeEmail(trimmed);
        var hash = EmailHash(normalized);

        var lockout = db.LoginLockouts.FirstOrDefault(l => l.EmailHash == hash);
        var user = FindUser(db, normalized);
        var maskedEmail = user?.Email ?? MaskEmail(trimmed);

        // This follows the same counting and locking steps as the failure branch of Authenticate,
        // so both paths share one counter per address.
        lockout ??= db.LoginLockouts.Add(new LoginLockout { EmailHash = hash }).Entity;
        lockout.FailedCount++;
        lockout.LastFailureUtc = nowUtc;
        var locked = lockout.FailedCount >= MaxFailures;
        if (locked) lockout.LockedUntilUtc = nowUtc + LockDuration;
        if (user != null)
        {
            user.FailedLoginCount = lockout.FailedCount;
            if (locked) user.LockedUntil = lockout.LockedUntilUtc;
        }
        db.SaveChanges();

        // The reason comes from the caller and is written into the audit text as given.
        Log(db, "Connexion", AuditFailed,
            $"Échec de connexion ({reason}, {Math.Min(lockout.FailedCount, MaxFailures)}/{MaxFailures}) : {maskedEmail}", user);

        if (!locked) return null;

        Log(db, "Connexion", AuditLocked,
            $"Connexion bloquée {LockDuration.TotalMinutes:0} minutes après {MaxFailures} échecs consécutifs : {maskedEmail}",
            user, user?.Id.ToString(System.Globalization.CultureInfo.InvariantCulture));
        return lockout.LockedUntilUtc;
    }

    /// <summary>
    /// Détecte le danger « même base locale, autre entreprise ». Comparaison insensible
    /// à la casse ; priorité : identifiant entreprise déjà synchronisé, puis identité du poste,
    /// puis email, nom et présence de données locales.
    /// </summary>
    public static CompanyConflictInfo? DetectCompanyConflict(AppDbContext db, CloudCompanyDto targetCompany, string? loginEmail, CloudInstallation? installation = null)
    {
        // With no target tenant there is nothing to compare, so no conflict is reported.
        if (targetCompany is null || string.IsNullOrWhiteSpace(targetCompany.TenantId)) return null;
        var targetTenant = targetCompany.TenantId.Trim();
        var normalizedLogin = NormalizeEmail(loginEmail);

        var settings = db.Settings.AsNoTracking()
            .Where(s => s.Key == "CloudTenantId" || s.Key == "CompanyName" || s.Key == "Email")
            .ToDictionary(s => s.Key, s => s.Value ?? string.Empty, StringComparer.OrdinalIgnoreCase);
        settings.TryGetValue("CloudTenantId", out var savedTenant);
        settings.TryGetValue("CompanyName", out var savedCompanyName);
        settings.TryGetValue("Email", out var savedEmail);
        savedTenant = savedTenant?.Trim();
        savedCompanyName = savedCompanyName?.Trim();
        savedEmail = savedEmail?.Trim();

        // Installation state is read only when its file exists, unless the caller passes one in.
        var install = installation ?? (File.Exists(CloudInstallation.FilePath) ? CloudInstallation.Current : null);
        var posteTenant = install is { IsPaired: true, TenantId: { Length: > 0 } pt }
            ? pt.Trim() : null;

        // A tenant id saved in settings takes priority over the one from the paired installation.
        var knownTenant = !string.IsNullOrWhiteSpace(savedTenant) ? savedTenant : posteTenant;
        var existingName = !string.IsNullOrWhiteSpace(savedCompanyName) ? savedCompanyName
            : (!string.IsNullOrWhiteSpace(install?.TenantName) ? install!.TenantName!.Trim()
               : "Entreprise locale existante");

        // Once a tenant is known, only the tenant ids decide. Email, name and local data are not
        // looked at.
        if (!string.IsNullOrWhiteSpace(knownTenant))
        {
            if (!string.Equals(knownTenant, targetTenant, StringComparison.OrdinalIgnoreCase))
            {
                var hasData = HasLocalBusinessData(db);
                return new CompanyConflictInfo(
                    knownTenant, existingName,
                    string.IsNullOrWhiteSpace(savedEmail) ? null : savedEmail,
                    hasData,
                    "Cette base locale est déjà rattachée à une autre entreprise Cloud.");
            }
            return null;
        }

        // Connexion avec un compte local déjà connu : pas de conflit signalé.
        if (!string.IsNullOrEmpty(normalizedLogin)
            && db.Users.AsNoTracking().Any(u => u.Email.ToLower() == normalizedLogin))
            return null;

        var hasLocalData = HasLocalBusinessData(db);
        var normalizedTargetEmail = NormalizeEmail(targetCompany.Email);
        // Un même email Cloud connu localement est meilleur signal qu'un vieux nom d'entreprise (renommage).
        var sameCloudEmail = !string.IsNullOrEmpty(normalizedTargetEmail)
            && db.Users.AsNoTracking().Any(u => u.Email.ToLower() == normalizedTargetEmail);
        var emailDiffers = !string.IsNullOrWhiteSpace(savedEmail)
            && !string.IsNullOrEmpty(normalizedTargetEmail)
            && !string.Equals(NormalizeEmail(savedEmail), normalizedTargetEmail, StringComparison.Ordinal);
        var nameDiff = !string.IsNullOrWhiteSpace(savedCompanyName)
            && !string.IsNullOrWhiteSpace(targetCompany.Name)
            && !string.Equals(savedCompanyName, targetCompany.Name.Trim(), StringComparison.OrdinalIgnoreCase);

        // A differing company email always means a conflict. A differing name counts only if the
        // Cloud email is not a local user. For example, a renamed company whose email is known
        // locally passes.
        var differentIdentity = emailDiffers || (nameDiff && !sameCloudEmail);
        // Existing business data with no local user matching the Cloud email is also treated as
        // another company's data.
        if (differentIdentity || (hasLocalData && !sameCloudEmail))
        {
            return new CompanyConflictInfo(null, existingName,
                string.IsNullOrWhiteSpace(savedEmail) ? null : savedEmail, hasLocalData,
                "Cette base locale contient les données d'une autre entreprise non rattachée à ce compte Cloud.");
        }
        return null;
    }

    /// <summary>
    /// Any single row in one of these tables counts as business data.
    /// </summary>
    private static bool HasLocalBusinessData(AppDbContext db) =>
        db.Products.AsNoTracking().Any() || db.Sales.AsNoTracking().Any()
        || db.SalesDocuments.AsNoTracking().Any() || db.PurchaseOrders.AsNoTracking().Any()
        || db.JournalEntries.AsNoTracking().Any();

    /// <summary>
    /// Connexion par le Cloud : miroir local du compte (mot de passe haché) et de
    /// l'entreprise, puis mise à jour du rattachement du poste. Reset des verrous locaux
    /// au succès uniquement.
    /// </summary>
    public static User? ApplyCloudLogin(AppDbContext db, string email, string password,
        CloudUserDto cloudUser, CloudCompanyDto? cloudCompany, DateTime nowUtc)
    {
        var normalized = NormalizeEmail(email);
        var existing = FindUser(db, normalized);
        // A local account that was explicitly disabled blocks Cloud sign-in before anything is
        // written.
        if (existing is { Actif: false })
            throw new UnauthorizedAccessException(CloudLoginDisabledMessage);
        // A role outside UserRole.AllRoles falls back to "Vendeur".
        var role = UserRole.AllRoles.Contains(cloudUser.Role) ? cloudUser.Role : "Vendeur";
        var hintName = !string.IsNullOrWhiteSpace(cloudUser.Nom) && !User.IsGenericRoleName(cloudUser.Nom)
            ? cloudUser.Nom.Trim() : User.FormatNameFromEmail(normalized);

        if (existing is null)
        {
            existing = new User
            {
                Email = normalized,
                Nom = string.IsNullOrWhiteSpace(hintName) ? normalized : hintName,
                Role = role,
                Actif = true,
                DateCreation = nowUtc.ToLocalTime(),
                MotDePasseHash = PasswordHelper.HashPassword(password),
                MustChangePassword = cloudUser.MustChangePassword
            };
            db.Users.Add(existing);
        }
        else
        {
            if (!string.IsNullOrWhiteSpace(cloudUser.Nom))
            {
                // A real local name is never replaced by a generic role name from the Cloud. It is
                // only replaced by a real name, or a generic one is upgraded.
                if (!User.IsGenericRoleName(cloudUser.Nom) || User.IsGenericRoleName(existing.Nom))
                    existing.Nom = !User.IsGenericRoleName(cloudUser.Nom) ? cloudUser.Nom.Trim() : hintName;
            }
            else if (User.IsGenericRoleName(existing.Nom) && !string.IsNullOrWhiteSpace(hintName))
                existing.Nom = hintName;
            if (!string.IsNullOrWhiteSpace(cloudUser.Role)) existing.Role = role;
            // The local hash is rebuilt from the password the Cloud just accepted, so a later
            // offline sign-in uses the same password.
            existing.MotDePasseHash = PasswordHelper.HashPassword(password);
            existing.MustChangePassword = cloudUser.MustChangePassword;
            existing.FailedLoginCount = 0;
            existing.LockedUntil = null;
            existing.PasswordChangedAt = nowUtc.ToLocalTime();
        }

        var hash = EmailHash(normalized);
        var lockout = db.LoginLockouts.FirstOrDefault(l => l.EmailHash == hash);
        if (lockout != null) db.LoginLockouts.Remove(lockout);

        if (cloudCompany is not null)
        {
            var toSave = new List<(string Key, string Value)>();
            if (!string.IsNullOrWhiteSpace(cloudCompany.Name)) { AppConfig.CompanyName = cloudCompany.Name.Trim(); toSave.Add(("CompanyName", AppConfig.CompanyName)); }
            if (!string.IsNullOrWhiteSpace(cloudCompany.Currency)) { AppConfig.Currency = cloudCompany.Currency.Trim(); toSave.Add(("Currency", AppConfig.Currency)); }
            if (!string.IsNullOrWhiteSpace(cloudCompany.LegalForm)) { AppConfig.FormeJuridique = cloudCompany.LegalForm.Trim(); toSave.Add(("FormeJuridique", AppConfig.FormeJuridique)); }
            var adresse = !string.IsNullOrWhiteSpace(cloudCompany.Address)
                ? cloudCompany.Address.Trim()
                : (string.IsNullOrWhiteSpace(AppConfig.Adresse) && !string.IsNullOrWhiteSpace(cloudCompany.City)
                    ? cloudCompany.City.Trim() : null);
            if (!string.IsNullOrWhiteSpace(adresse)) { AppConfig.Adresse = adresse; toSave.Add(("Adresse", AppConfig.Adresse)); }
            if (!string.IsNullOrWhiteSpace(cloudCompany.PhoneNumber)) { AppConfig.Telephone = cloudCompany.PhoneNumber.Trim(); toSave.Add(("Telephone", AppConfig.Telephone)); }
            if (!string.IsNullOrWhiteSpace(cloudCompany.Email)) { AppConfig.Email = cloudCompany.Email.Trim(); toSave.Add(("Email", AppConfig.Email)); }
            if (!string.IsNullOrWhiteSpace(cloudCompany.RccmNumber)) { AppConfig.Rccm = cloudCompany.RccmNumber.Trim(); toSave.Add(("Rccm", AppConfig.Rccm)); }
            if (!string.IsNullOrWhiteSpace(cloudCompany.TenantId)) { AppConfig.CloudTenantId = cloudCompany.TenantId.Trim(); toSave.Add(("CloudTenantId", AppConfig.CloudTenantId)); }
            if (!string.IsNullOrWhiteSpace(cloudCompany.TaxIdNumber)) { AppConfig.Ncc = cloudCompany.TaxIdNumber.Trim(); toSave.Add(("Ncc", AppConfig.Ncc)); }
            // SaveKeys writes the database only; the AppConfig properties were already assigned
            // just above.
            if (toSave.Count > 0) AppConfig.SaveKeys(db, toSave.ToArray());
        }

        // The account and lock changes are saved before the installation step, so an error there
        // cannot undo them.
        db.SaveChanges();

        // Any failure while updating the installation is logged and the sign-in still succeeds.
        try
        {
            if (cloudCompany is not null && !string.IsNullOrWhiteSpace(cloudCompany.TenantId) && File.Exists(CloudInstallation.FilePath))
            {
                var inst = CloudInstallation.Current;
                var targetTenant = cloudCompany.TenantId.Trim();
                if (inst.IsPaired && !string.Equals(inst.TenantId, targetTenant, StringComparison.OrdinalIgnoreCase))
                {
                    // Poste rattaché à un autre tenant : l'enrôlement est effacé.
                    CloudSync.Stop();
                    // A failure to delete the secret is ignored, and the enrollment reset still
                    // runs.
                    try { CloudSecretStore.Current.Delete("secret-poste"); } catch { }
                    CloudInstallation.Update(inst =>
                    {
                        // Pairing, cursors and sync markers are cleared, so the machine re-enrolls
                        // and resyncs under the new tenant.
                        inst.DeviceId = null; inst.DeviceCode = null; inst.DeviceRole = null;
                        inst.PairedAtUtc = null; inst.TenantId = targetTenant; inst.TenantName = cloudCompany.Name; inst.Revoked = false;
                        inst.RevokedMessage = null; inst.LastPullCursorUtc = null; inst.LastPullAtUtc = null;
                        inst.CatalogPushHash = null; inst.SalesSyncBootstrapped = false;
                        inst.ModulesSyncBootstrapped = false;
                        inst.SyncedDraftUids.Clear(); inst.SyncedMiscDraftKeys.Clear(); inst.SyncedRecurringKeys.Clear();
                        inst.SyncedPosPromotionKeys.Clear();
                    });
                }
                else if (string.Equals(inst.TenantId, targetTenant, StringComparison.OrdinalIgnoreCase)
                         && !string.Equals(inst.TenantName, cloudCompany.Name, StringComparison.Ordinal))
                {
                    // For the same tenant, only a change in name, which is case-sensitive, is
                    // written.
                    CloudInstallation.Update(inst => inst.TenantName = cloudCompany.Name);
                }
            }
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "ApplyCloudLogin - CloudInstallation");
        }

        Log(db, "Connexion", AuditSuccess,
            $"Connexion réussie via Cloud : {existing.Email} (rôle : {existing.Role}, entreprise : {AppConfig.CompanyName})", existing);

        return existing;
    }

    /// <summary>Seul un Administrateur actif peut débloquer.</summary>
    public static bool CanUnlock(User? user)
        => user is { Actif: true, Role: "Administrateur" };

    /// <summary>
    /// Voie Admin : un Administrateur actif débloque sans mot de passe et sans clé de
    /// récupération.
    /// </summary>
    public static void Unlock(AppDbContext db, int userId, User? admin)
    {
        // Authorization is checked before the lookup, so a non-admin learns nothing about which
        // ids exist.
        if (!CanUnlock(admin))
            throw new UnauthorizedAccessException(UnlockAdminOnlyMessage);

        var target = db.Users.FirstOrDefault(u => u.Id == userId)
            ?? throw new InvalidOperationException("Utilisateur introuvable.");

        // The audit entry is written only after the lock has been cleared and saved.
        ClearLock(db, target);
        Log(db, "Securite", AuditUnlocked, "Connexion débloquée par l'administrateur pour " + target.Email,
            admin, target.Id.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>Remet à zéro le verrou et les compteurs sans dépendre d'une connexion préalable.</summary>
    public static void ClearLock(AppDbContext db, User user)
    {
        user.FailedLoginCount = 0;
        user.LockedUntil = null;
        // The row is found by the stored email, so it matches the key Authenticate built from the
        // typed address once normalized.
        var hash = EmailHash(user.Email);
        var lockout = db.LoginLockouts.FirstOrDefault(l => l.EmailHash == hash);
        if (lockout != null) db.LoginLockouts.Remove(lockout);
        db.SaveChanges();
    }

    /// <summary>Indique si au moins un Administrateur a une clé de récupération configurée.</summary>
    public static bool AnyRecoveryKey(AppDbContext db)
        => db.Users.Any(u => u.Role == "Administrateur" && u.RecoveryKeyHash != null && u.RecoveryKeyHash != "");

    /// <summary>« 14 min 52 s » (arrondi au-dessus, jamais négatif).</summary>
    public static string FormatRemaining(TimeSpan remaining)
    {
        if (remaining < TimeSpan.Zero) remaining = TimeSpan.Zero;
        // Rounding up means any part of a second shows as a whole second, for example 891.2 s
        // gives 892 s, shown as "14 min 52 s".
        var seconds = (int)Math.Ceiling(remaining.TotalSeconds);
        return $"{seconds / 60} min {seconds % 60:00} s";
    }

    // Hash d'un mot de passe aléatoire, calculé une seule fois : sert de cible à la
    // vérification quand l'adresse est inconnue ou le compte désactivé, pour que la durée
    // de réponse ne trahisse pas l'existence d'un compte.
    private static readonly Lazy<string> DummyHash = new(
        () => PasswordHelper.HashPassword(Guid.NewGuid().ToString("N") + "!Aa1"));
}
