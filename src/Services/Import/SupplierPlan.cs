namespace Mon_Gestionnaire_Pro.Services.Import;

/// <summary>
/// Un fournisseur prêt à entrer dans la base, ou à mettre à jour quand il
/// existe déjà.
/// </summary>
public sealed class SupplierPlan
{
    /// <summary>
    /// Null means a new supplier; a value points to the row to update.
    /// </summary>
    public int? ExistingId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Domaine { get; set; }
    public string? Contact { get; set; }
    public string? Fonction { get; set; }
    public string? Telephone { get; set; }
    public string? Email { get; set; }
    public string? Pays { get; set; }
    public string? Ville { get; set; }
    public string? Adresse { get; set; }
    public string? Ncc { get; set; }
    public string? Rccm { get; set; }
    public string? Conditions { get; set; }
    /// <summary>
    /// Delai is a whole number, read like a quantity; null when the cell is empty.
    /// </summary>
    public int? Delai { get; set; }
    /// <summary>
    /// Statut is stored as text, as read from the file.
    /// </summary>
    public string? Statut { get; set; }
}
