/*
 * Loads one purchase order, with its supplier, lines and receptions, into bindable properties and
 * collections for a detail view. The constructor runs the load synchronously, so every property is
 * filled before a view binds to it. If no order has the given id, the field defaults and empty
 * collections remain. PDF export and closing go out through a host-supplied callback and an event.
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

namespace Mon_Gestionnaire_Pro.ViewModels
{
    public partial class PurchaseDetailsViewModel : ViewModelBase
    {
        /// <summary>
        /// Set once in the constructor; it is the only key the load query filters on.
        /// </summary>
        private readonly int _orderId;
        /// <summary>
        /// Supplied by the host after construction; while it is null, the export command does
        /// nothing.
        /// </summary>
        public Func<PurchaseOrder, Task>? ExportPdfCallbackAsync { get; set; }

        // Événements pour la navigation
        public event Action? RequestClose;

        /// <summary>
        /// Remains unassigned when no order matches the id, which is why the export command checks
        /// it before use.
        /// </summary>
        [ObservableProperty] private PurchaseOrder _order = default!;
        [ObservableProperty] private string _orderNumber = string.Empty;
        [ObservableProperty] private string _supplierName = string.Empty;
        [ObservableProperty] private string _supplierEmail = string.Empty;
        [ObservableProperty] private string _supplierTelephone = string.Empty;
        [ObservableProperty] private string _supplierAdresse = string.Empty;
        [ObservableProperty] private string _supplierLogoBg = "#0066FF";
        [ObservableProperty] private string _supplierLogoInitial = "FR";
        [ObservableProperty] private string? _supplierLogoPath;
        [ObservableProperty] private bool _hasSupplierLogo;
        [ObservableProperty] private string _dateCommandeDisplay = string.Empty;
        [ObservableProperty] private string _statut = string.Empty;
        [ObservableProperty] private string _statutPillBg = "#E0EDFE";
        [ObservableProperty] private string _statutPillFg = "#0066FF";
        [ObservableProperty] private string _notes = string.Empty;

        public ObservableCollection<PurchaseLine> Lines { get; } = new();
        public ObservableCollection<PurchaseReception> Receptions { get; } = new();

        [ObservableProperty] private decimal _totalHT;
        [ObservableProperty] private decimal _totalTVA;
        [ObservableProperty] private decimal _totalTTC;
        [ObservableProperty] private string _dateLivraisonPrevueDisplay = string.Empty;
        [ObservableProperty] private bool _hasDateLivraisonPrevue;

        /// <summary>
        /// Loading happens here, so the constructor blocks on the database query.
        /// </summary>
        public PurchaseDetailsViewModel(int orderId)
        {
            _orderId = orderId;
            LoadOrder();
        }

        private void LoadOrder()
        {
            // The context is disposed when the method returns, so everything the view shows must
            // be pulled in by the Include chain below.
            using var db = new AppDbContext();
            var order = db.PurchaseOrders
                .Include(x => x.Supplier)
                .Include(x => x.Lines)
                    .ThenInclude(purchaseLine => purchaseLine.Product)
                .Include(x => x.Receptions)
                    .ThenInclude(purchaseReception => purchaseReception.Lines)
                .Include(x => x.Receptions)
                    .ThenInclude(purchaseReception => purchaseReception.User)
                .FirstOrDefault(x => x.Id == _orderId);

            // With no matching order, the method leaves every property at its initial value.
            if (order == null) return;

            Order = order;
            // Prefers Numero and falls back to NumeroCommande when Numero is null or empty.
            OrderNumber = !string.IsNullOrEmpty(order.Numero) ? order.Numero : order.NumeroCommande;
            SupplierName = order.EffectiveSupplierName;
            SupplierEmail = order.EffectiveSupplierEmail;
            SupplierTelephone = order.Supplier?.Telephone ?? "—";
            SupplierAdresse = order.Supplier?.Adresse ?? "—";
            SupplierLogoBg = order.EffectiveSupplierLogoBg;
            SupplierLogoInitial = order.Supplier?.LogoInitial ?? order.SupplierInitial;
            SupplierLogoPath = order.Supplier?.LogoPath;
            HasSupplierLogo = order.Supplier?.HasLogo == true;
            DateCommandeDisplay = order.DateCommande.ToString("dd/MM/yyyy HH:mm");
            HasDateLivraisonPrevue = order.DateLivraisonPrevue.HasValue;
            DateLivraisonPrevueDisplay = order.DateLivraisonPrevue.HasValue
                ? "Livraison prévue le " + Common.AppConfig.FormatDate(order.DateLivraisonPrevue.Value)
                : string.Empty;
            Statut = order.Statut;
            StatutPillBg = order.StatutPillBg;
            StatutPillFg = order.StatutPillFg;
            Notes = order.Notes ?? "Aucune note";

            // A stored total is used only when it is positive; otherwise the line totals are
            // summed. For example, a TotalHT of 0 with lines of 100 and 50 gives 150.
            TotalHT = order.TotalHT > 0 ? order.TotalHT : order.Lines.Sum(purchaseLine => purchaseLine.TotalHT);
            TotalTVA = order.TotalTVA > 0 ? order.TotalTVA : order.Lines.Sum(purchaseLine => purchaseLine.TotalTVA);
            // TTC has one more fallback: the stored TotalTTC first, then MontantTTC, then the sum
            // of the lines.
            TotalTTC = order.TotalTTC > 0
                ? order.TotalTTC
                : (order.MontantTTC > 0 ? order.MontantTTC : order.Lines.Sum(purchaseLine => purchaseLine.TotalTTC));

            // Clearing first means a repeated load replaces the lines rather than appending
            // duplicates.
            Lines.Clear();
            foreach (var l in order.Lines) Lines.Add(l);

            Receptions.Clear();
            // Receptions are listed newest first by reception date.
            foreach (var r in order.Receptions.OrderByDescending(purchaseReception => purchaseReception.DateReception))
                Receptions.Add(r);
        }

        /// <summary>
        /// The toolkit generates ExportPdfCommand from this method.
        /// </summary>
        [RelayCommand]
        public async Task ExportPdfAsync()
        {
            if (Order != null && ExportPdfCallbackAsync != null)
            {
                await ExportPdfCallbackAsync(Order);
            }
        }

        /// <summary>
        /// The view closes only if something has subscribed to RequestClose.
        /// </summary>
        [RelayCommand]
        public void Close()
        {
            RequestClose?.Invoke();
        }
    }
}
