using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Distribution;
using Mon_Gestionnaire_Pro.Services.Documents;
using Mon_Gestionnaire_Pro.Services.Pos;
using Mon_Gestionnaire_Pro.ViewModels;
using Xunit;

namespace Mon_Gestionnaire_Pro.Tests;

/// <summary>Data for the sales and POS tests: an administrator, an open fiscal year, unique products and customers.</summary>
internal static class SalesData
{
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static User? _admin;

    public static async Task<User> AdminAsync()
    {
        await Gate.WaitAsync();
        try
        {
            if (_admin != null) return _admin;
            using var db = TestEnvironment.Db();
            if (AccountingService.GetActiveFiscalYearForDate(DateTime.Today, db) == null)
            {
                try { await AccountingService.CreateFiscalYearAsync($"Exercice {DateTime.Today.Year}", new DateTime(DateTime.Today.Year, 1, 1), new DateTime(DateTime.Today.Year, 12, 31)); }
                catch (InvalidOperationException) { } // another test class opened it first
            }
            _admin = db.Users.FirstOrDefault(u => u.Role == "Administrateur" && u.Actif);
            if (_admin == null)
            {
                try { _admin = FirstRunService.CreateAdministrator(db, "Admin Ventes", "admin.ventes@test.local", "Ventes#2024-Test", "Ventes#2024-Test").admin; }
                catch (InvalidOperationException) { _admin = db.Users.First(u => u.Role == "Administrateur" && u.Actif); }
            }
            return _admin;
        }
        finally { Gate.Release(); }
    }

    public static string Tag() => Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();

    /// <summary>A stocked product priced 1 180 TTC (1 000 HT at 18 %) in a category of its own.</summary>
    public static Product Product(decimal stock)
    {
        using var db = TestEnvironment.Db();
        var tag = Tag();
        var p = new Product { Name = "Article " + tag, Reference = "TE-" + tag, Price = 1180m, PrixAchat = 500m, Quantity = stock, TauxTva = 18m, Categorie = "TE-" + tag };
        db.Products.Add(p);
        db.SaveChanges();
        return p;
    }

    public static Customer Customer(decimal? plafond = null)
    {
        using var db = TestEnvironment.Db();
        var c = new Customer { Nom = "Client " + Tag(), PlafondCredit = plafond };
        db.Customers.Add(c);
        db.SaveChanges();
        return c;
    }

    /// <summary>A sale of qty × 1 180 TTC through the sale transaction the sale windows call; unpaid when mode is null.</summary>
    public static async Task<Sale> SellAsync(User seller, Product p, decimal qty, Customer? customer, string? mode, int? sessionId = null)
    {
        var line = new SaleLineInput { ProductId = p.Id, ProductName = p.Name, Reference = p.Reference, Quantite = qty, PrixUnitaireTTC = 1180m, CoutAchatUnitaire = 500m, TauxTva = 18m };
        var t = SaleService.CalculateTotals([line], 0m, "%");
        var paid = mode == null ? 0m : t.TotalTTC;
        List<SalePaymentInput> payments = mode == null ? [] : [new SalePaymentInput { Mode = mode, Montant = paid, Reference = mode == "Espèces" ? null : "REF-" + Tag() }];
        return await SaleService.ExecuteSaleTransactionAsync([line], payments, customer, DateTime.Now, t.TotalTTC, t.SousTotalHT, t.TotalTVA, t.TotalRemise,
            paid, paid, 0m, seller.Id, sessionId);
    }

    public static decimal Stock(AppDbContext db, Product p) => db.Products.AsNoTracking().Single(x => x.Id == p.Id).Quantity;

    public static void AssertBalanced(JournalEntry e, decimal amount)
    {
        Assert.Equal(amount, e.Lines.Sum(l => l.Debit));
        Assert.Equal(amount, e.Lines.Sum(l => l.Credit));
    }

    /// <summary>A seller added through the user window's view model, by the signed-in administrator.</summary>
    public static async Task<User> SellerAsync(User admin)
    {
        CurrentSession.CurrentUser = admin;
        var vm = new AddUserViewModel { Nom = "Caissier " + Tag(), Email = $"caissier.{Tag()}@test.local", Role = "Vendeur", Password = "Caisse#2024-Test" };
        await vm.SaveCommand.ExecuteAsync(null);
        Assert.False(vm.HasError, vm.ErrorMessage);
        using var db = TestEnvironment.Db();
        return db.Users.AsNoTracking().Single(u => u.Email == vm.Email);
    }

    /// <summary>The POS view model on a register of its own with an open session, as the cash-mode window builds it.</summary>
    public static async Task<(CashModePOSViewModel Vm, CashSession Session, List<string> Messages)> PosAsync(User cashier)
    {
        CurrentSession.CurrentUser = cashier;
        var register = "TE-" + Tag();
        var session = await CashRegisterService.OpenSessionAsync(cashier.Id, 5000m, null, registerCode: register);
        var vm = new CashModePOSViewModel(false, session.Id, register);
        var messages = new List<string>();
        vm.ShowMessageAsync = m => { messages.Add(m); return Task.CompletedTask; };
        vm.ConfirmAsync = _ => Task.FromResult(true);
        await vm.RefreshSessionStateAsync();
        return (vm, session, messages);
    }

    public static async Task AddToCartAsync(CashModePOSViewModel vm, Product p, int times)
    {
        for (var i = 0; i < times; i++)
        {
            using var db = TestEnvironment.Db();
            await vm.AddProductToCartAsync(db.Products.AsNoTracking().Single(x => x.Id == p.Id));
        }
    }

    public static List<SalesDocumentLine> Lines(Product p, decimal qty) =>
        [new SalesDocumentLine { ProductId = p.Id, Description = p.Name, Quantite = qty, PrixUnitaire = 1000m, TauxTva = 18m }];

    /// <summary>Journal entries posted for a source row, with their lines.</summary>
    public static List<JournalEntry> Entries(AppDbContext db, string sourceType, int sourceId) =>
        db.JournalEntries.Include(e => e.Lines).Where(e => e.SourceType == sourceType && e.SourceId == sourceId).ToList();
}

[Collection("Global")]
public class SalesAndPosTests
{
    // J19, J20: a quote becomes a proforma, then an invoice, each in its own numbering series;
    // the invoice is a real sale that takes stock out and posts its entries.
    [Fact]
    public async Task Quote_ConvertsToProforma_ThenToInvoice_WithNumberingStockAndEntries()
    {
        var admin = await SalesData.AdminAsync();
        CurrentSession.CurrentUser = admin;
        var product = SalesData.Product(10);
        var customer = SalesData.Customer();
        using var db = TestEnvironment.Db();
        var quote = await SalesDocumentService.CreateDocumentAsync(db,
            new SalesDocument { TypeDocument = "Devis", CustomerId = customer.Id, DateEmission = DateTime.Now },
            SalesData.Lines(product, 2), admin, isDraft: false);
        Assert.StartsWith("DEV-", quote.Numero);

        var vm = new SalesViewModel();
        Assert.True(await vm.ConvertDocumentCoreAsync(quote, "Facture proforma"));
        var proforma = db.SalesDocuments.AsNoTracking().Single(d => d.SourceDocumentId == quote.Id);
        Assert.StartsWith("PRO-", proforma.Numero);
        Assert.Equal(2360m, proforma.TotalTtc);

        Assert.True(await vm.ConvertDocumentCoreAsync(proforma, "Facture de vente"));
        var invoice = db.SalesDocuments.AsNoTracking().Single(d => d.SourceDocumentId == proforma.Id);
        Assert.StartsWith("FAC-", invoice.Numero);
        var sale = db.Sales.AsNoTracking().Single(s => s.Numero == invoice.Numero);
        Assert.Equal(2360m, sale.Total);
        Assert.Equal(8m, SalesData.Stock(db, product));
        Assert.Equal(-2m, db.StockMovements.Where(m => m.SourceType == "Sale" && m.SourceId == sale.Id).Sum(m => m.Variation));
        SalesData.AssertBalanced(Assert.Single(SalesData.Entries(db, "Sale", sale.Id)), 2360m);

        // A quote already converted can't be converted a second time.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            SalesDocumentService.ConvertDocumentAsync(db, quote.Id, "Facture de vente", admin));

        // Nor can a refused quote.
        var refused = await SalesDocumentService.CreateDocumentAsync(db,
            new SalesDocument { TypeDocument = "Devis", CustomerId = customer.Id, DateEmission = DateTime.Now },
            SalesData.Lines(product, 1), admin, isDraft: false);
        await SalesDocumentService.CancelCommercialDocumentAsync(db, refused.Id, admin);
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            SalesDocumentService.ConvertDocumentAsync(db, refused.Id, "Facture de vente", admin));
    }

    // J22: a return makes a credit note in its own series, a refund, a stock re-entry and their entries;
    // more than what is left to return is refused.
    [Fact]
    public async Task Return_MakesCreditNote_Refund_StockReentry_AndEntries()
    {
        var admin = await SalesData.AdminAsync();
        var product = SalesData.Product(5);
        var sale = await SalesData.SellAsync(admin, product, 2, SalesData.Customer(), "Chèque");
        using var db = TestEnvironment.Db();
        var saleLine = db.SaleLines.AsNoTracking().Single(l => l.SaleId == sale.Id);
        CreditNoteCreateRequest Request(decimal qty) => new()
        {
            SaleId = sale.Id, ModeRemboursement = "Chèque", ReferenceRemboursement = "CHQ-" + SalesData.Tag(),
            Lines = [new CreditNoteLineRequest { SaleLineId = saleLine.Id, Quantite = qty, EtatRetour = "Revendable" }]
        };

        var note = await CreditNoteService.CreateCreditNoteAsync(Request(1), admin);

        Assert.StartsWith("AV-", note.Numero);
        Assert.Equal(1180m, note.TotalTTC);
        var refund = db.Refunds.AsNoTracking().Single(r => r.CreditNoteId == note.Id);
        Assert.Equal(1180m, refund.Montant);
        Assert.Equal(4m, SalesData.Stock(db, product));
        Assert.Equal(1m, db.StockMovements.Where(m => m.SourceType == "CreditNote" && m.SourceId == note.Id).Sum(m => m.Variation));
        SalesData.AssertBalanced(Assert.Single(SalesData.Entries(db, "CreditNote", note.Id)), 1180m);
        SalesData.AssertBalanced(Assert.Single(SalesData.Entries(db, "Refund", refund.Id)), 1180m);
        // Ventes › Avoirs › « Détail » opens the note.
        Assert.Equal(1180m, new CreditNoteDetailViewModel(note.Id).TotalTTC);

        await Assert.ThrowsAsync<InvalidOperationException>(() => CreditNoteService.CreateCreditNoteAsync(Request(2), admin));
        Assert.Equal(4m, SalesData.Stock(db, product));

        // A used amount with no voucher payment left behind it is reset by the voucher recompute.
        db.CreditNotes.Where(c => c.Id == note.Id).ExecuteUpdate(s => s.SetProperty(c => c.MontantUtilise, 500m));
        await DoublePaymentDetectionService.RecomputeCustomerVouchersAsync(db);
        Assert.Equal(0m, db.CreditNotes.AsNoTracking().Single(c => c.Id == note.Id).MontantUtilise);

        // A return of one 1 000 TTC unit at 18 % is stored in whole units (847 HT, 153 VAT): the
        // note's PDF, built from « Détail », prints the sale line's 18 % rate, not 18.06 %.
        var line1000 = new SaleLineInput { ProductId = product.Id, ProductName = product.Name, Reference = product.Reference, Quantite = 2, PrixUnitaireTTC = 1000m, CoutAchatUnitaire = 500m, TauxTva = 18m };
        var t = SaleService.CalculateTotals([line1000], 0m, "%");
        var sale2 = await SaleService.ExecuteSaleTransactionAsync([line1000], [new SalePaymentInput { Mode = "Chèque", Montant = t.TotalTTC, Reference = "CHQ-" + SalesData.Tag() }],
            SalesData.Customer(), DateTime.Now, t.TotalTTC, t.SousTotalHT, t.TotalTVA, t.TotalRemise, t.TotalTTC, t.TotalTTC, 0m, admin.Id, null);
        var note2 = await CreditNoteService.CreateCreditNoteAsync(new()
        {
            SaleId = sale2.Id, ModeRemboursement = "Chèque", ReferenceRemboursement = "CHQ-" + SalesData.Tag(),
            Lines = [new CreditNoteLineRequest { SaleLineId = db.SaleLines.AsNoTracking().Single(l => l.SaleId == sale2.Id).Id, Quantite = 1 }]
        }, admin);
        var noteDoc = DocumentModel.FromCreditNote(new CreditNoteDetailViewModel(note2.Id).CreditNoteEntity);
        Assert.Equal(18m, Assert.Single(noteDoc.Lines).TauxTva);
        Assert.Equal(18m, Assert.Single(noteDoc.VatBreakdown).Taux);
    }

    // J23: the installment window splits the amount due into equal due dates whose sum is the amount
    // due (the last one takes the remainder); a plan that doesn't add up is refused and not saved.
    [Fact]
    public async Task InstallmentPlan_DueDatesAddUpToAmountDue()
    {
        var admin = await SalesData.AdminAsync();
        var sale = await SalesData.SellAsync(admin, SalesData.Product(5), 3, SalesData.Customer(), null);
        var first = DateTime.Today.AddDays(10);
        var vm = new SaleInstallmentsViewModel(sale.Id, currentUser: () => admin);
        await vm.LoadAsync();
        vm.Nombre = 7;
        vm.PremiereEcheance = first;
        vm.GenerateCommand.Execute(null);
        await vm.SaveCommand.ExecuteAsync(null);

        Assert.False(vm.StatusIsError, vm.StatusMessage);
        using var db = TestEnvironment.Db();
        var plan = await SaleInstallmentService.GetPlanAsync(db, sale.Id);
        Assert.Equal(7, plan.Count);
        Assert.Equal(3540m, plan.Sum(l => l.Montant));
        Assert.Equal(510m, plan[^1].Montant);
        Assert.Equal(first.AddDays(180), plan[^1].DateEcheance);
        Assert.Equal(first, db.Sales.AsNoTracking().Single(s => s.Id == sale.Id).DateEcheance);

        vm.Items[0].Montant = 100m;
        await vm.SaveCommand.ExecuteAsync(null);
        Assert.True(vm.StatusIsError);
        Assert.Equal(3540m, (await SaleInstallmentService.GetPlanAsync(db, sale.Id)).Sum(l => l.Montant));
    }

    // J19, J21: a 10 % line discount typed in the document window's discount box (RemiseSaisie in
    // « % » mode) is saved on the line and printed as its amount in the document's PDF.
    [Fact]
    public async Task PercentLineDiscount_IsSaved_AndPrintedInTheDocumentPdf()
    {
        var admin = await SalesData.AdminAsync();
        var customer = SalesData.Customer();
        var product = SalesData.Product(5);
        var vm = new CreateSalesDocumentViewModel("Devis", admin);
        vm.SelectedCustomer = vm.Customers.Single(c => c.Id == customer.Id);
        var line = vm.Lines[0];
        line.ProductId = product.Id;
        line.Description = product.Name;
        line.PrixUnitaire = 50000m;
        line.RemiseType = "%";
        line.RemiseSaisie = 10m;
        await vm.CreateDocumentCommand.ExecuteAsync(null);

        Assert.Equal(string.Empty, vm.ErrorMessage);
        using var db = TestEnvironment.Db();
        var doc = db.SalesDocuments.AsNoTracking().Include(d => d.Lines).Single(d => d.CustomerId == customer.Id);
        Assert.Equal(10m, doc.Lines.Single().RemisePourcentage);
        Assert.Equal(45000m, doc.TotalHt);
        var pdf = PdfFile.TempFile("devis.pdf");
        PdfExportService.GenerateSalesDocumentPdf(doc, pdf);
        Assert.Contains(PdfFile.Norm("- " + AppConfig.FormatNumber(5000m)), PdfFile.Read(pdf).Text);
    }

    // J28, J20: a deposit taken at the till for a customer (« Acompte client ») is deducted on that
    // customer's invoice: the invoice starts paid by the deposit and the advance is used up.
    [Fact]
    public async Task TillDeposit_IsDeductedOnTheCustomersInvoice()
    {
        var admin = await SalesData.AdminAsync();
        var customer = SalesData.Customer();
        var product = SalesData.Product(5);
        var session = await CashRegisterService.OpenSessionAsync(admin.Id, 0m, null, registerCode: "TE-" + SalesData.Tag());
        await CashRegisterService.AddMovementAsync(session.Id, admin.Id, "Entree", 500m, CashMovementMotif.AcompteClient, "Acompte commande", null, customerId: customer.Id);

        var vm = new CreateSalesDocumentViewModel("Facture de vente", admin);
        vm.SelectedCustomer = vm.Customers.Single(c => c.Id == customer.Id);
        vm.Lines[0].ProductId = product.Id;
        vm.Lines[0].Description = product.Name;
        vm.Lines[0].PrixUnitaire = 1000m;
        vm.AcompteVerse = 500m;
        await vm.CreateDocumentCommand.ExecuteAsync(null);

        Assert.Equal(string.Empty, vm.ErrorMessage);
        using var db = TestEnvironment.Db();
        var sale = db.Sales.AsNoTracking().Single(s => s.CustomerId == customer.Id);
        Assert.Equal(1180m, sale.Total);
        Assert.Equal(500m, sale.MontantPaye);
        Assert.Equal(0m, await AccountingService.GetCustomerAdvanceBalanceAsync(db, customer.Id));
    }

    // J19/J32 rule: a credit sale that would take the customer's balance over the credit limit is
    // refused with CreditLimitExceededException, and nothing of it is written.
    [Fact]
    public async Task CreditSale_OverCustomerLimit_IsRefused()
    {
        var admin = await SalesData.AdminAsync();
        var product = SalesData.Product(5);
        var customer = SalesData.Customer(plafond: 2000m);
        await SalesData.SellAsync(admin, product, 1, customer, null);

        var ex = await Assert.ThrowsAsync<CreditLimitExceededException>(() => SalesData.SellAsync(admin, product, 1, customer, null));

        Assert.Equal(2360m, ex.NouveauSolde);
        using var db = TestEnvironment.Db();
        Assert.Equal(4m, SalesData.Stock(db, product));
        Assert.Equal(1, db.Sales.Count(s => s.CustomerId == customer.Id));
    }

    // J26, J27, J28, J31: a session opens with its float, takes a cash sale and cash movements, and
    // closes with its count and variance (explained, posted) and its Z report.
    [Fact]
    public async Task CashSession_OpensTakesSalesAndMovements_ClosesWithVarianceAndZReport()
    {
        var admin = await SalesData.AdminAsync();
        var register = "TE-" + SalesData.Tag();
        var session = await CashRegisterService.OpenSessionAsync(admin.Id, 10000m, null, registerCode: register);
        await Assert.ThrowsAsync<InvalidOperationException>(() => CashRegisterService.OpenSessionAsync(admin.Id, 0m, null, registerCode: register));

        await SalesData.SellAsync(admin, SalesData.Product(5), 1, null, "Espèces", session.Id);
        await CashRegisterService.AddMovementAsync(session.Id, admin.Id, "Entree", 2000m, CashMovementMotif.Apport, "Apport monnaie", null);
        await CashRegisterService.AddMovementAsync(session.Id, admin.Id, "Sortie", 500m, CashMovementMotif.Depense, "Achat fournitures", null);
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            CashRegisterService.AddMovementAsync(session.Id, admin.Id, "Sortie", 50000m, CashMovementMotif.Depense, "Trop", null));
        var seller = await SalesData.SellerAsync(admin); // a seller's cash out needs an administrator's authorization
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() =>
            CashRegisterService.AddMovementAsync(session.Id, seller.Id, "Sortie", 100m, CashMovementMotif.Depense, "Sans accord", null));
        Assert.Equal(12680m, CashRegisterService.ComputeExpectedCash(session.Id));

        // An administrator must explain a variance.
        await Assert.ThrowsAsync<InvalidOperationException>(() => CashRegisterService.CloseSessionAsync(session.Id, admin.Id, 12600m, null, null));
        var closed = await CashRegisterService.CloseSessionAsync(session.Id, admin.Id, 12600m, null, "Pièce perdue");

        Assert.Equal("Cloturee", closed.Statut);
        Assert.Equal(-80m, closed.Ecart);
        using var db = TestEnvironment.Db();
        SalesData.AssertBalanced(Assert.Single(SalesData.Entries(db, "CashSessionEcart", session.Id)), 80m);
        var z = Path.Combine(TestEnvironment.DataDirectory, $"Z_{register}.pdf");
        PdfExportService.GenerateZReportA4Pdf(closed, z);
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(z), 0, 4));
    }

    // J32: a POS sale paid in cash and Mobile Money writes the sale, both payments, the stock
    // movement and the entries, and its receipt PDF is produced for the printer.
    [Fact]
    public async Task PosSale_WithSplitPayments_WritesSalePaymentsStockEntries_AndReceiptPdf()
    {
        var admin = await SalesData.AdminAsync();
        var product = SalesData.Product(5);
        var (vm, session, messages) = await SalesData.PosAsync(admin);
        var start = DateTime.Now.AddSeconds(-1);
        await SalesData.AddToCartAsync(vm, product, 2);
        Assert.Equal(2360m, vm.TotalTTC);
        vm.EnableSplitPayment();
        vm.SplitPaymentLines[0].Montant = 1360m;
        vm.AddSplitPaymentLine();
        vm.SplitPaymentLines[1].Mode = "Mobile Money";
        vm.SplitPaymentLines[1].Reference = "MM-" + SalesData.Tag();
        vm.MontantRecu = 1360m;

        await vm.ValidateSaleAsync();

        var sale = vm.LastCompletedSale;
        Assert.True(sale != null, string.Join(" | ", messages));
        using var db = TestEnvironment.Db();
        var payments = db.Payments.AsNoTracking().Where(p => p.SaleId == sale!.Id).OrderBy(p => p.Montant).ToList();
        Assert.Equal(["Mobile Money (Orange Money)", "Espèces"], payments.Select(p => p.Mode));
        Assert.All(payments, p => Assert.Equal(session.Id, p.CashSessionId));
        Assert.Equal(3m, SalesData.Stock(db, product));
        Assert.Equal(-2m, db.StockMovements.Where(m => m.SourceType == "Sale" && m.SourceId == sale!.Id).Sum(m => m.Variation));
        SalesData.AssertBalanced(Assert.Single(SalesData.Entries(db, "Sale", sale!.Id)), 2360m);
        Assert.All(payments, p => Assert.Single(SalesData.Entries(db, "Payment", p.Id)));
        Assert.Equal(5000m + 1360m, CashRegisterService.ComputeExpectedCash(session.Id));

        // The receipt goes through PrintService, which writes the PDF before handing it to `lp`.
        var receipt = new DirectoryInfo(Path.GetTempPath()).GetFiles("Impression_Ticket_de_caisse_*.pdf")
            .Where(f => f.LastWriteTime >= start && f.Name.Contains(sale.Numero.Replace('/', '_')))
            .OrderByDescending(f => f.LastWriteTime).FirstOrDefault();
        Assert.NotNull(receipt);
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(receipt!.FullName), 0, 4));
        // With a default CUPS queue (.ci/run sets up cups-pdf), the receipt is printed without a failure notice.
        if (PrintService.GetDefaultPrinterName() != string.Empty)
            Assert.DoesNotContain(messages, m => m.Contains("Impression non aboutie"));
    }

    // A voucher applied when the split lines already cover the total takes nothing more.
    [Fact]
    public async Task PosVoucher_OnSplitPaymentAlreadyCoveringTheTotal_AddsNothing()
    {
        var admin = await SalesData.AdminAsync();
        var (vm, _, _) = await SalesData.PosAsync(admin);
        await SalesData.AddToCartAsync(vm, SalesData.Product(5), 2);
        vm.EnableSplitPayment();
        vm.ApplyVoucherToCart(new CreditNote { Id = -1, Numero = "AV-" + SalesData.Tag(), TotalTTC = 1000m });
        Assert.Equal(2360m, vm.SplitPaymentLines.Sum(l => l.Montant));
    }

    // J21, J32 printing: PrintService makes the PDF and hands it to the OS queue named (`lp -d`); no
    // printer chosen, or a queue the OS doesn't know, is a failure to show, not an exception.
    [Fact]
    public async Task PrintService_PrintsToTheQueueGiven_AndReportsRefusals()
    {
        Assert.Equal("Aucune imprimante sélectionnée.", (await PrintService.PrintTestPageAsync(null, ticket: true)).ErrorMessage);
        var refused = await PrintService.PrintTestPageAsync("TE-file-absente", ticket: false);
        Assert.False(refused.Success);
        Assert.False(string.IsNullOrWhiteSpace(refused.ErrorMessage));
        foreach (var printer in PrintService.GetInstalledPrinters())
            Assert.True((await PrintService.PrintTestPageAsync(printer, ticket: false)).Success, printer);

        // J30: opening the drawer by hand is audited with its reason even when the printer doesn't answer.
        var reason = "Rendu monnaie " + SalesData.Tag();
        Assert.False(PrintService.OpenCashDrawerManual(reason, await SalesData.AdminAsync(), null, "TE-file-absente").Success);
        using var db = TestEnvironment.Db();
        Assert.True(db.AuditLogs.Any(a => a.Action == "CASH_DRAWER_OPEN_MANUAL" && a.Resume.Contains(reason)));
    }

    // J33: a held cart is saved as a draft and the cart empties; resumed, it comes back line for
    // line, and once paid the draft is gone and a real sale stands.
    [Fact]
    public async Task HeldCart_Resumes_AndIsReplacedByTheSale()
    {
        var admin = await SalesData.AdminAsync();
        var product = SalesData.Product(5);
        var (vm, session, messages) = await SalesData.PosAsync(admin);
        await SalesData.AddToCartAsync(vm, product, 3);

        await vm.HoldCartAsync();

        Assert.True(vm.CartLines.Count == 0, string.Join(" | ", messages));
        using var db = TestEnvironment.Db();
        var draft = db.Sales.AsNoTracking().Include(s => s.Lines).Single(s => s.Statut == "Brouillon" && s.Lines.Any(l => l.ProductId == product.Id));
        Assert.Equal(3540m, draft.Total);
        Assert.Equal(5m, SalesData.Stock(db, product));

        await vm.ResumeDraftSaleAsync(draft);
        var line = Assert.Single(vm.CartLines);
        Assert.Equal(3m, line.Quantite);
        Assert.Equal(3540m, vm.TotalTTC);

        vm.MontantRecu = 3540m;
        await vm.ValidateSaleAsync();
        Assert.True(vm.LastCompletedSale != null, string.Join(" | ", messages));
        Assert.False(db.Sales.Any(s => s.Id == draft.Id));
        Assert.Equal(2m, SalesData.Stock(db, product));
        Assert.Equal(5000m + 3540m, CashRegisterService.ComputeExpectedCash(session.Id));
    }

    // A held cart with a promotion resumes at the total it had: the promotion the till applies again
    // is not given back a second time as a global discount.
    [Fact]
    public async Task HeldCart_WithPromotion_ResumesAtTheSameTotal()
    {
        var admin = await SalesData.AdminAsync();
        var product = SalesData.Product(5);
        await PricingAndPromotionService.SavePromotionAsync(new PosPromotion
        {
            Name = "Promo " + SalesData.Tag(), Type = "Pourcentage", DiscountPercent = 10m, ProductId = product.Id, Actif = true,
            DateDebut = DateTime.Today.AddDays(-1), DateFin = DateTime.Today.AddDays(1)
        });
        var (vm, _, _) = await SalesData.PosAsync(admin);
        await vm.ReloadActivePromotionsAsync();
        await SalesData.AddToCartAsync(vm, product, 3);
        Assert.Equal(3186m, vm.TotalTTC);

        var draft = await vm.HoldCartInternalAsync();
        await vm.ResumeDraftSaleAsync(draft!);

        Assert.Equal(3186m, vm.TotalTTC);
    }

    // Issue 37: the till's touch keypad types the amount received (digits, « Exact ») and the
    // selected line's quantity (a first digit replaces it, « +1 » adds one); the totals follow.
    [Fact]
    public async Task TouchKeypad_TypesCashReceived_AndLineQuantity()
    {
        var admin = await SalesData.AdminAsync();
        var (vm, _, _) = await SalesData.PosAsync(admin);
        await SalesData.AddToCartAsync(vm, SalesData.Product(10), 1);

        foreach (var key in new[] { "5", "0", "0", "0" }) vm.TouchNumpadInput(key);
        Assert.Equal(5000m, vm.MontantRecu);
        Assert.Equal(3820m, vm.MonnaieRendue);
        vm.TouchNumpadInput("EXACT");
        Assert.Equal(1180m, vm.MontantRecu);

        vm.TouchNumpadTarget = "Qty";
        vm.TouchNumpadInput("3");
        Assert.Equal(3m, vm.CartLines.Single().Quantite);
        vm.TouchNumpadInput("+1");
        Assert.Equal(4m, vm.CartLines.Single().Quantite);
        Assert.Equal(4720m, vm.TotalTTC);
    }

    // J34: a cashier locks the till and another unlocks it with the PIN set for them; the till then
    // runs under the new cashier and the switch is audited. A wrong PIN unlocks nothing.
    [Fact]
    public async Task LockedTill_IsUnlockedByAnotherCashier_WithTheirPin()
    {
        var admin = await SalesData.AdminAsync();
        var first = await SalesData.SellerAsync(admin);
        var second = await SalesData.SellerAsync(admin);
        var pin = Random.Shared.Next(100000, 999999).ToString();
        await PosQuickAuthService.SetPinAsync(second.Id, pin);
        CurrentSession.CurrentUser = first;
        var vm = new CashModePOSViewModel();
        var typed = Random.Shared.Next(10000, 99999).ToString(); // a wrong PIN: five digits, never the six-digit one
        vm.ShowPosLockSwitchDialogAsync = async _ =>
        {
            var r = await PosQuickAuthService.AuthenticateByPinAsync(typed);
            return (r.Success ? r.User : null, r.MethodLabel);
        };

        await vm.LockPosAsync();
        Assert.Equal(first.Id, CurrentSession.CurrentUser.Id);

        typed = pin;
        await vm.LockPosAsync();

        Assert.Equal(second.Id, CurrentSession.CurrentUser.Id);
        Assert.Equal(second.DisplayName, vm.CurrentUserName);
        using var db = TestEnvironment.Db();
        Assert.True(db.AuditLogs.Any(a => a.Action == "POS_CASHIER_SWITCH" && a.EntityId == second.Id.ToString()));
    }

    // J35: a percentage promotion saved for a product lowers its price at the till.
    [Fact]
    public async Task Promotion_LowersThePriceAtTheTill()
    {
        var admin = await SalesData.AdminAsync();
        var product = SalesData.Product(5);
        await PricingAndPromotionService.SavePromotionAsync(new PosPromotion
        {
            Name = "Promo " + SalesData.Tag(), Type = "Pourcentage", DiscountPercent = 10m, ProductId = product.Id, Actif = true,
            DateDebut = DateTime.Today.AddDays(-1), DateFin = DateTime.Today.AddDays(1)
        });
        var (vm, _, _) = await SalesData.PosAsync(admin);
        await vm.ReloadActivePromotionsAsync();

        await SalesData.AddToCartAsync(vm, product, 2);

        Assert.Equal(2124m, vm.TotalTTC);
        Assert.StartsWith("Promo ", vm.CartLines.Single().AppliedPromoLabel);
    }

    // J19: a quote created with « Envoyer au client après création » ticked is handed to the send
    // window (MainWindow's ShowDocumentShareAsync), whose PDF is prepared from it.
    [Fact]
    public async Task Quote_CreatedWithSendTicked_OpensTheSendWindowWithItsPdf()
    {
        var admin = await SalesData.AdminAsync();
        var customer = SalesData.Customer();
        SalesDocument? sent = null;
        var vm = new CreateSalesDocumentViewModel("Devis", admin) { SendAfterCreationAsync = d => { sent = d; return Task.CompletedTask; } };
        vm.SelectedCustomer = vm.Customers.Single(c => c.Id == customer.Id);
        (vm.Lines[0].Description, vm.Lines[0].PrixUnitaire, vm.SendToCustomerAfterCreation) = ("Prestation", 1000m, true);
        await vm.CreateDocumentCommand.ExecuteAsync(null);

        Assert.StartsWith("DEV-", sent?.Numero);
        var share = DocumentShareService.PrepareSalesDocument(sent!, folder: Path.Combine(TestEnvironment.DataDirectory, "envoi"));
        Assert.Contains(sent!.Numero, PdfFile.Read(share.FilePath).Text);
        Assert.Contains(customer.Nom, share.Message);
    }

    // J25/J56: Clients › « Nouvelle vente » opens the quick-sale window on MainViewModel.POS with
    // that customer chosen.
    [Fact]
    public async Task NewSaleForCustomer_OpensTheSaleWindow_WithThatCustomer()
    {
        CurrentSession.CurrentUser = await SalesData.AdminAsync();
        var customer = SalesData.Customer();
        var main = new MainViewModel();
        var shown = 0;
        main.ShowPOSAsync = () => { shown++; return Task.CompletedTask; };
        var product = SalesData.Product(5m); // created after the program started, as in Articles

        main.Customers.NewSaleForCustomerCommand.Execute(customer);

        Assert.Equal((1, customer.Id), (shown, main.POS.SelectedCustomer.Id));
        Assert.Contains(main.POS.CatalogProducts, p => p.Id == product.Id);
    }
}
