/*
 * A settings window that closes on Cancel, or binds a given view model, loads it and closes when
 * it raises Saved.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class MiscOperationSettingsWindow : Window
    {
        public MiscOperationSettingsWindow()
        {
            InitializeComponent();
            CancelButton.Click += (_, _) => Close();
        }

        /// <summary>
        /// Chaining to the parameterless constructor builds the controls and wires Cancel first.
        /// </summary>
        public MiscOperationSettingsWindow(MiscOperationSettingsViewModel viewModel) : this()
        {
            DataContext = viewModel;
            viewModel.Load();
            viewModel.Saved += Close;
        }
    }
}
