/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class ExpiriesTabView : UserControl
    {
        public ExpiriesTabView()
        {
            // Builds the controls from the markup; named controls stay unset until it runs.
            InitializeComponent();
        }
    }
}
