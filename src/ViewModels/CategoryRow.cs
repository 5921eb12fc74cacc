using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    /// <summary>
    /// Projection de <see cref="ProductCategory"/> pour l'affichage dans la liste des catégories.
    /// Expose les propriétés aplaties/formatées attendues par la vue.
    ///
    /// POURQUOI un type distinct plutôt que d'exposer directement ProductCategory :
    ///   - Formatage (TVA, PrefixDisplay, StatusLabel, StatusColor)
    ///     mieux adapté à la couche ViewModel/UI
    ///     (couleurs UI = détail d'affichage, on ne les met PAS dans le modèle métier).
    ///   - Indentation visuelle : DisplayName ajoute des espaces devant les
    ///     sous-catégories plutôt que de modifier ProductCategory.Name.
    /// </summary>
    public sealed class CategoryRow
    {
        /// <summary>Entité catégorie sous-jacente.</summary>
        public required ProductCategory Category { get; init; }

        /// <summary>Nombre de produits rattachés.</summary>
        public int ProductCount { get; init; }

        /// <summary>Identifiant DB.</summary>
        public int Id => Category.Id;

        /// <summary>
        /// Nom affiché avec indentation visuelle pour les sous-catégories
        /// (6 espaces + "↳"). N'affecte jamais la valeur en base.
        /// </summary>
        public string DisplayName =>
            Category.IsSubCategory ? "      ↳ " + Category.Name : Category.Name;

        /// <summary>Nom complet de la catégorie.</summary>
        public string FullName => Category.FullName;

        /// <summary>Vrai si la catégorie a une parente → ligne indentée.</summary>
        public bool IsSubCategory => Category.IsSubCategory;

        /// <summary>Vrai si la catégorie est archivée.</summary>
        public bool IsArchived => Category.IsArchived;

        /// <summary>Vrai si catégorie système.</summary>
        public bool IsSystem => Category.IsSystem;

        /// <summary>
        /// "Par défaut" si catégorie système, sinon le libellé de statut du modèle.
        /// </summary>
        public string StatusLabel =>
            Category.IsSystem ? "Par défaut" : Category.StatusLabel;

        /// <summary>
        /// Codes couleur UI pour la pastille de statut :
        ///   - Gris = archivée
        ///   - Bleu = catégorie système
        ///   - Vert = autre catégorie
        /// </summary>
        public string StatusColor =>
            Category.IsArchived ? "#94A3B8" :
            Category.IsSystem   ? "#0066FF" :
            "#15803D";

        /// <summary>Taux de TVA pré-formaté pour affichage direct.</summary>
        public string TvaDisplay => Category.TvaDisplay;

        /// <summary>Préfixe de référence, délégué au modèle.</summary>
        public string PrefixDisplay => Category.PrefixDisplay;

        /// <summary>Formaté avec séparateur de milliers.</summary>
        public string ProductCountDisplay => ProductCount.ToString("N0");

        /// <summary>
        /// Épaisseur de police pour le nom :
        ///   - Racine (non indentée) → SemiBold
        ///   - Sous-catégorie → Normal
        /// </summary>
        public string NameWeight =>
            Category.IsSubCategory ? "Normal" : "SemiBold";
    }
}
