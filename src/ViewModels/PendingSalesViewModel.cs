/*
 * Lists the sales whose status is "Brouillon" so one can be resumed or deleted. The constructor
 * loads them newest first, with customer, lines, products and serial numbers. Resume and Close
 * both report back through RequestClose, giving a sale or null. Deletion asks ConfirmAsync when it
 * is set, then removes the sale from the database and from the list.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.ViewModels;

public partial class PendingSalesViewModel : ViewModelBase
{
    public ObservableCollection<Sale> DraftSales { get; } = new();

    [ObservableProperty] private Sale? _selectedSale;
    [ObservableProperty] private bool _hasNoDrafts;

    public event Action<Sale?>? RequestClose;
    public Func<string, Task<bool>>? ConfirmAsync { get; set; }

    public PendingSalesViewModel()
    {
        LoadDrafts();
    }

    public void LoadDrafts()
    {
        // A short-lived context: the loaded sales and their related data are used after it is
        // disposed.
        using var db = new AppDbContext();
        var drafts = db.Sales
            .Include(s => s.Customer)
            .Include(s => s.Lines).ThenInclude(l => l.Product)
            .Include(s => s.Lines).ThenInclude(l => l.SerialNumber)
            .Where(s => s.Statut == "Brouillon")
            .OrderByDescending(s => s.DateVente)
            .ToList();

        // Clears and refills the same collection, so views bound to it stay attached.
        DraftSales.Clear();
        foreach (var d in drafts) DraftSales.Add(d);
        HasNoDrafts = DraftSales.Count == 0;
    }

    [RelayCommand]
    private void ResumeSale(Sale? sale)
    {
        // An explicit command parameter takes priority over the current selection.
        if (sale == null) sale = SelectedSale;
        if (sale != null)
        {
            RequestClose?.Invoke(sale);
        }
    }

    [RelayCommand]
    private async Task DeleteDraftAsync(Sale? sale)
    {
        if (sale == null) sale = SelectedSale;
        if (sale == null) return;

        // When no confirmation callback is set, deletion goes ahead without asking.
        if (ConfirmAsync != null)
        {
            bool ok = await ConfirmAsync($"Voulez-vous vraiment supprimer cette vente en attente du {sale.DateVente:dd/MM/yyyy HH:mm} ?");
            if (!ok) return;
        }

        try
        {
            using var db = new AppDbContext();
            // Fetches the sale again in a new context, since the listed one came from a context
            // that is gone. Its lines are included so they are tracked for removal with it.
            var toDelete = db.Sales.Include(s => s.Lines).FirstOrDefault(s => s.Id == sale.Id);
            if (toDelete != null)
            {
                db.Sales.Remove(toDelete);
                db.SaveChanges();
            }
            // Also runs when the sale was no longer in the database, so the list still drops it.
            DraftSales.Remove(sale);
            HasNoDrafts = DraftSales.Count == 0;
        }
        catch (Exception ex)
        {
            // Failures are only logged, and the sale stays in the list because the removal above
            // is skipped.
            Console.WriteLine("Erreur suppression brouillon : " + ex.Message);
        }
    }

    [RelayCommand]
    private void Close()
    {
        // Null tells the host that no sale is to be resumed.
        RequestClose?.Invoke(null);
    }
}
