/*
 * Declares the observable state of the add-product form: stock and units, sale and purchase flags,
 * supplier, type, status and category choices, dates, loading flags, accordion sections, messages,
 * locks and settings, per-field errors, lot and expiry tracking, and linked option groups. The
 * toolkit's source generator supplies each partial property body, raising change notifications
 * when a different value is assigned. The other parts of this partial class read and write these
 * properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Catalog;
using System;
using System.Collections.Generic;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    public partial class AddProductViewModel : ViewModelBase
    {
        // =====================================================================
        //  CHAMPS
        //  FacteurConversion compte "unités de vente par unité d'achat".
        // =====================================================================

        [ObservableProperty] public partial decimal InitialStock { get; set; }
        /// <summary>
        /// Like InitialStock, it has no initializer, so it starts at 0 until something assigns it.
        /// </summary>
        [ObservableProperty] public partial decimal CurrentStock { get; set; }
        [ObservableProperty] public partial bool TracksSerialNumbers { get; set; }
        [ObservableProperty] public partial int DureeGarantieMois { get; set; }
        /// <summary>
        /// Neither unit string has an initializer, so both stay null until assigned, even though
        /// the type is non-nullable.
        /// </summary>
        [ObservableProperty] public partial string UniteMesure { get; set; }
        [ObservableProperty] public partial string UniteAchat { get; set; }
        /// <summary>
        /// Example: buying by a carton of 12 and selling by the piece gives 12. The property starts
        /// at 0, so it must be set before it is used to convert quantities.
        /// </summary>
        [ObservableProperty] public partial decimal FacteurConversion { get; set; }

        // Flags Vente / Achat
        [ObservableProperty] public partial bool CanBeSold { get; set; }
        [ObservableProperty] public partial bool CanBePurchased { get; set; }

        // Combobox fournisseur
        [ObservableProperty] public partial Supplier? SelectedSupplier { get; set; }

        /// <summary>
        /// Both choices are non-nullable but have no initializer, so they are null until a default
        /// is assigned.
        /// </summary>
        [ObservableProperty] public partial ChoiceOption SelectedItemType { get; set; }
        [ObservableProperty] public partial ChoiceOption SelectedStatus { get; set; }
        [ObservableProperty] public partial CategoryOption? SelectedCategory { get; set; }
        /// <summary>
        /// No initializer, so it is null rather than empty until assigned.
        /// </summary>
        [ObservableProperty] public partial string CategorySearch { get; set; }
        /// <summary>
        /// Both dates start at DateTime.MinValue until assigned.
        /// </summary>
        [ObservableProperty] public partial DateTime DateCreation { get; set; }
        [ObservableProperty] public partial DateTime DateModification { get; set; }

        /// <summary>
        /// The explicit false is the same as the default value.
        /// </summary>
        [ObservableProperty] public partial bool IsLoaded { get; set; } = false;
        [ObservableProperty] public partial bool IsBusy { get; set; } = false;

        // =====================================================================
        //  ÉTAT DES SECTIONS ACCORDÉON
        // =====================================================================
        [ObservableProperty] public partial bool IsVariantsExpanded { get; set; } = false;
        [ObservableProperty] public partial bool IsDescriptionExpanded { get; set; } = false;

        // =====================================================================
        //  Message d'erreur
        // =====================================================================
        [ObservableProperty] public partial string ErrorMessage { get; set; } = string.Empty;

        // Message de succès, symétrique au ErrorMessage.
        [ObservableProperty] public partial string SuccessMessage { get; set; } = string.Empty;

        // =====================================================================
        //  Message d'avertissement quand un article du même nom existe
        // =====================================================================
        [ObservableProperty] public partial string SameNameWarning { get; set; } = string.Empty;

        // =====================================================================
        //  Indice de référence
        // =====================================================================
        [ObservableProperty] public partial string ReferenceHint { get; set; } = string.Empty;

        /// <summary>
        /// Each view model gets its own instances. Changing their contents in place raises no
        /// notification for the property itself; only assigning a new object does.
        /// </summary>
        [ObservableProperty] public partial ProductLocks Locks { get; set; } = new();
        [ObservableProperty] public partial CatalogSettings CatalogSettings { get; set; } = new();
        /// <summary>
        /// Notification fires only when a new dictionary is assigned. Adding or removing entries in
        /// the current one is not announced.
        /// </summary>
        [ObservableProperty] public partial Dictionary<string, string> Errors { get; set; } = new();

        // =====================================================================
        //  3.4 — LOTS & DLC (traçabilité agro-alimentaire)
        // =====================================================================
        [ObservableProperty] public partial bool TracksLots { get; set; }
        /// <summary>
        /// The alert delay is kept as text and starts at "7".
        /// </summary>
        [ObservableProperty] public partial string ExpiryAlertDaysText { get; set; } = "7";
        [ObservableProperty] public partial string InitialLotNumero { get; set; } = string.Empty; // n° du premier lot
        /// <summary>
        /// Null means no expiration date has been chosen.
        /// </summary>
        [ObservableProperty] public partial DateTimeOffset? InitialLotExpiration { get; set; }
        [ObservableProperty] public partial bool InitialLotDateUnknown { get; set; } // "7.3 — DLC inconnue"

        // === 3.7 — ARTICLES GROUPES LIES ===
        // Groupe disponible à associer
        [ObservableProperty]
        public partial OptionGroup? GroupToAdd { get; set; }

        // Groupe lié sélectionné dans la liste
        [ObservableProperty]
        public partial OptionGroup? SelectedLinkedGroup { get; set; }
    }
}
