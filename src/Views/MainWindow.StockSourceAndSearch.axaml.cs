/*
 * Opens the source document behind a stock journal entry and builds the clickable rows of the
 * global search results. OpenStockMovementSourceAsync picks a dialog or a text message from the
 * movement's SourceType, but only when the session user holds the matching right. Any exception
 * along that path becomes a message to the user. BuildSearchResultButton returns an unbound
 * template. Its command comes from the window's view model, while its parameter and texts come
 * from the search result item set as its DataContext.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Import;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class MainWindow : Window
    {
        // Ouvre le document source d'un mouvement de stock inscrit dans le
        // journal. Un utilisateur sans le module concerné voit simplement un
        // message plutôt que la fiche.
        private async Task OpenStockMovementSourceAsync(StockMovement movement)
        {
            // A movement with no SourceId has nothing to open, so the method returns without
            // telling the user.
            if (movement.SourceId is not int sourceId)
                return;

            var user = CurrentSession.CurrentUser;
            // Without a logged-in user no rights can be checked, so nothing opens.
            if (user == null)
                return;

            try
            {
                // When a case matches but its when guard is false, control falls to default. For
                // example, "Sale" for a user without CanAccessSales shows the profile message. An
                // unknown SourceType shows that same message. StockAdjustment and Import have no
                // guard, so any logged-in user reaches them.
                switch (movement.SourceType)
                {
                    case "Sale" when user.CanAccessSales:
                        await ShowSaleDetailDialogAsync(sourceId);
                        break;

                    case "CreditNote" when user.CanAccessCreditNotes:
                        await ShowCreditNoteDetailDialogAsync(sourceId);
                        break;

                    case "Reception" when user.CanAccessPurchases:
                        await ShowPurchaseReceptionDetailsAsync(sourceId);
                        break;

                    case "SupplierReturn" when user.CanAccessSupplierReturns:
                        await ShowSupplierReturnDetailDialogAsync(sourceId);
                        break;

                    case "InventoryCount" when user.CanAccessInventories:
                        // NotifyStockChanged is called only when the dialog returns true. It is
                        // skipped if the DataContext is not a MainViewModel.
                        if (await ShowInventoryCountDialogAsync(sourceId))
                        {
                            (DataContext as MainViewModel)?.NotifyStockChanged();
                        }
                        break;

                    case "StockAdjustment":
                        var adjustmentText = await DescribeStockAdjustmentAsync(sourceId);
                        await ShowMessageAsync(adjustmentText);
                        break;

                    case "Import":
                    {
                        // The braces scope this context to the case. It is disposed asynchronously
                        // once the description has been read.
                        await using var dbContext = new AppDbContext();
                        var importText = await ImportService.DescribeBatchAsync(dbContext, sourceId);
                        await ShowMessageAsync(importText);
                        break;
                    }

                    default:
                        await ShowMessageAsync("Votre profil ne permet pas d'ouvrir cette pièce (" + movement.SourceDisplay + ").");
                        break;
                }
            }
            catch (Exception ex)
            {
                // Failures from any dialog or description call end here instead of leaving the
                // async method, so the caller never sees the exception.
                await ShowMessageAsync("Impossible d'ouvrir le document source : " + ex.Message);
            }
        }

        // Ligne cliquable : titre, sous-titre et pastille ; le clic lance la
        // commande du modèle de la fenêtre avec l'élément en paramètre.
        private static Button BuildSearchResultButton()
        {
            var button = new Button
            {
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(10, 7, 10, 7),
                Cursor = new Cursor(StandardCursorType.Hand),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
            };

            // The button's own DataContext is the result item. The binding therefore climbs to the
            // ancestor Window to reach the view model's command.
            button.Bind(Button.CommandProperty, new Binding("DataContext.GlobalSearch.OpenResultCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(Window)
                }
            });
            // An empty binding passes the button's DataContext, meaning the result item itself, as
            // the command parameter.
            button.Bind(Button.CommandParameterProperty, new Binding());

            // The texts take the remaining width and the badge keeps its natural width. With
            // CharacterEllipsis, a long title is trimmed instead of pushing the badge out of view.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto")
            };

            var textPanel = new StackPanel { Spacing = 1 };
            Grid.SetColumn(textPanel, 0);

            var titleText = new TextBlock
            {
                FontSize = 12.5,
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
            // Binding to the resource observable keeps the brush in step if the TextPrimary
            // resource changes after the row is built.
            titleText.Bind(TextBlock.ForegroundProperty, titleText.GetResourceObservable("TextPrimary"));
            textPanel.Children.Add(titleText);

            var subtitleText = new TextBlock
            {
                FontSize = 10.5,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            subtitleText.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
            subtitleText.Bind(TextBlock.ForegroundProperty, subtitleText.GetResourceObservable("TextSecondary"));
            textPanel.Children.Add(subtitleText);

            grid.Children.Add(textPanel);

            var badge = new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(7, 2, 7, 2),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
            };
            Grid.SetColumn(badge, 1);
            // The badge colours come from shared resources, so every kind gets the same neutral
            // style. Only the KindLabel text tells one kind from another.
            badge.Bind(Border.BackgroundProperty, badge.GetResourceObservable("NeutralBadgeBg"));

            var badgeText = new TextBlock
            {
                FontSize = 10,
                FontWeight = FontWeight.SemiBold,
            };
            badgeText.Bind(TextBlock.TextProperty, new Binding("KindLabel"));
            badgeText.Bind(TextBlock.ForegroundProperty, badgeText.GetResourceObservable("NeutralBadgeFg"));
            badge.Child = badgeText;

            grid.Children.Add(badge);

            button.Content = grid;
            return button;
        }
    }
}
