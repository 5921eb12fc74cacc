using CommunityToolkit.Mvvm.ComponentModel;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Reports;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    // ═══════════════════════════════════════════════════════════════════
    //  Modèles du catalogue (Centre de rapports v2)
    // ═══════════════════════════════════════════════════════════════════

    /// <summary>Carte d'un rapport dans le catalogue (icône, couleurs, favori).</summary>
    public partial class ReportCatalogItem : ObservableObject
    {
        [ObservableProperty] private bool _isFavorite;

        /// <summary>
        /// The definition is kept as given; the family-based members read it on every access.
        /// </summary>
        public ReportCatalogItem(ReportDefinition definition)
        {
            Definition = definition;
        }

        public ReportDefinition Definition { get; }

        /// <summary>
        /// These pass straight through to Definition, which is set once in the constructor, so they
        /// never change and raise no change notice.
        /// </summary>
        public string Id => Definition.Id;
        public string Name => Definition.Name;
        public string Description => Definition.Description;
        public string Family => Definition.Family;

        /// <summary>Couleurs de fond/avant de l'icône (famille).</summary>
        public string IconBg => ReportFamily.Colors(Definition.Family).Tint;
        /// <summary>
        /// Each call to Colors looks the family up again; IconBg and IconFg must read the same
        /// family so the background and foreground pair stay matched.
        /// </summary>
        public string IconFg => ReportFamily.Colors(Definition.Family).Accent;

        /// <summary>Clé de Geometry PathIcon selon la famille.</summary>
        public string IconKey => Definition.Family switch
        {
            "Ventes" => "IconSales",
            "Stock" => "IconBox3D",
            "Achats" => "IconPurchases",
            "Finance" => "IconCash",
            "Contrôles" => "IconShield",
            _ => "IconAccounting",
        };

        /// <summary>Libellé d'affichage de l'entrée. Un état sans export
        /// direct porte le marqueur « ↗ ».</summary>
        public string ExportLabel => Definition.IsDirectExport
            ? Definition.Name ?? string.Empty
            : Definition.Name + " ↗";

        /// <summary>Étoile de l'en-tête grille (★ plein doré / ☆ contour gris).</summary>
        public string StarGlyph => IsFavorite ? "★" : "☆";
        /// <summary>
        /// Gold when the report is a favourite, light grey otherwise.
        /// </summary>
        public string StarColor => IsFavorite ? "#F59E0B" : "#CBD5E1";
        public string StarTip => IsFavorite ? "Retirer des favoris" : "Ajouter aux favoris";

        /// <summary>Paramètres mémorisés pour ce rapport.</summary>
        public string FavoriteParameters { get; set; } = string.Empty;

        /// <summary>
        /// IsFavorite is the only stored input of StarGlyph, StarColor and StarTip, so they raise
        /// no change notice of their own; without these calls the star in the grid keeps its old
        /// glyph, colour and tooltip after a toggle.
        /// </summary>
        partial void OnIsFavoriteChanged(bool value)
        {
            OnPropertyChanged(nameof(StarGlyph));
            OnPropertyChanged(nameof(StarColor));
            OnPropertyChanged(nameof(StarTip));
        }

        /// <summary>Libellé affiché dans une ComboBox, sur une seule ligne.</summary>
        public override string ToString() => ExportLabel;
    }

    public partial class ReportFamilyChip : ObservableObject
    {
        /// <summary>
        /// Only this flag is observable; Name is fixed at creation through init.
        /// </summary>
        [ObservableProperty] private bool _isSelected;
        public string Name { get; init; } = string.Empty;
    }

    /// <summary>Résultat de recherche transverse (Centre de rapports v2).
    /// Un hit porte soit un rapport du catalogue (Item), soit un élément
    /// déjà généré (Generated).</summary>
    public sealed class ReportSearchResult
    {
        /// <summary>
        /// At most one of Item and Generated is expected to be set for a hit; Kind, Title and
        /// Subtitle are plain text for display.
        /// </summary>
        public ReportCatalogItem? Item { get; init; }
        public GeneratedReport? Generated { get; init; }
        public string Title { get; init; } = string.Empty;
        public string Subtitle { get; init; } = string.Empty;
        public string Kind { get; init; } = string.Empty;
    }
}
