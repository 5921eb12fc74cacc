using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;

/// <summary>
/// Product card window (add / edit). Every field lives in AddProductViewModel;
/// the code-behind only forwards the view model's close, photo-picker and
/// confirmation requests to real windows and handles focus for the form and
/// the category flyout.
/// </summary>
public partial class AddProductWindow : Window
{
    /// <summary>
    /// Guards OnClosing: true only once a close has been decided, so the confirmation step is
    /// skipped on the second pass.
    /// </summary>
    private bool _forceClose;

    public AddProductWindow()
    {
        InitializeComponent();

        // Load the product form once, when the window first opens.
        Opened += async (_, _) =>
        {
            // IsLoaded keeps a second Opened from reloading the form and overwriting edits.
            if (DataContext is AddProductViewModel vm && !vm.IsLoaded)
            {
                try { await vm.LoadAsync(); }
                catch (Exception ex)
                {
                    LoggerService.LogException(ex, "AddProductWindow.Load");
                    // A load failure keeps the window open and shows the message on the form
                    // instead of closing it.
                    vm.ErrorMessage = "La fiche n'a pas pu être chargée : " + ex.Message;
                }
            }
            // Focus the product name once the form has rendered.
            NameBox.Focus();
        };

        // The duplicate name check fires on leaving the name field, not on every keystroke.
        NameBox.LostFocus += async (_, _) =>
        {
            if (DataContext is AddProductViewModel vm)
                await vm.CheckSameNameAsync();
        };

        // With a photo already set, the button opens its context menu;
        // otherwise it goes straight to picking an image.
        PhotoButton.Click += (_, _) =>
        {
            if (DataContext is not AddProductViewModel vm) return;
            if (vm.HasImage)
                PhotoButton.ContextFlyout?.ShowAt(PhotoButton);
            else
                vm.PickImageCommand.Execute(null);
        };

        // Category flyout: the search box takes focus on open, Down moves into
        // the list, Enter picks the first match.
        CategoryButton.Flyout!.Opened += (_, _) =>
            Dispatcher.UIThread.Post(() => CategorySearchBox.Focus(), Avalonia.Threading.DispatcherPriority.Input);
        CategoryList.SelectionChanged += (_, e) =>
        {
            if (CategoryList.SelectedItem is CategoryOption option && DataContext is AddProductViewModel vm1)
            {
                vm1.SelectCategoryCommand.Execute(option);
                // Clearing the selection lets the same category be picked again later; a held
                // selection would not raise SelectionChanged a second time.
                CategoryList.SelectedItem = null; // keep the current pick, not a stale one
                CategoryButton.Flyout?.Hide();
                CategoryButton.Focus();
            }
        };
        CategorySearchBox.KeyDown += (_, e) =>
        {
            if (DataContext is not AddProductViewModel vm) return;
            if (e.Key == Key.Down && vm.FilteredCategories.Count > 0)
            {
                CategoryList.Focus();
                e.Handled = true;
            }
            else if (e.Key == Key.Return && vm.FilteredCategories.Count > 0)
            {
                // Enter takes the first filtered entry; with no matches the key is left unhandled
                // and nothing is picked.
                vm.SelectCategoryCommand.Execute(vm.FilteredCategories[0]);
                CategoryButton.Flyout?.Hide();
                CategoryButton.Focus();
                e.Handled = true;
            }
        };
        NewCategoryButton.Click += async (_, _) =>
        {
            // The flyout is hidden before the dialog opens so the modal dialog does not sit behind
            // it.
            CategoryButton.Flyout?.Hide();
            if (DataContext is AddProductViewModel vm)
                await vm.NewCategoryCommand.ExecuteAsync(null);
            CategoryButton.Focus();
        };
    }

    /// <summary>Binds the window's event hooks to the current product form VM.</summary>
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Handlers are added each time a view model is set and never removed, so this window
        // expects one view model for its lifetime.
        if (DataContext is AddProductViewModel vm)
        {
            vm.RequestClose += OnRequestClose;
            vm.RequestPickImage += OnRequestPickImageAsync;
            vm.RequestConfirmDiscard += OnRequestConfirmDiscardAsync;
            vm.RequestFocusField += FocusField;

            vm.PromptValueAsync = async title =>
            {
                var dialog = new TextPromptWindow(title, string.Empty, "Valeur");
                // A cancelled prompt comes back as an empty string, never null.
                return (await dialog.ShowDialog<string?>(this)) ?? "";
            };
            vm.ConfirmAsync = async msg =>
            {
                var dialog = new ConfirmDialog(msg);
                return (await dialog.ShowDialog<bool?>(this)) == true;
            };
            vm.AskOpeningLotsAsync = async (title, qtyMax) =>
            {
                var r = await LotEntryWindow.AskAsync(this, title, null, qtyMax, allowUnknownDate: true);
                // Cancelling the lot picker yields an empty list, so callers never get null.
                return r ?? new System.Collections.Generic.List<Mon_Gestionnaire_Pro.Services.Catalog.LotPick>();
            };
            vm.PromptGroupNameAsync = async () =>
            {
                var dialog = new TextPromptWindow("Article groupé",
                    "Choisissez le nom du package (le premier composant le nomme par défaut)", "Nom du package");
                // Unlike PromptValueAsync, a cancel here returns null, which tells it apart from
                // an empty name.
                return await dialog.ShowDialog<string?>(this);
            };
            vm.CreateCategoryAsync = async () =>
            {
                // No existing category opens the editor in create mode; the returned id is null on
                // cancel.
                var dialog = new CategoryEditWindow(new CategoryEditViewModel(null));
                return await dialog.ShowDialog<int?>(this);
            };
            vm.ShowStockCardAsync = async productId =>
            {
                var history = new StockCardWindow(new StockCardViewModel(productId));
                await history.ShowDialog(this);
            };
        }
    }

    /// <summary>
    /// Moves focus to the control of the named field. The focus is posted to the
    /// UI dispatcher so it lands after the current input has been processed.
    /// An unknown name does nothing.
    /// </summary>
    private void FocusField(string field)
    {
        // The variants section is expanded first, so focus can actually land on it.
        if (field == "Variants" && DataContext is AddProductViewModel vm1)
            vm1.IsVariantsExpanded = true;

        // Keys are the view model's field names, some French, some English; a new validated field
        // needs an entry here or focusing it does nothing.
        Control? target = field switch
        {
            "Name" => NameBox,
            "ItemType" => TypeBox,
            "Category" => CategoryButton,
            "Reference" => ReferenceBox,
            "CodeBarre" => BarcodeBox,
            "PrixAchat" => CostBox,
            "Price" => PriceTtcBox,
            "TauxTva" => TvaBox,
            "PrixVenteMin" => MinPriceBox,
            "Unit" => UnitBox,
            "PurchaseUnit" => PurchaseUnitBox,
            "StockMinimum" => MinStockBox,
            "InitialStock" => InitialStockBox,
            "TracksSerialNumbers" => SerialCheck,
            "Variants" => HasVariantsCheck,
            _ => null
        };
        if (target is null) return;
        Dispatcher.UIThread.Post(() =>
        {
            target.BringIntoView();
            target.Focus();
        }, Avalonia.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Window close: asks for confirmation while the form has unsaved changes,
    /// then closes with whether anything was saved.
    /// </summary>
    protected override async void OnClosing(WindowClosingEventArgs e)
    {
        // Set just before every programmatic Close so the re-entered OnClosing lets it through;
        // without it the Close call below would cancel itself and ask again forever.
        if (_forceClose)
        {
            base.OnClosing(e);
            return;
        }
        // A close that bypasses the view model (X button / WM close) while the
        // form is still dirty asks for confirmation here.
        e.Cancel = true;
        if (DataContext is AddProductViewModel vm)
        {
            // Answering no keeps the window open, since the close stays cancelled and _forceClose
            // is still false.
            if (vm.HasUnsavedChanges && !await OnRequestConfirmDiscardAsync()) return;
            _forceClose = true;
            // The dialog result reports whether anything was saved during this session, even when
            // the last change was discarded.
            Close(vm.SavedAny);
        }
        else
        {
            _forceClose = true;
            Close(false);
        }
    }

    /// <summary>Asks whether to close the card without saving.</summary>
    private async Task<bool> OnRequestConfirmDiscardAsync()
    {
        var dialog = new ConfirmDialog(
            "Des modifications ne sont pas enregistrées.\n" +
            "Voulez-vous vraiment fermer la fiche sans enregistrer ?");
        // Closing the confirm dialog without an answer counts as no, so the form stays open.
        return (await dialog.ShowDialog<bool?>(this)) ?? false;
    }

    /// <summary>Lets the user pick a single image file; returns its local path or null.</summary>
    private async Task<string?> OnRequestPickImageAsync()
    {
        var top = TopLevel.GetTopLevel(this);
        if (top is null) return null;
        var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Photo de l'article",
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("Images (PNG, JPG, JPEG, WEBP, BMP)")
            { Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.webp", "*.bmp" } } }
        });
        // TryGetLocalPath can return null for files without a local path, such as sandboxed or
        // remote storage; that is treated like a cancel.
        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }

    private void OnRequestClose(bool saved)
    {
        _forceClose = true;
        // A close without a save still reports true when an earlier save happened in this session,
        // so the caller refreshes.
        Close(saved || (DataContext is AddProductViewModel vm && vm.SavedAny));
    }
}
