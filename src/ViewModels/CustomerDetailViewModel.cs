/*
 * Builds the customer detail screen. It reloads the customer from a new AppDbContext, then fills
 * three tab collections: sales plus opening-balance rows, payments, and sold products with
 * warranty dates. While walking the sales it also derives the purchase total, balance due, credit,
 * overdue amount and oldest delay. The totals are written onto the reloaded customer before it is
 * assigned to Customer, so bindings show the new figures. The commands mostly hand off to
 * delegates set by the host; the statement command first turns the chosen period index into a date
 * range. LoadCustomerData is public and clears each collection before refilling, so it can be
 * re-run to refresh.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Reports;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace Mon_Gestionnaire_Pro.ViewModels;

public partial class CustomerDetailViewModel : ViewModelBase
{
    [ObservableProperty]
    private Customer _customer;

    /// <summary>
    /// Fallback target for OpenSaleDetail when the command is invoked without a parameter.
    /// </summary>
    [ObservableProperty]
    private CustomerSaleTabItem _selectedSale;

    /// <summary>
    /// Overpayment total: for each sale that is neither cancelled nor draft, paid minus net
    /// invoice, counted only above 1.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCustomerCredit))]
    [NotifyPropertyChangedFor(nameof(FormattedCustomerCredit))]
    private decimal _customerCredit;

    // C4 (5.2) : montant du RESTE AU-DELÀ de l'échéance (et jours du retard le plus ancien)
    // — alimente le badge d'alerte de la fiche client.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasOverdue))]
    [NotifyPropertyChangedFor(nameof(FormattedOverdue))]
    private decimal _overdueAmount;

    /// <summary>
    /// Raises FormattedOverdue on its own, so the "(N j)" part refreshes even when the amount is
    /// unchanged.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FormattedOverdue))]
    private int _overdueMaxDays;

    // Période du relevé PDF (index 0..4, voir StatementPeriodBounds).
    [ObservableProperty]
    private int _statementPeriodIndex;

    public bool HasCustomerCredit => CustomerCredit > 0;
    public bool HasOverdue => OverdueAmount > 0;
    /// <summary>
    /// For example, 1200 overdue with an oldest delay of 45 days gives the amount as
    /// AppConfig.FormatAmount renders it, followed by "(45 j)".
    /// </summary>
    public string FormattedOverdue => $"{AppConfig.FormatAmount(OverdueAmount)} ({OverdueMaxDays} j)";
    public string FormattedCustomerCredit => AppConfig.FormatAmount(CustomerCredit);

    /// <summary>
    /// Host-supplied callbacks; while one is null, its command does nothing.
    /// </summary>
    public Action<Customer>? RequestCashPaymentAction { get; set; }

    // Relevé PDF client ; reçoit la plage (Du, Au) du choix de période.
    public Func<Customer, DateTime?, DateTime?, Task>? ExportStatementPdfAsync { get; set; }

    /// <summary>Période du relevé : index → plage (null = non borné). 0 Tout, 1 ce mois, 2 3 mois
    /// glissants, 3 cette année, 4 12 mois glissants.</summary>
    public static (DateTime? Du, DateTime? Au) StatementPeriodBounds(int index, DateTime today)
    {
        // Time of day is dropped, so both bounds are midnight dates. If today is the 15th, index 2
        // runs from the 16th three months back to today, and index 4 from the 16th twelve months
        // back. Index 0, or any value outside 1..4, gives (null, null).
        var d = today.Date;
        return index switch
        {
            1 => (new DateTime(d.Year, d.Month, 1), d),
            2 => (d.AddMonths(-3).AddDays(1), d),
            3 => (new DateTime(d.Year, 1, 1), d),
            4 => (d.AddMonths(-12).AddDays(1), d),
            _ => (null, null),
        };
    }
    public Action<Customer>? RequestNewSaleAction { get; set; }
    public Action<int>? OpenSaleDetailAction { get; set; }
    public Action? RequestCloseAction { get; set; }
    public Action<Customer>? RequestReportAction { get; set; }
    public bool CanViewReports => ReportCatalog.Get("V3").IsAllowed(CurrentSession.CurrentUser);
    /// <summary>
    /// With no current user, the right defaults to true, but a positive SoldeDu is still required.
    /// This is why LoadCustomerData re-raises this property.
    /// </summary>
    public bool CanEncaisser => (CurrentSession.CurrentUser?.CanEncaisserReglements ?? true) && Customer.SoldeDu > 0;
    /// <summary>
    /// Same rule: with no current user the sale right defaults to true.
    /// </summary>
    public bool CanMakeSale => CurrentSession.CurrentUser?.CanCreateSales ?? true;
    public ObservableCollection<CustomerSaleTabItem> Sales { get; } = new();
    public ObservableCollection<CustomerPaymentTabItem> Payments { get; } = new();
    public ObservableCollection<CustomerProductWarrantyTabItem> ProductsAndWarranties { get; } = new();

    /// <summary>
    /// The field is set directly because LoadCustomerData reads Customer.Id, so the database is
    /// queried during construction.
    /// </summary>
    public CustomerDetailViewModel(Customer customer)
    {
        _customer = customer;
        LoadCustomerData();
    }

    public void LoadCustomerData()
    {
        // The context lives only for this call; every query is materialised with ToList before it
        // is disposed. If Find returns null, the passed-in customer receives the totals.
        using var context = new AppDbContext();
        
        // Fetch fresh customer data / balance
        var dbCustomer = context.Customers.Find(Customer.Id) ?? Customer;

        // 1. Ventes
        var sales = context.Sales
            .AsNoTracking()
            .Include(s => s.Payments)
            .Include(s => s.CreditNotes)
                .ThenInclude(cn => cn.Refunds)
            .Where(s => s.CustomerId == Customer.Id)
            .OrderByDescending(s => s.DateVente)
            .ToList();

        // Clearing first keeps reloads from duplicating rows.
        Sales.Clear();

        decimal totalAchats = 0;
        decimal soldeDu = 0;
        decimal customerCredit = 0;
        decimal overdueAmount = 0;
        int overdueMaxDays = 0;

        foreach (var sale in sales)
        {
            // Payé et reste effectifs calculés par CustomerPaymentService.
            var (_, paid, due) = CustomerPaymentService.ComputeEffectiveRemaining(sale);

            // Cancelled and draft sales add nothing to purchases, balance or credit, yet they are
            // still listed in the tab below.
            if (sale.Statut != "Annulée" && sale.Statut != "Brouillon")
            {
                totalAchats += sale.NetFactureTTC;
                soldeDu += due;

                // Example: an invoice of 100 with 101.5 paid gives net 1.5, which is counted; with
                // 100.8 paid, the 0.8 is ignored.
                var net = paid - sale.NetFactureTTC;
                if (net > 1m)
                    customerCredit += net;
            }
            // Retard vs l'échéance effective de la vente.
            var dueDate = CustomerDueDateService.EffectiveDueDate(sale);
            // Only a remaining amount above 0.5 on a valid sale can be late. A due date 10 days
            // past gives 10, while a future due date gives a negative Days value, clamped to 0.
            // The whole remaining amount of a late sale goes into overdueAmount.
            var daysLate = due > 0.5m && sale.Statut != "Annulée" && sale.Statut != "Brouillon"
                ? Math.Max(0, (DateTime.Today - dueDate).Days) : 0;
            if (daysLate > 0)
            {
                overdueAmount += due;
                overdueMaxDays = Math.Max(overdueMaxDays, daysLate);
            }

            // Every loaded sale gets a row, whatever its status.
            Sales.Add(new CustomerSaleTabItem
            {
                SaleId = sale.Id,
                Numero = sale.NumeroDisplay,
                DateVente = sale.DateVente,
                TotalTTC = sale.NetFactureTTC,
                MontantPaye = paid,
                ResteAPayer = due,
                Statut = sale.Statut,
                DateEcheance = dueDate,
                JoursRetard = daysLate
            });
        }

        // Lignes « à-nouveau » (OpeningBalanceService) — dues au solde client.
        var openingReceivables = Mon_Gestionnaire_Pro.Services.Commissioning.OpeningBalanceService
            .GetReceivables(context, Customer.Id, false);
        // Opening-balance receivables add to the balance due only, not to purchases, credit or
        // overdue. Their SaleId of 0 makes OpenSaleDetail ignore them, and their status is derived
        // from Reste alone.
        foreach (var obl in openingReceivables)
        {
            soldeDu += obl.Reste;
            Sales.Add(new CustomerSaleTabItem
            {
                SaleId = 0,
                Numero = obl.Numero,
                DateVente = obl.DatePiece,
                TotalTTC = obl.Montant,
                MontantPaye = obl.Paye,
                ResteAPayer = obl.Reste,
                Statut = obl.Reste <= 0 ? "Payée" : "Partiellement payée",
            });
        }

        // The totals are written onto the fresh customer after both loops so SoldeDu includes
        // opening balances, and only then is it shown, so a reload shows the new figures;
        // CanEncaisser is then re-raised because it reads SoldeDu, which this view model does not
        // observe.
        dbCustomer.TotalAchats = totalAchats;
        dbCustomer.SoldeDu = soldeDu;
        Customer = dbCustomer;
        CustomerCredit = customerCredit;
        OverdueAmount = overdueAmount;
        OverdueMaxDays = overdueMaxDays;
        OnPropertyChanged(nameof(CanEncaisser));

        // 2. Paiements
        var payments = context.Payments
            .AsNoTracking()
            .Include(p => p.Sale)
            .Include(p => p.OpeningBalanceItem)
            .Where(p => (p.Sale != null && p.Sale.CustomerId == Customer.Id)
                        || (p.OpeningBalanceItem != null && p.OpeningBalanceItem.Type == "Client"
                            && p.OpeningBalanceItem.TiersId == Customer.Id))
            .OrderByDescending(p => p.Date)
            .ToList();

        // Payments belong to this customer either through one of their sales or through a "Client"
        // opening-balance item with their id. The label uses the sale number, then the
        // opening-balance reference, then an em dash.
        Payments.Clear();
        foreach (var payment in payments)
        {
            Payments.Add(new CustomerPaymentTabItem
            {
                PaymentId = payment.Id,
                Date = payment.Date,
                Mode = payment.Mode,
                Reference = payment.Reference,
                Montant = payment.Montant,
                SaleNumero = payment.Sale?.NumeroDisplay
                    ?? (payment.OpeningBalanceItem is { } obi ? $"Ouverture — {obi.ReferenceDisplay}" : "—")
            });
        }

        // 3. Produits vendus & Garanties
        // A4 : SerialNumberId → n° avoir — un produit retourné avant sa garantie ne doit pas sembler encore sous garantie.
        var returnedBySerial = context.CreditNoteLines
            .AsNoTracking()
            .Include(cnl => cnl.CreditNote)
            .Where(cnl => cnl.CreditNote != null && cnl.CreditNote.CustomerId == Customer.Id && cnl.SerialNumberId != null)
            .ToList()
            .GroupBy(cnl => cnl.SerialNumberId!.Value)
            .ToDictionary(g => g.Key, g => g.First().CreditNote?.Numero ?? "AV");

        // Only lines of sales that are neither cancelled nor draft are shown, newest sale first.
        var saleLines = context.SaleLines
            .AsNoTracking()
            .Include(saleLine => saleLine.Sale)
            .Include(saleLine => saleLine.SerialNumber)
            .Include(saleLine => saleLine.Product)
            .Where(saleLine => saleLine.Sale != null
                               && saleLine.Sale.CustomerId == Customer.Id
                               && saleLine.Sale.Statut != "Annulée"
                               && saleLine.Sale.Statut != "Brouillon")
            .OrderByDescending(saleLine => saleLine.Sale.DateVente)
            .ToList();

        ProductsAndWarranties.Clear();
        foreach (var saleLine in saleLines)
        {
            var saleDate = saleLine.Sale?.DateVente ?? DateTime.Now;
            DateTime? endDate = null;
            // A duration of 0 or less leaves the end date null. AddMonths clamps the day, so a
            // sale on the 31st with one month of warranty ends on the last day of the next month.
            if (saleLine.DureeGarantieMois > 0)
                endDate = saleDate.AddMonths(saleLine.DureeGarantieMois);

            // The lookup built above groups credit-note lines by serial and keeps the first credit
            // note's number, or "AV" when it has none. A returned serial therefore shows that
            // number instead of looking still covered.
            string? ri = null;
            if (saleLine.SerialNumberId.HasValue
                && returnedBySerial.TryGetValue(saleLine.SerialNumberId.Value, out var rc))
                ri = rc;

            ProductsAndWarranties.Add(new CustomerProductWarrantyTabItem
            {
                ProductName = saleLine.EffectiveProductName,
                Reference = saleLine.EffectiveReference,
                SerialNumero = saleLine.SerialNumber?.Numero ?? "—",
                DateAchat = saleDate,
                DureeGarantieMois = saleLine.DureeGarantieMois,
                DateFinGarantie = endDate,
                ReturnCreditNoteNumero = ri
            });
        }
    }

    /// <summary>
    /// The generated commands (CashPaymentCommand and the others) simply forward to the host
    /// callbacks.
    /// </summary>
    [RelayCommand]
    private void CashPayment()
    {
        RequestCashPaymentAction?.Invoke(Customer);
    }

    // Génère le relevé PDF du client pour la période choisie.
    [RelayCommand]
    private async Task ExportStatementPdf()
    {
        // The period is resolved against today's date at the moment of the click, not when the
        // view was opened.
        if (ExportStatementPdfAsync is not null)
        {
            var (from, to) = StatementPeriodBounds(StatementPeriodIndex, DateTime.Today);
            await ExportStatementPdfAsync(Customer, from, to);
        }
    }

    [RelayCommand]
    private void NewSale()
    {
        RequestNewSaleAction?.Invoke(Customer);
    }

    [RelayCommand]
    private void OpenReports()
    {
        // The detail view is asked to close before the report view is requested for the same
        // customer.
        RequestCloseAction?.Invoke();
        RequestReportAction?.Invoke(Customer);
    }

    [RelayCommand]
    private void OpenSaleDetail(CustomerSaleTabItem item)
    {
        // A null parameter falls back to the selected row. Rows with SaleId 0, which are opening
        // balances, are never opened.
        var target = item ?? SelectedSale;
        if (target != null && target.SaleId > 0)
        {
            OpenSaleDetailAction?.Invoke(target.SaleId);
        }
    }

    [RelayCommand]
    private void Close()
    {
        // Closing is entirely up to the host callback.
        RequestCloseAction?.Invoke();
    }
}
