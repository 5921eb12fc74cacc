/*
 * Avalonia window for managing point-of-sale promotions and per-product half-wholesale and
 * wholesale price tiers. When it opens, it loads all promotions and non-archived products from a
 * fresh AppDbContext and fills the promotion grid, the product picker and the product grid. The
 * search box filters the cached product list in memory. Promotions are saved, toggled and deleted
 * through PricingAndPromotionService, while tier edits are written straight to Products. Each
 * successful write sets _changed and reloads everything through LoadAllAsync, and closing hands
 * _changed back as the window result.
 */
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Pos;

namespace Mon_Gestionnaire_Pro.Views;

public partial class PosPricingPromotionsWindow : Window
{
    /// <summary>
    /// Set after any successful write and passed to Close, so the caller can tell whether data
    /// changed while the window was open.
    /// </summary>
    private bool _changed;
    /// <summary>
    /// Name-sorted cache of non-archived products; FilterProducts filters this list instead of
    /// querying the database again.
    /// </summary>
    private List<Product> _allProducts = new();

    public PosPricingPromotionsWindow()
    {
        InitializeComponent();

        // The codes are the strings stored in PosPromotion.Type and compared in OnPromoTypeChanged
        // and OnSavePromoClick; the labels are only for display.
        CmbPromoType.ItemsSource = new[]
        {
            new PromoTypeChoice("Pourcentage", "Remise en pourcentage (-X %)"),
            new PromoTypeChoice("XachetesYofferts", "X achetés = Y offerts"),
            new PromoTypeChoice("PrixDegressif", "Prix dégressif dès N pièces"),
            new PromoTypeChoice("MontantFixe", "Remise fixe par unité"),
        };
        // Starts on the percentage type, which is also the fallback code both handlers use when no
        // item is selected.
        CmbPromoType.SelectedIndex = 0;

        TxtProdSearch.TextChanged += (_, _) => FilterProducts();
        // Loading runs on Opened rather than in the constructor, so the async database work starts
        // once the window exists.
        Opened += async (_, _) => await LoadAllAsync();
    }

    private async Task LoadAllAsync()
    {
        try
        {
            // Each load uses its own short-lived context; products are read with AsNoTracking
            // because grid items are never saved back directly, since OnSaveProductTiersClick
            // fetches the product again by Id.
            await using var db = new AppDbContext();

            var promos = await PricingAndPromotionService.GetAllPromotionsAsync(db);
            GridPromotions.ItemsSource = promos;

            _allProducts = await db.Products.AsNoTracking()
                .Where(p => !p.IsArchived)
                .OrderBy(p => p.Name)
                .ToListAsync();

            // The first entry has a null Id, which becomes a null ProductId on the promotion, so
            // it is not tied to a single article and the category text can narrow it instead.
            var choices = new List<ProductChoice> { new(null, "— Tous les articles (ou catégorie) —") };
            choices.AddRange(_allProducts.Select(p => new ProductChoice(p.Id, $"{p.Name} ({p.Reference})")));
            CmbPromoProduct.ItemsSource = choices;
            CmbPromoProduct.SelectedIndex = 0;

            // Reapplies the current search text to the reloaded list, so the filter survives every
            // save.
            FilterProducts();
        }
        catch (Exception ex)
        {
            ShowFeedback("Erreur de chargement : " + ex.Message, isError: true);
        }
    }

    private void FilterProducts()
    {
        // Case-insensitive substring match on name or reference; a null reference never matches.
        // For example, "abc" matches reference "ABC-12".
        var q = (TxtProdSearch.Text ?? string.Empty).Trim().ToLowerInvariant();
        var filtered = string.IsNullOrWhiteSpace(q)
            ? _allProducts
            : _allProducts.Where(p => p.Name.ToLowerInvariant().Contains(q)
                                      || (p.Reference?.ToLowerInvariant().Contains(q) ?? false)).ToList();
        GridProducts.ItemsSource = filtered;
    }

    /// <summary>
    /// Shows only the input panel for the chosen type; for each of the four known codes exactly one
    /// panel is visible.
    /// </summary>
    private void OnPromoTypeChanged(object? sender, SelectionChangedEventArgs e)
    {
        var type = (CmbPromoType.SelectedItem as PromoTypeChoice)?.Code ?? "Pourcentage";
        PnlPercent.IsVisible = type == "Pourcentage";
        PnlFixed.IsVisible = type == "MontantFixe";
        PnlBuyXGetY.IsVisible = type == "XachetesYofferts";
        PnlTierPrice.IsVisible = type == "PrixDegressif";
    }

    private async void OnSavePromoClick(object? sender, RoutedEventArgs e)
    {
        var name = TxtPromoName.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(name))
        {
            ShowFeedback("Saisissez le libellé de la promotion.", isError: true);
            return;
        }

        // An empty date box gives null, leaving that end open; non-empty text that fails to parse
        // stops the save with a message.
        var debut = ParseFrenchDate(TxtDateDebut.Text);
        var fin = ParseFrenchDate(TxtDateFin.Text);
        if (!string.IsNullOrWhiteSpace(TxtDateDebut.Text) && debut is null)
        {
            ShowFeedback("Date de début invalide (format attendu : JJ/MM/AAAA).", isError: true);
            return;
        }
        if (!string.IsNullOrWhiteSpace(TxtDateFin.Text) && fin is null)
        {
            ShowFeedback("Date de fin invalide (format attendu : JJ/MM/AAAA).", isError: true);
            return;
        }

        var type = (CmbPromoType.SelectedItem as PromoTypeChoice)?.Code ?? "Pourcentage";
        var productId = (CmbPromoProduct.SelectedItem as ProductChoice)?.Id;

        // Every numeric field is filled from its control whatever the type. Empty buy and free
        // boxes default to 3 and 1, and the int casts truncate, so 3.7 becomes 3. MinQuantity
        // comes from the tier box only for PrixDegressif.
        var promo = new PosPromotion
        {
            Name = name,
            Type = type,
            Actif = true,
            DateDebut = debut,
            DateFin = fin,
            ProductId = productId,
            Categorie = TxtPromoCategory.Text?.Trim(),
            DiscountPercent = NumPromoPercent.Value ?? 0m,
            DiscountAmount = NumPromoFixed.Value ?? 0m,
            BuyQuantity = (int)(NumBuyQty.Value ?? 3m),
            FreeQuantity = (int)(NumFreeQty.Value ?? 1m),
            MinQuantity = type == "PrixDegressif" ? (NumTierMinQty.Value ?? 6m) : (NumPromoMinQty.Value ?? 1m),
            PromoUnitPrice = NumTierPrice.Value ?? 0m,
        };

        try
        {
            // New promotions are always saved as active; the name box is cleared only after
            // success, so a failed save keeps the input.
            await PricingAndPromotionService.SavePromotionAsync(promo, null);
            _changed = true;
            TxtPromoName.Text = string.Empty;
            await LoadAllAsync();
            ShowFeedback($"Promotion « {promo.Name} » enregistrée et active.", isError: false);
        }
        catch (Exception ex)
        {
            ShowFeedback(ex.Message, isError: true);
        }
    }

    private async void OnTogglePromoClick(object? sender, RoutedEventArgs e)
    {
        if (GridPromotions.SelectedItem is not PosPromotion p) return;
        try
        {
            // Flips Actif on the selected grid object itself and saves the whole object; the
            // reload then replaces the grid items.
            p.Actif = !p.Actif;
            await PricingAndPromotionService.SavePromotionAsync(p, null);
            _changed = true;
            await LoadAllAsync();
            ShowFeedback(p.Actif ? "Promotion activée." : "Promotion désactivée.", isError: false);
        }
        catch (Exception ex)
        {
            ShowFeedback(ex.Message, isError: true);
        }
    }

    private async void OnDeletePromoClick(object? sender, RoutedEventArgs e)
    {
        if (GridPromotions.SelectedItem is not PosPromotion p) return;
        try
        {
            // Deletes by Id; p is still held after the reload, so its name is available for the
            // message.
            await PricingAndPromotionService.DeletePromotionAsync(p.Id, null);
            _changed = true;
            await LoadAllAsync();
            ShowFeedback($"Promotion « {p.Name} » supprimée.", isError: false);
        }
        catch (Exception ex)
        {
            ShowFeedback(ex.Message, isError: true);
        }
    }

    /// <summary>
    /// Copies the selected product's tiers into the editors; a missing price is shown as 0.
    /// </summary>
    private void OnProductSelected(object? sender, SelectionChangedEventArgs e)
    {
        if (GridProducts.SelectedItem is not Product p) return;
        NumPrixDemiGros.Value = p.PrixDemiGros ?? 0m;
        NumSeuilDemiGros.Value = p.SeuilDemiGros;
        NumPrixGros.Value = p.PrixGros ?? 0m;
        NumSeuilGros.Value = p.SeuilGros;
    }

    private async void OnSaveProductTiersClick(object? sender, RoutedEventArgs e)
    {
        if (GridProducts.SelectedItem is not Product selected)
        {
            ShowFeedback("Sélectionnez d'abord un article dans la liste.", isError: true);
            return;
        }

        try
        {
            await using var db = new AppDbContext();
            // Fetches a tracked copy because the grid items come from an AsNoTracking query; if
            // the product no longer exists, the method returns without a message.
            var prod = await db.Products.FindAsync(selected.Id);
            if (prod is null) return;

            var pdg = NumPrixDemiGros.Value ?? 0m;
            var pg = NumPrixGros.Value ?? 0m;
            // A price of 0 or less is stored as null, meaning no tier, and thresholds are clamped
            // at 0. For example, PrixGros 0 becomes null and SeuilGros -5 becomes 0.
            prod.PrixDemiGros = pdg > 0 ? pdg : null;
            prod.SeuilDemiGros = Math.Max(0m, NumSeuilDemiGros.Value ?? 0m);
            prod.PrixGros = pg > 0 ? pg : null;
            prod.SeuilGros = Math.Max(0m, NumSeuilGros.Value ?? 0m);
            prod.DateModification = DateTime.Now;

            await db.SaveChangesAsync();
            _changed = true;
            await LoadAllAsync();
            ShowFeedback($"Grilles tarifaires enregistrées pour « {prod.Name} ».", isError: false);
        }
        catch (Exception ex)
        {
            ShowFeedback(ex.Message, isError: true);
        }
    }

    /// <summary>
    /// Accepts only day/month/year with slashes or ISO year-month-day, parsed with the invariant
    /// culture; any other text returns null.
    /// </summary>
    private static DateTime? ParseFrenchDate(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        if (DateTime.TryParseExact(raw.Trim(), new[] { "dd/MM/yyyy", "yyyy-MM-dd" },
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            return d;
        return null;
    }

    private void ShowFeedback(string msg, bool isError)
    {
        TxtFeedback.Text = msg;
        // Each colour comes from a theme resource key and falls back to the fixed hex value when
        // the key is not found.
        BrdFeedback.Background = ResolveBrush(isError ? "DangerBg" : "SuccessBg", isError ? "#FEE2E2" : "#DCFCE7");
        BrdFeedback.BorderBrush = ResolveBrush(isError ? "DangerBorder" : "SuccessBorder", isError ? "#FCA5A5" : "#86EFAC");
        TxtFeedback.Foreground = ResolveBrush(isError ? "DangerFg" : "SuccessFg", isError ? "#991B1B" : "#166534");
        BrdFeedback.IsVisible = true;
    }

    private Avalonia.Media.IBrush ResolveBrush(string key, string fallbackHex)
    {
        // Looks the key up for the current theme variant; a resource that exists but is not a
        // brush also falls back to the hex value.
        if (this.TryFindResource(key, ActualThemeVariant, out var res) && res is Avalonia.Media.IBrush b)
            return b;
        return Avalonia.Media.Brush.Parse(fallbackHex);
    }

    /// <summary>
    /// The flag becomes the result of a ShowDialog call that opened this window.
    /// </summary>
    private void OnCloseClick(object? sender, RoutedEventArgs e) => Close(_changed);
}
