using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>Une ligne de la fenêtre de comptage des lots.</summary>
public partial class LotCountRowViewModel : ObservableObject
{
    /// <summary>Identifiant de la <see cref="InventoryCountLot"/> ; <c>null</c> pour un lot trouvé ajouté pendant le comptage.</summary>
    public int? RowId { get; init; }

    /// <summary>Lot existant concerné ; <c>null</c> pour un lot non enregistré (ligne « trouvé » ajoutée).</summary>
    public int? LotId { get; init; }

    /// <summary>
    /// Vrai pour une ligne sans lot existant (lot trouvé en rayon alors qu'il n'existe pas en base) —
    /// ses champs sont saisis dans la ligne.
    /// </summary>
    public bool IsNew { get; init; }

    /// <summary>Vrai pour un lot existant — son numéro et sa date ne se modifient pas au comptage.</summary>
    public bool IsExisting => !IsNew;

    /// <summary>Stock théorique du lot.</summary>
    public decimal StockTheorique { get; init; }

    /// <summary>Stock théorique affiché, ou « ••• » lorsqu'il est masqué.</summary>
    public string TheoriqueDisplay { get; init; } = "•••";

    /// <summary>Numéro du lot (modifiable pour une ligne « trouvée »).</summary>
    [ObservableProperty]
    public partial string Numero { get; set; } = string.Empty;

    /// <summary>Date de péremption au format jj/mm/aaaa, ou « Inconnue ».</summary>
    public string ExpirationDisplay => Expiration?.ToString("dd/MM/yyyy") ?? "Inconnue";

    /// <summary>Date de péremption ; <c>null</c> = date inconnue.</summary>
    [ObservablePropertyAttribute]
    public partial DateTimeOffset? Expiration { get; set; }

    /// <summary>Quantité comptée saisie (vide tant que la ligne n'est pas comptée).</summary>
    [ObservablePropertyAttribute]
    public partial string QuantityInput { get; set; } = string.Empty;
}

/// <summary>
/// Comptage en session des lots du produit — les lignes sont fournies à l'ouverture. Seule la quantité
/// comptée se saisit ; le stock théorique n'est affiché que si <see cref="ShowTheoretical"/> est vrai.
/// Ajouter un lot = lot que le théorique ne voit pas (lot trouvé en rayon alors qu'il n'existe pas en base).
/// </summary>
public partial class LotCountViewModel : ViewModelBase
{
    public LotCountViewModel(string title, IEnumerable<InventoryCountLot> rows, bool showTheoretical)
    {
        Title = title;
        ShowTheoretical = showTheoretical;
        foreach (var r in rows)
        {
            // A row with no LotId is treated as a found lot, so its number and date stay editable.
            // A row not yet counted starts with an empty input rather than 0, so it must be filled
            // in before confirming.
            Rows.Add(new LotCountRowViewModel
            {
                RowId = r.Id,
                LotId = r.LotId,
                IsNew = r.LotId is null,
                StockTheorique = r.StockTheorique,
                TheoriqueDisplay = showTheoretical ? Qty.Format(r.StockTheorique) : "•••",
                Numero = r.Numero,
                Expiration = r.DateExpiration is { } d ? new DateTimeOffset(d) : null,
                QuantityInput = r.QuantiteComptee is { } q ? Qty.Format(q) : string.Empty
            });
        }
    }

    /// <summary>Titre de la fenêtre.</summary>
    public string Title { get; }

    /// <summary>Vrai lorsque la colonne stock théorique est affichée.</summary>
    public bool ShowTheoretical { get; }

    /// <summary>Lignes : un lot par ligne — existants puis lots trouvés ajoutés.</summary>
    public ObservableCollection<LotCountRowViewModel> Rows { get; } = new();

    /// <summary>Message d'erreur affiché sous la liste (vide tant que la saisie est valide).</summary>
    [ObservableProperty]
    public partial string ErrorMessage { get; set; } = string.Empty;

    /// <summary>Déclenché avec les quantités comptées une fois la saisie validée.</summary>
    public event Action<List<InventoryService.LotCountInput>>? Confirmed;

    /// <summary>Ajoute une ligne pour un lot trouvé en rayon : numéro et date à renseigner dans la ligne, quantité comptée.</summary>
    [RelayCommand]
    private void AddFoundLot() => Rows.Add(new LotCountRowViewModel { IsNew = true });

    [RelayCommand]
    private void Confirm()
    {
        // Cleared first so a successful pass leaves no stale message. Any failing row returns
        // before Confirmed, so nothing is sent until every row passes.
        ErrorMessage = string.Empty;
        var inputs = new List<InventoryService.LotCountInput>();
        foreach (var row in Rows)
        {
            // QuantityInput can be null as well as blank; trimming means a row holding only spaces
            // counts as not yet counted.
            var text = row.QuantityInput?.Trim() ?? string.Empty;
            if (text.Length == 0)
            {
                // Ligne non comptée : un lot existant attend sa saisie (0 s'il n'y en a plus) ;
                // ajoutée (IsNew) et restée vide, c'est qu'on a renoncé — sans effet.
                if (row.IsNew) continue;
                ErrorMessage = $"Saisissez la quantité comptée du lot {row.Numero} (0 s'il n'y en a plus).";
                return;
            }
            // Zero is accepted and means the lot is exhausted; only an unparsable or negative
            // value is rejected.
            if (!Qty.TryParse(text, out var counted) || counted < 0m)
            {
                ErrorMessage = $"Lot {row.Numero} : quantité positive ou nulle (1,5 pour un article au kg).";
                return;
            }
            // Checked only after the quantity, so a found row left with no quantity is already
            // skipped above and never needs a number or a date.
            if (row.IsNew && (row.Numero.Trim().Length == 0 || row.Expiration is null))
            {
                ErrorMessage = "Un lot trouvé au comptage a un numéro et une date de péremption.";
                return;
            }

            // Only the calendar date of Expiration is kept. For a found row it is non-null because
            // of the check above.
            inputs.Add(new InventoryService.LotCountInput(
                row.RowId, row.LotId, row.Numero.Trim(), row.Expiration?.Date, counted));
        }

        // Raised only after every row has passed. The list can be empty when the only rows are
        // blank found lots.
        Confirmed?.Invoke(inputs);
    }
}
