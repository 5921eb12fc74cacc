using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Mon_Gestionnaire_Pro.Models;

/// <summary>
/// Compteur numérotation par série document (prefix + doc type + année).
/// Source de vérité de la numérotation des documents.
/// </summary>
[Table("DocumentCounters")]
public class DocumentCounter
{
    /// <summary>Clé de série : "{prefix}|{docType}|{year}"</summary>
    [Key, MaxLength(80)]
    public string SeriesKey { get; set; } = string.Empty;

    /// <summary>
    /// Prefix, DocType and Year repeat the parts of SeriesKey; they must stay consistent with it,
    /// since the key alone is the primary key.
    /// </summary>
    [Required, MaxLength(64)]
    public string Prefix { get; set; } = string.Empty;

    [Required, MaxLength(16)]
    public string DocType { get; set; } = string.Empty;

    [MaxLength(24)]
    public string DeviceCode { get; set; } = string.Empty;

    /// <summary>
    /// With the year in the key, each year starts a new series whose LastValue starts at 0.
    /// </summary>
    public int Year { get; set; }

    /// <summary>Dernier numéro attribué (0 si aucun).</summary>
    public long LastValue { get; set; }

    /// <summary>
    /// UTC, not local time.
    /// </summary>
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
}
