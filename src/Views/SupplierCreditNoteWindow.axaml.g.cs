using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Mon_Gestionnaire_Pro.Views {
    public partial class SupplierCreditNoteWindow {

        /// <summary>
        /// Build
        /// </summary>
        private partial class CreditNoteLineTemplateBuilders {

            public static object BuildCreditNoteLineRow(IServiceProvider serviceProvider) {
                var row = new Border {
                    BorderThickness = new Thickness(0, 1, 0, 0),
                    Padding = new Thickness(0, 6, 0, 6)
                };
                BindResource(row, Border.BorderBrushProperty, "BorderSubtle");

                var grid = new Grid {
                    ColumnDefinitions = new ColumnDefinitions("*,60,130,150,110,130")
                };
                row.Child = grid;

                var article = new StackPanel {
                    Spacing = 1,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(article, 0);
                grid.Children.Add(article);

                var name = new TextBlock {
                    FontSize = 12.5,
                    FontWeight = FontWeight.SemiBold
                };
                name.Bind(TextBlock.TextProperty, new Binding("ProductName"));
                BindResource(name, TextBlock.ForegroundProperty, "TextPrimary");
                article.Children.Add(name);

                var reference = new TextBlock {
                    FontSize = 10.5
                };
                reference.Bind(TextBlock.TextProperty, new Binding("ProductReference"));
                BindResource(reference, TextBlock.ForegroundProperty, "TextSecondary");
                article.Children.Add(reference);

                AddValue(grid, 1, "Unit", FontWeight.Normal, "TextSecondary");
                AddValue(grid, 2, "PurchasedQuantityText", FontWeight.Normal, "TextSecondary");

                var returned = new TextBox {
                    Height = 32,
                    FontSize = 12.5,
                    FontWeight = FontWeight.SemiBold,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 12, 0)
                };
                Grid.SetColumn(returned, 3);
                returned.Bind(TextBox.TextProperty, new Binding("ReturnedQuantity") { Mode = BindingMode.TwoWay });
                grid.Children.Add(returned);

                AddValue(grid, 4, "UnitPriceText", FontWeight.Normal, "TextSecondary");
                AddValue(grid, 5, "LineTotalText", FontWeight.Bold, "TextPrimary");

                return row;
            }

            private static void AddValue(Grid grid, int column, string path, FontWeight weight, string foregroundKey) {
                var text = new TextBlock {
                    FontSize = 12,
                    FontWeight = weight,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(text, column);
                text.Bind(TextBlock.TextProperty, new Binding(path));
                BindResource(text, TextBlock.ForegroundProperty, foregroundKey);
                grid.Children.Add(text);
            }

            private static void BindResource(Control control, AvaloniaProperty property, string key) {
                control.Bind(property, control.GetResourceObservable(key));
            }
        }
    }
}
