/*
 * Avalonia user control whose code only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace Mon_Gestionnaire_Pro.Views;

public partial class ReportsView : UserControl
{
    /// <summary>
    /// Builds the controls declared in the paired markup.
    /// </summary>
    public ReportsView() => InitializeComponent();
}
