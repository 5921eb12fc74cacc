/*
 * Builds in code one card for a single entry, with a badge on the left, a title over a subtitle in
 * the middle and an amount on the right. Brushes come from dynamic resource lookups, so they
 * follow later changes to those resources. Texts and the badge value come from compiled bindings
 * to the data context. Build_13 assembles the tree and uses the Resource and Path helpers, which
 * both need the caller's service provider to produce their bindings.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;

namespace Mon_Gestionnaire_Pro.Views;

public partial class AccountingView : Avalonia.Controls.UserControl
{
    private partial class XamlClosure_5
    {
        /// <summary>
        /// Each call creates a new, unshared tree and returns its root Border, so the method can be
        /// called once per displayed item.
        /// </summary>
        public static object Build_13(IServiceProvider serviceProvider)
        {
            var card = new Border
            {
                CornerRadius = new CornerRadius(6, 6, 6, 6),
                Padding = new Thickness(6, 4, 6, 4),
                Margin = new Thickness(0, 2, 0, 2),
                BorderThickness = new Thickness(1, 1, 1, 1)
            };
            // Bound rather than assigned, so a change to the resource updates the card without
            // rebuilding it.
            card.Bind(Border.BackgroundProperty, Resource("SurfaceCard", serviceProvider));
            card.Bind(Border.BorderBrushProperty, Resource("BorderSubtle", serviceProvider));

            // The outer columns size to their content and the middle one takes what is left, so
            // the badge and amount stay whole while only the details shrink.
            var layout = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
            };
            card.Child = layout;

            var badge = new Border
            {
                CornerRadius = new CornerRadius(4, 4, 4, 4),
                Padding = new Thickness(6, 2, 6, 2),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            Grid.SetColumn(badge, 0);
            // The badge gets no resource brushes here; only the ThemeTone.Badge attached value is
            // bound from the item.
            badge.Bind(Mon_Gestionnaire_Pro.Common.ThemeTone.BadgeProperty,
                Path(CompiledAvaloniaXaml.XamlIlHelpers.bfdf(), serviceProvider));
            layout.Children.Add(badge);

            var badgeText = new TextBlock
            {
                FontSize = 10,
                FontWeight = FontWeight.Bold
            };
            badgeText.Bind(TextBlock.TextProperty, Path(CompiledAvaloniaXaml.XamlIlHelpers.bfdi(), serviceProvider));
            badge.Child = badgeText;

            var details = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(details, 1);
            layout.Children.Add(details);

            // Because its column is star-sized, a long title is cut with an ellipsis instead of
            // pushing the amount out of view.
            var title = new TextBlock
            {
                FontSize = 11,
                FontWeight = FontWeight.Medium,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            title.Bind(TextBlock.TextProperty, Path(CompiledAvaloniaXaml.XamlIlHelpers.bfdl(), serviceProvider));
            title.Bind(TextBlock.ForegroundProperty, Resource("TextPrimary", serviceProvider));
            details.Children.Add(title);

            var subtitle = new TextBlock
            {
                FontSize = 9.5
            };
            subtitle.Bind(TextBlock.TextProperty, Path(CompiledAvaloniaXaml.XamlIlHelpers.bfda(), serviceProvider));
            subtitle.Bind(TextBlock.ForegroundProperty, Resource("TextMuted", serviceProvider));
            details.Children.Add(subtitle);

            var amount = new TextBlock
            {
                FontSize = 11,
                FontWeight = FontWeight.Bold,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(amount, 2);
            amount.Bind(TextBlock.TextProperty, Path(CompiledAvaloniaXaml.XamlIlHelpers.bfdq(), serviceProvider));
            amount.Bind(TextBlock.ForegroundProperty, Resource("TextPrimary", serviceProvider));
            layout.Children.Add(amount);

            return card;
        }

        /// <summary>
        /// The lookup resolves the key from the target's position in the tree, which the service
        /// provider supplies.
        /// </summary>
        private static BindingBase Resource(string key, IServiceProvider serviceProvider)
        {
            return new DynamicResourceExtension(key).ProvideValue(serviceProvider);
        }

        private static BindingBase Path(IPropertyInfo property, IServiceProvider serviceProvider)
        {
            // A one-step path reading the given property through a property-change accessor, so
            // the target refreshes when the source raises PropertyChanged.
            var path = new CompiledBindingPathBuilder()
                .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build();
            return new CompiledBindingExtension(path).ProvideValue(serviceProvider);
        }
    }
}
