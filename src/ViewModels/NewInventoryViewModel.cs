/*
 * Gathers the inventory type, scope, blind-count option and notes for opening a new count,
 * previews how many active products the scope covers, and hands the request to
 * InventoryService.OpenAsync. Changing the type reloads the scope list and selects its first
 * entry, which refreshes the preview. Every database access takes a fresh context from the factory
 * and disposes it afterwards. The owner learns the outcome through RequestClose: true after a
 * successful open, false on cancel.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    /// <summary>
    /// Ouverture d'un inventaire : Type + périmètre + options. Le
    /// métier (design §4.2) est dans InventoryService.OpenAsync ; le VM
    /// prévisualise l'assiette et maps les validations métier vers des
    /// messages d'erreur inline.
    /// </summary>
    public partial class NewInventoryViewModel : ViewModelBase
    {
        /// <summary>
        /// Called once per operation so no context outlives a single query or save; defaults to a
        /// plain AppDbContext when none is injected.
        /// </summary>
        private readonly Func<AppDbContext> _newContext;
        private readonly User? _currentUser;

        public string[] TypeOptions => InventoryCountType.All;

        /// <summary>
        /// Only a full count works without a scope; every other type needs a category or a
        /// location.
        /// </summary>
        public bool NeedsPerimetre => SelectedType != "Complet";
        public string PerimetreLabel => SelectedType == "Par emplacement"
            ? "Emplacement *" : "Catégorie *";

        /// <summary>
        /// Set only after OpenAsync succeeds and before RequestClose fires, so a listener can read
        /// it on a true result.
        /// </summary>
        public InventoryCount? Created { get; private set; }

        [ObservableProperty]
        private string _selectedType = "Complet";

        [ObservableProperty]
        private ObservableCollection<string> _perimetres = new();

        [ObservableProperty]
        private string? _selectedPerimetre;

        [ObservableProperty]
        private bool _comptageAveugle = true;

        [ObservableProperty]
        private string _notes = string.Empty;

        [ObservableProperty]
        private string _scopeInfo = string.Empty;

        [ObservableProperty]
        private string _errorMessage = string.Empty;

        [ObservableProperty]
        private bool _isSaving;

        public NewInventoryViewModel(
            Func<AppDbContext>? contextFactory = null,
            User? currentUser = null)
        {
            _newContext = contextFactory ?? (static () => new AppDbContext());
            _currentUser = currentUser;
            // The initial type is a full count, so this first preview runs without a scope.
            RefreshScope();
        }

        partial void OnSelectedTypeChanged(string value)
        {
            OnPropertyChanged(nameof(NeedsPerimetre));
            OnPropertyChanged(nameof(PerimetreLabel));
            try
            {
                using var db = _newContext();
                // Service calls are waited on synchronously because this change handler cannot
                // await; a full count gets an empty list.
                var list = value switch
                {
                    "Par catégorie" => InventoryService.GetCategoriesAsync(db).GetAwaiter().GetResult(),
                    "Par emplacement" => InventoryService.GetEmplacementsAsync(db).GetAwaiter().GetResult(),
                    _ => new System.Collections.Generic.List<string>()
                };
                Perimetres = new ObservableCollection<string>(list);
                SelectedPerimetre = list.FirstOrDefault();
            }
            catch (Exception ex) { ErrorMessage = ex.Message; }
            // Needed even though the perimeter setter also refreshes: when the new list is empty
            // and the selection was already null, the setter raises no change.
            RefreshScope();
        }

        partial void OnSelectedPerimetreChanged(string? value) => RefreshScope();

        private void RefreshScope()
        {
            try
            {
                // A scoped type with nothing to choose gets an explanatory message without
                // querying, e.g. choosing "Par catégorie" when no active product has a category.
                if (NeedsPerimetre && string.IsNullOrEmpty(SelectedPerimetre))
                {
                    ScopeInfo = SelectedType == "Par emplacement"
                        ? "Aucun emplacement renseigné sur les produits actifs."
                        : "Aucune catégorie sur les produits actifs.";
                    return;
                }
                using var db = _newContext();
                var count = InventoryService
                    .CountScopeAsync(db, SelectedType, SelectedPerimetre)
                    .GetAwaiter().GetResult();
                ScopeInfo = $"{count} produit(s) actif(s) à compter.";
            }
            catch (Exception ex) { ScopeInfo = ex.Message; }
        }

        [RelayCommand]
        private async System.Threading.Tasks.Task CreateAsync()
        {
            ErrorMessage = string.Empty;
            // An injected user takes precedence over the session user.
            var user = _currentUser ?? CurrentSession.CurrentUser;
            if (user == null)
            {
                ErrorMessage = "Session expirée : reconnectez-vous pour ouvrir un inventaire.";
                return;
            }
            // Stays true for the whole call and is reset in finally, whatever the outcome.
            IsSaving = true;
            try
            {
                var db = _newContext();
                await using var _ = db;
                var created = await InventoryService.OpenAsync(
                    new InventoryOpenRequest
                    {
                        Type = SelectedType,
                        Perimetre = SelectedPerimetre,
                        ComptageAveugle = ComptageAveugle,
                        Notes = Notes
                    }, user, db);
                Created = created;
                RequestClose?.Invoke(true);
            }
            catch (Exception ex) when (ex is InvalidOperationException
                                       || ex is UnauthorizedAccessException)
            {
                ErrorMessage = ex.Message;
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "NewInventoryViewModel.Create");
                ErrorMessage = "Erreur : " + ex.Message;
            }
            finally
            {
                IsSaving = false;
            }
        }

        /// <summary>
        /// Signals RequestClose with false so the owner expects no new inventory.
        /// </summary>
        [RelayCommand]
        private void Cancel() => RequestClose?.Invoke(false);

        public event Action<bool>? RequestClose;
    }
}
