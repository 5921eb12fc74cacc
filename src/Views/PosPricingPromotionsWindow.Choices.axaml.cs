/*
 * Two private records pair a value with display text, and each ToString override returns only that
 * label.
 */
using Avalonia;
using Avalonia.Controls;

namespace Mon_Gestionnaire_Pro.Views;

public partial class PosPricingPromotionsWindow : Window
{
    /// <summary>
    /// The nullable Id lets a choice carry a label without any product id.
    /// </summary>
    private sealed record ProductChoice(int? Id, string Label)
    {
        public override string ToString() => Label;
    }

    private sealed record PromoTypeChoice(string Code, string Label)
    {
        public override string ToString() => Label;
    }
}
