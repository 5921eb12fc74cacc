/*
 * Defines a reusable items-panel template that arranges items in a WrapPanel.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;

namespace Mon_Gestionnaire_Pro.Views;

public partial class CashModePOSWindow : Window
{
    /// <summary>
    /// Each use of the template builds its own new WrapPanel.
    /// </summary>
    private static readonly ITemplate<Panel?> WrapItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel());
}
