/*
 * Avalonia user control code-behind whose constructor only loads the control's declared markup.
 */
using Avalonia.Controls;

namespace Mon_Gestionnaire_Pro.Views;

/// <summary>
/// Vue comptable.
/// </summary>
public partial class AccountingView : UserControl
{
    public AccountingView()
    {
        InitializeComponent();
    }
}
