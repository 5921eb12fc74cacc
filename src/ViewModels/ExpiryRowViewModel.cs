using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Catalog;

namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>
/// Ligne du tableau de bord (panier reappro. et DLUO) : le lot de stock
/// expose ses dates, sa valeur et son statut, avec une case de selection.
/// </summary>
public partial class ExpiryRowViewModel : ObservableObject
{
    public ExpiryRowViewModel(LotStockRow row)
    {
        Row = row;
    }

    /// <summary>Declenche quand la case de selection change.</summary>
    public event Action? SelectionChanged;

    /// <summary>
    /// Every display property reads straight from this row.
    /// </summary>
    public LotStockRow Row { get; }
    public string Article => Row.Article;
    public string Reference => Row.Reference;
    public string Numero => Row.Numero;

    /// <summary>DLUO affichee.</summary>
    public string ExpirationDisplay => Row.ExpirationDisplay;

    /// <summary>Jours avant DLUO affiches.</summary>
    public string DaysLeftDisplay => Row.DaysLeftDisplay;

    public decimal Quantity => Row.Quantity;

    /// <summary>Valeur formatee (1 234,56 €).</summary>
    public string ValueDisplay => AppConfig.FormatAmount(Row.Value);

    public string Status => Row.Status;
    /// <summary>
    /// Colours are recomputed from the status string on each read. Row never changes, so no change
    /// notification is raised for them.
    /// </summary>
    public string StatusBg => LotStatus.Background(Row.Status);
    public string StatusFg => LotStatus.Foreground(Row.Status);

    /// <summary>Case cochee dans le tableau (reappro. ou DLUO).</summary>
    [ObservableProperty]
    private bool _isSelected;

    /// <summary>
    /// The generated setter raises this only when the value actually changes. Re-checking an
    /// already checked box fires nothing.
    /// </summary>
    partial void OnIsSelectedChanged(bool value)
    {
        // The event carries no arguments, so listeners must read IsSelected from the rows
        // themselves.
        SelectionChanged?.Invoke();
    }
}
