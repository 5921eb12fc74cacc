/*
 * Window bound to a StockCardViewModel, which loads its data asynchronously once the window has
 * loaded; the close handler just closes the window.
 */
using System;
using Avalonia.Controls;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class StockCardWindow : Window
    {
        public StockCardWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Chains to the parameterless constructor so InitializeComponent builds the controls
        /// before DataContext is set.
        /// </summary>
        public StockCardWindow(StockCardViewModel viewModel) : this()
        {
            DataContext = viewModel;
            // Loading starts on Loaded rather than in the constructor, so constructing the window
            // does not wait for the data.
            Loaded += async (_, _) => await viewModel.LoadAsync();
        }

        private void OnCloseClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Close();
    }
}
