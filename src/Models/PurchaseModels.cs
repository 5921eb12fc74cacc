/*
 * Models for purchasing: suppliers and their contacts, purchase orders with lines, receptions with
 * received lines and landing fees, and string registries for order status and fee nature. A
 * reception line points to the order line it fulfils, and an order's receipt state comes from the
 * quantities received on its lines and from its Receptions collection. Orders and lines keep
 * snapshot copies of supplier and product names, and the Effective* properties prefer a loaded
 * navigation property before falling back to those copies. NotMapped members are computed on each
 * read from stored fields, and several of them return hex colour strings for list pills.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Models
{
    /// <summary>
    /// Constantes des statuts de commande d'achat
    /// Source de vérité unique — utiliser ces constantes partout dans le code
    /// </summary>
    public static class PurchaseOrderStatus
    {
        /// <summary>
        /// Orders store these literal values in Statut. StatutPillBg and StatutPillFg match on the
        /// same literals rather than on these constants, so changing a value here means changing
        /// those switches too. CanBeReceived accepts only EnCours and Partielle, so Recue, Annulee
        /// or any unknown value blocks reception.
        /// </summary>
        public const string EnCours = "En cours";
        public const string Recue = "Reçue";
        public const string Partielle = "Partielle";
        public const string Annulee = "Annulée";

        /// <summary>
        /// Lists the four statuses in the order EnCours, Recue, Partielle, Annulee.
        /// </summary>
        public static readonly string[] AllStatuses = { EnCours, Recue, Partielle, Annulee };
    }



    public class Supplier
    {
        public int Id { get; set; }
        /// <summary>
        /// Each newly constructed instance gets a fresh GUID in "N" format (32 hex digits, no
        /// hyphens), independent of the numeric Id.
        /// </summary>
        public string SupplierUid { get; set; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Clé de comparaison du nom, persistée en base.
        /// </summary>
        public string NameKey { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string Telephone { get; set; } = string.Empty;
        public string Adresse { get; set; } = string.Empty;
        public string DomaineActivite { get; set; } = string.Empty;
        public string Pays { get; set; } = "Côte d'Ivoire";
        public string Ville { get; set; } = string.Empty;
        public string SiteWeb { get; set; } = string.Empty;
        public string NCC { get; set; } = string.Empty;
        public string RCCM { get; set; } = string.Empty;
        public string ConditionsPaiement { get; set; } = "Comptant";
        public int? DelaiLivraisonJours { get; set; }
        public string Notes { get; set; } = string.Empty;
        public string Statut { get; set; } = "Actif";
        public DateTime DateCreation { get; set; } = DateTime.Now;

        /// <summary>
        /// An empty value means "not set", and the getter then derives initials from Name.
        /// </summary>
        private string _logoInitial = string.Empty;
        public string LogoInitial
        {
            get
            {
                // An explicitly assigned initial always wins over the computed one.
                if (!string.IsNullOrEmpty(_logoInitial)) return _logoInitial;

                // Calculer automatiquement à partir du nom
                if (!string.IsNullOrWhiteSpace(Name))
                {
                    // Splits on the space character only, so words separated by a tab count as one
                    // word.
                    var words = Name.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    // With two or more words, takes the first letter of the first two: "Big Trade
                    // Import" gives "BT".
                    if (words.Length >= 2)
                        return $"{char.ToUpperInvariant(words[0][0])}{char.ToUpperInvariant(words[1][0])}";
                    // With a single word, takes its first two characters: "Orange" gives "OR", and
                    // a one-character name such as "X" is returned uppercased as is.
                    return Name.Length >= 2 ? Name[..2].ToUpperInvariant() : Name.ToUpperInvariant();
                }
                // A null, empty or whitespace-only name falls back to "FR".
                return "FR";
            }
            set => _logoInitial = value;
        }

        public string LogoBg { get; set; } = "#0066FF";
        public string? LogoPath { get; set; }

        public bool IsArchived { get; set; }

        /// <summary>
        /// Reads the file system on every access, so a logo path whose file has been deleted counts
        /// as no logo.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public bool HasLogo => !string.IsNullOrWhiteSpace(LogoPath) && System.IO.File.Exists(LogoPath);

        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public bool HasNoLogo => !HasLogo;
        /// <summary>
        /// The custom LogoBg applies only when the logo file exists. Otherwise the colour is
        /// derived from the name, so it stays stable between sessions.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public string LogoColor => HasLogo ? LogoBg : SupplierAvatarColor.For(Name);

        /// <summary>
        /// Archived wins over any other Statut, whether it comes from the IsArchived flag or from
        /// the literal "Archivé".
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public string StatutDisplay => (IsArchived || Statut == "Archivé") ? "Archivé" : Statut;

        public ICollection<SupplierContact> Contacts { get; set; } = new List<SupplierContact>();
    }

    /// <summary>
    /// Couleur d'avatar fournisseur, déterministe d'après le nom (pas de RNG :
    /// le même fournisseur garde toujours la même couleur).
    /// </summary>
    public static class SupplierAvatarColor
    {
        /// <summary>
        /// Computes a 32-bit FNV-1a hash over the UTF-16 characters of the trimmed, uppercased
        /// name. In the default unchecked context the uint multiplication wraps. A null name hashes
        /// like an empty string.
        /// </summary>
        public static string For(string name)
        {
            uint hash = 2166136261u;
            foreach (var c in (name ?? string.Empty).Trim().ToUpperInvariant())
                hash = (hash ^ c) * 16777619u;
            // The modulo picks one of the nine palette entries. Because of the trim and uppercase,
            // "acme " and "ACME" get the same colour.
            return Palette[(int)(hash % (uint)Palette.Length)];
        }

        /// <summary>
        /// Changing the length or the order of this palette changes the colour of every supplier
        /// that has no logo.
        /// </summary>
        private static readonly string[] Palette =
        {
            "#0066FF", "#0284C7", "#16A34A", "#F59E0B", "#DC2626",
            "#7E22CE", "#EA580C", "#0F766E", "#9333EA"
        };
    }

    /// <summary>
    /// Normalisation de noms pour la recherche tolérante aux caractères non-ASCII.
    /// </summary>
    public static class SupplierNameNormalization
    {
        public static string Normalize(string name)
        {
            // FormKC folds compatibility characters before uppercasing: full-width "ＡＢＣ" becomes
            // "ABC" and the ligature "ﬁ" becomes "FI". Accents are kept, so "é" becomes "É", not
            // "E". Null gives an empty string.
            return (name ?? string.Empty).Trim().Normalize(System.Text.NormalizationForm.FormKC).ToUpperInvariant();
        }
    }

    public class SupplierContact
    {
        public int Id { get; set; }
        public int SupplierId { get; set; }
        public Supplier? Supplier { get; set; }
        
        public string Nom { get; set; } = string.Empty;
        public string Fonction { get; set; } = string.Empty;
        public string Telephone { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public bool EstPrincipal { get; set; }
    }

    public class PurchaseOrder
    {
        public int Id { get; set; }
        public string Numero { get; set; } = string.Empty;
        public DateTime DateCommande { get; set; } = DateTime.Now;
        /// <summary>
        /// The same text as PurchaseOrderStatus.EnCours, so a new order is receivable and
        /// modifiable by default.
        /// </summary>
        public string Statut { get; set; } = "En cours"; // See PurchaseOrderStatus constants

        // ✅ Propriétés alias pour compatibilité XAML et backup
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public string NumeroCommande
        {
            // Not mapped: reads and writes Numero, so both names always show the same value.
            get => Numero;
            set => Numero = value;
        }

        // Relation fournisseur — SupplierName et SupplierEmail sont CONSERVÉS
        // comme snapshot (valeurs à l'instant T de la commande)
        public int? SupplierId { get; set; }
        public Supplier? Supplier { get; set; }

        public DateTime? DateLivraisonPrevue { get; set; }
        public string? Notes { get; set; }

        public string SupplierName { get; set; } = string.Empty; // Snapshot — ne pas supprimer
        public string SupplierEmail { get; set; } = string.Empty; // Snapshot — ne pas supprimer

        /// <summary>
        /// These totals are stored values and are not recomputed from Lines in this class.
        /// </summary>
        public decimal TotalHT { get; set; }
        public decimal TotalTVA { get; set; }
        public decimal TotalTTC { get; set; }

        // ✅ Alias propriétés pour compatibilité XAML et backup
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public decimal MontantTTC
        {
            // Not mapped: an alias for TotalTTC in both directions.
            get => TotalTTC;
            set => TotalTTC = value;
        }

        public int? CreeParUserId { get; set; }

        public User? CreeParUser { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public string SupplierInitial
        {
            // Precedence: an explicit value first, then the loaded supplier's LogoInitial (never
            // null), then the first two characters of the snapshot name, then "FR". The snapshot
            // fallback does not split words, so "Big Trade" gives "BI" here but "BT" through
            // Supplier.LogoInitial.
            get => !string.IsNullOrEmpty(_supplierInitial)
                ? _supplierInitial
                : this.Supplier?.LogoInitial 
                  ?? (string.IsNullOrWhiteSpace(SupplierName) || SupplierName.Length < 2
                      ? "FR"
                      : SupplierName[..2].ToUpperInvariant());
            set => _supplierInitial = value;
        }
        public ICollection<Mon_Gestionnaire_Pro.Models.PurchaseLine> Lines { get; set; } = new List<Mon_Gestionnaire_Pro.Models.PurchaseLine>();
        public ICollection<Mon_Gestionnaire_Pro.Models.PurchaseReception> Receptions { get; set; } = new List<Mon_Gestionnaire_Pro.Models.PurchaseReception>();

        /// <summary>
        /// Snapshot du document au format JSON.
        /// </summary>
        public string? DocumentSnapshotJson { get; set; }

        // ========== PROPRIÉTÉS CALCULÉES ==========
        
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public string FormattedDate => DateCommande.ToString("dd/MM/yyyy\nHH:mm");

        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public string DateDisplay => DateCommande.ToString("dd/MM/yyyy HH:mm");

        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public string FormattedOrderDate => AppConfig.FormatDate(DateCommande);

        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public string FormattedPlannedDelivery => DateLivraisonPrevue.HasValue ? AppConfig.FormatDate(DateLivraisonPrevue.Value) : "—";

        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public string FormattedTotalTTC => AppConfig.FormatAmount(TotalTTC);

        /// <summary>
        /// Holds a count for orders loaded without their lines. It is ignored as soon as Lines
        /// contains anything.
        /// </summary>
        private decimal _nombreArticlesCache = 0;

        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public decimal NombreArticles
        {
            get => Lines != null && Lines.Count > 0
                ? Lines.Sum(l => l.QuantiteCommandee)
                : _nombreArticlesCache;
            set => _nombreArticlesCache = value;
        }

        public void SetCachedNombreArticles(decimal count) => _nombreArticlesCache = count;

        /// <summary>
        /// Unlike NombreArticles there is no cached fallback, so an order loaded without lines
        /// reports 0 received.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public decimal TotalRecuArticles => Lines != null && Lines.Count > 0
            ? Lines.Sum(l => l.QuantiteRecue)
            : 0;

        /// <summary>
        /// True if any line has a received quantity or any reception exists. A null Receptions
        /// makes the lifted comparison false rather than throwing.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public bool HasReceptions => (Lines != null && Lines.Any(l => l.QuantiteRecue > 0)) || Receptions?.Count > 0;
        
        /// <summary>
        /// CanBeModified and CanBeCancelled apply the same rule: nothing received and not
        /// cancelled. A "Reçue" order with receptions therefore can be neither.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public bool CanBeModified => !HasReceptions && Statut != PurchaseOrderStatus.Annulee;
        
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public bool CanBeCancelled => !HasReceptions && Statut != PurchaseOrderStatus.Annulee;
        
        /// <summary>
        /// Indique si la commande peut recevoir de la marchandise
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public bool CanBeReceived => Statut == PurchaseOrderStatus.EnCours || Statut == PurchaseOrderStatus.Partielle;
        
        /// <summary>
        /// Indique si le fournisseur a un logo personnalisé
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public bool HasSupplierLogo => this.Supplier != null && this.Supplier.HasLogo;

        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public string? SupplierLogoPath => this.Supplier?.LogoPath;

        /// <summary>
        /// A loaded Supplier takes priority, so a supplier renamed after the order shows its
        /// current name. The snapshot and then "Fournisseur inconnu" are used only when the
        /// navigation is not loaded.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public string EffectiveSupplierName => this.Supplier?.Name ?? (!string.IsNullOrEmpty(SupplierName) ? SupplierName : "Fournisseur inconnu");

        /// <summary>
        /// When Supplier is loaded, its Email is returned even if it is empty. The snapshot is used
        /// only without a navigation.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public string EffectiveSupplierEmail => this.Supplier?.Email ?? SupplierEmail;

        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public string EffectiveSupplierLogoBg => this.Supplier?.LogoBg ?? SupplierLogoBg;

        /// <summary>
        /// Not mapped: the fallback colour used by EffectiveSupplierLogoBg when Supplier is not
        /// loaded.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public string SupplierLogoBg { get; set; } = "#0066FF";

        private string _supplierInitial = string.Empty;

        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public string StatutPillBg
        {
            get
            {
                // Annulée and any unknown status share the same neutral background.
                return Statut switch
                {
                    "Reçue"    => "#DCFCE7",
                    "En cours" => "#E0EDFE",
                    "Partielle"=> "#FFEDD5",
                    "Annulée"  => "#F1F5F9",
                    _          => "#F1F5F9"
                };
            }
        }

        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public string StatutPillFg
        {
            get
            {
                return Statut switch
                {
                    "Reçue"    => "#15803D",
                    "En cours" => "#0066FF",
                    "Partielle"=> "#C2410C",
                    "Annulée"  => "#64748B",
                    _          => "#64748B"
                };
            }
        }
    }

    /// <summary>
    /// IVariantLine is implemented here through VariantId and Variant. The line snapshots the
    /// product name and reference at ordering time.
    /// </summary>
    public class PurchaseLine : IVariantLine
    {
        public int Id { get; set; }
        public int PurchaseOrderId { get; set; }
        public PurchaseOrder? PurchaseOrder { get; set; }
        public int ProductId { get; set; }
        public Product? Product { get; set; }
        // ✅ Variante (null = produit simple). Les totaux par ligne et la TVA
        // sont calculés sur CoutUnitaireHT, pas sur Product.Price/PriceHT.
        public int? VariantId { get; set; }
        public ProductVariant? Variant { get; set; }
        
        // ✅ RENOMMÉS pour cohérence avec XAML
        [Mon_Gestionnaire_Pro.Common.QuantityColumn] public decimal QuantiteCommandee { get; set; }  // Anciennement Quantite
        [Mon_Gestionnaire_Pro.Common.QuantityColumn] public decimal QuantiteRecue { get; set; }

        public string ProductName { get; set; } = string.Empty; // Snapshot
        public string Reference { get; set; } = string.Empty;   // Snapshot

        /// <summary>
        /// For a product with variants, this uses the variant's full name when the variant has a
        /// label, then the snapshot, then the product name. Reading this.Product.Name in that
        /// branch cannot be null, because HasVariants == true implies Product is loaded. For simple
        /// products, or when Product is not loaded, the current product name comes before the
        /// snapshot.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public string EffectiveProductName =>
            this.Product?.HasVariants == true
                ? (Variant != null && !string.IsNullOrEmpty(Variant.Libelle)
                    ? Variant.FullName(this.Product)
                    : (!string.IsNullOrEmpty(ProductName) ? ProductName : this.Product.Name))
                : (this.Product?.Name ?? ProductName);

        /// <summary>
        /// Follows the same precedence as EffectiveProductName, using the variant's Reference
        /// instead of its full name.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public string EffectiveReference =>
            this.Product?.HasVariants == true
                ? (Variant != null && !string.IsNullOrEmpty(Variant.Libelle)
                    ? Variant.Reference
                    : (!string.IsNullOrEmpty(Reference) ? Reference : this.Product.Reference))
                : (this.Product?.Reference ?? Reference);

        /// <summary>
        /// Clamped at zero, so an over-received line (10 ordered, 12 received) shows 0 remaining
        /// rather than -2.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public decimal ResteARecevoir => Math.Max(0, QuantiteCommandee - QuantiteRecue);
        
        public decimal CoutUnitaireHT { get; set; }
        /// <summary>
        /// A percentage: 18 means 18 %.
        /// </summary>
        public decimal TauxTVA { get; set; } = 18;

        // ========== PROPRIÉTÉS CALCULÉES ==========
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public decimal TotalHT => QuantiteCommandee * CoutUnitaireHT;
        
        /// <summary>
        /// TotalHT is ordered quantity times unit cost, with no rounding: 5 × 2000 = 10000. At 18 %
        /// this gives a TVA of 1800, and TotalTTC is 11800.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public decimal TotalTVA => TotalHT * (TauxTVA / 100);
        
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public decimal TotalTTC => TotalHT + TotalTVA;

        // ✅ AJOUT D'ALIAS pour compatibilité avec le code existant (ViewModels/Services)
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public decimal Quantite 
        { 
            get => QuantiteCommandee; 
            set => QuantiteCommandee = value; 
        }
        
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public decimal PrixAchatUnitaire 
        { 
            get => CoutUnitaireHT; 
            set => CoutUnitaireHT = value; 
        }

        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public decimal TotalLigne => TotalTTC; // Alias pour compatibilité

        // ✅ Conversion entreprise ↔ catalogue (facteur propagé depuis le produit)
        public string? UniteAchat { get; set; }
        /// <summary>
        /// A factor of 1 means no conversion, and HasConversion stays false.
        /// </summary>
        public decimal FacteurConversion { get; set; } = 1;

        /// <summary>
        /// Both a unit name and a factor above 1 are needed. This also guarantees that
        /// ConversionDisplay never divides by zero. QuantiteCommandee is in stock units: 60 with a
        /// factor of 12 displays "5 Carton × 12 = 60", and 30 displays 2.5 cartons.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public bool HasConversion => !string.IsNullOrWhiteSpace(UniteAchat) && FacteurConversion > 1;

        /// <summary>Ex. "5 Carton(s) × 12 = 60". Vide si pas de conversion.</summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public string ConversionDisplay => HasConversion
            ? $"{QuantiteCommandee / FacteurConversion:0.###} {UniteAchat} × {FacteurConversion:0.###} = {Mon_Gestionnaire_Pro.Common.Qty.Format(QuantiteCommandee)}"
            : string.Empty;
    }

    public class PurchaseReception
    {
        public int Id { get; set; }
        public int PurchaseOrderId { get; set; }
        public PurchaseOrder? PurchaseOrder { get; set; }
        public DateTime DateReception { get; set; } = DateTime.Now;

        // ✅ AJOUTÉ : Utilisateur qui a effectué la réception
        public int? UserId { get; set; }
        public User? User { get; set; }

        // ✅ AJOUTÉ : Notes sur la réception
        public string? Notes { get; set; }

        // ✅ AJOUTÉ : Propriétés calculées pour compatibilité
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public string FormattedDate => DateReception.ToString("dd/MM/yyyy HH:mm");
        
        /// <summary>
        /// Sums the quantities of this reception's lines only, not those of the whole order.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public decimal TotalArticlesRecus => Lines?.Sum(l => l.Quantite) ?? 0;

        public ICollection<PurchaseReceptionLine> Lines { get; set; } = new List<PurchaseReceptionLine>();

        // Facture fournisseur capturée à la réception — nullable si non saisie.
        public string? NumeroFactureFournisseur { get; set; }
        /// <summary>
        /// The invoice amount is entered on its own and is not derived from TotalTTC.
        /// </summary>
        public decimal? MontantFactureFournisseur { get; set; }
        public ICollection<PurchaseReceptionFee> Fees { get; set; } = new List<PurchaseReceptionFee>();

        // Coûts d'achat HT + TVA de la marchandise. Les frais d'approche
        // sont dans PurchaseReceptionFee et ne sont pas repris ici.
        public decimal TotalHT { get; set; }
        /// <summary>
        /// Like TotalHT and TotalTTC, a stored value with no calculation in this class.
        /// </summary>
        public decimal TotalTVA { get; set; }
        public decimal TotalTTC { get; set; }

        // Échéance du crédit fournisseur.
        public DateTime DateEcheance { get; set; } = DateTime.Now;
    }

    public class PurchaseReceptionLine
    {
        public int Id { get; set; }
        public int ReceptionId { get; set; }
        public PurchaseReception? Reception { get; set; }
        public int PurchaseLineId { get; set; }
        public PurchaseLine? PurchaseLine { get; set; }
        /// <summary>
        /// The quantity received on PurchaseLineId in this reception, one of possibly several
        /// receptions for that order line.
        /// </summary>
        [Mon_Gestionnaire_Pro.Common.QuantityColumn] public decimal Quantite { get; set; }

        // Frais d'approche imputés à cette ligne de marchandise (0 si aucune
        // ventilation n'a été appliquée).
        public decimal FraisApprocheHT { get; set; }
    }

    /// <summary>
    /// Registre des natures de frais d'approche d'une réception.
    /// </summary>
    public static class ReceptionFeeNature
    {
        /// <summary>
        /// These values are persisted in PurchaseReceptionFee.Nature, so changing one leaves
        /// existing rows with a value that Label maps to "Autres frais".
        /// </summary>
        public const string Transport = "Transport";
        public const string Douane = "Douane";
        public const string Transit = "Transit";
        public const string Assurance = "Assurance";
        public const string Manutention = "Manutention";
        public const string Autre = "Autre";

        /// <summary>
        /// Lists the six natures in the order shown, Autre last.
        /// </summary>
        public static readonly string[] All =
            { Transport, Douane, Transit, Assurance, Manutention, Autre };

        /// <summary>
        /// Libellé d'affichage — distinct de la valeur persistée.
        /// </summary>
        public static string Label(string nature) => nature switch
        {
            Douane => "Droits de douane",
            Transit => "Transit et dédouanement",
            Manutention => Manutention,
            Assurance => Assurance,
            Transport => Transport,
            _ => "Autres frais",
        };
    }

    /// <summary>
    /// Frais d'approche déclarés à l'arrivée de la marchandise.
    /// </summary>
    public class PurchaseReceptionFee
    {
        public int Id { get; set; }
        public int ReceptionId { get; set; }
        public PurchaseReception? Reception { get; set; }

        public string? Libelle { get; set; }

        // Valeur persistée — l'affichage passe par Label(), pas directement par cette valeur.
        public string Nature { get; set; } = ReceptionFeeNature.Transport;

        // Tiers qui perçoit le frais. Peut être NULL (frais saisi comme simple texte).
        public int? SupplierId { get; set; }
        public Supplier? Supplier { get; set; }

        public string? NumeroPiece { get; set; }

        public decimal MontantHT { get; set; }
        public decimal MontantTVA { get; set; }
        /// <summary>
        /// Stored separately from MontantHT and MontantTVA. Nothing here checks that the three add
        /// up.
        /// </summary>
        public decimal MontantTTC { get; set; }

        public DateTime? DateEcheance { get; set; }

        /// <summary>Frais portant une TVA récupérable (montant de TVA non nul).</summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public bool IsTvaDeductible => MontantTVA > 0;

        /// <summary>
        /// Label maps Douane and Transit to longer texts and keeps Transport, Assurance and
        /// Manutention unchanged. Autre and any unrecognised value display as "Autres frais".
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public string NatureLabel => ReceptionFeeNature.Label(Nature);

        /// <summary>
        /// For example, Nature "Douane" with Libelle "Port" gives "Droits de douane — Port".
        /// Without a label, only the nature label is shown.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public string Description => !string.IsNullOrWhiteSpace(Libelle)
            ? NatureLabel + " — " + Libelle
            : NatureLabel;
    }
}
