/*
 * Wraps one recent cloud event for a table and turns each of its fields into display text, with
 * dates in local time.
 */
using Mon_Gestionnaire_Pro.Services.Cloud;

namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>Ligne d'affichage d'un événement cloud récent.</summary>
public sealed class CloudNewerEventRow
{
    public CloudNewerEventRow(RecentEventDto e) => Event = e;
    public RecentEventDto Event { get; }

    public string Date => Event.OccurredAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm");
    public string Type => CloudLabels.EventType(Event.Type);
    /// <summary>
    /// A missing number, amount or counterparty shows as an em dash instead of an empty cell.
    /// </summary>
    public string Numero => Event.Numero ?? "—";
    public string Montant => Event.Montant is { } m ? Mon_Gestionnaire_Pro.Common.AppConfig.FormatAmount(m) : "—";
    public string Tiers => Event.Tiers ?? "—";
}
