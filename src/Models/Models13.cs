/*
 * Defines data shapes for scrapped stock and for a system health report. ScrapRecord logs a
 * written-off quantity of a product, with an optional variant or serial number and a reason from
 * ScrapMotif. HealthCheckItem and SystemHealthReport hold check results and turn statuses and byte
 * counts into display text and badge colors. The report's GlobalStatus is set by whatever builds
 * the report and is not derived from Checks, so HasErrors and HasWarnings can disagree with it.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Models;

/// <summary>Motif de mise au rebut d'articles.</summary>
public static class ScrapMotif
{
    public const string Detruit = "Détruit";
    public const string Irreparable = "Irréparable";
    public const string Perdu = "Perdu";
    public const string Autre = "Autre";
    /// <summary>
    /// All lists the four reasons in declaration order, but ScrapRecord.Motif defaults to
    /// Irreparable rather than to the first entry.
    /// </summary>
    public static readonly string[] All = [Detruit, Irreparable, Perdu, Autre];
}

/// <summary>Journal des articles mis au rebut. <see cref="SerialNumberId"/> est renseigné pour un produit géré
/// par série ; null pour un produit standard.</summary>
public class ScrapRecord : IVariantLine
{
    public int Id { get; set; }
    public DateTime Date { get; set; } = DateTime.Now;
    public int ProductId { get; set; }
    public Product Product { get; set; } = null!;
    public int? VariantId { get; set; }
    public ProductVariant? Variant { get; set; }
    public int? SerialNumberId { get; set; }
    public SerialNumber? SerialNumber { get; set; }
    /// <summary>Quantité en unité technique.</summary>
    [QuantityColumn]
    public decimal Quantite { get; set; } = 1;
    public string Motif { get; set; } = ScrapMotif.Irreparable;
    public int? UserId { get; set; }
    public User? User { get; set; }
}

// =====================================================
//  SANTÉ DU SYSTÈME — Tableau de bord de surveillance
// =====================================================

public class HealthCheckItem
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public HealthStatus Status { get; set; }
    public string Details { get; set; } = string.Empty;
    public string Recommendation { get; set; } = string.Empty;

    /// <summary>
    /// Only Ok and Warning get their own icon; Error and any other status fall through to the
    /// cross. StatusBadgeBg and StatusBadgeFg follow the same three-way split.
    /// </summary>
    public string StatusIcon => Status switch
    {
        HealthStatus.Ok => "✓",
        HealthStatus.Warning => "⚠",
        _ => "✗"
    };

    public string StatusBadgeBg => Status switch
    {
        HealthStatus.Ok => "#DCFCE7",
        HealthStatus.Warning => "#FEF3C7",
        _ => "#FEE2E2"
    };

    public string StatusBadgeFg => Status switch
    {
        HealthStatus.Ok => "#15803D",
        HealthStatus.Warning => "#B45309",
        _ => "#B91C1C"
    };
}

public class SystemHealthReport
{
    public DateTime Date { get; set; } = DateTime.Now;
    public string AppVersion { get; set; } = AppConfig.AppVersion;
    public int SchemaVersion { get; set; } = 50; // Version cible du schéma
    public HealthStatus GlobalStatus { get; set; }
    public long DatabaseSizeBytes { get; set; }
    public string FreeDiskSpaceFormatted { get; set; } = string.Empty;
    public List<HealthCheckItem> Checks { get; set; } = [];

    /// <summary>
    /// Picks the unit by threshold in steps of 1024: 900 gives "900 octets", 1536 gives "1.5 Ko"
    /// with one decimal, and 5242880 gives "5.00 Mo". Anything larger stays in Mo, and the decimal
    /// separator follows the current culture.
    /// </summary>
    public string DatabaseSizeFormatted
    {
        get
        {
            if (DatabaseSizeBytes < 1024) return $"{DatabaseSizeBytes} octets";
            if (DatabaseSizeBytes < 1024 * 1024) return $"{(DatabaseSizeBytes / 1024.0):F1} Ko";
            return $"{(DatabaseSizeBytes / (1024.0 * 1024.0)):F2} Mo";
        }
    }

    /// <summary>
    /// Both scan Checks on every read and look only at the items, never at GlobalStatus.
    /// </summary>
    public bool HasErrors => Checks.Any(c => c.Status == HealthStatus.Error);
    public bool HasWarnings => Checks.Any(c => c.Status == HealthStatus.Warning);

    /// <summary>
    /// Error and any status other than Ok or Warning get the critical message.
    /// </summary>
    public string GlobalSummary => GlobalStatus switch
    {
        HealthStatus.Ok => "Tous les contrôles sont au vert. Vos données et votre système sont parfaitement fiables.",
        HealthStatus.Warning => "Des points d'attention nécessitent votre vigilance. Consultez les recommandations ci-dessous.",
        _ => "Des anomalies critiques ont été détectées. Veuillez appliquer les recommandations immédiatement."
    };
}
