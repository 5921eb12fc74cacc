using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using CommunityToolkit.Mvvm.Input;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.ViewModels;
using static Mon_Gestionnaire_Pro.Common.Tr;

namespace Mon_Gestionnaire_Pro.Views;

/// <summary>
/// Fenêtre modale de réception (entrée de stock) d'une commande fournisseur.
///
/// Pour chaque ligne non soldée : « Tout recevoir » branche la quantité restante,
/// l'utilisateur ajuste les quantités si elles diffèrent. Un champ de scan
/// permet de contrôler qu'un code-barres correspond à une ligne de la commande.
/// Les frais d'approche, la facture fournisseur et les notes de livraison sont
/// saisis une fois pour tout le bon.
/// </summary>
public partial class ReceiveOrderWindow : Window, INotifyPropertyChanged
{
    private readonly ERPService _service;
    private int _supplierOrderId;
    private int _supplierId;
    private readonly int _defaultWarehouseId;

    private readonly ObservableCollection<ReceiveLineItemViewModel> _lines = new();
    private readonly ObservableCollection<ReceiveFeeItemViewModel> _fees = new();

    private PropertyChangedEventHandler? _bindingPropertyChanged;

    /// <summary>
    /// The window is its own DataContext, so the explicit interface event is what the compiled
    /// bindings subscribe to; Notify raises it with the caller's property name.
    /// </summary>
    event PropertyChangedEventHandler? INotifyPropertyChanged.PropertyChanged
    {
        add => _bindingPropertyChanged += value;
        remove => _bindingPropertyChanged -= value;
    }

    private void Notify([CallerMemberName] string? propertyName = null)
        => _bindingPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    public ObservableCollection<ReceiveLineItemViewModel> Lines => _lines;
    public ObservableCollection<ReceiveFeeItemViewModel> Fees => _fees;

    public ObservableCollection<Warehouse> Warehouses { get; } = new();
    public ObservableCollection<SupplierProduct> SupplierLiterals { get; } = new();
    public ObservableCollection<ProductAttributeValue> AttributeValues { get; } = new();

    public IRelayCommand ResetQuantitiesCommand { get; }
    public IRelayCommand ReceiveAllCommand { get; }
    public IRelayCommand AddFeeCommand { get; }
    public IRelayCommand ScanCommand { get; }
    public IRelayCommand CancelCommand { get; }
    public IAsyncRelayCommand PostCommand { get; }

    private string? _orderNumber;
    public string? OrderNumber
    {
        get => _orderNumber;
        private set { _orderNumber = value; Notify(); }
    }

    private string? _supplierName;
    public string? SupplierName
    {
        get => _supplierName;
        private set { _supplierName = value; Notify(); }
    }

    /// <summary>
    /// Computed from Warehouses and not raised on its own; InitializeAsync notifies it explicitly
    /// after filling the collection, otherwise the depot row would stay hidden.
    /// </summary>
    public bool HasWarehouses => Warehouses.Count > 0;

    private Warehouse? _selectedWarehouse;
    public Warehouse? SelectedWarehouse
    {
        get => _selectedWarehouse;
        set { _selectedWarehouse = value; Notify(); }
    }

    private string? _postingMessage;
    /// <summary>Message affiché dans le bandeau d'alerte en tête du corps
    /// (masqué quand vide).</summary>
    public string? PostingMessage
    {
        get => _postingMessage;
        set { _postingMessage = value; Notify(); }
    }

    private string? _scanCode;
    public string? ScanCode
    {
        get => _scanCode;
        set { _scanCode = value; Notify(); }
    }

    private string? _scanMessage;
    public string? ScanMessage
    {
        get => _scanMessage;
        private set { _scanMessage = value; Notify(); }
    }

    private bool _scanIsError;
    public bool ScanIsError
    {
        get => _scanIsError;
        private set { _scanIsError = value; Notify(); }
    }

    private string? _feesSummary;
    public string? FeesSummary
    {
        get => _feesSummary;
        private set { _feesSummary = value; Notify(); }
    }

    /// <summary>Référence saisie par l'utilisateur (n° de BL fournisseur,
    /// nom du livreur, remarques libres).</summary>
    public string? DeliveryReference { get; set; }

    /// <summary>Saisie par l'utilisateur du n° de facture fournisseur (texte
    /// libre). Le montant TTC et l'échéance sont saisis dans les contrôles
    /// XAML dédiés.</summary>
    public string? SupplierInvoiceNumber { get; set; }

    public decimal? SupplierInvoiceAmount { get; set; }

    public DateTimeOffset? SupplierInvoiceDueDate { get; set; }

    private string? _supplierInvoiceDueDateHint;
    public string? SupplierInvoiceDueDateHint
    {
        get => _supplierInvoiceDueDateHint;
        set { _supplierInvoiceDueDateHint = value; Notify(); }
    }

    /// <summary>Indique si la réception est obligatoire d'après les
    /// paramètres d'achat.</summary>
    public bool PostingRequired { get; set; }

    /// <summary>
    /// Commands are created before InitializeComponent so they already exist when the XAML bindings
    /// resolve against DataContext.
    /// </summary>
    public ReceiveOrderWindow()
    {
        ResetQuantitiesCommand = new RelayCommand(OnResetQuantitiesClicked);
        ReceiveAllCommand = new RelayCommand(OnReceiveAllClicked);
        AddFeeCommand = new RelayCommand(OnAddFeeClicked);
        ScanCommand = new RelayCommand(OnScanEntered);
        CancelCommand = new RelayCommand(OnCancelClicked);
        PostCommand = new AsyncRelayCommand(OnPostClicked);

        InitializeComponent();
        DataContext = this;
        _service = new ERPService();

        // Pré-remplit l'entrepôt par défaut depuis les paramètres (best-effort,
        // une erreur Setting ne doit pas bloquer l'ouverture de la modale).
        try { _defaultWarehouseId = AppSettings.Load().DefaultWarehouseId; }
        catch { _defaultWarehouseId = 0; }
    }

    /// <summary>Initialise la fenêtre pour la réception d'une commande.
    /// Si <paramref name="postingRequired"/> est vrai, le choix du dépôt
    /// est masqué et le dépôt par défaut est utilisé.</summary>
    public async Task InitializeAsync(int supplierOrderId, int supplierId,
        bool postingRequired = false)
    {
        _supplierOrderId = supplierOrderId;
        _supplierId = supplierId;
        PostingRequired = postingRequired;

        // A missing order shows an error and closes the window; nothing after this point runs, so
        // the lines, fees and depots stay empty.
        var order = await _service.GetSupplierOrderAsync(supplierOrderId);
        if (order == null)
        {
            await ConfirmationModal.ShowAsync(new ConfirmationOptions
            {
                Title = Tx("ReceiveOrder.Error_Title"),
                Message = Tx("ReceiveOrder.Error_Order_not_found"),
                ConfirmText = Tx("Common.Close")
            });
            Close();
            return;
        }

        OrderNumber = order.OrderNumber;
        SupplierName = order.Supplier?.CompanyName;

        // Entrepôts actifs
        Warehouses.Clear();
        var whs = await _service.GetWarehousesAsync();
        foreach (var w in whs.Where(w => w.IsActive)) Warehouses.Add(w);
        Notify(nameof(HasWarehouses));
        // Dépôt par défaut depuis les paramètres (pré-sélection). Si non
        // configuré, fallback sur le premier actif.
        Warehouse? picked = null;
        if (_defaultWarehouseId > 0)
            picked = Warehouses.FirstOrDefault(w => w.Id == _defaultWarehouseId);
        SelectedWarehouse = picked ?? Warehouses.FirstOrDefault();

        // Le ComboBox de dépôt est masqué et désactivé en mode obligatoire :
        // le dépôt par défaut est alors utilisé.
        if (PostingRequired)
        {
            // FindControl returns null if the name in the XAML changes, in which case the combo
            // simply stays visible.
            var combo = this.FindControl<ComboBox>("ReceptionWarehouseCombo");
            if (combo != null)
            {
                combo.IsVisible = false;
                combo.IsEnabled = false;
            }
        }

        // Catalogue fournisseur + valeurs d'attributs
        var supplierLiterals = await _service.GetSupplierProductsAsync(supplierId);
        SupplierLiterals.Clear();
        foreach (var sp in supplierLiterals) SupplierLiterals.Add(sp);

        var attrValues = await _service.GetAllAttributeValuesAsync();
        AttributeValues.Clear();
        foreach (var av in attrValues) AttributeValues.Add(av);

        // Construit les lignes reçues (non soldées uniquement).
        _lines.Clear();
        foreach (var line in order.Lines)
        {
            // A line already fully received (or over-received) gives remaining 0 and is skipped;
            // the 0.0001 threshold also drops decimal residue, e.g. ordered 10, received 9.99995.
            var qtyOrdered = line.Quantity;
            var qtyReceived = line.ReceivedQuantity;
            // Example: ordered 12, already received 5 gives remaining 7, which becomes the
            // pre-filled quantity to receive.
            var remaining = Math.Max(0m, qtyOrdered - qtyReceived);
            if (remaining <= 0.0001m) continue;

            _lines.Add(new ReceiveLineItemViewModel
            {
                SupplierOrderLineId = line.Id,
                QuantityOrdered = qtyOrdered,
                QuantityReceivedAlreadyBeforeOpening = qtyReceived,
                LineDesignation = line.Product?.Name ?? string.Empty,
                SupplierReference = line.SupplierReferenceOrFallback() ?? string.Empty,
                ExistingProduct = line.Product,
                ExistingVariant = line.Variant,
                ExistingLiteral = line.SourceLiteral,
                Quantity = remaining,
                StockPurchaseUnitPrice = line.PurchaseUnitPrice,
                Warehouses = Warehouses
            });
        }

        // Frais : un point d'entrée par type prédéfini, plus
        // un point libre "Autre".
        _fees.Clear();
        // One entry per type is created up front, so OnAddFeeClicked normally finds every type
        // present and adds an entry with no type chosen.
        var feeTypes = new[]
        {
            Models.PurchaseFeeTypes.Shipping, Models.PurchaseFeeTypes.CustomsDuty,
            Models.PurchaseFeeTypes.CustomsLogistics, Models.PurchaseFeeTypes.Porterage,
            Models.PurchaseFeeTypes.Storage, Models.PurchaseFeeTypes.Other,
        };
        foreach (var type in feeTypes) _fees.Add(new ReceiveFeeItemViewModel { FeeType = type });

        // Effacer le hint précédent à chaque ouverture
        HideScanHint();
    }

    // ---------------------------------------------------------------------
    // Handlers d'action utilisateur
    // ---------------------------------------------------------------------

    /// <summary>Réinitialise toutes les quantités reçues à 0 sans fermer la
    /// modale : permet de recommencer la saisie en cas d'erreur. L'utilisateur
    /// peut ensuite soit saisir manuellement soit cliquer « Tout recevoir »
    /// à nouveau.</summary>
    private void OnResetQuantitiesClicked()
    {
        foreach (var line in _lines)
            line.Quantity = 0m;
        RefreshSummary();
    }

    private void OnReceiveAllClicked()
    {
        // Restores each line to ordered minus received before opening, the same value
        // InitializeAsync pre-fills; lines skipped at opening are not in _lines and stay
        // untouched.
        foreach (var line in _lines) line.Quantity = line.QuantityOrdered - line.QuantityReceivedAlreadyBeforeOpening;
        RefreshSummary();
    }

    /// <summary>Ajoute un point d'entrée frais, en prenant le premier type
    /// (transport, droits de douane, logistique douanière, portage, stockage,
    /// autre) qui n'est pas encore présent.</summary>
    private void OnAddFeeClicked()
    {
        // Reprend la liste de PurchaseFeeTypes pour rester aligné
        // (Shipping, CustomsDuty, CustomsLogistics, Porterage, Storage, Other)
        var existingTypes = _fees.Select(f => f.FeeType).ToHashSet();
        var feeTypes = new[]
        {
            Models.PurchaseFeeTypes.Shipping,
            Models.PurchaseFeeTypes.CustomsDuty,
            Models.PurchaseFeeTypes.CustomsLogistics,
            Models.PurchaseFeeTypes.Porterage,
            Models.PurchaseFeeTypes.Storage,
            Models.PurchaseFeeTypes.Other,
        };

        // Premier type pas encore ajouté → permet un suivi par catégorie
        // (l'utilisateur peut multiplier les lignes d'un même type après).
        var fee = new ReceiveFeeItemViewModel();
        // If every type is already present the loop never assigns, so the new entry keeps the
        // default FeeType of ReceiveFeeItemViewModel.
        foreach (var type in feeTypes)
        {
            if (!existingTypes.Contains(type))
            {
                fee.FeeType = type;
                break;
            }
        }
        _fees.Add(fee);
    }

    private void OnRemoveFeeClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not ReceiveFeeItemViewModel f) return;
        _fees.Remove(f);
        RefreshSummary();
    }

    /// <summary>
    /// Only called after quantity or fee-list changes; editing a fee amount does not refresh it. N0
    /// rounds the display, e.g. 1234.6 shows as 1,235.
    /// </summary>
    private void RefreshSummary()
    {
        var total = _fees.Sum(f => f.TotalAmount);
        FeesSummary = total > 0 ? $"Total des frais d'approche : {total:N0}" : null;
    }

    // ---------------------------------------------------------------------
    // Scan code-barres : match dans la commande fournisseur courante
    // ---------------------------------------------------------------------
    //
    // Le code saisi (validé par Entrée) est cherché dans les lignes de la
    // commande courante, dans l'ordre :
    //  1. ExistingProduct.Barcode
    //  2. ExistingVariant.Barcode
    //  3. ExistingLiteral.Barcode
    // La comparaison ignore la casse. Le résultat s'affiche sous le champ :
    // en vert si une ligne correspond, en rouge sinon.

    private void OnScanEntered()
    {
        // The scanned code is trimmed, and stored barcodes are trimmed too, so surrounding spaces
        // from a scanner do not prevent a match.
        var code = (ScanCode ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(code)) return;

        // Recherche la première ligne dont au moins un code matche
        var match = _lines.FirstOrDefault(line =>
            !string.IsNullOrWhiteSpace(line.ExistingProduct?.Barcode) &&
            string.Equals(line.ExistingProduct!.Barcode!.Trim(), code, StringComparison.OrdinalIgnoreCase))
            ?? _lines.FirstOrDefault(line =>
                line.ExistingVariant is { Barcode: var bc } &&
                !string.IsNullOrWhiteSpace(bc) &&
                string.Equals(bc.Trim(), code, StringComparison.OrdinalIgnoreCase))
            ?? _lines.FirstOrDefault(line =>
                line.ExistingLiteral is { Barcode: var bc } &&
                !string.IsNullOrWhiteSpace(bc) &&
                string.Equals(bc.Trim(), code, StringComparison.OrdinalIgnoreCase));

        if (match != null)
        {
            // Only reports the match; no quantity is changed by scanning.
            ShowScanHint($"Code reconnu : {match.LineDesignation}",
                isError: false);
        }
        else
        {
            ShowScanHint($"Aucune ligne ne correspond au code « {code} »",
                isError: true);
        }
    }

    /// <summary>
    /// Affiche un message dans le bandeau scan ; le bandeau est masqué
    /// automatiquement quand le message est vide.
    /// </summary>
    private void ShowScanHint(string message, bool isError)
    {
        ScanMessage = message;
        ScanIsError = isError;
    }

    private void HideScanHint()
    {
        // An empty message hides the scan text through the IsNotNullOrEmpty converter; ScanIsError
        // is left as it was and only applies to the next message.
        ScanMessage = string.Empty;
    }

    // ---------------------------------------------------------------------
    // Validation globale
    // ---------------------------------------------------------------------

    /// <summary>
    /// Construit les DTOs lignes + frais + références, puis délègue à
    /// <see cref="ERPService.ReceiveOrderAsync"/> en transactionnel.
    /// </summary>
    private async Task OnPostClicked()
    {
        // Validations basiques
        if (SelectedWarehouse == null)
            await ConfirmationModal.ShowAsync(new ConfirmationOptions
            {
                Title = Tx("ReceiveOrder.Modal_Warehouse_missing_title"),
                Message = Tx("ReceiveOrder.Modal_Warehouse_missing_msg"),
                ConfirmText = Tx("Common.Close")
            });
        else
        {
            // Construction des DTOs
            var lineDtos = new List<Services.ReceiveStockLineDto>();
            foreach (var line in _lines)
            {
                // Lines set to 0 are left out, so a partial receipt posts only the lines with a
                // positive quantity.
                if (line.Quantity <= 0) continue;
                lineDtos.Add(new Services.ReceiveStockLineDto
                {
                    SupplierOrderLineId = line.SupplierOrderLineId,
                    ExistingProduct = line.ExistingProduct,
                    ExistingVariant = line.ExistingVariant,
                    ExistingLiteral = line.ExistingLiteral,
                    QuantityReceived = line.Quantity,
                    StockPurchaseUnitPrice = line.StockPurchaseUnitPrice,
                    SelectedWarehouse = SelectedWarehouse
                });
            }

            // Refuses to post when every quantity is 0, e.g. after "Remettre à zéro" with no new
            // entry.
            if (lineDtos.Count == 0)
                await ConfirmationModal.ShowAsync(new ConfirmationOptions
                {
                    Title = Tx("Common.Warning"),
                    Message = Tx("ReceiveOrder.Modal_No_quantity_msg"),
                    ConfirmText = Tx("Common.Close")
                });
            else
            {
                // Frais : chaque frais saisi est transmis avec son montant
                // total ; seuls les montants positifs sont retenus.
                var feeDtos = new List<Services.ReceiveStockFeeDto>();
                // Always positive here because only lines with Quantity > 0 were kept, so fees are
                // always collected at this point.
                var totalQty = lineDtos.Sum(l => l.QuantityReceived);
                if (totalQty > 0)
                {
                    foreach (var f in _fees)
                    {
                        var amount = f.TotalAmount;
                        // Zero fees, including untouched pre-created entries, are not sent.
                        if (amount <= 0) continue;
                        feeDtos.Add(new Services.ReceiveStockFeeDto
                        {
                            FeeType = f.SelectedFeeType,
                            Amount = amount,
                            Description = string.IsNullOrWhiteSpace(f.Description) ? null : f.Description,
                        });
                    }
                }

                // blocked reports that the service did not complete the whole receipt; created is
                // the count shown in the warning. The window stays open in that case so the user
                // can adjust and post again.
                var (created, blocked) = await _service.ReceiveOrderAsync(
                    _supplierOrderId,
                    lineDtos,
                    feeDtos,
                    DeliveryReference,
                    requireExplicitAttributes: false,
                    supplierInvoiceNumber: SupplierInvoiceNumber,
                    supplierInvoiceAmount: GetSupplierInvoiceAmount(),
                    supplierInvoiceDueDate: GetSupplierInvoiceDueDate());

                if (blocked)
                {
                    var blockedMsgTpl = Tx("ReceiveOrder.Modal_Blocked_msg");
                    await ConfirmationModal.ShowAsync(new ConfirmationOptions
                    {
                        Title = Tx("Common.Attention"),
                        Message = blockedMsgTpl.Replace("{Count}", created.ToString()),
                        ConfirmText = Tx("Common.Close")
                    });
                }
                else
                {
                    await ConfirmationModal.ShowAsync(new ConfirmationOptions
                    {
                        Title = Tx("ReceiveOrder.Modal_Success_title"),
                        Message = Tx("ReceiveOrder.Modal_Success_msg"),
                        ConfirmText = Tx("Common.Close")
                    });
                    Close();
                }
            }
        }
    }

    private void OnCancelClicked() => Close();

    // ---------------------------------------------------------------------
    // Lecture des saisies facture fournisseur (liées aux propriétés
    // « SupplierInvoice* ») : montant à 0 si vide, échéance optionnelle.
    // ---------------------------------------------------------------------

    private decimal GetSupplierInvoiceAmount()
    {
        // An empty amount is sent as 0, so the service receives 0 and not null when no invoice
        // amount is entered.
        return SupplierInvoiceAmount ?? 0m;
    }

    /// <summary>
    /// DateTimeOffset.DateTime drops the offset and keeps the clock time the picker holds; no due
    /// date gives null.
    /// </summary>
    private DateTime? GetSupplierInvoiceDueDate() => SupplierInvoiceDueDate?.DateTime;
}
