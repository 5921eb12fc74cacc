/*
 * Keeps the Articles grid's column visibility, widths and order in a JSON list in the data
 * directory, so the layout is kept per machine. InitArticlesColumns records the columns as
 * declared, applies any saved list over them, builds the checkbox panel, and hooks reordering and
 * window closing to SaveArticlesColumns. Toggling a checkbox also saves. Reset reapplies the
 * recorded defaults and deletes the file. Read errors fall back to the defaults and write errors
 * are ignored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Snapshot taken before saved state is applied, so reset and the read-failure fallback
        /// restore the grid as declared.
        /// </summary>
        private List<ArticleColumnState> _articlesColumnDefaults;
        private HelpCenterWindow _helpCenter;
        private bool _startupTasksDone;
        private Avalonia.Threading.DispatcherTimer _inactivityTimer;
        private bool _configSaveErrorShown;

        private static string ArticlesColumnsFile =>
            Path.Combine(AppConfig.DataDirectory, "articles-columns.json");

        /// <summary>
        /// Initialise les colonnes de la grille Articles : visibilité, largeurs
        /// et ordre enregistrés dans un fichier local. Ces préférences
        /// d'affichage sont propres à la machine.
        /// </summary>
        private void InitArticlesColumns()
        {
            var cols = ArticlesGrid.Columns;
            // Each default entry is visible, with Index and DisplayIndex both equal to its
            // declared position.
            _articlesColumnDefaults = cols.Select((c, i) =>
                new ArticleColumnState(i, true, c.Width.Value, c.Width.UnitType, i)).ToList();

            try
            {
                if (File.Exists(ArticlesColumnsFile))
                {
                    var saved = JsonSerializer.Deserialize<List<ArticleColumnState>>(
                        File.ReadAllText(ArticlesColumnsFile));
                    // A file containing JSON null gives an empty list, which leaves every column
                    // as declared.
                    ApplyArticlesColumns(saved ?? new List<ArticleColumnState>());
                }
            }
            catch (Exception)
            {
                ApplyArticlesColumns(_articlesColumnDefaults);
            }

            BuildArticlesColumnsPanel();

            // Resizing alone does not save. New widths are written at the next reorder, checkbox
            // toggle or window close.
            ArticlesGrid.ColumnReordered += (_, _) => SaveArticlesColumns();
            Closed += (_, _) => SaveArticlesColumns();
        }

        private void ApplyArticlesColumns(IEnumerable<ArticleColumnState> states)
        {
            var cols = ArticlesGrid.Columns;
            // Entries whose Index is out of range are skipped, so a file written for a grid with
            // more columns does not throw.
            foreach (var st in states.Where(s => s.Index >= 0 && s.Index < cols.Count)
                                     .OrderBy(s => s.DisplayIndex))
            {
                var c = cols[st.Index];
                c.IsVisible = st.Visible;
                // A zero or negative stored width keeps the column's current width.
                if (st.Width > 0)
                    c.Width = new DataGridLength(st.Width, st.Unit);
                // A stale display index is clamped. For example, 9 with six columns becomes 5.
                c.DisplayIndex = Math.Clamp(st.DisplayIndex, 0, cols.Count - 1);
            }
        }

        private void BuildArticlesColumnsPanel()
        {
            // Cleared first so rebuilding after a reset does not duplicate the checkboxes.
            ArticlesColumnsPanel.Children.Clear();
            foreach (var c in ArticlesGrid.Columns)
            {
                var box = new CheckBox
                {
                    Content = c.Header?.ToString(),
                    IsChecked = c.IsVisible
                };
                box.IsCheckedChanged += (_, _) =>
                {
                    c.IsVisible = box.IsChecked == true;
                    SaveArticlesColumns();
                };
                ArticlesColumnsPanel.Children.Add(box);
            }
        }

        private void SaveArticlesColumns()
        {
            try
            {
                var list = ArticlesGrid.Columns.Select((c, i) => new ArticleColumnState(
                    i,
                    c.IsVisible,
                    c.Width.UnitType == DataGridLengthUnitType.Pixel ? c.Width.Value : c.ActualWidth,
                    c.Width.UnitType == DataGridLengthUnitType.Pixel
                        ? DataGridLengthUnitType.Pixel
                        : DataGridLengthUnitType.Auto,
                    c.DisplayIndex)).ToList();
                Directory.CreateDirectory(AppConfig.DataDirectory);
                File.WriteAllText(ArticlesColumnsFile, JsonSerializer.Serialize(list));
            }
            catch (Exception)
            {
            }
        }

        private void OnResetArticlesColumns(object sender, RoutedEventArgs e)
        {
            ApplyArticlesColumns(_articlesColumnDefaults);
            // The file is written again at the next reorder, toggle or close.
            try { File.Delete(ArticlesColumnsFile); } catch (Exception) { }
            BuildArticlesColumnsPanel();
        }
    }
}
