/*
 * Defines two immutable data rows for the settings screen. RolePermissionRow holds one permission
 * label and its text for four roles. SettingsSearchEntry describes one searchable settings block.
 */
namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>Une ligne du tableau « Rôles et permissions » : une permission et son état pour chaque rôle.</summary>
public sealed class RolePermissionRow
{
    public string Label { get; init; } = string.Empty;
    public string Admin { get; init; } = string.Empty;
    public string Vendeur { get; init; } = string.Empty;
    public string Comptable { get; init; } = string.Empty;
    public string Stock { get; init; } = string.Empty;
}

public sealed class SettingsSearchEntry
{
    public string Title { get; init; } = string.Empty;
    public string TabLabel { get; init; } = string.Empty;
    public int Tab { get; init; }
    public string Card { get; init; } = string.Empty;
    public int SubTab { get; init; } = -1;
    public string Keywords { get; init; } = string.Empty;
    /// <summary>
    /// Built on each read from the title and tab label, for example "Logo  ·  Entreprise".
    /// </summary>
    public string Display => Title + "  ·  " + TabLabel;
}
