/*
 * Builds the cash-mode catalog and cart: it loads categories and sellable products, turns
 * search-bar or scanner input into cart lines, and edits or clears the cart, recording sensitive
 * actions as risk events. Catalog loading first fills the set of products that have options, then
 * the promotions and the category tabs, then the filtered product grid, all on one database
 * context. Scanned input tries a variant code, then a product barcode, then an in-stock serial
 * number, then a scale label, and falls back to the text filter. Methods that accept an optional
 * AppDbContext use the caller's context when one is given and dispose only a context they created.
 * Shared state includes _productsWithOptions, CartLines, SelectedCartLine and ActiveSession; every
 * cart change ends with RecalculateTotals.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Catalog;
using Mon_Gestionnaire_Pro.Services.Documents;
using Mon_Gestionnaire_Pro.Services.Pos;
using Mon_Gestionnaire_Pro.Services.Cloud;
using Mon_Gestionnaire_Pro.Services.Scanning;
using Mon_Gestionnaire_Pro.Common;
using Microsoft.EntityFrameworkCore;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    public partial class CashModePOSViewModel : ViewModelBase
    {
        /// <summary>
        /// Sets SelectedCustomer to the stored customer named "Client comptant". If that customer
        /// is missing, or the query throws, an in-memory Customer with that name is used instead,
        /// so SelectedCustomer is never null after this call.
        /// </summary>
        private void LoadDefaultCustomer()
        {
            try
            {
                using var db = new AppDbContext();
                var client = db.Customers.FirstOrDefault(c => c.Nom == "Client comptant");
                if (client == null)
                {
                    // This customer is not added to the context or saved, so it carries no
                    // database-assigned Id.
                    client = new Customer { Nom = "Client comptant" };
                }
                SelectedCustomer = client;
            }
            catch
            {
                SelectedCustomer = new Customer { Nom = "Client comptant" };
            }
        }

        /// <summary>Vérifie si la session de caisse ciblée (terminal en cours) est bien ouverte, et charge le bandeau d'état.</summary>
        public async Task RefreshSessionStateAsync()
        {
            // Asks for the session that matches the target register code and session id; a null
            // result is treated as a closed register.
            var session = await CashRegisterService.GetActiveSessionAsync(_targetRegisterCode, _targetSessionId);
            ActiveSession = session;
            IsCashSessionOpen = session != null;

            if (session != null)
            {
                using var db = new AppDbContext();
                // Drafts and cancelled sales are excluded, so the banner counts only sales with
                // any other status in this session.
                var count = await db.Sales.CountAsync(s => s.CashSessionId == session.Id && s.Statut != "Annulée" && s.Statut != "Brouillon");
                CashSessionStatusText = $"{session.RegisterDisplay} • Ouverte depuis {session.DateOuverture:HH:mm} • {count} vente(s)";
                CashSessionStatusDotColor = "#16A34A";

                // Plafond tiroir : alerte si les espèces du tiroir dépassent le seuil configurable
                if (CashRegisterService.IsDrawerOverLimit(session.Id, out var drawerCash, db))
                {
                    // The drawer check reuses the same context, and the drawer cash amount comes
                    // back through the out parameter.
                    IsDrawerOverLimit = true;
                    // Full figures are shown when no user is logged in, or to admins and
                    // "Comptable" users; any other role sees only the threshold and not the actual
                    // drawer amount.
                    var isResponsible = CurrentSession.CurrentUser == null
                        || CurrentSession.CurrentUser.IsAdmin
                        || CurrentSession.CurrentUser.Role == "Comptable";
                    DrawerLimitBannerText = isResponsible
                        ? $"Plafond tiroir atteint ({AppConfig.FormatAmount(drawerCash)} / seuil {AppConfig.FormatAmount(AppConfig.CashDrawerLimitThreshold)}) — prélèvement vers le coffre conseillé."
                        : "Plafond de sécurité tiroir atteint (" + AppConfig.FormatAmount(AppConfig.CashDrawerLimitThreshold) + ") — prélèvement vers le coffre conseillé.";
                }
                else
                {
                    IsDrawerOverLimit = false;
                    DrawerLimitBannerText = string.Empty;
                }
            }
            else
            {
                CashSessionStatusText = "Caisse fermée — Aucune session active";
                CashSessionStatusDotColor = "#EA580C";
                IsDrawerOverLimit = false;
                DrawerLimitBannerText = string.Empty;
            }
            // These properties are computed from session state, so change notifications are raised
            // by hand after the session fields are updated.
            OnPropertyChanged(nameof(IsSessionStale));
            OnPropertyChanged(nameof(StaleSessionBannerText));
            OnPropertyChanged(nameof(CanValidateSale));
            OnPropertyChanged(nameof(CanPrintReceipt));
            OnPropertyChanged(nameof(CanHoldCart));
            // Runs last. It opens its own context, because the one above was disposed when its
            // block ended.
            await RefreshPendingDraftsCountAsync();
        }
        /// <summary>
        /// Counts every sale whose status is "Brouillon", across all sessions. On an exception the
        /// error is logged and PendingDraftsCount keeps its previous value.
        /// </summary>
        public async Task RefreshPendingDraftsCountAsync(AppDbContext? existingDb = null)
        {
            try
            {
                // ownedDb is null when the caller supplies a context; await using skips a null
                // value, so the caller's context is never disposed here.
                await using var ownedDb = existingDb == null ? new AppDbContext() : null;
                var db = existingDb ?? ownedDb!;
                var count = await db.Sales.CountAsync(s => s.Statut == "Brouillon");
                PendingDraftsCount = count;
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "CashModePOSViewModel.RefreshPendingDraftsCountAsync");
            }
        }

        /// <summary>
        /// The steps share one context in a fixed order: the options set and the promotions are
        /// loaded before the grid is filtered. Any failure is logged, and Categories and
        /// CatalogProducts then keep their previous content.
        /// </summary>
        public async Task LoadCategoriesAndProductsAsync()
        {
            try
            {
                await using var db = new AppDbContext();
                _productsWithOptions = await Services.Catalog.OptionService.ProductsWithOptionsAsync(db);

                // Promotions actives.
                await ReloadActivePromotionsAsync(db);

                // Keeps only the non-empty categories of sellable products, without duplicates and
                // sorted alphabetically, to build the tabs.
                var cats = await Services.Catalog.ProductService.Sellable(db.Products)
                    .Where(p => p.Categorie != null && p.Categorie != "")
                    .Select(p => p.Categorie!)
                    .Distinct()
                    .OrderBy(c => c)
                    .ToListAsync();

                // The current SelectedCategory is passed in, so the tab that was selected stays
                // marked after a reload.
                var tabs = CashCategoryTabItem.Build(cats, SelectedCategory);
                Categories = new ObservableCollection<CashCategoryTabItem>(tabs);
                await FilterProductsAsync(db);
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "CashModePOSViewModel.LoadCategoriesAndProductsAsync");
            }
        }

        /// <summary>
        /// Replaces CatalogProducts with sellable products matching the selected category and
        /// SearchText. The context is disposed in finally only when it was created here.
        /// </summary>
        private async Task FilterProductsAsync(AppDbContext? existingDb = null)
        {
            bool dispose = false;
            var db = existingDb;
            if (db == null)
            {
                db = new AppDbContext();
                dispose = true;
            }

            try
            {
                var query = Services.Catalog.ProductService.Sellable(db.Products.AsNoTracking())
                    .AsQueryable();

                // The "Tous" tab applies no category filter.
                if (SelectedCategory != "Tous")
                {
                    query = query.Where(p => p.Categorie == SelectedCategory);
                }

                // Matching is a case-insensitive substring test on name, reference or barcode. For
                // example, a search of "  ABC " becomes "abc" and matches reference "X-abc-2".
                // Null or whitespace-only input adds no text filter.
                var q = SearchText?.Trim().ToLowerInvariant();
                if (!string.IsNullOrWhiteSpace(q))
                {
                    query = query.Where(p =>
                        p.Name.ToLower().Contains(q) ||
                        (p.Reference != null && p.Reference.ToLower().Contains(q)) ||
                        (p.CodeBarre != null && p.CodeBarre.ToLower().Contains(q)));
                }

                // Results are ordered by name and capped at 100, so a broad search shows only the
                // first 100 names alphabetically.
                var list = await query.OrderBy(p => p.Name).Take(100).ToListAsync();
                CatalogProducts = new ObservableCollection<Product>(list);
            }
            finally
            {
                if (dispose)
                {
                    await db.DisposeAsync();
                }
            }
        }

        /// <summary>
        /// Marks only the tab whose name equals categoryName as selected, then refilters the grid
        /// on a fresh context.
        /// </summary>
        [RelayCommand]
        public async Task SelectCategory(string categoryName)
        {
            RegisterUserActivity();
            SelectedCategory = categoryName;
            foreach (var c in Categories)
            {
                c.IsSelected = c.Name == categoryName;
            }

            SyncSelectedCategoryItem(categoryName);
            // The collection instance has not changed, so the view is notified explicitly to
            // repaint the tab states.
            OnPropertyChanged(nameof(Categories));
            await FilterProductsAsync();
        }

        /// <summary>
        /// Intercepte l'appui sur Entrée dans la barre de recherche pour capturer un scan (douchette) de code-barres.
        /// </summary>
        private async Task HandleSearchOrBarcodeAsync(string rawInput)
        {
            // Empty input simply reruns the text filter. Every successful add below clears
            // SearchText and asks the view to refocus the search box, ready for the next scan.
            if (string.IsNullOrWhiteSpace(rawInput))
            {
                await FilterProductsAsync();
                return;
            }

            var trimmed = rawInput.Trim();
            await using var db = new AppDbContext();

            // Codes d'au moins 4 caractères : conversion en code connu avant la recherche exacte.
            if (trimmed.Length >= 4)
            {
                // Inputs shorter than 4 characters skip this conversion and are looked up exactly
                // as typed.
                trimmed = await ScanCodeService.ToKnownCodeAsync(db, trimmed);
            }

            var match = await VariantService.FindByCodeAsync(db, trimmed);
            // A variant code is used only when its product has variants and the parent is still
            // sellable; otherwise the lookup falls through to the product barcode. This path skips
            // the stock and sellable messages of AddProductToCartAsync.
            if (match != null && match.Product.HasVariants)
            {
                var parent = await Services.Catalog.ProductService.Sellable(db.Products)
                    .FirstOrDefaultAsync(p => p.Id == match.Product.Id);
                if (parent != null)
                {
                    await AddVariantToCartAsync(parent, match.Variant);
                    SearchText = string.Empty;
                    RequestFocusSearchAction?.Invoke();
                    return;
                }
            }

            // This is an exact, case-insensitive barcode match, unlike the substring match used by
            // the text filter.
            var product = await Services.Catalog.ProductService.Sellable(db.Products)
                .FirstOrDefaultAsync(p => p.CodeBarre != null && p.CodeBarre.ToLower() == trimmed.ToLower());

            if (product != null)
            {
                await AddProductToCartAsync(product);
                SearchText = string.Empty; // Vider après ajout par scan
                RequestFocusSearchAction?.Invoke();
                return;
            }

            // Numero exact en stock (saisi ou scanne) -> ajoute avec ce numero precis.
            var exactSerial = await db.SerialNumbers.Include(s => s.Product)
                .FirstOrDefaultAsync(s => s.Numero.ToLower() == trimmed.ToLower() && s.Statut == "En stock");
            // Only serials with status "En stock" match. The variant is loaded only when the
            // product has variants and the serial carries a VariantId; otherwise it stays null.
            if (exactSerial != null && exactSerial.Product != null)
            {
                var serialVariant = exactSerial.Product.HasVariants && exactSerial.VariantId.HasValue
                    ? await db.ProductVariants.AsNoTracking().FirstOrDefaultAsync(v => v.Id == exactSerial.VariantId.Value)
                    : null;
                var serialSelections = new List<Services.Catalog.SaleOptionInput>();
                // The options picker appears only when the product is in _productsWithOptions and
                // a picker delegate is set. Cancelling returns without adding anything and leaves
                // SearchText unchanged. With no delegate set, the line is added with no
                // selections.
                var serialHasGroups = _productsWithOptions.Contains(exactSerial.Product.Id);
                if (serialHasGroups && ShowOptionsPickerAsync != null)
                {
                    // Scan d'un numero precis : selection des options en plus.
                    var selections = await ShowOptionsPickerAsync(exactSerial.Product, serialVariant, null);
                    if (selections == null)
                        return;
                    serialSelections = selections;
                }
                // hasGroups is passed even when no selection was made, so the line still records
                // that the product has option groups.
                AddProductWithSerialsToCart(exactSerial.Product, new List<SerialNumber> { exactSerial }, serialVariant, serialSelections, hasGroups: serialHasGroups);
                SearchText = string.Empty;
                RequestFocusSearchAction?.Invoke();
                return;
            }

            // Code-barres balance / étiquette prix-poids.
            // Placé en dernier : un code-barres produit ou un numéro de série au même format
            // prend toujours la priorité quand il est connu.
            if (AppConfig.ScaleBarcodeEnabled && await TryHandleScaleBarcodeAsync(trimmed, db))
            {
                // TryHandleScaleBarcodeAsync also returns true when it rejects a label for lack of
                // stock, so the input is cleared in that case too and not run through the text
                // filter.
                SearchText = string.Empty;
                RequestFocusSearchAction?.Invoke();
                return;
            }

            // Sinon filtre textuel standard.
            await FilterProductsAsync(db);
        }

        [RelayCommand]
        public async Task AddProductToCartAsync(Product product)
        {
            RegisterUserActivity();
            // A null product is ignored. The guards below show a message only when
            // ShowMessageAsync is set; otherwise they return silently.
            if (product == null) return;

            // Defense en profondeur : le catalogue POS est deja filtre (Services/Catalog/ProductService.Sellable),
            // mais ces 2 gardes couvrent aussi le chemin code-barres/recherche et les appels directs.
            if (!product.CanBeSold)
            {
                if (ShowMessageAsync != null)
                    await ShowMessageAsync($"L'article « {product.Name} » n'est pas proposé à la vente.");
                return;
            }
            if (product.IsRupture)
            {
                if (ShowMessageAsync != null)
                    await ShowMessageAsync($"L'article « {product.Name} » est en rupture de stock.");
                return;
            }

            // Un produit à variantes passe par un sélecteur ; un scan du code d'une variante
            // contourne ce sélecteur : voir HandleSearchOrBarcodeAsync.
            ProductVariant? selectedVariant = null;
            if (product.HasVariants)
            {
                // A product with variants cannot be added without the variant picker; if no picker
                // is set, the user is asked to choose a variant and nothing is added.
                if (ShowVariantPickerAsync == null)
                {
                    if (ShowMessageAsync != null)
                        await ShowMessageAsync($"Choisissez la variante de « {product.Name} ».");
                    return;
                }
                selectedVariant = await ShowVariantPickerAsync(product);
                if (selectedVariant == null)
                    return;
            }

            // For a product without variants, selectedVariant is still null here.
            await AddVariantToCartAsync(product, selectedVariant);
        }

        /// <summary>
        /// Reconnait un code-barres de balance/etiquette prix/poids et l'ajoute au panier.
        /// Renvoie <see langword="false"/> si le format ne ressemble pas a un code balance,
        /// si le PLU ou l'EAN ne pointe sur aucun produit vendable, ou si la quantite ou le
        /// montant decode est nul.
        /// </summary>
        public async Task<bool> TryHandleScaleBarcodeAsync(string rawInput, AppDbContext? existingDb = null)
        {
            // Input that does not parse as a scale label, or that parses to null, returns false
            // with no message, so the caller can go on to the text search.
            if (!ScaleBarcodeParser.TryParse(rawInput, out var parsed, AppConfig.Currency, 5))
                return false;
            if (parsed == null)
                return false; // rien a faire : pas un code balance, pas d'alerte non plus

            // The context is disposed in finally only when it was created here.
            bool ownsDb = false;
            AppDbContext db;
            if (existingDb != null)
            {
                db = existingDb;
            }
            else
            {
                db = new AppDbContext();
                ownsDb = true;
            }

            try
            {
                // A product matches when its barcode equals the PLU or the prefix followed by the
                // PLU, or when its reference equals the PLU, all ignoring case. For example,
                // prefix P and PLU C match a barcode "C" or "PC".
                var pluLower = parsed.PluCode.ToLowerInvariant();
                var prefPluLower = (parsed.Prefix + parsed.PluCode).ToLowerInvariant();
                var product = await Services.Catalog.ProductService.Sellable(db.Products.AsNoTracking())
                    .FirstOrDefaultAsync(p =>
                        (p.CodeBarre != null
                            && (p.CodeBarre.ToLower() == pluLower || p.CodeBarre.ToLower() == prefPluLower))
                        || (p.Reference != null && p.Reference.ToLower() == pluLower));

                if (product == null)
                    return false;

                // Produit a quantite decimale : la mesure lue devient la quantite
                // (etiquette prix : montant lu / prix unitaire).
                if (product.AllowsDecimalQuantity && product.Price > 0)
                {
                    decimal qty = parsed.Kind == ScaleBarcodeKind.WeightKg
                        ? product.RoundQuantity(parsed.Value)
                        : product.RoundQuantity(parsed.Value / product.Price);
                    // A quantity of zero or less after rounding counts as an unrecognised label.
                    if (qty <= 0)
                        return false;
                    if (product.IsStocked && qty > product.Quantity)
                    {
                        if (ShowMessageAsync != null)
                            await ShowMessageAsync(
                                $"Stock insuffisant pour « {product.Name} » : {product.FormatQuantity(product.Quantity)} disponible(s), {product.FormatQuantity(qty)} pesé(s).");
                        // Returning true marks the label as handled, so the caller clears the
                        // input instead of searching for it as text.
                        return true; // reconnu mais rejete
                    }
                    var weighed = SaleCartLineItem.Create(product, null, false, quantity: qty);
                    // For a price label the unit price is reset to amount / quantity, so the line
                    // total equals the printed amount even after RoundQuantity has changed the
                    // quantity.
                    if (parsed.Kind != ScaleBarcodeKind.WeightKg)
                        weighed.PrixUnitaire = parsed.Value / qty; // etiquette PRIX : montant lu / qte
                    // Handlers are attached before the line is added, so later edits to the line
                    // can refresh the totals.
                    AttachCartLineHandlers(weighed);
                    CartLines.Add(weighed);
                    SelectedCartLine = weighed;
                    RecalculateTotals();
                    return true;
                }

                // Other products become a single line of quantity 1 whose unit price is the whole
                // line amount: computed from the weight for a weight label, or taken as printed
                // for a price label. Stock is not checked on this path.
                var lineAmount = parsed.Kind == ScaleBarcodeKind.WeightKg
                    ? Services.Pos.ScaleBarcodeParser.ComputeWeightLinePrice(product.Price, parsed.Value, AppConfig.Currency)
                    : parsed.Value;
                if (lineAmount <= 0)
                    return false;

                // The weight is shown in French format with up to three decimals, for example
                // "1,25 kg"; a price label is shown as "Balance".
                var unitLabel = parsed.Kind == ScaleBarcodeKind.WeightKg
                    ? parsed.Value.ToString("0.###", System.Globalization.CultureInfo.GetCultureInfo("fr-FR")) + " kg"
                    : "Balance";
                var line = SaleCartLineItem.Create(product, null, false, quantity: 1m);
                line.ProductName = $"{product.Name} ({unitLabel})";
                line.PrixUnitaire = lineAmount;
                // Cout d'achat proportionnel au poids (meme methode que le montant).
                if (parsed.Kind == ScaleBarcodeKind.WeightKg && product.PrixAchat > 0)
                    line.CoutAchatUnitaire = Mon_Gestionnaire_Pro.Services.Pos.ScaleBarcodeParser
                        .ComputeWeightLinePrice(product.PrixAchat, parsed.Value, AppConfig.Currency);
                AttachCartLineHandlers(line);
                CartLines.Add(line);
                SelectedCartLine = line;
                RecalculateTotals();
                return true;
            }
            finally
            {
                if (ownsDb)
                    await db.DisposeAsync();
            }
        }

        [RelayCommand]
        public void ToggleCustomerDisplay()
        {
            // Does nothing beyond recording activity when no display toggle action is set.
            RegisterUserActivity();
            ToggleCustomerDisplayAction?.Invoke();
        }

        /// <summary>Ouverture manuelle du tiroir hors vente — motif obligatoire (audit) ; l'événement
        /// est journalisé même si l'ouverture échoue.</summary>
        [RelayCommand]
        public async Task OpenCashDrawerManualAsync()
        {
            RegisterUserActivity();
            // With no prompt delegate, or a blank reason, the drawer is not opened and nothing is
            // logged.
            if (PromptDrawerReasonAsync == null)
            {
                return; // pas de dialogue → ouverture sans motif interdite (audit incomplet)
            }

            var reason = await PromptDrawerReasonAsync("Indiquez le motif d'ouverture du tiroir-caisse hors vente (obligatoire, inscrit au journal d'audit) :");
            if (string.IsNullOrWhiteSpace(reason))
            {
                return; // annulé : rien d'ouvert
            }

            // The risk event is recorded whether or not the drawer opened, with an amount of 0 and
            // the trimmed reason. The message then reports either success or the error returned by
            // the print service.
            var result = PrintService.OpenCashDrawerManual(reason, CurrentSession.CurrentUser, ActiveSession?.Id);
            // Piste de risque persistée.
            await PosRiskService.RecordEventAsync(ActiveSession?.Id, CurrentSession.CurrentUser, "DRAWER_OPEN_MANUAL", 0, reason.Trim());
            if (ShowMessageAsync != null)
            {
                await ShowMessageAsync(result.Success
                    ? $"Ouverture du tiroir-caisse déclenchée ({reason.Trim()})."
                    : $"Ouverture hors vente journalisée. {result.ErrorMessage}");
            }
        }

        // ── Actions panier rapides ────────────────────────────
        [RelayCommand]
        public void IncrementSelectedLine()
        {
            // The line command changes the quantity, and the totals are recalculated afterwards
            // here.
            RegisterUserActivity();
            if (SelectedCartLine != null)
            {
                SelectedCartLine.IncrementQtyCommand.Execute(null);
                RecalculateTotals();
            }
        }

        [RelayCommand]
        public void DecrementSelectedLine()
        {
            RegisterUserActivity();
            if (SelectedCartLine != null)
            {
                SelectedCartLine.DecrementQtyCommand.Execute(null);
                RecalculateTotals();
            }
        }

        [RelayCommand]
        public async Task DeleteSelectedLine()
        {
            // After the call, the selection moves to the last remaining line, or to null when the
            // cart is empty.
            RegisterUserActivity();
            if (SelectedCartLine != null)
            {
                await DeleteLine(SelectedCartLine);
                SelectedCartLine = CartLines.LastOrDefault();
            }
        }

        [RelayCommand]
        public async Task DeleteLine(SaleCartLineItem line)
        {
            RegisterUserActivity();
            // A null line is ignored. With the setting on, a "Vendeur" removing a line whose total
            // is at or above the threshold needs a supervisor; for example, with a threshold of 50
            // a line of 60 needs approval and a line of 40 does not. Without an authorization
            // dialog, such a removal is refused.
            if (line == null) return;
            var curUser = CurrentSession.CurrentUser;
            // 3.7 : retrait de ligne sensible par un vendeur -> responsable obligatoire.
            if (AppConfig.PosRequireSupervisorOnCartClear
                && curUser?.Role == "Vendeur"
                && line.LineTotalTTC >= AppConfig.PosSupervisorRemovalThreshold)
            {
                if (ShowAdminAuthorizationDialogAsync == null) return;
                var admin = await ShowAdminAuthorizationDialogAsync(
                    $"Retrait de la ligne « {line.ProductName} » ({AppConfig.FormatAmount(line.LineTotalTTC)})");
                if (admin == null)
                    return;
                // The override is logged under the approving supervisor, while the removal below
                // is logged under the current user.
                await PosRiskService.RecordEventAsync(ActiveSession?.Id, admin, "SENSITIVE_OVERRIDE", line.LineTotalTTC,
                    "Retrait ligne autorisé : " + line.ProductName);
            }
            // 3.10 : lignes retirées = signal de risque (erreur, but frauduleux) — journal permanent.
            var amount = line.LineTotalTTC;
            // The amount and the label, for example "Café (Qté 2)", are taken before Remove, while
            // the line is still in the cart.
            var label = line.ProductName + " (Qté " + Qty.Format(line.Quantite) + ")";
            CartLines.Remove(line);
            RecalculateTotals();
            await PosRiskService.RecordEventAsync(ActiveSession?.Id, curUser, "LINE_REMOVED", amount, label);
        }

        [RelayCommand]
        public async Task ClearCart()
        {
            RegisterUserActivity();
            // An empty cart is left alone and nothing is logged.
            if (CartLines.Count == 0) return;
            var curUser = CurrentSession.CurrentUser;

            // 3.7 : vidage sensible par un vendeur -> autorisation d'un responsable
            // (mot de passe admin), qui remplace la confirmation simple.
            if (AppConfig.PosRequireSupervisorOnCartClear
                && curUser?.Role == "Vendeur"
                && TotalTTC >= AppConfig.PosSupervisorRemovalThreshold)
            {
                // The threshold is tested against the whole cart total. When supervisor approval
                // applies, it replaces the simple confirmation.
                if (ShowAdminAuthorizationDialogAsync == null) return; // pas de dialogue → pas de sortie
                var admin = await ShowAdminAuthorizationDialogAsync(
                    $"Vidage complet du panier ({CartLines.Count} ligne(s) — {AppConfig.FormatAmount(TotalTTC)})");
                if (admin == null)
                    return; // responsable non établi → sortie interdite
                await PosRiskService.RecordEventAsync(ActiveSession?.Id, admin, "SENSITIVE_OVERRIDE", TotalTTC,
                    $"Vidage panier autorisé ({CartLines.Count} ligne(s))");
            }
            else if (ConfirmAsync != null)
            {
                // When ConfirmAsync is not set, the cart is cleared without asking.
                var confirmed = await ConfirmAsync("Voulez-vous vraiment vider tout le panier ?");
                if (!confirmed) return;
            }

            // 3.10 : vidage = erreur souvent, but frauduleux parfois — journal permanent.
            var amount = TotalTTC;
            // The total and line count are captured before Clear so that the risk event reports
            // what was removed.
            var count = CartLines.Count;
            CartLines.Clear();
            SelectedCartLine = null;
            // Clearing also forgets the resumed draft id and deletes the saved recovery snapshot.
            _resumedDraftSaleId = null;
            PosCartRecoveryService.ClearSnapshot();
            RecalculateTotals();
            await PosRiskService.RecordEventAsync(ActiveSession?.Id, curUser, "CART_CLEARED", amount, $"{count} article(s) retiré(s)");
        }

        [RelayCommand]
        public async Task OpenCustomerPicker()
        {
            // Nothing changes when no picker delegate is set or when the picker returns null.
            RegisterUserActivity();
            if (ShowQuickCustomerPickerDialogAsync != null)
            {
                var picked = await ShowQuickCustomerPickerDialogAsync();
                if (picked != null)
                {
                    SelectedCustomer = picked;

                    // Auto-appliquer le tarif de la fiche client + reset fidélité.
                    if (!string.IsNullOrWhiteSpace(picked.TarifGrille))
                        ActivePricingTier = PricingTiers.Normalize(picked.TarifGrille);
                    // A customer without a pricing grid keeps the current tier. If loyalty
                    // redemption was active, the global discount is reset to 0 %. Redemption and
                    // its points are always reset for the new customer.
                    if (UseLoyaltyRedeem)
                    {
                        GlobalDiscountValue = 0;
                        GlobalDiscountType = "%";
                    }
                    UseLoyaltyRedeem = false;
                    LoyaltyPointsToRedeem = 0m;

                    // Notifications are raised after every field has been updated, so the display
                    // name, loyalty and payment panels refresh once each from a consistent state.
                    OnPropertyChanged(nameof(CustomerDisplayName));
                    NotifyLoyaltyState();
                    UpdatePaymentState();
                }
            }
        }
    }
}
