using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Mon_Gestionnaire_Pro.Models;

/// <summary>
/// Verrouillage d'une période (distinct de la clôture fiscale FiscalYear),
/// stocké dans la table technique <c>PeriodClosures</c>.
/// </summary>
[Table("PeriodClosures")]
public class PeriodClosure
{
    /// <summary>
    /// Several closures can exist; which one applies is not decided here.
    /// </summary>
    [Key]
    public int Id { get; set; }

    [Required, MaxLength(150)]
    public string ClosedByUserName { get; set; } = string.Empty;
    public int ClosedByUserId { get; set; }
    /// <summary>
    /// Stored in UTC while ClosedUntilDate is a plain calendar date compared inclusively.
    /// </summary>
    public DateTime ClosedAtUtc { get; set; } = DateTime.UtcNow;
    /// <summary>Date inclusive jusqu'à laquelle les enregistrements sont verrouillés.</summary>
    public DateTime ClosedUntilDate { get; set; }

    [MaxLength(24)]
    public string? OriginDeviceCode { get; set; }
    [MaxLength(64)]
    public string? OriginDeviceId { get; set; }
    [MaxLength(100)]
    public string? OriginDeviceName { get; set; }

    [MaxLength(500)]
    public string? Motif { get; set; }

    /// <summary>
    /// 64 characters fits a hex-encoded 256-bit digest.
    /// </summary>
    [MaxLength(64)]
    public string IntegrityHash { get; set; } = string.Empty;

    /// <summary>Compteurs indicatifs au moment de la clôture (UI récapitulatif).</summary>
    public int SalesCount { get; set; }
    /// <summary>
    /// Snapshot counts only; they are not recalculated if data changes later.
    /// </summary>
    public int EntriesCount { get; set; }
}
