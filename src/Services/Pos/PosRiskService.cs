/*
 * Saves sensitive point-of-sale events as database rows and rolls up the events of one cash
 * session into counts and amounts per type for display. RecordEventAsync builds one event, saves
 * it, then asks for a cloud sync. Both summary methods load a session's events untracked, newest
 * first, and pass them to FromEvents, which tallies each known event type. RecordEventAsync and
 * both summary methods either use the caller's AppDbContext or create and dispose their own. They
 * log failures and return null or an empty summary instead of throwing.
 */
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Cloud;

namespace Mon_Gestionnaire_Pro.Services.Pos;

/// <summary>
/// Agrégation analytique locale des événements sensibles déjà tracés
/// sur une session de caisse, pour les vues / exports.
/// </summary>
public sealed class PosSessionRiskSummary
{
    public int LineRemovedCount { get; init; }
    public decimal LineRemovedAmount { get; init; }
    public int CartClearedCount { get; init; }
    public decimal CartClearedAmount { get; init; }
    public int QtyDecreasedCount { get; init; }
    public decimal QtyDecreasedAmount { get; init; }
    public int DrawerOpenManualCount { get; init; }
    public int TicketReprintCount { get; init; }
    public int DuplicateRefAttemptCount { get; init; }
    public int SensitiveOverrideCount { get; init; }

    /// <summary>
    /// Counts every event, including types that match none of the seven counters, so it can be
    /// above zero while HasWarnings is false.
    /// </summary>
    public int TotalEvents => Events.Count;

    public bool HasWarnings =>
        LineRemovedCount > 0 || CartClearedCount > 0 || QtyDecreasedCount > 0
        || DrawerOpenManualCount > 0 || TicketReprintCount > 0
        || DuplicateRefAttemptCount > 0 || SensitiveOverrideCount > 0;

    public string FormattedLineRemovedAmount   => AppConfig.FormatAmount(LineRemovedAmount);
    public string FormattedCartClearedAmount   => AppConfig.FormatAmount(CartClearedAmount);
    public string FormattedQtyDecreasedAmount  => AppConfig.FormatAmount(QtyDecreasedAmount);

    /// <summary>
    /// If a session holds only events of unknown types, the headline still reports that no
    /// sensitive event was found.
    /// </summary>
    public string HeadlineText => HasWarnings
        ? $"{TotalEvents} événement(s) de vigilance relevé(s) sur cette session."
        : "Aucun événement sensible détecté sur cette session.";

    public static PosSessionRiskSummary FromEvents(IEnumerable<PosRiskEvent> events)
    {
        // The input is sorted again because FromEvents accepts any sequence, and Events must stay
        // newest first. When two events share a timestamp, the one with the higher Id comes first.
        var list = events.OrderByDescending(e => e.CreatedAt).ThenByDescending(e => e.Id).ToList();
        // Types are matched exactly and case-sensitively. For example, two LINE_REMOVED events of
        // 3.50 and 1.20 give LineRemovedCount 2 and LineRemovedAmount 4.70.
        return new PosSessionRiskSummary
        {
            LineRemovedCount = list.Count(e => e.EventType == "LINE_REMOVED"),
            LineRemovedAmount = list.Where(e => e.EventType == "LINE_REMOVED").Sum(e => e.Amount),
            CartClearedCount = list.Count(e => e.EventType == "CART_CLEARED"),
            CartClearedAmount = list.Where(e => e.EventType == "CART_CLEARED").Sum(e => e.Amount),
            QtyDecreasedCount = list.Count(e => e.EventType == "QTY_DECREASED"),
            QtyDecreasedAmount = list.Where(e => e.EventType == "QTY_DECREASED").Sum(e => e.Amount),
            DrawerOpenManualCount = list.Count(e => e.EventType == "DRAWER_OPEN_MANUAL"),
            TicketReprintCount = list.Count(e => e.EventType == "TICKET_REPRINT"),
            DuplicateRefAttemptCount = list.Count(e => e.EventType == "DUPLICATE_REF_ATTEMPT"),
            SensitiveOverrideCount = list.Count(e => e.EventType == "SENSITIVE_OVERRIDE"),
            Events = list,
        };
    }

    /// <summary>
    /// Defaults to an empty list, so the summary created on the error path reports zero events and
    /// no warnings.
    /// </summary>
    public List<PosRiskEvent> Events { get; init; } = [];
}

/// <summary>
/// Enregistrement best-effort des événements sensibles POS
/// (<see cref="PosRiskEvent"/>). Un échec d'écriture est journalisé
/// et n'est jamais propagé à l'appelant.
/// </summary>
public static class PosRiskService
{
    public static async Task<PosRiskEvent?> RecordEventAsync(
        int? cashSessionId, User? user, string eventType, decimal amount = 0,
        string? details = null, AppDbContext? existingDb = null)
    {
        // A blank or whitespace-only type returns null without opening a context.
        if (string.IsNullOrWhiteSpace(eventType)) { return null; }
        try
        {
            // owned is null when the caller supplies a context, and await using skips null, so
            // only a context created here is disposed.
            await using var owned = existingDb is null ? new AppDbContext() : null;
            var db = existingDb ?? owned!;
            // Uses the session's current user when none is passed. If both are null, the event has
            // no UserId and the name "Système".
            var userSnapshot = user ?? CurrentSession.CurrentUser;
            // Negative amounts are stored as 0 (for example -5 becomes 0), blank details become
            // null, and the type is trimmed but keeps its case.
            var evt = new PosRiskEvent
            {
                CashSessionId = cashSessionId,
                UserId = userSnapshot?.Id,
                UserName = userSnapshot?.DisplayName ?? "Système",
                EventType = eventType.Trim(),
                Amount = Math.Max(0, amount),
                Details = string.IsNullOrWhiteSpace(details) ? null : details.Trim(),
                CreatedAt = DateTime.Now,
            };
            db.PosRiskEvents.Add(evt);
            // On a shared context, this also saves any other pending changes tracked by that
            // context.
            await db.SaveChangesAsync();
            // A sync is requested only after the save succeeds.
            CloudSync.RequestCatalogSync(false);
            return evt;
        }
        catch (Exception ex) { LoggerService.LogException(ex, "PosRiskService.RecordEventAsync(" + eventType + ")"); }
        return null;
    }

    /// <summary>
    /// Agrège tous les événements d'une session de caisse donnée
    /// (version async, voir aussi <see cref="GetSessionRiskSummary"/>
    /// pour un contexte synchrone).
    /// </summary>
    public static async Task<PosSessionRiskSummary> GetSessionRiskSummaryAsync(
        int cashSessionId, AppDbContext? existingDb = null)
    {
        try
        {
            await using var owned = existingDb is null ? new AppDbContext() : null;
            // Filters by session and sorts in the query. FromEvents still sorts again.
            var events = await (existingDb ?? owned!).PosRiskEvents.AsNoTracking()
                .Where(e => e.CashSessionId == cashSessionId)
                .OrderByDescending(e => e.CreatedAt).ThenByDescending(e => e.Id)
                .ToListAsync();
            return PosSessionRiskSummary.FromEvents(events);
        }
        catch (Exception ex) { LoggerService.LogException(ex, "PosRiskService.GetSessionRiskSummaryAsync"); }
        // On failure, the empty summary looks the same as a session with no events.
        return new PosSessionRiskSummary();
    }

    /// <summary>
    /// Même agrégation, synchrone (journalisation de l'erreur et résumé
    /// vide en cas d'échec).
    /// </summary>
    public static PosSessionRiskSummary GetSessionRiskSummary(int cashSessionId, AppDbContext? existingDb = null)
    {
        try
        {
            // Plain using, with the same rule as the async version: a caller-supplied context is
            // not disposed.
            using var owned = existingDb is null ? new AppDbContext() : null;
            var events = (existingDb ?? owned!).PosRiskEvents.AsNoTracking()
                .Where(e => e.CashSessionId == cashSessionId)
                .OrderByDescending(e => e.CreatedAt).ThenByDescending(e => e.Id)
                .ToList();
            return PosSessionRiskSummary.FromEvents(events);
        }
        catch (Exception ex) { LoggerService.LogException(ex, "PosRiskService.GetSessionRiskSummary"); }
        return new PosSessionRiskSummary();
    }
}
