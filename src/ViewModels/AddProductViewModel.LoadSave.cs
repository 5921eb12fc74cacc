/*
 * Fills the product form from a fresh database context, turns its fields back into a ProductInput
 * for saving, and runs the form's commands. LoadAsync fills the pick lists first: categories,
 * units, purchase units and suppliers. It then either refills every field from a re-read copy of
 * the product being edited, or resets the form and proposes a reference for a new one. While
 * fields are set programmatically, _isInitialized stays false, so MarkDirty does not raise
 * HasUnsavedChanges. SaveCoreAsync builds the input, hands it to ProductService and then either
 * closes the window or resets the form for the next product. Validation failures are mapped to
 * per-field Errors.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Catalog;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    /// <summary>
    /// Création et modification d'un article : un seul formulaire sert aux deux cas.
    /// </summary>
    public partial class AddProductViewModel : ViewModelBase
    {
        /// <summary>Charge les choix (catégories, unités, fournisseurs) et, en modification, la fiche à modifier.</summary>
        public async Task LoadAsync()
        {
            // Loading runs only once per instance; a second call does nothing even if the data has
            // changed since.
            if (IsLoaded) return;
            // The context is created here and disposed in the finally block, so every helper
            // called below receives it and must not dispose it.
            var db = _newContext();
            try
            {
                // Settings are loaded before anything reads CatalogSettings.IsVisible, such as
                // ResetForNew's default warranty and the lot visibility properties.
                CatalogSettings = CatalogSettings.Load(db);
                await LoadCategoriesAsync(db);

                // Unités du catalogue et leur nombre de décimales.
                var units = await CatalogService.GetUnitsAsync(db);
                // Kept so that Fill can resolve a product's stored unit names against the catalog
                // rather than against the display strings.
                _loadedUnits = units;
                Units.Clear();
                PurchaseUnits.Clear();
                // The no-purchase-unit entry is always first in PurchaseUnits, ahead of the
                // catalog units.
                PurchaseUnits.Add(NoPurchaseUnit);
                _unitDecimals.Clear();
                foreach (var u in units)
                {
                    // Decimal places per unit name are capped to 0..3 and forced to 0 when the
                    // unit disallows decimals: Decimals 5 gives 3, Decimals -1 gives 0.
                    _unitDecimals[u.Name] = u.AllowsDecimals ? Math.Clamp(u.Decimals, 0, 3) : 0;
                    Units.Add(u.Name);
                    PurchaseUnits.Add(u.Name);
                }

                Suppliers.Clear();
                // Only suppliers that are neither flagged archived nor carry the "Archivé" status
                // are offered, sorted by name.
                foreach (var s in await db.Suppliers.AsNoTracking()
                    .Where(s => !s.IsArchived && s.Statut != "Archivé").OrderBy(s => s.Name).ToListAsync())
                    Suppliers.Add(s);

                // A non-null _original is what marks edit mode here; when the database no longer
                // has the row, the copy already held is used instead.
                if (_original != null)
                {
                    // La fiche est relue fraîche avant le remplissage.
                    var product = await db.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Id == _original.Id) ?? _original;
                    _original = product;
                    // Locks must be set before Fill, because Fill's ReferenceHint reads
                    // Locks.HasMovements.
                    Locks = await ProductService.GetLocksAsync(db, product.Id);
                    // Pour un article sérialisé, le stock est le compte des numéros de série en stock.
                    if (product.TracksSerialNumbers)
                        product.Quantity = await db.SerialNumbers.CountAsync(s => s.ProductId == product.Id && s.Statut == "En stock");
                    // Fournisseur archivé de la fiche : ajouté à la liste pour ne pas le perdre.
                    if (product.SupplierId is { } supplierId
                        && Suppliers.All(s => s.Id != supplierId)
                        && await db.Suppliers.AsNoTracking().FirstOrDefaultAsync(s => s.Id == supplierId) is { } supplier)
                        Suppliers.Add(supplier);
                    // Fill runs after the supplier list is complete, so the product's own supplier
                    // can be selected even if it is archived.
                    Fill(product);
                    await LoadVariantsAsync(db, product);
                    await LoadOptionsAsync(db, product);
                    LoadLots(product);
                }
                else
                {
                    // keepContext false also resets the type, units, supplier, category and VAT
                    // rate to their opening defaults.
                    ResetForNew(keepContext: false);
                    // Passing db lets the reference proposal reuse this context instead of opening
                    // another one.
                    await RefreshReferenceProposalAsync(db);
                    await LoadVariantsAsync(db);
                    await LoadOptionsAsync(db);
                    LoadLots(null);
                }

                // Each unit is blanked and then set back, so every assignment is a real change
                // that reaches whatever reacts to UniteMesure and UniteAchat, now with the unit
                // lists complete. Because _isInitialized is false, the round trip does not count
                // as an edit.
                _isInitialized = false;
                var savedUnit = UniteMesure;
                var savedPurchase = UniteAchat;
                UniteMesure = string.Empty;
                UniteAchat = string.Empty;
                UniteMesure = savedUnit;
                UniteAchat = savedPurchase;
                IsLoaded = true;
                _isInitialized = true;
                // Cleared after the flags are restored, so nothing raised during loading leaves
                // the form marked as modified.
                HasUnsavedChanges = false;
                NotifyAll();
            }
            finally { await db.DisposeAsync(); }
        }

        /// <summary>
        /// Liste des catégories : toutes les actives (+ l'archivée d'origine d'un article).
        /// </summary>
        private async Task LoadCategoriesAsync(AppDbContext db)
        {
            // Archived categories are read too, because the product being edited may sit in one of
            // them.
            var all = await CatalogService.GetCategoriesAsync(db, includeArchived: true);
            // An archived category is kept only when it is the edited product's category; on a new
            // product _original is null, so all archived ones are dropped.
            _allCategories = all
                .Where(c => !c.IsArchived || c.Id == _original?.CategoryId)
                .Select(c => new CategoryOption
                {
                    Id = c.Id,
                    FullName = c.FullName,
                    Name = c.Name,
                    IsSubCategory = c.IsSubCategory,
                    IsArchived = c.IsArchived,
                    DefaultTvaRate = c.DefaultTvaRate,
                    Prefix = ProductService.PrefixFor(c),
                    SearchKey = ProductCategory.Normalize(c.FullName)
                }).ToList();
            // Rebuilds FilteredCategories with the current search text, so the dropdown reflects
            // the reloaded list.
            ApplyCategoryFilter();
        }

        /// <summary>
        /// Copies a product into the form fields. The caller must fill Units, PurchaseUnits,
        /// Suppliers and _allCategories first, because Fill adds any missing entries and selects
        /// from those lists.
        /// </summary>
        private void Fill(Product product)
        {
            _isInitialized = false; // chargement : pas de recalcul en cascade ni de « modifié »
            Name = product.Name;
            // _settingReference is raised only while the loaded reference is written, the same way
            // the reference proposal writes its value.
            _settingReference = true; Reference = product.Reference; _settingReference = false;
            _referenceIsAuto = false; // une fiche existante garde sa référence
            CodeBarre = product.CodeBarre ?? string.Empty;
            Marque = product.Marque ?? string.Empty;
            Emplacement = product.Emplacement ?? string.Empty;
            Description = product.Description ?? string.Empty;
            IsDescriptionExpanded = !string.IsNullOrWhiteSpace(Description);
            ImagePath = product.ImagePath;
            TauxTva = product.TauxTva;
            // A stored VAT rate that is not among the offered rates is appended, so the combo box
            // can show it.
            if (!TvaRates.Contains(product.TauxTva)) TvaRates.Add(product.TauxTva);
            // Le TTC fait foi, le HT s'en déduit.
            SetPrices(product.Price, null);
            PrixAchat = product.PrixAchat;
            PrixVenteMin = product.PrixVenteMin;
            StockMinimum = product.StockMinimum;
            CurrentStock = product.Quantity;
            TracksSerialNumbers = product.TracksSerialNumbers;
            DureeGarantieMois = product.DureeGarantieMois;
            // Une unité retirée du catalogue reste affichée.
            var unit = string.IsNullOrWhiteSpace(product.UniteMesure) ? "Unité" : product.UniteMesure.Trim();
            var resolved = CatalogService.ResolveUnit(_loadedUnits, unit);
            // Remembers that the stored unit is not in the catalog, so a unit removed from the
            // catalog stays visible.
            _existingUnitMissingFromCatalog = resolved == null;
            var displayedUnit = resolved?.Name ?? unit;
            if (!Units.Contains(displayedUnit)) Units.Add(displayedUnit);
            UniteMesure = displayedUnit;
            var purchaseUnit = string.IsNullOrWhiteSpace(product.UniteAchat) ? null : product.UniteAchat.Trim();
            var displayedPurchase = purchaseUnit == null
                ? null
                : CatalogService.ResolveUnit(_loadedUnits, purchaseUnit)?.Name ?? purchaseUnit;
            // When the product has no purchase unit, the no-purchase-unit entry is selected; an
            // unknown purchase unit is appended to the list, just as the sales unit is.
            var chosenPurchase = displayedPurchase ?? NoPurchaseUnit;
            if (chosenPurchase != NoPurchaseUnit && !PurchaseUnits.Contains(chosenPurchase))
                PurchaseUnits.Add(chosenPurchase);
            UniteAchat = chosenPurchase;
            // A stored factor of zero or less is treated as 1, one purchase unit per sales unit.
            FacteurConversion = product.FacteurConversion <= 0 ? 1m : product.FacteurConversion;
            CanBeSold = product.CanBeSold;
            CanBePurchased = product.CanBePurchased;
            var supplierId = product.SupplierId;
            SelectedSupplier = supplierId is { } sid ? Suppliers.FirstOrDefault(s => s.Id == sid) : null;
            // An unknown stored ItemType falls back to the first type offered.
            SelectedItemType = ItemTypes.FirstOrDefault(t => t.Value == product.ItemType) ?? ItemTypes[0];
            // StatusOptions[1] stands for archived and [0] for active; BuildBaseInput maps back
            // through Value == "Archivé".
            SelectedStatus = product.IsArchived ? StatusOptions[1] : StatusOptions[0];
            // La catégorie d'abord par l'id, repli sur le nom.
            SelectedCategory = _allCategories.FirstOrDefault(c => c.Id == product.CategoryId) ?? FindCategoryByName(product.Categorie);
            DateCreation = product.DateCreation;
            DateModification = product.DateModification;
            // An item with stock movements gets a hint explaining that its reference is frozen.
            ReferenceHint = Locks.HasMovements ? "Figée : l'article a déjà des mouvements." : string.Empty;
            _isInitialized = true;
        }

        /// <summary>
        /// Repli catégorie-nom : clé de recherche, puis nom normalisé, sinon première.
        /// </summary>
        private CategoryOption? FindCategoryByName(string? name)
        {
            // Matching tries the stored full-name search key first, then the short name normalised
            // the same way, and otherwise falls back to the first category even when nothing
            // matches.
            var key = ProductCategory.Normalize(name);
            return _allCategories.FirstOrDefault(c => c.SearchKey == key)
                ?? _allCategories.FirstOrDefault(c => ProductCategory.Normalize(c.Name) == key)
                ?? _allCategories.FirstOrDefault();
        }

        /// <summary>
        /// Clears the form for a new product. keepContext true, used by save-and-new, keeps type,
        /// units, conversion, sale and purchase flags, supplier, category and VAT rate from the
        /// previous entry.
        /// </summary>
        private void ResetForNew(bool keepContext)
        {
            _isInitialized = false;
            _editingId = null;
            _original = null;
            _existingUnitMissingFromCatalog = false;
            // Empty locks mean nothing is frozen for a product that has not been saved yet.
            Locks = new();
            Name = string.Empty;
            CodeBarre = string.Empty;
            Marque = string.Empty;
            Emplacement = string.Empty;
            Description = string.Empty;
            IsVariantsExpanded = false;
            IsDescriptionExpanded = false;
            ImagePath = null;
            // Called before TauxTva may change below, but with zero incl.-VAT the derived
            // excl.-VAT price is 0 at any rate.
            SetPrices(0m, null);
            PrixAchat = 0m;
            PrixVenteMin = 0m;
            StockMinimum = 0m;
            InitialStock = 0m;
            CurrentStock = 0m;
            TracksSerialNumbers = false;
            // The default warranty is 12 months only when the warranty field is visible in catalog
            // settings; otherwise it is 0.
            DureeGarantieMois = CatalogSettings.IsVisible("Garantie") ? 12 : 0;
            SelectedStatus = StatusOptions[0];
            SameNameWarning = string.Empty;
            Errors = new();
            ErrorMessage = string.Empty;
            // A new product starts with an automatic reference, so RefreshReferenceProposalAsync
            // is allowed to write one.
            _referenceIsAuto = true;
            if (!keepContext)
            {
                SelectedItemType = ItemTypes[0];
                // "Unité" is preferred, then the first catalog unit. When the catalog has no
                // units, "Unité" is set even though it is not in the list.
                UniteMesure = Units.Contains("Unité") ? "Unité"
                    : Units.FirstOrDefault() ?? "Unité";
                UniteAchat = NoPurchaseUnit;
                FacteurConversion = 1m;
                CanBeSold = true;
                CanBePurchased = true;
                SelectedSupplier = null;
                // Catégorie d'ouverture : « Général », sinon la première de la liste.
                SelectedCategory = _allCategories.FirstOrDefault(c => c.Name == "Général") ?? _allCategories.FirstOrDefault();
                // Taux d'ouverture : celui de la catégorie, 18 % en repli.
                TauxTva = SelectedCategory?.DefaultTvaRate ?? 18m;
            }
            _isInitialized = true;
        }

        /// <summary>Inscrit la référence automatique dans la zone, sur le préfixe de la catégorie.</summary>
        private async Task RefreshReferenceProposalAsync(AppDbContext? existing = null)
        {
            // Nothing is proposed when editing or after the user has typed a reference, so manual
            // input is never overwritten.
            if (IsEditing || !_referenceIsAuto) return;
            // A context is opened only when the caller did not pass one, and only that owned
            // context is disposed in finally.
            AppDbContext? owned = existing == null ? _newContext() : null;
            try
            {
                // The next reference is peeked, not reserved. Categories without a prefix, or no
                // selection at all, use "ART".
                var proposal = await ProductService.PeekNextReferenceAsync(existing ?? owned!, SelectedCategory?.Prefix ?? "ART");
                _settingReference = true;
                Reference = proposal;
                _settingReference = false;
                _referenceIsAuto = true;
                ReferenceHint = "Proposée automatiquement, attribuée définitivement à l'enregistrement.";
            }
            finally { if (owned != null) await owned.DisposeAsync(); }
        }

        /// <summary>
        /// Raises change notifications for every computed property in one pass, followed by the
        /// price displays. LoadAsync and save-and-new call it after bulk updates.
        /// </summary>
        private void NotifyAll()
        {
            foreach (var p in new[]
            {
                nameof(IsEditing), nameof(IsCreating), nameof(WindowTitle), nameof(WindowSubtitle),
                nameof(IsStocked), nameof(IsTypeEditable), nameof(IsUnitEditable), nameof(IsReferenceEditable),
                nameof(IsSerialEditable), nameof(IsCostEditable), nameof(IsCostLocked), nameof(HasLockReason), nameof(LockReason),
                nameof(ShowInitialStock), nameof(IsInitialStockEnabled), nameof(InitialStockHint),
                nameof(ShowCurrentStock), nameof(CurrentStockText),
                nameof(ShowMarque), nameof(ShowGarantie), nameof(ShowEmplacement),
                nameof(ShowSerial), nameof(ShowSupplier), nameof(ShowCodeBarre), nameof(TracabiliteText),
                nameof(CanEdit), nameof(IsReadOnly),
                nameof(CanCreateCategory), nameof(CategoryButtonText),
                nameof(HasImage), nameof(HasNoImage), nameof(ConversionText), nameof(HasPurchaseUnit)
            }) OnPropertyChanged(p);
            NotifyPrices();
        }

        /// <summary>Les notifications d'affichage des prix.</summary>
        private void NotifyPrices()
        {
            foreach (var p in new[] { nameof(PriceHT), nameof(MontantTva), nameof(MargeMontant), nameof(TauxMarge),
                nameof(IsVenteAPerte), nameof(HasMargeCalculable), nameof(MargeText), nameof(VenteAPerteAlertText), nameof(TvaText) })
                OnPropertyChanged(p);
        }

        /// <summary>
        /// Any edit re-evaluates the opening-lot fields, but it counts as unsaved only once loading
        /// has finished.
        /// </summary>
        private void MarkDirty()
        {
            if (_isInitialized) HasUnsavedChanges = true;
            OnPropertyChanged(nameof(ShowInitialLot));
            OnPropertyChanged(nameof(ShowLotsField));
        }

        /// <summary>
        /// Le TTC et le HT alimentés ensemble, sans déclencher la boucle de recalcul :
        /// <paramref name="ht"/> null = le HT se déduit du TTC au taux courant.
        /// </summary>
        private void SetPrices(decimal ttc, decimal? ht = null)
        {
            // The flag stays set through both assignments and is cleared in finally, so a throwing
            // setter cannot leave price syncing switched off.
            _syncingPrices = true;
            try
            {
                Price = ttc;
                // The excl.-VAT price is rounded to whole units, with halves rounded away from
                // zero: 1000 incl. at 18 % gives 1000 / 1.18 ≈ 847.46, so 847. A zero or negative
                // rate copies the incl.-VAT price.
                PriceHTInput = ht ?? (TauxTva > 0
                    ? Math.Round(ttc / (1 + TauxTva / 100m), 0, MidpointRounding.AwayFromZero)
                    : ttc);
            }
            finally { _syncingPrices = false; }
        }

        /// <summary>Liste déroulante des catégories filtrée par la recherche.</summary>
        private void ApplyCategoryFilter()
        {
            var filter = ProductCategory.Normalize(CategorySearch);
            FilteredCategories.Clear();
            // An empty search lists every category; otherwise the normalised text must appear
            // inside a category's SearchKey.
            foreach (var c in _allCategories.Where(c => filter.Length == 0 || c.SearchKey.Contains(filter)))
                FilteredCategories.Add(c);
            OnPropertyChanged(nameof(HasNoCategoryMatch));
        }

        public bool HasNoCategoryMatch => FilteredCategories.Count == 0;

        [RelayCommand]
        private void SelectCategory(CategoryOption? option)
        {
            // A null option leaves the selection as it is, but the search box is cleared either
            // way.
            if (option != null) SelectedCategory = option;
            CategorySearch = string.Empty;
        }

        /// <summary>« + Nouvelle catégorie » : crée une catégorie puis la sélectionne.</summary>
        [RelayCommand]
        private async Task NewCategoryAsync()
        {
            // Nothing happens without a category-creation callback or permission; a null id from
            // the callback means nothing was created.
            if (CreateCategoryAsync == null || !CanCreateCategory) return;
            var createdId = await CreateCategoryAsync();
            if (createdId == null) return;
            await using var db = _newContext();
            // The list is reloaded so the new category exists in _allCategories before it is
            // selected by id.
            await LoadCategoriesAsync(db);
            CategorySearch = string.Empty;
            SelectedCategory = _allCategories.FirstOrDefault(c => c.Id == createdId);
        }

        [RelayCommand]
        private async Task GenerateReferenceAsync()
        {
            // Regenerating switches the reference back to automatic, which lets
            // RefreshReferenceProposalAsync overwrite a typed value.
            if (!IsReferenceEditable) return;
            _referenceIsAuto = true;
            await RefreshReferenceProposalAsync();
        }

        [RelayCommand]
        private async Task GenerateBarcodeAsync()
        {
            await using var db = _newContext();
            CodeBarre = await ProductService.GenerateInternalBarcodeAsync(db);
        }

        /// <summary>
        /// Avertissement « même nom » : informe sans bloquer l'enregistrement.
        /// </summary>
        public async Task CheckSameNameAsync()
        {
            if (string.IsNullOrWhiteSpace(Name)) return;
            await using var db = _newContext();
            // _editingId is passed so the product being edited can be left out of its own
            // duplicate check; it is null when creating.
            var matches = await ProductService.FindSameNameAsync(db, Name, _editingId);
            // At most three matches are named, with reference and archive state, and saving is
            // still allowed.
            SameNameWarning = matches.Count == 0 ? string.Empty
                : $"Un article de même nom existe déjà : {string.Join(", ", matches.Take(3).Select(p => $"« {p.Name} » ({p.Reference}{(p.IsArchived ? ", archivé" : string.Empty)})"))}. Vous pouvez tout de même enregistrer.";
        }

        // --- Commandes --------------------------------------------------------

        [RelayCommand]
        private async Task PickImageAsync()
        {
            if (RequestPickImage == null || !CanEdit) return;
            var source = await RequestPickImage();
            if (string.IsNullOrWhiteSpace(source)) return;
            // A null result means the file was not accepted as an image; the previous ImagePath is
            // kept.
            var saved = ProductImageService.SaveImage(source);
            if (saved == null)
            {
                ErrorMessage = "Ce fichier n'est pas une image lisible (formats acceptés : PNG, JPG, WEBP, BMP).";
                return;
            }
            ImagePath = saved;
        }

        [RelayCommand]
        private void RemoveImage()
        {
            if (string.IsNullOrWhiteSpace(ImagePath) || !CanEdit) return;
            // The cached image is invalidated while its path is still known, then the path is
            // cleared.
            ProductImageService.Invalidate(ImagePath);
            ImagePath = null;
        }

        /// <summary>Ouvre la fiche de stock de l'article en cours de modification.</summary>
        [RelayCommand]
        private async Task OpenStockCard()
        {
            // Only an already saved product has an id, so the stock card never opens during
            // creation.
            if (_editingId is { } id && ShowStockCardAsync != null) await ShowStockCardAsync(id);
        }

        /// <summary>
        /// The base fields come first, then variants, options and lots are added to the same input
        /// object.
        /// </summary>
        public ProductInput BuildInput()
        {
            var input = BuildBaseInput();
            FillVariantInput(input);
            FillOptionsInput(input);
            FillLotsInput(input);
            return input;
        }

        /// <summary>
        /// The displayed proposal is not sent for an automatic new reference, so Reference stays
        /// null and the save assigns it. Opening stock goes only into a new, stocked product
        /// without serial numbers. Without a purchase unit, the factor becomes 1.
        /// </summary>
        private ProductInput BuildBaseInput() => new()
        {
            Name = Name,
            Reference = IsCreating && _referenceIsAuto ? null : Reference,
            CodeBarre = CodeBarre,
            CategoryId = SelectedCategory?.Id,
            Marque = Marque,
            Emplacement = Emplacement,
            Description = Description,
            ImagePath = ImagePath,
            TauxTva = TauxTva,
            UniteMesure = UniteMesure,
            UniteAchat = HasPurchaseUnit ? UniteAchat : null,
            FacteurConversion = HasPurchaseUnit ? FacteurConversion : 1m,
            Price = Price,
            PrixAchat = PrixAchat,
            PrixVenteMin = PrixVenteMin,
            StockMinimum = StockMinimum,
            InitialStock = IsCreating && IsStocked && !TracksSerialNumbers ? InitialStock : 0m,
            TracksSerialNumbers = IsStocked && TracksSerialNumbers,
            DureeGarantieMois = DureeGarantieMois,
            SupplierId = SelectedSupplier?.Id,
            ItemType = ItemType,
            CanBeSold = CanBeSold,
            CanBePurchased = CanBePurchased,
            IsArchived = SelectedStatus.Value == "Archivé"
        };

        [RelayCommand]
        private Task SaveAsync() => SaveCoreAsync(false);

        [RelayCommand]
        private Task SaveAndNewAsync() => SaveCoreAsync(true);

        /// <summary>Enregistre la fiche ; avec <paramref name="createAnother"/>, vide le formulaire pour l'article suivant.</summary>
        public async Task<Product?> SaveCoreAsync(bool createAnother)
        {
            ErrorMessage = string.Empty;
            SuccessMessage = string.Empty;
            // Re-entry is blocked while a save is running; messages have already been cleared
            // above.
            if (IsBusy) return null;
            var user = CurrentUser;
            if (user == null || !CanEdit)
            {
                ErrorMessage = "Action non autorisée : votre rôle ne vous permet pas de créer ou modifier des articles.";
                return null;
            }
            IsBusy = true;
            try
            {
                await using var db = _newContext();
                // A false result stops the save with no error set here; IsBusy is still reset in
                // finally.
                if (!await PrepareOpeningLotsAsync(db)) return null;
                var input = BuildInput();
                // A non-null _editingId selects update, otherwise create.
                var saved = _editingId is { } id
                    ? await ProductService.UpdateAsync(db, user, id, input)
                    : await ProductService.CreateAsync(db, user, input, null);
                Errors = new();
                HasUnsavedChanges = false;
                _savedAny = true;
                if (createAnother)
                {
                    // Save-and-new keeps the context fields and reloads lists with the same
                    // context, so a new category appears and the next reference starts after the
                    // one just used.
                    ResetForNew(keepContext: true);
                    await LoadCategoriesAsync(db);
                    await RefreshReferenceProposalAsync(db);
                    await LoadVariantsAsync(db);
                    await LoadOptionsAsync(db);
                    LoadLots(null);
                    NotifyAll();
                    // Cleared again because the reloads run after ResetForNew has set
                    // _isInitialized back to true.
                    HasUnsavedChanges = false;
                    SuccessMessage = $"Article « {saved.Name} » enregistré ({saved.Reference}). Saisissez le suivant.";
                    RequestFocusField?.Invoke("Name");
                }
                else
                {
                    RequestClose?.Invoke(true);
                }
                return saved;
            }
            catch (ProductValidationException ex)
            {
                // Errors are copied into a new dictionary, replacing any previous set of field
                // errors.
                Errors = new Dictionary<string, string>(ex.Errors);
                ErrorMessage = ex.Errors.Count == 1
                    ? "La fiche contient une erreur : voir le champ signalé en rouge."
                    : $"La fiche contient {ex.Errors.Count} erreurs : voir les champs signalés en rouge.";
                // Focus goes to the first invalid field when the exception names one.
                if (ex.FirstField != null) RequestFocusField?.Invoke(ex.FirstField);
                return null;
            }
            catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or CatalogException)
            {
                // These exception types carry a message meant for the user and are shown as they
                // are; any other exception is logged and shown with a prefix.
                ErrorMessage = ex.Message;
                return null;
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "AddProductViewModel.Save");
                ErrorMessage = "Erreur lors de l'enregistrement : " + ex.Message;
                return null;
            }
            finally
            {
                IsBusy = false;
            }
        }

        [RelayCommand]
        private async Task CancelAsync()
        {
            // Confirmation is asked only for unsaved edits, and only when a callback exists; a
            // declined confirmation keeps the window open.
            if (HasUnsavedChanges && RequestConfirmDiscard != null && !await RequestConfirmDiscard()) return;
            HasUnsavedChanges = false;
            // _savedAny reports any earlier save-and-new, even if the last form is abandoned.
            RequestClose?.Invoke(_savedAny);
        }

        public bool SavedAny => _savedAny;

        public Func<string, decimal, Task<List<LotPick>>>? AskOpeningLotsAsync { get; set; }

        /// <summary>
        /// The lots field appears for stocked items when lots are enabled in settings or the
        /// product already tracked lots.
        /// </summary>
        public bool ShowLotsField => IsStocked && (CatalogSettings.IsVisible("Lots") || _originalTracksLots);

        /// <summary>
        /// Lot tracking stays editable while creating, when there are no movements, or when the
        /// product did not track lots before.
        /// </summary>
        public bool IsLotsEditable => CanEdit && (!IsEditing || !Locks.HasMovements || !_originalTracksLots);

        /// <summary>
        /// An opening lot is needed only when creating a stocked, lot-tracked product with opening
        /// stock on the item or on any variant row.
        /// </summary>
        public bool ShowInitialLot => TracksLots && IsCreating && IsStocked
            && (InitialStock > 0m || HasVariants && VariantRows.Any(r => r.InitialStock > 0m));

        public bool IsInitialLotDateEditable => !InitialLotDateUnknown;

        public string? LotsError => Error("TracksLots");

        public string LotsHint =>
            $"Lot et date de péremption obligatoires à chaque entrée ; les sorties prennent d'abord le lot qui expire le premier (FEFO). Alerte « bientôt périmé » : {AppConfig.ExpiryAlertDays} jours avant, sauf valeur propre ci-dessous."
            + (IsEditing && !_originalTracksLots && CurrentStock > 0m
                ? $" Activer le suivi demandera de répartir les {Qty.Format(CurrentStock)} {UniteMesure} en stock en lots."
                : string.Empty);

        /// <summary>
        /// Refreshes every lot-related display property at once after a change that affects lot
        /// tracking.
        /// </summary>
        private void NotifyLots()
        {
            foreach (var p in new[] { nameof(ShowLotsField), nameof(IsLotsEditable), nameof(ShowInitialLot),
                nameof(IsInitialLotDateEditable), nameof(LotsError), nameof(LotsHint) })
                OnPropertyChanged(p);
        }
    }
}
