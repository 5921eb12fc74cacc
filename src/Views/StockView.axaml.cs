/*
 * Code-behind for the stock view: on every size change it rebuilds MainContentGrid, stacking
 * RightPanelBorder under the main content or placing it in a fixed 340-wide right column.
 */
using Avalonia.Controls;
using Avalonia.Layout;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class StockView : UserControl
    {
        public StockView()
        {
            InitializeComponent();

            // Réactif : passe en une colonne sur les petits écrans
            this.SizeChanged += OnSizeChanged;
        }

        private void OnSizeChanged(object? sender, SizeChangedEventArgs e)
        {
            // Both named controls are needed to rearrange the layout; without either, the handler
            // does nothing.
            if (MainContentGrid == null || RightPanelBorder == null) return;

            // The breakpoint is strict: 1119 wide stacks, while exactly 1120 keeps two columns.
            if (e.NewSize.Width < 1120)
            {
                MainContentGrid.ColumnDefinitions = new ColumnDefinitions("*");
                MainContentGrid.RowDefinitions    = new RowDefinitions("Auto,Auto");
                // The panel's Grid.Column and Grid.Row change along with the definitions, so it
                // lands in the new second row.
                Grid.SetColumn(RightPanelBorder, 0);
                Grid.SetRow(RightPanelBorder, 1);
                // The 16-unit gap moves from the left edge to the top as the panel moves below.
                RightPanelBorder.Margin = new Avalonia.Thickness(0, 16, 0, 0);
            }
            else
            {
                MainContentGrid.ColumnDefinitions = new ColumnDefinitions("*,340");
                MainContentGrid.RowDefinitions    = new RowDefinitions("*");
                Grid.SetColumn(RightPanelBorder, 1);
                Grid.SetRow(RightPanelBorder, 0);
                RightPanelBorder.Margin = new Avalonia.Thickness(16, 0, 0, 0);
            }
        }
    }
}
