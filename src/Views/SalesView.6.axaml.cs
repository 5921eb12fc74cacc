/*
 * Builds the sales screen: the constructor creates its view model, gives it the grid, binds it and
 * starts loading; static helpers format French count labels and small rounded badges.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;

public partial class SalesView : UserControl
{
    public SalesView()
    {
        InitializeComponent();

        var vm = new SalesViewModel();
        // SetGrid runs before LoadAsync starts, so the grid is already attached when loading
        // begins.
        vm.SetGrid(SalesGrid);
        DataContext = vm;
        // Loading is started but not awaited, so the constructor returns before any data arrives.
        _ = vm.LoadAsync();
    }

    /// <summary>
    /// Any entity other than "credit_notes" gets the sales wording; for example, count 3 with
    /// "credit_notes" gives "3 notes de crédit".
    /// </summary>
    private static string PluralizeEntity(int count, string entity) => entity switch
    {
        "credit_notes" => count switch { 0 => "Aucune note de crédit", 1 => "1 note de crédit", _ => $"{count} notes de crédit" },
        _ => count switch { 0 => "Aucune vente", 1 => "1 vente", _ => $"{count} ventes" }
    };

    private static string PluralizeArticle(int count) => count switch { 0 => "aucun article", 1 => "1 article", _ => $"{count} articles" };

    private static object MakeBadge(string text, IBrush bg, IBrush fg)
    {
        var border = new Border {
            Padding = new Avalonia.Thickness(7, 2), Margin = new Avalonia.Thickness(0, -2, 0, 0),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, CornerRadius = new Avalonia.CornerRadius(5),
            Background = bg, Child = new TextBlock { Text = text, FontSize = 10, FontWeight = FontWeight.SemiBold, Foreground = fg } };
        return border;
    }
}
