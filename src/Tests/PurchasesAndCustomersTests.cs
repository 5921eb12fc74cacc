/*
 * Drives purchasing, supplier debt and returns, customer receivables, expenses and miscellaneous
 * operations through the view models and services the windows use. It then checks stock, average
 * cost, balances and journal entries in the shared test database. Each test first calls SignIn,
 * which ensures an administrator and fiscal years covering today and two months back. Each test
 * then builds its own supplier, product and customer with GUID tags so tests can share the
 * database. OrderAsync saves a one-line order, ReceiveAllAsync receives all of it, and
 * AssertLedgerMatchesDebtsAsync checks the supplier account against the debts. Amounts use 18 %
 * VAT, so 10 000 HT is 11 800 TTC.
 */
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Distribution;
using Mon_Gestionnaire_Pro.Services.MiscOperations;
using Mon_Gestionnaire_Pro.ViewModels;
using Xunit;

namespace Mon_Gestionnaire_Pro.Tests;

/// <summary>
/// Purchases, suppliers, customer payments, expenses and miscellaneous operations (issue 10, J49–J58),
/// through the services and view models the windows call, on the program's own database.
/// </summary>
[Collection("Global")]
public class PurchasesAndCustomersTests
{
    // ── J51: purchase order, its PDF, cancellation ────────────────────────────────────────────

    [Fact]
    public async Task Order_prints_and_once_cancelled_can_no_longer_be_received()
    {
        var user = SignIn();
        // A purchase unit factor of 12 gives the product a Carton purchase unit holding 12 units.
        var (supplier, product) = await NewSupplierAndProductAsync(stock: 0, cost: 0m, purchaseUnitFactor: 12);

        // The order window takes 2 cartons of 12 at 12 000 HT each: 24 units at 1 000 HT.
        var form = new NewPurchaseOrderViewModel();
        form.SelectedSupplier = form.Suppliers.Single(s => s.Id == supplier.Id);
        form.ProductSearchText = product.Reference;
        // Typing the reference into the search box selects the matching product.
        Assert.Equal(product.Id, form.SelectedProduct!.Id);
        form.QuantityToAdd = 2;
        form.UnitCostToAdd = 12000m;
        // The line is built from the quantity and cost fields, and ValidateAsync then saves the
        // order with an empty ErrorMessage on success.
        form.AddLine();
        await form.ValidateAsync();
        Assert.Equal(string.Empty, form.ErrorMessage);
        PurchaseOrder order;
        await using (var db = TestEnvironment.Db())
            order = await db.PurchaseOrders.Include(o => o.Lines).SingleAsync(o => o.SupplierId == supplier.Id);
        // 2 cartons × 12 = 24 units, and 12 000 / 12 = 1 000 per unit. That makes 24 000 HT, which
        // with 18 % VAT gives 28 320 TTC.
        Assert.Equal((24m, 1000m, 28320m), (order.Lines.Single().QuantiteCommandee, order.Lines.Single().CoutUnitaireHT, order.TotalTTC));
        var pdf = Path.Combine(TestEnvironment.DataDirectory, $"bc_{order.Id}.pdf");
        PdfExportService.GeneratePurchaseOrderPdf(order, pdf);
        // A PDF file begins with the %PDF marker, read back as its first four characters.
        Assert.StartsWith("%PDF", File.ReadAllText(pdf)[..4]);

        // The cancel prompt delegate returns a reason directly, so no dialog opens and the order
        // is cancelled with that reason.
        var purchases = new PurchasesViewModel { PromptCancelOrderAsync = _ => Task.FromResult<string?>("Erreur de saisie") };
        await purchases.CancelOrderAsync(order);
        await using (var db = TestEnvironment.Db())
            Assert.Equal("Annulée", (await db.PurchaseOrders.AsNoTracking().SingleAsync(o => o.Id == order.Id)).Statut);

        // The reception window opened on the cancelled order refuses validation with a message
        // rather than an exception.
        var vm = new ReceiveOrderViewModel(order.Id);
        await vm.ValidateReception();
        Assert.Contains("ne peut plus être réceptionnée", vm.ErrorMessage);
    }

    // ── J52: partial then full reception ────────────────────────────────────────────────────────

    [Fact]
    public async Task Order_received_in_part_then_in_full_raises_stock_average_cost_and_debt()
    {
        var user = SignIn();
        var (supplier, product) = await NewSupplierAndProductAsync(stock: 10, cost: 5000m);
        // 10 units are ordered at 8 000 HT while the product already holds 10 at a cost of 5 000.
        var order = await OrderAsync(supplier, product, 10, 8000m, user);
        Assert.Equal("En cours", order.Statut);

        // Partial reception through the window's view model: 4 of 10.
        var vm = new ReceiveOrderViewModel(order.Id);
        // Only 4 of the 10 ordered are entered as received now.
        vm.Lines.Single().QuantiteRecueMaintenant = 4;
        await vm.ValidateReception();
        Assert.Equal(string.Empty, vm.ErrorMessage);

        await using (var db = TestEnvironment.Db())
        {
            var p = await db.Products.AsNoTracking().SingleAsync(x => x.Id == product.Id);
            Assert.Equal(14m, p.Quantity);
            // Weighted average cost: (10 × 5 000 + 4 × 8 000) / 14 = 82 000 / 14, rounded to 2
            // decimals as 5 857.14.
            Assert.Equal(Math.Round((10 * 5000m + 4 * 8000m) / 14, 2), p.PrixAchat);
            Assert.Equal("Partielle", (await db.PurchaseOrders.SingleAsync(o => o.Id == order.Id)).Statut);
            // 4 × 8 000 = 32 000 HT, so 37 760 TTC is owed after the first reception.
            Assert.Equal(37760m, (await SupplierDebtService.GetSupplierBalanceAsync(db, supplier.Id)).SoldeDu);
        }

        // More than the 6 left is refused and nothing of that attempt is kept.
        vm = new ReceiveOrderViewModel(order.Id);
        // A new view model reads the order again, so the remaining quantity reflects the first
        // reception.
        Assert.Equal(6m, vm.Lines.Single().ResteARecevoir);
        vm.Lines.Single().QuantiteRecueMaintenant = 7;
        await vm.ValidateReception();
        // Entering 7 against 6 remaining is refused. The later full reception ending at 20 units
        // shows nothing from this attempt was kept.
        Assert.Contains("dépasse le reste à recevoir", vm.ErrorMessage);

        // The rest (the window proposes it by default).
        vm = new ReceiveOrderViewModel(order.Id);
        // Validating without touching the quantity receives the proposed remainder of 6.
        await vm.ValidateReception();
        Assert.Equal(string.Empty, vm.ErrorMessage);

        await using (var db = TestEnvironment.Db())
        {
            var p = await db.Products.AsNoTracking().SingleAsync(x => x.Id == product.Id);
            Assert.Equal(20m, p.Quantity);
            // Adding 6 at 8 000 to 14 units valued at about 82 000 gives (82 000 + 48 000) / 20 =
            // 6 500.
            Assert.Equal(6500m, p.PrixAchat);
            Assert.Equal("Reçue", (await db.PurchaseOrders.SingleAsync(o => o.Id == order.Id)).Statut);
            Assert.Equal(2, await db.PurchaseReceptions.CountAsync(r => r.PurchaseOrderId == order.Id));
            // 10 × 8 000 = 80 000 HT, so both receptions together leave 94 400 TTC owed.
            Assert.Equal(94400m, (await SupplierDebtService.GetSupplierBalanceAsync(db, supplier.Id)).SoldeDu);
            // Each reception posted its purchase entry: the supplier account holds the same 94 400.
            await AssertLedgerMatchesDebtsAsync(db, supplier);
        }

        // A fully received order can no longer be edited.
        var edit = await Assert.ThrowsAsync<InvalidOperationException>(() => PurchaseOrderService.SaveAsync(
            new PurchaseOrderRequest { OrderId = order.Id, SupplierId = supplier.Id, Lines = { Line(product, 1, 1m) } }, user));
        // The refusal message mentions the receptions that lock the order.
        Assert.Contains("réception", edit.Message);
    }

    [Fact]
    public async Task Landing_fees_raise_the_entry_cost_and_a_third_party_fee_is_owed_to_that_party()
    {
        var user = SignIn();
        var (supplier, product) = await NewSupplierAndProductAsync(stock: 0, cost: 0m);
        // A second supplier acts as the carrier; its product is not used.
        var (carrier, _) = await NewSupplierAndProductAsync(stock: 0, cost: 0m);
        var order = await OrderAsync(supplier, product, 10, 1000m, user);

        var vm = new ReceiveOrderViewModel(order.Id);
        // Each run of AddFeeCommand appends one fee row to the reception.
        vm.AddFeeCommand.Execute(null);
        var fee = vm.Fees.Single();
        // The first fee is paid to the carrier instead of the default payee.
        fee.Payee = fee.Payees.Single(p => p.SupplierId == carrier.Id);
        fee.MontantHT = 2000m;
        // A transport fee with no VAT paid to the order's own supplier (the default payee).
        vm.AddFeeCommand.Execute(null);
        vm.Fees.Last().MontantHT = 5000m;
        await vm.ValidateReception();
        Assert.Equal(string.Empty, vm.ErrorMessage);

        await using var db = TestEnvironment.Db();
        // The fees are spread over the units: (10 × 1 000 + 2 000 + 5 000) / 10 = 1 700 per unit.
        Assert.Equal(1700m, (await db.Products.AsNoTracking().SingleAsync(p => p.Id == product.Id)).PrixAchat);
        // The supplier is owed the goods at 11 800 TTC plus its 5 000 fee with no VAT, which is 16
        // 800.
        Assert.Equal(16800m, (await SupplierDebtService.GetSupplierBalanceAsync(db, supplier.Id)).SoldeDu);
        // The reception's entry credits 401 once per debt: 16 800 to the supplier and 2 000 to the carrier.
        var reception = await db.PurchaseReceptions.AsNoTracking().SingleAsync(r => r.PurchaseOrderId == order.Id);
        var entry = await db.JournalEntries.Include(e => e.Lines).SingleAsync(e => e.SourceType == "PurchaseReception" && e.SourceId == reception.Id);
        Assert.Equal(18800m, entry.Lines.Sum(l => l.Credit));
        // The carrier's own balance holds only its 2 000 fee.
        Assert.Equal(2000m, (await SupplierDebtService.GetSupplierBalanceAsync(db, carrier.Id)).SoldeDu);
        await AssertLedgerMatchesDebtsAsync(db, supplier, carrier);
    }

    // ── J53: supplier payment ─────────────────────────────────────────────────────────────────

    [Fact]
    public async Task Supplier_payment_lowers_the_debt_and_posts_its_entry()
    {
        var user = SignIn();
        var (supplier, product) = await NewSupplierAndProductAsync(stock: 0, cost: 0m);
        var reception = await ReceiveAllAsync(await OrderAsync(supplier, product, 5, 10000m, user), user);   // 59 000 TTC
        await using var db = TestEnvironment.Db();
        // The payment goes out from the first active bank account that BankAsync finds.
        var bank = await BankAsync(db);

        // Builds a bank transfer that puts the whole given amount on the one reception.
        SupplierPaymentRequest Pay(decimal amount) => new()
        {
            SupplierId = supplier.Id, Mode = "Virement", TreasuryAccountId = bank.Id, Reference = "VIR-" + supplier.Id,
            Allocations = { new SupplierDebtAllocationInput { SourceType = "Reception", SourceId = reception.Id, Montant = amount } }
        };

        // More than what is left on the piece is refused.
        var over = await Assert.ThrowsAsync<InvalidOperationException>(() => SupplierDebtService.RegisterPaymentAsync(Pay(59001m), user));
        // 59 001 is one more than the 59 000 due on the reception, so it is refused with this
        // message.
        Assert.Contains("dépasse son reste dû", over.Message);

        // A part payment of 20 000 leaves 59 000 − 20 000 = 39 000.
        var payment = await SupplierDebtService.RegisterPaymentAsync(Pay(20000m), user);

        Assert.Equal(39000m, (await SupplierDebtService.GetSupplierBalanceAsync(db, supplier.Id)).SoldeDu);
        var entry = await db.JournalEntries.Include(e => e.Lines)
            .SingleAsync(e => e.SourceType == "SupplierPayment" && e.SourceId == payment.Id);
        // The payment entry debits the supplier's lines and credits the bank account by the same
        // 20 000.
        Assert.Equal(20000m, entry.Lines.Where(l => l.TiersId == supplier.Id).Sum(l => l.Debit));
        Assert.Equal(20000m, entry.Lines.Where(l => l.AccountId == bank.Id).Sum(l => l.Credit));
        // The supplier statement ends on the same 39 000 that the debt service reports.
        Assert.Equal(39000m, (await SupplierStatementService.BuildAsync(db, supplier.Id)).SoldeFinal);

        // J55: a supplier still owed money can be neither archived nor deleted from the directory.
        var directory = new SuppliersViewModel();
        var row = new SupplierRow(await db.Suppliers.AsNoTracking().SingleAsync(s => s.Id == supplier.Id));
        // Archiving is refused while money is still owed, and the directory reports this through
        // FeedbackMessage rather than by throwing.
        await directory.ToggleArchiveAsync(row);
        Assert.Contains("il reste", directory.FeedbackMessage);
        await directory.DeleteSupplierAsync(row);
        Assert.StartsWith("Suppression impossible", directory.FeedbackMessage);
        // Neither refused action changed the supplier's archived flag.
        Assert.False((await db.Suppliers.AsNoTracking().SingleAsync(s => s.Id == supplier.Id)).IsArchived);
    }

    // ── J54: supplier return, credit note, refund ─────────────────────────────────────────────

    [Fact]
    public async Task Supplier_return_makes_a_credit_note_then_a_refund()
    {
        var user = SignIn();
        var (supplier, product) = await NewSupplierAndProductAsync(stock: 0, cost: 0m);
        var reception = await ReceiveAllAsync(await OrderAsync(supplier, product, 5, 10000m, user), user);   // 59 000 TTC
        await using var db = TestEnvironment.Db();
        var bank = await BankAsync(db);
        // The debt is settled first, so the credit note becomes refundable credit.
        await SupplierDebtService.RegisterPaymentAsync(new SupplierPaymentRequest
        {
            SupplierId = supplier.Id, Mode = "Virement", TreasuryAccountId = bank.Id, Reference = "VIR-R" + supplier.Id,
            Allocations = { new SupplierDebtAllocationInput { SourceType = "Reception", SourceId = reception.Id, Montant = 59000m } }
        }, user);

        // Returning 2 units from stock against the reception leaves 3 of the 5 received.
        var ret = await SupplierReturnService.CreateReturnAsync(new SupplierReturnRequest
        {
            SupplierId = supplier.Id, Motif = "Produit défectueux", ReceptionId = reception.Id,
            Lines = { new SupplierReturnLineInput { ProductId = product.Id, Source = "EnStock", Quantite = 2 } }
        }, user);
        Assert.Equal(3m, (await db.Products.AsNoTracking().SingleAsync(p => p.Id == product.Id)).Quantity);

        var returnLine = await db.SupplierReturnLines.SingleAsync(l => l.ReturnId == ret.Id);
        // The credit note prices the returned line at 20 000 HT, which is 23 600 TTC. Because the
        // debt was already paid in full, all of it becomes unallocated credit.
        var note = await SupplierReturnService.RegisterCreditNoteAsync(new SupplierCreditNoteRequest
        {
            ReturnId = ret.Id, NumeroFournisseur = "AV-" + supplier.Id,
            Lines = { new SupplierCreditNoteLineInput { ReturnLineId = returnLine.Id, MontantHT = 20000m } }
        }, user);
        Assert.Equal(23600m, note.TotalTTC);
        Assert.Equal(23600m, await SupplierReturnService.GetUnallocatedCreditAsync(db, supplier.Id));
        Assert.Equal("AvoirEnregistre", (await db.SupplierReturns.AsNoTracking().SingleAsync(r => r.Id == ret.Id)).Statut);
        Assert.True(await db.JournalEntries.AnyAsync(e => e.SourceType == "SupplierCreditNote" && e.SourceId == note.Id));

        SupplierRefundRequest Refund(decimal amount) => new()
        {
            SupplierId = supplier.Id, Mode = "Virement", TreasuryAccountId = bank.Id, Reference = "RMB-" + supplier.Id, Montant = amount
        };
        // A refund of 23 601 exceeds the 23 600 of credit and throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => SupplierReturnService.RegisterRefundAsync(Refund(23601m), user));
        var refund = await SupplierReturnService.RegisterRefundAsync(Refund(23600m), user);

        // Refunding the full credit brings it to zero. The bank is debited 23 600 and the
        // statement ends at zero.
        Assert.Equal(0m, await SupplierReturnService.GetUnallocatedCreditAsync(db, supplier.Id));
        var entry = await db.JournalEntries.Include(e => e.Lines)
            .SingleAsync(e => e.SourceType == "SupplierRefund" && e.SourceId == refund.Id);
        Assert.Equal(23600m, entry.Lines.Where(l => l.AccountId == bank.Id).Sum(l => l.Debit));
        Assert.Equal(0m, (await SupplierStatementService.BuildAsync(db, supplier.Id)).SoldeFinal);
        await AssertLedgerMatchesDebtsAsync(db, supplier);
    }

    // ── J57b: customer payment allocated to invoices, receipt PDF ─────────────────────────────

    [Fact]
    public async Task Customer_payment_is_allocated_oldest_first_and_gives_its_receipt_pdf()
    {
        var user = SignIn();
        var (_, product) = await NewSupplierAndProductAsync(stock: 10, cost: 5000m);
        var customer = NewCustomer();
        var first = await CreditSaleAsync(customer, product, 1, user);    // 11 800
        var second = await CreditSaleAsync(customer, product, 2, user);   // 23 600

        // The payment window loads the customer's 11 800 + 23 600 = 35 400 due.
        var vm = new CustomerPaymentViewModel(customer);
        Assert.Equal(35400m, vm.SoldeDu);
        vm.SelectedMode = "Virement bancaire";
        vm.Reference = "VIR-CLI-" + customer.Id;
        vm.Montant = 20000m;   // FIFO: 11 800 on the first invoice, 8 200 on the second
        PaymentReceiptModel? receipt = null;
        // RequestClose hands over the receipt once the payment is saved.
        vm.RequestClose += r => receipt = r;
        await vm.SavePaymentCommand.ExecuteAsync(null);

        Assert.Equal(string.Empty, vm.ErrorMessage);
        Assert.NotNull(receipt);
        // 35 400 − 20 000 = 15 400 left after the payment.
        Assert.Equal(15400m, receipt!.NouveauSolde);
        Assert.Equal(new[] { 11800m, 8200m }, receipt.SettledSales.Select(s => s.MontantAffecte));
        await using (var db = TestEnvironment.Db())
        {
            Assert.Equal("Payée", (await db.Sales.SingleAsync(s => s.Id == first.Id)).Statut);
            var s2 = await db.Sales.SingleAsync(s => s.Id == second.Id);
            Assert.Equal("Partiellement payée", s2.Statut);
            Assert.Equal(8200m, s2.MontantPaye);
            var paymentIds = await db.Payments.Where(p => p.SaleId == first.Id || p.SaleId == second.Id).Select(p => p.Id).ToListAsync();
            // One payment row per settled sale, and each posted its own Payment journal entry.
            Assert.Equal(2, await db.JournalEntries.CountAsync(e => e.SourceType == "Payment" && paymentIds.Contains(e.SourceId!.Value)));
        }

        var pdf = Path.Combine(TestEnvironment.DataDirectory, $"recu_{customer.Id}.pdf");
        PdfExportService.GeneratePaymentReceiptPdf(receipt, pdf);
        Assert.StartsWith("%PDF", File.ReadAllText(pdf)[..4]);

        // J57a: the customer statement ends on the same balance, and prints.
        await using (var db = TestEnvironment.Db())
            Assert.Equal(15400m, CustomerStatementService.Build(db, customer.Id).Entries.Last().SoldeCumule);
        var statementPdf = Path.Combine(TestEnvironment.DataDirectory, $"releve_{customer.Id}.pdf");
        // The statement PDF is generated with both date bounds left null.
        PdfExportService.GenerateCustomerStatementPdf(customer, null, null, statementPdf);
        Assert.StartsWith("%PDF", File.ReadAllText(statementPdf)[..4]);

        // More than the balance due is refused by the window before anything is written.
        vm = new CustomerPaymentViewModel(customer);
        // One more than the balance due is refused with an error message.
        vm.Montant = vm.SoldeDu + 1;
        await vm.SavePaymentCommand.ExecuteAsync(null);
        Assert.Contains("ne peut pas dépasser", vm.ErrorMessage);
    }

    // ── J58: receivable reminders ──────────────────────────────────────────────────────────────

    [Fact]
    public async Task Overdue_customer_is_listed_for_reminder_and_a_logged_call_is_kept()
    {
        var user = SignIn();
        var (_, product) = await NewSupplierAndProductAsync(stock: 5, cost: 5000m);
        var customer = NewCustomer();
        // A credit sale due five days ago, so it counts as overdue on the reminders list.
        var sale = await CreditSaleAsync(customer, product, 1, user, DateTime.Today.AddDays(-5));

        var vm = new CustomerRemindersViewModel();
        await vm.LoadAsync();
        vm.SelectedTarget = vm.Targets.Single(t => t.CustomerId == customer.Id);
        // The amount due is the whole 11 800 invoice, and the longest delay is the 5 days since
        // its due date.
        Assert.Equal(11800m, vm.SelectedTarget.TotalEchu);
        Assert.Equal(5, vm.SelectedTarget.RetardMax);
        // The reminder text drafted for the selected customer cites the sale's number.
        Assert.Contains(sale.NumeroDisplay, vm.Message);

        // Recording a call logs an Appel reminder for the amount due, which also becomes the
        // customer's last channel in the list.
        await vm.RecordCallCommand.ExecuteAsync(null);

        Assert.Equal("Appel", vm.History.Single().Canal);
        Assert.Equal(11800m, vm.History.Single().Montant);
        Assert.Equal("Appel", vm.Targets.Single(t => t.CustomerId == customer.Id).DernierCanal);
    }

    // The Clients page's « Exporter PDF » prints every filtered customer, not only the page shown.
    [Fact]
    public async Task Customer_list_pdf_export_takes_every_filtered_customer_not_one_page()
    {
        SignIn();
        // i runs from 0 through 10, which makes 11 customers, one more than a page of 10.
        for (var i = 0; i <= 10; i++) NewCustomer();   // more than the page size of 10
        var vm = new CustomersViewModel();
        IReadOnlyList<Customer>? exported = null;
        // The export delegate captures the list it receives instead of writing a file.
        vm.ExportCustomersListPdfAsync = (list, _) => { exported = list; return Task.CompletedTask; };
        // Loading finishes after construction, so the test polls every 50 ms, up to 200 times (10
        // s), until the first page is filled.
        for (var i = 0; i < 200 && (vm.IsLoading || vm.FilteredCustomers.Count == 0); i++) await Task.Delay(50);
        Assert.Equal(vm.PageSize, vm.FilteredCustomers.Count);

        await vm.ExportListPdfCommand.ExecuteAsync(null);

        Assert.True(vm.TotalFilteredCount > vm.PageSize);
        // The export receives the full filtered count, which is above the page size.
        Assert.Equal(vm.TotalFilteredCount, exported!.Count);
    }

    // ── J49: an expense posts its entry (side panel operation and older expense window) ──────

    [Fact]
    public async Task Expense_operation_and_payable_expense_post_their_entries()
    {
        var user = SignIn();
        await using var db = TestEnvironment.Db();
        var bank = await BankAsync(db);
        var nature = await ExpenseNatureAsync(db);

        // The side panel's form: an 11 800 TTC expense at 18 % paid from the bank.
        var form = new MiscOperationFormViewModel(user);
        // The side panel form is loaded for a new Depense, with no operation to copy.
        await form.LoadAsync("Depense", null, false);
        form.SelectedNature = form.Natures.Single(n => n.Id == nature.Id);
        form.Libelle = "Entretien TH " + Guid.NewGuid().ToString("N")[..6];
        // The amount is typed with a space as thousands separator, as a user types it.
        form.MontantText = "11 800";
        form.SelectedTreasury = form.TreasuryOptions.Single(t => t.Id == bank.Id);
        await form.ValidateOperationCommand.ExecuteAsync(null);
        Assert.Null(form.ErrorMessage);

        var op = await db.MiscOperations.AsNoTracking().SingleAsync(o => o.Libelle == form.Libelle);
        Assert.Equal("Validee", op.Statut);
        var entry = await db.JournalEntries.Include(e => e.Lines).SingleAsync(e => e.Id == op.JournalEntryId);
        // At 18 %, 11 800 TTC splits into 10 000 on the nature's expense account and 1 800 of VAT.
        // The bank is credited the full 11 800, and the debits total 11 800.
        Assert.Equal(10000m, entry.Lines.Single(l => l.AccountId == nature.AccountId).Debit);
        Assert.Equal(11800m, entry.Lines.Single(l => l.AccountId == bank.Id).Credit);
        Assert.Equal(11800m, entry.Lines.Sum(l => l.Debit));

        // Switched to a transfer, the form keeps a cash-desk source: the panel's hidden flow box,
        // bound to the same source, lists it too and so does not clear it.
        var transfer = new MiscOperationFormViewModel(user);
        await transfer.LoadAsync("Depense", null, false);
        transfer.SetTypeCommand.Execute("Virement");
        // Picks the first cash-desk account from the full option list.
        transfer.SelectedTreasury = transfer.AllTreasuryOptions.First(t => t.Account.Type == "Caisse");
        Assert.Contains(transfer.SelectedTreasury, transfer.TreasuryOptions);

        // Duplicate: the form reopens on a copy that validates as a new operation.
        var copy = new MiscOperationFormViewModel(user);
        // Loading with the duplicate flag set opens a new operation filled from the saved one.
        await copy.LoadAsync(op.Type, await MiscOperationQueryService.GetOperationAsync(op.Id), true);
        Assert.True(copy.IsNew);
        await copy.ValidateOperationCommand.ExecuteAsync(null);
        Assert.Null(copy.ErrorMessage);
        // The original and its copy share the label and the 11 800 amount.
        var both = await db.MiscOperations.AsNoTracking().Where(o => o.Libelle == op.Libelle).ToListAsync();
        Assert.Equal(2, both.Count);
        Assert.All(both, o => Assert.Equal(11800m, o.MontantTTC));

        // Cancelling needs a reason and reverses the entry.
        await Assert.ThrowsAsync<InvalidOperationException>(() => MiscOperationService.CancelAsync(op.Id, " ", user, false));
        // A blank reason threw above. With a reason, the operation is cancelled and its reversal
        // debits the bank by the 11 800 it had credited.
        var cancelled = await MiscOperationService.CancelAsync(op.Id, "Doublon", user, false);
        Assert.Equal("Annulee", cancelled.Statut);
        var reversal = await db.JournalEntries.Include(e => e.Lines).SingleAsync(e => e.Id == cancelled.ReversalEntryId);
        Assert.Equal(11800m, reversal.Lines.Single(l => l.AccountId == bank.Id).Debit);

        // Older expense window: an expense to pay later is a supplier debt with its entry.
        var (supplier, _) = await NewSupplierAndProductAsync(stock: 0, cost: 0m);
        // The first active expense category is used.
        var category = (await ExpenseService.GetActiveCategoriesAsync(db)).First();
        // An APayer expense of 40 000 HT at 18 % adds 47 200 to the supplier's debt and posts an
        // Expense entry.
        var expense = await ExpenseService.CreateExpenseAsync(new ExpenseRequest
        {
            CategoryId = category.Id, Libelle = "Facture TH", MontantHT = 40000m, TauxTVA = 18m,
            ModeReglement = "APayer", SupplierId = supplier.Id
        }, user);
        Assert.True(await db.JournalEntries.AnyAsync(e => e.SourceType == "Expense" && e.SourceId == expense.Id));
        Assert.Equal(47200m, (await SupplierDebtService.GetSupplierBalanceAsync(db, supplier.Id)).SoldeDu);
        await AssertLedgerMatchesDebtsAsync(db, supplier);
    }

    // ── J50: a recurring operation makes drafts when due, which post when validated ──────────

    [Fact]
    public async Task Recurring_operation_generates_due_drafts_that_post_when_validated()
    {
        var user = SignIn();
        await using var db = TestEnvironment.Db();
        var bank = await BankAsync(db);
        var nature = await ExpenseNatureAsync(db);
        // The start is the 1st of the month two months before the current one. SignIn opened that
        // year's fiscal year too.
        var start = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-2);

        // A monthly rent entered in the side panel two months ago, repeated on the 1st.
        var form = new MiscOperationFormViewModel(user);
        await form.LoadAsync("Depense", null, false);
        form.SelectedNature = form.Natures.Single(n => n.Id == nature.Id);
        form.Date = start;
        form.Libelle = "Loyer TH " + Guid.NewGuid().ToString("N")[..6];
        // With VAT off, the 50 000 typed is the whole TTC amount.
        form.TvaApplicable = false;
        form.MontantText = "50000";
        form.SelectedTreasury = form.TreasuryOptions.Single(t => t.Id == bank.Id);
        // Repeats on day 1 of each month from the operation's date.
        form.IsRepeat = true;
        form.JourDuMoisText = "1";
        await form.ValidateOperationCommand.ExecuteAsync(null);
        Assert.Null(form.ErrorMessage);
        var op = await db.MiscOperations.AsNoTracking().SingleAsync(o => o.Libelle == form.Libelle);
        Assert.NotNull(op.RecurrenceId);

        // Processing creates drafts for the months after the start up to today, here start + 1 and
        // start + 2 months. The start date itself is the validated operation.
        await MiscOperationQueryService.ProcessDueRecurrencesAsync();

        var drafts = await db.MiscOperations.AsNoTracking()
            .Where(o => o.RecurrenceId == op.RecurrenceId && o.Statut == "Brouillon").OrderBy(o => o.Date).ToListAsync();
        Assert.Equal(new[] { start.AddMonths(1), start.AddMonths(2) }, drafts.Select(d => d.Date));
        Assert.True(drafts.All(d => d.GenereeParRecurrence && d.MontantTTC == 50000m));
        var rec = await db.RecurringOperations.AsNoTracking().SingleAsync(r => r.Id == op.RecurrenceId);
        // The next due date moves past the last draft, to start + 3 months.
        Assert.Equal(start.AddMonths(3), rec.ProchaineEcheance);

        // Validating both drafts posts one entry each, with no errors.
        var (count, errors) = await MiscOperationService.ValidateDraftsAsync(drafts.Select(d => d.Id), user);
        Assert.Empty(errors);
        Assert.Equal(2, count);
        var ids = drafts.Select(d => d.Id).ToList();
        Assert.Equal(2, await db.JournalEntries.CountAsync(e => e.SourceType == MiscOperationService.SourceType && ids.Contains(e.SourceId!.Value)));

        // The recurring operations window stops it and changes its amount.
        var window = new RecurringOperationsViewModel();
        await window.LoadAsync();
        window.Selected = window.Items.Single(r => r.Id == op.RecurrenceId);
        // Deactivating and changing the amount in the window saves both to the recurrence.
        window.Actif = false;
        window.MontantText = "55 000";
        await window.SaveCommand.ExecuteAsync(null);
        Assert.False(window.IsError);
        rec = await db.RecurringOperations.AsNoTracking().SingleAsync(r => r.Id == op.RecurrenceId);
        Assert.Equal((false, 55000m), (rec.Actif, rec.MontantTTC));
    }

    // ── helpers ───────────────────────────────────────────────────────────────────────────────

    /// <summary>Signs in the administrator, created through the first-run path when none exists yet.</summary>
    private static User SignIn()
    {
        using var db = TestEnvironment.Db();
        // Other test classes may create the first administrator or the year first.
        if (FirstRunService.IsFirstRun(db))
            try { FirstRunService.CreateAdministrator(db, "Admin Achats", "admin.achats@test.local", "Achats#2024-Test", "Achats#2024-Test"); }
            catch (InvalidOperationException) { }
        // Whether or not creation succeeded just above, the first active administrator is the one
        // signed in.
        var admin = db.Users.AsNoTracking().First(u => u.Role == "Administrateur" && u.Actif);
        CurrentSession.CurrentUser = admin;
        // Calendar years are opened as the accounting wizard does by default (the recurring test goes two months back).
        foreach (var day in new[] { DateTime.Today, DateTime.Today.AddMonths(-2) })
            if (AccountingService.GetActiveFiscalYearForDate(day, db) == null)
                try { AccountingService.CreateFiscalYearAsync($"Exercice {day.Year}", new DateTime(day.Year, 1, 1), new DateTime(day.Year, 12, 31)).GetAwaiter().GetResult(); }
                catch (InvalidOperationException) { }
        return admin;
    }

    private static async Task<(Supplier, Product)> NewSupplierAndProductAsync(decimal stock, decimal cost, decimal purchaseUnitFactor = 1m)
    {
        // The 8-character tag keeps the supplier name, email, product name and reference different
        // for each call.
        var tag = Guid.NewGuid().ToString("N")[..8];
        // The supplier is added through the supplier form, as AddSupplierWindow does.
        var form = new AddSupplierViewModel { Name = "Fournisseur TH " + tag, Email = $"th{tag}@fournisseur.test" };
        // Save reports problems through ErrorMessage, which must stay empty.
        form.Save();
        Assert.Equal(string.Empty, form.ErrorMessage);
        await using var db = TestEnvironment.Db();
        var supplier = await db.Suppliers.AsNoTracking().SingleAsync(s => s.Name == form.Name);
        // The product goes straight into the database at 11 800 TTC and 18 % VAT. A factor above 1
        // sets the purchase unit to Carton.
        var product = new Product
        {
            Name = "Article TH " + tag, Reference = "TH-" + tag, Categorie = "Tests", Price = 11800m,
            PrixAchat = cost, TauxTva = 18m, Quantity = stock,
            UniteAchat = purchaseUnitFactor > 1 ? "Carton" : null, FacteurConversion = purchaseUnitFactor
        };
        db.Products.Add(product);
        await db.SaveChangesAsync();
        return (supplier, product);
    }

    private static PurchaseOrderLineInput Line(Product product, decimal qty, decimal cost) => new()
    {
        ProductId = product.Id, ProductName = product.Name, Reference = product.Reference, Quantite = qty, CoutUnitaireHT = cost
    };

    /// <summary>
    /// Saves a new order with a single line through the service.
    /// </summary>
    private static Task<PurchaseOrder> OrderAsync(Supplier supplier, Product product, decimal qty, decimal cost, User user) =>
        PurchaseOrderService.SaveAsync(new PurchaseOrderRequest { SupplierId = supplier.Id, Lines = { Line(product, qty, cost) } }, user);

    private static async Task<PurchaseReception> ReceiveAllAsync(PurchaseOrder order, User user)
    {
        await using var db = TestEnvironment.Db();
        var request = new ReceptionRequest { PurchaseOrderId = order.Id };
        // Every line of the order is received at its full ordered quantity in one reception.
        foreach (var line in db.PurchaseLines.Where(l => l.PurchaseOrderId == order.Id))
            request.Lines.Add(new ReceptionLineInput { PurchaseLineId = line.Id, Quantite = line.QuantiteCommandee });
        return await PurchaseReceptionService.ReceiveAsync(request, user);
    }

    /// <summary>The supplier control (Contrôles) finds each supplier's 401 balance equal to its debts less its credit.</summary>
    private static async Task AssertLedgerMatchesDebtsAsync(AppDbContext db, params Supplier[] suppliers)
    {
        // The control lists out-of-balance suppliers as lines starting with the supplier name and
        // " (", which is what the match looks for.
        var check = await SupplierDebtService.CheckSupplierAccountAsync(db);
        foreach (var s in suppliers)
            Assert.DoesNotContain(check.FournisseursEnEcart, line => line.StartsWith(s.Name + " ("));
    }

    /// <summary>
    /// The first active bank-type account, skipping the one numbered 521.
    /// </summary>
    private static Task<Account> BankAsync(AppDbContext db) =>
        db.Accounts.AsNoTracking().FirstAsync(a => a.Actif && a.Type == "Banque" && a.Numero != "521");

    private static async Task<OperationNature> ExpenseNatureAsync(AppDbContext db)
    {
        var settings = await AccountingService.GetSettingsAsync(db);
        // The first expense nature whose account is in class 6 and which ForbiddenAccountReason
        // accepts under the current settings.
        return (await MiscOperationNatureService.GetNaturesAsync(db, "Depense"))
            .First(n => n.Account is { Classe: 6 } a && MiscOperationService.ForbiddenAccountReason(a, settings) == null);
    }

    /// <summary>A customer added through the customer form, as AddCustomerWindow does.</summary>
    private static Customer NewCustomer()
    {
        var tag = Guid.NewGuid().ToString("N")[..8];
        // The phone number reuses the tag, so each customer gets a different one.
        var form = new AddCustomerViewModel { Nom = "Client TH " + tag, Telephone = "+225 07" + tag };
        Customer? created = null;
        // The created customer is taken from RequestClose, which fires when the form saves.
        form.RequestClose += c => created = c;
        form.SaveCommand.Execute(null);
        Assert.Equal(string.Empty, form.ErrorMessage);
        return created!;
    }

    /// <summary>A sale on credit (nothing paid), through the sales service.</summary>
    private static Task<Sale> CreditSaleAsync(Customer customer, Product product, int qty, User user, DateTime? dueDate = null)
    {
        var lines = new List<SaleLineInput>
        {
            new() { ProductId = product.Id, ProductName = product.Name, Reference = product.Reference, Quantite = qty,
                    PrixUnitaireTTC = product.Price, CoutAchatUnitaire = product.PrixAchat, TauxTva = 18m }
        };
        // Totals are computed with no discount and passed with an empty payment list, so the whole
        // sale stays due.
        var totals = SaleService.CalculateTotals(lines, 0m, "FCFA");
        return SaleService.ExecuteSaleTransactionAsync(lines, new List<SalePaymentInput>(), customer, DateTime.Now,
            totals.TotalTTC, totals.SousTotalHT, totals.TotalTVA, totals.TotalRemise, 0m, 0m, 0m, user.Id, null, true,
            dateEcheance: dueDate);
    }

    // J57a: after « Encaisser » from an open customer sheet, the sheet reloads (as MainWindow does
    // once the payment window returns its receipt) and shows the new balance and the payment.
    [Fact]
    public async Task Customer_sheet_shows_the_new_balance_and_the_payment_after_encaisser()
    {
        var user = SignIn();
        var (_, product) = await NewSupplierAndProductAsync(stock: 10, cost: 5000m);
        var customer = NewCustomer();
        await CreditSaleAsync(customer, product, 1, user);    // 11 800
        // The sheet is opened before paying, so its figures are stale until it reloads.
        var sheet = new CustomerDetailViewModel(customer);
        // Pays 5 000 of the 11 800 invoice by bank transfer from the sheet's customer.
        var pay = new CustomerPaymentViewModel(sheet.Customer) { SelectedMode = "Virement bancaire", Reference = "VIR-FICHE-" + customer.Id, Montant = 5000m };
        await pay.SavePaymentCommand.ExecuteAsync(null);
        Assert.Equal(string.Empty, pay.ErrorMessage);

        // After reloading, the sheet shows 11 800 − 5 000 = 6 800 due and the single payment.
        sheet.LoadCustomerData();

        Assert.Equal(6800m, sheet.Customer.SoldeDu);
        Assert.Equal(5000m, Assert.Single(sheet.Payments).Montant);
    }

    // J54: the supplier refund window's entry preview names the treasury account debited and the
    // supplier account credited, with their labels and amounts.
    [Fact]
    public async Task Supplier_refund_preview_shows_its_accounts_and_labels()
    {
        await using var db = TestEnvironment.Db();
        var bank = await BankAsync(db);
        // Asks for the entry lines a 5 000 transfer refund would post.
        var lines = await SupplierReturnService.PreviewRefundEntryAsync(db, new SupplierRefundRequest { Mode = "Virement", TreasuryAccountId = bank.Id, Montant = 5000m });
        // The first line debits the bank, is labelled with the payment mode, and shows a dash for
        // its empty credit.
        Assert.Equal((bank.DisplayCodeAndName, "Virement", $"{5000m:N0}", "—"), (lines[0].Compte, lines[0].Libelle, lines[0].FormattedDebit, lines[0].FormattedCredit));
        // The second line's account begins with the supplier account number from the settings and
        // carries the credit.
        Assert.StartsWith((await AccountingService.GetSettingsAsync(db)).CompteFournisseur, lines[1].Compte);
        Assert.Equal(("Remboursement du fournisseur", $"{5000m:N0}"), (lines[1].Libelle, lines[1].FormattedCredit));
    }
}
