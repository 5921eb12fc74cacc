using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Localization;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Catalog;
using Mon_Gestionnaire_Pro.ViewModels.Catalog;

namespace Mon_Gestionnaire_Pro.Views;

/// <summary>
/// Catalogue produits de l'utilisateur connecté. 2 onglets :
/// - Produits     : références actives
/// - Archivés     : références masquées du catalogue
/// Double-clic / bouton Éditer ouvre <see cref="ProductEditDialog"/>.
/// </summary>
public partial class CatalogWindow : Window
{
    private readonly CatalogViewModel _vm;
    private readonly AppDbContext _db;
    private readonly CompanyContext _ctx;
    private readonly supabase _sbService;

    // Auth tier : modification catalogue réservée admin tenant. Operator/viewer = lecture seule.
    public CatalogWindow(AppDbContext db, CompanyContext ctx, supabase sbService)
    {
        InitializeComponent();
        _db = db; _ctx = ctx; _sbService = sbService;
        _vm = new CatalogViewModel(db, sbService);
        DataContext = _vm;
        // For non-admin roles, show a warning and close the window as soon as it opens, without
        // loading the catalogue.
        if (!AuthService.CanAdmin(AppLogger.CurrentRole))
        {
            ModernDialog.ShowWarning(
                TranslationService.Translate("Common.Error_no_perm_title"),
                TranslationService.Translate("Common.Error_no_perm_catalog"));
            Opened += (_, _) => Close();
            return;
        }

        Opened += async (_, _) => { try { await _vm.LoadAsync(); } catch { } };
    }

    private async void OnAdd(object? sender, RoutedEventArgs e)
    {
        var dlg = new ProductEditDialog(_db, _ctx, _sbService, isArchived: false);
        await dlg.ShowDialog(this);
        // Reload after the dialog closes, whether it saved or not, so the grid reflects any
        // change.
        await _vm.LoadAsync();
    }

    /// <summary>Retourne le premier produit sélectionné, ou null si la sélection est vide.</summary>
    private ProductRow? GetSelected()
    {
        if (ProductsGrid.SelectedItems == null || ProductsGrid.SelectedItems.Count == 0) return null;
        // Non-ProductRow items are skipped. The first match in selection order wins, so with
        // several rows selected only one is edited.
        return ProductsGrid.SelectedItems.OfType<ProductRow>().FirstOrDefault();
    }

    private async Task OpenEditAsync(ProductRow? row)
    {
        if (row == null) return;
        // The edit dialog always opens in active-product mode, since only the Products grid feeds
        // it.
        var dlg = new ProductEditDialog(_db, _ctx, _sbService, isArchived: false);
        dlg.LoadFor(row.Id);
        await dlg.ShowDialog(this);
        await _vm.LoadAsync();
    }

    private async void OnEdit(object? sender, RoutedEventArgs e) => await OpenEditAsync(GetSelected());

    private async void OnRowDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (sender is not DataGrid g) return;
        // Prefer the grid's current item, which is the double-tapped row. Fall back to the first
        // selected row when it isn't a ProductRow.
        var clicked = g.SelectedItem as ProductRow;
        await OpenEditAsync(clicked ?? GetSelected());
    }

    private async void OnArchive(object? sender, RoutedEventArgs e)
    {
        // Archive en masse : si plusieurs lignes sélectionnées, confirme puis archive toutes
        // en boucle. Sinon comportement historique (archive la ligne sélectionnée).
        var sel = ProductsGrid.SelectedItems?.OfType<ProductRow>().ToList() ?? new();
        if (sel.Count == 0) return;
        // A single row is archived without confirmation. Two or more rows ask once for the whole
        // batch.
        if (sel.Count == 1)
        {
            await _vm.ArchiveAsync(sel[0]);
        }
        else
        {
            var ok = await ModernDialog.ConfirmAsync("Archiver", $"Archiver {sel.Count} produit(s) ?", this);
            if (!ok) return;
            // Archiving is sequential, so each call finishes before the next row starts.
            foreach (var r in sel) await _vm.ArchiveAsync(r);
        }
    }

    private async void OnRestore(object? sender, RoutedEventArgs e)
    {
        // Restore uses the archived-tab selection, separate from the active grid's selection.
        if (_vm.SelectedArchived == null) return;
        await _vm.RestoreAsync(_vm.SelectedArchived);
    }

    /// <summary>Suppression dure d'une seule référence : confirmation explicite car irréversible.</summary>
    private async void OnDelete(object? sender, RoutedEventArgs e)
    {
        if (_vm.Selected == null) return;
        var r = _vm.Selected;
        var ok = await ModernDialog.ConfirmAsync(
            TranslationService.Translate("Catalog.Confirm_delete_title"),
            TranslationService.Translate("Catalog.Confirm_delete_body", r.Designation),
            this);
        if (!ok) return;
        await _vm.DeleteProductAsync(r);
    }

    /// <summary>Suppression dure de plusieurs references (selection multi via Ctrl+click / Shift+click).</summary>
    private async void OnDeleteMany(object? sender, RoutedEventArgs e)
    {
        var sel = ProductsGrid.SelectedItems?.OfType<ProductRow>().ToList() ?? new();
        if (sel.Count == 0) return;
        // With one row selected, this falls back to the single-delete path. That path works on
        // _vm.Selected rather than this snapshot and shows its own named confirmation.
        if (sel.Count == 1) { OnDelete(sender, e); return; }
        var ok = await ModernDialog.ConfirmAsync(
            TranslationService.Translate("Catalog.Confirm_delete_many_title"),
            TranslationService.Translate("Catalog.Confirm_delete_body", sel.Count),
            this);
        if (!ok) return;
        // Deletes run one at a time, in selection order, after a single confirmation. Cancelling
        // leaves every row untouched.
        foreach (var r in sel) await _vm.DeleteProductAsync(r);
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
