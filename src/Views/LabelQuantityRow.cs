/*
 * Holds one row pairing a product variant with display text and an editable, nullable quantity
 * that notifies bound views of changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class LabelQuantityRow : ObservableObject {
        /// <summary>
        /// The toolkit's source generator turns this field into a public Quantity property that
        /// raises PropertyChanged.
        /// </summary>
        [ObservableProperty] 
        private decimal? _quantity;

        /// <summary>
        /// null! only silences nullable warnings, so each creator must set Variant in its object
        /// initializer.
        /// </summary>
        public ProductVariant Variant { get; init; } = null!;
        public string Label { get; init; } = string.Empty;
        public string Reference { get; init; } = string.Empty;
    }
}
