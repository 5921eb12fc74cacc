using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    /// <summary>Check représentant une valeur d'attribut (ex. « L ») cochable dans la matrice : id + nom,
    /// couleur d'échantillon et indicateur « a du stock ».</summary>
    public partial class ValueChoice : ObservableObject
    {
        public int Id { get; init; }
        public int AttributeId { get; init; }
        public string Name { get; init; } = string.Empty;
        /// <summary>Couleur d'échantillon (#RRGGBB) si l'attribut est un attribut Couleur — vide sinon
        /// (ou absente tant que la valeur n'a pas de swatch).</summary>
        public string? ColorHex { get; init; }
        /// <summary>Vrai si la valeur a un swatch renseigné.</summary>
        public bool HasColor => !string.IsNullOrWhiteSpace(ColorHex);
        /// <summary>Fond « swatch » pour la gauche de la ligne — la couleur, ou transparent (pas de dot).</summary>
        public string SwatchColor => HasColor ? ColorHex! : "#00000000";
        /// <summary>Vrai si cette valeur a déjà du stock rattaché (ex: un coloris dont des variantes existent).</summary>
        public bool IsUsed { get; init; }

        [ObservableProperty]
        private bool _isChecked;

        public override string ToString() => Name;
    }

    /// <summary>Un attribut du référentiel (Couleur, Poids…) avec ses valeurs et l'état de sélection.</summary>
    public partial class AttributeChoice : ObservableObject
    {
        public int Id { get; init; }
        public string Name { get; init; } = string.Empty;
        public ObservableCollection<ValueChoice> Values { get; } = [];

        /// <summary>True quand l'attribut est engagé sur l'article.</summary>
        [ObservableProperty] private bool _isSelected;

        /// <summary>Palette chip selon l'engagement.</summary>
        public string ChipBackground => IsSelected ? "#0066FF" : "#F1F5F9";
        /// <summary>
        /// Both chip colours derive from IsSelected, so the change handler below raises them
        /// together.
        /// </summary>
        public string ChipForeground => IsSelected ? "#FFFFFF" : "#334155";
        partial void OnIsSelectedChanged(bool value)
        {
            OnPropertyChanged(nameof(ChipBackground));
            OnPropertyChanged(nameof(ChipForeground));
        }

        /// <summary>Vrai si le stock porte déjà cet attribut (valeurs engagées).</summary>
        [ObservableProperty] private bool _isLocked;

        /// <summary>Valeur actuellement portée par le stock sur cet axe.</summary>
        [ObservableProperty] private ValueChoice? _existingStockValue;
    }
}
