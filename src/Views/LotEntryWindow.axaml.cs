/*
 * Shows a modal window for entering lot picks. AskAsync builds the view model and window, then
 * awaits the dialog. The task ends with the view model's confirmed list, or with null when Cancel
 * is clicked.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Catalog;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;

public partial class LotEntryWindow : Window
{
    public LotEntryWindow() => InitializeComponent();

    public LotEntryWindow(LotEntryViewModel vm) : this()
    {
        DataContext = vm;

        // The list passed to Close becomes the result of the ShowDialog task awaited through
        // AskAsync.
        vm.Confirmed += lots => Close(lots);
        // A null result is how callers tell a cancel apart from a confirmed list.
        CancelButton.Click += (_, _) => Close(null);
    }

    /// <summary>Ouvre la fenêtre en modal et renvoie la liste des lots valides (ou null si annulé).</summary>
    public static Task<List<LotPick>?> AskAsync(Window owner, string title, string? hint,
        decimal? requiredQuantity, bool allowUnknownDate,
        IEnumerable<ProductLot>? existingLots = null, IEnumerable<LotPick>? initial = null,
        int quantityDecimals = 0)
    {
        var win = new LotEntryWindow(new LotEntryViewModel(
            title, hint, requiredQuantity, allowUnknownDate, existingLots, initial, quantityDecimals));
        // The task completes only when one of the two Close calls runs.
        return win.ShowDialog<List<LotPick>?>(owner);
    }
}
