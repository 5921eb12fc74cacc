/*
 * Switches the customers view between a side-by-side layout and a stacked one whenever its width
 * crosses 1050, by rewriting the main grid's rows and columns and moving the table and right panel
 * into new cells. A flag records the current layout, so the grid is rebuilt only when the
 * threshold is crossed.
 */
using Avalonia.Controls;

namespace Mon_Gestionnaire_Pro.Views;

public partial class CustomersView : UserControl
{
    /// <summary>
    /// False stands for the two-column layout, so the first narrow size triggers stacking.
    /// </summary>
    private bool _isStacked = false;

    public CustomersView()
    {
        InitializeComponent();

        this.SizeChanged += OnControlSizeChanged;
    }

    private void OnControlSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        var layoutGrid = this.FindControl<Grid>("MainLayoutGrid");
        var tableContainer = this.FindControl<Border>("TableContainerBorder");
        var rightPanel = this.FindControl<Border>("RightPanelBorder");

        // If any named control is missing, the handler does nothing and the layout stays as it is.
        if (layoutGrid == null || tableContainer == null || rightPanel == null) return;

        bool isNarrow = e.NewSize.Width < 1050;

        if (isNarrow && !_isStacked)
        {
            _isStacked = true;
            layoutGrid.ColumnDefinitions = ColumnDefinitions.Parse("*");
            // Row 1 is a 16-unit gap, so the panel goes in row 2 below the table.
            layoutGrid.RowDefinitions = RowDefinitions.Parse("Auto,16,Auto");

            Grid.SetColumn(tableContainer, 0);
            Grid.SetRow(tableContainer, 0);

            Grid.SetColumn(rightPanel, 0);
            Grid.SetRow(rightPanel, 2);
        }
        else if (!isNarrow && _isStacked)
        {
            _isStacked = false;
            layoutGrid.RowDefinitions = RowDefinitions.Parse("*");
            // The table gets 2.6 shares of width to the panel's one: at 1400 wide, minus the 16
            // gap, the table gets about 1000 and the panel about 384.
            layoutGrid.ColumnDefinitions = ColumnDefinitions.Parse("2.6*,16,*");

            Grid.SetRow(tableContainer, 0);
            Grid.SetColumn(tableContainer, 0);

            Grid.SetRow(rightPanel, 0);
            Grid.SetColumn(rightPanel, 2);
        }
    }
}
