using System;

namespace Mon_Gestionnaire_Pro.Services.Import;

/// <summary>
/// Un problème détecté lors d'un import.
/// </summary>
public sealed class ImportIssue
{
    /// <summary>Index 0-basé de la ligne de données (-1 si hors ligne).</summary>
    public int RowIndex { get; init; } = -1;

    /// <summary>Numéro de ligne humain (1-basé) ; 0 si hors ligne.</summary>
    public int Line { get; init; }

    /// <summary>Colonne concernée (nom original), vide si non spécifique.</summary>
    public string Column { get; init; } = string.Empty;

    public string Message { get; init; } = string.Empty;
    public ImportSeverity Severity { get; init; }

    /// <summary>
    /// Any severity other than Erreur is shown as a warning.
    /// </summary>
    public bool IsError => Severity == ImportSeverity.Erreur;
    public string SeverityLabel => IsError ? "Erreur" : "Avertissement";
    /// <summary>
    /// Line 0 or below means the issue concerns the whole file, not a row.
    /// </summary>
    public string LineDisplay => Line > 0 ? Line.ToString() : "Fichier";

    /// <summary>Colonne affichée ; "—" si non spécifique.</summary>
    public string ColumnDisplay => string.IsNullOrEmpty(Column) ? "—" : Column;

    /// <summary>
    /// Hex colors for the badge: red tones mark an error, amber tones a warning.
    /// </summary>
    public string BadgeBg => IsError ? "#FEE2E2" : "#FEF3C7";
    public string BadgeFg => IsError ? "#B91C1C" : "#B45309";

    /// <summary>
    /// Example: Line 4, Column "Prix", Message "invalide" gives « Ligne 4, colonne « Prix » :
    /// invalide ».
    /// </summary>
    public string Summary => Line > 0
        ? $"Ligne {Line}{(string.IsNullOrEmpty(Column) ? string.Empty : ", colonne « " + Column + " »")} : {Message}"
        : Message;
}
