/*
 * Builds a small rounded badge whose background, text and text colour all follow one bound value.
 * A Border gets its background from the value through SupplierStatusConverters.Background. Its
 * TextBlock child shows the value as text, coloured through SupplierStatusConverters.Foreground.
 * Each element is pushed onto the context's parent stack while its bindings are provided, and
 * popped afterwards.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Data.Core.Plugins;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using CompiledAvaloniaXaml;
using Mon_Gestionnaire_Pro.Common;
namespace Mon_Gestionnaire_Pro.Views;

public partial class SuppliersView : UserControl
{
    private partial class XamlClosure_82
    {
        /// <summary>
        /// Returns the finished Border as an object, with its BeginInit/EndInit pair closed.
        /// </summary>
        public static object Build_6(IServiceProvider serviceProvider)
        {
            XamlIlContext.Context<SuppliersView> context = CreateContext(serviceProvider);
            context.IntermediateRoot = new Border();
            object root = context.IntermediateRoot;
            ((ISupportInitialize)root).BeginInit();
            Border border = (Border)root;
            context.PushParent(border);
            border.CornerRadius = new CornerRadius(10.0, 10.0, 10.0, 10.0);
            border.Padding = new Thickness(7.0, 3.0, 7.0, 3.0);
            // The path walks two property steps, each through an INotifyPropertyChanged accessor,
            // so a change at either level refreshes the binding.
            CompiledBindingExtension backgroundBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(XamlIlHelpers.bvam(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Property(XamlIlHelpers.buke(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            backgroundBinding.Converter = SupplierStatusConverters.Background;
            // ProvideValue reads the target property from the context. It is reset to null right
            // after so it does not carry over to the next binding.
            context.ProvideTargetProperty = Border.BackgroundProperty;
            CompiledBinding providedBackground = backgroundBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            border.Bind(Border.BackgroundProperty, (BindingBase)providedBackground);
            TextBlock textBlock = new TextBlock();
            ((ISupportInitialize)textBlock).BeginInit();
            border.Child = textBlock;
            context.PushParent(textBlock);
            // Same path as the background binding but with no converter, so the text shows the
            // bound value itself.
            CompiledBindingExtension textBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(XamlIlHelpers.bvam(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Property(XamlIlHelpers.buke(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = TextBlock.TextProperty;
            CompiledBinding providedText = textBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            textBlock.Bind(TextBlock.TextProperty, (BindingBase)providedText);
            CompiledBindingExtension foregroundBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(XamlIlHelpers.bvam(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Property(XamlIlHelpers.buke(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            foregroundBinding.Converter = SupplierStatusConverters.Foreground;
            context.ProvideTargetProperty = TextBlock.ForegroundProperty;
            CompiledBinding providedForeground = foregroundBinding.ProvideValue(context);
            context.ProvideTargetProperty = null;
            textBlock.Bind(TextBlock.ForegroundProperty, (BindingBase)providedForeground);
            textBlock.FontSize = 10.0;
            // Pops run in reverse order of the pushes: first the TextBlock, then the Border.
            context.PopParent();
            ((ISupportInitialize)textBlock).EndInit();
            context.PopParent();
            ((ISupportInitialize)root).EndInit();
            return root;
        }
    }
}
