/*
 * Logs a cash-register watch event with its user, session, amount and free details. It turns the
 * event code into a label and formats the amount and times for display.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Models;

/// <summary>
/// Événement de vigilance caisse (ligne supprimée, panier vidé, tiroir ouvert à la main…).
/// </summary>
public class PosRiskEvent
{
    public int Id { get; set; }
    public int? CashSessionId { get; set; }
    public int? UserId { get; set; }
    /// <summary>
    /// Stored as text beside UserId, because this class has no User navigation to read a name from.
    /// </summary>
    public string UserName { get; set; } = string.Empty;
    public string EventType { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public string? Details { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    /// <summary>
    /// Known codes map to French labels. An unknown code is shown as the raw code, so a new event
    /// type still displays without editing this switch.
    /// </summary>
    [NotMapped]
    public string EventTypeLabel => EventType switch
    {
        "LINE_REMOVED" => "Ligne supprimée",
        "CART_CLEARED" => "Panier vidé",
        "QTY_DECREASED" => "Quantité diminuée",
        "DRAWER_OPEN_MANUAL" => "Tiroir ouvert manuellement",
        "TICKET_REPRINT" => "Ticket réimprimé",
        "DUPLICATE_REF_ATTEMPT" => "Référence de paiement en double",
        "SENSITIVE_OVERRIDE" => "Dérogation sensible",
        _ => EventType
    };

    [NotMapped]
    public string FormattedCreatedAt => AppConfig.FormatDateTime(CreatedAt);
    [NotMapped]
    public string FormattedTime => CreatedAt.ToString("HH:mm");
    [NotMapped]
    public string FormattedAmount => AppConfig.FormatAmount(Amount);
}
