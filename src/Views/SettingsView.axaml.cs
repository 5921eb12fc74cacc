using System.Linq;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;

public partial class SettingsView : UserControl
{
    // Navigation inter-blocs : le ViewModel demande de monter/défiler,
    // puis de mettre en évidence un bloc. La recherche utilise ces deux outils.
    private Control? _highlighted;
    private DispatcherTimer? _highlightTimer;

    public SettingsView()
    {
        InitializeComponent();
        SizeChanged += OnSizeChanged;
        // Si l'utilisateur quitte les Paramètres pendant un essai de
        // rattachement par invitation, l'essai est abandonné (pas de transaction
        // laissée ouverte en silence).
        DetachedFromVisualTree += (_, _) =>
            (DataContext as SettingsViewModel)?.Cloud.AbandonSignup();
    }

    private void OnSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // Largeur confortable (>= 1120) : 2 colonnes comme avant ; plus
        // serrée : 1 seule colonne avec les deux blocs empilés, pour ne plus tasser
        // les textes (documents, thème...) dans une étroite bande de gauche.
        var stacked = e.NewSize.Width < 1120;
        // Grids are found by walking the visual tree on every resize, so a "two-columns" grid not
        // yet in the tree is skipped until the next size change.
        foreach (var grid in this.GetVisualDescendants().OfType<Grid>()
                     .Where(g => g.Classes.Contains("two-columns")))
        {
            // Only the first two children are moved; a grid with fewer is left as declared, and
            // extra children keep their own placement.
            if (grid.Children.Count < 2) continue;
            var left = grid.Children[0];
            var right = grid.Children[1];
            if (stacked)
            {
                grid.ColumnDefinitions = new ColumnDefinitions("*");
                // The middle 16-pixel row is the gap between the stacked blocks, matching the
                // 16-pixel gap column in two-column mode.
                grid.RowDefinitions = new RowDefinitions("Auto,16,Auto");
                Grid.SetColumn(left, 0);  Grid.SetRow(left, 0);
                Grid.SetColumn(right, 0); Grid.SetRow(right, 2);
            }
            else
            {
                grid.ColumnDefinitions = new ColumnDefinitions("*,16,*");
                grid.RowDefinitions = new RowDefinitions("Auto");
                Grid.SetColumn(left, 0);  Grid.SetRow(left, 0);
                Grid.SetColumn(right, 2); Grid.SetRow(right, 0);
            }
        }
    }

    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is SettingsViewModel vm)
        {
            // Elements sont instancies dans InitializeComponent : maintenant reliables.
            vm.RequestScrollToSection = section =>
            {
                // Only "Top" is handled; any other section name does nothing.
                if (section == "Top") MainScrollViewer?.ScrollToHome();
            };
            vm.RequestHighlightCard = name =>
                Dispatcher.UIThread.Post(() => Highlight(name),
                    Avalonia.Threading.DispatcherPriority.Background);
        }
    }

    private void Highlight(string name)
    {
        var target = this.FindControl<Control>(name);
        if (target is null) return;
        if (target is Expander ex) ex.IsExpanded = true;
        target.BringIntoView();
        // Only one card carries the highlight at a time: the previous one loses it before the new
        // target takes it.
        _highlighted?.Classes.Remove("highlight");
        _highlighted = target;
        target.Classes.Add("highlight");
        _highlightTimer?.Stop();
        // A new timer replaces the old one on each call, so only the latest highlight's 2.5 s
        // countdown clears the class; the stopped timer is dropped, not reused.
        _highlightTimer = new DispatcherTimer { Interval = System.TimeSpan.FromSeconds(2.5) };
        _highlightTimer.Tick += (_, _) =>
        {
            _highlightTimer?.Stop();
            _highlighted?.Classes.Remove("highlight");
            _highlighted = null;
        };
        _highlightTimer.Start();
    }
}
