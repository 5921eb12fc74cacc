namespace Mon_Gestionnaire_Pro.Models;

/// <summary>
/// A persisted column mapping (file column ↔ database field) for one kind of import,
/// so it can be reused on the next run instead of being re-created every time.
/// </summary>
public class ImportMapping
{
    /// <summary>
    /// Nothing here keeps Type unique. A new mapping's MappingJson starts as "{}", so it parses as
    /// an empty JSON object.
    /// </summary>
    public int Id { get; set; }
    /// <summary>Import type the mapping belongs to (Produits, Stocks…).</summary>
    public string Type { get; set; } = string.Empty;
    /// <summary>Mapping definition as JSON.</summary>
    public string MappingJson { get; set; } = "{}";
}
