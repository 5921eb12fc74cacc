namespace Mon_Gestionnaire_Pro.Services.Import;

/// <summary>
/// Un client prêt à entrer dans la base, ou à mettre à jour quand il existe déjà.
/// </summary>
public sealed class CustomerPlan
{
    /// <summary>
    /// Null means a new client; a value means the existing one is updated.
    /// </summary>
    public int? ExistingId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Type { get; set; }
    public string? Telephone { get; set; }
    public string? Email { get; set; }
    public string? Adresse { get; set; }
    public string? Ncc { get; set; }
    /// <summary>
    /// Plafond stays null when the cell is empty, so an empty cell is told apart from a limit of
    /// zero.
    /// </summary>
    public decimal? Plafond { get; set; }
    public string? Notes { get; set; }
}
