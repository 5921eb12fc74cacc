/*
 * Reacts to each edit of the product form's fields. Every handler except those for category search
 * and errors marks the form dirty, keeps dependent fields consistent and re-raises change
 * notifications for computed properties. Prices with tax (Price) and without tax (PriceHTInput)
 * are kept in step through the _syncingPrices flag and rounded to whole units. _lastEditedHt
 * remembers which side was last typed, so a VAT-rate change recomputes the other side. Serial, lot
 * and variant tracking reset the initial stock or exclude each other, and choosing a category
 * while creating applies its default VAT.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>Le formulaire de création et de modification d'un produit.</summary>
public partial class AddProductViewModel : ViewModelBase
{
    partial void OnNameChanged(string value)
    {
        MarkDirty();
        // The length check avoids raising a change notification when the warning is already empty.
        if (SameNameWarning.Length > 0)
            SameNameWarning = string.Empty;
    }

    partial void OnReferenceChanged(string value)
    {
        MarkDirty();
        // While _settingReference is true, the change is treated as coming from the code, so the
        // auto flag and hint are kept. Any other edit marks the reference as typed by hand, which
        // stops later category changes from proposing a new one.
        if (_settingReference)
            return;
        _referenceIsAuto = false;
        ReferenceHint = string.Empty;
    }

    partial void OnCodeBarreChanged(string value) => MarkDirty();

    partial void OnMarqueChanged(string value) => MarkDirty();

    partial void OnEmplacementChanged(string value) => MarkDirty();

    partial void OnDescriptionChanged(string value) => MarkDirty();

    partial void OnImagePathChanged(string value)
    {
        MarkDirty();
        OnPropertyChanged(nameof(HasImage));
        OnPropertyChanged(nameof(HasNoImage));
    }

    partial void OnPriceChanged(decimal value)
    {
        MarkDirty();
        // Example: with a price of 1180 and a rate of 18, the pre-tax price is 1180 / 1.18 = 1000.
        // With a rate of zero or less, both prices are equal. Setting PriceHTInput re-enters its
        // handler, which returns early because the flag is set.
        if (!_syncingPrices)
        {
            _lastEditedHt = false;
            _syncingPrices = true;
            PriceHTInput = TauxTva > 0 ? Math.Round(value / (1 + TauxTva / 100m), 0, MidpointRounding.AwayFromZero) : value;
            _syncingPrices = false;
        }
        NotifyPrices();
        RefreshInheritedPrices();
    }

    partial void OnPriceHTInputChanged(decimal value)
    {
        MarkDirty();
        if (_syncingPrices)
            return;
        _lastEditedHt = true;
        _syncingPrices = true;
        // Example: 999 at 18 % gives 1178.82, which is rounded away from zero to 1179. Setting
        // Price re-enters OnPriceChanged, which skips its own conversion under the flag but still
        // notifies and refreshes inherited prices.
        Price = Math.Round(value * (1 + TauxTva / 100m), 0, MidpointRounding.AwayFromZero);
        _syncingPrices = false;
        NotifyPrices();
    }

    partial void OnPrixAchatChanged(decimal value)
    {
        MarkDirty();
        NotifyPrices();
    }

    partial void OnPrixVenteMinChanged(decimal value) => MarkDirty();

    partial void OnTauxTvaChanged(decimal value)
    {
        MarkDirty();
        // On garde le dernier prix saisi (HT ou TTC) et on recalcule l'autre avec le nouveau taux.
        if (_lastEditedHt)
            OnPriceHTInputChanged(PriceHTInput);
        else
            SetPrices(Price);
        NotifyPrices();
    }

    partial void OnStockMinimumChanged(decimal value) => MarkDirty();

    partial void OnInitialStockChanged(decimal value) => MarkDirty();

    partial void OnTracksSerialNumbersChanged(bool value)
    {
        MarkDirty();
        // Un produit à numéros de série n'a pas de stock initial en quantité simple.
        if (value)
            InitialStock = 0;
        // Le suivi par numéro de série et le suivi par lot s'excluent.
        if (value && TracksLots)
            TracksLots = false;
        // These dependents are re-raised whether tracking was switched on or off.
        OnPropertyChanged(nameof(IsInitialStockEnabled));
        OnPropertyChanged(nameof(InitialStockHint));
        OnPropertyChanged(nameof(CurrentStockText));
        OnPropertyChanged(nameof(ShowSerial));
        OnPropertyChanged(nameof(QuantityDecimals));
        RefreshInheritedPrices();
        NotifyVariants();
    }

    partial void OnDureeGarantieMoisChanged(int value) => MarkDirty();

    partial void OnUniteMesureChanged(string value)
    {
        MarkDirty();
        OnPropertyChanged(nameof(QuantityDecimals));
        OnPropertyChanged(nameof(ConversionText));
        OnPropertyChanged(nameof(CurrentStockText));
    }

    partial void OnUniteAchatChanged(string value)
    {
        MarkDirty();
        // Unité d'achat renseignée → proposer tout de suite une quantité dans le contenant, sinon la conversion
        // resterait à 1 et sans effet.
        if (HasPurchaseUnit && FacteurConversion < 2)
            FacteurConversion = 12;
        // The factor of 12 is proposed only while it is below 2, so a factor the user already
        // entered is kept.
        OnPropertyChanged(nameof(HasPurchaseUnit));
        OnPropertyChanged(nameof(ConversionText));
    }

    partial void OnFacteurConversionChanged(decimal value)
    {
        MarkDirty();
        OnPropertyChanged(nameof(ConversionText));
    }

    partial void OnCanBeSoldChanged(bool value) => MarkDirty();

    partial void OnCanBePurchasedChanged(bool value) => MarkDirty();

    partial void OnSelectedSupplierChanged(Supplier? value) => MarkDirty();

    partial void OnSelectedItemTypeChanged(ChoiceOption? value)
    {
        MarkDirty();
        // A non-stocked type (including a null selection, if IsStocked rejects it) switches serial
        // tracking off, whose handler then runs, and zeroes the initial stock.
        if (!ProductItemType.IsStocked(value?.Value))
        {
            TracksSerialNumbers = false;
            InitialStock = 0; // un article non géré en stock n'a pas de stock initial
        }
        foreach (var p in new[] { nameof(ItemType), nameof(IsStocked), nameof(IsSerialEditable), nameof(ShowInitialStock), nameof(ShowCurrentStock), nameof(ShowEmplacement), nameof(ShowSerial) })
            OnPropertyChanged(p);
    }

    partial void OnSelectedStatusChanged(ChoiceOption? value) => MarkDirty();

    partial void OnSelectedCategoryChanged(CategoryOption? value)
    {
        MarkDirty();
        OnPropertyChanged(nameof(CategoryButtonText));
        // Before _isInitialized is set, a category change only marks the form dirty and updates
        // the button text, so neither the VAT nor the reference is touched.
        if (value is { } cat && _isInitialized)
        {
            // Choix d'une catégorie à la création : sa TVA par défaut (librement modifiable ensuite).
            if (cat.DefaultTvaRate is { } tva)
            {
                if (IsCreating)
                {
                    // The rate is added first so that the list of choices contains the value
                    // assigned next. That assignment runs OnTauxTvaChanged, which recomputes the
                    // prices.
                    if (!TvaRates.Contains(tva))
                        TvaRates.Add(tva);
                    TauxTva = tva;
                }
            }
            // À la création, on recalcule la référence proposée si l'utilisateur n'y avait pas touché à la main.
            if (IsCreating && _referenceIsAuto)
                _ = RefreshReferenceProposalAsync(null);
        }
    }

    partial void OnCategorySearchChanged(string value) => ApplyCategoryFilter();

    partial void OnErrorsChanged(Dictionary<string, string> value)
    {
        // The generated change hook fires only when a new dictionary is assigned, so every
        // per-field error property is re-raised at once.
        foreach (var p in new[] { nameof(NameError), nameof(ReferenceError), nameof(CodeBarreError), nameof(CategoryError), nameof(ItemTypeError),
                                  nameof(PriceError), nameof(PrixAchatError), nameof(PrixVenteMinError), nameof(TauxTvaError), nameof(UnitError),
                                  nameof(PurchaseUnitError), nameof(StockMinimumError), nameof(InitialStockError), nameof(SerialError), nameof(VariantsError), nameof(LotsError) })
            OnPropertyChanged(p);
    }

    partial void OnTracksLotsChanged(bool value)
    {
        MarkDirty();
        // Switching serials off here does not loop back, because the serial handler clears
        // TracksLots only when serials are on.
        if (value && TracksSerialNumbers)
            TracksSerialNumbers = false;
        // Opening lots are discarded whenever lot tracking is toggled, in either direction.
        _openingLots = null;
        NotifyLots();
    }

    partial void OnExpiryAlertDaysTextChanged(string value) => MarkDirty();

    partial void OnInitialLotNumeroChanged(string value) => MarkDirty();

    partial void OnInitialLotExpirationChanged(DateTimeOffset? value) => MarkDirty();

    partial void OnInitialLotDateUnknownChanged(bool value)
    {
        // Marking the date as unknown clears any expiration already chosen.
        if (value)
            InitialLotExpiration = null;
        MarkDirty();
        NotifyLots();
    }
    partial void OnHasVariantsChanged(bool value)
    {
        MarkDirty();
        // Turning variants off leaves both the initial stock and the expanded state as they are.
        if (value)
        {
            InitialStock = 0; // variantes seules, pas de stock simple en parallèle
            IsVariantsExpanded = true; // déplier le tableau des variantes
        }
        NotifyVariants();
    }
}
