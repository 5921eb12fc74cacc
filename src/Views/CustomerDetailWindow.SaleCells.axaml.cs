/*
 * Builds the cells of a customer's sales grid in code and opens the detail dialog for a sale.
 * Badge cells bind their background, text and foreground to properties of the row's item, named by
 * path. The detail button binds its command to the nearest enclosing UserControl's DataContext and
 * passes the row item as its parameter. OpenSelectedSale hands the grid's selected row to the same
 * view-model command, while OpenSaleDetail shows a modal window with a new view model built from a
 * sale id.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.ViewModels;
using System;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class CustomerDetailWindow : Window
    {
        // ==================== MÉTHODES MANQUANTES ====================

        private async void OpenSaleDetail(int saleId)
        {
            // The dialog gets its own view model built from the id alone.
            var saleDetailWindow = new SaleDetailWindow
            {
                DataContext = new SaleDetailViewModel(saleId)
            };
            // Owned by this window and awaited, so the method resumes only after the dialog
            // closes.
            await saleDetailWindow.ShowDialog(this);
        }

        private static void OpenSelectedSale(DataGrid salesGrid, CustomerDetailViewModel vm)
        {
            // A null selection or an item of another type does nothing.
            if (salesGrid.SelectedItem is CustomerSaleTabItem item)
            {
                vm.OpenSaleDetailCommand.Execute(item);
            }
        }

        // ==================== MODÈLES DE CELLULES ====================

        private static Control BuildStatusBadge() =>
            BuildBadge("StatusBackground", "StatusText", "StatusForeground", FontWeight.SemiBold);

        private static Control BuildSaleDetailButton()
        {
            // The command path climbs to the ancestor UserControl because the cell's DataContext
            // is the row item; the empty Binding() then passes that row item as the parameter.
            var button = new Button
            {
                [!ContentControl.ContentProperty] = new TrExtension("CustomerDetail.Content_Voir_detail").ProvideValue(null!),
                [!Button.CommandProperty] = new Binding("DataContext.OpenSaleDetailCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
                },
                [!Button.CommandParameterProperty] = new Binding(),
                FontSize = 11,
                Padding = new Thickness(8, 4, 8, 4),
                CornerRadius = new CornerRadius(4),
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            // Resource observables re-read the brushes whenever the looked-up resources change,
            // such as on a theme switch.
            button.Bind(TemplatedControl.BackgroundProperty, button.GetResourceObservable("SurfaceSubtle"));
            button.Bind(TemplatedControl.ForegroundProperty, button.GetResourceObservable("TextSecondary"));
            return button;
        }

        /// <summary>
        /// Differs from the status badge only in its bindings and its bold weight.
        /// </summary>
        private static Control BuildPaymentBadge() =>
            BuildBadge("PaymentStatusBackground", "PaymentStatusText", "PaymentStatusForeground", FontWeight.Bold);

        /// <summary>
        /// Each path is resolved against the row item, so "StatusText" reads that item's StatusText
        /// property.
        /// </summary>
        private static Border BuildBadge(string backgroundPath, string textPath, string foregroundPath, FontWeight fontWeight) =>
            new()
            {
                [!Border.BackgroundProperty] = new Binding(backgroundPath),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8, 3, 8, 3),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding(textPath),
                    [!TextBlock.ForegroundProperty] = new Binding(foregroundPath),
                    FontSize = 11,
                    FontWeight = fontWeight,
                },
            };
    }
}
