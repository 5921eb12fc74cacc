/*
 * Lets a cashier pick a finished sale and turn some of its unreturned items into an exchange
 * voucher. Typing in the search box reloads the eligible sales. For the chosen sale,
 * BuildReturnEditors builds one editable row per line that still has quantity left, and each
 * ReturnLineEditor keeps that row's controls. UpdateTotal reads those editors for the running
 * credit. Validation sends the checked lines to CreditNoteService, asking for an administrator
 * login when the preview requires one. The new voucher and the sale's customer are then exposed to
 * the caller before the window closes.
 */
using Avalonia.Controls;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.Views;

public partial class PosQuickExchangeWindow : Window
{
    /// <summary>
    /// Ties one returnable sale line to its checkbox, quantity and state controls, plus the unit
    /// price fixed when the row was built, so totals and validation read the user's choices without
    /// walking the visual tree.
    /// </summary>
    private sealed class ReturnLineEditor
    {
        public Models.SaleLine SaleLine { get; init; } = null!;
        public CheckBox CheckBox { get; init; } = null!;
        public NumericUpDown QtyControl { get; init; } = null!;
        public ComboBox StateCombo { get; init; } = null!;
        public decimal UnitTtc { get; init; }
    }

    /// <summary>
    /// Rebuilt together with PnlReturnLines, so it always describes exactly the rows on screen.
    /// </summary>
    private readonly List<ReturnLineEditor> _editors = new();
    private Models.Sale? _selectedSale;
    /// <summary>
    /// Set only after a credit note is created successfully, for the caller to read once the dialog
    /// returns.
    /// </summary>
    public Models.CreditNote? CreatedExchangeVoucher { get; private set; }
    public Models.Customer? OriginCustomer { get; private set; }

    public PosQuickExchangeWindow()
    {
        InitializeComponent();

        // Every text change reruns the whole query with a fresh context. Opened does the first
        // load, so the grid is filled before focus moves to the search box.
        TxtSaleSearch.TextChanged += async (_, _) => await LoadSalesAsync();
        Opened += async (_, _) =>
        {
            await LoadSalesAsync();
            TxtSaleSearch.Focus();
        };
    }

    /// <summary>
    /// Uses the theme resource for the current variant when it is a brush, otherwise parses the hex
    /// colour.
    /// </summary>
    private Avalonia.Media.IBrush ResolveBrush(string key, string fallbackHex)
    {
        if (this.TryFindResource(key, ActualThemeVariant, out var rsc) && rsc is Avalonia.Media.IBrush br)
            return br;
        return Avalonia.Media.Brush.Parse(fallbackHex);
    }

    private async Task LoadSalesAsync()
    {
        try
        {
            await using var db = new AppDbContext();
            // The search is lower-cased and matched against the lower-cased Numero or NomClient. A
            // blank search lists every eligible sale.
            var q = (TxtSaleSearch.Text ?? string.Empty).Trim().ToLowerInvariant();
            var query = db.Sales.AsNoTracking()
                .Include(s => s.Customer)
                .Include(s => s.Lines)
                .Where(s => s.Statut != "Annulée" && s.Statut != "Brouillon" && s.EtatAvoir != "Total");

            if (!string.IsNullOrWhiteSpace(q))
            {
                query = query.Where(s => (s.Numero != null && s.Numero.ToLower().Contains(q)) || (s.NomClient != null && s.NomClient.ToLower().Contains(q)));
            }

            // Take(40) applies before the in-memory filter below, so fewer than 40 sales can show
            // even when more eligible ones exist.
            var sales = await query.OrderByDescending(s => s.DateVente).Take(40).ToListAsync();
            
            // Filter by lines that can still be returned
            sales = sales.Where(s => s.Lines.Any(l => l.Quantite > l.QuantiteRetournee)).ToList();

            GridSales.ItemsSource = sales;
            if (sales.Count > 0)
            {
                // Preselects the newest remaining sale.
                GridSales.SelectedItem = sales[0];
            }
            else
            {
                // With no match, the previous sale's rows are dropped so they cannot be validated.
                // UpdateTotal then disables the button.
                _selectedSale = null;
                PnlReturnLines.Children.Clear();
                _editors.Clear();
                UpdateTotal();
            }
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, $"{nameof(PosQuickExchangeWindow)}.{nameof(LoadSalesAsync)}");
        }
    }

    private void OnSaleSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        _selectedSale = GridSales.SelectedItem as Models.Sale;
        BuildReturnEditors();
    }

    /// <summary>
    /// Discards any earlier rows and builds a card for each line of the selected sale that still
    /// has quantity left to return.
    /// </summary>
    private void BuildReturnEditors()
    {
        PnlReturnLines.Children.Clear();
        _editors.Clear();
        BrdError.IsVisible = false;

        if (_selectedSale == null) { UpdateTotal(); return; }

        var panelBg = ResolveBrush("SurfaceSubtle", "#F8FAFC");
        var panelBorder = ResolveBrush("BorderSubtle", "#E2E8F0");
        var panelFg = ResolveBrush("TextPrimary", "#0F172A");
        var panelFgMuted = ResolveBrush("TextSecondary", "#64748B");

        foreach (var line in _selectedSale.Lines.Where(l => l.Quantite > l.QuantiteRetournee))
        {
            // For example, Quantite 3 with QuantiteRetournee 1 leaves 2 returnable.
            var maxReturnableQty = Math.Max(0m, line.Quantite - line.QuantiteRetournee);
            // Unit price comes from the line total. TotalTTC 2500 over 3 gives 833.33, which
            // Math.Round turns into 833. A zero quantity falls back to PrixUnitaire.
            var unitTtc = line.Quantite > 0m ? Math.Round(line.TotalTTC / line.Quantite) : line.PrixUnitaire;

            var cb = new CheckBox
            {
                Content = line.EffectiveProductName ?? "",
                FontSize = 12.5,
                FontWeight = Avalonia.Media.FontWeight.SemiBold,
                Foreground = panelFg,
                IsChecked = false
            };

            // Quantity is bounded from 1 to the remaining amount. Serial-numbered lines are
            // disabled, so they stay at 1.
            var upd = new NumericUpDown
            {
                Minimum = line.SerialNumberId.HasValue ? 1m : 1m,
                Maximum = maxReturnableQty,
                Value = Math.Min(1m, maxReturnableQty),
                Increment = 1m,
                FormatString = "0.##",
                Width = 86,
                Height = 32,
                IsEnabled = !line.SerialNumberId.HasValue
            };

            // The selected text is sent as EtatRetour, with the first option as the default.
            var co = new ComboBox
            {
                ItemsSource = new[] { "Revendable", "Défectueux" },
                SelectedIndex = 0,
                Width = 125,
                Height = 32,
                FontSize = 11.5
            };

            // Any change to a checkbox or quantity recalculates the credit.
            cb.IsCheckedChanged += (_, _) => UpdateTotal();
            upd.ValueChanged += (_, _) => UpdateTotal();

            var editor = new ReturnLineEditor
            {
                SaleLine = line,
                CheckBox = cb,
                QtyControl = upd,
                StateCombo = co,
                UnitTtc = unitTtc
            };
            _editors.Add(editor);

            // Rich Modern Horizontal Row item
            var card = new Border
            {
                Background = panelBg,
                BorderBrush = panelBorder,
                BorderThickness = new Avalonia.Thickness(1),
                CornerRadius = new Avalonia.CornerRadius(8),
                Padding = new Avalonia.Thickness(10, 8),
                Child = new StackPanel
                {
                    Spacing = 6,
                    Children =
                    {
                        cb,
                        new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                            Children =
                            {
                                new TextBlock
                                {
                                    Text = $"Dispo : {Qty.Format(maxReturnableQty)} • P.U. : {AppConfig.FormatAmount(unitTtc)}",
                                    FontSize = 11,
                                    Foreground = panelFgMuted,
                                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                                },
                                new StackPanel
                                {
                                    Orientation = Avalonia.Layout.Orientation.Horizontal,
                                    Spacing = 6,
                                    [Grid.ColumnProperty] = 1,
                                    Children = { upd, co }
                                }
                            }
                        }
                    }
                }
            };

            PnlReturnLines.Children.Add(card);
        }

        UpdateTotal();
    }

    /// <summary>
    /// Sums the rounded unit price times quantity over checked rows only. At 833 with a quantity of
    /// 2, a row adds 1666. The button is enabled only for a positive total and a selected sale.
    /// </summary>
    private void UpdateTotal()
    {
        decimal total = 0m;
        foreach (var ed in _editors)
        {
            if (ed.CheckBox.IsChecked == true && ed.QtyControl.Value is decimal qty && qty > 0)
            {
                total += Math.Round(ed.UnitTtc * qty);
            }
        }

        TxtExchangeCreditTotal.Text = AppConfig.FormatAmount(total);
        BtnValidateExchange.IsEnabled = total > 0 && _selectedSale != null;
    }

    /// <summary>
    /// Collects the checked lines, gets a preview to learn whether an administrator must approve,
    /// then creates the credit note as a voucher and returns it through Close.
    /// </summary>
    private async void OnValidateExchangeClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        BrdError.IsVisible = false;
        if (_selectedSale == null) return;

        var currentUser = CurrentSession.CurrentUser;
        if (currentUser == null) { ShowError("Aucun utilisateur authentifié."); return; }

        // A cleared quantity is null, which fails the > 0 test, so every line that reaches the
        // Select has a value.
        var lines = _editors
            .Where(ed => ed.CheckBox.IsChecked == true && ed.QtyControl.Value > 0)
            .Select(ed => new CreditNoteLineRequest
            {
                SaleLineId = ed.SaleLine.Id,
                Quantite = ed.QtyControl.Value!.Value,
                SerialNumberId = ed.SaleLine.SerialNumberId,
                EtatRetour = ed.StateCombo.SelectedItem as string ?? "Revendable"
            })
            .ToList();

        if (lines.Count == 0)
        {
            ShowError("Cochez au moins un article ramené par le client.");
            return;
        }

        var req = new CreditNoteCreateRequest
        {
            SaleId = _selectedSale.Id,
            Motif = "Client insatisfait",
            Commentaire = "Échange direct en caisse",
            Lines = lines,
            KeepAsVoucher = true
        };

        // The button stays disabled while the service calls run, to block repeat submissions. It
        // is re-enabled on cancel or error and left disabled on success, since the window closes.
        BtnValidateExchange.IsEnabled = false;
        try
        {
            var preview = await CreditNoteService.CalculatePreviewAsync(req, currentUser);

            string? adminName = null;
            if (preview.RequiresAdminAuth)
            {
                // The dialog returns the authenticated user, or null if cancelled. The admin's
                // DisplayName is passed to creation to record who approved.
                var switchWin = new PosLockSwitchWindow(requireAdmin: true, promptMessage: preview.AdminAuthReason ?? "Autorisation administrateur requise pour cet échange.", allowCancel: true);
                var authed = await switchWin.ShowDialog<Models.User?>(this);
                if (authed == null) { BtnValidateExchange.IsEnabled = true; return; }
                adminName = authed.DisplayName;
            }

            // On success the voucher and the sale's customer are published before Close hands the
            // voucher back to the caller.
            var voucher = await CreditNoteService.CreateCreditNoteAsync(req, currentUser, adminName);
            CreatedExchangeVoucher = voucher;
            OriginCustomer = _selectedSale.Customer;
            Close(voucher);
        }
        catch (Exception ex)
        {
            // Any service failure is shown in the error panel, and the window stays open for
            // another try.
            ShowError(ex.Message);
            BtnValidateExchange.IsEnabled = true;
        }
    }

    private void ShowError(string msg)
    {
        TxtError.Text = msg;
        BrdError.IsVisible = true;
    }

    /// <summary>
    /// Closes with null so the caller sees that no exchange was made.
    /// </summary>
    private void OnCancelClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        CreatedExchangeVoucher = null;
        Close(null);
    }
}
