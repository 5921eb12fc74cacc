/*
 * Builds item templates in code for catalog list entries. Each builder returns a control tree
 * whose bindings resolve against the item the list assigns as data context. The first stacks the
 * name, an archived label and a description. The second puts the name, a default label, the
 * description and a stock notice in a star column, with a badge in an auto column on the right.
 * The third shows just the trimmed name. Localized text comes from TrExtension with the given
 * services, and colors come from theme resources.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class CatalogWindow : Window
    {
        private partial class ItemTemplateBuilders
        {
            /// <summary>
            /// No data context is set here, so Name, IsArchived and Description bind to whatever
            /// item the hosting list assigns.
            /// </summary>
            public static object BuildNameWithArchivedBadge(IServiceProvider services)
            {
                var root = new StackPanel { Spacing = 1 };

                var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                root.Children.Add(header);

                var name = new TextBlock { FontWeight = FontWeight.SemiBold };
                name.Bind(TextBlock.TextProperty, new Binding("Name"));
                header.Children.Add(name);

                var archived = new TextBlock { FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
                // ProvideValue is called directly with the services argument, as XAML would for a
                // markup extension, and its result is bound as the label text.
                archived.Bind(TextBlock.TextProperty, new TrExtension("Catalog.Text_archive").ProvideValue(services));
                // GetResourceObservable follows the control's resource lookup, so the brush
                // updates if the TextMuted resource changes.
                archived.Bind(TextBlock.ForegroundProperty, archived.GetResourceObservable("TextMuted"));
                // The label is built for every item but is only visible when IsArchived is true.
                archived.Bind(Visual.IsVisibleProperty, new Binding("IsArchived"));
                header.Children.Add(archived);

                var details = new TextBlock { FontSize = 10.5 };
                details.Bind(TextBlock.TextProperty, new Binding("Description"));
                details.Bind(TextBlock.ForegroundProperty, details.GetResourceObservable("TextSecondary"));
                root.Children.Add(details);

                return root;
            }

            public static object BuildNameWithDefaultStockAndBadge(IServiceProvider services)
            {
                // The star column takes the remaining width and the Auto column sizes to the
                // badge, so the badge keeps its width at the right.
                var root = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

                var left = new StackPanel { Spacing = 1 };
                Grid.SetColumn(left, 0);
                root.Children.Add(left);

                var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                left.Children.Add(header);

                var name = new TextBlock { FontWeight = FontWeight.SemiBold };
                name.Bind(TextBlock.TextProperty, new Binding("Name"));
                header.Children.Add(name);

                var byDefault = new TextBlock { FontSize = 10.5, VerticalAlignment = VerticalAlignment.Center };
                byDefault.Bind(TextBlock.TextProperty, new TrExtension("Catalog.Text_par_defaut").ProvideValue(services));
                byDefault.Bind(TextBlock.ForegroundProperty, byDefault.GetResourceObservable("AccentText"));
                byDefault.Bind(Visual.IsVisibleProperty, new Binding("IsDefault"));
                header.Children.Add(byDefault);

                var details = new TextBlock { FontSize = 10.5 };
                details.Bind(TextBlock.TextProperty, new Binding("Description"));
                details.Bind(TextBlock.ForegroundProperty, details.GetResourceObservable("TextSecondary"));
                left.Children.Add(details);

                var consumesStock = new TextBlock { FontSize = 10.5 };
                consumesStock.Bind(TextBlock.TextProperty, new TrExtension("Catalog.Text_Consomme_un_article_du_stock").ProvideValue(services));
                consumesStock.Bind(TextBlock.ForegroundProperty, consumesStock.GetResourceObservable("WarningFg"));
                // The stock notice shows only for items whose ConsumesStock is true.
                consumesStock.Bind(Visual.IsVisibleProperty, new Binding("ConsumesStock"));
                left.Children.Add(consumesStock);

                var value = new TextBlock { FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(value, 1);
                // Badge is shown as bound, with no converter or string format applied.
                value.Bind(TextBlock.TextProperty, new Binding("Badge"));
                value.Bind(TextBlock.ForegroundProperty, value.GetResourceObservable("AccentText"));
                root.Children.Add(value);

                return root;
            }

            public static object BuildTrimmedName(IServiceProvider services)
            {
                // CharacterEllipsis cuts a name that is too long with an ellipsis instead of
                // wrapping it.
                var text = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
                text.Bind(TextBlock.TextProperty, new Binding("Name"));
                return text;
            }
        }
    }
}
