/*
 * Builds the stock card of one product for a chosen period and exposes it as bindable properties.
 * The constructor stores the product id and a context factory. LoadAsync opens a fresh context,
 * turns the selected period into date bounds and asks StockMovementService for the card. It then
 * copies the card's rows, totals and discrepancy state into the observable properties. Changing
 * the period index reruns LoadAsync, and export only passes the last loaded Card to a delegate set
 * by the view.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>Fiche de stock d'un produit — page utilitaire.</summary>
public partial class StockCardViewModel : ViewModelBase
{
    private readonly int _productId;
    private readonly Func<AppDbContext> _newContext;

    [ObservableProperty] private string _title = "Fiche de stock";
    [ObservableProperty] private string _subtitle = string.Empty;
    [ObservableProperty] private int _selectedPeriodIndex; // 0 = depuis l'origine

    [ObservableProperty] private ObservableCollection<StockCardRow> _rows = new();
    [ObservableProperty] private decimal _stockInitial;
    [ObservableProperty] private decimal _stockFinal;
    [ObservableProperty] private string _entreesDisplay = "+0";
    [ObservableProperty] private string _sortiesDisplay = "−0";
    [ObservableProperty] private bool _isEmpty = true;
    [ObservableProperty] private bool _hasEcart;
    [ObservableProperty] private string _ecartMessage = string.Empty;
    [ObservableProperty] private string _errorMessage = string.Empty;

    public StockCard? Card { get; private set; }

    public string[] PeriodOptions { get; } =
        ["Depuis l'origine", "Ce mois-ci", "Mois précédent", "30 derniers jours", "Cette année"];

    /// <summary>Rendu PDF (branché par la vue).</summary>
    public Func<StockCard, Task>? ExportPdfAsync { get; set; }

    public StockCardViewModel(int productId, Func<AppDbContext>? contextFactory = null)
    {
        _productId = productId;
        // Without a factory, each load creates its own AppDbContext; tests or callers can supply a
        // different factory.
        _newContext = contextFactory ?? (() => new AppDbContext());
    }

    /// <summary>
    /// The returned task is discarded, so any failure is reported only through LoadAsync's own
    /// catch block.
    /// </summary>
    partial void OnSelectedPeriodIndexChanged(int value) => _ = LoadAsync();

    /// <summary>Borne de la période sélectionnée.</summary>
    private (DateTime? from, DateTime? to) Range()
    {
        // Index 0 is the extra "Depuis l'origine" entry that PeriodOptions places before the
        // PeriodFilter periods. The other indexes are therefore shifted: index 2 ("Mois
        // précédent") calls PeriodFilter.Range(1).
        if (SelectedPeriodIndex == 0)
            return (null, null); // depuis l'origine
        var (from, to) = PeriodFilter.Range(SelectedPeriodIndex - 1);
        // The upper bound from PeriodFilter is moved one day earlier before it reaches the
        // service, and a null bound stays null.
        return (from, to?.AddDays(-1));
    }

    public async Task LoadAsync()
    {
        try
        {
            ErrorMessage = string.Empty;
            // A new context is created for each load and disposed when the method ends.
            await using var db = _newContext();
            var (from, to) = Range();
            var card = await StockMovementService.GetStockCardAsync(db, _productId, from, to);
            Card = card;

            Title = "Fiche de stock — " + card.Product.Name;
            Subtitle = $"Référence : {card.Product.Reference}  |  Stock actuel : {card.Product.FormatQuantity(card.Product.Quantity)}  |  {card.PeriodeDisplay}";

            // Rows is replaced by a new collection rather than edited in place, so the view is
            // notified through a single property change.
            Rows = new ObservableCollection<StockCardRow>(card.Rows);
            StockInitial = card.StockInitial;
            StockFinal = card.StockFinal;
            EntreesDisplay = "+" + Common.Qty.Format(card.TotalEntrees);
            SortiesDisplay = "−" + Common.Qty.Format(card.TotalSorties);
            IsEmpty = card.Rows.Count == 0;

            HasEcart = card.HasEcart;
            // The message appears only when the card reports a gap, and it compares the product's
            // current quantity with the card's computed final stock.
            EcartMessage = card.HasEcart
                ? $"Le stock actuel ({Common.Qty.Format(card.Product.Quantity)}) diffère du stock final de la fiche ({Common.Qty.Format(card.StockFinal)}) : des mouvements manquent au journal. Un administrateur peut le corriger avec « Contrôler le stock »."
                : string.Empty;
        }
        catch (Exception ex)
        {
            // On failure, the error is logged and shown, while the values from the previous
            // successful load stay displayed.
            LoggerService.LogException(ex, "StockCardViewModel.LoadAsync");
            ErrorMessage = "Chargement impossible : " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task ExportAsync()
    {
        // Export does nothing until a load has succeeded and the view has assigned ExportPdfAsync.
        if (Card != null && ExportPdfAsync != null)
            await ExportPdfAsync(Card);
    }
}
