using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Catalog;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    /// <summary>
    /// One VAT row of the summary, holding the total VAT amount collected at a single rate.
    /// </summary>
    public class TvaSummaryItem
    {
        public decimal Taux { get; set; }
        public decimal Montant { get; set; }
        /// <summary>
        /// G29 drops trailing zeros from the decimal, so a rate stored as 18.00 shows as "TVA (18
        /// %)".
        /// </summary>
        public string RateLabel => $"TVA ({Taux:G29} %)";
        public string FormattedMontant => AppConfig.FormatAmount(Montant);
        public string DisplayText => $"{RateLabel} : {FormattedMontant}";
    }

    public partial class SaleCartLineItem : ObservableObject
    {
        /// <summary>
        /// A new line starts at one unit. Create overwrites this with the requested quantity.
        /// </summary>
        [ObservableProperty] private decimal _quantite = 1;
        [ObservableProperty] private decimal _prixUnitaire;
        [ObservableProperty] private string _remiseType = "%";
        [ObservableProperty] private decimal _remiseValue = 0;
        [ObservableProperty] private string _appliedPromoLabel;
        [ObservableProperty] private int _lineIndex = 1;
        private decimal _coutAchatUnitaire;
        private decimal? _tauxTvaOverride;
        public int ProductId { get; set; }
        public Product Product { get; set; }

        /// <summary>Id de la déclinaison vendue (null = produit simple).</summary>
        public int? VariantId { get; set; }
        /// <summary>Stock disponible de la déclinaison — borne haute des boutons +/-.</summary>
        public decimal? VariantStock { get; set; }
        /// <summary>
        /// Stock vendable de la ligne : celui de la déclinaison quand il y en a une, sinon celui du
        /// produit (<see cref="Mon_Gestionnaire_Pro.Models.Product.Quantity"/>).
        /// </summary>
        public decimal AvailableStock
            => VariantStock ?? Product?.Quantity ?? 0m;

        /// <summary>Cette ligne correspond-elle à ce produit/déclinaison et à cette combinaison d'options ?</summary>
        public bool IsFor(int productId, int? variantId, string optionsKey = "")
            => ProductId == productId && VariantId == variantId && OptionsKey == optionsKey;

        /// <summary>Clé d'identité de la combinaison d'options choisie ("ids triés joints par virgule"). Espace
        /// d'identité distinct de VariantId volontairement : le suppl. d'option est figé dans PrixUnitaire à
        /// l'ajout, et IsFor ne sait pas comparer deux jeux d'options — sans cette clé, relancer la même base
        /// avec des options différentes fusionnerait les lignes en silence.</summary>
        public bool HasOptionGroups { get; set; }
        /// <summary>
        /// Recomputed from Options on every read, so the key follows any change to that list. Two
        /// lines with the same choices in a different order get the same key.
        /// </summary>
        public string OptionsKey => KeyOf(Options);
        /// <summary>Clé d'options pour un jeu déjà résolu : ids de choix triés, joints par virgule.</summary>
        public static string KeyOf(System.Collections.Generic.IEnumerable<SaleOptionInput> options)
            => string.Join(",", System.Linq.Enumerable.OrderBy(
                System.Linq.Enumerable.Select(options, o => o.ChoiceId), id => id));

        /// <summary>
        /// Options is never null on a line built by Create, because a null input becomes an empty
        /// list.
        /// </summary>
        public bool HasOptions => Options.Count > 0;
        /// <summary>"Grande · + Bacon (+2 000)" — rappel sous le nom au panier et sur le ticket.
        /// Le suppl. est déjà figé dans PrixUnitaire : le montant cumulé apparaît dans le tarif unitaire.</summary>
        public string OptionsDisplay => string.Join(" · ", System.Linq.Enumerable.Select(Options,
            o => o.Supplement > 0 ? $"+ {o.ChoiceName} (+{o.Supplement:N0})" : o.ChoiceName));
        /// <summary>Suppl. cumulé des options — séparé du tarif de la déclinaison, lue sur les articles
        /// déjà encaissés (PrixUnitaire du snapshot y mélange les deux).</summary>
        public decimal OptionsSupplement => System.Linq.Enumerable.Sum(Options, o => o.Supplement);

        /// <summary>
        /// Builds a line from the product and an optional variant. The option supplements are added
        /// into PrixUnitaire once, at creation.
        /// </summary>
        public static SaleCartLineItem Create(Product product, ProductVariant variant, bool tracksSerialNumbers,
            decimal quantity = 1, List<SaleOptionInput> options = null, bool hasOptionGroups = false)
        {
            // A variant passed for a product without variants is ignored. Name, price, stock,
            // image and cost then come from the product alone.
            var hasVariant = product.HasVariants && variant != null;
            // A null options list becomes an empty one, so Sum, KeyOf and Count never see null.
            var opts = options ?? new List<SaleOptionInput>();
            return new SaleCartLineItem
            {
                ProductId = product.Id,
                Product = product,
                VariantId = hasVariant ? variant.Id : null,
                VariantStock = hasVariant ? variant.Quantity : null,
                ProductName = VariantService.LineName(product, hasVariant ? variant : null),
                Reference = VariantService.LineReference(product, hasVariant ? variant : null) ?? "—",
                TracksSerialNumbers = tracksSerialNumbers,
                ProductIcon = product.ProductIcon,
                // Image de la déclinaison si elle en a une, sinon celle du produit (repli).
                ImagePath = hasVariant && !string.IsNullOrEmpty(variant.ImagePath) ? variant.ImagePath : product.ImagePath,
                // TTC : declinaison > produit, + suppl. des options à l'unité (elles quantifient avec la ligne).
                PrixUnitaire = VariantService.Price(product, hasVariant ? variant : null) + System.Linq.Enumerable.Sum(opts, o => o.Supplement),
                // Coût d'achat de la déclinaison ; sans déclinaison, repli sur le produit via CoutAchatUnitaire.
                CoutAchatUnitaire = hasVariant ? variant.PrixAchat : 0m,
                Quantite = quantity,
                Options = opts,
                HasOptionGroups = hasOptionGroups || opts.Count > 0
            };
        }

        public bool TracksSerialNumbers { get; set; }
        public string ImagePath { get; set; }
        /// <summary>
        /// Checked through ProductImageService on every read, not cached. The result follows the
        /// image's current presence.
        /// </summary>
        public bool HasImage => ProductImageService.Exists(ImagePath);
        public bool HasNoImage => !HasImage;

        /// <summary>
        /// Lines that do not track serials show nothing here, even if SerialNumbers holds entries.
        /// </summary>
        public string SerialNumbersDisplay => TracksSerialNumbers && SerialNumbers.Count > 0
            ? "N° de série : " + string.Join(", ", System.Linq.Enumerable.Select(SerialNumbers, s => s.Numero))
            : string.Empty;

        public bool HasSerialNumbersDisplay => !string.IsNullOrEmpty(SerialNumbersDisplay);

        /// <summary>Décimales de quantité : 0 pour un article suivi par n° de série, sinon celles du produit.</summary>
        public int QuantityDecimals => TracksSerialNumbers ? 0 : (Product?.QuantityDecimals ?? 0);

        /// <summary>Pas minimal (1, 0,1 ou 0,01 derrière la virgule) pour le stepper numérique du ticket.</summary>
        public decimal QuantityMinimum => Qty.Step(QuantityDecimals);

        /// <summary>
        /// Products without decimal quantities go through Qty.Format. A null Product also takes
        /// this path, so Product.FormatQuantity is only reached when the product is present.
        /// </summary>
        public string QuantiteDisplay => Product?.AllowsDecimalQuantity != true ? Qty.Format(Quantite) : Product.FormatQuantity(Quantite);
        public bool HasAppliedPromo => !string.IsNullOrWhiteSpace(AppliedPromoLabel);
        public decimal CoutAchatUnitaire
        {
            // A cost of zero or below counts as unset and falls back to the product's purchase
            // cost. A variant with a true zero cost therefore reports the product's cost.
            get => _coutAchatUnitaire > 0 ? _coutAchatUnitaire : Product?.PrixAchat ?? 0;
            set => _coutAchatUnitaire = value;
        }

        // Taux TVA explicite s'il a été fixé, sinon celui du produit (18 % par défaut).
        public decimal TauxTva
        {
            // An explicitly set rate wins even when it is 0. With no override and no product, the
            // line uses 18 %.
            get => _tauxTvaOverride ?? Product?.TauxTva ?? 18;
            set => _tauxTvaOverride = value;
        }

        // === CALCULS LIGNE (TTC d’abord) ===
        public decimal LineBrutTTC => Quantite * PrixUnitaire;

        public decimal LineRemiseTTC
        {
            get
            {
                // A zero or negative value means no discount for both kinds.
                if (RemiseValue <= 0) return 0;

                if (RemiseType == "%")
                {
                    // The percentage discount is rounded to a whole amount using Math.Round's
                    // default midpoint-to-even rule. For example, 3 × 1 250 = 3 750 at 10 % gives
                    // 375. 5 % of 250 = 12.5 gives 12.
                    return System.Math.Round(LineBrutTTC * (RemiseValue / 100));
                }

                // Any type other than "%" is a fixed amount. It is capped at the gross total, so a
                // 5 000 discount on a 3 000 line gives 3 000.
                return System.Math.Min(LineBrutTTC, RemiseValue);
            }
        }

        /// <summary>
        /// Max keeps the total from going negative, for example when the unit price is negative.
        /// </summary>
        public decimal LineTotalTTC => System.Math.Max(0, LineBrutTTC - LineRemiseTTC);
        // Montants affichés arrondis à l'unité.
        public string FormattedTotalTTC => $"{LineTotalTTC:N0} {AppConfig.Currency}";
        public string FormattedLineTotal => $"{LineTotalTTC:N0}";
        public string FormattedPrixUnitaire => $"{PrixUnitaire:N0}";


        /// <summary>
        /// Part de la remise globale imputée à cette ligne.
        /// </summary>
        public decimal PartRemiseGlobale { get; set; } = 0;

        /// <summary>
        /// Net final réellement dû pour cette ligne (après remise ligne ET remise globale).
        /// Source de vérité pour l'encaissement, la caisse et le reçu.
        /// </summary>
        public decimal NetFinalTTC => System.Math.Max(0, LineTotalTTC - PartRemiseGlobale);

        /// <summary>
        /// Part HT du net final (déduite du TTC au taux de TVA de la ligne).
        /// </summary>
        public decimal NetFinalHT => TauxTva > 0
            ? System.Math.Round(NetFinalTTC / (1 + TauxTva / 100))
            : NetFinalTTC;

        /// <summary>Part TVA du net final.</summary>
        public decimal NetFinalTVA => NetFinalTTC - NetFinalHT;

        /// <summary>
        /// Raised after every recalculation that asks for it, so the owner can refresh cart totals.
        /// </summary>
        public event System.Action LineChanged;
        /// <summary>
        /// Déclenché quand la quantité DIMINUE (clic − sur la grille). oldQuantity/newQuantity permettent à la grille
        /// de ne rendre que la différence au stock. La hausse reste silencieuse.
        /// </summary>
        public event System.Action<SaleCartLineItem, decimal, decimal> QuantityDecreased;

        /// <summary>Recalcul ligne. Appelé depuis les setters (notifyParent=true) ou en boucle group (false).</summary>
        public void NotifyCalculations(bool notifyParent = true)
        {
            // These values are computed properties, so they are raised by hand. Leaving one out
            // here would let the screen keep showing a stale value.
            OnPropertyChanged(nameof(QuantiteDisplay));
            OnPropertyChanged(nameof(LineBrutTTC));
            OnPropertyChanged(nameof(LineRemiseTTC));
            OnPropertyChanged(nameof(LineTotalTTC));
            OnPropertyChanged(nameof(FormattedTotalTTC));
            OnPropertyChanged(nameof(FormattedLineTotal));
            OnPropertyChanged(nameof(FormattedPrixUnitaire));
            OnPropertyChanged(nameof(NetFinalTTC));
            OnPropertyChanged(nameof(NetFinalHT));
            OnPropertyChanged(nameof(NetFinalTVA));
            OnPropertyChanged(nameof(SerialNumbersDisplay));
            OnPropertyChanged(nameof(HasSerialNumbersDisplay));

            // Passing false lets a batch recompute many lines without raising LineChanged once per
            // line.
            if (notifyParent) LineChanged?.Invoke();
        }

        /// <summary>
        /// Quantity, price and both discount fields all change the line totals, so each setter
        /// triggers a recompute.
        /// </summary>
        partial void OnQuantiteChanged(decimal value) => NotifyCalculations(true);

        partial void OnPrixUnitaireChanged(decimal value) => NotifyCalculations(true);

        partial void OnRemiseTypeChanged(string value) => NotifyCalculations(true);

        partial void OnRemiseValueChanged(decimal value) => NotifyCalculations(true);

        /// <summary>
        /// Only the promo flag depends on the label. It does not affect any amounts.
        /// </summary>
        partial void OnAppliedPromoLabelChanged(string value) => OnPropertyChanged(nameof(HasAppliedPromo));

        [RelayCommand]
        private void IncrementQty()
        {
            // Article suivi par n° de série : la quantité suit les numéros sélectionnés, pas le stepper.
            if (TracksSerialNumbers) return;
            // Un article géré en stock ne dépasse pas le stock vendable de la ligne.
            if (Product != null)
            {
                // A product not managed in stock has no upper limit. For example, with 4 in stock
                // the quantity can rise from 3 to 4 but not to 5. With no Product at all, the
                // quantity never moves.
                if (!Product.IsStocked || Quantite + 1 <= AvailableStock) Quantite++;
            }
        }

        [RelayCommand]
        private void DecrementQty()
        {
            // A serial-tracked line ignores the stepper in both directions.
            if (TracksSerialNumbers) return;
            // Sans ce garde, baisser sous 1 ferait disparaître la ligne du panier.
            if (Quantite - 1 > 0)
            {
                // The old quantity is captured before the decrement, so listeners get both values.
                // Going from 3 to 2 sends (3, 2), and the grid returns exactly 1 unit.
                var oldQty = Quantite;
                // The event fires only after Quantite has changed and the totals have been
                // recomputed.
                Quantite--;
                QuantityDecreased?.Invoke(this, oldQty, Quantite);
            }
        }

        /// <summary>Options cochées (suppléments déjà inclus dans PrixUnitaire) — la combinaison est le 3e axe d'identité avec ProductId/VariantId.</summary>
        public List<SaleOptionInput> Options { get; set; } = new();

        public string ProductName { get; set; } = string.Empty;

        public string Reference { get; set; } = string.Empty;

        public string ProductIcon { get; set; } = "PR";

        public List<SerialNumber> SerialNumbers { get; set; } = new();
    }
}
