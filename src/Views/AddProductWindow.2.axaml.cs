/*
 * Hosts the product sheet: when the window opens it loads its AddProductViewModel if needed, then
 * puts the cursor in the name field. The constructor taking a view model sets it as DataContext
 * and fills the view model's callbacks, so each dialog it asks for opens modally over this window
 * and hands its result back. The category button runs the view model's new-category command, and a
 * helper posts deferred focus to the UI thread.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Mon_Gestionnaire_Pro.ViewModels;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Catalog;

namespace Mon_Gestionnaire_Pro.Views;

public partial class AddProductWindow : Window
{
    public AddProductWindow()
    {
        InitializeComponent();

        // #79 : curseur sur Nom dès l'ouverture, après le chargement du ViewModel.
        Opened += async (s, e) =>
        {
            // The IsLoaded check skips a second load. The view model must already be the
            // DataContext when Opened fires, otherwise nothing loads.
            if (DataContext is AddProductViewModel vm && !vm.IsLoaded)
                try { await vm.LoadAsync(); }
                catch (Exception ex)
                {
                    Services.LoggerService.LogException(ex, "AddProductWindow.Load");
                    // A failed load is logged and shown through ErrorMessage rather than thrown
                    // out of the async event handler; focus is still placed afterwards.
                    vm.ErrorMessage = "La fiche n'a pas pu être chargée : " + ex.Message;
                }
            NameBox.Focus();
        };
    }

    // Les dialogues demandés par la fiche s'ouvrent au-dessus de cette fenêtre.
    public AddProductWindow(AddProductViewModel vm) : this()
    {
        DataContext = vm;

        // Yields the nullable string returned by the prompt dialog.
        vm.AskNewAttributeValueAsync = async attribute =>
            await new TextPromptWindow(
                "Nouvelle valeur pour « " + attribute + " »",
                "La valeur est ajoutée à l'attribut dans le catalogue et cochée pour cet article.",
                "Ex. : Vert, XXL, 2 L").ShowDialog<string?>(this);

        vm.ConfirmAsync = async message =>
            await new ConfirmDialog(message).ShowDialog<bool>(this);

        vm.AskLotsAsync = async (title, quantity) =>
            await LotEntryWindow.AskAsync(this, title,
                "Indiquez les lots du stock actuel : la somme doit égaler le stock. « Date inconnue » classe le lot en dernier et le signale « à régulariser ».",
                quantity, true, null, null, vm.QuantityDecimals);

        vm.AskNewOptionGroupAsync = async () =>
            await new TextPromptWindow(
                "Nouveau groupe d'options",
                "Le groupe est créé dans le catalogue (un choix facultatif) et rattaché à cet article. Ajoutez ensuite ses choix dans Articles > Catalogue > Options.",
                "Ex. : Sauce, Cuisson, Suppléments").ShowDialog<string?>(this);

        vm.CreateCategoryAsync = async () =>
        {
            // Yields the nullable int returned by the category dialog.
            var dialog = new CategoryEditWindow(new CategoryEditViewModel(null, null, null, null));
            return await dialog.ShowDialog<int?>(this);
        };

        vm.OpenStockCardAsync = async productId =>
            await new StockCardWindow(new StockCardViewModel(productId, null)
            {
                ExportPdfAsync = stockCard => FileService.SaveAndOpenPdfAsync(
                    this,
                    $"Fiche_Stock_{stockCard.Product.Reference}_{DateTime.Now:yyyyMMdd}.pdf",
                    path => PdfExportService.GenerateStockCardPdf(stockCard, path),
                    async message => await new ConfirmDialog(message, true).ShowDialog<bool?>(this))
            }).ShowDialog(this);
    }

    // #186 : créer une catégorie sans quitter la fiche produit.
    private async void NewCategoryButton_Click(object? sender, RoutedEventArgs e)
    {
        // The flyout is hidden before the modal category dialog opens over the window.
        CategoryButton.Flyout?.Hide();
        if (DataContext is AddProductViewModel vm)
            await vm.NewCategoryCommand.ExecuteAsync(null);
        // Focus returns to the button once the command finishes, whatever its outcome.
        CategoryButton.Focus();
    }

    // Amène le champ visé à l'écran et y pose le curseur, une fois la mise en page faite.
    private void FocusDeferred(Control target)
        => Dispatcher.UIThread.Post(() =>
        {
            // Posting defers these calls until the dispatcher reaches them, after work already
            // queued.
            target.BringIntoView();
            target.Focus();
        });
}
