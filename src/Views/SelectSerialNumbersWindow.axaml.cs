/*
 * Shows a serial-number selection dialog bound to its view model, closing with the selected
 * serials once the view model raises its close request.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class SelectSerialNumbersWindow : Window
    {
        public SelectSerialNumbersWindow()
        {
            InitializeComponent();
        }

        public SelectSerialNumbersWindow(SelectSerialNumbersViewModel vm) : this()
        {
            DataContext = vm;
            // Passing serials to Close makes them the result of an awaited ShowDialog call.
            vm.RequestClose += serials => Close(serials);
        }
    }
}
