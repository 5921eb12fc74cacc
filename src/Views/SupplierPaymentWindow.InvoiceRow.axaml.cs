/*
 * Builds, in code, one row of an invoice list for the supplier payment window: a top-bordered grid
 * holding a selection checkbox, a number and description, a due date, a status badge, the
 * remaining balance and an amount box. All content comes from bindings on the row's data context,
 * either its own properties (IsSelected, Description, MontantText) or the nested Debt object's
 * properties. The IsSelected value that the checkbox writes also enables the amount box, so an
 * amount can be typed only for a ticked row. Colors come from theme resources, except the badge,
 * which takes its brushes from Debt.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Views {
    public partial class SupplierPaymentWindow : Window {
        /// <summary>
        /// Static and parameterless, so each call builds a fresh control tree whose bindings
        /// resolve against whatever data context the caller gives it; nothing here sets that
        /// context.
        /// </summary>
        private static Control BuildInvoiceRow() {
            Border row = new Border {
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(0, 6, 0, 6)
            };
            // A resource observable makes the separator brush follow theme resource changes
            // instead of keeping one value read at build time; the top-only thickness draws a line
            // between stacked rows.
            row.Bind(Border.BorderBrushProperty, row.GetResourceObservable("BorderSubtle"));

            // Five fixed pixel columns (34+110+120+120+150 = 534) and one star column, so the
            // title column takes the leftover width; in a 700-pixel row it gets 700 − 534 = 166.
            Grid grid = new Grid {
                ColumnDefinitions = new ColumnDefinitions {
                    new ColumnDefinition(new GridLength(34, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(110, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(120, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(120, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(150, GridUnitType.Pixel))
                }
            };
            row.Child = grid;

            CheckBox selectBox = new CheckBox {
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(selectBox, 0);
            // TwoWay writes the user's tick back into IsSelected, which amountBox reads further
            // down.
            selectBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected") { Mode = BindingMode.TwoWay });
            grid.Children.Add(selectBox);

            StackPanel titlePanel = new StackPanel {
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 1
            };
            Grid.SetColumn(titlePanel, 1);
            grid.Children.Add(titlePanel);

            TextBlock numberText = new TextBlock {
                FontSize = 12.5,
                FontWeight = FontWeight.SemiBold
            };
            // Dotted paths such as "Debt.Piece" resolve through the data context's Debt property.
            numberText.Bind(TextBlock.TextProperty, new Binding("Debt.Piece"));
            numberText.Bind(TextBlock.ForegroundProperty, numberText.GetResourceObservable("TextPrimary"));
            titlePanel.Children.Add(numberText);

            TextBlock subtitleText = new TextBlock {
                FontSize = 10.5
            };
            subtitleText.Bind(TextBlock.TextProperty, new Binding("Description"));
            subtitleText.Bind(TextBlock.ForegroundProperty, subtitleText.GetResourceObservable("TextSecondary"));
            titlePanel.Children.Add(subtitleText);

            TextBlock dateText = new TextBlock {
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(dateText, 2);
            dateText.Bind(TextBlock.TextProperty, new Binding("Debt.FormattedEcheance"));
            dateText.Bind(TextBlock.ForegroundProperty, dateText.GetResourceObservable("TextSecondary"));
            grid.Children.Add(dateText);

            Border statusBadge = new Border {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(7, 2, 7, 2),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(statusBadge, 3);
            // Badge background and text color both come from Debt rather than theme resources, so
            // the data decides the status colors.
            statusBadge.Bind(Border.BackgroundProperty, new Binding("Debt.StatutBadgeBg"));
            grid.Children.Add(statusBadge);

            TextBlock statusText = new TextBlock {
                FontSize = 10.5,
                FontWeight = FontWeight.SemiBold
            };
            statusText.Bind(TextBlock.TextProperty, new Binding("Debt.Statut"));
            statusText.Bind(TextBlock.ForegroundProperty, new Binding("Debt.StatutBadgeFg"));
            statusBadge.Child = statusText;

            TextBlock balanceText = new TextBlock {
                FontSize = 12,
                FontWeight = FontWeight.Bold,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(balanceText, 4);
            // Shows the already formatted remainder string; the row does no number formatting of
            // its own.
            balanceText.Bind(TextBlock.TextProperty, new Binding("Debt.FormattedReste"));
            balanceText.Bind(TextBlock.ForegroundProperty, balanceText.GetResourceObservable("TextPrimary"));
            grid.Children.Add(balanceText);

            TextBox amountBox = new TextBox {
                Height = 32,
                FontSize = 12.5,
                FontWeight = FontWeight.SemiBold,
                VerticalContentAlignment = VerticalAlignment.Center,
                PlaceholderText = "0"
            };
            Grid.SetColumn(amountBox, 5);
            // TwoWay pushes the typed text back into MontantText as a string; no parsing or
            // validation happens in this row.
            amountBox.Bind(TextBox.TextProperty, new Binding("MontantText") { Mode = BindingMode.TwoWay });
            // Default binding mode, so the box follows IsSelected; unticking disables it, but this
            // code does not clear its text.
            amountBox.Bind(InputElement.IsEnabledProperty, new Binding("IsSelected"));
            grid.Children.Add(amountBox);

            // The outer Border is returned, so the caller gets the whole row together with its
            // separator line.
            return row;
        }
    }
}
