/*
 * Applies pulled cloud module records for four POS areas to the local database: POS settings,
 * per-user quick-auth credentials, POS risk events and product pricing tiers. Each method
 * deserializes record payloads and matches them to local settings or rows. It skips records that
 * are stale or bring no change, and writes only the differences. Settings and quick-auth use a
 * stored UTC timestamp per key so the newest write wins, risk events are deduplicated by a
 * composite key, and pricing tiers are matched to existing products. Each method saves at most
 * once and reports whether, or how many, records it applied.
 */
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Pos;
using System.Globalization;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

internal static partial class CloudModuleSyncPayload
{
    /// <summary>
    /// Only the last record in the list is read, so the caller's ordering decides which settings
    /// snapshot wins, and the list must hold at least one record. Returns true only when the
    /// settings were written.
    /// </summary>
    private static async Task<bool> ApplyPosSettingsAsync(AppDbContext db, List<CloudPulledModuleRecordDto> records, CancellationToken ct)
    {
        var dto = Deserialize<PosSettingPayload>(records[^1].PayloadJson);
        if (dto == null)
        {
            return false;
        }

        // Keys are grouped case-insensitively and the last row of each group wins, so duplicate
        // setting rows collapse into one value.
        var currentSettings = (await db.Settings.AsNoTracking().ToListAsync(ct))
            .GroupBy(s => s.Key, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Last().Value, StringComparer.OrdinalIgnoreCase);
        var currentPosSettingsModifiedUtc = TryParseUtcSetting(currentSettings, "PosSettingsLastModifiedUtc");
        // A stored local timestamp blocks the payload when the payload has no timestamp or an
        // older one. Equal timestamps fall through to the value comparison below. Example: with a
        // local value of 10:00 UTC, a payload at 09:00 returns false, while a payload at 10:00
        // goes on.
        if (currentPosSettingsModifiedUtc.HasValue
            && (!dto.LastModifiedUtc.HasValue || currentPosSettingsModifiedUtc.Value > ToUtc(dto.LastModifiedUtc.Value)))
        {
            return false;
        }

        var currentPosSettings = ReadPosSettingsPayload(currentSettings);
        // Payload values are normalized once and reused for the comparison, the stored keys and
        // the in-memory update, so these three never disagree. A blank account becomes "572", an
        // amount per point of 0 or -5 becomes 1000, and negative loyalty values clamp to 0.
        var normalizedSafeAccount = string.IsNullOrWhiteSpace(dto.SafeTreasuryAccountNumber) ? "572" : dto.SafeTreasuryAccountNumber.Trim();
        var normalizedCashRoundingStep = CashRoundingHelper.NormalizeStep(dto.PosCashRoundingStep);
        var normalizedCashRoundingMode = CashRoundingHelper.NormalizeMode(dto.PosCashRoundingMode);
        var normalizedLoyaltyAmountPerPoint = dto.LoyaltyAmountPerPoint > 0 ? dto.LoyaltyAmountPerPoint : 1000m;
        var normalizedLoyaltyPointValue = Math.Max(0, dto.LoyaltyPointValueFcfa);
        var normalizedLoyaltyMinRedeem = Math.Max(0, dto.LoyaltyMinRedeemPoints);
        const string defaultPhoneCountryCodeWhenEmpty = "225";
        var normalizedDefaultPhoneCountryCode = string.IsNullOrWhiteSpace(dto.DefaultPhoneCountryCode) ? defaultPhoneCountryCodeWhenEmpty : dto.DefaultPhoneCountryCode.Trim();
        var normalizedForeignCurrencyRatesJson = dto.ForeignCurrencyRatesJson ?? string.Empty;
        // With no local timestamp key the payload is always applied, which also seeds that key.
        // Otherwise it is applied only if at least one normalized field differs from the current
        // settings.
        var shouldApply = !currentSettings.ContainsKey("PosSettingsLastModifiedUtc")
            || currentPosSettings.PosRequireSupervisorOnCartClear != dto.PosRequireSupervisorOnCartClear
            || currentPosSettings.PosSupervisorRemovalThreshold != Math.Max(0, dto.PosSupervisorRemovalThreshold)
            || currentPosSettings.CashDrawerLimitThreshold != Math.Max(0, dto.CashDrawerLimitThreshold)
            || !string.Equals(currentPosSettings.SafeTreasuryAccountNumber, normalizedSafeAccount, StringComparison.Ordinal)
            || currentPosSettings.PosCashRoundingStep != normalizedCashRoundingStep
            || !string.Equals(currentPosSettings.PosCashRoundingMode, normalizedCashRoundingMode, StringComparison.Ordinal)
            || currentPosSettings.LoyaltyEnabled != dto.LoyaltyEnabled
            || currentPosSettings.LoyaltyAmountPerPoint != normalizedLoyaltyAmountPerPoint
            || currentPosSettings.LoyaltyPointValueFcfa != normalizedLoyaltyPointValue
            || currentPosSettings.LoyaltyMinRedeemPoints != normalizedLoyaltyMinRedeem
            || !string.Equals(currentPosSettings.DefaultPhoneCountryCode, normalizedDefaultPhoneCountryCode, StringComparison.Ordinal)
            || !string.Equals(currentPosSettings.ForeignCurrencyRatesJson, normalizedForeignCurrencyRatesJson, StringComparison.Ordinal);

        if (!shouldApply)
        {
            return false;
        }

        // The current time is used only when the payload has no timestamp. That can only happen
        // here when no local timestamp exists, since the earlier check returns false otherwise.
        var lastModifiedUtc = dto.LastModifiedUtc.HasValue ? ToUtc(dto.LastModifiedUtc.Value) : DateTime.UtcNow;
        // Values are written as invariant-culture strings, booleans as "True"/"False", and the
        // timestamp in round-trip "O" format so the timestamp check above can read it on the next
        // pull.
        AppConfig.SaveKeys(db, notifyConfigChanged: false,
            ("PosRequireSupervisorOnCartClear", dto.PosRequireSupervisorOnCartClear ? "True" : "False"),
            ("PosSupervisorRemovalThreshold", Math.Max(0, dto.PosSupervisorRemovalThreshold).ToString(CultureInfo.InvariantCulture)),
            ("CashDrawerLimitThreshold", Math.Max(0, dto.CashDrawerLimitThreshold).ToString(CultureInfo.InvariantCulture)),
            ("SafeTreasuryAccountNumber", normalizedSafeAccount),
            ("PosCashRoundingStep", normalizedCashRoundingStep.ToString(CultureInfo.InvariantCulture)),
            ("PosCashRoundingMode", normalizedCashRoundingMode),
            ("LoyaltyEnabled", dto.LoyaltyEnabled ? "True" : "False"),
            ("LoyaltyAmountPerPoint", normalizedLoyaltyAmountPerPoint.ToString(CultureInfo.InvariantCulture)),
            ("LoyaltyPointValueFcfa", normalizedLoyaltyPointValue.ToString(CultureInfo.InvariantCulture)),
            ("LoyaltyMinRedeemPoints", normalizedLoyaltyMinRedeem.ToString(CultureInfo.InvariantCulture)),
            ("DefaultPhoneCountryCode", normalizedDefaultPhoneCountryCode),
            ("ForeignCurrencyRatesJson", normalizedForeignCurrencyRatesJson),
            ("PosSettingsLastModifiedUtc", lastModifiedUtc.ToString("O", CultureInfo.InvariantCulture)));

        // La base synchronisée peut différer de la base active (AppDbContext.DatabasePath).
        // On ne recale les propriétés en mémoire que s'il s'agit de la même base.
        var activeDataSource = AppDbContext.DatabasePath;
        var connectionDataSource = db.Database.GetDbConnection().DataSource;
        // An empty DataSource is treated as the active database, so the in-memory values are
        // updated in that case too.
        if (string.IsNullOrWhiteSpace(connectionDataSource)
            || string.Equals(activeDataSource, connectionDataSource, StringComparison.OrdinalIgnoreCase))
        {
            AppConfig.PosRequireSupervisorOnCartClear = dto.PosRequireSupervisorOnCartClear;
            AppConfig.PosSupervisorRemovalThreshold = Math.Max(0, dto.PosSupervisorRemovalThreshold);
            AppConfig.CashDrawerLimitThreshold = Math.Max(0, dto.CashDrawerLimitThreshold);
            AppConfig.SafeTreasuryAccountNumber = normalizedSafeAccount;
            AppConfig.PosCashRoundingStep = normalizedCashRoundingStep;
            AppConfig.PosCashRoundingMode = normalizedCashRoundingMode;
            AppConfig.LoyaltyEnabled = dto.LoyaltyEnabled;
            AppConfig.LoyaltyAmountPerPoint = normalizedLoyaltyAmountPerPoint;
            AppConfig.LoyaltyPointValueFcfa = normalizedLoyaltyPointValue;
            AppConfig.LoyaltyMinRedeemPoints = normalizedLoyaltyMinRedeem;
            AppConfig.DefaultPhoneCountryCode = normalizedDefaultPhoneCountryCode;
            AppConfig.ForeignCurrencyRatesJson = normalizedForeignCurrencyRatesJson;
        }

        return true;
    }

    /// <summary>
    /// Applies PIN, badge and pattern credentials from each record to the local user with the same
    /// email, and returns how many users changed.
    /// </summary>
    private static async Task<int> ApplyUserPosQuickAuthAsync(
        AppDbContext db,
        List<CloudPulledModuleRecordDto> records,
        CancellationToken ct)
    {
        // Users are loaded with tracking, so the assignments below are persisted by
        // SaveChangesAsync. Emails are trimmed and lower-cased for lookup, and when two users
        // share an email the first one is kept.
        var users = await db.Users.ToListAsync(ct);
        var byEmail = users
            .Where(u => !string.IsNullOrWhiteSpace(u.Email))
            .GroupBy(u => u.Email!.Trim().ToLowerInvariant())
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        var currentSettings = (await db.Settings.AsNoTracking().ToListAsync(ct))
            .GroupBy(s => s.Key, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Last().Value, StringComparer.OrdinalIgnoreCase);

        var applied = 0;
        // On accumule les timestamps à enregistrer APRÈS le commit pour ne pas marquer
        // le quick-auth comme appliqué si la transaction échoue.
        var tsUpdates = new List<(string key, string iso)>();

        foreach (var record in records)
        {
            var dto = Deserialize<UserPosQuickAuthPayload>(record.PayloadJson);
            if (dto == null || string.IsNullOrWhiteSpace(dto.Email))
            {
                continue;
            }

            var email = dto.Email.Trim().ToLowerInvariant();
            if (!byEmail.TryGetValue(email, out var localUser))
            {
                continue;
            }

            // Each email has its own timestamp setting key, so staleness is judged per user with
            // the same rule as the POS settings: an older or undated payload loses to a stored
            // timestamp.
            var tsKey = PosQuickAuthService.QuickAuthTimestampKey(email);
            var currentTs = TryParseUtcSetting(currentSettings, tsKey);
            if (currentTs.HasValue && (!dto.LastModifiedUtc.HasValue || currentTs.Value > ToUtc(dto.LastModifiedUtc.Value)))
            {
                continue;
            }

            // Records whose four credential fields already match are skipped and not counted.
            // Records are processed in order, so a later record for the same email is compared
            // against values set by an earlier one.
            if (localUser.PosPinHash == dto.PosPinHash
                && localUser.PosBadgeTokenHash == dto.PosBadgeTokenHash
                && localUser.PosBadgeLabel == dto.PosBadgeLabel
                && localUser.PosPatternHash == dto.PosPatternHash)
            {
                continue;
            }

            localUser.PosPinHash = dto.PosPinHash;
            localUser.PosBadgeTokenHash = dto.PosBadgeTokenHash;
            localUser.PosBadgeLabel = dto.PosBadgeLabel;
            localUser.PosPatternHash = dto.PosPatternHash;
            // A payload without a timestamp still updates the credentials but records no
            // timestamp, so it does not block a later dated payload for that email.
            if (dto.LastModifiedUtc.HasValue)
            {
                tsUpdates.Add((tsKey, ToUtc(dto.LastModifiedUtc.Value).ToString("O", CultureInfo.InvariantCulture)));
            }

            applied++;
        }

        // Both the user save and the timestamp write are skipped when no record changed a user.
        if (applied > 0)
        {
            await db.SaveChangesAsync(ct);
            // Les timestamps ne sont écrits qu'une fois le commit réussi.
            if (tsUpdates.Count > 0)
            {
                AppConfig.SaveKeys(db, false, tsUpdates.ToArray());
            }
        }

        return applied;
    }

    /// <summary>
    /// Inserts risk events that are not already present locally and returns how many were added.
    /// </summary>
    private static async Task<int> ApplyPosRiskEventsAsync(
        AppDbContext db,
        List<CloudPulledModuleRecordDto> records,
        CancellationToken ct)
    {
        var sessions = await db.CashSessions.AsNoTracking().ToListAsync(ct);
        var users = await db.Users.AsNoTracking().ToListAsync(ct);

        // Session ids map to trimmed session numbers. Sessions without a number are left out, so
        // their events are keyed with a null session.
        var sessionNumById = sessions
            .Where(s => !string.IsNullOrWhiteSpace(s.Numero))
            .ToDictionary(s => s.Id, s => s.Numero!.Trim());

        // Existing events are keyed with their local CreatedAt converted to UTC and with the
        // session number rather than the id. This lets their keys line up with payloads, which
        // carry a UTC time and a session number. The set ignores case.
        var existingKeys = (await db.PosRiskEvents.AsNoTracking().ToListAsync(ct))
            .Select(e =>
            {
                var createdAtUtc = ToUtc(e.CreatedAt);
                var sessionNum = e.CashSessionId.HasValue && sessionNumById.TryGetValue(e.CashSessionId.Value, out var num)
                    ? num
                    : null;
                return BuildPosRiskEventKey(createdAtUtc, e.EventType, e.UserName, sessionNum, e.Amount);
            })
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var applied = 0;
        foreach (var record in records)
        {
            var dto = Deserialize<PosRiskEventPayload>(record.PayloadJson);
            if (dto == null || string.IsNullOrWhiteSpace(dto.EventType))
            {
                continue;
            }

            // A blank user name is stored as "Système", and the duplicate key is built from that
            // same value.
            var userName = string.IsNullOrWhiteSpace(dto.UserName) ? "Système" : dto.UserName.Trim();
            var key = BuildPosRiskEventKey(dto.CreatedAtUtc, dto.EventType, userName, dto.CashSessionNumero, dto.Amount);
            if (existingKeys.Contains(key))
            {
                continue;
            }

            // Session and user are resolved from the payload's session number and from its email
            // or name, and the stored Amount is clamped to at least 0.
            db.PosRiskEvents.Add(new PosRiskEvent
            {
                CashSessionId = ResolveSessionId(sessions, dto.CashSessionNumero),
                UserId = ResolveUserId(users, dto.UserEmail, dto.UserName),
                UserName = userName,
                EventType = dto.EventType.Trim(),
                Amount = Math.Max(0m, dto.Amount),
                Details = dto.Details,
                // Model PosRiskEvent expects local timestamp.
                CreatedAt = dto.CreatedAtUtc.ToLocalTime()
            });

            // Adding the key here means a record repeated within the same batch is inserted only
            // once.
            existingKeys.Add(key);
            applied++;
        }

        // All new events are saved together, and nothing is saved when none were added.
        if (applied > 0)
        {
            await db.SaveChangesAsync(ct);
        }

        return applied;
    }

    /// <summary>
    /// Copies half-wholesale and wholesale prices and thresholds onto matching local products, and
    /// returns how many products changed.
    /// </summary>
    private static async Task<int> ApplyProductPricingTiersAsync(AppDbContext db, List<CloudPulledModuleRecordDto> records, CancellationToken ct)
    {
        // Products are loaded with tracking, so the assignments below are persisted by
        // SaveChangesAsync.
        var localProducts = await db.Products.ToListAsync(ct);
        var applied = 0;
        foreach (var record in records)
        {
            var dto = Deserialize<ProductPricingTierPayload>(record.PayloadJson);
            if (dto == null)
            {
                continue;
            }

            // The product is looked up from the payload's reference, barcode and name, and records
            // without a local match are skipped.
            var product = MatchExistingProduct(localProducts, dto.ProductReference, dto.ProductBarcode, dto.ProductName);
            if (product == null)
            {
                continue;
            }
            var changed = product.PrixDemiGros != dto.PrixDemiGros
                || product.PrixGros != dto.PrixGros
                || product.SeuilDemiGros != dto.SeuilDemiGros
                || product.SeuilGros != dto.SeuilGros;
            if (!changed)
            {
                continue;
            }

            product.PrixDemiGros = dto.PrixDemiGros;
            product.PrixGros = dto.PrixGros;
            // Thresholds are clamped to at least 0 when stored, while prices are copied as given.
            // Example: a SeuilGros of -3 is stored as 0.
            product.SeuilDemiGros = Math.Max(0, dto.SeuilDemiGros);
            product.SeuilGros = Math.Max(0, dto.SeuilGros);
            applied++;
        }

        // Changes are saved once for the whole batch, and not at all when no product changed.
        if (applied > 0)
        {
            await db.SaveChangesAsync(ct);
        }

        return applied;
    }
}
