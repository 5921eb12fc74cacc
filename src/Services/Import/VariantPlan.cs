namespace Mon_Gestionnaire_Pro.Services.Import;

/// <summary>
/// Une déclinaison prête à enregistrer. Le libellé joint ses valeurs :
/// « Rouge / M ».
/// </summary>
public sealed class VariantPlan
{
    /// <summary>
    /// RowIndex points into the analysed table, so issues found while saving can be tied to their
    /// file line.
    /// </summary>
    public int RowIndex { get; set; }
    public string Reference { get; set; } = string.Empty;
    public List<string> Values { get; set; } = new();
    public string? CodeBarre { get; set; }
    public decimal? Prix { get; set; }
    /// <summary>
    /// Cout is not nullable, so a row without a cost ends with 0 here.
    /// </summary>
    public decimal Cout { get; set; }
    public decimal Quantite { get; set; }
    public string? Lot { get; set; }
    public DateTime? Peremption { get; set; }

    /// <summary>
    /// Values keep their order, so the same values in another order give a different label.
    /// </summary>
    public string Libelle => string.Join(" / ", Values);
}
