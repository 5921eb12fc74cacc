using System;
using System.Collections.Generic;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.Models
{
    public class Product
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Reference { get; set; } = string.Empty;
        public string? CodeBarre { get; set; }
        public decimal Price { get; set; }         // Le prix final (TTC)
        public decimal PrixAchat { get; set; }     // Le coût (HT)
        [QuantityColumn] public decimal Quantity { get; set; }
        // Baseline du stock cloud : absent (NULL) tant qu'il n'a pas été réconcilié.
        // CloudStockPending : impact cumulé, côté local, des mouvements de stock
        // encore absents du cloud.
        [QuantityColumn] public decimal? CloudStockBase { get; set; }
        [QuantityColumn] public decimal CloudStockPending { get; set; }
        /// <summary>Nombre de décimales autorisées pour la quantité de ce produit
        /// (0 = entier).</summary>
        public int DecimalesQuantite { get; set; }
        [QuantityColumn] public decimal StockDefectueux { get; set; }
        /// <summary>
        /// Active la traçabilité par numéro de série / IMEI.
        /// </summary>
        public bool TracksSerialNumbers { get; set; }
        public string? Marque { get; set; }
        public string? Emplacement { get; set; }
        public string? Description { get; set; }
        public string? ImagePath { get; set; } // peut être NULL
        public int? SupplierId { get; set; }  // ✅ Référence au fournisseur
        public string? SupplierName { get; set; }  // ✅ AJOUTÉ: Snapshot du nom du fournisseur
        public bool IsArchived { get; set; }  // Produit archivé = retiré du catalogue actif mais conservé en historique

        // Prix et seuils de gros
        public decimal TauxTva { get; set; } = 18m;  // Taux TVA individuel
        public decimal PrixVenteMin { get; set; }    // Prix de vente minimum
        public decimal? PrixDemiGros { get; set; }
        public decimal? PrixGros { get; set; }
        public decimal SeuilDemiGros { get; set; }
        public decimal SeuilGros { get; set; }

        public int? CategoryId { get; set; }
        public ProductCategory? Category { get; set; }
        public string Categorie { get; set; } = "Général";  // Fallback pour affichage / recherche texte
        public string UniteMesure { get; set; } = "Unité";

        /// <summary>Unité d'achat auprès du fournisseur (ex. Carton), utilisée avec FacteurConversion > 1.</summary>
        public string? UniteAchat { get; set; }

        /// <summary>1 unité d'achat = FacteurConversion unités stock. Défaut 1 (pas de conversion).
        /// Pour un carton de 12 paquets, définissez UniteAchat = "Carton" et FacteurConversion = 12.</summary>
        public decimal FacteurConversion { get; set; } = 1m;

        public int DureeGarantieMois { get; set; } = 12;
        [QuantityColumn] public decimal StockMinimum { get; set; } = 5;
        public DateTime DateCreation { get; set; } = DateTime.Now;
        public DateTime DateModification { get; set; } = DateTime.Now;

        /// <summary>Type d'article : Stocke / NonStocke / Service.</summary>
        public string ItemType { get; set; } = "Stocke";

        /// <summary>Peut être vendu en caisse (false = matière première ou ingrédient interne).</summary>
        public bool CanBeSold { get; set; } = true;

        /// <summary>Peut être acheté auprès d'un fournisseur (false = produit uniquement fabriqué en interne).</summary>
        public bool CanBePurchased { get; set; } = true;

        /// <summary>Le produit possède-t-il des déclinaisons (taille / couleur) ?</summary>
        public bool HasVariants { get; set; }

        /// <summary>Produit suivi lot par lot (numéro de lot / date de péremption).</summary>
        public bool TracksLots { get; set; }

        /// <summary>Seuil d'alerte d'expiration propre à ce produit (en jours avant la
        /// date de péremption). NULL = utilise le réglage global de l'entreprise.</summary>
        public int? ExpiryAlertDays { get; set; }

        public ICollection<ProductVariant> Variants { get; set; } = new List<ProductVariant>();
        public ICollection<ProductAttributeLink> AttributeLinks { get; set; } = new List<ProductAttributeLink>();
        public ICollection<ProductOptionGroupLink> OptionGroupLinks { get; set; } = new List<ProductOptionGroupLink>();
        public ICollection<ProductComponent> Components { get; set; } = new List<ProductComponent>();
        public ICollection<SerialNumber> SerialNumbers { get; set; } = new List<SerialNumber>();
        public ICollection<StockMovement> StockMovements { get; set; } = new List<StockMovement>();

        // === Propriétés Calculées (Pour le XAML) ===

        // Prix HT : on enlève la TVA du TTC
        // Math.Round arrondit le résultat.
        // Important pour éviter les erreurs de 1 franc à la fin (ex: 99.99999 au lieu de 100)
        public decimal PriceHT => TauxTva > 0 ? Math.Round(Price / (1 + (TauxTva / 100m)), 2) : Price;

        // Montant de TVA isolé
        public decimal MontantTva => Price - PriceHT;

        // Ce que vaut le stock aujourd'hui au prix de vente
        public decimal ValeurVenteStock => Price * Quantity;

        // ✅ Ce que ça m'a coûté d'acheter le stock (En Cash)
        public decimal ValeurAchatStock => PrixAchat * Quantity;

        /// <summary>
        /// Margin is computed HT against an HT cost, so TVA never inflates it.
        /// </summary>
        public decimal MargeUnitaire => PriceHT - PrixAchat;

        // ✅ AJOUT : Pourcentage de marge (pour la couleur en XAML)
        public decimal TauxMarge => PriceHT > 0 ? ((PriceHT - PrixAchat) / PriceHT) * 100 : 0;

        // ✅ AJOUT : Helpers pour l'UI (Button Visibility / Converters)
        public bool IsVenteAPerte => Price > 0 && MargeUnitaire < 0;

        // ✅ GARDE-FOU : Masquer le prix d'achat/marge aux caissiers
        public string PrixAchatDisplay => CurrentSession.CurrentUser != null && !CurrentSession.CurrentUser.CanViewPurchasesCost
            ? "—"
            : AppConfig.FormatAmount(PrixAchat);

        public string MargeDisplay => CurrentSession.CurrentUser != null && !CurrentSession.CurrentUser.CanViewPurchasesCost
            ? $"—"
            : $"{TauxMarge:F1}%";

        /// <summary>Vrai si l'image du produit existe sur disque</summary>
        public bool HasImage => ProductImageService.Exists(ImagePath);

        /// <summary>Vrai si le produit n'a pas d'image</summary>
        public bool HasNoImage => !HasImage;

        // Statut de stock (Pour lignes + cartes)
        public bool IsRupture => IsStocked && Quantity <= 0;
        /// <summary>
        /// Quantity equal to the minimum counts as low, e.g. 5 with minimum 5.
        /// </summary>
        public bool IsStockBas => IsStocked && Quantity > 0 && Quantity <= StockMinimum;
        public string StatutStock =>
            !IsStocked ? ItemTypeLabel
            : IsRupture ? "Rupture"
            : IsStockBas ? "Stock faible"
            : "En stock";

        /// <summary>
        /// Couleur pastille stock : rouge (#E53935) rupture, ambre (#FB8C00) faible, vert (#2E7D32) ok.
        /// Utilisée pour les indicateurs visuels dans les listes.
        /// </summary>
        public string StatutColor =>
            !IsStocked ? "#64748B"
            : IsRupture ? "#E53935"  // Rouge
            : IsStockBas ? "#FB8C00"  // Ambre
            : "#2E7D32";  // Vert

        /// <summary>
        /// Prix formaté selon la devise configurée
        /// </summary>
        public string FormattedPrice => AppConfig.FormatAmount(Price);

        // ==========================================
        // PROPRIÉTÉS CALCULÉES POUR AFFICHAGE MODERNE
        // ==========================================

        /// <summary>Texte "Stock : N" ou "Rupture" pour l'AuraPill.</summary>
        public string StockPillText =>
            !IsStocked ? ItemTypeLabel
            : IsRupture ? "Rupture"
            : "Stock : " + Qty.Format(Quantity);

        /// <summary>Couleur de fond de la pill stock (light).</summary>
        public string StockPillBg =>
            !IsStocked ? "#F1F5F9"
            : IsRupture  ? "#FEE2E2"
            : IsStockBas ? "#FEF3C7"
            : "#DCFCE7";

        /// <summary>Couleur du texte de la pill stock.</summary>
        public string StockPillFg =>
            !IsStocked ? "#475569"
            : IsRupture  ? "#DC2626"
            : IsStockBas ? "#D97706"
            : "#16A34A";

        /// <summary>
        /// Ton pour la AuraPill avec StockTone binding.
        /// Retourne "neutral", "danger", "warning" ou "success"
        /// </summary>
        public string StockTone =>
            !IsStocked ? "neutral"
            : IsRupture ? "danger"
            : IsStockBas ? "warning"
            : "success";

        /// <summary>Initiales du produit (2 premiers caractères du nom, "PR" par défaut).</summary>
        public string ProductIcon =>
            string.IsNullOrWhiteSpace(Name) || Name.Length < 2
                ? "PR"
                : Name[..2].ToUpperInvariant();

        /// <summary>Vrai si le produit a du stock défectueux.</summary>
        public bool HasStockDefectueux => StockDefectueux > 0;

        /// <summary>Texte du badge défectif pour l'affichage.</summary>
        public string StockDefectueuxBadge => "Défectueux : " + Qty.Format(StockDefectueux);

        /// <summary>Vrai si le produit gère un stock physique (ni service ni non-stocké). Voir ProductItemType.IsStocked.</summary>
        public bool IsStocked => ProductItemType.IsStocked(ItemType);

        /// <summary>Vrai si la quantité peut être un decimal (poids, litre…).</summary>
        public bool AllowsDecimalQuantity => QuantityDecimals > 0;

        /// <summary>Nombre de décimales autorisées pour la quantité de ce produit (0 si suivi par numéro de série).</summary>
        public int QuantityDecimals => TracksSerialNumbers ? 0 : Math.Clamp(DecimalesQuantite, 0, 3);

        public decimal RoundQuantity(decimal quantity) => Qty.Round(quantity, QuantityDecimals);

        public string FormatQuantity(decimal quantity) => Qty.Format(quantity, UniteMesure);

        /// <summary>Libellé court du type d'article ("Stocké" / "Non stocké" / "Service").</summary>
        public string ItemTypeLabel => ProductItemType.ShortLabel(ItemType);

        /// <summary>Vrai si une unité d'achat alternative est configurée (ex: Carton × 12).</summary>
        public bool HasPurchaseUnit => !string.IsNullOrWhiteSpace(UniteAchat) && FacteurConversion > 1;

        /// <summary>Le produit achete en "UniteAchat" : 1 UniteAchat = FacteurConversion UniteMesure.</summary>
        public string PurchaseUnitDisplay => HasPurchaseUnit
            ? $"1 {UniteAchat} = {FacteurConversion:0.###} {UniteMesure}"
            : string.Empty;

        /// <summary>Statut visuel (Actif/Archivé) pour les listes.</summary>
        public string ArchiveLabel => IsArchived ? "Archivé" : "Actif";

        /// <summary>Quantité de stock affichée ("—" pour les articles non stockés).</summary>
        public string QuantityDisplay => !IsStocked ? "—" : Qty.Format(Quantity);
    }
}
