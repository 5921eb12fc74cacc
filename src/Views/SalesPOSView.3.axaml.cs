/*
 * Builds in code the visual tree for one sale line in a point-of-sale list. The result is a
 * bordered row whose six-column grid holds a thumbnail, a description stack, an editable unit
 * price, a quantity stepper, a line total and a remove button. Build_4 returns the root Border.
 * Data reaches the row through two helpers: InpcBinding reads properties of the row's own data
 * context, and SaleCommandBinding reads commands from the NewSaleViewModel on the nearest
 * ItemsControl ancestor. CreateStepButton makes both quantity buttons, which are disabled by the
 * same flag that makes the quantity box read-only.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using CompiledAvaloniaXaml;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;
public partial class SalesPOSView : Avalonia.Controls.UserControl
{
    private partial class XamlClosure_56
    {
        /// <summary>
        /// No data context is set here, so every InpcBinding path resolves against the data context
        /// the row inherits from its host. The service provider is used only to evaluate the
        /// duplicate button's TrExtension caption.
        /// </summary>
        public static object? Build_4(System.IServiceProvider serviceProvider)
        {
            // Only the bottom edge has thickness, which draws one separator line under each row.
            var row = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(0, 10, 0, 10),
            };
            // The brush is bound to the resource observable rather than assigned, so the border
            // follows later changes to the BorderSubtle resource.
            row.Bind(Border.BorderBrushProperty, row.GetResourceObservable("BorderSubtle"));

            // Fixed widths total 42+85+75+90+32 = 324. The star column takes the rest, so a
            // 500-wide row gives the description 176.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("42,*,85,75,90,32"),
            };
            row.Child = grid;

            // Thumbnail: picture, or initials when there is none
            var thumbnail = new Border
            {
                Width = 36,
                Height = 36,
                CornerRadius = new CornerRadius(6),
                ClipToBounds = true,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(thumbnail, 0);
            // The SurfaceSubtle background shows behind the initials when the picture is hidden.
            thumbnail.Bind(Border.BackgroundProperty, thumbnail.GetResourceObservable("SurfaceSubtle"));
            grid.Children.Add(thumbnail);

            // A Panel stacks the picture and the initials in the same 36x36 cell. Which one shows
            // depends only on the values bound to their IsVisible properties, bgyj and bgyo.
            var thumbnailPanel = new Panel();
            thumbnail.Child = thumbnailPanel;

            var picture = new Image { Stretch = Stretch.UniformToFill };
            var pictureBinding = InpcBinding(XamlIlHelpers.bgyh());
            // The bound value passes through BitmapValueConverter.Instance before it reaches
            // Image.Source.
            pictureBinding.Converter = BitmapValueConverter.Instance;
            picture.Bind(Image.SourceProperty, pictureBinding);
            picture.Bind(Visual.IsVisibleProperty, InpcBinding(XamlIlHelpers.bgyj()));
            thumbnailPanel.Children.Add(picture);

            var initials = new TextBlock
            {
                FontSize = 10,
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            initials.Bind(TextBlock.TextProperty, InpcBinding(XamlIlHelpers.bgym()));
            initials.Bind(TextBlock.ForegroundProperty, initials.GetResourceObservable("AccentText"));
            initials.Bind(Visual.IsVisibleProperty, InpcBinding(XamlIlHelpers.bgyo()));
            thumbnailPanel.Children.Add(initials);

            // Description
            var details = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 2,
                Margin = new Thickness(8, 0, 8, 0),
            };
            // The star column lets the wrapping name and note grow the row's height instead of
            // overflowing into the price column.
            Grid.SetColumn(details, 1);
            grid.Children.Add(details);

            var name = new TextBlock
            {
                FontSize = 12.5,
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap,
            };
            name.Bind(TextBlock.TextProperty, InpcBinding(XamlIlHelpers.bgyr()));
            name.Bind(TextBlock.ForegroundProperty, name.GetResourceObservable("TextPrimary"));
            details.Children.Add(name);

            var reference = new TextBlock { FontSize = 10.5 };
            var referenceBinding = InpcBinding(XamlIlHelpers.bgyu());
            // The bound value is inserted into the format, so a value of A12 displays as "Réf :
            // A12".
            referenceBinding.StringFormat = "Réf : {0}";
            reference.Bind(TextBlock.TextProperty, referenceBinding);
            reference.Bind(TextBlock.ForegroundProperty, reference.GetResourceObservable("TextSecondary"));
            details.Children.Add(reference);

            var note = new TextBlock
            {
                FontSize = 10,
                FontWeight = FontWeight.Medium,
                TextWrapping = TextWrapping.Wrap,
            };
            note.Bind(TextBlock.TextProperty, InpcBinding(XamlIlHelpers.bgyw()));
            note.Bind(TextBlock.ForegroundProperty, note.GetResourceObservable("AccentText"));
            // While hidden, the note takes no space in the StackPanel, so rows without one stay
            // compact. The warning below behaves the same way.
            note.Bind(Visual.IsVisibleProperty, InpcBinding(XamlIlHelpers.bgyy()));
            details.Children.Add(note);

            var warning = new TextBlock
            {
                FontSize = 10.5,
                FontWeight = FontWeight.Medium,
                TextWrapping = TextWrapping.Wrap,
            };
            warning.Bind(TextBlock.TextProperty, InpcBinding(XamlIlHelpers.bgza()));
            warning.Bind(TextBlock.ForegroundProperty, warning.GetResourceObservable("WarningFg"));
            warning.Bind(Visual.IsVisibleProperty, InpcBinding(XamlIlHelpers.bgzc()));
            details.Children.Add(warning);

            var duplicateButton = new Button
            {
                FontSize = 10,
                Padding = new Thickness(0),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = new Cursor(StandardCursorType.Hand),
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            // ProvideValue needs the serviceProvider passed into Build_4, which is why the caption
            // is resolved here rather than in a static helper.
            duplicateButton.Bind(ContentControl.ContentProperty, new TrExtension("CashModePOS.Content_Dupliquer_avec_d_autres_options").ProvideValue(serviceProvider));
            duplicateButton.Bind(Button.ForegroundProperty, duplicateButton.GetResourceObservable("AccentText"));
            duplicateButton.Bind(Visual.IsVisibleProperty, InpcBinding(XamlIlHelpers.bgzk()));
            // The command comes from the list's view model, not from the line. The parameterless
            // CompiledBindingExtension binds the parameter to the current data context, which is
            // the line item itself.
            duplicateButton.Bind(Button.CommandProperty, SaleCommandBinding(XamlIlHelpers.bqdp()));
            duplicateButton.Bind(Button.CommandParameterProperty, new CompiledBindingExtension());
            details.Children.Add(duplicateButton);

            // Unit price
            var unitPrice = new AmountTextBox
            {
                Decimals = 0,
                Minimum = 0m,
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                Padding = new Thickness(6, 4, 6, 4),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Right,
                CornerRadius = new CornerRadius(6),
                Margin = new Thickness(0, 0, 6, 0),
            };
            Grid.SetColumn(unitPrice, 2);
            // TwoWay sends edits typed into the box back to the bound property. Decimals 0 and
            // Minimum 0 are fixed on the box rather than bound.
            var unitPriceBinding = InpcBinding(XamlIlHelpers.bqds());
            unitPriceBinding.Mode = BindingMode.TwoWay;
            unitPrice.Bind(AmountTextBox.ValueProperty, unitPriceBinding);
            grid.Children.Add(unitPrice);

            // Quantity
            var quantityPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 2,
            };
            Grid.SetColumn(quantityPanel, 3);
            grid.Children.Add(quantityPanel);

            // Unlike the duplicate and remove commands, the step commands are read from the line's
            // own data context through InpcBinding.
            quantityPanel.Children.Add(CreateStepButton("-", XamlIlHelpers.bgzq()));

            var quantity = new AmountTextBox
            {
                FontWeight = FontWeight.Bold,
                FontSize = 12.5,
                VerticalAlignment = VerticalAlignment.Center,
                Width = 56,
                Padding = new Thickness(4, 2, 4, 2),
                HorizontalContentAlignment = HorizontalAlignment.Center,
            };
            quantity.Bind(AmountTextBox.ValueProperty, InpcBinding(XamlIlHelpers.bqdy()));
            // Decimals and Minimum are bound per line, so each item can have its own quantity
            // precision and lower limit.
            quantity.Bind(AmountTextBox.DecimalsProperty, InpcBinding(XamlIlHelpers.bqea()));
            quantity.Bind(AmountTextBox.MinimumProperty, InpcBinding(XamlIlHelpers.bqec()));
            // The same bqdv property, inverted, disables both step buttons, so a read-only
            // quantity cannot be changed by typing or by stepping.
            quantity.Bind(TextBox.IsReadOnlyProperty, InpcBinding(XamlIlHelpers.bqdv()));
            quantityPanel.Children.Add(quantity);

            quantityPanel.Children.Add(CreateStepButton("+", XamlIlHelpers.bgzu()));

            // Line total
            var total = new TextBlock
            {
                FontSize = 12.5,
                FontWeight = FontWeight.Bold,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 0, 8, 0),
            };
            Grid.SetColumn(total, 4);
            // The total is shown exactly as the bound property supplies it, with no StringFormat
            // or converter here.
            total.Bind(TextBlock.TextProperty, InpcBinding(XamlIlHelpers.bjkn()));
            total.Bind(TextBlock.ForegroundProperty, total.GetResourceObservable("TextPrimary"));
            grid.Children.Add(total);

            // Remove line
            var removeButton = new Button
            {
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(4),
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            Grid.SetColumn(removeButton, 5);
            // Like the duplicate button, this button runs a NewSaleViewModel command and passes
            // the line item as the parameter.
            removeButton.Bind(Button.CommandProperty, SaleCommandBinding(XamlIlHelpers.bqee()));
            removeButton.Bind(Button.CommandParameterProperty, new CompiledBindingExtension());
            grid.Children.Add(removeButton);

            var trashIcon = new Avalonia.Controls.Shapes.Path
            {
                Width = 14,
                Height = 14,
                Stretch = Stretch.Uniform,
            };
            // The icon geometry and fill are resource lookups, so the button shows nothing until
            // IconTrash resolves in the tree.
            trashIcon.Bind(Avalonia.Controls.Shapes.Path.DataProperty, trashIcon.GetResourceObservable("IconTrash"));
            trashIcon.Bind(Avalonia.Controls.Shapes.Shape.FillProperty, trashIcon.GetResourceObservable("DangerFg"));
            removeButton.Content = trashIcon;

            return row;
        }

        /// <summary>
        /// Builds a small stepper button whose command is read from the line's data context through
        /// the given property.
        /// </summary>
        private static Button CreateStepButton(string text, IPropertyInfo command)
        {
            var button = new Button
            {
                Content = text,
                FontSize = 11,
                Padding = new Thickness(6, 2, 6, 2),
                CornerRadius = new CornerRadius(4),
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            button.Bind(Button.CommandProperty, InpcBinding(command));
            // Not() inverts bqdv, so the button is enabled only while that value is false.
            button.Bind(InputElement.IsEnabledProperty, new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Not()
                .Property(XamlIlHelpers.bqdv(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build()));
            button.Bind(Button.BackgroundProperty, button.GetResourceObservable("SurfaceSubtle"));
            button.Bind(Button.ForegroundProperty, button.GetResourceObservable("TextSecondary"));
            return button;
        }

        /// <summary>
        /// A one-step path on the inherited data context. The INPC accessor re-reads the value when
        /// the source raises PropertyChanged.
        /// </summary>
        private static CompiledBindingExtension InpcBinding(IPropertyInfo property) =>
            new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());

        /// <summary>
        /// Ancestor level 0 selects the nearest ItemsControl above the row, so this resolves only
        /// once the row is attached under one. Its DataContext is cast to NewSaleViewModel before
        /// the command property is read.
        /// </summary>
        private static CompiledBindingExtension SaleCommandBinding(IPropertyInfo command) =>
            new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Ancestor(typeof(ItemsControl), 0)
                .Property(StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                .TypeCast<NewSaleViewModel>()
                .Property(command, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
    }
}
