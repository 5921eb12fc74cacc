/*
 * Lets the cashier pick a customer credit note to apply to the point-of-sale cart. When the window
 * opens, and on every change to the search text, LoadAsync asks CreditNoteService for available
 * vouchers, filtered by the optional customer id and the search text, and fills the grid. Enter in
 * the search box, a double tap or Apply stores the selected note in SelectedVoucher and closes
 * with it as the dialog result. Escape or Cancel close with null.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.Views;

/// <summary>
/// Fenêtre de sélection d'un avoir client (bon d'achat) à appliquer au panier POS.
/// </summary>
public partial class PosVoucherPickerWindow : Window
{
    /// <summary>
    /// Null when built through the parameterless constructor.
    /// </summary>
    private readonly int? _preferredCustomerId;

    public CreditNote? SelectedVoucher { get; private set; }

    public PosVoucherPickerWindow() : this(null) { }

    public PosVoucherPickerWindow(int? preferredCustomerId)
    {
        InitializeComponent();
        _preferredCustomerId = preferredCustomerId;

        TxtSearch.TextChanged += OnSearchTextChanged;
        TxtSearch.KeyDown += OnSearchKeyDown;
        KeyDown += OnWindowKeyDown;
        Opened += OnWindowOpened;
    }

    private async Task LoadAsync()
    {
        try
        {
            var vouchers = await CreditNoteService.GetAvailableVouchersAsync(
                _preferredCustomerId, TxtSearch.Text);

            GridVouchers.ItemsSource = vouchers;
            TxtEmpty.IsVisible = vouchers.Count == 0;
            // Preselecting the first row lets Enter or Apply act at once without clicking a row.
            if (vouchers.Count > 0) GridVouchers.SelectedItem = vouchers[0];
            BtnApply.IsEnabled = vouchers.Count > 0;
        }
        catch (Exception ex)
        {
            // On failure the grid keeps its previous rows and the error is only logged.
            LoggerService.LogException(ex, "PosVoucherPickerWindow.LoadAsync");
        }
    }

    private async void OnSearchTextChanged(object? sender, TextChangedEventArgs e)
    {
        await LoadAsync();
    }

    private void OnSearchKeyDown(object? sender, KeyEventArgs e)
    {
        // With no row selected, Enter is left unhandled and the window stays open.
        if (e.Key == Key.Enter && GridVouchers.SelectedItem is CreditNote cn)
        {
            e.Handled = true;
            SelectAndClose(cn);
        }
    }

    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            Close(null);
        }
    }

    private async void OnWindowOpened(object? sender, EventArgs e)
    {
        await LoadAsync();
        TxtSearch.Focus();
    }

    private void OnGridDoubleTapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        if (GridVouchers.SelectedItem is CreditNote cn)
            SelectAndClose(cn);
    }

    private void OnApplyClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (GridVouchers.SelectedItem is CreditNote cn)
            SelectAndClose(cn);
    }

    /// <summary>
    /// Setting the property and the dialog result together means callers can read either one.
    /// </summary>
    private void SelectAndClose(CreditNote cn)
    {
        SelectedVoucher = cn;
        Close(cn);
    }

    private void OnCancelClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        SelectedVoucher = null;
        Close(null);
    }
}
