/*
 * Lets the user pick serial numbers of one product, optionally narrowed to one variant, for the
 * caller's window. The constructor loads the in-stock serials plus the already-selected ones once,
 * from a new AppDbContext, and wraps each in a selectable item. A search box filters the visible
 * list. A scan box selects a serial by exact, case-insensitive match, trying several forms of the
 * typed code. Confirm raises RequestClose with the selected SerialNumber entities, and Cancel
 * raises it with null.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Scanning;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    public partial class SelectSerialNumbersViewModel : ViewModelBase
    {
        private readonly Product _product;
        private readonly int? _variantId;
        private string? _variantLabel;
        private string? _variantReference;

        public string ProductName =>
            ProductVariant.DisplayName(_product.Name, _variantLabel);

        /// <summary>
        /// The variant's reference wins; the product reference is used when there is no variant, or
        /// when the variant was not found and its reference stayed null.
        /// </summary>
        public string ProductReference => _variantReference ?? _product.Reference;

        [ObservableProperty]
        private int _selectedCount;

        [ObservableProperty]
        private bool _hasError;

        /// <summary>
        /// Signal pour fermer la fenêtre. Liste = confirmer, null = annuler.
        /// </summary>
        public event Action<List<SerialNumber>?>? RequestClose;

        /// <summary>
        /// Holds every loaded item; FilteredSerials only shows some of the same objects, so a
        /// selection made while filtered survives a filter change.
        /// </summary>
        private List<SelectableSerialItem> _allSerials = new();
        public ObservableCollection<SelectableSerialItem> FilteredSerials { get; } = new();

        [ObservableProperty]
        private string _searchText = string.Empty;

        [ObservableProperty]
        private string _scanInput = string.Empty;

        [ObservableProperty]
        private string _feedbackMessage = string.Empty;

        partial void OnSearchTextChanged(string value)
        {
            ApplyFilter();
        }

        public SelectSerialNumbersViewModel(
            Product product,
            IEnumerable<int>? alreadySelectedIds = null,
            int? variantId = null)
        {
            _product   = product;
            _variantId = variantId;
            // Runs synchronously before anything reads ProductName, which depends on _variantLabel
            // being set here.
            LoadSerials(alreadySelectedIds);
        }

        private void LoadSerials(IEnumerable<int>? alreadySelectedIds)
        {
            using var ctx     = new AppDbContext();
            // The same set drives both the query, which keeps selected serials whatever their
            // status, and the initial IsSelected flags.
            var selectedSet   = alreadySelectedIds != null ? new HashSet<int>(alreadySelectedIds) : new HashSet<int>();

            if (_variantId.HasValue)
            {
                var v = ctx.ProductVariants.Find(_variantId.Value);
                _variantLabel = v?.Libelle;
                _variantReference = v?.Reference;
            }

            // Sélecteur série : on montre les N° En stock + ceux déjà sélectionnés
            // (les N° Vendus/Endommagés/Consommés restent exclus du choix).
            var serials = ctx.SerialNumbers
                .Where(s => s.ProductId == _product.Id
                         && (_variantId == null || s.VariantId == _variantId)
                         && (s.Statut == SerialStatus.InStock || selectedSet.Contains(s.Id)))
                .OrderBy(s => s.Numero)
                .ToList();

            _allSerials.Clear();
            foreach (var s in serials)
            {
                var item = new SelectableSerialItem
                {
                    SerialNumber = s,
                    IsSelected   = selectedSet.Contains(s.Id)
                };
                // Subscribing every item, not only visible ones, keeps SelectedCount right when
                // hidden items change, as DeselectAll does.
                item.SelectionChanged += UpdateCount;
                _allSerials.Add(item);
            }

            ApplyFilter();
            UpdateCount();
        }

        private void UpdateCount()
        {
            SelectedCount = _allSerials.Count(s => s.IsSelected);
        }

        private void ApplyFilter()
        {
            FilteredSerials.Clear();
            // A blank or whitespace-only search shows every loaded serial.
            var q = SearchText?.Trim();
            var result = string.IsNullOrWhiteSpace(q)
                ? _allSerials
                : _allSerials.Where(s => s.Numero.Contains(q, StringComparison.OrdinalIgnoreCase));

            foreach (var s in result)
            {
                FilteredSerials.Add(s);
            }
        }

        [RelayCommand]
        private void ScanOrAddSerial()
        {
            FeedbackMessage = string.Empty;
            HasError = false;

            var saisie = ScanInput?.Trim();
            if (string.IsNullOrWhiteSpace(saisie))
            {
                return;
            }

            // Code tel quel + version nettoyée des artefacts de frappe/scanner,
            // + reconversion AZERTY (ex. "#CBA" → "X25"), + numéro contenu dans
            // une étiquette GS1 (QR Code / DataMatrix).
            var candidats = new List<string> { ScanCodeService.Clean(saisie) };
            // Candidates are tried in list order, so the cleaned code comes before its AZERTY
            // conversion.
            if (ScanCodeService.LooksAzertyTyped(candidats[0]))
                candidats.Add(ScanCodeService.FromAzertyTyped(candidats[0]));
            // Iterating over a copy lets Insert change the list inside the loop; inserting at
            // index 0 makes GS1-extracted serials win over the raw forms.
            foreach (var c in candidats.ToList())
            {
                var numGs1 = ScanCodeService.ParseGs1(c)?.Serial;
                if (numGs1 != null) candidats.Insert(0, numGs1);
            }

            // Returns the item for the first candidate that matches a loaded serial, so an earlier
            // candidate wins even if a later one also matches.
            var item = candidats
                .Select(c => _allSerials.FirstOrDefault(s => s.Numero.Equals(c, StringComparison.OrdinalIgnoreCase)))
                .FirstOrDefault(s => s != null);

            if (item != null)
            {
                if (item.IsSelected)
                {
                    FeedbackMessage = $"Le numéro {item.Numero} est déjà sélectionné.";
                    HasError = false;
                }
                else
                {
                    item.IsSelected = true;
                    FeedbackMessage = $"Numéro {item.Numero} sélectionné avec succès.";
                    HasError = false;
                }
                // The input is cleared only on a match, so a failed scan stays in the box for
                // correction.
                ScanInput = string.Empty;
            }
            else
            {
                // Reports the trimmed raw input, not the cleaned candidates that were tried.
                FeedbackMessage = $"Le numéro « {saisie} » est introuvable ou n'est pas en stock pour cet article.";
                HasError = true;
            }
        }

        [RelayCommand]
        private void SelectAll()
        {
            // Only the visible items are selected, while DeselectAll clears every loaded item.
            foreach (var s in FilteredSerials) s.IsSelected = true;
        }

        [RelayCommand]
        private void DeselectAll()
        {
            foreach (var s in _allSerials) s.IsSelected = false;
        }

        [RelayCommand]
        private void Confirm()
        {
            // Reads _allSerials, so selected items hidden by the current filter are included.
            var selected = _allSerials
                .Where(s => s.IsSelected)
                .Select(s => s.SerialNumber)
                .ToList();
            RequestClose?.Invoke(selected);
        }

        [RelayCommand]
        private void Cancel()
        {
            RequestClose?.Invoke(null);
        }
    }
}
