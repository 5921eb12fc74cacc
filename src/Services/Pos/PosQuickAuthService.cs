using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Documents;
using Mon_Gestionnaire_Pro.Services.Performance;
using QRCoder;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace Mon_Gestionnaire_Pro.Services.Pos;

/// <summary>
/// Native POS quick-access service for retail cashiers: tablet PIN, private gesture pattern,
/// and QR badge. Secrets use the same password hashing primitives as normal accounts.
/// No gesture coordinates, raw pattern, PIN or QR token is persisted.
/// </summary>
public static class PosQuickAuthService
{
    public const string BadgePrefix = "MGP-BADGE:";
    public const string BadgePrefixV2 = "BDG";
    public const string BadgeAlphabet = "BCDEFGHIJKLNOPRSTUVXY";
    public const int BadgeRandomLength = 26;
    public const int MinPinLength = 4;
    public const int MaxPinLength = 6;
    public const int MinPatternNodes = 4;
    public const int MaxPatternNodes = 9;

    // Local-only brute-force protection (never synchronized; relative timestamps use DateTime.UtcNow only).
    private const string QuickAuthFailedKey = "PosQuickAuthFailedCount";
    private const string QuickAuthLockKey   = "PosQuickAuthLockedUntilUtc";

    // ─── Badge scan guard ─────────────────────────────────────────────
    /// <summary>
    /// True when the scan comes from the in-app card generator (its prefix always survives the
    /// scanner/navigation capture; only letter CASE drops on keyboard wedges).
    /// </summary>
    public static bool IsQrBadge(string normalized)
        => normalized.StartsWith(BadgePrefix, StringComparison.OrdinalIgnoreCase)
           || IsV2Badge(normalized);

    /// <summary>
    /// A version-2 badge is exactly 29 characters (the 3-letter prefix plus 26 random letters) and
    /// contains only ASCII letters. Any digit, separator or extra character means the value is
    /// treated as an external identifier instead.
    /// </summary>
    private static bool IsV2Badge(string value)
        => value.Length == BadgePrefixV2.Length + BadgeRandomLength
           && value.StartsWith(BadgePrefixV2, StringComparison.OrdinalIgnoreCase)
           && value.All(char.IsAsciiLetter);

    // ─── Enrollment validation ────────────────────────────────────────
    public static bool ValidatePin(string pin, out string errorMessage)
    {
        if (string.IsNullOrWhiteSpace(pin))
        {
            errorMessage = "Saisissez un code PIN de 4 à 6 chiffres.";
            return false;
        }
        // The PIN is trimmed before matching, so surrounding spaces are accepted. Callers hash the
        // same trimmed value.
        if (!System.Text.RegularExpressions.Regex.IsMatch(pin.Trim(), @"^\d{4,6}$"))
        {
            errorMessage = "Le code PIN doit contenir uniquement 4 à 6 chiffres.";
            return false;
        }
        errorMessage = null;
        return true;
    }

    public static string NormalizePattern(IEnumerable<int> nodes)
        => nodes == null ? string.Empty : string.Join("-", nodes);

    public static bool ValidatePattern(IReadOnlyList<int> nodes, out string errorMessage)
    {
        if (nodes == null || nodes.Count < MinPatternNodes)
        {
            errorMessage = $"Reliez au moins {MinPatternNodes} points distincts pour créer un schéma sûr.";
            return false;
        }
        if (nodes.Count > MaxPatternNodes)
        {
            errorMessage = "Le schéma ne peut pas dépasser 9 points.";
            return false;
        }
        // Nodes are grid indices 0 to 8, and each may appear only once.
        if (nodes.Any(n => n < 0 || n > 8) || nodes.Distinct().Count() != nodes.Count)
        {
            errorMessage = "Chaque point du schéma doit être compris entre 1 et 9 et utilisé une seule fois.";
            return false;
        }
        errorMessage = null;
        return true;
    }

    // ─── Enrollment ───────────────────────────────────────────────────
    /// <summary>Configure / change the 4–6 digit tablet PIN of a user.</summary>
    public static async Task SetPinAsync(int userId, string pin, AppDbContext existingDb = null)
    {
        if (!ValidatePin(pin, out var error))
            throw new ArgumentException(error);

        var normalized = pin.Trim();
        // The context is disposed in finally only when this method created it. A context supplied
        // by the caller stays open and remains the caller's responsibility.
        AppDbContext owned = existingDb == null ? new AppDbContext() : null;
        try
        {
            var db = existingDb ?? owned;
            var user = await db.Users.FirstOrDefaultAsync(u => u.Id == userId)
                ?? throw new InvalidOperationException("Utilisateur introuvable.");

            // Uniqueness guard against every active tablet user.
            var rows = await db.Users.AsNoTracking()
                .Where(u => u.Id != userId && u.Actif && u.PosPinHash != null)
                .Select(u => new { u.Id, u.PosPinHash })
                .ToListAsync();
            // The PIN is checked for uniqueness among active users because sign-in identifies the
            // cashier from the secret alone. A shared PIN would resolve to whichever user sorts
            // first.
            if (rows.Any(o => PasswordHelper.VerifyPassword(normalized, o.PosPinHash)))
                throw new InvalidOperationException("Ce code PIN est déjà utilisé par un autre utilisateur actif. Choisissez un code différent.");

            user.PosPinHash = PasswordHelper.HashPassword(normalized);
            // The change is saved before the timestamp is stamped and sync is requested, so the
            // recorded time never precedes the stored hash.
            await db.SaveChangesAsync();
            StampQuickAuthModified(db, user);

            AuditService.Log(
                "Caisse",
                "POS_PIN_UPDATED",
                "Code PIN caisse configuré pour " + user.DisplayName,
                nameof(Models.User),
                user.Id.ToString(),
                null,
                null,
                db);
        }
        finally
        {
            if (owned != null) await owned.DisposeAsync();
        }
    }

    /// <summary>Removes only the tablet PIN unlock method for the user.</summary>
    public static async Task ClearPinAsync(int userId, AppDbContext existingDb = null)
    {
        AppDbContext owned = existingDb == null ? new AppDbContext() : null;
        try
        {
            var db = existingDb ?? owned;
            var user = await db.Users.FirstOrDefaultAsync(u => u.Id == userId)
                ?? throw new InvalidOperationException("Utilisateur introuvable.");
            user.PosPinHash = null;
            await db.SaveChangesAsync();
            StampQuickAuthModified(db, user);
            AuditService.Log(
                "Caisse",
                "POS_PIN_CLEARED",
                "Code PIN caisse supprimé pour " + user.DisplayName,
                nameof(Models.User),
                user.Id.ToString(),
                null,
                null,
                db);
        }
        finally
        {
            if (owned != null) await owned.DisposeAsync();
        }
    }

    /// <summary>Configure / change the private gesture pattern of a user.</summary>
    public static async Task SetPatternAsync(int userId, IReadOnlyList<int> nodes, AppDbContext existingDb = null)
    {
        if (!ValidatePattern(nodes, out var error))
            throw new ArgumentException(error);

        var canonical = NormalizePattern(nodes);
        AppDbContext owned = existingDb == null ? new AppDbContext() : null;
        try
        {
            var db = existingDb ?? owned;
            var user = await db.Users.FirstOrDefaultAsync(u => u.Id == userId)
                ?? throw new InvalidOperationException("Utilisateur introuvable.");

            // As with the PIN, a pattern must be unique among active users because it alone
            // identifies the cashier at sign-in.
            var rows = await db.Users.AsNoTracking()
                .Where(u => u.Id != userId && u.Actif && u.PosPatternHash != null)
                .Select(u => new { u.Id, u.PosPatternHash })
                .ToListAsync();
            if (rows.Any(o => PasswordHelper.VerifyPassword(canonical, o.PosPatternHash)))
                throw new InvalidOperationException("Ce schéma gestuel est déjà utilisé par un autre utilisateur actif. Dessinez un autre tracé.");

            user.PosPatternHash = PasswordHelper.HashPassword(canonical);
            await db.SaveChangesAsync();
            StampQuickAuthModified(db, user);

            AuditService.Log(
                "Caisse",
                "POS_PATTERN_UPDATED",
                "Schéma gestuel caisse configuré pour " + user.DisplayName,
                nameof(Models.User),
                user.Id.ToString(),
                null,
                null,
                db);
        }
        finally
        {
            if (owned != null) await owned.DisposeAsync();
        }
    }

    /// <summary>Removes only the private gesture pattern unlock method for the user.</summary>
    public static async Task ClearPatternAsync(int userId, AppDbContext existingDb = null)
    {
        AppDbContext owned = existingDb == null ? new AppDbContext() : null;
        try
        {
            var db = existingDb ?? owned;
            var user = await db.Users.FirstOrDefaultAsync(u => u.Id == userId)
                ?? throw new InvalidOperationException("Utilisateur introuvable.");
            user.PosPatternHash = null;
            await db.SaveChangesAsync();
            StampQuickAuthModified(db, user);
            AuditService.Log(
                "Caisse",
                "POS_PATTERN_CLEARED",
                "Schéma gestuel caisse supprimé pour " + user.DisplayName,
                nameof(Models.User),
                user.Id.ToString(),
                null,
                null,
                db);
        }
        finally
        {
            if (owned != null) await owned.DisposeAsync();
        }
    }

    /// <summary>
    /// Generates a random QR badge token, stores ONLY its hash, and returns the raw token (shown/printed once).
    /// </summary>
    public static async Task<(string RawToken, string Label)> GenerateAndAssignQrBadgeAsync(int userId, AppDbContext existingDb = null)
    {
        AppDbContext owned = existingDb == null ? new AppDbContext() : null;
        try
        {
            var db = existingDb ?? owned;
            var user = await db.Users.FirstOrDefaultAsync(u => u.Id == userId)
                ?? throw new InvalidOperationException("Utilisateur introuvable.");

            // Each of the 26 characters is drawn independently from BadgeAlphabet using a
            // cryptographic random generator.
            var secret = new char[BadgeRandomLength];
            for (var i = 0; i < secret.Length; i++)
                secret[i] = BadgeAlphabet[RandomNumberGenerator.GetInt32(BadgeAlphabet.Length)];
            var random = new string(secret);
            var rawToken = BadgePrefixV2 + random;
            // The label shows the first 6 random characters, after the prefix. This lets staff
            // tell badges apart without revealing the full token.
            var tail = random[..6];
            var label = "Badge QR • " + tail;

            // Only the hash is persisted (same primitive as account passwords).
            user.PosBadgeTokenHash = PasswordHelper.HashPassword(rawToken);
            user.PosBadgeLabel = label;
            await db.SaveChangesAsync();
            StampQuickAuthModified(db, user);

            AuditService.Log(
                "Caisse",
                "POS_BADGE_ISSUED",
                $"Nouveau badge QR généré pour {user.DisplayName} ({label})",
                nameof(Models.User),
                user.Id.ToString(),
                null,
                null,
                db);

            // The raw token is returned only here. Once the caller discards it, it cannot be
            // recovered from the stored hash.
            return (rawToken, label);
        }
        finally
        {
            if (owned != null) await owned.DisposeAsync();
        }
    }


    /// <summary>
    /// Enrolls an already printed/existing NFC card or QR badge identifier received from keyboard wedge.
    /// Only a hash is persisted.
    /// </summary>
    public static async Task<string> EnrollExternalBadgeAsync(int userId, string rawScanValue, string customLabel = null, AppDbContext existingDb = null)
    {
        var normalized = NormalizeBadgeScan(rawScanValue);
        // The 4-character minimum is checked after normalization, so stripped terminators and
        // whitespace do not count toward it.
        if (normalized.Length < 4)
            throw new ArgumentException("Identifiant de badge ou carte NFC trop court (4 caractères minimum).");

        AppDbContext owned = existingDb == null ? new AppDbContext() : null;
        try
        {
            var db = existingDb ?? owned;
            var user = await db.Users.FirstOrDefaultAsync(u => u.Id == userId)
                ?? throw new InvalidOperationException("Utilisateur introuvable.");

            var rows = await db.Users.AsNoTracking()
                .Where(u => u.Id != userId && u.Actif && u.PosBadgeTokenHash != null)
                .Select(u => new { u.Id, u.PosBadgeTokenHash })
                .ToListAsync();
            // An identifier already held by another active user is rejected, because badge sign-in
            // picks the cashier from the scanned value alone.
            if (rows.Any(o => PasswordHelper.VerifyPassword(normalized, o.PosBadgeTokenHash)))
                throw new InvalidOperationException("Cette carte NFC / ce badge est déjà attribué à un autre utilisateur actif.");

            // The last 4 characters, upper-cased, identify external cards in the label. For
            // example, "04a1b2c3" gives "••••B2C3".
            var tail = normalized.Length >= 4 ? normalized[^4..].ToUpperInvariant() : normalized.ToUpperInvariant();
            var label = string.IsNullOrWhiteSpace(customLabel)
                ? (IsQrBadge(normalized) ? "Badge QR • " + tail : "Carte NFC/RFID ••••" + tail)
                : customLabel.Trim();

            // The normalized value is hashed, which is the same form AuthenticateByBadgeAsync
            // verifies.
            user.PosBadgeTokenHash = PasswordHelper.HashPassword(normalized);
            user.PosBadgeLabel = label;
            await db.SaveChangesAsync();
            StampQuickAuthModified(db, user);

            AuditService.Log(
                "Caisse",
                "POS_BADGE_ENROLLED",
                $"Badge / carte NFC enrôlé pour {user.DisplayName} ({label})",
                nameof(Models.User),
                user.Id.ToString(),
                null,
                null,
                db);
            return label;
        }
        finally
        {
            if (owned != null) await owned.DisposeAsync();
        }
    }
    /// <summary>Revokes the active QR badge (lost badge / departed colleague).</summary>
    public static async Task RevokeBadgeAsync(int userId, AppDbContext existingDb = null)
    {
        AppDbContext owned = existingDb == null ? new AppDbContext() : null;
        try
        {
            var db = existingDb ?? owned;
            var user = await db.Users.FirstOrDefaultAsync(u => u.Id == userId)
                ?? throw new InvalidOperationException("Utilisateur introuvable.");
            var previous = user.PosBadgeLabel;
            // Clearing both the hash and the label means the card generator falls back to the
            // default "Badge QR" label.
            user.PosBadgeTokenHash = null;
            user.PosBadgeLabel = null;
            await db.SaveChangesAsync();
            StampQuickAuthModified(db, user);

            AuditService.Log(
                "Caisse",
                "POS_BADGE_REVOKED",
                "Badge POS révoqué pour " + user.DisplayName + (string.IsNullOrWhiteSpace(previous) ? string.Empty : " (" + previous + ")"),
                nameof(Models.User),
                user.Id.ToString(),
                null,
                null,
                db);
        }
        finally
        {
            if (owned != null) await owned.DisposeAsync();
        }
    }

    /// <summary>
    /// Settings key holding the last quick-auth change timestamp of a user, keyed by e-mail.
    /// </summary>
    public static string QuickAuthTimestampKey(string email)
        => "PosQuickAuthTs:" + (email ?? string.Empty).Trim().ToLowerInvariant();

    private static void StampQuickAuthModified(AppDbContext db, User user)
    {
        // The timestamp is skipped for users without an e-mail, but catalog sync is requested in
        // every case.
        if (!string.IsNullOrWhiteSpace(user.Email))
            AppConfig.SaveKeys(db, false, new[]
                   {
                       (QuickAuthTimestampKey(user.Email),
                        DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture))
                   });
        Services.Cloud.CloudSync.RequestCatalogSync(false);
    }

    // ─── Authentication ───────────────────────────────────────────────
    /// <summary>
    /// Identifies the active cashier by tablet PIN. Only active users with a configured PIN are considered.
    /// </summary>
    public static async Task<PosQuickAuthResult> AuthenticateByPinAsync(
        string pin, bool requireAdmin = false, int? specificUserId = null, AppDbContext existingDb = null)
    {
        // Invalid input is refused before the brute-force check, so malformed entries are never
        // counted as failures.
        if (!ValidatePin(pin, out var error))
            return new PosQuickAuthResult(false, null, error, "Code PIN");

        var normalized = pin.Trim();
        return await AuthenticateByHashSelectorAsync(
            normalized,
            u => u.PosPinHash,
            "Code PIN",
            requireAdmin ? "Code PIN administrateur incorrect." : "Code PIN inconnu.",
            requireAdmin,
            specificUserId,
            existingDb);
    }

    /// <summary>
    /// Identifies the cashier by e-mail and password, with the same role rules as the quick methods.
    /// </summary>
    public static async Task<PosQuickAuthResult> AuthenticateByPasswordAsync(
        string email, string password, bool requireAdmin = false, AppDbContext existingDb = null)
    {
        var mail = email?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(mail) || string.IsNullOrWhiteSpace(password))
            return new PosQuickAuthResult(false, null, "Renseignez l'adresse e-mail et le mot de passe.", "Mot de passe");

        await using var ownedDb = existingDb == null ? new AppDbContext() : null;
        var db = existingDb ?? ownedDb!;
        // E-mail matching ignores case; only active accounts can match.
        var user = await db.Users.AsNoTracking()
            .FirstOrDefaultAsync(u => u.Email.ToLower() == mail.ToLower() && u.Actif);

        // An unknown e-mail, a locked account and a wrong password give the same message.
        if (user == null || user.IsLocked || !PasswordHelper.VerifyPassword(password, user.MotDePasseHash))
            return new PosQuickAuthResult(false, null, "Identifiants incorrects.", "Mot de passe");
        if (requireAdmin && !user.IsAdmin)
            return new PosQuickAuthResult(false, null, $"{user.DisplayName} n'a pas les droits Administrateur requis.", "Mot de passe");
        if (!requireAdmin && !user.IsAdmin && user.Role != "Vendeur")
            return new PosQuickAuthResult(false, null, $"Le rôle « {user.Role} » n'est pas autorisé en Mode Caisse.", "Mot de passe");

        return new PosQuickAuthResult(true, user, null, "Mot de passe");
    }

    /// <summary>
    /// Identifies the active cashier by its private gesture pattern. The nodes are compared in memory only.
    /// </summary>
    public static async Task<PosQuickAuthResult> AuthenticateByPatternAsync(
        IReadOnlyList<int> nodes, bool requireAdmin = false, int? specificUserId = null, AppDbContext existingDb = null)
    {
        if (!ValidatePattern(nodes, out var error))
            return new PosQuickAuthResult(false, null, error, "Schéma gestuel");

        var canonical = NormalizePattern(nodes);
        return await AuthenticateByHashSelectorAsync(
            canonical,
            u => u.PosPatternHash,
            "Schéma gestuel",
            requireAdmin ? "Schéma administrateur non reconnu." : "Schéma gestuel non reconnu.",
            requireAdmin,
            specificUserId,
            existingDb);
    }

    /// <summary>
    /// Identifies the active cashier by QR badge token or NFC card identifier.
    /// </summary>
    public static async Task<PosQuickAuthResult> AuthenticateByBadgeAsync(
        string rawScanValue, bool requireAdmin = false, AppDbContext existingDb = null)
    {
        var normalized = NormalizeBadgeScan(rawScanValue);
        // Scans shorter than 4 characters are refused without touching the failure counter.
        if (normalized.Length < 4)
            return new PosQuickAuthResult(false, null, "Badge ou carte NFC non reconnu.", "Badge QR / NFC");

        // Some readers (notably common Windows AZERTY HID setups) type "&é\"'(..." for "12345...".
        // Accept both the protocol value and its non-secret decoded alias as authentication candidates.
        var decodedAlias = FromAzertyTyped(normalized);
        return await AuthenticateByHashSelectorAsync(
            normalized,
            u => u.PosBadgeTokenHash,
            (IsQrBadge(normalized) || IsQrBadge(decodedAlias)) ? "Badge QR" : "Carte NFC / RFID",
            requireAdmin ? "Badge administrateur non reconnu ou révoqué." : "Badge QR / carte NFC non reconnu ou révoqué.",
            requireAdmin,
            null,
            existingDb,
            decodedAlias != normalized ? decodedAlias : null);
    }

    // ─── Common hash-compare core ─────────────────────────────────────
    /// <summary>
    /// Compares the secret against every active user that has the selected secret hash.
    /// Secret material never leaves this class.
    /// </summary>
    private static async Task<PosQuickAuthResult> AuthenticateByHashSelectorAsync(
        string secret, Func<User, string> selector, string methodLabel,
        string notFoundMessage, bool requireAdmin, int? specificUserId, AppDbContext existingDb,
        string alternateSecret = null)
    {
        // Brute-force protection (PIN/pattern/badge alike). Failed attempts are counted locally;
        // from 5 consecutive failures the login is locked for progressive periods
        // (1 min from 5 failures, 5 min from 10). A success resets the counter.
        const int lockAfterFailures = 5;
        var lockDuration = TimeSpan.FromSeconds(60);

        AppDbContext owned = existingDb == null ? new AppDbContext() : null;
        try
        {
            var db = existingDb ?? owned;

            // The lock instant is stored as an "O" round-trip UTC string. RoundtripKind parsing
            // keeps it in UTC, so the comparison with UtcNow is consistent.
            var lockedUntilRaw = SettingsStore.Get(QuickAuthLockKey, string.Empty, db);
            if (!string.IsNullOrWhiteSpace(lockedUntilRaw)
                && DateTime.TryParse(lockedUntilRaw, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var lockedUntil)
                && lockedUntil > DateTime.UtcNow)
            {
                // The remaining time is rounded up and never shown as less than 1. For example,
                // 59.2 s left is shown as 60, and 0.3 s left is shown as 1.
                var wait = Math.Max(1, (int)Math.Ceiling((lockedUntil - DateTime.UtcNow).TotalSeconds));
                return new PosQuickAuthResult(false, null, $"Trop de tentatives incorrectes. Réessayez dans {wait} seconde(s).", methodLabel);
            }

            // Only active users are loaded. When specificUserId is given, the search is narrowed
            // to that one account, so another user's identical secret cannot match.
            var query = db.Users.AsNoTracking().Where(u => u.Actif);
            if (specificUserId.HasValue) query = query.Where(u => u.Id == specificUserId.Value);
            var users = await query.ToListAsync();

            // Prefer the currently-locked local profile on a collision to avoid silently
            // classifying one person's secret as another person's physical badge/PIN.
            var currentId = CurrentSession.CurrentUser?.Id;
            // The signed-in user comes first, then users in ascending Id order. The first hash
            // that verifies wins, so if two users share a secret the result is always the same.
            var candidates = users
                .Where(u => !string.IsNullOrWhiteSpace(selector(u)))
                .OrderByDescending(u => currentId.HasValue && u.Id == currentId.Value)
                .ThenBy(u => u.Id)
                .ToList();

            User matched = null;
            foreach (var candidate in candidates)
            {
                var hash = selector(candidate);
                if (string.IsNullOrWhiteSpace(hash)) continue;
                // Each candidate costs one or two full hash verifications, so the time taken grows
                // with the number of active users who have this method configured.
                if (PasswordHelper.VerifyPassword(secret, hash)
                    || (alternateSecret != null && PasswordHelper.VerifyPassword(alternateSecret, hash)))
                {
                    matched = candidate;
                    break;
                }
            }

            if (matched is null)
            {
                // Count only real failures (not the lock check above).
                try
                {
                    // A missing or unparsable counter restarts at 1 instead of failing the
                    // attempt.
                    var failedCount = int.TryParse(SettingsStore.Get(QuickAuthFailedKey, "0", db), out var currentFailed)
                        ? currentFailed + 1
                        : 1;
                    SettingsStore.Set(QuickAuthFailedKey, failedCount.ToString(CultureInfo.InvariantCulture), db);
                    // With 5 as the threshold, the 5th through 9th consecutive failures each set a
                    // 60-second lock, and the 10th and later set a 5-minute lock. The counter is
                    // not cleared when a lock expires, so the first failure after a lock locks
                    // again immediately.
                    if (failedCount >= lockAfterFailures)
                    {
                        var duration = failedCount >= 10 ? TimeSpan.FromMinutes(5) : lockDuration;
                        SettingsStore.Set(QuickAuthLockKey, (DateTime.UtcNow + duration).ToString("O", CultureInfo.InvariantCulture), db);
                    }
                }
                catch
                {
                    // The failed attempt is still fully rejected.
                }
                return new PosQuickAuthResult(false, null, notFoundMessage, methodLabel);
            }

            // Successful authentication resets the brute-force counter (silently).
            if (!string.IsNullOrEmpty(lockedUntilRaw) || SettingsStore.Get(QuickAuthFailedKey, "0", db) != "0")
            {
                try
                {
                    SettingsStore.Set(QuickAuthFailedKey, "0", db);
                    SettingsStore.Set(QuickAuthLockKey, string.Empty, db);
                }
                catch { }
            }
            // The blocked-account and role checks run after the counter reset. A correct secret
            // for a blocked or ineligible account therefore still clears the failure counter, even
            // though sign-in is refused.
            if (matched.IsLocked)
                return new PosQuickAuthResult(false, null, $"Le compte de {matched.DisplayName} est temporairement bloqué.", methodLabel);

            if (requireAdmin)
            {
                if (!matched.IsAdmin)
                    return new PosQuickAuthResult(false, null, $"{matched.DisplayName} n'a pas les droits Administrateur requis.", methodLabel);
            }
            else if (!matched.IsAdmin && matched.Role != "Vendeur")
            {
                return new PosQuickAuthResult(false, null,
                    $"Le profil « {matched.Role} » ({matched.DisplayName}) n'est pas autorisé à encaisser en Mode Caisse.", methodLabel);
            }

            return new PosQuickAuthResult(true, matched, null, methodLabel);
        }
        finally
        {
            if (owned != null) await owned.DisposeAsync();
        }
    }

    /// <summary>
    /// Switches the cashier of the currently locked register: validates eligibility and updates the
    /// session + audit trail. The caller is responsible for UI lock/unlock.
    /// </summary>
    public static void SwitchActiveCashier(User targetUser, string methodLabel, AppDbContext existingDb = null)
    {
        // These eligibility rules repeat the ones applied at authentication, so a User obtained by
        // other means cannot bypass them.
        if (targetUser == null || !targetUser.Actif || targetUser.IsLocked)
            throw new UnauthorizedAccessException("Ce compte utilisateur est inactif ou bloqué.");
        if (!targetUser.IsAdmin && targetUser.Role != "Vendeur")
            throw new UnauthorizedAccessException("Le rôle « " + targetUser.Role + " » n'est pas autorisé en Mode Caisse.");

        var previous = CurrentSession.CurrentUser;
        // The switch counts as a change when no one was signed in or the Id differs. Re-entering
        // the same cashier is audited as an unlock instead.
        var switched = previous is null || previous.Id != targetUser.Id;

        // The session user is replaced before logging, so the audit entry is written with the new
        // cashier as the actor.
        CurrentSession.CurrentUser = targetUser;

        var action = switched ? "POS_CASHIER_SWITCH" : "POS_UNLOCK";
        string message;
        if (!switched)
        {
            message = "Déverrouillage du poste caisse par " + targetUser.DisplayName + " via " + methodLabel;
        }
        else
        {
            message = $"Changement de caissier ({previous?.DisplayName ?? "Aucun"} → {targetUser.DisplayName}) via {methodLabel}";
        }
        LoggerService.Log("CAISSE", message);

        AuditService.Log(
            "Caisse",
            action,
            message,
            nameof(Models.User),
            targetUser.Id.ToString(),
            null,
            targetUser,
            existingDb);
    }

    // ─── Badge PDF (CR-80 card, 85.60 × 54.00 mm) ──────────────────────
    /// <summary>
    /// Professional wallet-sized enterprise card generated directly by QuestPDF (no HTML/Fastreport): a left company
    /// colour block (logo or initials fallback), company identity lines, a clearly separated white QR zone, and
    /// a branded footer strip.
    /// The card contains ONLY the raw badge token that operators scan; no PIN/password/secret hash is used.
    /// </summary>
    public static void GenerateBadgeCardPdf(User user, string rawBadgeToken, string filePath)
    {
        if (user is null) throw new ArgumentNullException(nameof(user));
        if (string.IsNullOrWhiteSpace(rawBadgeToken)) throw new ArgumentException("Jeton de badge manquant.", nameof(rawBadgeToken));

        // The license is a process-wide QuestPDF setting and must be set before Document.Create is
        // called.
        QuestPDF.Settings.License = LicenseType.Professional;

        // Ensure the target folder exists.
        var badgeDir = Path.GetDirectoryName(filePath);
        // An empty directory part means the current directory, so nothing is created for it.
        if (!string.IsNullOrEmpty(badgeDir) && !Directory.Exists(badgeDir)) Directory.CreateDirectory(badgeDir);

        // Self-contained PNG generated in memory (no external image file is shipped); the quiet
        // zone is provided by the white padding around the image.
        using var generator = new QRCodeGenerator();
        // The token is trimmed before encoding, so the QR holds exactly the value that
        // NormalizeBadgeScan will produce for it.
        using var data = generator.CreateQrCode(rawBadgeToken.Trim(), QRCodeGenerator.ECCLevel.M);
        // The built-in quiet zone is turned off. The 1.2 mm white padding around the image serves
        // as the quiet zone instead.
        var qrPng = new PngByteQRCode(data).GetGraphic(pixelsPerModule: 12, drawQuietZones: false);
        var card = BadgeCardInfo.For(user);
        var primary = card.PrimaryColor;
        var band = card.BandColor;
        Document.Create(container =>
        {
            container.Page(page =>
            {
                // 85.6 × 54 mm is the CR-80 card size. The 44 mm header plus the 10 mm band fill
                // the full 54 mm height.
                page.Size(new PageSize(85.6f, 54f, Unit.Millimetre));
                page.Margin(0, Unit.Point);
                page.PageColor(Colors.White);
                page.DefaultTextStyle(t => t.FontSize(6.5f).FontColor(Colors.Grey.Darken4));
                page.Content().Column(col =>
                {
                    // 1) Full-width company identity header (44mm).
                    col.Item().Height(44, Unit.Millimetre).Row(row =>
                    {
                        // The fixed 29 mm brand column and 24 mm QR column leave 32.6 mm of the
                        // 85.6 mm width for the relative text column.
                        row.ConstantItem(29, Unit.Millimetre).Background(primary).Padding(2.6f, Unit.Millimetre).Column(left =>
                        {
                            if (card.LogoPath != null)
                            {
                                // Logo rendered on an opaque rounded-paper plate so it keeps its colours
                                // on top of the brand colour band when a JPG/raster is uploaded in Settings.
                                left.Item().Width(15, Unit.Millimetre).Height(15, Unit.Millimetre)
                                    .Background(Colors.White).CornerRadius(3).Padding(1.2f, Unit.Millimetre)
                                    .AlignCenter().AlignMiddle()
                                    .Image(card.LogoPath).FitArea();
                            }
                            else
                            {
                                // Initials fallback keeps the brand legible without shipping a logo asset.
                                left.Item().Width(15, Unit.Millimetre).Height(15, Unit.Millimetre)
                                    .Background(Colors.White).CornerRadius(3).AlignCenter().AlignMiddle()
                                    .Text(card.Initials).FontSize(14).Bold().FontColor(primary);
                            }
                            left.Item().PaddingTop(2.2f, Unit.Millimetre).Text(card.CompanyName.ToUpperInvariant())
                                .FontSize(7.2f).Bold().FontColor(Colors.White).LineHeight(1.05f);
                            if (!string.IsNullOrWhiteSpace(card.Address))
                                left.Item().PaddingTop(1).Text(card.Address).FontSize(4.8f).FontColor(Colors.White).LineHeight(1.1f);
                            if (!string.IsNullOrWhiteSpace(card.Email))
                                left.Item().PaddingTop(1).Text(card.Email).FontSize(4.8f).FontColor(Colors.White);
                        });
                        // Light card section with generous spacing between text and QR.
                        row.RelativeItem().Background("#F3F4F6").PaddingVertical(2.6f, Unit.Millimetre).PaddingLeft(3, Unit.Millimetre).PaddingRight(1.5f, Unit.Millimetre).Column(mid =>
                        {
                            mid.Item().Text("BADGE D'ACCÈS").FontSize(9.5f).Bold().FontColor(primary);
                            mid.Item().Text("CAISSE").FontSize(8.5f).Bold().FontColor(Colors.Grey.Darken3);
                            mid.Item().PaddingTop(3.2f, Unit.Millimetre).Text(card.FirstLine).FontSize(7.6f).SemiBold().FontColor(Colors.Grey.Darken4);
                            if (!string.IsNullOrWhiteSpace(card.SecondLine))
                                mid.Item().Text(card.SecondLine).FontSize(7.6f).SemiBold().FontColor(Colors.Grey.Darken4);
                            mid.Item().PaddingTop(1.6f, Unit.Millimetre).Text(card.Identifier).FontSize(6.4f).SemiBold().FontColor(Colors.Grey.Darken3);
                            mid.Item().PaddingTop(2, Unit.Millimetre).AlignLeft().Text(card.Role)
                                .FontSize(6f).Bold().FontColor(Colors.Grey.Darken3).LetterSpacing(0.08f);
                        });
                        // Dedicated white scan zone — strong contrast, visibly separated from the
                        // brand colours so they don't interfere with laser / QR readers.
                        row.ConstantItem(24, Unit.Millimetre).Background("#F3F4F6").PaddingRight(2.2f, Unit.Millimetre).AlignMiddle().Column(qr =>
                        {
                            qr.Item().Background(Colors.White).Padding(1.2f, Unit.Millimetre)
                                .Image(qrPng).FitWidth();
                            qr.Item().PaddingTop(0.8f, Unit.Millimetre).AlignCenter()
                                .Text("Scanner en caisse").FontSize(4.4f).FontColor(Colors.Grey.Darken2);
                        });
                    });
                    // 2) Secondary colour band sitting flush under the header (10mm).
                    col.Item().Height(10, Unit.Millimetre).Background(band).AlignMiddle().AlignCenter().Column(bottom =>
                    {
                        if (!string.IsNullOrWhiteSpace(card.Phone))
                            bottom.Item().AlignCenter().Text($"Tél. {card.Phone}").FontSize(7.2f).Bold().FontColor(Colors.White);
                        // When no website is configured, the footer shows a return notice so the
                        // band is never empty.
                        var foot = !string.IsNullOrWhiteSpace(card.Website) ? card.Website : "Badge personnel — à rendre en cas de départ";
                        bottom.Item().AlignCenter().Text(foot).FontSize(6f).FontColor(Colors.White);
                    });
                });
            });
        }).GeneratePdf(filePath);
    }

    public sealed record BadgeCardInfo(
        string CompanyName, string Address, string Email, string Phone, string Website,
        string LogoPath, string Initials, string FirstLine, string SecondLine, string Role, string Identifier,
        string PrimaryColor, string BandColor)
    {
        /// <summary>Builds the card payload from the same company settings used by app documents.</summary>
        public static BadgeCardInfo For(User user)
        {
            var companyName = string.IsNullOrWhiteSpace(AppConfig.CompanyName) ? "Mon Gestionnaire Pro" : AppConfig.CompanyName.Trim();
            var words = companyName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Initials come from the first letter of the first two words. For example, "Ma
            // Boutique Paris" gives "MB". The "MG" fallback applies only when no words are found.
            var initials = new string(words.Take(2).Select(w => char.ToUpperInvariant(w[0])).ToArray());

            // Two-line identity so long names stay legible in the 85.6 × 54mm card.
            var fullName = user.DisplayName.Trim();
            var identityWords = fullName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var firstLine = fullName;
            var secondLine = string.Empty;
            // The name is split only when it has at least two words and is longer than 14
            // characters. For example, "Jean Dupont-Martin" (18) becomes "Jean" / "Dupont-Martin",
            // while "Ana Lopez" stays on one line.
            if (identityWords.Length >= 2 && fullName.Length > 14)
            {
                firstLine = identityWords[0];
                secondLine = string.Join(' ', identityWords.Skip(1));
            }

            var role = (user.Role switch
            {
                "Administrateur" => "ADMINISTRATEUR",
                "Comptable" => "COMPTABLE",
                "Vendeur" => "VENDEUR · CAISSIER",
                _ => (user.Role ?? string.Empty).ToUpperInvariant()
            });
            var label = string.IsNullOrWhiteSpace(user.PosBadgeLabel) ? "Badge QR" : user.PosBadgeLabel.Trim();

            var primary = DocumentSettingsManager.Current.PrimaryColor;
            // The fallback guarantees that Darken always receives a #RRGGBB value.
            if (!IsHex(primary)) primary = "#2563EB";

            return new BadgeCardInfo(
                companyName,
                Clean(AppConfig.Adresse),
                Clean(AppConfig.Email),
                Clean(AppConfig.Telephone),
                Clean(AppConfig.SiteWeb),
                AppConfig.HasLogo ? AppConfig.LogoPath : null,
                string.IsNullOrEmpty(initials) ? "MG" : initials,
                firstLine,
                string.IsNullOrWhiteSpace(secondLine) ? null : secondLine,
                role,
                "N° " + label,
                primary,
                Darken(primary, 0.3));
        }

        private static bool IsHex(string c) => c is not null && System.Text.RegularExpressions.Regex.IsMatch(c, @"^#[0-9A-Fa-f]{6}$");
        public static string Darken(string hex, double amount)
        {
            // The method expects #RRGGBB and reads the channels at offsets 1, 3 and 5. For
            // example, #2563EB darkened by 0.3 gives 37→26, 99→69 and 235→164 (164.5 rounds to
            // even), producing #1A45A4.
            int Channel(int i) => (int)Math.Round(Convert.ToInt32(hex.Substring(i, 2), 16) * (1 - amount));
            return $"#{Channel(1):X2}{Channel(3):X2}{Channel(5):X2}";
        }

        internal static string Clean(string v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();
    }


    // ─── Helpers ──────────────────────────────────────────────────────

    /// <summary>
    /// Normalizes what a USB barcode / NFC keyboard *wedge* returns. Many readers (NFC especially)
    /// strip the Enter/Tab terminator and DROP LETTER CASE — so generated badge tokens are
    /// upper-cased to their canonical form (never digit swaps). Control chars are removed and
    /// whitespace trimmed so leftover terminators are never hashed.
    /// Returns the canonical value used for hashing/lookup.
    /// </summary>
    public static string NormalizeBadgeScan(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
        var s = raw.Trim()
                   .Replace("\r", string.Empty)
                   .Replace("\n", string.Empty)
                   .Replace("\t", string.Empty);
        // Only version-2 tokens are upper-cased. Generation uses upper-case letters only, so a
        // reader that drops case still produces the hashed form. Other identifiers keep their case
        // because hash verification compares them exactly.
        return IsV2Badge(s) ? s.ToUpperInvariant() : s;
    }


    /// <summary>
    /// Interprets the keystroke sequence produced by common Windows AZERTY keyboard/HID wedges.
    /// Some readers deliver text as if typed on a French AZERTY layout: "12345..." becomes "&amp;é\"'(...".
    /// This is a non-destructive alias, not a data migration; the original token remains fully
    /// compatible with international/QWERTY readers.
    /// </summary>
    public static string FromAzertyTyped(string value)
    {
        if (string.IsNullOrEmpty(value)) return value;
        var mapped = new System.Text.StringBuilder(value.Length);
        // Each character maps independently. Letters that sit in different places on AZERTY are
        // swapped, the unshifted top-row symbols become digits, and everything else passes through
        // unchanged.
        foreach (var c in value) mapped.Append(c switch
        {
            'a' => 'q', 'q' => 'a', 'z' => 'w', 'w' => 'z', 'A' => 'Q', 'Q' => 'A', 'Z' => 'W', 'W' => 'Z',
            ',' => 'm', '?' => 'M', 'M' => ':', ')' => '-', '°' => '_',
            '&' => '1', 'é' => '2', '"' => '3', '\'' => '4', '(' => '5', '-' => '6', 'è' => '7', '_' => '8', 'ç' => '9', 'à' => '0',
            _ => c
        });
        // The result has the same length as the input, since exactly one character is appended per
        // input character.
        return mapped.ToString();
    }

}
