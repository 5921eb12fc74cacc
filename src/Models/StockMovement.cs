using System;
using System.ComponentModel.DataAnnotations.Schema;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Models
{
    /// <summary>
    /// Journal du stock (« Mouvements de stock »). Les mouvements enregistrés
    /// portent la quantité signée appliquée au stock (Variation).
    /// </summary>
    public class StockMovement : IVariantLine
    {
        public int Id { get; set; }
        public int ProductId { get; set; }
        public Product? Product { get; set; }
        [QuantityColumn] public decimal Quantite { get; set; }
        public decimal PrixAchatUnitaire { get; set; }

        // Snapshot du stock APRÈS le mouvement.
        [QuantityColumn] public decimal StockApres { get; set; }
        public decimal PumpApres { get; set; }
        public string? Motif { get; set; }

        // Quantité SIGNÉE réellement appliquée au stock (+ entrée / − sortie).
        [QuantityColumn] public decimal Variation { get; set; }

        // Document source du mouvement. Null = correction manuelle / mouvement sans document.
        public string? SourceType { get; set; }
        public int? SourceId { get; set; }
        public string? SourceNumero { get; set; }

        public int? UserId { get; set; }
        public User? User { get; set; }

        // Variante mouvementée — null = produit simple.
        public int? VariantId { get; set; }
        public ProductVariant? Variant { get; set; }

        // Entrepôt où le mouvement a eu lieu.
        public int? WarehouseId { get; set; }

        public DateTime DateMouvement { get; set; } = DateTime.Now;

        // Type du mouvement, stocké en français (colonne TEXT, valeurs = libellés affichés).
        public string TypeMouvement { get; set; } = "Entrée / Réappro";

        /// <summary>
        /// Code du motif normalisé — voir StockMovementMotif.
        /// </summary>
        public string MotifCode { get; set; } = "Autre";

        // Helpers UI
        public string MotifLabel => StockMovementMotif.Label(MotifCode);

        /// <summary>Pastille du motif — fond/texte.</summary>
        public string MotifBadgeBg => StockMovementMotif.BadgeBg(MotifCode);
        public string MotifBadgeFg => StockMovementMotif.BadgeFg(MotifCode);

        /// <summary>Stock après le mouvement.</summary>
        [NotMapped] public decimal QuantiteApres => StockApres;
        /// <summary>
        /// Built from Variation, the applied signed quantity, not the entered Quantite.
        /// </summary>
        public string VariationDisplay => Qty.Signed(Variation);
        /// <summary>
        /// Green for entries, red for exits, grey for a zero change.
        /// </summary>
        public string VariationColor => Variation > 0 ? "#15803D" : Variation < 0 ? "#DC2626" : "#64748B";

        /// <summary>
        /// Needs both a type and an id; a type with no id still shows a label in SourceDisplay but
        /// reports no source.
        /// </summary>
        public bool HasSource => !string.IsNullOrEmpty(SourceType) && SourceId != null;

        /// <summary>
        /// Libellé lisible du document source (« — » sans source).
        /// </summary>
        public string SourceDisplay => !string.IsNullOrEmpty(SourceType)
            ? (string.IsNullOrEmpty(SourceNumero)
                ? StockSourceType.Label(SourceType)
                : StockSourceType.Label(SourceType) + " " + SourceNumero)
            : "—";

        /// <summary>Date/heure de l'opération.</summary>
        public string FormattedDate => AppConfig.FormatDateTime(DateMouvement);

        public string ProductName => Product?.Name ?? "Produit supprimé";
        public string ProductReference => Product?.Reference ?? string.Empty;

        /// <summary>Libellé de la variante mouvementée (« — » sans variante).</summary>
        public string VariantLabel =>
            Variant != null && !string.IsNullOrWhiteSpace(Variant.Libelle) ? Variant.Libelle : "—";

        /// <summary>
        /// Référence de la variante — même condition que VariantLabel.
        /// </summary>
        public string VariantReference =>
            Variant != null && !string.IsNullOrWhiteSpace(Variant.Libelle) ? Variant.Reference : string.Empty;

        /// <summary>
        /// Auteur de l'écriture — repli « — ».
        /// </summary>
        public string UserName => User?.Nom ?? "—";
        public string MotifDisplay => string.IsNullOrWhiteSpace(Motif) ? "—" : Motif;

        /// <summary>Quantité signée réellement appliquée au stock pour un type donné.</summary>
        public static decimal SignedQuantity(string typeMouvement, decimal quantite)
            => typeMouvement switch
            {
                "Sortie / Vente" or "Perte / Casse"
                    or "Retour fournisseur" => -Math.Abs(quantite),
                "Ajustement inventaire" => quantite,
                _ => Math.Abs(quantite),
            };

        // Aliases pour les vues (bindings 'Date'/'Type').
        [NotMapped] public DateTime Date { get => DateMouvement; set => DateMouvement = value; }
        [NotMapped] public string Type { get => TypeMouvement; set => TypeMouvement = value; }
        /// <summary>
        /// Unlike SignedQuantity, this formats Quantite with a hard sign by type and leaves other
        /// types, including adjustments, to Qty.Signed.
        /// </summary>
        public string QuantiteSignee => TypeMouvement switch
        {
            "Entrée / Réappro" or "Retour client" or "Annulation retour fournisseur" => "+" + Qty.Format(Quantite),
            "Sortie / Vente" or "Perte / Casse" or "Retour fournisseur" => "-" + Qty.Format(Quantite),
            _ => Qty.Signed(Quantite)
        };
        /// <summary>
        /// Types without their own colour, such as adjustments and supplier returns, share the
        /// purple fallback.
        /// </summary>
        public string TypeBadgeColor => TypeMouvement switch
        {
            "Entrée / Réappro" => "#107C41",
            "Sortie / Vente" => "#D83B01",
            "Retour client" => "#0078D4",
            "Perte / Casse" => "#C42B1C",
            _ => "#5C2D91"
        };
    }
}
