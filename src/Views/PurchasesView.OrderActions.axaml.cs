/*
 * Builds the per-row actions button for the purchase orders list, with a flyout offering view,
 * edit, receive, cancel and PDF export. BuildOrderActionsButton creates the button and its menu,
 * and CreateOrderMenuItem wires each entry through bindings alone. Each entry's command is looked
 * up on the DataContext of the nearest enclosing UserControl, while its parameter and optional
 * enabled flag come from the row's own DataContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.VisualTree;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class PurchasesView : UserControl
    {
        // Bouton "•••" d'actions affiché sur chaque ligne de commande
        private static Button BuildOrderActionsButton()
        {
            var button = new Button
            {
                Content = "•••",
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                FontWeight = FontWeight.Bold,
                FontSize = 13,
                Cursor = new Cursor(StandardCursorType.Hand),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            // Binding to the resource observable instead of reading the brush once lets the colour
            // follow later changes to the TextSecondary resource, such as a theme switch.
            button.Bind(TemplatedControl.ForegroundProperty, button.GetResourceObservable("TextSecondary"));

            var flyout = new MenuFlyout
            {
                Placement = PlacementMode.BottomEdgeAlignedRight
            };
            flyout.Items.Add(CreateOrderMenuItem("Common.Header_Voir_le_detail", "ViewDetailsCommand", null));
            // The third argument names a boolean row property, so edit, receive and cancel are
            // enabled per order, while detail and export pass null and get no such binding.
            flyout.Items.Add(CreateOrderMenuItem("Common.Edit", "EditCommand", "CanEdit"));
            flyout.Items.Add(CreateOrderMenuItem("Purchases.Header_Receptionner", "ReceiveCommand", "CanReceive"));
            flyout.Items.Add(CreateOrderMenuItem("CancelOrder.Text_Annuler_la_commande", "CancelOrderCommand", "CanCancel"));
            flyout.Items.Add(new Separator());
            flyout.Items.Add(CreateOrderMenuItem("Purchases.Header_Exporter_le_bon_de_commande_en_P", "ExportPdfCommand", null));

            button.Flyout = flyout;
            return button;
        }

        private static MenuItem CreateOrderMenuItem(string headerKey, string commandName, string? enabledPath)
        {
            var item = new MenuItem();
            item.Bind(MenuItem.HeaderProperty, new TrExtension(headerKey).ProvideValue(null!));

            // La commande vient du PurchasesViewModel de la vue, le paramètre est la ligne courante
            item.Bind(MenuItem.CommandProperty, new Binding("DataContext." + commandName)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            });
            // A Binding with no path resolves to the DataContext itself, not to one of its
            // properties.
            item.Bind(MenuItem.CommandParameterProperty, new Binding());

            if (enabledPath != null)
            {
                // This path is resolved against the row's DataContext, not against the view model
                // the command came from.
                item.Bind(InputElement.IsEnabledProperty, new Binding(enabledPath));
            }

            return item;
        }
    }
}
