/*
 * Models one line of a sales document that works out its own discount, pre-tax, VAT and
 * total-with-tax figures, plus a card model used to pick a document type. Every hook that fires
 * when a priced field changes runs Recalculate and then calls the callback the owner passed in, so
 * the owner can refresh its document totals. A reentrancy flag lets Recalculate write back the
 * discount field it derives without starting itself again. The card model re-announces its two
 * colour properties each time its selection changes.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.ViewModels;

public partial class SalesDocumentLineItemViewModel : ObservableObject
{
    private readonly Action _onChanged;

    public SalesDocumentLineItemViewModel(Action onChanged)
    {
        _onChanged = onChanged;
        // Gives the line valid totals from the start. With the defaults, quantity 1 and price 0,
        // every total is 0 and the text reads "0 FCFA".
        Recalculate();
    }

    // Propriétés pour le suivi des lignes physiques du catalogue (produits et variantes)
    public int? ProductId { get; set; }
    public Product? Product { get; set; }
    public int? VariantId { get; set; }
    /// <summary>
    /// Falls back to 3 decimals when no product is attached.
    /// </summary>
    public int QuantityDecimals => Product?.QuantityDecimals ?? 3;

    [ObservableProperty]
    private int _lineNumber;

    [ObservableProperty]
    private string _description = string.Empty;

    [ObservableProperty]
    private string _details = string.Empty;

    [ObservableProperty]
    private decimal _quantite = 1m;

    [ObservableProperty]
    private decimal _prixUnitaire;

    [ObservableProperty]
    private decimal _remiseValeur;

    [ObservableProperty]
    private decimal _remisePourcentage;

    [ObservableProperty]
    private string _remiseType = "%";

    [ObservableProperty]
    private decimal _tauxTva = 18m;

    [ObservableProperty]
    private decimal _totalLigneHt;

    [ObservableProperty]
    private decimal _totalLigneTva;

    [ObservableProperty]
    private decimal _totalLigneTtc;

    public ObservableCollection<decimal> TvaRates { get; } = new ObservableCollection<decimal> { 18m, 0m };
    public ObservableCollection<string> RemiseTypes { get; } = new ObservableCollection<string> { "%", "FCFA" };

    [ObservableProperty]
    private string _formattedTotalLigneTtc = "0 FCFA";

    private bool _recalculating;

    public void Recalculate()
    {
        // Writing RemiseValeur or RemisePourcentage below fires their change hooks, which call
        // Recalculate again. This early return stops that nested pass, and the outer pass finishes
        // with the values it has already computed.
        if (_recalculating)
        {
            return;
        }

        _recalculating = true;
        try
        {
            // The base is rounded to whole units, for example 2.5 × 1001 = 2502.5, which becomes
            // 2503.
            var baseHt = Math.Round(Quantite * PrixUnitaire, MidpointRounding.AwayFromZero);
            var calculatedRemisValeur = 0m;

            // In percent mode the amount comes from the percentage, for example 10% of 2503 =
            // 250.3, which becomes 250. When the active input is 0, no discount applies and the
            // other discount field keeps its old value.
            if (RemiseType == "%" && RemisePourcentage > 0m)
            {
                calculatedRemisValeur = Math.Round(baseHt * (RemisePourcentage / 100m), MidpointRounding.AwayFromZero);
                if (RemiseValeur != calculatedRemisValeur)
                {
                    RemiseValeur = calculatedRemisValeur;
                }
            }
            else if (RemiseType == "FCFA" && RemiseValeur > 0m)
            {
                // In amount mode the amount leads and the percentage is derived to 2 decimals, for
                // example 250 / 2503 gives 9.99. A base of 0 gives 0% so there is no division by
                // zero.
                calculatedRemisValeur = Math.Round(RemiseValeur, MidpointRounding.AwayFromZero);
                var calculatedPourcentage = baseHt > 0m ? Math.Round((calculatedRemisValeur / baseHt) * 100m, 2) : 0m;
                if (RemisePourcentage != calculatedPourcentage)
                {
                    RemisePourcentage = calculatedPourcentage;
                }
            }

            // Keeps the discount between 0 and the base, so the pre-tax total can't go negative.
            calculatedRemisValeur = Math.Min(baseHt, Math.Max(0m, calculatedRemisValeur));
            var totalHt = baseHt - calculatedRemisValeur;
            // VAT is charged on the discounted amount and rounded to whole units, for example 2253
            // × 18% = 405.54, which becomes 406, giving a total of 2659.
            var totalTva = Math.Round(totalHt * (TauxTva / 100m), MidpointRounding.AwayFromZero);
            var totalTtc = totalHt + totalTva;

            TotalLigneHt = totalHt;
            TotalLigneTva = totalTva;
            TotalLigneTtc = totalTtc;
            FormattedTotalLigneTtc = $"{TotalLigneTtc:N0} FCFA";
        }
        finally
        {
            _recalculating = false;
        }
    }

    /// <summary>
    /// Only tells the owner; the description has no effect on the totals.
    /// </summary>
    partial void OnDescriptionChanged(string value)
    {
        _onChanged?.Invoke();
    }

    partial void OnQuantiteChanged(decimal value)
    {
        Recalculate();
        _onChanged?.Invoke();
    }

    partial void OnPrixUnitaireChanged(decimal value)
    {
        Recalculate();
        _onChanged?.Invoke();
    }

    partial void OnRemiseValeurChanged(decimal value)
    {
        Recalculate();
        _onChanged?.Invoke();
        // RemiseSaisie reads this field, so bound views must refresh it.
        OnPropertyChanged(nameof(RemiseSaisie));
    }

    partial void OnRemisePourcentageChanged(decimal value)
    {
        Recalculate();
        _onChanged?.Invoke();
        OnPropertyChanged(nameof(RemiseSaisie));
    }

    partial void OnRemiseTypeChanged(string value)
    {
        Recalculate();
        _onChanged?.Invoke();
        OnPropertyChanged(nameof(RemiseDecimals));
        OnPropertyChanged(nameof(RemiseSaisie));
    }

    /// <summary>
    /// A rate that isn't in the list, such as one set from a saved line, is added so the selector
    /// can show it.
    /// </summary>
    partial void OnTauxTvaChanged(decimal value)
    {
        if (!TvaRates.Contains(value))
        {
            TvaRates.Add(value);
        }
        Recalculate();
        _onChanged?.Invoke();
    }

    /// <summary>
    /// A single discount input that reads and writes the percentage or the amount, depending on
    /// RemiseType. If the value is unchanged, the field hooks don't fire, so the explicit
    /// recalculation and notifications below still run.
    /// </summary>
    public decimal RemiseSaisie
    {
        get => RemiseType == "%" ? RemisePourcentage : RemiseValeur;
        set
        {
            if (RemiseType == "%")
            {
                RemisePourcentage = value;
            }
            else
            {
                RemiseValeur = value;
            }
            Recalculate();
            _onChanged?.Invoke();
            OnPropertyChanged(nameof(RemiseSaisie));
        }
    }

    public int RemiseDecimals => RemiseType == "%" ? 2 : 0;
}

public partial class DocumentTypeCardModel : ObservableObject
{
    public string Type { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Subtitle { get; set; } = string.Empty;
    public string Prefix { get; set; } = string.Empty;
    public string ActiveBorderColor { get; set; } = "#0066FF";
    public string ActiveBgColor { get; set; } = "#EFF6FF";
    public string IconBgColor { get; set; } = "#E0EDFE";
    public string IconFgColor { get; set; } = "#0066FF";
    public string IconPathData { get; set; } = string.Empty;

    [ObservableProperty]
    private bool _isSelected;

    partial void OnIsSelectedChanged(bool value)
    {
        OnPropertyChanged(nameof(CardBorderBrush));
        OnPropertyChanged(nameof(CardBackground));
    }

    /// <summary>
    /// When the card isn't selected, it uses fixed neutral colours whatever active colours are
    /// configured.
    /// </summary>
    public string CardBorderBrush => IsSelected ? ActiveBorderColor : "#E2E8F0";
    public string CardBackground => IsSelected ? ActiveBgColor : "#FFFFFF";
}
