using System;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.Views;

/// <summary>
/// Une ligne d'avoir fournisseur : la ligne source du bon de retour
/// + le montant HT saisi par l'utilisateur. La TVA et le TTC sont calculés à
/// partir du taux TVA de la ligne — jamais saisis à la main.
/// </summary>
public partial class CreditNoteLineRow : ObservableObject
{
    /// <summary>
    /// Only the display strings are notified. MontantHT, MontantTVA and MontantTTC are recomputed
    /// on every read, so their values stay current without notification.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TvaDisplay), nameof(TtcDisplay))]
    private string _montantText;

    public CreditNoteLineRow(SupplierReturnLine line)
    {
        Line = line;
        // Invariant "0" formatting seeds the text as a whole number with no grouping, so an
        // estimate of 1234.56 starts as "1235".
        _montantText = line.TotalHTEstime.ToString("0", CultureInfo.InvariantCulture);
    }

    public SupplierReturnLine Line { get; }

    /// <summary>Déclenche la mise à jour des totaux dans la fenêtre.</summary>
    public event Action? Changed;

    public string Label => $"{Line.ProductName} ({Line.ProductReference})";

    public string Detail =>
        Line.SerialNumber == null
            ? $"Source {Line.SourceDisplay} — TVA {Line.TauxTVA:G29} %"
            : $"N° de série {Line.SerialNumber.Numero} — source {Line.SourceDisplay} — TVA {Line.TauxTVA:G29} %";

    public decimal Quantite => Line.Quantite;

    /// <summary>Montant estimé du bon de retour (contrôle).</summary>
    public string EstimeDisplay => AppConfig.FormatAmount(Line.TotalHTEstime);

    /// <summary>Montant HT saisi, arrondi à l'unité. Vide → 0.</summary>
    public decimal MontantHT => Math.Round(AmountParser.Parse(MontantText));

    /// <summary>TVA calculée sur le taux TVA de la ligne, jamais saisie.</summary>
    public decimal MontantTVA =>
        SupplierReturnService.ComputeLineAmounts(MontantHT, Line.TauxTVA).Item1;

    /// <summary>
    /// The gross amount adds the computed VAT to the HT amount already rounded to the unit, not to
    /// the raw entered text.
    /// </summary>
    public decimal MontantTTC => MontantHT + MontantTVA;

    public string TvaDisplay => AppConfig.FormatAmount(MontantTVA);

    public string TtcDisplay => AppConfig.FormatAmount(MontantTTC);

    /// <summary>
    /// This runs after MontantText is stored, so listeners recomputing totals read the new amounts.
    /// </summary>
    partial void OnMontantTextChanged(string value) => Changed?.Invoke();
}
