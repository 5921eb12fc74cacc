using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using Avalonia.Threading;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.Views;

public partial class AddProductWindow : Window
{
    public AddProductWindow()
    {
        InitializeComponent();
#if DEBUG
        this.AttachDevTools();
#endif
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);

        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            CloseRestoringLock();
        }
    }

    // Restore the AddProductLockService window-lock before closing: clears titleLocked +
    // frozenTitle and stops title polling.
    private void CloseRestoringLock(bool? result = null)
    {
        AddProductLockService.Reset();
        _cancelPolling?.Cancel();
        if (result is { } r) Tag = r;
        Close();
    }

    // Set by the pipette view model so the registration completes and the lock is released.
    private System.Func<bool>? _registerCurrent;
    private System.Func<bool>? _registerRestore;   // registers the restored product
    private System.Threading.CancellationTokenSource? _cancelPolling;

    public void SetPolling(System.Threading.CancellationTokenSource? cts) => _cancelPolling = cts;
    public void SetRegisterCurrent(System.Func<bool>? fn) => _registerCurrent = fn;
    public void SetRegisterRestore(System.Func<bool>? fn) => _registerRestore = fn;

    private async void OnDoneClick(object? sender, RoutedEventArgs e)
    {
        // Capture the current VM state locally before any await.
        // Reading DataContext directly always reflects the actual visible state.
        var dc = DataContext as ViewModels.AddProductViewModel;
        bool hasUnregisteredRestore = dc?.IsInRestoreMode == true && dc?.IsRestoreRegistered == false;

        // If a product was restored (morph/API/manual) but not yet registered,
        // confirm registration now before closing.
        if (hasUnregisteredRestore)
        {
            // Ensure line 1 is non-empty so the acquisition loop doesn't escape immediately.
            if (string.IsNullOrWhiteSpace(AddProductLockService.LockedTitle))
                AddProductLockService.SetTitle("AddProductWindow:Done");
            _cancelPolling?.Cancel();
            bool ok = await Ui.ProductAcquisitionHelper.AcquireAsync(
                new Ui.ProductAcquisitionHelper.AcquisitionParams
                {
                    Title          = L.T("AddProduct.Title_ValiderEtEnregistrer"),
                    Owner          = this,
                    InitialEanText = dc?.CurrentBarcode ?? AddProductLockService.LockedCode,
                    AllowAdvance   = true,
                },
                seed: null,
                dc: dc);
            if (!ok) { _cancelPolling?.Cancel(); return; }
            // Skip _registerRestore since the VM already does the upsert itself.
            // _registerRestore is only meaningful for the non-restore path.
        }

        // Normal close path: register current product if supplied and closing OK.
        var res = _registerCurrent?.Invoke() ?? true;
        if (!res) return;
        CloseRestoringLock(res);
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e) => CloseRestoringLock(false);

    // Prevents focus theft when the barcode ListBox has no selection.
    // Clicking an empty row area is simply ignored.
    private void BarcodeRow_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only pass through to default row selection when clicking on an actual item.
        // If the click hit an empty row outside any item, mark handled so focus stays put.
        if (e.Source is Control ctrl)
        {
            // Walk up the parents of the clicked element: is there a ListBoxItem ancestor?
            var cur = ctrl;
            while (cur is not null)
            {
                if (cur is Avalonia.Controls.Primitives.ListBoxItem)
                    return; // Click is on a real item → let default selection run.
                cur = cur.Parent as Control;
            }
        }
        e.Handled = true; // Empty-area click — suppress to preserve form focus.
    }

    // Entry row: label and detail on the left, move up / move down / remove on the right.
    public static IDataTemplate EntryRowTemplate { get; } = new FuncDataTemplate<object>((_, _) =>
    {
        var row = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 6, 10, 6),
            Margin = new Thickness(0, 0, 0, 4),
        };
        row.Bind(Border.BackgroundProperty, row.GetResourceObservable("SurfaceSubtle"));
        row.Bind(Border.BorderBrushProperty, row.GetResourceObservable("BorderSubtle"));

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto") };
        row.Child = grid;

        var texts = new StackPanel { Spacing = 1 };
        Grid.SetColumn(texts, 0);
        var label = new TextBlock { FontWeight = FontWeight.SemiBold };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        var detail = new TextBlock { FontSize = 10.5 };
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        detail.Bind(TextBlock.ForegroundProperty, detail.GetResourceObservable("TextSecondary"));
        texts.Children.Add(label);
        texts.Children.Add(detail);
        grid.Children.Add(texts);

        var up = new Button { Content = "▲", Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(4, 0, 4, 0) };
        Grid.SetColumn(up, 1);
        ToolTip.SetTip(up, L.T("AddProduct.Tip_Monter"));
        BindEntryCommand(up, "MoveUpCommand");
        grid.Children.Add(up);

        var down = new Button { Content = "▼", Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(0, 0, 4, 0) };
        Grid.SetColumn(down, 2);
        ToolTip.SetTip(down, L.T("AddProduct.Tip_Descendre"));
        BindEntryCommand(down, "MoveDownCommand");
        grid.Children.Add(down);

        var remove = new Button { Content = L.T("AddProduct.Content_Retirer"), Padding = new Thickness(8, 3, 8, 3) };
        Grid.SetColumn(remove, 3);
        remove.Bind(Button.ForegroundProperty, remove.GetResourceObservable("DangerFg"));
        BindEntryCommand(remove, "RemoveCommand");
        grid.Children.Add(remove);

        return row;
    });

    // Compact entry line: label and detail side by side.
    public static IDataTemplate EntrySummaryTemplate { get; } = new FuncDataTemplate<object>((_, _) =>
    {
        var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var label = new TextBlock { FontWeight = FontWeight.Medium };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        var detail = new TextBlock { FontSize = 11 };
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        detail.Bind(TextBlock.ForegroundProperty, detail.GetResourceObservable("TextSecondary"));
        line.Children.Add(label);
        line.Children.Add(detail);
        return line;
    });

    // Binds a row button to a command of the list's view model, passing the row item.
    private static void BindEntryCommand(Button button, string command)
    {
        button.Bind(Button.CommandProperty, new Binding("DataContext." + command)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) },
        });
        button.Bind(Button.CommandParameterProperty, new Binding());
    }

}
