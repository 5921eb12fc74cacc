/*
 * Builds two pieces of the main window's grid in code: a text block bound to one data-context
 * property, and a horizontal row that holds a variant toggle button, a spacer of the same width,
 * and a 34×34 thumbnail tile showing either an image or fallback text. Both builders take a
 * context from CreateContext and set their root control as the intermediate root. For each child
 * they call BeginInit, attach it to its parent, push it onto the context, set values and bindings,
 * then pop it and call EndInit, so the pushes and pops mirror the tree's nesting. All bindings go
 * through BindCompiled, BindResource or BindTranslation. Each of these sets the context's target
 * property around a single ProvideValue call.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;

public partial class MainWindow : Window
{
    private partial class XamlClosure_37
    {
        /// <summary>
        /// Returns a lone TextBlock whose Text follows one property, read from the data context it
        /// ends up under.
        /// </summary>
        public static object Build_2(IServiceProvider serviceProvider)
        {
            var context = CreateContext(serviceProvider);
            var textBlock = new TextBlock();
            context.IntermediateRoot = textBlock;
            ((ISupportInitialize)textBlock).BeginInit();
            context.PushParent(textBlock);
            // The binding is resolved while the text block is the top of the context's parent
            // stack, the same push/bind/pop pattern every control below uses.
            BindCompiled(context, textBlock, TextBlock.TextProperty, Inpc(CompiledAvaloniaXaml.XamlIlHelpers.bfwe()));
            context.PopParent();
            ((ISupportInitialize)textBlock).EndInit();
            return textBlock;
        }

        public static object Build_3(IServiceProvider serviceProvider)
        {
            var context = CreateContext(serviceProvider);
            var row = new StackPanel();
            context.IntermediateRoot = row;
            ((ISupportInitialize)row).BeginInit();
            context.PushParent(row);
            row.Orientation = Orientation.Horizontal;
            row.Spacing = 2.0;
            row.VerticalAlignment = VerticalAlignment.Center;
            // The whole row's background is bound, so it can change per item.
            BindCompiled(context, row, Panel.BackgroundProperty, Inpc(CompiledAvaloniaXaml.XamlIlHelpers.bmqv()));

            // Toggle button showing or hiding the variants
            var toggleButton = new Button();
            ((ISupportInitialize)toggleButton).BeginInit();
            row.Children.Add(toggleButton);
            context.PushParent(toggleButton);
            BindCompiled(context, toggleButton, ContentControl.ContentProperty, Inpc(CompiledAvaloniaXaml.XamlIlHelpers.bmqx()));
            BindCompiled(context, toggleButton, Visual.IsVisibleProperty, Inpc(CompiledAvaloniaXaml.XamlIlHelpers.bmqz()));
            // Walks up to the first DataGrid ancestor, reads its DataContext, casts it to
            // MainViewModel and reads a property there. The command therefore comes from the
            // grid's view model and not from the row's own item.
            var commandPath = new CompiledBindingPathBuilder()
                .Ancestor(typeof(DataGrid), 0)
                .Property((IPropertyInfo)StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                .TypeCast<MainViewModel>()
                .Property(CompiledAvaloniaXaml.XamlIlHelpers.bmrb(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build();
            BindCompiled(context, toggleButton, Button.CommandProperty, new CompiledBindingExtension(commandPath));
            // A compiled binding with no path yields the data context itself, so the row's item is
            // what the command receives.
            BindCompiled(context, toggleButton, Button.CommandParameterProperty, new CompiledBindingExtension());
            // The alpha byte is zero, so the button has no visible background and only its glyph
            // shows.
            toggleButton.Background = new ImmutableSolidColorBrush(0x00FFFFFFu);
            toggleButton.BorderThickness = new Thickness(0.0, 0.0, 0.0, 0.0);
            toggleButton.Padding = new Thickness(4.0, 0.0, 4.0, 0.0);
            // 22 matches the spacer width set below, so the tile stays in the same column whether
            // the button or the spacer is showing.
            toggleButton.Width = 22.0;
            toggleButton.FontSize = 13.0;
            // A dynamic resource lookup, so the foreground follows later changes to the AccentText
            // resource.
            BindResource(context, toggleButton, TemplatedControlForeground, "AccentText");
            BindTranslation(context, toggleButton, ToolTip.TipProperty, "Main.Tip_Afficher_ou_masquer_les_variante");
            context.PopParent();
            ((ISupportInitialize)toggleButton).EndInit();

            // Spacer taking the button's place when it is hidden
            var spacer = new Border();
            ((ISupportInitialize)spacer).BeginInit();
            row.Children.Add(spacer);
            context.PushParent(spacer);
            spacer.Width = 22.0;
            // Not() inverts the property that drives the button's IsVisible. At any time one of
            // button or spacer is visible, never both.
            var hiddenPath = new CompiledBindingPathBuilder()
                .Not()
                .Property(CompiledAvaloniaXaml.XamlIlHelpers.bmqz(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build();
            BindCompiled(context, spacer, Visual.IsVisibleProperty, new CompiledBindingExtension(hiddenPath));
            context.PopParent();
            ((ISupportInitialize)spacer).EndInit();

            // Thumbnail tile
            var tile = new Border();
            ((ISupportInitialize)tile).BeginInit();
            row.Children.Add(tile);
            context.PushParent(tile);
            tile.Width = 34.0;
            tile.Height = 34.0;
            tile.CornerRadius = new CornerRadius(6.0, 6.0, 6.0, 6.0);
            BindResource(context, tile, Border.BackgroundProperty, "SurfaceSubtle");
            // Clipping lets the 6-pixel rounded corners also trim the image, which can overflow
            // under UniformToFill.
            tile.ClipToBounds = true;
            BindResource(context, tile, Border.BorderBrushProperty, "BorderSubtle");
            tile.BorderThickness = new Thickness(1.0, 1.0, 1.0, 1.0);
            tile.HorizontalAlignment = HorizontalAlignment.Center;
            tile.VerticalAlignment = VerticalAlignment.Center;
            // The tile as a whole has its own visibility binding, separate from the image and text
            // inside it.
            BindCompiled(context, tile, Visual.IsVisibleProperty, Inpc(CompiledAvaloniaXaml.XamlIlHelpers.bmrd()));

            // A plain Panel stacks its children on top of each other, so the image and the
            // fallback text share the same 34×34 area.
            var tileContent = new Panel();
            ((ISupportInitialize)tileContent).BeginInit();
            tile.Child = tileContent;
            context.PushParent(tileContent);

            var picture = new Image();
            ((ISupportInitialize)picture).BeginInit();
            tileContent.Children.Add(picture);
            context.PushParent(picture);
            // The bound value passes through BitmapValueConverter.Instance before it reaches
            // Image.Source.
            var sourceBinding = Inpc(CompiledAvaloniaXaml.XamlIlHelpers.bmrf());
            sourceBinding.Converter = BitmapValueConverter.Instance;
            BindCompiled(context, picture, Image.SourceProperty, sourceBinding);
            picture.Stretch = Stretch.UniformToFill;
            BindCompiled(context, picture, Visual.IsVisibleProperty, Inpc(CompiledAvaloniaXaml.XamlIlHelpers.bmrh()));
            context.PopParent();
            ((ISupportInitialize)picture).EndInit();

            // Drawn over the image slot. Its visibility comes from a different property than the
            // picture's, so each part can be shown on its own.
            var fallbackText = new TextBlock();
            ((ISupportInitialize)fallbackText).BeginInit();
            tileContent.Children.Add(fallbackText);
            context.PushParent(fallbackText);
            BindCompiled(context, fallbackText, TextBlock.TextProperty, Inpc(CompiledAvaloniaXaml.XamlIlHelpers.bmrj()));
            fallbackText.FontSize = 10.0;
            fallbackText.FontWeight = FontWeight.Bold;
            BindResource(context, fallbackText, TextBlock.ForegroundProperty, "AccentText");
            fallbackText.HorizontalAlignment = HorizontalAlignment.Center;
            fallbackText.VerticalAlignment = VerticalAlignment.Center;
            BindCompiled(context, fallbackText, Visual.IsVisibleProperty, Inpc(CompiledAvaloniaXaml.XamlIlHelpers.bmrl()));
            context.PopParent();
            ((ISupportInitialize)fallbackText).EndInit();

            // These three pops unwind tileContent, tile and row, in the reverse order of their
            // pushes, which keeps the parent stack balanced.
            context.PopParent();
            ((ISupportInitialize)tileContent).EndInit();
            context.PopParent();
            ((ISupportInitialize)tile).EndInit();
            context.PopParent();
            ((ISupportInitialize)row).EndInit();
            return row;
        }

        /// <summary>
        /// Alias for the Foreground property as declared on TemplatedControl, which Button
        /// inherits.
        /// </summary>
        private static AvaloniaProperty TemplatedControlForeground =>
            Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty;

        /// <summary>
        /// Wraps a single property into a compiled binding path that reads it through
        /// property-change notification, so the target updates when the source raises
        /// PropertyChanged.
        /// </summary>
        private static CompiledBindingExtension Inpc(IPropertyInfo property) =>
            new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());

        /// <summary>
        /// ProvideTargetProperty is set only for the duration of ProvideValue and is cleared right
        /// after, so a later call never sees a stale target property.
        /// </summary>
        private static void BindCompiled(CompiledAvaloniaXaml.XamlIlContext.Context<MainWindow> context, AvaloniaObject target, AvaloniaProperty property, CompiledBindingExtension extension)
        {
            context.ProvideTargetProperty = property;
            BindingBase binding = extension.ProvideValue((IServiceProvider)context);
            context.ProvideTargetProperty = null;
            target.Bind(property, binding);
        }

        /// <summary>
        /// Same sequence as BindCompiled, but the binding comes from a DynamicResourceExtension for
        /// the given key.
        /// </summary>
        private static void BindResource(CompiledAvaloniaXaml.XamlIlContext.Context<MainWindow> context, AvaloniaObject target, AvaloniaProperty property, string resourceKey)
        {
            var extension = new DynamicResourceExtension((object)resourceKey);
            context.ProvideTargetProperty = property;
            BindingBase binding = extension.ProvideValue((IServiceProvider)context);
            context.ProvideTargetProperty = null;
            target.Bind(property, binding);
        }

        /// <summary>
        /// Same sequence again, with the binding supplied by TrExtension for the given key. Unlike
        /// the other two helpers, it passes the context to ProvideValue without the
        /// IServiceProvider cast.
        /// </summary>
        private static void BindTranslation(CompiledAvaloniaXaml.XamlIlContext.Context<MainWindow> context, AvaloniaObject target, AvaloniaProperty property, string key)
        {
            var extension = new TrExtension(key);
            context.ProvideTargetProperty = property;
            BindingBase binding = extension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            target.Bind(property, binding);
        }
    }
}
