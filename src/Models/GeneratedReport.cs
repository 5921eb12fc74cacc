/*
 * Records one generated report file: its catalog id, name, format, period, parameters, path, size
 * and the user who made it. The NotMapped properties are read-only values computed from those
 * columns, so Entity Framework does not store them and changing them needs no schema change.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.IO;

namespace Mon_Gestionnaire_Pro.Models;

/// <summary>
/// Historique d'un rapport généré (fichier PDF ou Excel dans le dossier des rapports).
/// </summary>
public class GeneratedReport
{
    public int Id { get; set; }
    /// <summary>Identifiant du rapport dans le catalogue (ex. "BIL-OUV").</summary>
    public string ReportId { get; set; } = string.Empty;
    public string Nom { get; set; } = string.Empty;
    /// <summary>"PDF" ou "Excel".</summary>
    public string Format { get; set; } = "PDF";
    public string? Periode { get; set; }
    public string? Parametres { get; set; }
    public string CheminFichier { get; set; } = string.Empty;
    public long Taille { get; set; }
    public DateTime DateGeneration { get; set; } = DateTime.Now;

    public int? UserId { get; set; }
    public User? User { get; set; }

    [NotMapped]
    public string Titre => Nom;

    /// <summary>
    /// Example: Periode "T1" and Format "Excel" give "T1 — Excel". A null, empty or whitespace
    /// period shows only the format.
    /// </summary>
    [NotMapped]
    public string Details => string.IsNullOrWhiteSpace(Periode) ? Format : $"{Periode} — {Format}";

    [NotMapped]
    public string FormattedDate => DateGeneration.ToString("dd/MM/yyyy HH:mm");

    /// <summary>
    /// True when the format is PDF in any casing or the path ends in .pdf. So a row with Format
    /// "Excel" but a .pdf path still counts as PDF.
    /// </summary>
    [NotMapped]
    public bool IsPdf => string.Equals(Format, "PDF", StringComparison.OrdinalIgnoreCase)
                         || CheminFichier.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Checks the file system on every read, so a list bound to it touches the disk once per row.
    /// </summary>
    [NotMapped]
    public bool FileExists => !string.IsNullOrWhiteSpace(CheminFichier) && File.Exists(CheminFichier);
}
