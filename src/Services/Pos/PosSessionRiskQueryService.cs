using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Pos;

/// <summary>
/// Lecture des événements sensibles d'une session de caisse pour les exports (rapport Z/X) :
/// la liste détaillée, puis son agrégation en <see cref="PosSessionRiskSummary"/>.
/// </summary>
public static class PosSessionRiskQueryService
{
    /// <summary>Événements de la session, du plus récent au plus ancien (liste vide en cas d'échec).
    /// La base lue est la base active, dont <paramref name="dbPath"/> est le chemin.</summary>
    public static List<PosRiskEvent> BuildDetailed(string? dbPath, int cashSessionId)
    {
        try
        {
            using var db = new AppDbContext();
            return db.PosRiskEvents.AsNoTracking()
                .Where(e => e.CashSessionId == cashSessionId)
                .OrderByDescending(e => e.CreatedAt).ThenByDescending(e => e.Id)
                .ToList();
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "PosSessionRiskQueryService.BuildDetailed");
            return new List<PosRiskEvent>();
        }
    }

    public static PosSessionRiskSummary Summarize(IEnumerable<PosRiskEvent> events)
        => PosSessionRiskSummary.FromEvents(events);
}
