/*
 * Looks up an article from the text typed or scanned into the query box and fills a read-only card
 * with its price, stock, location and variants. Both a text change and Enter run SearchAsync,
 * which opens a fresh database context for that call and tries three lookups in order: exact base
 * or variant code, then serial number, then a contains match on name, reference or barcode. The
 * first lookup that finds something calls DisplayProduct. For contains matches, RenderOtherMatches
 * also builds buttons for the runner-up products, and each button calls DisplayProduct again. The
 * only shared state is the set of named panels, whose visibility each step switches.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Interactivity;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Catalog;

namespace Mon_Gestionnaire_Pro.Views;

/// <summary>
/// Fast price / stock checker, meant for use with a barcode scanner.
/// Typing in the search box, or scanning with a barcode scanner injecting
/// its digits followed by <c>Enter</c>, runs a multi-layer lookup
/// (barcode / variant code → serial number → name, reference or barcode contains match) against the
/// live database, and displays the first matching article's TTC/HT price, stock level
/// and location in a single card.
///
/// This window is read-only — nothing is created or modified. When several articles
/// match the query, the best one is displayed and the others are listed so the user
/// can pick another one.
/// </summary>
public partial class PosPriceCheckWindow : Window
{
    /// <summary>
    /// Wires the handlers after InitializeComponent, because the named controls only exist once the
    /// markup has loaded.
    /// </summary>
    public PosPriceCheckWindow()
    {
        InitializeComponent();
        TxtQuery.TextChanged += OnTextChanged;
        TxtQuery.KeyDown += OnKeyDown;
        // Escape is handled at window level, so it closes the window whichever control has focus.
        KeyDown += OnCloseKeyDown;
        // Focus goes to the query box on load so that scanner keystrokes land in it straight away.
        Loaded += OnWindowLoaded;
    }

    /// <summary>
    /// Looks up a brush in the theme resources for the current theme variant. If the key is missing
    /// or the resource is not a brush, it parses the hex fallback instead, so the card still gets a
    /// colour.
    /// </summary>
    private Avalonia.Media.IBrush ResolveBrush(string key, string fallbackHex)
    {
        if (this.TryFindResource(key, this.ActualThemeVariant, out var resource) && resource is Avalonia.Media.IBrush brush)
            return brush;
        return Avalonia.Media.Brush.Parse(fallbackHex);
    }

    /// <summary>
    /// Rebuilds the whole card from the query on each call. Every exception is caught and logged,
    /// so callers that are async void never see one escape.
    /// </summary>
    private async Task SearchAsync(string raw)
    {
        // Trimming removes padding or a trailing newline that a scanner may add before the code is
        // compared.
        var q = raw.Trim();
        if (string.IsNullOrWhiteSpace(q))
        {
            // No query — keep the empty "ready" hint visible.
            PnlDetail.IsVisible = false;
            PnlMatches.IsVisible = false;
            PnlEmpty.IsVisible = true;
            TxtEmptyTitle.Text = "Prêt pour la vérification";
            TxtEmptySubtitle.Text = "Passez un article devant la douchette ou saisissez sa référence.";
            return;
        }

        try
        {
            await using var db = new AppDbContext();
            // The lowercased query is compared against lowercased columns, so the serial and
            // contains lookups ignore case.
            var qLower = q.ToLowerInvariant();

            // 1. Exact barcode — base code or variant code.
            var variantMatch = await VariantService.FindByCodeAsync(db, q);
            if (variantMatch != null)
            {
                // The product is reloaded with its Variants. DisplayProduct needs that list for
                // the variant rows and for the price of the highlighted variant. AsNoTracking fits
                // because nothing is saved.
                var product = await db.Products.AsNoTracking()
                    .Include(p => p.Variants)
                    .FirstOrDefaultAsync(p => p.Id == variantMatch.Product.Id);
                if (product != null)
                {
                    DisplayProduct(product, variantMatch.Variant);
                    // An exact code hit is unambiguous, so any list of alternatives left from an
                    // earlier query is hidden.
                    PnlMatches.IsVisible = false;
                    return;
                }
            }

            // 2. Serial number — attributed to its owning product (and its variant when known).
            var serial = await db.SerialNumbers.AsNoTracking()
                .Include(s => s.Product)
                .FirstOrDefaultAsync(s => s.Numero.ToLower() == qLower);
            if (serial?.Product != null)
            {
                // The serial row's Product is loaded without variants, so the product is fetched
                // again with Variants. That lets the serial's VariantId be resolved against the
                // loaded list.
                var product = await db.Products.AsNoTracking()
                    .Include(p => p.Variants)
                    .FirstOrDefaultAsync(p => p.Id == serial.ProductId);
                if (product != null)
                {
                    // A serial with no VariantId, or one whose id is not among the loaded
                    // variants, falls back to the base article's price and stock.
                    var variant = serial.VariantId.HasValue
                        ? product.Variants.FirstOrDefault(v => v.Id == serial.VariantId.Value)
                        : null;
                    // The serial number and its status are added to the meta line, for example
                    // "Série ABC123 (status)".
                    DisplayProduct(product, variant, $"Série {serial.Numero} ({serial.Statut})");
                    PnlMatches.IsVisible = false;
                    return;
                }
            }

            // 3. Name / reference / barcode contains match — exact-code hits first,
            //    then alphabetical by name.
            var matches = await db.Products.AsNoTracking()
                .Include(p => p.Variants)
                .Where(p => !p.IsArchived
                            && (p.Name.ToLower().Contains(qLower)
                                || (p.Reference != null && p.Reference.ToLower().Contains(qLower))
                                || (p.CodeBarre != null && p.CodeBarre.ToLower().Contains(qLower))))
                .OrderByDescending(p => (p.CodeBarre != null && p.CodeBarre.ToLower() == qLower)
                                        || (p.Reference != null && p.Reference.ToLower() == qLower))
                .ThenBy(p => p.Name)
                .Take(12)
                .ToListAsync();

            if (matches.Count == 0)
            {
                PnlDetail.IsVisible = false;
                PnlMatches.IsVisible = false;
                PnlEmpty.IsVisible = true;
                TxtEmptyTitle.Text = "Aucun article trouvé";
                TxtEmptySubtitle.Text = $"Aucun article ne correspond à « {q} ».";
                return;
            }

            // Show the best match immediately.
            DisplayProduct(matches[0], null);

            // If multiple products share those characters, also surface the others so
            // the user can pick if the top match isn't the intended one.
            RenderOtherMatches(matches.Skip(1).ToList());
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "PosPriceCheckWindow.SearchAsync");
        }
    }

    /// <summary>
    /// Shows a product in the detail card. When highlightVariant is null, the base article's price,
    /// stock, reference and barcode are used. The card is also reused when an alternative button is
    /// clicked.
    /// </summary>
    private void DisplayProduct(Product p, ProductVariant? highlightVariant, string? serialInfo = null)
    {
        PnlEmpty.IsVisible = false;
        PnlDetail.IsVisible = true;

        // Variant-aware price/stock — falls back to the base article when no variant matched.
        var price = highlightVariant != null ? VariantService.Price(p, highlightVariant) : p.Price;
        // The variant's own quantity replaces the article's, so a size or colour can show out of
        // stock while the article shows stock.
        var quantity = highlightVariant != null ? highlightVariant.Quantity : p.Quantity;
        var displayName = highlightVariant != null && !string.IsNullOrWhiteSpace(highlightVariant.Libelle)
            ? $"{p.Name} — {highlightVariant.Libelle}"
            : p.Name;

        TxtProdName.Text = displayName;

        var meta = new System.Collections.Generic.List<string>();
        // A reference line appears only when the base article has a reference, and in that case
        // the variant's reference is preferred when there is one. The barcode line, by contrast,
        // appears when either code is present.
        if (!string.IsNullOrWhiteSpace(p.Reference))
            meta.Add("Réf : " + (highlightVariant?.Reference ?? p.Reference));
        if (!string.IsNullOrWhiteSpace(highlightVariant?.CodeBarre ?? p.CodeBarre))
            meta.Add("CB : " + (highlightVariant?.CodeBarre ?? p.CodeBarre));
        if (!string.IsNullOrWhiteSpace(p.Categorie))
            meta.Add(p.Categorie!);
        if (!string.IsNullOrWhiteSpace(p.Marque))
            meta.Add(p.Marque!);
        if (!string.IsNullOrWhiteSpace(serialInfo))
            meta.Add(serialInfo!);
        TxtProdMeta.Text = string.Join(" • ", meta);

        // Prices — TTC is what the customer pays; HT is derived from it at the product's tax rate.
        TxtPriceTtc.Text = AppConfig.FormatAmount(price);
        // HT is derived from TTC, not stored. For a price of 120 at 20 %, 120 / 1.20 = 100.00,
        // rounded to two decimals. A rate of zero or below shows HT equal to TTC and labels the
        // item as exempt.
        var priceHt = p.TauxTva > 0 ? Math.Round(price / (1m + (p.TauxTva / 100m)), 2) : price;
        // The G29 format prints the rate without trailing zeros, so 20.00 is shown as "20".
        TxtPriceHtVat.Text = p.TauxTva > 0
            ? $"HT : {AppConfig.FormatAmount(priceHt)} • TVA {p.TauxTva:G29} %"
            : "Exonéré de TVA (0 %)";

        // A minimum sale price of zero or below counts as not set.
        TxtMinPrice.Text = p.PrixVenteMin > 0 ? AppConfig.FormatAmount(p.PrixVenteMin) : "Non défini";
        TxtLocation.Text = string.IsNullOrWhiteSpace(p.Emplacement) ? "Non renseigné" : p.Emplacement.Trim();

        // Stock
        if (!p.IsStocked)
        {
            TxtStockQty.Text = "Service / Non stocké";
            TxtStockBadge.Text = p.ItemTypeLabel;
            BrdStockBadge.Background = ResolveBrush("SurfaceSubtle", "#F1F5F9");
            TxtStockBadge.Foreground = ResolveBrush("TextSecondary", "#475569");
        }
        else if (quantity <= 0)
        {
            TxtStockQty.Text = "0 (Rupture)";
            TxtStockBadge.Text = "Rupture de stock";
            BrdStockBadge.Background = ResolveBrush("DangerBg", "#FEE2E2");
            TxtStockBadge.Foreground = ResolveBrush("DangerFg", "#991B1B");
        }
        else if (quantity <= p.StockMinimum)
        {
            // Products that allow decimal quantities are formatted by the product itself. Other
            // products use Qty.Format with the unit appended.
            TxtStockQty.Text = p.AllowsDecimalQuantity ? p.FormatQuantity(quantity) : Qty.Format(quantity) + " " + p.UniteMesure;
            TxtStockBadge.Text = "Stock faible";
            BrdStockBadge.Background = ResolveBrush("WarningBg", "#FEF3C7");
            TxtStockBadge.Foreground = ResolveBrush("WarningFg", "#B45309");
        }
        else
        {
            TxtStockQty.Text = p.AllowsDecimalQuantity ? p.FormatQuantity(quantity) : Qty.Format(quantity) + " " + p.UniteMesure;
            TxtStockBadge.Text = "En stock";
            BrdStockBadge.Background = ResolveBrush("SuccessBg", "#DCFCE7");
            TxtStockBadge.Foreground = ResolveBrush("SuccessFg", "#166534");
        }

        // The purchase-unit conversion is shown only when a purchase unit is set and the factor is
        // above 1. For example, UniteMesure "pièce", UniteAchat "carton" and factor 12 give "pièce
        // (1 carton = 12)".
        TxtUnitInfo.Text = !string.IsNullOrWhiteSpace(p.UniteAchat) && p.FacteurConversion > 1
            ? $"{p.UniteMesure} (1 {p.UniteAchat} = {p.FacteurConversion:G29})"
            : p.UniteMesure;

        TxtWarranty.Text = p.DureeGarantieMois > 0
            ? $"{p.DureeGarantieMois} mois"
            : "Aucune";

        // Variants matrix (when the product has variants)
        PnlVariantsList.Children.Clear();
        // Archived and default variants are left out of the list, and the rest are ordered by
        // SortOrder, then by Libelle. A product without HasVariants gets an empty list, which
        // hides the panel.
        var variants = p.HasVariants
            ? p.Variants.Where(v => !v.IsArchived && !v.IsDefault).OrderBy(v => v.SortOrder).ThenBy(v => v.Libelle).ToList()
            : new System.Collections.Generic.List<ProductVariant>();

        if (variants.Count > 0)
        {
            PnlVariants.IsVisible = true;
            // The brushes are resolved once before the loop and shared by every row.
            var surfaceBg = ResolveBrush("SurfaceSubtle", "#F8FAFC");
            var textPrimary = ResolveBrush("TextPrimary", "#0F172A");
            var textSecondary = ResolveBrush("TextSecondary", "#475569");
            var accentText = ResolveBrush("AccentText", "#1D4ED8");
            foreach (var v in variants)
            {
                var row = new Border
                {
                    Background = surfaceBg,
                    CornerRadius = new Avalonia.CornerRadius(6),
                    Padding = new Avalonia.Thickness(10, 6)
                };
                // Each row has three columns: the label takes the remaining width, then stock,
                // then price in the two auto columns.
                var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
                grid.Children.Add(new TextBlock
                {
                    Text = v.Libelle,
                    FontSize = 12,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = textPrimary,
                    VerticalAlignment = VerticalAlignment.Center
                });
                grid.Children.Add(new TextBlock
                {
                    Text = "Stock : " + Qty.Format(v.Quantity),
                    FontSize = 11.5,
                    Foreground = textSecondary,
                    Margin = new Avalonia.Thickness(10, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    [Grid.ColumnProperty] = 1
                });
                grid.Children.Add(new TextBlock
                {
                    Text = AppConfig.FormatAmount(VariantService.Price(p, v)),
                    FontSize = 12,
                    FontWeight = FontWeight.Bold,
                    Foreground = accentText,
                    VerticalAlignment = VerticalAlignment.Center,
                    [Grid.ColumnProperty] = 2
                });
                row.Child = grid;
                PnlVariantsList.Children.Add(row);
            }
        }
        else
        {
            PnlVariants.IsVisible = false;
        }
    }

    /// <summary>
    /// Builds one clickable card per runner-up product. An empty list hides the panel, so a single
    /// match shows no alternatives.
    /// </summary>
    private void RenderOtherMatches(System.Collections.Generic.List<Product> others)
    {
        PnlMatchesList.Children.Clear();
        if (others.Count == 0)
        {
            PnlMatches.IsVisible = false;
            return;
        }

        PnlMatches.IsVisible = true;
        var cardBg = ResolveBrush("SurfaceCard", "#FFFFFF");
        var border = ResolveBrush("BorderSubtle", "#E2E8F0");
        var textPrimary = ResolveBrush("TextPrimary", "#0F172A");
        var accentText = ResolveBrush("AccentText", "#1D4ED8");
        foreach (var p in others)
        {
            var captured = p;
            var btn = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Background = cardBg,
                BorderBrush = border,
                BorderThickness = new Avalonia.Thickness(1),
                CornerRadius = new Avalonia.CornerRadius(8),
                Padding = new Avalonia.Thickness(10, 7),
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
            grid.Children.Add(new TextBlock
            {
                Text = $"{captured.Name} ({captured.Reference})",
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                Foreground = textPrimary,
                TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis
            });
            grid.Children.Add(new TextBlock
            {
                Text = captured.StockPillText,
                FontSize = 11,
                Foreground = ResolveBrush("TextSecondary", "#64748B"),
                Margin = new Avalonia.Thickness(10, 0),
                [Grid.ColumnProperty] = 1
            });
            grid.Children.Add(new TextBlock
            {
                Text = captured.FormattedPrice,
                FontSize = 12,
                FontWeight = FontWeight.Bold,
                Foreground = accentText,
                [Grid.ColumnProperty] = 2
            });
            btn.Content = grid;
            // Clicking a card shows that product with no highlighted variant. The alternatives
            // list stays visible, so the user can switch between products.
            btn.Click += (_, _) => DisplayProduct(captured, null);
            PnlMatchesList.Children.Add(btn);
        }
    }

    private void OnClearClick(object? sender, RoutedEventArgs e)
    {
        // Clearing the text raises TextChanged, which runs SearchAsync with an empty query and
        // restores the "ready" hint.
        TxtQuery.Text = string.Empty;
        TxtQuery.Focus();
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Runs on every keystroke, including each digit a scanner injects, so the card updates while
    /// the code is typed.
    /// </summary>
    private async void OnTextChanged(object? sender, Avalonia.Controls.TextChangedEventArgs e)
    {
        await SearchAsync(TxtQuery.Text ?? string.Empty);
    }

    private async void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Marking Enter as handled stops it going further. The search then runs again on the
            // full text.
            e.Handled = true;
            await SearchAsync(TxtQuery.Text ?? string.Empty);
            // Selecting all the text means the next scan or keystroke replaces the old query
            // instead of being appended to it.
            TxtQuery.SelectAll();
        }
    }

    private void OnCloseKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            Close();
        }
    }

    private void OnWindowLoaded(object? sender, RoutedEventArgs e)
    {
        TxtQuery.Focus();
    }
}
