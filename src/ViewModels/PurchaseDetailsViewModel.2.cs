/*
 * Shows a purchase order's header fields and exports its lines to a PDF chosen through the
 * platform save dialog. GroupBySupplier rebuilds per-supplier subtotals from Items for orders that
 * mix suppliers. Each SupplierGroupSummary holds rounded totals and formats them for display.
 */
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mon_Gestionnaire_Pro.Services;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace Mon_Gestionnaire_Pro.ViewModels;

public partial class PurchaseDetailsViewModel : ViewModelBase
{
    [ObservableProperty]
    private string _orderNumber = "";

    [ObservableProperty]
    private string _statutPillBg = "#CFE2FF";

    [ObservableProperty]
    private string _statut = "";

    [ObservableProperty]
    private string _dateCommandeDisplay = "";

    [ObservableProperty]
    private string _dateLivraisonPrevueDisplay = "";

    [ObservableProperty]
    private bool _hasDateLivraisonPrevue;

    public IAsyncRelayCommand ExportPdfCommand { get; }

    [ObservableProperty]
    private string _supplierLogoBg = "#4A90E2";

    [ObservableProperty]
    private string _supplierLogoPath = "";

    public PurchaseDetailsViewModel()
    {
        ExportPdfCommand = new AsyncRelayCommand(ExportPurchaseOrderPdfAsync);
    }

    private async Task ExportPurchaseOrderPdfAsync()
    {
        // Without a storage service, or when the picker is cancelled, the export ends silently.
        var storageService = Avalonia.Application.Current?.TryGetFeature<Services.IPlatformStorageService>();
        if (storageService is null)
            return;

        // Spaces are removed from the suggested name, so "CMD 0012" becomes "CMD0012.pdf".
        var suggestedFileName = $"{OrderNumber.Replace(" ", "")}.pdf";
        var file = await storageService.SaveFilePickerAsync("Exporter en PDF", suggestedFileName, "pdf", "PDF");
        if (file != null)
        {
            try
            {
                // Generation failures are logged and shown in an error dialog instead of
                // propagating from the command.
                await Mon_Gestionnaire_Pro.Services.PdfService.GeneratePurchaseOrderPdfAsync(Items, file.Path.LocalPath, OrderNumber);
            }
            catch (Exception ex)
            {
                Services.Logger.Error("Export PDF commande échouée", ex);
                await Services.MessageService.ShowErrorAsync("Impossible de générer le PDF.", "Erreur", "Erreur");
            }
        }
    }

    /// <summary>
    /// Sous-totaux par groupe fournisseur (pour les commandes mixtes).
    /// </summary>
    public ObservableCollection<SupplierGroupSummary> SupplierGroups { get; } = new();

    /// <summary>
    /// Grouper les lignes par fournisseur réel et calculer les sous-totaux.
    /// </summary>
    public void GroupBySupplier()
    {
        // The collection is cleared first so repeated calls do not duplicate groups. Groups are
        // ordered by supplier name.
        SupplierGroups.Clear();

        var groups = Items
            .GroupBy(i => i.SupplierName)
            .OrderBy(g => g.Key);

        foreach (var g in groups)
        {
            var totalHT  = g.Sum(i => i.Quantity * i.UnitPriceHT);
            // TvaRate is read as a percentage. For example, 2 units at 10.00 with a rate of 20
            // give 20.00 excluding tax and 24.00 including tax.
            var totalTTC = g.Sum(i => i.Quantity * i.UnitPriceHT * (1 + i.TvaRate / 100));
            SupplierGroups.Add(new SupplierGroupSummary
            {
                SupplierName = g.Key,
                ItemCount    = g.Count(),
                TotalHT      = Math.Round(totalHT, 2),
                TotalTTC     = Math.Round(totalTTC, 2)
            });
        }
    }
}

/// <summary>
/// Sous-total par fournisseur pour un bon de commande mixte.
/// </summary>
public class SupplierGroupSummary
{
    public string SupplierName { get; set; } = "";
    public int ItemCount { get; set; }
    /// <summary>
    /// These totals are decimals already rounded by GroupBySupplier.
    /// </summary>
    public decimal TotalHT { get; set; }
    public decimal TotalTTC { get; set; }

    /// <summary>
    /// F2 formatting uses the current culture's decimal separator.
    /// </summary>
    public string TotalHTDisplay => $"{TotalHT:F2} €";
    public string TotalTTCDisplay => $"{TotalTTC:F2} €";
}
