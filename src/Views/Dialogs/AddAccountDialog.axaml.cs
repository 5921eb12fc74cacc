/*
 * Dialog that lists the expense categories, preselects one, then queues focus and full text
 * selection on the name box.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Mon_Gestionnaire_Pro.Common;
using Avalonia.Threading;
using Avalonia.Input;

namespace Mon_Gestionnaire_Pro.Views.Dialogs
{
    public partial class AddAccountDialog : UserControl
    {
        public AddAccountDialog()
        {
            InitializeComponent();
            CategoryCombo.ItemsSource = DialogOptions.ExpenseCategories;
            CategoryCombo.SelectedItem = Constants.CategoryRapports;
            // Posted rather than run inline, so focus and selection happen after the constructor
            // has returned.
            Dispatcher.UIThread.Post(
                () => { NameBox.Focus(); NameBox.SelectAll(); },
                DispatcherPriority.Input);
        }

        private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
    }
}
