using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Catalog;

namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>Une ligne de saisie : numéro + date d'expiration.</summary>
public partial class LotRowViewModel : ObservableObject
{
    /// <summary>
    /// <paramref name="allowUnknownDate"/> : l'option « date inconnue » — propre à la réception de marchandise,
    /// jamais proposée quand on choisit un lot déjà existant.
    /// </summary>
    /// <param name="allowUnknownDate">Affiche la ligne en « date inconnue » possible.</param>
    public LotRowViewModel(bool allowUnknownDate)
    {
        AllowUnknownDate = allowUnknownDate;
    }

    /// <summary>Option « date inconnue » offerte (réception uniquement).</summary>
    public bool AllowUnknownDate { get; }

    /// <summary>Numéro du lot saisi par l'utilisateur. Les espaces de début et de fin sont retirés à la validation.</summary>
    [ObservableProperty]
    public partial string Numero { get; set; } = string.Empty;

    /// <summary>Date de péremption ; <c>null</c> tant qu'elle n'est pas saisie ou si elle est inconnue.</summary>
    [ObservableProperty]
    public partial DateTimeOffset? Expiration { get; set; }

    /// <summary>Date de fabrication, facultative.</summary>
    [ObservableProperty]
    public partial DateTimeOffset? Fabrication { get; set; }

    /// <summary>« Date inconnue » coché : la date de péremption est alors effacée.</summary>
    [ObservableProperty]
    public partial bool DateUnknown { get; set; }

    partial void OnDateUnknownChanged(bool value)
    {
        // Only checking the box clears the date; unchecking it does not bring the old date back.
        if (value)
            Expiration = null;
        // IsDateEditable is computed, so the view must be told it changed.
        OnPropertyChanged(nameof(IsDateEditable));
    }

    /// <summary>Vrai lorsque « date inconnue » n'est pas coché : alors la date de péremption se saisit.</summary>
    public bool IsDateEditable => !DateUnknown;

    /// <summary>Quantité saisie par l'utilisateur. Une ligne sans numéro et à quantité nulle est ignorée à la validation.</summary>
    [ObservableProperty]
    public partial decimal Quantity { get; set; }

    /// <summary>Déclenché quand une quantité change, pour resommer la saisie sans attendre la validation.</summary>
    public event Action? Changed;

    partial void OnQuantityChanged(decimal value) => Changed?.Invoke();
}

/// <summary>Saisie de plusieurs lots à date distincte (réception, pré-remplissage de la sortie à péremption proche…).</summary>
public partial class LotEntryViewModel : ViewModelBase
{
    /// <summary>Création avec une composition initiale, ou une ligne vide ; rafraîchit la somme après chaque saisie.</summary>
    /// <param name="existingLots">Lots déjà connus, pour réutiliser un numéro.</param>
    /// <param name="initial">Composition initiale, par exemple celle d'un pot.</param>
    /// <param name="quantityDecimals">Nombre max de décimales de chaque quantité.</param>
    public LotEntryViewModel(string title, string hint, decimal? requiredQuantity, bool allowUnknownDate,
        IEnumerable<ProductLot>? existingLots = null, IEnumerable<LotPick>? initial = null,
        int quantityDecimals = 0)
    {
        // Limited to 0..3 decimals. For example 5 becomes 3 and -1 becomes 0.
        QuantityDecimals = Math.Clamp(quantityDecimals, 0, 3);
        Title = title;
        Hint = hint;
        RequiredQuantity = requiredQuantity;
        AllowUnknownDate = allowUnknownDate;
        var lots = existingLots?.ToList() ?? new List<ProductLot>();
        ExistingLotsText = lots.Count == 0
            ? string.Empty
            : "Lots existants (saisissez le même numéro pour compléter un lot) : " +
              string.Join(", ", lots.Take(12).Select(l => $"{l.Numero} ({l.ExpirationDisplay}, {Qty.Format(l.Quantity)})"));

        foreach (var li in initial ?? Enumerable.Empty<LotPick>())
        {
            var row = NewRow();
            row.Numero = li.Numero ?? string.Empty;
            row.Expiration = li.DateExpiration is { } d ? new DateTimeOffset(d) : null;
            row.Fabrication = li.DateFabrication is { } f ? new DateTimeOffset(f) : null;
            // Set after Expiration on purpose: if DateUnknown is true, its change handler clears
            // the date just copied in.
            row.DateUnknown = li.DateUnknown;
            row.Quantity = li.Quantity;
            Rows.Add(row);
        }
        // There is always at least one row. It is prefilled with the required quantity, so a
        // single-lot entry needs only a number and a date.
        if (Rows.Count == 0)
        {
            var first = NewRow();
            first.Quantity = requiredQuantity ?? 0m;
            Rows.Add(first);
        }
    }

    /// <summary>Titre de la fenêtre, par exemple « Ajouter des lots ».</summary>
    public string Title { get; }

    /// <summary>Rappel du produit, affiché sous le titre de la fenêtre.</summary>
    public string Hint { get; }

    /// <summary>Quantité totale à couvrir (par exemple celle d'un pot) ; <c>null</c> si elle n'est pas imposée.</summary>
    public decimal? RequiredQuantity { get; }

    /// <summary>Nombre de décimales acceptées pour les quantités de lots.</summary>
    public int QuantityDecimals { get; }

    /// <summary>Option « date inconnue » offerte aux lignes de saisie.</summary>
    public bool AllowUnknownDate { get; }

    /// <summary>Lots déjà connus de ce produit, en aide à la saisie.</summary>
    public string ExistingLotsText { get; }

    /// <summary>Vrai quand <see cref="ExistingLotsText"/> est renseigné.</summary>
    public bool HasExistingLots => ExistingLotsText.Length > 0;

    /// <summary>Somme des quantités saisies, mise à jour au fil de la frappe (contrôle vs quantité requise).</summary>
    public decimal Total => Rows.Sum(r => r.Quantity);

    /// <summary>Somme saisie, comparée à la quantité requise lorsqu'elle est imposée.</summary>
    public string TotalText => RequiredQuantity is { } req
        ? $"Total des lots : {Qty.Format(Total)} / {Qty.Format(req)}{(Total == req ? " ✓" : " — la somme doit égaler la quantité")}"
        : $"Total des lots : {Qty.Format(Total)}";

    private LotRowViewModel NewRow()
    {
        var row = new LotRowViewModel(AllowUnknownDate);
        // Each row notifies the dialog, so the running total refreshes as quantities are typed.
        row.Changed += () => OnPropertyChanged(nameof(TotalText));
        return row;
    }

    /// <summary>Lignes de saisie affichées ; la somme sert au contrôle en temps réel.</summary>
    public ObservableCollection<LotRowViewModel> Rows { get; } = new();

    /// <summary>Message d'erreur affiché sous la liste.</summary>
    [ObservableProperty]
    public partial string ErrorMessage { get; set; } = string.Empty;

    /// <summary>Déclenché avec les lots saisis une fois la saisie validée.</summary>
    public event Action<List<LotPick>>? Confirmed;

    /// <summary>Ajoute une ligne de saisie ; la nouvelle ligne hérite de la même option de date inconnue.</summary>
    [RelayCommand]
    private void AddRow()
    {
        Rows.Add(NewRow());
        OnPropertyChanged(nameof(TotalText));
    }

    /// <summary>Supprime la ligne donnée en gardant toujours au moins une saisie.</summary>
    /// <param name="row">Ligne à retirer. Le bouton passe la ligne du conteneur.</param>
    [RelayCommand]
    private void RemoveRow(LotRowViewModel? row)
    {
        // A null row is ignored, and the last remaining row is never removed.
        if (row is null || Rows.Count <= 1) return;
        Rows.Remove(row);
        // Removing a row can change the sum, so the total text is refreshed.
        OnPropertyChanged(nameof(TotalText));
    }

    /// <summary>
    /// Valide la saisie puis transmet les lots par <see cref="Confirmed"/>.
    /// </summary>
    [RelayCommand]
    private void Confirm()
    {
        ErrorMessage = string.Empty;
        // Rows with a zero quantity and a blank number are treated as unused and dropped. A row
        // with a number but quantity 0, or with a quantity but no number, is kept so it fails
        // below.
        var rows = Rows
            .Where(r => r.Quantity > 0m || r.Numero.Trim().Length > 0)
            .ToList();
        if (rows.Count == 0)
        {
            ErrorMessage = "Saisissez au moins un lot.";
            return;
        }
        foreach (var r in rows)
        {
            if (r.Numero.Trim().Length == 0)
            {
                ErrorMessage = "Chaque lot a un numéro.";
                return;
            }
            if (r.Quantity <= 0m)
            {
                ErrorMessage = $"Lot {r.Numero} : quantité supérieure à zéro.";
                return;
            }
            if (Qty.ExceedsDecimals(r.Quantity, QuantityDecimals))
            {
                ErrorMessage = QuantityDecimals == 0
                    ? $"Lot {r.Numero} : quantité entière supérieure à zéro."
                    : $"Lot {r.Numero} : {QuantityDecimals} décimale(s) au plus.";
                return;
            }
            // The date can be missing only when the unknown-date option is offered and checked for
            // this row.
            if (r.Expiration is null && (!AllowUnknownDate || !r.DateUnknown))
            {
                ErrorMessage = AllowUnknownDate
                    ? $"Lot {r.Numero} : indiquez la date de péremption, ou cochez « Date inconnue »."
                    : $"Lot {r.Numero} : la date de péremption est obligatoire.";
                return;
            }
        }

        // Un même numéro sur deux lignes : les quantités sont à regrouper sur une seule.
        var duplicate = rows.GroupBy(r => LotService.Key(r.Numero)).FirstOrDefault(g => g.Count() > 1);
        if (duplicate is not null)
        {
            ErrorMessage = "Un numéro de lot figure deux fois : regroupez ses quantités.";
            return;
        }

        // La somme n'est contrôlée que lorsqu'une quantité est imposée.
        if (RequiredQuantity is { } required)
        {
            var sum = rows.Sum(r => r.Quantity);
            // Exact decimal equality, with no tolerance. For example 2.5 + 2.4 against a required
            // 5 is rejected.
            if (sum != required)
            {
                ErrorMessage = $"La somme des lots ({Qty.Format(sum)}) doit égaler la quantité ({Qty.Format(required)}).";
                return;
            }
        }

        // Checking "unknown date" always sends a null expiration. The unknown flag is set only
        // when the option is offered, so a row whose box was checked without the option sends
        // false.
        Confirmed?.Invoke(rows.Select(r => new LotPick(
            null,
            r.Numero.Trim(),
            r.DateUnknown ? null : r.Expiration?.Date,
            Qty.Normalize(r.Quantity),
            r.Fabrication?.Date, AllowUnknownDate && r.DateUnknown)).ToList());
    }
}
