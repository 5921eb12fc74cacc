/*
 * Builds the catalogue window: it fills summary labels with application counts read from the
 * database, and supplies the item controls used by the catalogue lists. The constructor starts
 * loading without awaiting it, so the window appears before the counts do. Statuses are refreshed
 * on a thread-pool thread. The counting and label writes then continue on the caller's context
 * after the await. Any exception is shown in the summary label instead of escaping. The nested
 * templates bind each control to properties of its item's data context.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Views.Dialogs;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class CatalogWindow : Window
    {
        public CatalogWindow()
        {
            InitializeComponent();
            // The task is discarded on purpose, but LoadCatalogAsync catches every exception
            // itself, so a failure cannot go unobserved.
            _ = LoadCatalogAsync();
        }

        private async Task LoadCatalogAsync()
        {
            try
            {
                var db = App.ServiceProvider?.GetService(typeof(DatabaseService)) as DatabaseService;
                // If there is no service provider or no registered DatabaseService, loading stops
                // silently and every label keeps its current text.
                if (db == null) return;

                // The refresh runs off the UI thread and must finish before the counts below are
                // read; otherwise they would reflect stale statuses.
                await Task.Run(() =>
                    CatalogService.RefreshAllStatuses(db));

                int total     = CatalogService.GetTotalCount(db);
                int installed = CatalogService.GetInstalledCount(db);
                int updates   = CatalogService.GetUpdateCount(db);
                // Anything not installed counts as unknown, for example 120 total minus 95
                // installed gives 25; updates are not subtracted.
                int unknown   = total - installed;

                CountLabel.Text        = $"{total} applications disponibles";
                InstalledLabel.Text    = $"✅ {installed} installées";
                UpdateCountLabel.Text  = $"🔄 {updates} MàJ disponibles";
                UnknownLabel.Text      = $"❓ {unknown} non installées";
                SummaryLabel.Text      = $"📦 {total} apps disponibles · {installed} installées · {updates} mises à jour disponibles · {unknown} non installées";
            }
            catch (Exception ex)
            {
                // Only the summary shows the error; labels already assigned before the exception
                // keep their new values.
                SummaryLabel.Text = $"⚠️ Erreur catalogue : {ex.Message}";
                System.Diagnostics.Debug.WriteLine($"Catalog error: {ex.Message}");
            }
        }

        // Item layouts used by the catalogue lists.
        private static class ItemTemplates
        {
            /// <summary>
            /// Shows the item's Category as plain text.
            /// </summary>
            public static Control BuildCategoryText()
            {
                var text = new TextBlock();
                text.Bind(TextBlock.TextProperty, new Binding("Category"));
                return text;
            }

            /// <summary>
            /// The checkbox is disabled whenever IsSelectable is false, while its tick still
            /// reflects IsSelected.
            /// </summary>
            public static Control BuildSimpleCheckBox()
            {
                var check = new CheckBox();
                check.Bind(ContentControl.ContentProperty, new Binding("Name"));
                check.Bind(CheckBox.IsCheckedProperty, new Binding("IsSelected"));
                check.Bind(InputElement.IsEnabledProperty, new Binding("IsSelectable"));
                check.Margin = new Thickness(0, 3, 0, 3);
                return check;
            }

            public static Control BuildDetailedCheckBox()
            {
                var check = new CheckBox();
                check.Bind(CheckBox.IsCheckedProperty, new Binding("IsSelected"));
                check.Bind(InputElement.IsEnabledProperty, new Binding("IsSelectable"));
                check.Margin = new Thickness(0, 3, 0, 3);

                // The checkbox content is a vertical stack, with the name in bold above a smaller,
                // wrapping description.
                var panel = new StackPanel { Spacing = 1 };
                check.Content = panel;

                var name = new TextBlock { FontWeight = FontWeight.SemiBold };
                name.Bind(TextBlock.TextProperty, new Binding("Name"));
                panel.Children.Add(name);

                var description = new TextBlock
                {
                    FontSize = 11,
                    TextWrapping = TextWrapping.Wrap
                };
                description.Bind(TextBlock.TextProperty, new Binding("Description"));
                // The colour comes from the TextSecondary resource through an observable, so it
                // follows later resource changes.
                description.Bind(TextBlock.ForegroundProperty, description.GetResourceObservable("TextSecondary"));
                panel.Children.Add(description);

                return check;
            }

            /// <summary>
            /// A new panel is returned on every call, since a single control instance can only have
            /// one parent.
            /// </summary>
            public static Control BuildWrapPanel()
            {
                return new WrapPanel();
            }

            public static Control BuildInlineCheckBox()
            {
                var check = new CheckBox();
                check.Bind(CheckBox.IsCheckedProperty, new Binding("IsSelected"));
                check.Bind(InputElement.IsEnabledProperty, new Binding("IsSelectable"));
                // The 14-unit right margin spaces entries apart when they flow side by side.
                check.Margin = new Thickness(0, 0, 14, 2);

                var panel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 4
                };
                check.Content = panel;

                var name = new TextBlock();
                name.Bind(TextBlock.TextProperty, new Binding("Name"));
                panel.Children.Add(name);

                var description = new TextBlock
                {
                    FontSize = 10.5,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // StringFormat wraps the text in parentheses, so "Editor" is shown as "(Editor)".
                description.Bind(TextBlock.TextProperty, new Binding("Description") { StringFormat = "({0})" });
                description.Bind(TextBlock.ForegroundProperty, description.GetResourceObservable("TextMuted"));
                // The description is hidden when HasDescription is false, which prevents an empty
                // "()" from appearing beside the name.
                description.Bind(Visual.IsVisibleProperty, new Binding("HasDescription"));
                panel.Children.Add(description);

                return check;
            }

            public static Control BuildInlineWrapPanel()
            {
                return new WrapPanel();
            }
        }
    }
}
