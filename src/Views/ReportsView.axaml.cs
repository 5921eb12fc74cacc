using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;

public partial class ReportsView : UserControl
{
    public static readonly StyledProperty<int> CardColumnCountProperty =
        AvaloniaProperty.Register<ReportsView, int>(nameof(CardColumnCount), 4);

    public static readonly StyledProperty<int> CatalogColumnCountProperty =
        AvaloniaProperty.Register<ReportsView, int>(nameof(CatalogColumnCount), 3);

    public int CardColumnCount
    {
        get => GetValue(CardColumnCountProperty);
        set => SetValue(CardColumnCountProperty, value);
    }

    public int CatalogColumnCount
    {
        get => GetValue(CatalogColumnCountProperty);
        set => SetValue(CatalogColumnCountProperty, value);
    }

    private ReportsViewModel? _viewModel;

    public ReportsView()
    {
        InitializeComponent();
        // Every resize recomputes the whole layout from the new width, so each step must set its
        // state fully rather than rely on the previous pass.
        SizeChanged += (_, e) => ApplyLayout(e.NewSize.Width);
        DataContextChanged += OnDataContextChanged;
    }

    /// <summary>
    /// Unhooks the old view model before hooking the new one so a replaced model no longer triggers
    /// layouts or holds a scroll callback into this view.
    /// </summary>
    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            _viewModel.ScrollToCatalog = null;
        }

        _viewModel = DataContext as ReportsViewModel;
        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
            _viewModel.ScrollToCatalog = () => CatalogCard.BringIntoView();
        }

        ApplyLayout(Bounds.Width);
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these two properties affect layout; other changes are ignored.
        if (e.PropertyName is nameof(ReportsViewModel.CardColumns)
            or nameof(ReportsViewModel.ShowCharts))
            ApplyLayout(Bounds.Width);
    }

    // Sets a grid cell and margin on a control.
    private static void Place(Control control, int column, int row, Thickness margin)
    {
        Grid.SetColumn(control, column);
        Grid.SetRow(control, row);
        control.Margin = margin;
    }

    private void MoveRecentCard(bool toRightColumn)
    {
        var target = toRightColumn ? (Panel)RightStack : CatalogGrid;
        // Skipping when already in place avoids a remove and re-add of the card on every resize.
        if (RecentCard.Parent == target) return;
        (RecentCard.Parent as Panel)?.Children.Remove(RecentCard);
        target.Children.Add(RecentCard);
    }

    private void ApplyLayout(double width)
    {
        // Layout passes before measurement report zero width; skipping them avoids collapsing
        // every grid to its narrowest form.
        if (width <= 0) return;

        // Three breakpoints: wide, medium, narrow.
        bool isWide = width >= 1340;
        bool isMedium = width >= 980;

        // Two columns only from the medium breakpoint up; below it the
        // right stack moves under the left column.
        double contentWidth = (isMedium ? width - 316 : width) - 48;
        MainGrid.ColumnDefinitions = new ColumnDefinitions(isMedium ? "*,300" : "*");

        Place(RightStack, isMedium ? 1 : 0, isMedium ? 0 : 1,
            isMedium ? new Thickness(16, 0, 0, 0) : new Thickness(0, 16, 0, 0));

        // Evolution and repartition share one row, or stack when the
        // content is too narrow.
        bool chartsStacked = contentWidth < 620;
        ChartsGrid.ColumnDefinitions = new ColumnDefinitions(chartsStacked ? "*" : "3*,2*");
        Place(EvolutionCard, 0, 0, chartsStacked ? new Thickness(0) : new Thickness(0, 0, 8, 0));
        Place(CategoryCard, chartsStacked ? 0 : 1, chartsStacked ? 1 : 0,
            chartsStacked ? new Thickness(0, 16, 0, 0) : new Thickness(8, 0, 0, 0));

        // Stacked, the donut sits above the legend; otherwise side by side.
        double chartsRowWidth = chartsStacked ? contentWidth : contentWidth * 2.0 / 5.0;
        bool legendStacked = chartsRowWidth < 370;
        CategoryBody.ColumnDefinitions = new ColumnDefinitions(legendStacked ? "*" : "150,*");
        Place(CategoryDonut, 0, 0, new Thickness(0));
        Place(CategoryLegend, legendStacked ? 0 : 1, legendStacked ? 1 : 0,
            legendStacked ? new Thickness(0, 10, 0, 0) : new Thickness(10, 0, 0, 0));

        // Catalog and Recent keep 2/3-1/3 when side by side; below the wide
        // breakpoint the recent card moves to the right stack.
        bool catalogRowStacked = !isWide;
        MoveRecentCard(!isWide);
        CatalogGrid.ColumnDefinitions = new ColumnDefinitions(isWide ? "2*,1*" : "*");
        Place(CatalogCard, 0, 0, isWide ? new Thickness(0, 0, 8, 0) : new Thickness(0));
        Place(RecentCard, isWide ? 1 : 0, 0, isWide ? new Thickness(8, 0, 0, 0) : new Thickness(0));

        // Stat cards wrap by count: 4 per row when they fit, 2 on medium
        // widths, 1 on narrow ones.
        int maxColumns = Math.Max(1, _viewModel?.CardColumns ?? 4);
        CardColumnCount = Math.Min(maxColumns, width >= 940 ? 4 : width >= 560 ? 2 : 1);

        // The catalog columns follow the width of the catalog card, not the window's.
        double catalogRowWidth = catalogRowStacked ? contentWidth : contentWidth * 2.0 / 3.0;
        CatalogColumnCount = catalogRowWidth >= 660 ? 3 : catalogRowWidth >= 420 ? 2 : 1;
    }
}
