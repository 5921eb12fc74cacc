/*
 * Builds three small controls for the view, a new one on each call: a right-aligned bold text
 * whose content, color and decorations are bound; a 13×13 icon whose visibility is bound and which
 * carries a translated tooltip; and a rounded badge with a bound background around a bound label.
 * No binding sets an explicit source, so each resolves against the data context the built control
 * ends up with. Only Build_6 uses the service provider, for its tooltip.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using System;
using Mon_Gestionnaire_Pro.Common;
namespace Mon_Gestionnaire_Pro.Views;
public partial class MiscOperationsView : UserControl
{
    private partial class XamlClosure_39
    {
        public static object Build_5(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            // Property sets and bindings between BeginInit and EndInit are applied as one
            // initialization batch, and EndInit then marks the control initialized.
            textBlock.BeginInit();
            textBlock.Bind(TextBlock.TextProperty,
                new CompiledBindingExtension(new CompiledBindingPathBuilder()
                    .Property(CompiledAvaloniaXaml.XamlIlHelpers.bnfe(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build()));
            textBlock.Bind(TextBlock.ForegroundProperty,
                new CompiledBindingExtension(new CompiledBindingPathBuilder()
                    .Property(CompiledAvaloniaXaml.XamlIlHelpers.bnfg(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build()));
            textBlock.FontSize = 12.5;
            textBlock.FontWeight = FontWeight.Bold;
            textBlock.HorizontalAlignment = HorizontalAlignment.Right;
            textBlock.VerticalAlignment = VerticalAlignment.Center;
            // Thickness takes left, top, right, bottom, so this leaves only a 10-unit gap on the
            // right of the text.
            textBlock.Margin = new Thickness(0.0, 0.0, 10.0, 0.0);
            // The bound value passes through the view's StrikeConverter before it reaches
            // TextDecorations, so that converter decides what decoration the text gets.
            textBlock.Bind(TextBlock.TextDecorationsProperty,
                new CompiledBindingExtension(new CompiledBindingPathBuilder()
                    .Property(CompiledAvaloniaXaml.XamlIlHelpers.bnqs(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build())
                {
                    Converter = MiscOperationsView.StrikeConverter,
                });
            textBlock.EndInit();
            return textBlock;
        }
        public static object Build_6(IServiceProvider serviceProvider)
        {
            var icon = new Path();
            icon.BeginInit();
            icon.Data = Geometry.Parse("M16.5 6v11.5a4 4 0 01-8 0V5a2.5 2.5 0 015 0v10.5a1 1 0 01-2 0V6H10v9.5a2.5 2.5 0 005 0V5a4" +
            " 4 0 00-8 0v12.5a5.5 5.5 0 0011 0V6h-1.5z");
            // The fill follows the AccentText resource through an observable lookup, so it takes a
            // new value if that resource changes within the icon's scope.
            icon.Bind(Shape.FillProperty, icon.GetResourceObservable("AccentText"));
            icon.Width = 13.0;
            icon.Height = 13.0;
            // Uniform stretch scales the path to fit the 13×13 box while keeping its aspect ratio.
            icon.Stretch = Stretch.Uniform;
            icon.HorizontalAlignment = HorizontalAlignment.Center;
            icon.VerticalAlignment = VerticalAlignment.Center;
            icon.Bind(Visual.IsVisibleProperty,
                new CompiledBindingExtension(new CompiledBindingPathBuilder()
                    .Property(CompiledAvaloniaXaml.XamlIlHelpers.bnqv(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build()));
            // The tooltip is whatever TrExtension provides for this key, resolved with the service
            // provider passed into the builder.
            icon.Bind(ToolTip.TipProperty,
                new TrExtension("MiscOperations.Tip_Piece_jointe").ProvideValue(serviceProvider));
            icon.EndInit();
            return icon;
        }
        public static object Build_7(IServiceProvider serviceProvider)
        {
            var badge = new Border();
            badge.BeginInit();
            badge.Bind(Border.BackgroundProperty,
                new CompiledBindingExtension(new CompiledBindingPathBuilder()
                    .Property(CompiledAvaloniaXaml.XamlIlHelpers.bnfi(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build()));
            // A radius of 12 on every corner, with only 3 units of vertical padding around
            // 11-point text, gives the badge fully rounded ends.
            badge.CornerRadius = new CornerRadius(12.0, 12.0, 12.0, 12.0);
            badge.Padding = new Thickness(8.0, 3.0, 8.0, 3.0);
            badge.HorizontalAlignment = HorizontalAlignment.Left;
            badge.VerticalAlignment = VerticalAlignment.Center;
            var label = new TextBlock();
            label.BeginInit();
            // The label is attached as the badge's child while still inside its own init batch,
            // and its EndInit runs before the badge's, so the child finishes initializing first.
            badge.Child = label;
            label.Bind(TextBlock.TextProperty,
                new CompiledBindingExtension(new CompiledBindingPathBuilder()
                    .Property(CompiledAvaloniaXaml.XamlIlHelpers.bnfk(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build()));
            label.FontSize = 11.0;
            label.FontWeight = FontWeight.SemiBold;
            label.Bind(TextBlock.ForegroundProperty,
                new CompiledBindingExtension(new CompiledBindingPathBuilder()
                    .Property(CompiledAvaloniaXaml.XamlIlHelpers.bnfm(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build()));
            label.EndInit();
            badge.EndInit();
            return badge;
        }
    }
}
