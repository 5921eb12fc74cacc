/*
 * Drives the warehouse screen: it loads the active warehouses, manages creating, renaming and
 * deactivating them through WarehouseService, shows one warehouse's stock, and builds a transfer
 * draft from scans or name searches before submitting it. LoadAsync fills the collections and
 * restores each selection by Id, so it must run before the selectors hold anything. TransferLines
 * is the shared draft state, and FromWarehouse is the source its available quantities, lots and
 * serials were read from. Changes to either re-raise the computed summary properties and
 * re-evaluate whether the validate command can run. Every command that changes data ends by
 * calling LoadAsync, so stock and history are reloaded.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Scanning;
using Mon_Gestionnaire_Pro.Services.Stock;

namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>
/// Multi-dépôts : créer, renommer, désactiver les dépôts, consulter le stock de chacun,
/// et transférer des articles d'un dépôt à l'autre par scan (code-barres / série / lot)
/// ou par recherche.
/// </summary>
public partial class WarehousesViewModel : ObservableObject
{
    /// <summary>
    /// Each operation calls this factory for a fresh context and disposes it with await using, so
    /// no context outlives a single command.
    /// </summary>
    private readonly Func<AppDbContext> _dbFactory;
    /// <summary>
    /// Evaluated on every access instead of cached, so IsAdmin, CanTransfer and the commands see
    /// whoever is in the session at that moment.
    /// </summary>
    private readonly Func<User?> _currentUser;

    /// <summary>
    /// With no arguments, contexts come from new AppDbContext() and the user from
    /// Common.CurrentSession.
    /// </summary>
    public WarehousesViewModel(Func<AppDbContext>? dbFactory = null, Func<User?>? currentUser = null)
    {
        _dbFactory = dbFactory ?? (() => new AppDbContext());
        _currentUser = currentUser ?? (() => Common.CurrentSession.CurrentUser);

        // Each line added to the draft gets a hook so that editing its Quantite recomputes the
        // totals. Any add, remove or clear also recomputes them. A Clear raises a reset with
        // NewItems null, so only the final refresh runs.
        TransferLines.CollectionChanged += (_, e) =>
        {
            if (e.NewItems != null)
            {
                foreach (var line in e.NewItems.Cast<TransferLineDraft>())
                    line.PropertyChanged += (_, p) =>
                    {
                        if (p.PropertyName == nameof(TransferLineDraft.Quantite))
                            RefreshSummary();
                    };
            }

            RefreshSummary();
        };
        // HasSuggestions is computed rather than stored, so bindings only update because the
        // change is raised by hand here.
        Suggestions.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasSuggestions));
        History.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasHistory));
            OnPropertyChanged(nameof(HasNoHistory));
        };
    }

    /// <summary>
    /// Get-only collections bound to the view; the code always empties and refills them rather than
    /// replacing them.
    /// </summary>
    public ObservableCollection<Warehouse> Warehouses { get; } = new();
    public ObservableCollection<WarehouseStockRow> StockRows { get; } = new();
    public ObservableCollection<TransferLineDraft> TransferLines { get; } = new();
    public ObservableCollection<TransferHistoryRow> History { get; } = new();
    public ObservableCollection<TransferSuggestion> Suggestions { get; } = new();

    [ObservableProperty]
    private Warehouse? _selectedWarehouse;

    /// <summary>Dépôt que ce poste travaille vraiment — défaut de tout le reste du logiciel.</summary>
    [ObservableProperty]
    private Warehouse? _stationWarehouse;

    /// <summary>Dépôt dont le stock est affiché dans l'onglet « Stock des dépôts ».</summary>
    [ObservableProperty]
    private Warehouse? _stockWarehouse;

    [ObservableProperty]
    private string _editName = string.Empty;

    [ObservableProperty]
    private string _editAddress = string.Empty;

    [ObservableProperty]
    private string _newName = string.Empty;

    [ObservableProperty]
    private string _newAddress = string.Empty;

    [ObservableProperty]
    private Warehouse? _fromWarehouse;

    [ObservableProperty]
    private Warehouse? _toWarehouse;

    [ObservableProperty]
    private string _scanInput = string.Empty;

    [ObservableProperty]
    private string _transferNotes = string.Empty;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private bool _statusIsError;

    [ObservableProperty]
    private string _stockSummary = string.Empty;

    /// <summary>
    /// Copies the selected warehouse's values into the edit fields, so edits stay local until
    /// RenameAsync sends them. A null selection empties both fields.
    /// </summary>
    partial void OnSelectedWarehouseChanged(Warehouse? value)
    {
        EditName = value?.Nom ?? string.Empty;
        EditAddress = value?.Adresse ?? string.Empty;
    }

    /// <summary>
    /// Starts a stock reload without awaiting it; LoadStockAsync empties the rows first, so the
    /// grid is never left showing another warehouse's stock.
    /// </summary>
    partial void OnStockWarehouseChanged(Warehouse? value)
    {
        _ = LoadStockAsync();
    }

    /// <summary>
    /// Last non-null source warehouse, compared by Id because a reload replaces the Warehouse
    /// instances.
    /// </summary>
    private Warehouse? _lastFromWarehouse;

    partial void OnFromWarehouseChanged(Warehouse? value)
    {
        // Lines and their available quantities, lots and serials were read from the previous
        // source warehouse, so changing the source discards them rather than leaving stale
        // availability.
        // A reload briefly clears the source (null) and sets the same warehouse again as a new
        // instance; neither counts as a change of source.
        if (value != null && _lastFromWarehouse?.Id != value.Id)
        {
            TransferLines.Clear();
            Suggestions.Clear();
        }
        _lastFromWarehouse = value ?? _lastFromWarehouse;
        // Runs even when the lines are kept, so the route hint and validation state follow every
        // source change.
        RefreshRoute();
    }

    partial void OnToWarehouseChanged(Warehouse? value)
    {
        RefreshRoute();
    }

    /// <summary>
    /// Exact, case-sensitive comparison against the role string.
    /// </summary>
    public bool IsAdmin => _currentUser()?.Role == "Administrateur";

    /// <summary>
    /// The property pattern gives false for a null user as well as for a user without
    /// CanAdjustStock.
    /// </summary>
    public bool CanTransfer => _currentUser() is { CanAdjustStock: true };

    public bool HasLines => TransferLines.Count > 0;

    public bool HasNoLines => TransferLines.Count == 0;

    public bool HasSuggestions => Suggestions.Count > 0;

    public bool HasHistory => History.Count > 0;

    public bool HasNoHistory => History.Count == 0;

    /// <summary>
    /// Recounted on every read; nothing caches it, which is why RefreshSummary must be raised
    /// whenever a line changes.
    /// </summary>
    public int IssueCount => TransferLines.Count(l => l.HasIssue);

    public bool HasIssues => IssueCount > 0;

    /// <summary>Résumé compté en bas de la liste des articles à transférer.</summary>
    public string TransferSummary => HasNoLines
        ? "Aucun article"
        : $"{TransferLines.Count} article(s) · {Common.Qty.Format(TransferLines.Sum(l => Math.Max(0m, l.Quantite)))} unité(s)";

    /// <summary>Bloc de problèmes affiché sous la liste, uniquement quand il y en a.</summary>
    public string IssueSummary => IssueCount == 0 ? string.Empty
        : $"{IssueCount} ligne(s) à corriger avant de valider";

    /// <summary>
    /// Empty until both ends are chosen. For example, source A and destination B show "A  →  B",
    /// while the same warehouse on both ends shows the warning instead.
    /// </summary>
    public string RouteHint => FromWarehouse != null && ToWarehouse != null
        ? (FromWarehouse.Id != ToWarehouse.Id
            ? FromWarehouse.Nom + "  →  " + ToWarehouse.Nom
            : "Choisissez deux dépôts différents.")
        : string.Empty;

    /// <summary>
    /// False when ToWarehouse is null, because a null Id never equals the source Id.
    /// </summary>
    public bool IsSameWarehouse => FromWarehouse != null && FromWarehouse.Id == ToWarehouse?.Id;

    /// <summary>
    /// Serves as the CanExecute of ValidateTransferCommand, so it bundles the permission, a
    /// non-empty issue-free draft and two distinct warehouses.
    /// </summary>
    public bool CanValidate =>
        CanTransfer && HasLines && !HasIssues
        && FromWarehouse != null && ToWarehouse != null && !IsSameWarehouse;

    /// <summary>
    /// All these properties are computed from TransferLines, so they are raised together whenever
    /// the draft or route changes.
    /// </summary>
    private void RefreshSummary()
    {
        foreach (var name in new[]
        {
            nameof(HasLines), nameof(HasNoLines), nameof(IssueCount), nameof(HasIssues),
            nameof(TransferSummary), nameof(IssueSummary), nameof(CanValidate)
        })
            OnPropertyChanged(name);
        // The generated command does not watch CanValidate, so it has to be told to re-query it.
        ValidateTransferCommand.NotifyCanExecuteChanged();
    }

    private void RefreshRoute()
    {
        OnPropertyChanged(nameof(RouteHint));
        OnPropertyChanged(nameof(IsSameWarehouse));
        RefreshSummary();
    }

    [RelayCommand]
    private void SwapWarehouses()
    {
        // Assigning FromWarehouse runs OnFromWarehouseChanged, so a real swap changes the source
        // and discards the drafted lines. For example, with A → B, the source becomes B and the
        // lines read from A are cleared. If the destination was empty, the source becomes null and
        // the lines stay.
        var from = ToWarehouse;
        var to = FromWarehouse;
        FromWarehouse = from;
        ToWarehouse = to;
        RefreshRoute();
    }

    [RelayCommand]
    private void ClearLines()
    {
        // Suggestions are cleared along with the lines because they were found for the discarded
        // draft.
        TransferLines.Clear();
        Suggestions.Clear();
        StatusMessage = string.Empty;
    }

    /// <summary>
    /// The flag is set before the message, so a binding reacting to the message already sees the
    /// right colour.
    /// </summary>
    private void Ok(string m) { StatusIsError = false; StatusMessage = m; }
    private void Fail(string m) { StatusIsError = true; StatusMessage = m; }

    [RelayCommand]
    public async Task LoadAsync()
    {
        await using var db = _dbFactory();
        var all = await WarehouseService.ListAsync(db, includeInactive: false);
        // These Ids are read before Warehouses is cleared, because the reload swaps in new
        // instances and a bound selector may reset its selection when the items vanish.
        var selectedId = SelectedWarehouse?.Id;
        var stockId = StockWarehouse?.Id;
        var fromId = FromWarehouse?.Id;
        var toId = ToWarehouse?.Id;

        Warehouses.Clear();
        foreach (var w in all)
            Warehouses.Add(w);

        // Le dépôt principal en repli : une base migrée n'a qu'un seul dépôt principal,
        // celui où vit tout le stock existant.
        var station = WarehouseContext.StationWarehouseId;
        // With no station Id saved, the first warehouse marked principal is used. With an Id that
        // is not among the active warehouses, the result is null and the fallbacks below apply.
        StationWarehouse = Warehouses.FirstOrDefault(w => station == null ? w.EstPrincipal : w.Id == station);

        // Une sélection qui a disparu (dépôt désactivé depuis) retombe sur le premier.
        SelectedWarehouse = Warehouses.FirstOrDefault(w => w.Id == selectedId) ?? Warehouses.FirstOrDefault();
        // Stock view fallback order: previous choice, then the station warehouse, then the first
        // warehouse. The assignment also runs OnStockWarehouseChanged.
        StockWarehouse = Warehouses.FirstOrDefault(w => w.Id == stockId) ?? StationWarehouse
            ?? Warehouses.FirstOrDefault();
        FromWarehouse = Warehouses.FirstOrDefault(w => w.Id == fromId) ?? StationWarehouse
            ?? Warehouses.FirstOrDefault();
        // The destination falls back to the first warehouse that differs from the source. With a
        // single active warehouse nothing differs, so it becomes null and validation stays off.
        ToWarehouse = Warehouses.FirstOrDefault(w => w.Id == toId)
            ?? Warehouses.FirstOrDefault(w => w.Id != FromWarehouse?.Id);

        History.Clear();
        foreach (var t in await WarehouseService.HistoryAsync(db, 50))
            History.Add(TransferHistoryRow.From(t));

        // Awaited even though setting StockWarehouse already started a load. The second Clear in
        // LoadStockAsync keeps the two loads from stacking rows.
        await LoadStockAsync();
    }

    /// <summary>
    /// Shows the stock of StockWarehouse and also sums each article across all warehouses. With no
    /// stock warehouse it only empties the grid.
    /// </summary>
    public async Task LoadStockAsync()
    {
        StockRows.Clear();
        if (StockWarehouse == null) return;

        await using var db = _dbFactory();
        var stock = await WarehouseService.StockByWarehouseAsync(db);
        // Products are loaded in full and narrowed to IsStocked in memory. Products that are not
        // stocked are missing from the dictionary, and their groups are dropped below.
        var products = (await db.Products.AsNoTracking().ToListAsync())
            .Where(p => p.IsStocked).ToDictionary(p => p.Id);
        var variants = await db.ProductVariants.AsNoTracking().ToDictionaryAsync(v => v.Id);

        // The key keeps VariantId only for products with variants. For example, two stock rows of
        // a variant-less product, one carrying a VariantId, merge into one key with VariantId
        // null.
        var rows = stock
            // Un produit sans variantes regroupe toutes ses lignes de stock sur une seule ligne.
            .GroupBy(s => (s.ProductId, VariantId: products.TryGetValue(s.ProductId, out var p) && p.HasVariants
                ? s.VariantId : null))
            .Where(g => products.ContainsKey(g.Key.ProductId))
            .Select(g =>
            {
                var product = products[g.Key.ProductId];
                var variant = g.Key.VariantId != null && variants.TryGetValue(g.Key.VariantId.Value, out var v)
                    ? v : null;
                // First quantity: only the displayed warehouse. Second: all warehouses. For
                // example, 5 in A and -2 in B, viewed from A, give 5 and 3.
                var pieces = g.Where(s => s.WarehouseId == StockWarehouse.Id).Sum(s => s.Quantite);
                return new WarehouseStockRow(variant?.FullName(product) ?? product.Name,
                    variant?.Reference ?? product.Reference,
                    pieces, g.Sum(s => s.Quantite));
            })
            .Where(r => r.Quantite != 0)
            .OrderBy(r => r.Article, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        // Cleared again after all the awaits, so when two loads overlap the later fill replaces
        // the earlier one instead of appending to it.
        StockRows.Clear();
        foreach (var row in rows)
            StockRows.Add(row);

        // Negative rows add a warning to the summary telling the user to transfer goods into this
        // warehouse.
        var negative = rows.Count(r => r.IsNegative);
        StockSummary = $"{rows.Count} article(s) en stock dans {StockWarehouse.Nom}"
            + (negative > 0
                ? $" — {negative} en négatif : des ventes ont été faites depuis ce dépôt sans stock, transférez de la marchandise."
                : ".");
    }

    [RelayCommand]
    private async Task CreateAsync()
    {
        // Without a logged-in user the command does nothing and shows no message.
        var user = _currentUser();
        if (user == null) return;
        try
        {
            await using var db = _dbFactory();
            var w = await WarehouseService.CreateAsync(db, NewName, NewAddress, user);
            // The inputs are cleared only after the service succeeds, so a rejected name stays in
            // the fields for correction.
            NewName = NewAddress = string.Empty;
            Ok($"Dépôt « {w.Nom} » créé.");
            await LoadAsync();
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or UnauthorizedAccessException)
        {
            Fail(ex.Message);
        }
    }

    [RelayCommand]
    private async Task RenameAsync()
    {
        var user = _currentUser();
        if (user == null || SelectedWarehouse == null) return;
        try
        {
            await using var db = _dbFactory();
            await WarehouseService.RenameAsync(db, SelectedWarehouse.Id, EditName, EditAddress, user);
            Ok("Dépôt enregistré.");
            await LoadAsync();
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or UnauthorizedAccessException)
        {
            Fail(ex.Message);
        }
    }

    [RelayCommand]
    private async Task DeactivateAsync()
    {
        var user = _currentUser();
        if (user == null || SelectedWarehouse == null) return;
        try
        {
            await using var db = _dbFactory();
            await WarehouseService.DeactivateAsync(db, SelectedWarehouse.Id, user);
            Ok("Dépôt désactivé.");
            // The selection is dropped before the reload, so LoadAsync falls back to the first
            // active warehouse and OnSelectedWarehouseChanged refills the edit fields from it.
            SelectedWarehouse = null;
            await LoadAsync();
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or UnauthorizedAccessException)
        {
            Fail(ex.Message);
        }
    }

    /// <summary>
    /// Réaffecte ce poste au dépôt choisi : désormais c'est le défaut de toute la caisse —
    /// ventes, retours et ajustements y sont enregistrés.
    /// </summary>
    [RelayCommand]
    private void SaveStation()
    {
        // A null StationWarehouse is passed as is; the message then names "Dépôt principal".
        WarehouseContext.SaveStation(StationWarehouse);
        Ok("Ce poste travaille désormais dans « " + (StationWarehouse?.Nom ?? "Dépôt principal")
            + " » : ventes, retours et ajustements y sont enregistrés.");
    }

    [RelayCommand]
    private async Task AddScanAsync()
    {
        var raw = ScanInput;
        // The input is emptied before any check, so the next scan starts clean even when this one
        // is ignored or fails.
        ScanInput = string.Empty;
        if (string.IsNullOrWhiteSpace(raw) || FromWarehouse == null)
            return;

        await using var db = _dbFactory();
        Suggestions.Clear();
        var match = await ScanCodeService.ResolveAsync(db, raw, false);
        if (!match.Found)
        {
            // An unresolved code is retried as a name or reference search on the trimmed text.
            await SearchByNameAsync(db, raw.Trim());
            return;
        }

        var product = match.Product!;
        // Lines are keyed per variant, so a code that only identifies the parent product cannot be
        // added.
        if (product.HasVariants && match.Variant == null)
        {
            Fail("Scannez la variante de « " + product.Name + " » (taille, couleur…).");
            return;
        }

        await AddMatchAsync(db, match);
    }

    /// <summary>Code inconnu : cherche par nom ou référence.</summary>
    private async Task SearchByNameAsync(AppDbContext db, string text)
    {
        // Trop court pour une recherche : c'est un code inconnu.
        if (text.Length < 2)
        {
            Fail("Code « " + text + " » inconnu.");
            return;
        }

        // Both sides are lowered so the match ignores case. The query keeps 40 non-archived
        // products before the in-memory IsStocked filter, so fewer than 40 may remain.
        var lowered = text.ToLower();
        var products = (await db.Products.AsNoTracking()
                .Where(p => !p.IsArchived
                    && (p.Name.ToLower().Contains(lowered) || p.Reference.ToLower().Contains(lowered)))
                .OrderBy(p => p.Name)
                .Take(40)
                .ToListAsync())
            .Where(p => p.IsStocked)
            .ToList();

        var found = new List<TransferSuggestion>();
        foreach (var product in products)
        {
            if (!product.HasVariants)
            {
                found.Add(new TransferSuggestion(product.Id, null, product.Name, product.Reference));
                continue;
            }

            // One query per product with variants, and each non-archived variant becomes its own
            // suggestion.
            var variants = await db.ProductVariants.AsNoTracking()
                .Where(v => v.ProductId == product.Id && !v.IsArchived)
                .ToListAsync();
            foreach (var variant in variants)
                found.Add(new TransferSuggestion(product.Id, variant.Id, variant.FullName(product),
                    variant.Reference));
        }

        if (found.Count == 0)
        {
            Fail("Aucun article ne correspond à « " + text + " ».");
            return;
        }

        // Un seul résultat : on l'ajoute sans obliger à recliquer.
        if (found.Count == 1)
        {
            await AddSuggestionAsync(db, found[0]);
            return;
        }

        // At most 8 are listed, but the message reports the full count. For example, 12 matches
        // show 8 entries and the message says 12.
        foreach (var s in found.Take(8))
            Suggestions.Add(s);
        Ok($"{found.Count} article(s) correspondent à « {text} » : choisissez dans la liste.");
    }

    [RelayCommand]
    private async Task PickSuggestionAsync(TransferSuggestion? suggestion)
    {
        if (suggestion == null)
            return;

        // The list is cleared before the item is added, so one pick closes the suggestions.
        Suggestions.Clear();
        await using var db = _dbFactory();
        await AddSuggestionAsync(db, suggestion);
    }

    private async Task AddSuggestionAsync(AppDbContext db, TransferSuggestion s)
    {
        // The Ids come from an earlier search, and FirstAsync throws if the row no longer exists.
        var product = await db.Products.AsNoTracking().FirstAsync(x => x.Id == s.ProductId);
        ProductVariant? variant = s.VariantId == null
            ? null
            : await db.ProductVariants.AsNoTracking().FirstAsync(x => x.Id == s.VariantId);

        // The synthetic match carries no serial and no GS1 data, so a serial-tracked item is only
        // listed for picking, and a lot-tracked item gets one unit from whichever lot AddLotUnit
        // picks.
        await AddMatchAsync(db, new Services.Scanning.ScanMatch
        {
            MatchedCode = s.Reference,
            Product = product,
            Variant = variant
        });
    }

    /// <summary>
    /// Every path that adds an article ends here. A line is matched on product and variant, and the
    /// match then goes to the serial, lot or plain-counter rules.
    /// </summary>
    private async Task AddMatchAsync(AppDbContext db, Services.Scanning.ScanMatch match)
    {
        var from = FromWarehouse;
        if (from == null)
            return;

        var product = match.Product!;
        // For products without variants the Id is forced to null, even when the match carries a
        // variant, so the line lookup and grouping stay per product.
        var variantId = product.HasVariants ? match.Variant!.Id : (int?)null;
        var existing = TransferLines.FirstOrDefault(l => l.ProductId == product.Id && l.VariantId == variantId);

        var isNew = existing == null;
        // A new line is built but not listed yet; each branch below decides whether it is added to
        // TransferLines.
        existing ??= await CreateLineAsync(db, product, match.Variant, variantId);

        if (existing.TracksSerials)
        {
            if (match.Serial == null)
            {
                // Sans numéro scanné, la ligne est listée pour choisir parmi les numéros disponibles.
                if (isNew)
                    TransferLines.Add(existing);
                Ok(existing.Article + " : scannez les numéros de série à transférer, ou choisissez-les dans la liste.");
                return;
            }

            AddSerial(existing, match.Serial.Numero, isNew);
            return;
        }

        if (existing.TracksLots)
        {
            // A positive GS1 quantity is used as is, otherwise one unit. For example, a label with
            // quantity 6 adds 6, while a missing or zero quantity adds 1.
            var gs1Qty = match.Gs1?.Quantity is > 0 ? match.Gs1.Quantity.Value : 1m;
            if (!existing.AddLotUnit(match.Gs1?.Lot, gs1Qty))
            {
                // On failure a new line is kept only if it has lots to choose from; a line with no
                // lot in the source is dropped.
                if (isNew && existing.Lots.Count > 0)
                    TransferLines.Add(existing);
                Fail(match.Gs1?.Lot != null
                    ? $"Lot {match.Gs1.Lot} de « {existing.Article} » absent ou épuisé dans {from.Nom}."
                    : $"Plus de lot disponible pour « {existing.Article} » dans {from.Nom}.");
                return;
            }

            if (isNew)
                TransferLines.Add(existing);
            Ok(existing.Article + " : " + Common.Qty.Format(existing.Quantite));
            return;
        }

        if (!isNew)
        {
            // The counter rises by one per repeated scan; nothing here compares it with
            // Disponible.
            existing.Quantite += 1;
            Ok(existing.Article + " : " + Common.Qty.Format(existing.Quantite));
            return;
        }

        TransferLines.Add(existing);
        // New plain lines already start at 1 from CreateLineAsync, so the first scan counts as one
        // unit.
        Ok($"{existing.Article} ajouté ({Common.Qty.Format(existing.Disponible)} disponible(s) dans {from.Nom}).");
    }

    private async Task<TransferLineDraft> CreateLineAsync(AppDbContext db, Product p, ProductVariant? variant,
        int? variantId)
    {
        // Callers return early when FromWarehouse is null, which is what the null-forgiving
        // operator relies on.
        var available = await WarehouseService.AvailableAsync(db, p.Id, variantId, FromWarehouse!.Id);
        // Serial tracking takes precedence: a product tracking both lots and serials is handled
        // only by serial. Reference uses the variant's value when it is non-empty, otherwise the
        // product's.
        var line = new TransferLineDraft
        {
            ProductId = p.Id,
            VariantId = variantId,
            Article = variant != null && p.HasVariants ? variant.FullName(p) : p.Name,
            Reference = (p.HasVariants ? variant?.Reference : null) is { Length: > 0 } vRef
                ? vRef : p.Reference,
            Disponible = available,
            TracksLots = p.TracksLots && !p.TracksSerialNumbers,
            TracksSerials = p.TracksSerialNumbers,
            // Les articles suivis à l'unité passent par le scan, pas par le compteur.
            Quantite = p.TracksLots || p.TracksSerialNumbers ? 0 : 1
        };

        // Les lots disponibles dans le dépôt source.
        if (line.TracksLots)
            foreach (var lot in await WarehouseService.LotsAvailableAsync(db, p.Id, variantId, FromWarehouse.Id))
                line.AddLot(lot.LotId, lot.Numero, lot.DateExpiration, lot.Disponible);

        // Les numéros disponibles dans le dépôt source, pour les choisir dans la liste.
        if (line.TracksSerials)
            foreach (var serial in await WarehouseService.SerialsAvailableAsync(db, p.Id, variantId,
                         FromWarehouse.Id))
                line.AvailableSerials.Add(serial.Numero);
        // The draft now holds the source's lots and serials, which is why a change of source
        // warehouse discards it.
        return line;
    }

    private void AddSerial(TransferLineDraft line, string numero, bool isNew)
    {
        // The scanned number is matched case-insensitively against what is in stock, so "ab12"
        // finds "AB12".
        var canonical = line.AvailableSerials.FirstOrDefault(
            n => string.Equals(n, numero, StringComparison.OrdinalIgnoreCase));
        if (canonical == null)
        {
            Fail($"Le numéro de série {numero} n'est pas en stock dans {FromWarehouse?.Nom}.");
            return;
        }

        if (line.Serials.Any(n => string.Equals(n, numero, StringComparison.OrdinalIgnoreCase)))
        {
            Fail("Le numéro de série " + numero + " est déjà dans le transfert.");
            return;
        }

        // Casse canonique, celle du stock.
        line.Serials.Add(canonical);
        // Moving the number out of AvailableSerials keeps it from being picked again from the
        // list.
        line.AvailableSerials.Remove(canonical);
        // A new line is listed only after its first valid serial, so a rejected scan leaves no
        // empty line behind.
        if (isNew)
            TransferLines.Add(line);
        Ok(line.Article + " : " + line.SerialsSummary + ".");
    }

    [RelayCommand]
    private void AddSelectedSerial(TransferLineDraft? line)
    {
        var numero = line?.SelectedSerial;
        if (numero == null)
            return;
        // The selector is reset before adding. The line is already listed, so isNew is false.
        line!.SelectedSerial = null;
        AddSerial(line, numero, isNew: false);
    }

    [RelayCommand]
    private void RemoveSerial(string? numero)
    {
        if (numero == null)
            return;
        // The lookup is case-sensitive, which works because AddSerial stores the canonical
        // spelling.
        var line = TransferLines.FirstOrDefault(l => l.Serials.Contains(numero));
        if (line == null)
            return;
        line.Serials.Remove(numero);
        // The number goes back to the choices, so it can be picked or scanned again.
        line.AvailableSerials.Add(numero);
    }

    [RelayCommand]
    private void RemoveLine(TransferLineDraft? line)
    {
        // Removing a line raises CollectionChanged, which refreshes the totals and command state.
        if (line != null)
            TransferLines.Remove(line);
    }

    [RelayCommand(CanExecute = nameof(CanValidate))]
    public async Task ValidateTransferAsync()
    {
        // Re-checked even though CanValidate gates the command, because these values may have
        // changed since CanExecute was last evaluated.
        var user = _currentUser();
        var from = FromWarehouse;
        var to = ToWarehouse;
        if (user == null || from == null || to == null)
            return;

        try
        {
            await using var db = _dbFactory();
            // The draft lines are converted and sent in one call together with the notes and the
            // acting user.
            var transfer = await WarehouseService.TransferAsync(db, from.Id, to.Id,
                TransferLines.Select(l => l.ToTransferLine()).ToList(), TransferNotes, user);

            // The draft and notes are cleared only after success, so a rejected transfer keeps its
            // lines for correction.
            TransferLines.Clear();
            TransferNotes = string.Empty;
            Ok($"Transfert {transfer.Numero} enregistré : {transfer.NbArticles} article(s) de {from.Nom} vers {to.Nom}.");
            // The reload refreshes the stock grid and history to show the new transfer.
            await LoadAsync();
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or UnauthorizedAccessException)
        {
            Fail(ex.Message);
        }
    }
}
