/*
 * Rearranges the suppliers page's grids (root, header, summary cards, filter bar, advanced
 * filters) to suit the control's current width. Size and attach events feed a width into
 * SetResponsiveLayout. It maps the width to one of three modes and rebuilds row and column
 * definitions only when the mode changes. Children are repositioned by index, so the markup must
 * keep its child order and counts.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace Mon_Gestionnaire_Pro.Views;

public partial class SuppliersView : UserControl
{
    /// <summary>
    /// Last applied mode; starting at -1 means the first valid width always triggers a full
    /// rebuild.
    /// </summary>
    private int _layoutMode = -1;

    public SuppliersView()
    {
        InitializeComponent();
        // Each resize passes the new width; repeated sizes within one mode stop early at the mode
        // check.
        SizeChanged += (_, e) => SetResponsiveLayout(e.NewSize.Width);
        // On (re)attach the control may already have a size without a SizeChanged following, so
        // the current Bounds width is applied here.
        AttachedToVisualTree += (_, _) => SetResponsiveLayout(Bounds.Width);
    }

    // 0 = Desktop (larges colonnes), 1 = intermédiaire, 2 = Mobile (strict 1 colonne)
    private void SetResponsiveLayout(double width)
    {
        // Before measurement the width can be 0, which would otherwise fall into mode 2; skipping
        // keeps _layoutMode unset until a real width arrives.
        if (width <= 0)
            return;

        // Example: 650 gives 2, 900 gives 1, and exactly 1120 gives 0 because the test is strictly
        // less than.
        int mode = width < 700 ? 2 : width < 1120 ? 1 : 0;

        if (_layoutMode == mode)
            return;

        _layoutMode = mode;
        // True for modes 1 and 2, which take the stacked single-column branch below; false only
        // for mode 0.
        bool wide = mode != 0;

        // ---- Racine : colonnes/rangées reconstruites selon le mode.
        LayoutRoot.ColumnDefinitions.Clear();
        // Definitions are cleared and rebuilt rather than edited, so every branch must add all the
        // rows and columns it assigns children to.
        LayoutRoot.RowDefinitions.Clear();
        LayoutRoot.Margin = mode == 2
            ? new Thickness(10, 10)
            : new Thickness(16, 14);

        // ---- En-tête : titre + boutons d'action
        PageHeader.ColumnDefinitions.Clear();
        PageHeader.RowDefinitions.Clear();
        // The first child of PageHeader is moved alongside HeaderActions; the header markup must
        // keep that order.
        var header = PageHeader.Children[0];
        if (mode == 2)
        {
            PageHeader.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
            PageHeader.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            PageHeader.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            Grid.SetRow(header, 0);
            Grid.SetColumn(header, 0);
            Grid.SetRow(HeaderActions, 1);
            Grid.SetColumn(HeaderActions, 0);
            HeaderActions.HorizontalAlignment = HorizontalAlignment.Left;
            // The top margin separates the actions from the header on their own row; the other
            // branch resets it to zero so it does not persist after widening.
            HeaderActions.Margin = new Thickness(0, 8, 0, 0);
        }
        else
        {
            PageHeader.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
            PageHeader.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            PageHeader.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            Grid.SetRow(header, 0);
            Grid.SetColumn(header, 0);
            Grid.SetRow(HeaderActions, 0);
            Grid.SetColumn(HeaderActions, 1);
            HeaderActions.HorizontalAlignment = HorizontalAlignment.Right;
            HeaderActions.Margin = new Thickness();
        }

        // ---- Contenu principal : empilé en intermédiaire/Mobile ; en Desktop,
        // résumé + filtres à gauche et tableau sur toute la hauteur à droite.
        LayoutRoot.ColumnDefinitions.Add(new ColumnDefinition(2.15, GridUnitType.Star));

        // Stacked layout: the 2.15-star column becomes the only column at 1 star, and the four
        // root children take four auto rows in order.
        if (wide)
        {
            LayoutRoot.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
            LayoutRoot.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            LayoutRoot.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            LayoutRoot.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            LayoutRoot.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            Grid.SetRow(LayoutRoot.Children[0], 0);
            Grid.SetColumnSpan(LayoutRoot.Children[0], 1);
            Grid.SetRow(LayoutRoot.Children[1], 1);
            Grid.SetColumn(LayoutRoot.Children[1], 0);
            Grid.SetColumnSpan(LayoutRoot.Children[1], 1);
            Grid.SetRow(LayoutRoot.Children[2], 2);
            Grid.SetColumn(LayoutRoot.Children[2], 0);
            Grid.SetRow(LayoutRoot.Children[3], 3);
            Grid.SetColumn(LayoutRoot.Children[3], 0);
            // Spans are reset to 1 here because the two-column branch sets a row span of 2 and a
            // column span of 2, and attached values otherwise survive a mode change.
            Grid.SetRowSpan(LayoutRoot.Children[3], 1);
            LayoutRoot.RowSpacing = 10;
        }
        else
        {
            // Second column at 0.95 star beside the first at 2.15 star, so the left side gets
            // about 69% of the width.
            LayoutRoot.ColumnDefinitions.Add(new ColumnDefinition(0.95, GridUnitType.Star));
            LayoutRoot.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            LayoutRoot.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            LayoutRoot.RowDefinitions.Add(new RowDefinition(1, GridUnitType.Star));
            Grid.SetRow(LayoutRoot.Children[0], 0);
            Grid.SetColumn(LayoutRoot.Children[0], 0);
            // Child 0 spans both columns above; children 1 and 2 stack in the left column and
            // child 3 fills the right column across rows 1 and 2, the last of which takes the
            // remaining height.
            Grid.SetColumnSpan(LayoutRoot.Children[0], 2);
            Grid.SetRow(LayoutRoot.Children[1], 1);
            Grid.SetColumn(LayoutRoot.Children[1], 0);
            Grid.SetRow(LayoutRoot.Children[2], 2);
            Grid.SetColumn(LayoutRoot.Children[2], 0);
            Grid.SetRow(LayoutRoot.Children[3], 1);
            Grid.SetColumn(LayoutRoot.Children[3], 1);
            Grid.SetRowSpan(LayoutRoot.Children[3], 2);
            LayoutRoot.RowSpacing = 10;
        }

        // ---- Fiches résumé : 2 colonnes en Mobile
        int cardCols = mode == 2 ? 2 : 4;
        SummaryCards.ColumnDefinitions.Clear();
        SummaryCards.RowDefinitions.Clear();
        for (int i = 0; i < cardCols; i++)
        {
            SummaryCards.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        }

        // Four cards are assumed: 2 columns give 2 rows, 4 columns give 1 row.
        int cardRows = (int)Math.Ceiling(4.0 / cardCols);
        for (int r = 0; r < cardRows; r++)
        {
            SummaryCards.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        }

        SummaryCards.ColumnSpacing = mode == 2 ? 8 : 10;
        // Row spacing matters only when the cards wrap onto two rows, which happens in mode 2
        // alone.
        SummaryCards.RowSpacing = mode == 2 ? 8 : 0;
        for (int i = 0; i < 4; i++)
        {
            // Cards fill row by row; with 2 columns card 3 lands at column 1, row 1. Only children
            // 0 to 3 are placed, so SummaryCards needs at least four.
            Grid.SetColumn(SummaryCards.Children[i], i % cardCols);
            Grid.SetRow(SummaryCards.Children[i], i / cardCols);
        }

        // ---- Barre de filtres : recherche + 2 listes rangées en Mobile,
        // une seule ligne horizontale sinon.
        FilterBar.ColumnDefinitions.Clear();
        FilterBar.RowDefinitions.Clear();
        if (mode == 2)
        {
            FilterBar.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
            FilterBar.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
            // 3 rangées : recherche, puis Statut/Pays côte à côte, puis filtres
            // avancés.
            for (int i = 0; i < 3; i++)
            {
                FilterBar.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            }

            Grid.SetRow(SearchBox, 0);
            Grid.SetColumn(SearchBox, 0);
            Grid.SetColumnSpan(SearchBox, 2);
            Grid.SetRow(StatusFilter, 1);
            Grid.SetColumn(StatusFilter, 0);
            Grid.SetColumnSpan(StatusFilter, 1);
            Grid.SetRow(CountryFilter, 1);
            Grid.SetColumn(CountryFilter, 1);
            Grid.SetColumnSpan(CountryFilter, 1);
            Grid.SetRow(AdvancedFiltersButton, 2);
            Grid.SetColumn(AdvancedFiltersButton, 0);
            Grid.SetColumnSpan(AdvancedFiltersButton, 2);

            // NaN clears the fixed width so both lists stretch across their star columns.
            StatusFilter.Width = double.NaN;
            CountryFilter.Width = double.NaN;
        }
        else
        {
            FilterBar.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
            FilterBar.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            FilterBar.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            FilterBar.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

            FilterBar.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            Grid.SetRow(SearchBox, 0);
            Grid.SetColumn(SearchBox, 0);
            Grid.SetColumnSpan(SearchBox, 1);
            Grid.SetRow(StatusFilter, 0);
            Grid.SetColumn(StatusFilter, 1);
            Grid.SetColumnSpan(StatusFilter, 1);
            Grid.SetRow(CountryFilter, 0);
            Grid.SetColumn(CountryFilter, 2);
            Grid.SetColumnSpan(CountryFilter, 1);
            Grid.SetRow(AdvancedFiltersButton, 0);
            Grid.SetColumn(AdvancedFiltersButton, 3);
            Grid.SetColumnSpan(AdvancedFiltersButton, 1);

            // Fixed widths here because these columns are Auto-sized and would otherwise shrink to
            // content.
            StatusFilter.Width = 148;
            CountryFilter.Width = 145;
        }

        FilterBar.RowSpacing = 6;

        // Filtres avancés : 3 colonnes hors Mobile, 1 colonne en Mobile.
        if (mode == 2)
        {
            AdvancedFilterGrid.ColumnDefinitions.Clear();
            AdvancedFilterGrid.RowDefinitions.Clear();
            AdvancedFilterGrid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
            // One auto row per child, so any number of advanced filters stacks in a single column.
            for (int i = 0; i < AdvancedFilterGrid.Children.Count; i++)
            {
                AdvancedFilterGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                Grid.SetRow(AdvancedFilterGrid.Children[i], i);
                Grid.SetColumn(AdvancedFilterGrid.Children[i], 0);
                Grid.SetColumnSpan(AdvancedFilterGrid.Children[i], 1);
            }
        }
        else
        {
            AdvancedFilterGrid.ColumnDefinitions.Clear();
            AdvancedFilterGrid.RowDefinitions.Clear();
            AdvancedFilterGrid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
            // The 12-pixel columns act as gutters; filters occupy only columns 0, 2 and 4.
            AdvancedFilterGrid.ColumnDefinitions.Add(new ColumnDefinition(12, GridUnitType.Pixel));
            AdvancedFilterGrid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
            AdvancedFilterGrid.ColumnDefinitions.Add(new ColumnDefinition(12, GridUnitType.Pixel));
            AdvancedFilterGrid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));

            int advancedCount = AdvancedFilterGrid.Children.Count;
            // Ceiling division by 3: 7 children give 3 rows, 6 give 2, and none gives no rows.
            int advancedRows = (advancedCount + 2) / 3;
            for (int i = 0; i < advancedRows; i++)
            {
                AdvancedFilterGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            }

            for (int i = 0; i < advancedCount; i++)
            {
                Grid.SetRow(AdvancedFilterGrid.Children[i], i / 3);
                // Child 4 goes to row 1, column 2; doubling the index within the row skips the
                // gutter columns.
                Grid.SetColumn(AdvancedFilterGrid.Children[i], (i % 3) * 2);
                Grid.SetColumnSpan(AdvancedFilterGrid.Children[i], 1);
            }
        }

        AdvancedFilterGrid.RowSpacing = 6;

        // Hauteur minimale du tableau et défilement intégré.
        SuppliersGrid.MinHeight = mode == 2 ? 200 : 260;
        // These attached scrollbar settings are the same in every mode, and are reapplied on each
        // mode change together with the minimum height.
        ScrollViewer.SetHorizontalScrollBarVisibility(SuppliersGrid, Avalonia.Controls.Primitives.ScrollBarVisibility.Auto);
        ScrollViewer.SetVerticalScrollBarVisibility(SuppliersGrid, Avalonia.Controls.Primitives.ScrollBarVisibility.Auto);
    }
}
