/*
 * Lets a NewPurchaseOrderViewModel close this window with a result, by handing it a close callback
 * whenever it becomes the data context.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class NewPurchaseOrderWindow : Window
    {
        public NewPurchaseOrderWindow()
        {
            InitializeComponent();

            DataContextChanged += (s, e) =>
            {
                if (DataContext is NewPurchaseOrderViewModel vm)
                {
                    // Close(result) hands this result back to any ShowDialog call awaiting the
                    // window.
                    vm.SetCloseAction(result => Close(result));
                }
            };
        }
    }
}
