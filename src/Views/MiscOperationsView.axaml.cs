/*
 * Shows a sortable grid of operations and a preview panel whose visibility follows the view
 * model's IsPanelOpen. The panel is shown inline when the control is wide, or in a modal window
 * below WidePanelThreshold. The constructor wires grid sorting and cell presses, reattaches to
 * each new view model when DataContext changes, and re-routes the panel on every bounds change.
 * UpdatePanelHost is the single routing point, reached from resizing, PanelOpened and IsPanelOpen
 * notifications. Sorting and row actions are passed to view-model methods and commands.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Mon_Gestionnaire_Pro.Services.MiscOperations;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;

/// <summary>
/// Vue des opérations diverses : grille triable des opérations et panneau d'aperçu,
/// latéral fixe en mise en page large, ouvert dans une fenêtre sous 1200 px.
/// </summary>
public partial class MiscOperationsView : UserControl
{
    /// <summary>Mise en page large (panneau latéral fixe) à partir de cette largeur.</summary>
    public const double WidePanelThreshold = 1200;

    /// <summary>Converter booléen → texte barré.</summary>
    public static readonly IValueConverter StrikeConverter = new FuncValueConverter<bool, TextDecorationCollection?>(
        b => b ? TextDecorations.Strikethrough : null);

    /// <summary>
    /// Kept so its handlers can be detached before another view model replaces it; otherwise a
    /// stale model would keep driving this view.
    /// </summary>
    private MiscOperationsViewModel? _vm;
    /// <summary>
    /// Modal window currently hosting the panel, or null when the panel is inline or closed.
    /// </summary>
    private MiscOperationPanelWindow? _panelWindow;

    public MiscOperationsView()
    {
        InitializeComponent();

        OperationsGrid.Sorting += OnSorting;
        OperationsGrid.CellPointerPressed += OnCellPointerPressed;

        DataContextChanged += (_, _) =>
            Attach(DataContext as MiscOperationsViewModel);

        // Réévalue l'hôte du panneau à chaque changement de taille.
        PropertyChanged += (_, e) =>
        {
            if (e.Property == BoundsProperty)
                UpdatePanelHost();
        };
    }

    private void Attach(MiscOperationsViewModel? vm)
    {
        // Unsubscribe from the previous model first so a replaced DataContext no longer triggers
        // panel routing.
        if (_vm is not null)
        {
            _vm.PanelOpened -= UpdatePanelHost;
            _vm.PropertyChanged -= OnVmPropertyChanged;
        }
        _vm = vm;
        SidePanelContent.Bind(vm);
        if (_vm is not null)
        {
            _vm.PanelOpened += UpdatePanelHost;
            _vm.PropertyChanged += OnVmPropertyChanged;
        }
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MiscOperationsViewModel.IsPanelOpen))
            UpdatePanelHost();
    }

    /// <summary>
    /// Route le panneau d'aperçu selon la largeur : latéral fixe (≥1200)
    /// ou fenêtre modale (&lt;1200).
    /// </summary>
    private void UpdatePanelHost()
    {
        if (_vm is null)
            return;

        var open = _vm.IsPanelOpen;
        // A width of zero or less, before the first layout, counts as wide, so no window opens
        // until the control has a real size. For example, 900 is narrow and 1200 is wide.
        var wide = Bounds.Width <= 0 || Bounds.Width >= WidePanelThreshold;
        SidePanel.IsVisible = open && wide;

        if (open && !wide)
        {
            // At most one window at a time, and only when the top level is a Window, because
            // ShowDialog needs an owner.
            if (_panelWindow is null
                && TopLevel.GetTopLevel(this) is Window host)
            {
                _panelWindow = new MiscOperationPanelWindow { DataContext = _vm };
                _panelWindow.Closed += (_, _) =>
                {
                    // The field is still set only when the user closed the window. In that case,
                    // if the layout is still narrow, the model is told to close the panel so its
                    // state matches the screen.
                    var wasOpen = _panelWindow is not null;
                    _panelWindow = null;
                    if (wasOpen && _vm.IsPanelOpen && Bounds.Width < WidePanelThreshold)
                        _vm.ClosePanel();
                };
                _panelWindow.ShowDialog(host);
            }
        }
        else if (_panelWindow is not null)
        {
            // The field is cleared before Close so the Closed handler finds it null and leaves the
            // model's open state untouched.
            var pending = _panelWindow;
            _panelWindow = null;
            pending.Close();
        }
    }

    private void OnSorting(object? sender, DataGridColumnEventArgs e)
    {
        // Marking the event handled stops the grid's own sorting; ordering is left to SortBy, and
        // columns without a SortMemberPath do nothing.
        e.Handled = true;
        var member = e.Column.SortMemberPath;
        if (!string.IsNullOrEmpty(member))
            _vm?.SortBy(member);
    }

    private void OnCellPointerPressed(object? sender, DataGridCellPointerPressedEventArgs e)
    {
        // Cells in columns tagged "noopen" and non-left presses do not open the detail view.
        if (e.Column?.Tag as string == "noopen")
            return;
        if (!e.PointerPressedEventArgs.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;
        if (e.Row?.DataContext is MiscOperationRow row)
            _vm?.ViewCommand.Execute(row);
    }

    private void OnMoreActionsClick(object? sender, RoutedEventArgs e)
    {
        if (_vm is null || sender is not Button btn
            || btn.Tag is not MiscOperationRow row)
            return;

        // The menu is rebuilt on each click from the row's flags, so its items follow the row's
        // current state; deleting a draft shares the CanEdit condition with editing.
        var menu = new MenuFlyout();
        void Add(string header, Action action, bool enabled)
        {
            var item = new MenuItem { Header = header, IsEnabled = enabled };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }

        Add("Voir le détail", () => _vm.ViewCommand.Execute(row), true);
        if (row.CanEdit)
            Add("Modifier", () => _vm.EditCommand.Execute(row), true);
        if (row.CanDuplicate)
            Add("Dupliquer", () => _vm.DuplicateCommand.Execute(row), true);
        if (row.CanPrintVoucher)
            Add(row.Type == "Recette" ? "Imprimer le reçu d'encaissement"
                : "Imprimer le bon de décaissement",
                () => _vm.PrintVoucherCommand.Execute(row), true);
        if (row.CanCancel)
            Add("Annuler l'opération…", () => _vm.CancelOperationCommand.Execute(row), true);
        if (row.CanEdit)
            Add("Supprimer le brouillon", () => _vm.DeleteDraftCommand.Execute(row), true);

        menu.ShowAt(btn);
    }
}
