/*
 * Builds the report grid's columns at runtime from the view model's column definitions, and keeps
 * their headers, sorting and row styling in step with that view model. When the DataContext
 * changes, the view unhooks the old view model, hooks the new one and rebuilds the columns. A
 * later change to Columns rebuilds them again, while a change to SortKey or SortDescending only
 * rewrites the header text. A header click becomes an asynchronous sort on the view model in place
 * of the grid's own sort, and Enter in the search or filter box runs the matching command.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Mon_Gestionnaire_Pro.ViewModels;
using Mon_Gestionnaire_Pro.Services.Reports;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class ReportViewerView : UserControl
    {
        private ReportViewerViewModel? _viewModel;
        /// <summary>
        /// Pairs each created grid column with its definition, so UpdateHeaders can rebuild every
        /// header from the plain Header text rather than adding markers on top of old ones.
        /// </summary>
        private readonly List<(DataGridColumn Column, ReportColumn Definition)> _columns = new();

        public ReportViewerView()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;

            ReportGrid.Sorting += OnSorting;
            ReportGrid.LoadingRow += OnLoadingRow;
        }

        private void OnDataContextChanged(object? sender, EventArgs e)
        {
            // Unsubscribing the previous view model first stops an old instance from still
            // triggering rebuilds on this view.
            if (_viewModel != null)
                _viewModel.PropertyChanged -= OnViewModelPropertyChanged;

            _viewModel = DataContext as ReportViewerViewModel;

            if (_viewModel != null)
                _viewModel.PropertyChanged += OnViewModelPropertyChanged;

            BuildColumns();
        }

        private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ReportViewerViewModel.Columns))
                BuildColumns();
            else if (e.PropertyName is nameof(ReportViewerViewModel.SortKey) or nameof(ReportViewerViewModel.SortDescending))
                UpdateHeaders();
        }

        private void BuildColumns()
        {
            // Both lists are emptied before the null check, so a DataContext that is not a
            // ReportViewerViewModel leaves the grid with no columns.
            ReportGrid.Columns.Clear();
            _columns.Clear();
            if (_viewModel == null) return;

            for (int i = 0; i < _viewModel.Columns.Count; i++)
            {
                // The per-iteration copy gives each cell template its own column position, because
                // the loop variable i is shared across all iterations.
                int index = i;
                var definition = _viewModel.Columns[i];
                // Numeric, date and amount columns size to content, and the rest share space by
                // Weight. For example, a 10-character header gives a minimum width of 10*7.2+46 =
                // 118, which is above both floors of 96 and 110.
                var column = new DataGridTemplateColumn
                {
                    Header = definition.Header,
                    SortMemberPath = definition.Key,
                    CanUserSort = true,
                    Width = definition.IsNumeric || definition.Type is ReportColumnType.Date or ReportColumnType.Amount
                        ? new DataGridLength(1, DataGridLengthUnitType.Auto)
                        : new DataGridLength(definition.Weight, DataGridLengthUnitType.Star),
                    MinWidth = Math.Max(definition.IsNumeric ? 96 : 110, definition.Header.Length * 7.2 + 46),
                    CellTemplate = new FuncDataTemplate<ReportRow>((row, _) =>
                    {
                        // A row whose Cells array is shorter than the column list shows empty text
                        // instead of throwing.
                        var text = new TextBlock
                        {
                            Text = row != null && index < row.Cells.Length ? row.Cells[index] : string.Empty,
                            HorizontalAlignment = definition.IsNumeric ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                            VerticalAlignment = VerticalAlignment.Center,
                            FontSize = 12,
                            FontWeight = row?.IsTotal == true ? FontWeight.Bold : FontWeight.Normal,
                            TextTrimming = TextTrimming.CharacterEllipsis,
                            Margin = new Thickness(10, 6)
                        };
                        // Binding to the resource observable rather than reading the brush once
                        // lets the text colour follow later changes to that resource.
                        text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable(row?.IsTotal == true ? "TextPrimary" : "TextSecondary"));
                        return text;
                    })
                };

                ReportGrid.Columns.Add(column);
                _columns.Add((column, definition));
            }

            UpdateHeaders();
        }

        private void UpdateHeaders()
        {
            foreach (var (column, definition) in _columns)
            {
                // Only the column whose Key equals SortKey gets a marker, ▼ for descending or ▲
                // for ascending, so the marker leaves a column once another one is sorted.
                var marker = _viewModel?.SortKey == definition.Key ? (_viewModel.SortDescending ? " ▼" : " ▲") : string.Empty;
                column.Header = definition.Header + marker;
            }
        }

        private async void OnSorting(object? sender, DataGridColumnEventArgs e)
        {
            // Marking the event handled stops the DataGrid's built-in sort, so the order comes
            // only from SortByAsync, using the definition Key stored in SortMemberPath.
            e.Handled = true;
            try
            {
                if (_viewModel != null && !string.IsNullOrEmpty(e.Column.SortMemberPath))
                    await _viewModel.SortByAsync(e.Column.SortMemberPath);
            }
            catch (Exception ex)
            {
                // This is an async void handler, so a failed sort is logged here instead of
                // escaping to the UI thread.
                LoggerService.LogException(ex, "ReportViewerView.OnSorting");
            }
        }

        private void OnLoadingRow(object? sender, DataGridRowEventArgs e)
        {
            // Rows are recycled, so the class is set on every load, including off, or a reused
            // total row would keep its shading.
            e.Row.Classes.Set("total", e.Row.DataContext is ReportRow { IsTotal: true });
        }

        private void OnSearchKeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
        {
            // Enter runs the search only when a view model is present and its command can execute.
            if (e.Key == Avalonia.Input.Key.Enter && _viewModel?.SearchCommand.CanExecute(null) == true)
                _viewModel.SearchCommand.Execute(null);
        }

        private void OnFilterKeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
        {
            // The filter box follows the same rule, but it refreshes the report instead of
            // searching.
            if (e.Key == Avalonia.Input.Key.Enter && _viewModel?.RefreshCommand.CanExecute(null) == true)
                _viewModel.RefreshCommand.Execute(null);
        }
    }
}
