namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>
/// Une ligne du résultat d'un rapport généré à la demande.
/// </summary>
public sealed class ReportRow
{
    /// <summary>
    /// Defaults to an empty array so the row never holds a null Cells.
    /// </summary>
    public string[] Cells { get; init; } = System.Array.Empty<string>();

    /// <summary>Ligne affichée en gras (ex : ligne Total).</summary>
    public bool IsTotal { get; init; }
}
