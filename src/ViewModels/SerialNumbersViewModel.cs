/*
 * Manages the serial numbers of one product: it loads them from the database filtered by variant,
 * summarizes them by status, validates numbers typed one at a time or in bulk, and deletes an
 * in-stock number. Stock entry, supplier returns, scrapping, tracing and PDF export are handed to
 * delegates that the host window assigns. This class only checks input and permissions before
 * calling them, and reloads when one reports success. Each database access opens its own
 * short-lived AppDbContext. The constructor fills the variant filter before the first Load, and
 * each later Load also clears the selection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Reports;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    public partial class SerialNumbersViewModel : ViewModelBase
    {
        /// <summary>
        /// Stays empty for a product without variants; otherwise its first entry has a null Id,
        /// meaning all variants.
        /// </summary>
        public ObservableCollection<FilterOption> VariantFilters { get; } = new();
        /// <summary>
        /// Copied once from the product and used by the Load and DeleteSerial queries.
        /// </summary>
        private readonly int _productId;

        /// <summary>
        /// Load replaces this collection with a new instance instead of editing it in place.
        /// </summary>
        [ObservableProperty] private ObservableCollection<SerialNumber> _serials = new();
        /// <summary>
        /// A selection change re-evaluates CanExecute of the delete and trace commands through
        /// HasSelection.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(DeleteSerialCommand))]
        [NotifyCanExecuteChangedFor(nameof(TraceSelectedCommand))]
        private SerialNumber? _selectedSerial;
        [ObservableProperty] private string _newNumero = string.Empty;
        [ObservableProperty] private string _bulkText = string.Empty;
        [ObservableProperty] private string _errorMessage = string.Empty;
        [ObservableProperty] private string _infoMessage = string.Empty;
        [ObservableProperty] private string _summary = string.Empty;
        [ObservableProperty] private FilterOption? _selectedVariantFilter;
        public Product ProductEntity { get; }
        public string Title { get; }

        /// <summary>
        /// When left null, the ExportPdf command does nothing.
        /// </summary>
        public Func<Task>? ExportPdfAsync { get; set; }

        /// <summary>Retourner au fournisseur le numéro sélectionné.</summary>
        public Func<IReadOnlyCollection<int>, Task<bool>>? ReturnToSupplierCallbackAsync { get; set; }
        /// <summary>
        /// The permission flags read the current user each time they are evaluated, and are false
        /// when nobody is logged in.
        /// </summary>
        public bool CanCreateSupplierReturns => CurrentSession.CurrentUser?.CanCreateSupplierReturns ?? false;

        /// <summary>Mettre au rebut le numéro sélectionné.</summary>
        public Func<IReadOnlyCollection<int>, Task<bool>>? ScrapCallbackAsync { get; set; }
        public bool CanScrapStock => CurrentSession.CurrentUser?.CanScrapStock ?? false;

        /// <summary>
        /// Has no backing field, so its change notification is raised by OnSelectedSerialChanged.
        /// </summary>
        public bool IsSelectedDefective => SelectedSerial?.IsDefectueux ?? false;

        partial void OnSelectedSerialChanged(SerialNumber? value) => OnPropertyChanged(nameof(IsSelectedDefective));

        /// <summary>Saisie des numéros : l'écriture en stock est déléguée à la fenêtre appelante.</summary>
        public Func<IReadOnlyList<string>, int?, Task<bool>>? EnterStockAsync { get; set; }
        /// <summary>
        /// The delegate receives the numbers and the chosen variant id, which is null without
        /// variants, and returns true once it has written them.
        /// </summary>
        public bool CanEnterStock => CurrentSession.CurrentUser?.CanEnterStock ?? false;
        /// <summary>Suppression réservée à un administrateur.</summary>
        public bool CanDeleteSerials => CurrentSession.CurrentUser?.CanControlStock ?? false;

        [RelayCommand]
        private async Task AddSerial()
        {
            ClearMessages();
            // After trimming, a number made only of spaces is rejected as empty.
            var numero = NewNumero.Trim();
            if (numero.Length == 0) { ErrorMessage = "Saisissez un numéro de série."; return; }
            // The input is cleared only on success, so after an error the user can correct the
            // same text.
            if (await TryEnterAsync(new[] { numero })) { NewNumero = string.Empty; InfoMessage = $"Numéro « {numero} » entré en stock."; }
        }

        [RelayCommand]
        private async Task AddBulk()
        {
            ClearMessages();
            // Splitting on all three line endings accepts any line-break style; "A1\r\n\r\n B2 "
            // gives ["A1","B2"] once lines are trimmed and blanks dropped.
            var numbers = BulkText.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None)
                .Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            if (numbers.Count == 0) { ErrorMessage = "Aucun numéro de série à ajouter (lignes vides ignorées)."; return; }
            if (await TryEnterAsync(numbers)) { BulkText = string.Empty; InfoMessage = $"{numbers.Count} numéro(s) entré(s) en stock."; }
        }

        /// <summary>Valide la liste (doublon dans la saisie, déjà connu en base, variante exigée), puis délègue l'écriture
        /// à la fenêtre. Ne valide que la partie locale.</summary>
        private async Task<bool> TryEnterAsync(IReadOnlyList<string> numbers)
        {
            // Each check below stops at its first failure and sets ErrorMessage, so either the
            // whole list is handed on or none of it.
            if (!CanEnterStock)
            {
                ErrorMessage = "Votre profil ne vous autorise pas à entrer du stock.";
                return false;
            }
            // Compared ignoring case, so "ab1" and "AB1" in one input count as a duplicate,
            // reported under the group's first spelling.
            var doublons = numbers.GroupBy(n => n, StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1).Select(g => g.Key).ToList();
            if (doublons.Count > 0)
            {
                ErrorMessage = "Doublon(s) dans la saisie : " + string.Join(", ", doublons) + ". Aucun numéro ajouté.";
                return false;
            }
            // The "all variants" entry has a null Id, so for a product with variants the user must
            // pick a real variant.
            var variantId = SelectedVariantFilter?.Id;
            if (ProductEntity.HasVariants && variantId is null)
            {
                ErrorMessage = "Choisissez d'abord la variante à laquelle appartiennent ces numéros.";
                return false;
            }
            // La base est la source de vérité : un numéro peut déjà exister (entré ailleurs, ou remisé défectueux/vendu/au rebut).
            using (var preCheckDb = new AppDbContext())
            {
                // Both sides are lower-cased so the database match is case-insensitive like the
                // duplicate check; the query searches every serial number, not only this
                // product's, and reports the stored spelling.
                var lowered = numbers.Select(n => n.ToLower()).ToList();
                var dejaEnBase = preCheckDb.SerialNumbers.Where(s => lowered.Contains(s.Numero.ToLower())).Select(s => s.Numero).ToList();
                if (dejaEnBase.Count > 0)
                {
                    ErrorMessage = (dejaEnBase.Count == 1 ? "Ce numéro de série existe déjà dans la base : " : "Ces numéros de série existent déjà dans la base : ")
                                   + string.Join(", ", dejaEnBase) + ". Aucun numéro ajouté.";
                    return false;
                }
            }
            // The missing-delegate message comes only after the input has passed validation.
            if (EnterStockAsync is null)
            {
                ErrorMessage = "Entrez ces numéros par « Entrée de stock » ou par la réception d'une commande.";
                return false;
            }
            if (!await EnterStockAsync(numbers, variantId)) return false;
            // Reloading shows the new numbers and refreshes the summary.
            Load();
            return true;
        }

        private bool HasSelection() => SelectedSerial is not null;

        [RelayCommand(CanExecute = nameof(HasSelection))]
        private void DeleteSerial()
        {
            ClearMessages();
            var selected = SelectedSerial;
            if (selected is null) return;
            // This first check uses the loaded copy for a quick message; the check after Find
            // repeats it on the current row, whose status may have changed since the list was
            // loaded.
            if (selected.Statut != "En stock") { ErrorMessage = $"Impossible de supprimer « {selected.Numero} » : ce numéro est « {selected.Statut} »."; return; }
            if (!CanDeleteSerials) { ErrorMessage = "Seul un administrateur peut supprimer un numéro en stock (erreur de saisie). Pour une perte, une casse ou un vol, utilisez « Ajuster le stock »."; return; }
            try
            {
                using var db = new AppDbContext();
                var serial = db.SerialNumbers.Find(selected.Id);
                // If the row no longer exists, the list is simply reloaded.
                if (serial is null) { Load(); return; }
                if (serial.Statut != "En stock") { ErrorMessage = $"Impossible de supprimer « {serial.Numero} » : ce numéro est « {serial.Statut} »."; return; }
                var product = db.Products.Find(_productId);
                // A variant is looked up only when the product has variants and the serial carries
                // a variant id; otherwise quantities come from the product.
                var variant = product is not null && product.HasVariants && serial.VariantId is { } deleteVariantId
                    ? db.ProductVariants.Find(deleteVariantId)
                    : null;
                // Quantities are read from the same tracked entities before and after
                // RecalculateQuantity; going from 5 to 4 records a movement of -1, and no movement
                // is recorded when nothing changed.
                var pieceQtyBefore = variant?.Quantity ?? product?.Quantity ?? 0;
                db.SerialNumbers.Remove(serial);
                db.SaveChanges();
                db.RecalculateQuantity(_productId);
                var pieceQtyAfter = variant?.Quantity ?? product?.Quantity ?? 0;
                if (product is not null && pieceQtyAfter != pieceQtyBefore)
                {
                    // The deletion is already saved at this point; this movement is persisted by a
                    // second SaveChanges.
                    StockMovementService.Record(db, product, pieceQtyAfter - pieceQtyBefore, "Autre", "Suppression du numéro de série " + serial.Numero,
                        userId: CurrentSession.CurrentUser?.Id, variant: variant);
                    db.SaveChanges();
                }
            }
            catch (Exception ex) { ErrorMessage = "Erreur : " + ex.Message; return; }
            // Reached only on success, since the catch returns after setting the error.
            Load();
            InfoMessage = $"Numéro « {selected.Numero} » supprimé.";
        }

        [RelayCommand]
        private async Task ExportPdf()
        {
            if (ExportPdfAsync is not null) await ExportPdfAsync();
        }

        public bool HasVariants => ProductEntity.HasVariants;

        /// <summary>
        /// An optional variantId preselects that variant in the filter.
        /// </summary>
        public SerialNumbersViewModel(Product product, int? variantId = null)
        {
            ProductEntity = product;
            _productId = product.Id;
            Title = $"Numéros de série — {product.Name} ({product.Reference})";
            if (!product.HasVariants)
            {
                Load();
                return;
            }
            using (var db = new AppDbContext())
            {
                // The default variant with an empty label is excluded; the order is SortOrder,
                // then Id.
                var variants = db.ProductVariants.AsNoTracking()
                    .Where(productVariant => productVariant.ProductId == product.Id
                        && !(productVariant.IsDefault && productVariant.Libelle == ""))
                    .OrderBy(productVariant => productVariant.SortOrder).ThenBy(productVariant => productVariant.Id).ToList();
                VariantFilters.Add(new FilterOption { Id = null, Label = "Toutes les variantes" });
                foreach (var option in variants)
                    VariantFilters.Add(new FilterOption { Id = option.Id, Label = option.IsArchived ? option.Libelle + " (archivée)" : option.Libelle });
                // Setting the backing field avoids OnSelectedVariantFilterChanged, which would run
                // an extra Load before the one below; an unknown or null variantId falls back to
                // the "all variants" entry.
                _selectedVariantFilter = VariantFilters.FirstOrDefault(f => f.Id == variantId) ?? VariantFilters[0];
            }
            Load();
        }

        /// <summary>
        /// Each filter change reloads the list, which also drops the selection.
        /// </summary>
        partial void OnSelectedVariantFilterChanged(FilterOption? value) => Load();

        private void Load()
        {
            using var db = new AppDbContext();
            var variantId = SelectedVariantFilter?.Id;
            // A null variant id applies no variant restriction; Variant is included so each row
            // carries its variant data.
            var list = db.SerialNumbers.AsNoTracking()
                .Include(s => s.Variant)
                .Where(s => s.ProductId == _productId && (variantId == null || s.VariantId == variantId))
                .OrderBy(s => s.Numero)
                .ToList();
            Serials = new ObservableCollection<SerialNumber>(list);
            // Clearing the selection disables the delete and trace commands.
            SelectedSerial = null;
            int Count(string statut) => list.Count(s => s.Statut == statut);
            // Only these six statuses are counted separately; any other status shows only in the
            // total. With three numbers, two "En stock" and one "Vendu", the text starts "3
            // numéro(s) au total — 2 en stock, 1 vendu(s)".
            Summary = $"{list.Count} numéro(s) au total — {Count("En stock")} en stock, {Count("Vendu")} vendu(s), {Count("Défectueux")} défectueux, {Count("Rebut")} au rebut, {Count("Retourné fournisseur")} retourné(s) au fournisseur, {Count("Manquant")} manquant(s)";
        }

        // --- Retourner au fournisseur / mettre au rebut un numéro défectueux ---

        private void ClearMessages() { ErrorMessage = string.Empty; InfoMessage = string.Empty; }

        [RelayCommand]
        private async Task ReturnSelectedToSupplier()
        {
            ClearMessages();
            var selected = SelectedSerial;
            // Returns silently with no selection, a non-defective number or no callback; a message
            // appears only when the callback reports success.
            if (selected is null || !selected.IsDefectueux || ReturnToSupplierCallbackAsync is null) return;
            if (await ReturnToSupplierCallbackAsync(new[] { selected.Id }))
            {
                Load();
                InfoMessage = $"« {selected.Numero} » a été retourné au fournisseur.";
            }
        }

        /// <summary>
        /// Same guard and reload as the supplier return, using the scrap callback.
        /// </summary>
        [RelayCommand]
        private async Task ScrapSelected()
        {
            ClearMessages();
            var selected = SelectedSerial;
            if (selected is null || !selected.IsDefectueux || ScrapCallbackAsync is null) return;
            if (await ScrapCallbackAsync(new[] { selected.Id }))
            {
                Load();
                InfoMessage = $"« {selected.Numero} » a été mis au rebut.";
            }
        }

        // --- Tracer un numéro de série : remontée à la fenêtre hôte ---
        public Action<string>? TraceCallback { get; set; }
        /// <summary>
        /// Evaluated per call from the report catalog entry keyed "S4" for the current user.
        /// </summary>
        public bool CanTrace => ReportCatalog.Get("S4").IsAllowed(CurrentSession.CurrentUser);
        /// <summary>
        /// Passes the selected number to the host; nothing happens when no callback is set.
        /// </summary>
        [RelayCommand(CanExecute = nameof(HasSelection))]
        private void TraceSelected() { if (SelectedSerial is not null) TraceCallback?.Invoke(SelectedSerial.Numero); }
    }
}
