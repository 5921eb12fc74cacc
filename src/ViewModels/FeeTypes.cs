using CommunityToolkit.Mvvm.ComponentModel;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>Option du sélecteur «payé à» : un fournisseur, ou aucun fournisseur (null).</summary>
public class FeePayeeOption
{
    /// <summary>
    /// Null signifie qu'aucun fournisseur n'est payé. Ce n'est pas un identifiant manquant.
    /// </summary>
    public int? SupplierId { get; init; }
    public string Label { get; init; } = string.Empty;
    /// <summary>
    /// Le sélecteur affiche ToString, d'où le renvoi du libellé.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>Nature de frais choisissable dans le modal.</summary>
public class FeeNatureOption
{
    public string Code { get; init; } = "Transport";
    /// <summary>
    /// Le libellé est recalculé depuis Code à chaque lecture. Changer Code après coup suffit donc.
    /// </summary>
    public string Label => ReceptionFeeNature.Label(Code);
    public override string ToString() => Label;
}

/// <summary>Une ligne de frais annexes de la ventilation à la réception (nature, payé à, montants).</summary>
public partial class ReceiveFeeItemViewModel : ObservableObject
{
    /// <summary>Appelé quand un montant change.</summary>
    public Action? Changed { get; set; }

    /// <summary>
    /// Ces champs sont null! tant que le créateur ne les a pas renseignés. Ils doivent l'être avant
    /// tout affichage.
    /// </summary>
    [ObservableProperty] private FeeNatureOption _nature = null!;
    [ObservableProperty] private FeePayeeOption _payee = null!;
    [ObservableProperty] private decimal _montantHT;
    [ObservableProperty] private decimal _montantTVA;
    /// <summary>Numéro de facture du fournisseur pour ce frais.</summary>
    [ObservableProperty] private string _numeroPiece = string.Empty;

    /// <summary>
    /// Seuls les montants préviennent le parent. Changer la nature, le payé à ou le numéro de pièce
    /// ne déclenche rien.
    /// </summary>
    partial void OnMontantHTChanged(decimal value) => Changed?.Invoke();
    partial void OnMontantTVAChanged(decimal value) => Changed?.Invoke();

    public IReadOnlyList<FeeNatureOption> Natures { get; init; } = Array.Empty<FeeNatureOption>();
    public IReadOnlyList<FeePayeeOption> Payees { get; init; } = Array.Empty<FeePayeeOption>();
}
