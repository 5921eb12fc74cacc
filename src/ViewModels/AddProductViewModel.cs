using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Catalog;
using System.Collections.ObjectModel;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    /// <summary>
    /// ViewModel de la modale article : registre des erreurs structuré (« le prix de vente
    /// est obligatoire » sans jamais nommer la propriété), validation des champs techniques
    /// (TVA, conversion, conditionnement, stock initial)…
    /// </summary>
    public partial class AddProductViewModel : ViewModelBase
    {
        private readonly Func<AppDbContext> _newContext;
        private readonly User? _user;
        private int? _editingId;
        private Product? _original;
        private bool _isInitialized;
        /// <summary>
        /// Set while one price field writes the other, so the change handler of the field being
        /// written does not recompute the first one and loop.
        /// </summary>
        private bool _syncingPrices;          // verrou anti-boucle HT↔TTC
        private bool _lastEditedHt;           // dernière zone de prix touchée
        /// <summary>
        /// Tells a reference written by the code apart from one typed by the user. Only a user edit
        /// should clear _referenceIsAuto.
        /// </summary>
        private bool _settingReference;      // programmatic vs user edit detection
        private bool _referenceIsAuto = true; // reference currently holds an auto value
        private bool _savedAny;          // sortie après un enregistrement effectif
        private List<ProductUnit> _loadedUnits = new();
        private List<CategoryOption> _allCategories = new();
        /// <summary>
        /// The item's current unit is shown even though the catalog no longer lists it. While this
        /// is set, the unit can be changed despite stock movements, so the item can be moved onto a
        /// listed unit.
        /// </summary>
        private bool _existingUnitMissingFromCatalog; // we display (and keep) the item's current unit

        public AddProductViewModel(Product? product = null, Func<AppDbContext>? contextFactory = null, User? currentUser = null)
        {
            // With no factory given, each call opens a new default AppDbContext. Callers can pass
            // their own factory for another database.
            _newContext = contextFactory ?? (() => new AppDbContext());
            _user = currentUser;
            _original = product;
            _editingId = product?.Id;

            // Choix : constantes + libellés ; le catalogue peut nommer d'autres types.
            foreach (var rate in new[] { 0m, 5.5m, 10m, 18m, 19.25m, 20m })
                TvaRates.Add(rate);
            foreach (var v in ProductItemType.All)
                ItemTypes.Add(new(v, ProductItemType.Label(v)));
            // The stored values are the short labels "Actif" and "Archivé". The longer texts are
            // only for display.
            StatusOptions.Add(new("Actif", "Actif (proposé à la saisie)"));
            StatusOptions.Add(new("Archivé", "Archivé (masqué, conservé dans l'historique)"));

            // The constructor fills both lists before these lines, so index 0 always exists. The
            // ItemType property depends on this, because it dereferences the selection without a
            // null check.
            _selectedItemType = ItemTypes[0];
            _selectedStatus = StatusOptions[0];
        }

        /// <summary>
        /// A user passed to the constructor takes priority over the session user. Rights are
        /// checked again on every read, never stored.
        /// </summary>
        private User? CurrentUser => _user ?? CurrentSession.CurrentUser;

        #region Valeurs d'entrée

        [ObservableProperty] private string _name = string.Empty;
        [ObservableProperty] private string _reference = string.Empty;
        [ObservableProperty] private string _codeBarre = string.Empty;
        [ObservableProperty] private string _marque = string.Empty;
        [ObservableProperty] private string _emplacement = string.Empty;
        [ObservableProperty] private string _description = string.Empty;
        [ObservableProperty] private string? _imagePath;

        // Métadonnées (affichées dans TracabiliteText en édition).
        [ObservableProperty] private DateTime _dateCreation = DateTime.Now;
        [ObservableProperty] private DateTime _dateModification = DateTime.Now;
        [ObservableProperty] private decimal _tauxTva = 18m;
        [ObservableProperty] private int _dureeGarantieMois = 12;
        [ObservableProperty] private string _uniteMesure = "Unité";
        /// <summary>
        /// Starts on the "(aucune)" placeholder rather than an empty string. HasPurchaseUnit treats
        /// both as meaning no purchase unit.
        /// </summary>
        [ObservableProperty] private string _uniteAchat = NoPurchaseUnit;
        /// <summary>
        /// Number of article units in one purchase unit. Example: a carton of 24 bottles has a
        /// factor of 24, and stock is always kept in the article unit.
        /// </summary>
        [ObservableProperty] private decimal _facteurConversion = 1m;
        [ObservableProperty] private bool _canBeSold = true;
        [ObservableProperty] private bool _canBePurchased = true;
        [ObservableProperty] private string _categorySearch = string.Empty;

        public ObservableCollection<CategoryOption> FilteredCategories { get; } = new();
        public ObservableCollection<string> Units { get; } = new();

        /// <summary>Décimales de quantité de l'unité de l'article (de repli : 0 — pas de fractions — pour un code inconnu).</summary>
        private readonly Dictionary<string, int> _unitDecimals = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Serial-numbered items are always counted in whole units. An unknown or empty unit code
        /// falls back to 0 decimals.
        /// </summary>
        public int QuantityDecimals => TracksSerialNumbers ? 0 : _unitDecimals.GetValueOrDefault(UniteMesure ?? string.Empty, 0);

        // Unités d'achat : inclut « (aucune) » (conditionnement facultatif) + les unités du catalogue.
        public const string NoPurchaseUnit = "(aucune)";
        public ObservableCollection<string> PurchaseUnits { get; } = new();
        [ObservableProperty] private decimal _price;          // prix de vente, TTC
        [ObservableProperty] private decimal _priceHTInput;   // prix de vente, HT
        [ObservableProperty] private decimal _prixAchat;
        [ObservableProperty] private decimal _prixVenteMin;
        public ObservableCollection<decimal> TvaRates { get; } = new();
        [ObservableProperty] private decimal _stockMinimum;
        [ObservableProperty] private decimal _initialStock;
        [ObservableProperty] private decimal _currentStock;
        [ObservableProperty] private bool _tracksSerialNumbers;

        [ObservableProperty] private Supplier? _selectedSupplier;
        public ObservableCollection<Supplier> Suppliers { get; } = new();
        [ObservableProperty] private ChoiceOption? _selectedItemType;
        public ObservableCollection<ChoiceOption> ItemTypes { get; } = new();
        [ObservableProperty] private ChoiceOption? _selectedStatus;
        public ObservableCollection<ChoiceOption> StatusOptions { get; } = new();
        [ObservableProperty] private CategoryOption? _selectedCategory;

        #endregion

        #region État

        [ObservableProperty] private string _errorMessage = string.Empty;
        [ObservableProperty] private string _successMessage = string.Empty;
        [ObservableProperty] private string _sameNameWarning = string.Empty;
        [ObservableProperty] private string _referenceHint = string.Empty;
        [ObservableProperty] private ProductLocks _locks = new();
        [ObservableProperty] private CatalogSettings _catalogSettings = new();
        [ObservableProperty] private bool _isLoaded;
        [ObservableProperty] private bool _isBusy;
        /// <summary>
        /// The key is either a property name or a logical field name ("Category", "ItemType",
        /// "Unit", "PurchaseUnit"). It must match exactly what the *Error properties below look up.
        /// </summary>
        [ObservableProperty] private Dictionary<string, string> _errors = new();

        // Affichage des groupes d'options liés l'un par-dessus l'autre. Deux
        // collections distinctes (liés / disponibles) gardent le balisage
        // simple — aucun état d'appartenance sur le modèle partagé du catalogue.
        public ObservableCollection<OptionGroup> LinkedOptionGroups { get; } = new();
        public ObservableCollection<OptionGroup> AvailableOptionGroups { get; } = new();
        [ObservableProperty] private OptionGroup? _groupToAdd;
        [ObservableProperty] private OptionGroup? _selectedLinkedGroup;
        [ObservableProperty] private bool _isVariantsExpanded;
        [ObservableProperty] private bool _isDescriptionExpanded;

        public ObservableCollection<ComponentRow> ComponentRows { get; } = new();
        private List<IngredientOption> _ingredients = new();

        /// <summary>L'article est suivi par lots.</summary>
        [ObservableProperty] private bool _tracksLots;
        /// <summary>Date d'expiration du lot d'ouverture (stock initial d'un article à lots).</summary>
        [ObservableProperty] private DateTimeOffset? _initialLotExpiration;
        /// <summary>Date inconnue : le lot d'ouverture est enregistré sans date.</summary>
        [ObservableProperty] private bool _initialLotDateUnknown;
        [ObservableProperty] private string _initialLotNumero = string.Empty;
        [ObservableProperty] private string _expiryAlertDaysText = string.Empty;
        private bool _originalTracksLots;
        /// <summary>
        /// Null when no opening lots are planned. The keys are variant ids or other int
        /// identifiers; their meaning is set where this dictionary is filled.
        /// </summary>
        private Dictionary<int, List<LotPick>>? _openingLots; // lots à créer au stock initial d'un article à lots

        /// <summary>Message d'aide des options : état courant + portée (appliquer/récupérer la catégorie).</summary>
        [ObservableProperty] private string _optionsMessage = string.Empty;

        /// <summary>
        /// Remembers whether the item started with options or components, so the form can tell
        /// removing them apart from never having had any.
        /// </summary>
        private bool _hadOptionsOrComponents;

        #region Variantes (déclinaisons)

        /// <summary>Attributs actifs du catalogue tels que l'article les a actifs (ex. Taille, Couleur).</summary>
        public ObservableCollection<AttributeChoice> AvailableAttributes { get; } = new();
        public ObservableCollection<VariantRow> VariantRows { get; } = new();

        [ObservableProperty] private bool _hasVariants;
        // Attributs cochés, dans l'ordre d'ajout (la matrice suit cet ordre : Taille puis Couleur → T-Rouge, T-Bleu…).
        private readonly List<AttributeChoice> _selectedOrder = new();
        [ObservableProperty] private string _variantsMessage = string.Empty;
        [ObservableProperty] private decimal _bulkPrice;   // prix TTC à appliquer à toutes les variantes
        [ObservableProperty] private decimal _bulkCost;    // prix d'achat HT à appliquer à toutes les variantes
        private bool _originalHasVariants;
        private int? _defaultVariantId;                   // la variante marquée par défaut en base
        /// <summary>
        /// These original variants have already been sold, ordered or put in stock. They are kept
        /// apart so they are not handled like unused variants.
        /// </summary>
        private HashSet<int> _usedVariantIds = new();     // variantes d'origine déjà vendues/commandées/en stock
        #endregion

        #endregion

        #region Propriétés calculées

        /// <summary>Bouton des catégories : le chemin complet, ou l'invite.</summary>
        public string CategoryButtonText => SelectedCategory?.FullName ?? "Choisir une catégorie…";

        [RelayCommand]
        private void ToggleVariantsExpanded() => IsVariantsExpanded = !IsVariantsExpanded;

        [RelayCommand]
        private void ToggleDescriptionExpanded() => IsDescriptionExpanded = !IsDescriptionExpanded;

        public string NameError => Error(nameof(Name));
        public string ReferenceError => Error(nameof(Reference));
        public string CodeBarreError => Error(nameof(CodeBarre));
        public string CategoryError => Error("Category");
        public string ItemTypeError => Error("ItemType");
        public string PriceError => Error(nameof(Price));
        public string PrixAchatError => Error(nameof(PrixAchat));
        public string PrixVenteMinError => Error(nameof(PrixVenteMin));
        public string TauxTvaError => Error(nameof(TauxTva));
        public string UnitError => Error("Unit");
        public string PurchaseUnitError => Error("PurchaseUnit");
        public string StockMinimumError => Error(nameof(StockMinimum));
        public string InitialStockError => Error(nameof(InitialStock));
        public string SerialError => Error(nameof(TracksSerialNumbers));

        /// <summary>
        /// A missing key means no error. An empty string hides the message in the view.
        /// </summary>
        private string Error(string key)
            => Errors.TryGetValue(key, out var message) ? message : string.Empty;

        public bool IsEditing => _editingId != null;
        public bool IsCreating => _editingId == null;

        // La modale s'ouvre aussi en consultation : pas de CanEdit → aucun champ
        // modifiable, pas d'enregistrement possible.
        public bool CanEdit => ProductService.CanEdit(CurrentUser);
        public bool IsReadOnly => !CanEdit;
        public string WindowTitle => IsEditing ? "Modifier l'article" : "Nouvel article";
        public string WindowSubtitle => IsEditing
            ? $"Modification de « {_original?.Name} »."
            : "Renseignez les caractéristiques de l'article. Les champs marqués * sont obligatoires.";
        /// <summary>
        /// Public setter so the window can set it too. Closing is expected to go through the
        /// discard confirmation while this is true.
        /// </summary>
        public bool HasUnsavedChanges { get; set; }

        /// <summary>Type d'article (ProductItemType). Lecture seule côté modale en édition si l'article a eu des mouvements.</summary>
        public string ItemType => SelectedItemType!.Value;

        /// <summary>L'article est un bien stocké (affiche les champs stock).</summary>
        public bool IsStocked => ProductItemType.IsStocked(ItemType);

        /// <summary>Le type est modifiable (jamais pour un produit avec mouvements de stock).</summary>
        public bool IsTypeEditable => CanEdit && !Locks.HasMovements;

        /// <summary>L'unité est modifiable (refusée si l'article a des mouvements, sauf si son unité est absente du catalogue).</summary>
        public bool IsUnitEditable => CanEdit && (!Locks.HasMovements || _existingUnitMissingFromCatalog);

        /// <summary>La référence est modifiable (jamais si l'article a des mouvements).</summary>
        public bool IsReferenceEditable => CanEdit && !Locks.HasMovements;

        /// <summary>Le mode n° de série est basculable (jamais si l'article a des mouvements, ni hors stocké).</summary>
        public bool IsSerialEditable => CanEdit && !Locks.HasMovements && IsStocked;

        /// <summary>Le coût est modifiable (jamais si l'article a déjà des mouvements de stock).</summary>
        public bool IsCostEditable => CanEdit && !Locks.HasMovements;
        public bool IsCostLocked => !IsCostEditable;
        /// <summary>Bandeau « article utilisé » (en édition uniquement).</summary>
        public bool HasLockReason => IsEditing && Locks.HasMovements;
        public string LockReason => Locks.Reason;

        /// <summary>Champs de stock initial (création d'article stocké).</summary>
        public bool ShowInitialStock => IsCreating && IsStocked && !HasVariants;

        /// <summary>Quantité initiale désactivée en mode série (les n° seront saisis ensuite).</summary>
        public bool IsInitialStockEnabled => CanEdit && !TracksSerialNumbers;

        public string InitialStockHint => TracksSerialNumbers
            ? "Les numéros de série s'ajoutent ensuite par « Entrée de stock »."
            : "Crée un mouvement « Stock initial » daté d'aujourd'hui. Le prix d'achat est alors obligatoire.";

        /// <summary>En édition : stock actuel (info).</summary>
        public bool ShowCurrentStock => IsEditing && IsStocked;

        /// <summary>Stock actuel formaté.</summary>
        public string CurrentStockText
        {
            get
            {
                if (!_originalHasVariants)
                {
                    if (!TracksSerialNumbers) return Qty.Format(CurrentStock) + " " + UniteMesure;
                    return Qty.Format(CurrentStock) + " " + UniteMesure + " (numéros de série en stock)";
                }

                // With variants, the value is the total stock times this item's own purchase
                // price, rounded to whole currency units. Each variant's own cost is not used.
                var valeur = Math.Round(CurrentStock * PrixAchat);
                return $"{Qty.Format(CurrentStock)} {UniteMesure} au total (somme des variantes) • valeur {AmountTextBox.Format(valeur, 0)} {AppConfig.Currency}";
            }
        }

        /// <summary>Visibilité des groupes de champs optionnels (paramétrage du catalogue).</summary>
        public bool ShowMarque => CatalogSettings.IsVisible("Marque");
        public bool ShowGarantie => CatalogSettings.IsVisible("Garantie");
        /// <summary>
        /// Location and serial numbers only make sense for stocked goods, so the catalog setting
        /// alone cannot show them.
        /// </summary>
        public bool ShowEmplacement => IsStocked && CatalogSettings.IsVisible("Emplacement");
        public bool ShowSerial => IsStocked && CatalogSettings.IsVisible("NumerosSerie");
        public bool ShowSupplier => CatalogSettings.IsVisible("Fournisseur");
        public bool ShowCodeBarre => CatalogSettings.IsVisible("CodeBarre");

        // Bi-directionnel HT/TTC. La TVA est un TAUX personnalisable (pas une liste fermée) :
        // l'utilisateur peut saisir n'importe quel taux.
        public decimal PriceHT => TauxTva > 0 ? Math.Round(Price / (1m + TauxTva / 100m), 2) : Price;
        /// <summary>
        /// Taken from the rounded HT price, so HT plus VAT always adds back to the exact TTC price.
        /// Example: 11800 − 10000 = 1800.
        /// </summary>
        public decimal MontantTva => Price - PriceHT;

        public decimal MargeMontant => PriceHT - PrixAchat;
        /// <summary>
        /// Margin as a share of the HT sale price, not of cost. Example: HT 10000, cost 7000 gives
        /// 30 %. A zero or negative HT price returns 0 instead of dividing by zero.
        /// </summary>
        public decimal TauxMarge => PriceHT > 0 ? (PriceHT - PrixAchat) / PriceHT * 100 : 0;

        /// <summary>
        /// Warns only when both prices are filled in. A missing cost (0) would otherwise show every
        /// item as sold at a profit, and a missing price would show it as sold at a loss.
        /// </summary>
        public bool IsVenteAPerte => Price > 0 && PrixAchat > 0 && MargeMontant < 0;
        public bool HasMargeCalculable => Price > 0 && PrixAchat > 0;
        public string MargeText => HasMargeCalculable
            ? $"Marge : {AmountTextBox.Format(Math.Round(MargeMontant), 0)} {AppConfig.Currency} HT ({TauxMarge:F1} %)"
            : "Marge : saisissez le prix d'achat et le prix de vente";

        public string VenteAPerteAlertText => IsVenteAPerte
            ? $"Attention : le prix de vente HT ({AmountTextBox.Format(Math.Round(PriceHT), 0)}) est inférieur au coût ({AmountTextBox.Format(PrixAchat, 0)}). L'enregistrement reste possible."
            : string.Empty;

        public string TvaText => "TVA : " + AmountTextBox.Format(Math.Round(MontantTva), 0) + " " + AppConfig.Currency;

        /// <summary>
        /// An empty or whitespace purchase unit counts the same as the "(aucune)" placeholder.
        /// </summary>
        public bool HasPurchaseUnit => !string.IsNullOrWhiteSpace(UniteAchat) && UniteAchat != NoPurchaseUnit;

        /// <summary>Texte d'aide du conditionnement (conversion unité d'achat → unité article).</summary>
        public string ConversionText => HasPurchaseUnit
            ? $"1 {UniteAchat} = {AmountTextBox.Format(FacteurConversion, 0)} {UniteMesure}. Le stock et le PUMP restent tenus en « {UniteMesure} » ; l'écran Achats convertit."
            : "Facultatif : unité de commande au fournisseur (ex. carton de 24 bouteilles).";

        /// <summary>Miniature : affichée seulement si le fichier existe encore (sinon bouton « Ajouter »).</summary>
        public bool HasImage => ProductImageService.Exists(ImagePath);
        public bool HasNoImage => !HasImage;

        public bool CanCreateCategory => CatalogService.CanManage(CurrentUser);

        /// <summary>Pied de fenêtre : traçabilité (création/modification) ou mode de saisie rapide.</summary>
        public string TracabiliteText => IsEditing
            ? $"Créé le {DateCreation:dd/MM/yyyy à HH:mm} • Dernière modification : {DateModification:dd/MM/yyyy à HH:mm}"
            : "Nouvel article • Raccourcis : Ctrl+S enregistrer, Échap fermer";

        #endregion

        #region Événements et délégués

        /// <summary>
        /// The argument tells the window how the dialog is closing, for example after an actual
        /// save (see _savedAny).
        /// </summary>
        public event Action<bool>? RequestClose;
        /// <summary>La fenêtre choisit le fichier image → on répond le chemin source.</summary>
        public event Func<Task<string?>>? RequestPickImage;
        /// <summary>L'utilisateur confirme l'abandon de la saisie.</summary>
        public event Func<Task<bool>>? RequestConfirmDiscard;
        /// <summary>La fenêtre recentre le curseur sur un champ.</summary>
        public event Action<string>? RequestFocusField;
        /// <summary>Création inline d'une catégorie : renvoie l'id créé, ou null (annulé).</summary>
        public Func<Task<int?>>? CreateCategoryAsync { get; set; }
        /// <summary>Fiche de stock d'un article : la fenêtre l'ouvre sans réentrer dans le catalogue.</summary>
        public Func<int, Task>? ShowStockCardAsync { get; set; }

        #endregion
    }
}
