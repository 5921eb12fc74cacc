/*
 * Avalonia user control whose constructor loads the layout defined in its paired XAML markup.
 */
using Avalonia.Controls;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class CashView : UserControl
    {
        public CashView()
        {
            InitializeComponent();
        }
    }
}
