/*
 * View model for receiving a supplier purchase order into stock. The constructor loads the order,
 * the active warehouses and the fee payee choices, then builds one line item per order line, with
 * the quantity already set to what remains to receive. Scans, ReceiveAll and ResetAll change those
 * quantities, and each change refreshes the fee summary. ValidateReception checks serial numbers,
 * builds a ReceptionRequest from the lines, fees and invoice fields, and passes it to
 * PurchaseReceptionService.ReceiveAsync. RequestClose tells the view whether a reception was
 * recorded.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Catalog;
using Mon_Gestionnaire_Pro.Services.Scanning;
using Mon_Gestionnaire_Pro.Services.Stock;

namespace Mon_Gestionnaire_Pro.ViewModels;

public partial class ReceiveOrderViewModel : ViewModelBase
{
    /// <summary>
    /// Fixed at construction; used to load the order and sent as PurchaseOrderId on validation.
    /// </summary>
    private readonly int _orderId;

    /// <summary>
    /// Raised with true after a successful reception, about 500 ms after the confirmation message,
    /// and with false by Cancel.
    /// </summary>
    public event Action<bool>? RequestClose;

    [ObservableProperty]
    private string _orderNumber = string.Empty;

    [ObservableProperty]
    private string _supplierName = string.Empty;

    [ObservableProperty]
    private string _orderDateDisplay = string.Empty;

    [ObservableProperty]
    private string _notes = string.Empty;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    public ObservableCollection<ReceiveLineItemViewModel> Lines { get; } = new();

    [ObservableProperty] private string _scanInput = string.Empty;
    [ObservableProperty] private string _scanMessage = string.Empty;
    [ObservableProperty] private bool _scanIsError;

    public ObservableCollection<Warehouse> Warehouses { get; } = new();

    [ObservableProperty]
    private Warehouse? _selectedWarehouse;

    [ObservableProperty]
    private string _numeroFactureFournisseur = string.Empty;

    [ObservableProperty]
    private decimal? _montantFactureFournisseur;

    /// <summary>
    /// The value set here is replaced in LoadOrder by a due date computed from the supplier's
    /// payment conditions.
    /// </summary>
    [ObservableProperty]
    private DateTimeOffset? _dateEcheance = DateTimeOffset.Now;

    [ObservableProperty]
    private string _conditionsPaiementDisplay = string.Empty;

    /// <summary>
    /// Guards against a second validation while one is running; every exit path of
    /// ValidateReception clears it.
    /// </summary>
    private bool _isValidating;

    public ReceiveOrderViewModel(int orderId)
    {
        _orderId = orderId;
        // Loading runs synchronously, so the database is queried during construction.
        LoadOrder();
    }

    /// <summary>
    /// Computed from the collection, so LoadWarehouses raises its change notification by hand after
    /// refilling it.
    /// </summary>
    public bool HasSeveralWarehouses => Warehouses.Count > 1;

    private void LoadWarehouses(AppDbContext db)
    {
        Warehouses.Clear();
        // Blocks on the call and ignores its result before the active warehouses are read.
        WarehouseService.PrincipalAsync(db).GetAwaiter().GetResult();
        // Principal warehouses sort first, then by name, so the first entry is a principal one
        // when any is active.
        foreach (var warehouse in db.Warehouses.AsNoTracking()
                     .Where(w => w.Actif).OrderByDescending(w => w.EstPrincipal).ThenBy(w => w.Nom).ToList())
        {
            Warehouses.Add(warehouse);
        }
        var station = WarehouseContext.StationWarehouseId;
        // A station warehouse id takes priority; without one, the principal is chosen. If the
        // station id is not among the active warehouses, the first entry is used, and the
        // selection is null when none are active.
        SelectedWarehouse = Warehouses.FirstOrDefault(w => station.HasValue ? w.Id == station.Value : w.EstPrincipal)
                            ?? Warehouses.FirstOrDefault();
        OnPropertyChanged(nameof(HasSeveralWarehouses));
    }

    private void LoadOrder()
    {
        using var db = new AppDbContext();
        LoadWarehouses(db);
        var order = db.PurchaseOrders
            .Include(o => o.Supplier)
            .Include(o => o.Lines)
            .ThenInclude(purchaseLine => purchaseLine.Product)
            .FirstOrDefault(o => o.Id == _orderId);
        // For an unknown id, the fields and Lines stay empty and _feePayees keeps its empty list.
        if (order == null) return;

        OrderNumber = !string.IsNullOrEmpty(order.Numero) ? order.Numero : order.NumeroCommande;
        SupplierName = order.EffectiveSupplierName;
        OrderDateDisplay = order.DateCommande.ToString("dd/MM/yyyy HH:mm");
        // A missing supplier or missing conditions falls back to "Comptant" for both the display
        // and the due date.
        var conditions = order.Supplier?.ConditionsPaiement ?? "Comptant";
        ConditionsPaiementDisplay = "Conditions du fournisseur : " + conditions;
        DateEcheance = new DateTimeOffset(SupplierDebtService.ComputeDueDate(DateTime.Now, conditions));
        // The first payee option has a null SupplierId and is labelled as the order's own
        // supplier. Because it comes first, AddFee picks it by default.
        _feePayees = new List<FeePayeeOption>
        {
            new()
            {
                SupplierId = null,
                Label = $"{order.EffectiveSupplierName} (sur sa facture)"
            }
        };
        // The order's supplier is left out of the list because the first option already stands for
        // it.
        _feePayees.AddRange(db.Suppliers.AsNoTracking()
            .Where(s => s.Id != order.SupplierId)
            .OrderBy(s => s.Name)
            .Select(s => new { s.Id, s.Name })
            .ToList()
            .Select(s => new FeePayeeOption { SupplierId = s.Id, Label = s.Name }));

        Lines.Clear();
        foreach (var line in order.Lines)
        {
            // Uses the included product, or looks it up by id; it can still be null, and then
            // tracking defaults to false and decimals to 0.
            var receptionne = line.Product ?? db.Products.Find(line.ProductId);
            // Clamped at zero: if 10 were ordered and 12 received, the remaining quantity is 0,
            // not -2.
            var restant = Math.Max(0, line.QuantiteCommandee - line.QuantiteRecue);
            var item = new ReceiveLineItemViewModel
            {
                LineId = line.Id,
                ProductId = line.ProductId,
                ProductName = line.EffectiveProductName,
                Reference = line.EffectiveReference,
                TracksSerialNumbers = receptionne?.TracksSerialNumbers ?? false,
                TracksLots = receptionne?.TracksLots ?? false,
                VariantId = line.VariantId,
                QuantiteCommandee = line.QuantiteCommandee,
                QuantiteDejaRecue = line.QuantiteRecue,
                ResteARecevoir = restant,
                QuantityDecimals = receptionne?.QuantityDecimals ?? 0,
                CoutUnitaireHT = line.CoutUnitaireHT,
                QuantiteRecueMaintenant = restant
            };
            // Every change to the quantity received now, whether typed, scanned or set by
            // ReceiveAll and ResetAll, recomputes the fee summary.
            item.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(ReceiveLineItemViewModel.QuantiteRecueMaintenant))
                {
                    UpdateFeesSummary();
                }
            };
            Lines.Add(item);
        }
    }

    [RelayCommand]
    public void ReceiveAll()
    {
        foreach (var line in Lines)
        {
            line.QuantiteRecueMaintenant = line.ResteARecevoir;
        }
    }

    [RelayCommand]
    public void ResetAll()
    {
        foreach (var line in Lines)
        {
            line.QuantiteRecueMaintenant = 0;
            // Clears serial numbers but leaves any picked lots in place.
            line.SerialNumbersInput = string.Empty;
        }
    }

    [RelayCommand]
    public async Task ValidateReception()
    {
        if (_isValidating) return;
        _isValidating = true;

        ErrorMessage = string.Empty;

        // Lines at zero are left out entirely, so serials typed on them are neither checked nor
        // sent.
        var lignes = Lines
            .Where(l => l.QuantiteRecueMaintenant > 0)
            .ToList();

        foreach (var ligne in lignes)
        {
            // Entries are split on line breaks, trimmed, and empty ones dropped. The comparison is
            // case-sensitive and stays within one line: "A1", "A1 " and "a1" report only A1 as a
            // duplicate.
            var doublons = ligne.SerialNumbersInput
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(text => text.Trim())
                .Where(value => !string.IsNullOrEmpty(value))
                .GroupBy(result => result)
                .Where(g => g.Count() > 1)
                .Select(g => g.Key)
                .ToList();
            if (doublons.Count > 0)
            {
                ErrorMessage = $"« {ligne.ProductName} » : numéro(s) de série en double : {string.Join(", ", doublons)}.";
                _isValidating = false;
                return;
            }
        }

        // Serials are parsed the same way as the duplicate check. Lots are sent only for
        // lot-tracked products, and an empty list otherwise.
        var inputs = lignes
            .Select(l => new ReceptionLineInput
            {
                PurchaseLineId = l.LineId,
                Quantite = l.QuantiteRecueMaintenant,
                SerialNumbers = l.SerialNumbersInput
                    .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(text => text.Trim())
                    .Where(value => !string.IsNullOrEmpty(value))
                    .ToList(),
                Lots = l.TracksLots ? l.Lots : new List<LotPick>()
            })
            .ToList();

        try
        {
            var numeroFacture = string.IsNullOrWhiteSpace(NumeroFactureFournisseur) ? null : NumeroFactureFournisseur.Trim();
            using var db = new AppDbContext();
            // Having no user throws inside the try, so it appears as ErrorMessage like any other
            // failure.
            var operateur = CurrentSession.CurrentUser
                ?? throw new InvalidOperationException("Aucun utilisateur connecté.");
            // A fee with both amounts at zero is dropped. A missing nature becomes "Autre", and a
            // missing payee gives a null SupplierId, the same value as the order's-supplier
            // option.
            var feeInputs = Fees
                .Where(f => f.MontantHT != 0m || f.MontantTVA != 0m)
                .Select(f => new ReceptionFeeInput
                {
                    Nature = f.Nature?.Code ?? "Autre",
                    SupplierId = f.Payee?.SupplierId,
                    NumeroPiece = f.NumeroPiece,
                    MontantHT = f.MontantHT,
                    MontantTVA = f.MontantTVA
                })
                .ToList();
            // DateEcheance?.Date keeps only the calendar date, without the time or offset.
            var reception = await PurchaseReceptionService.ReceiveAsync(new ReceptionRequest
            {
                PurchaseOrderId = _orderId,
                Warehouse = SelectedWarehouse,
                Notes = string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim(),
                Lines = inputs,
                Fees = feeInputs,
                NumeroFactureFournisseur = numeroFacture,
                MontantFactureFournisseur = MontantFactureFournisseur,
                DateEcheance = DateEcheance?.Date
            }, operateur, db);

            var k = AppConfig.Currency;

            // The confirmation goes into ScanMessage, and the short delay leaves it visible before
            // the view is asked to close.
            ScanMessage = $"Réception enregistrée ! Un bon de réception ({OrderNumber}) et une dette fournisseur de {AppConfig.FormatNumber(reception.TotalTTC)} {k} ont été créés.";
            await Task.Delay(500);
            RequestClose?.Invoke(true);
        }
        catch (Exception ex)
        {
            // On failure the view stays open with the exception message, and the line inputs
            // remain unchanged for a retry.
            ErrorMessage = ex.Message;
        }
        finally
        {
            _isValidating = false;
        }
    }

    [RelayCommand]
    public void Cancel()
    {
        RequestClose?.Invoke(false);
    }

    // Frais d'approche à la réception : au prorata de la valeur des lignes reçues.
    public ObservableCollection<ReceiveFeeItemViewModel> Fees { get; } = new();

    /// <summary>
    /// Built once from ReceptionFeeNature.All; AddFee reads index 0, so that list needs at least
    /// one entry.
    /// </summary>
    private List<FeeNatureOption> _feeNatures = ReceptionFeeNature.All.Select(n => new FeeNatureOption { Code = n }).ToList();
    /// <summary>
    /// Replaced in LoadOrder; all fee items share the same option lists.
    /// </summary>
    private List<FeePayeeOption> _feePayees = new();

    [ObservableProperty]
    private string _feesSummary = string.Empty;

    [RelayCommand]
    private void AddFee()
    {
        Fees.Add(new ReceiveFeeItemViewModel
        {
            Natures = _feeNatures,
            Payees = _feePayees,
            // Défauts sur le premier élément de chaque liste : évite le texte « type libre »
            // (ExposedText) de la ComboBox quand l'utilisateur n'a pas explicitement choisi.
            Nature = _feeNatures[0],
            Payee = _feePayees.FirstOrDefault(),
            Changed = UpdateFeesSummary
        });
        UpdateFeesSummary();
    }

    [RelayCommand]
    private void RemoveFee(ReceiveFeeItemViewModel fee)
    {
        if (fee == null) return;
        Fees.Remove(fee);
        UpdateFeesSummary();
    }

    public void UpdateFeesSummary()
    {
        // Each amount excluding tax is rounded to a whole number with banker's rounding before
        // summing, so 10.5 becomes 10 and 11.5 becomes 12. VAT is not part of the allocation.
        var totalFraisHt = Fees.Sum(f => Math.Round(f.MontantHT));
        var lignes = Lines.Where(l => l.QuantiteRecueMaintenant > 0).ToList();
        // No summary is shown when the fee total is not positive or when no line has a quantity
        // received now.
        if (totalFraisHt <= 0 || lignes.Count == 0)
        {
            FeesSummary = string.Empty;
            return;
        }
        // The shares are read back by position, so parts[i] belongs to lignes[i].
        var parts = PurchaseReceptionService.AllocateFees(
            totalFraisHt, lignes.Select(l => (l.QuantiteRecueMaintenant, l.CoutUnitaireHT)).ToList());
        // Unit cost plus the line's share divided by its quantity, rounded to 2 places: a cost of
        // 5.00, a quantity of 4 and a share of 2.00 give 5.50. The filter above ensures the
        // quantity is never zero.
        var detail = lignes.Select((l, i) =>
            $"{l.ProductName} : {AppConfig.FormatAmount(l.CoutUnitaireHT)} → {AppConfig.FormatAmount(Math.Round(l.CoutUnitaireHT + parts[i] / l.QuantiteRecueMaintenant, 2))} par unité");
        FeesSummary = "Frais d'approche : " + AppConfig.FormatAmount(totalFraisHt)
                      + " HT, répartis au prorata de la valeur des lignes reçues. Coût d'entrée en stock :"
                      + Environment.NewLine
                      + string.Join(Environment.NewLine, detail);
    }

    [RelayCommand]
    private async Task ScanAsync()
    {
        var raw = ScanInput;
        // Blank input is ignored; any other input is cleared after resolving, whether or not the
        // scan matched.
        if (string.IsNullOrWhiteSpace(raw)) return;

        await using var db = new AppDbContext();
        var match = await ScanCodeService.ResolveAsync(db, raw, false);
        (ScanIsError, ScanMessage) = ApplyScan(Lines, match);
        ScanInput = string.Empty;
    }

    /// Applique un scan à la liste reçue : +1 (ou +quantité du GS1) sur l'article, numéro de série
    /// ou lot ajouté.
    public static (bool IsError, string Message) ApplyScan(IList<ReceiveLineItemViewModel> lines, ScanMatch match)
    {
        // Static and free of side effects on error paths: every rejection returns before any line
        // is modified.
        if (!match.Found)
        {
            return (true, $"Code « {match.MatchedCode} » inconnu : aucun article ne porte ce code-barres ou cette référence.");
        }

        var product = match.Product!;
        // First tries a line of the product whose variant matches, or any of its lines if the scan
        // carries no variant or the product has no variants. If the scanned variant is not on the
        // order, it falls back to the first line of that product.
        var item = lines.FirstOrDefault(l => l.ProductId == product.Id && (match.Variant == null || (!product.HasVariants || l.VariantId == match.Variant.Id)))
                   ?? lines.FirstOrDefault(l => l.ProductId == product.Id);
        if (item == null)
        {
            return (true, $"« {product.Name} » ne fait pas partie de cette commande.");
        }

        // A positive GS1 quantity is used; otherwise each scan counts as 1.
        var qty = match.Gs1?.Quantity is > 0 ? match.Gs1.Quantity!.Value : 1m;
        // Rejects going over what remains: with 5 remaining, 4 already scanned and a GS1 quantity
        // of 2, 6 > 5, so nothing changes.
        if (item.QuantiteRecueMaintenant + qty > item.ResteARecevoir)
        {
            return (true, $"« {item.ProductName} » : reste à recevoir {Qty.Format(item.ResteARecevoir)}, déjà {Qty.Format(item.QuantiteRecueMaintenant)} scanné(s).");
        }
        // The setter raises PropertyChanged, so the fee summary updates through the handler wired
        // in LoadOrder.
        item.QuantiteRecueMaintenant += qty;

        var extra = new List<string>();
        if (item.TracksLots)
        {
            var lot = match.Gs1?.Lot;
            if (lot != null)
            {
                // Lot numbers match case-insensitively. The entry is replaced with a copy at the
                // same index, carrying the added quantity.
                var existing = item.Lots.FirstOrDefault(l => string.Equals(l.Numero, lot, StringComparison.OrdinalIgnoreCase));
                var exp = match.Gs1!.Expiry;
                if (existing != null)
                {
                    // Même lot qui repasse sous le scanner : on grossit la quantité, sans
                    // compter le code une deuxième fois.
                    item.Lots[item.Lots.IndexOf(existing)] = existing with { Quantity = existing.Quantity + qty };
                }
                else
                {
                    item.Lots.Add(new LotPick(LotId: null, Numero: lot, DateExpiration: exp, Quantity: qty));
                }
                // The lot list was changed in place, so the view is notified explicitly.
                item.NotifyLots();
                extra.Add("lot " + lot + (exp != null ? $", péremption {exp:dd/MM/yyyy}" : ""));
            }
        }
        if (item.TracksSerialNumbers)
        {
            var serial = match.Gs1?.Serial;
            if (serial != null)
            {
                // Each serial is appended on a new line after trimming trailing whitespace.
                // Duplicates are not checked here; ValidateReception rejects them.
                item.SerialNumbersInput = string.IsNullOrWhiteSpace(item.SerialNumbersInput)
                    ? serial
                    : item.SerialNumbersInput.TrimEnd() + Environment.NewLine + serial;
                extra.Add("n° de série " + serial);
            }
        }

        var detail = $"{item.ProductName} : {Qty.Format(item.QuantiteRecueMaintenant)} / {Qty.Format(item.ResteARecevoir)}"
                     + (extra.Count > 0 ? " — " + string.Join(", ", extra) : string.Empty)
                     + (match.CorrectedFromAzerty ? " (code corrigé : douchette en QWERTY sur clavier AZERTY)" : string.Empty);
        return (false, detail);
    }

    [RelayCommand]
    private async Task EditLotsAsync(ReceiveLineItemViewModel? line)
    {
        // Does nothing when the view has not set the dialog delegate; a null result means the
        // dialog was dismissed, and the existing lots are kept.
        if (line == null || AskLotsAsync == null) return;
        var picked = await AskLotsAsync(line);
        if (picked == null) return;
        line.Lots = picked;
        line.NotifyLots();
    }

    /// <summary>
    /// Set by the view to open a lot picker for a line; it returns the chosen lots, or null when
    /// cancelled.
    /// </summary>
    public Func<ReceiveLineItemViewModel, Task<List<LotPick>?>>? AskLotsAsync { get; set; }
}
