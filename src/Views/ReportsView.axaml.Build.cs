/*
 * Builds the controls for the report view's item templates and panels in code: each Build method
 * creates its controls, binds their properties and returns the root control. Item controls take
 * display values from the item in their DataContext. They get commands from the ReportsViewModel
 * found on the nearest UserControl ancestor, and they pass the item itself as the command
 * parameter. Panel builders return either a plain WrapPanel or a UniformGrid whose column count
 * follows the enclosing ReportsView. Each builder gets its binding context from CreateContext
 * before it creates any binding, because the helper methods take that context.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using CompiledAvaloniaXaml;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class ReportsView : UserControl
    {
        private partial class XamlClosure_51
        {
            public static object Build_5(IServiceProvider serviceProvider)
            {
                var context = CreateContext(serviceProvider);

                // The whole row is one button, so a click anywhere on it runs the view model's
                // command with this row's item.
                var button = new Button
                {
                    Padding = new Thickness(4, 5, 4, 5)
                };
                button.Classes.Add("flat");
                button.Bind(ToolTip.TipProperty, DataContextBinding(context, XamlIlHelpers.bpct()));
                button.Bind(Button.CommandProperty, ViewModelBinding(context, XamlIlHelpers.bpcv()));
                button.Bind(Button.CommandParameterProperty, ItemBinding(context));

                // The middle column is star-sized and takes whatever width is left after the dot
                // and the value. The name shrinks and gets an ellipsis, while the value stays
                // fully visible.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
                };
                button.Content = grid;

                var dot = new Ellipse
                {
                    Width = 9,
                    Height = 9
                };
                grid.Children.Add(dot);
                Grid.SetColumn(dot, 0);
                // The dot's colour comes from the item, so each row can show its own colour.
                dot.Bind(Shape.FillProperty, DataContextBinding(context, XamlIlHelpers.bpcy()));
                dot.VerticalAlignment = VerticalAlignment.Center;
                dot.Margin = new Thickness(0, 0, 8, 0);

                var nameText = new TextBlock();
                grid.Children.Add(nameText);
                Grid.SetColumn(nameText, 1);
                nameText.Bind(TextBlock.TextProperty, DataContextBinding(context, XamlIlHelpers.bpdb()));
                nameText.FontSize = 12;
                // A dynamic resource is looked up again when the resource changes, so the text
                // colour follows runtime theme switches.
                nameText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondary").ProvideValue(context));
                nameText.TextTrimming = TextTrimming.CharacterEllipsis;
                nameText.VerticalAlignment = VerticalAlignment.Center;

                var valueText = new TextBlock();
                grid.Children.Add(valueText);
                Grid.SetColumn(valueText, 2);
                valueText.Bind(TextBlock.TextProperty, DataContextBinding(context, XamlIlHelpers.bpdd()));
                valueText.FontSize = 12;
                valueText.FontWeight = FontWeight.SemiBold;
                valueText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextPrimary").ProvideValue(context));
                valueText.Margin = new Thickness(8, 0, 0, 0);
                valueText.VerticalAlignment = VerticalAlignment.Center;

                return button;
            }

            public static object Build_6(IServiceProvider serviceProvider)
            {
                CreateContext(serviceProvider);
                return new WrapPanel();
            }

            public static object Build_7(IServiceProvider serviceProvider)
            {
                var context = CreateContext(serviceProvider);

                var button = new Button();
                button.Classes.Add("chip");
                // BindClass adds the "active" class while the bound value is true and removes it
                // otherwise, so chip styles can mark the selected entry.
                button.BindClass("active", DataContextBinding(context, XamlIlHelpers.bpdl()), null);
                button.Bind(ContentControl.ContentProperty, DataContextBinding(context, XamlIlHelpers.bpdo()));
                button.Bind(Button.CommandProperty, ViewModelBinding(context, XamlIlHelpers.bpdq()));
                button.Bind(Button.CommandParameterProperty, ItemBinding(context));

                return button;
            }

            public static object Build_8(IServiceProvider serviceProvider)
            {
                var context = CreateContext(serviceProvider);

                var uniformGrid = new UniformGrid();
                // The same column-count binding is used in Build_9, so both grids keep the same
                // number of columns as the view changes that count.
                uniformGrid.Bind(UniformGrid.ColumnsProperty, CatalogColumnsBinding(context));

                return uniformGrid;
            }

            public static object Build_9(IServiceProvider serviceProvider)
            {
                var context = CreateContext(serviceProvider);

                var uniformGrid = new UniformGrid();
                uniformGrid.Bind(UniformGrid.ColumnsProperty, CatalogColumnsBinding(context));

                return uniformGrid;
            }

            /// <summary>
            /// Reads one property of the current DataContext through change notification, so the
            /// control updates when the item raises PropertyChanged.
            /// </summary>
            private static BindingBase DataContextBinding(IServiceProvider context, IPropertyInfo property) =>
                new CompiledBindingExtension(new CompiledBindingPathBuilder()
                    .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build()).ProvideValue(context);

            /// <summary>
            /// An item's DataContext is the item, not the view model. This path climbs to the
            /// nearest UserControl (ancestor level 0), reads its DataContext as a ReportsViewModel
            /// and then reads the given property, usually a command.
            /// </summary>
            private static BindingBase ViewModelBinding(IServiceProvider context, IPropertyInfo property) =>
                new CompiledBindingExtension(new CompiledBindingPathBuilder()
                    .Ancestor(typeof(UserControl), 0)
                    .Property(StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                    .TypeCast<ReportsViewModel>()
                    .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build()).ProvideValue(context);

            /// <summary>
            /// A compiled binding with an empty path yields the DataContext itself, which here is
            /// the item the control is showing.
            /// </summary>
            private static BindingBase ItemBinding(IServiceProvider context) =>
                new CompiledBindingExtension().ProvideValue(context);

            /// <summary>
            /// Binds to the CatalogColumnCount styled property of the nearest ReportsView ancestor,
            /// not to a view model, so the view itself decides how many columns the grid has.
            /// </summary>
            private static BindingBase CatalogColumnsBinding(IServiceProvider context) =>
                new CompiledBindingExtension(new CompiledBindingPathBuilder()
                    .Ancestor(typeof(ReportsView), 0)
                    .Property(ReportsView.CatalogColumnCountProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                    .Build()).ProvideValue(context);
        }
    }
}
