/*
 * Builds in code the "•••" button shown on each customer row, whose drop-down menu offers the
 * row's actions. Each menu item gets its header from a translation key or from the row data. Its
 * command comes from the view model of the nearest enclosing UserControl, and the row's own data
 * is passed as the command parameter. The row's IsBusy and HasDebt values decide whether items are
 * enabled or shown.
 */
#nullable disable
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class CustomersView : UserControl
    {
        private partial class RowActionsTemplateBuilders
        {
            /// <summary>
            /// The serviceProvider is handed to each TrExtension.ProvideValue call so translated
            /// headers can resolve. The caller receives a Button whose Flyout holds the whole menu.
            /// </summary>
            public static object BuildRowActionsMenuButton(IServiceProvider serviceProvider)
            {
                // The ARGB value has a zero alpha byte, so the background is transparent and only
                // the dots are visible.
                var button = new Button
                {
                    Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
                    Padding = new Thickness(6, 2, 6, 2),
                    BorderThickness = new Thickness(0, 0, 0, 0),
                    Cursor = new Cursor(StandardCursorType.Hand),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };

                // The menu opens below the button with their right edges aligned.
                var flyout = new MenuFlyout
                {
                    Placement = PlacementMode.BottomEdgeAlignedRight
                };

                var openItem = new MenuItem();
                flyout.Items.Add(openItem);
                openItem.Bind(MenuItem.HeaderProperty, new TrExtension("Customers.Header_Voir_la_fiche").ProvideValue(serviceProvider));
                openItem.Bind(MenuItem.CommandProperty, ViewModelCommand("OpenDetailCommand"));
                // An empty Binding passes the current DataContext itself, so the command receives
                // the row item rather than the view model.
                openItem.Bind(MenuItem.CommandParameterProperty, new Binding());

                var editItem = new MenuItem();
                flyout.Items.Add(editItem);
                editItem.Bind(MenuItem.HeaderProperty, new TrExtension("Common.Edit").ProvideValue(serviceProvider));
                editItem.Bind(MenuItem.CommandProperty, ViewModelCommand("EditCustomerCommand"));
                editItem.Bind(MenuItem.CommandParameterProperty, new Binding());
                // The "!" prefix negates IsBusy, so Edit is disabled while IsBusy is true.
                editItem.Bind(InputElement.IsEnabledProperty, new Binding("!IsBusy"));

                var payItem = new MenuItem();
                flyout.Items.Add(payItem);
                payItem.Bind(MenuItem.HeaderProperty, new TrExtension("CustomerDetail.Content_Encaisser_un_reglement").ProvideValue(serviceProvider));
                payItem.Bind(MenuItem.CommandProperty, ViewModelCommand("PayCustomerCommand"));
                payItem.Bind(MenuItem.CommandParameterProperty, new Binding());
                // Pay is shown only while HasDebt is true, and is hidden otherwise.
                payItem.Bind(Visual.IsVisibleProperty, new Binding("HasDebt"));

                var newSaleItem = new MenuItem();
                flyout.Items.Add(newSaleItem);
                newSaleItem.Bind(MenuItem.HeaderProperty, new TrExtension("Customers.Header_Nouvelle_vente_pour_ce_client").ProvideValue(serviceProvider));
                newSaleItem.Bind(MenuItem.CommandProperty, ViewModelCommand("NewSaleForCustomerCommand"));
                newSaleItem.Bind(MenuItem.CommandParameterProperty, new Binding());

                flyout.Items.Add(new Separator());

                var deleteItem = new MenuItem();
                flyout.Items.Add(deleteItem);
                // Unlike the other headers, this text is read from the DataContext's
                // DeleteMenuHeader property instead of a translation key.
                deleteItem.Bind(MenuItem.HeaderProperty, new Binding("DeleteMenuHeader"));
                deleteItem.Bind(MenuItem.CommandProperty, ViewModelCommand("AskDeleteCommand"));
                deleteItem.Bind(MenuItem.CommandParameterProperty, new Binding());
                deleteItem.Bind(InputElement.IsEnabledProperty, new Binding("!IsBusy"));

                button.Flyout = flyout;

                var text = new TextBlock
                {
                    Text = "•••",
                    FontWeight = FontWeight.Bold,
                    FontSize = 14
                };
                // The foreground follows the TextSecondary resource through an observable, so the
                // dots recolor if that resource changes.
                text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable("TextSecondary"));
                button.Content = text;

                return button;
            }

            /// <summary>
            /// Builds a binding to a command on the view model rather than on the row. For example,
            /// "AskDeleteCommand" becomes the path DataContext.AskDeleteCommand, resolved on the
            /// first UserControl found up the tree.
            /// </summary>
            private static Binding ViewModelCommand(string commandName)
            {
                return new Binding("DataContext." + commandName)
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(UserControl)
                    }
                };
            }
        }
    }
}
