using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Mon_Gestionnaire_Pro.Models
{
    /// <summary>
    /// Statuts du cycle de vie d'un numéro de série.
    /// Persistés en français (colonne TEXT) — ce sont aussi les libellés
    /// affichés à l'utilisateur. Ne jamais corriger/renommer sans migration.
    /// </summary>
    public static class SerialStatus
    {
        /// <summary>
        /// Values are persisted text; changing a constant orphans existing rows, which then get the
        /// default badge.
        /// </summary>
        public const string InStock = "En stock";
        public const string Sold = "Vendu";
        public const string Defective = "Défectueux";
        public const string Scrapped = "Rebut";
        public const string ReturnedToSupplier = "Retourné fournisseur";
        public const string Missing = "Manquant";

        /// <summary>Ordre d'affichage des statuts.</summary>
        public static readonly string[] All =
        {
            InStock, Sold, Defective, Scrapped, ReturnedToSupplier, Missing
        };

        /// <summary>Couleurs de pastille (fond + texte).</summary>
        public static string BadgeBg(string? statut) => statut switch
        {
            InStock => "#DCFCE7",
            Sold => "#E0EDFE",
            Defective => "#FEF3C7",
            Scrapped => "#F1F5F9",
            ReturnedToSupplier => "#F3E8FF",
            Missing => "#FFEDD5",
            _ => "#F1F5F9"
        };

        public static string BadgeFg(string? statut) => statut switch
        {
            InStock => "#15803D",
            Sold => "#0066FF",
            Defective => "#B45309",
            Scrapped => "#64748B",
            ReturnedToSupplier => "#7E22CE",
            Missing => "#C2410C",
            _ => "#64748B"
        };
    }

    public class SerialNumber : IVariantLine
    {
        public int Id { get; set; }
        public int ProductId { get; set; }
        public Product? Product { get; set; }

        /// <summary>Variante de l'unité.</summary>
        public int? VariantId { get; set; }
        public ProductVariant? Variant { get; set; }
        /// <summary>
        /// Falls back to "—" when there is no variant or its label is blank.
        /// </summary>
        public string VariantLabel =>
            Variant != null && !string.IsNullOrWhiteSpace(Variant.Libelle) ? Variant.Libelle : "—";

        /// <summary>Entrepôt de détention.</summary>
        public int? WarehouseId { get; set; }

        public string Numero { get; set; } = string.Empty;
        public string Statut { get; set; } = SerialStatus.InStock;

        /// <summary>Réception d'origine (null : saisie manuelle / ajustement).</summary>
        public int? ReceptionId { get; set; }
        public PurchaseReception? Reception { get; set; }

        /// <summary>Coût réellement payé pour cette unité — null = pas de
        /// coût de revient défini.</summary>
        public decimal? CoutUnitaireHT { get; set; }
        /// <summary>
        /// True when no real unit cost is attached, meaning CoutEffectif will use the supplied PUMP
        /// instead.
        /// </summary>
        [NotMapped] public bool IsCoutEstime => CoutUnitaireHT is null;

        /// <summary>Coût réel attaché, sinon PUMP.</summary>
        public decimal CoutEffectif(decimal pump) => CoutUnitaireHT ?? pump;

        public DateTime DateAjout { get; set; } = DateTime.Now;

        /// <summary>Alias lisible des vues / exports — même valeur que DateAjout,
        /// aucune colonne distincte.</summary>
        [NotMapped] public DateTime DateCreation { get => DateAjout; set => DateAjout = value; }

        [NotMapped] public string StatutBadgeBg => SerialStatus.BadgeBg(Statut);
        [NotMapped] public string StatutBadgeFg => SerialStatus.BadgeFg(Statut);

        /// <summary>Unité au statut « Défectueux ».</summary>
        [NotMapped] public bool IsDefectueux => Statut == SerialStatus.Defective;

        /// <summary>Date de vente — non persistée.</summary>
        [NotMapped] public DateTime? DateVente { get; set; }
    }
}
