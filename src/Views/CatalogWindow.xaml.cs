/*
 * Builds, in code, the visuals for catalogue entries: each entry is a check box whose IsChecked
 * and IsEnabled bind to the item's IsSelected and IsEnabled, and whose content shows the item's
 * Title plus an optional Details line. The inline layout puts the details in parentheses beside
 * the title, while the stacked layout wraps the title above the details. The secondary template
 * reuses the stacked layout, and entries are arranged in a WrapPanel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace Mon_Gestionnaire_Pro.Views
{
    /// <summary>
    /// Catalogue interactif des fonctionnalites de l'application.
    /// </summary>
    public partial class CatalogWindow : Window
    {
        /// <summary>
        /// The lambda ignores its entry argument, so every binding inside resolves against the
        /// DataContext given to the built control.
        /// </summary>
        private static readonly FuncDataTemplate<object> InlineEntryTemplate =
            new FuncDataTemplate<object>((entry, scope) => BuildInlineEntry());

        private static readonly FuncDataTemplate<object> StackedEntryTemplate =
            new FuncDataTemplate<object>((entry, scope) => BuildStackedEntry());

        /// <summary>
        /// Produces exactly the same layout as StackedEntryTemplate.
        /// </summary>
        private static readonly FuncDataTemplate<object> SecondaryEntryTemplate =
            new FuncDataTemplate<object>((entry, scope) => BuildStackedEntry());

        /// <summary>
        /// Entries flow left to right and wrap onto new rows when space runs out.
        /// </summary>
        private static readonly FuncTemplate<Panel?> EntriesPanelTemplate =
            new FuncTemplate<Panel?>(() => new WrapPanel());

        private static CheckBox CreateEntryCheckBox(Thickness margin)
        {
            var cb = new CheckBox();
            cb.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected"));
            cb.Bind(InputElement.IsEnabledProperty, new Binding("IsEnabled"));
            cb.Margin = margin;
            return cb;
        }

        private static TextBlock CreateDetailsText(string? format)
        {
            var detail = new TextBlock();
            var binding = new Binding("Details");
            if (format != null)
            {
                // With "({0})", a Details value of "3 items" is displayed as "(3 items)".
                binding.StringFormat = format;
            }
            detail.Bind(TextBlock.TextProperty, binding);
            detail.FontSize = 10.5;
            // Using a resource observable rather than a single lookup means the colour updates
            // when the TextMuted resource changes.
            detail.Bind(TextBlock.ForegroundProperty, detail.GetResourceObservable("TextMuted"));
            // When HasDetails is false the details text takes no space.
            detail.Bind(Visual.IsVisibleProperty, new Binding("HasDetails"));
            return detail;
        }

        private static Control BuildInlineEntry()
        {
            // The 14-unit right margin separates neighbouring inline entries within the wrap
            // panel.
            var cb = CreateEntryCheckBox(new Thickness(0, 0, 14, 2));

            var stack = new StackPanel();
            stack.Orientation = Orientation.Horizontal;
            stack.Spacing = 4;

            var title = new TextBlock();
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            stack.Children.Add(title);

            var detail = CreateDetailsText("({0})");
            detail.VerticalAlignment = VerticalAlignment.Center;
            stack.Children.Add(detail);

            cb.Content = stack;

            return cb;
        }

        private static Control BuildStackedEntry()
        {
            var cb = CreateEntryCheckBox(new Thickness(0, 0, 0, 2));

            var panel = new StackPanel();
            panel.Spacing = 0;

            var title = new TextBlock();
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            title.TextWrapping = TextWrapping.Wrap;
            panel.Children.Add(title);

            panel.Children.Add(CreateDetailsText(null));

            cb.Content = panel;

            return cb;
        }
    }
}
