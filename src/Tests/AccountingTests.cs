using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Cloud;
using Mon_Gestionnaire_Pro.Services.Distribution;
using Mon_Gestionnaire_Pro.Services.Fiscal;
using Mon_Gestionnaire_Pro.ViewModels;
using Xunit;

namespace Mon_Gestionnaire_Pro.Tests;

/// <summary>
/// Accounting (issue 6): postings, manual entries, period and year closing, e-invoicing. In the Global
/// collection because closings move the one lock date and the fiscal test changes the fiscal settings.
/// </summary>
[Collection("Global")]
public class AccountingTests
{
    // J19, J59a: a validated cash sale posts VT (411 / 7011 + 4431) and CAI (571 / 411); the trial balance balances
    // and the general ledger labels the sales account's balance on its credit side.
    [Fact]
    public async Task ValidatedSale_PostsSaleAndPaymentEntries_TrialBalanceStaysBalanced()
    {
        var admin = await AdminAsync();
        var sale = await SellAsync(admin, DateTime.Now, null, "Espèces", (NewProduct("Stocke"), 2));

        using var db = TestEnvironment.Db();
        Assert.Equal("VT D411=2360 C4431=360 C7011=2000", Shape(db, "Sale", sale.Id));
        var payment = db.Payments.Single(p => p.SaleId == sale.Id);
        Assert.Equal("CAI D571=2360 C411=2360", Shape(db, "Payment", payment.Id));
        var balance = await AccountingService.GetTrialBalanceAsync(DateTime.Today, DateTime.Today);
        Assert.True(balance.IsEquilibree);
        Assert.Contains(balance.Rows, r => r.Numero == "7011" && r.TotalCredit >= 2000);
        var ledger = await AccountingService.GetGeneralLedgerAsync("7011", DateTime.Today, DateTime.Today);
        Assert.Equal("Créditeur", ledger.Single(s => s.AccountNumero == "7011").SensSoldeFinal);
    }

    // Posting rules: goods and services go to 7011 and 706, Mobile Money to 5212 on the MM journal.
    [Fact]
    public async Task PostingRules_SaleSplitsGoodsAndServices_MobileMoneyPaymentOnItsAccount()
    {
        var admin = await AdminAsync();
        var sale = await SellAsync(admin, DateTime.Now, null, "Mobile Money", (NewProduct("Stocke"), 1), (NewProduct("Service"), 1));

        using var db = TestEnvironment.Db();
        Assert.Equal("VT D411=2360 C4431=360 C7011=1000 C706=1000", Shape(db, "Sale", sale.Id));
        var payment = db.Payments.Single(p => p.SaleId == sale.Id);
        Assert.Equal("MM D5212=2360 C411=2360", Shape(db, "Payment", payment.Id));
    }

    // Posting rules: a purchase receipt debits 6011 + 4452 and credits 401; a supplier payment debits
    // 401 and credits cash (CAI) or the bank account chosen (BQ).
    [Fact]
    public async Task PostingRules_PurchaseReceptionAndSupplierPayments()
    {
        var admin = await AdminAsync();
        using var db = TestEnvironment.Db();
        var id = Random.Shared.Next(1_000_000, int.MaxValue);
        var supplier = new Supplier { Id = id, Name = "Fournisseur " + Tag() };
        var order = new PurchaseOrder { Id = id, Numero = "BC-" + Tag(), SupplierId = id, Supplier = supplier };
        var reception = new PurchaseReception { Id = id, PurchaseOrderId = id, DateReception = DateTime.Now };
        var purchase = await AccountingService.PostPurchaseReceptionEntryAsync(reception, order, 10000m, 1800m, 11800m, db, admin.Id);
        Assert.Equal("AC D4452=1800 D6011=10000 C401=11800", Shape(db, purchase!));

        var cash = new SupplierPayment { Id = id, Numero = "RF-" + Tag(), SupplierId = id, Mode = "Espèces", Montant = 11800m };
        Assert.Equal("CAI D401=11800 C571=11800", Shape(db, (await AccountingService.PostSupplierPaymentEntryAsync(cash, supplier, db, admin.Id))!));
        var bank = new SupplierPayment { Id = id + 1, Numero = "RF-" + Tag(), SupplierId = id, Mode = "Virement", Montant = 5000m, TreasuryAccountId = Acc(db, "5211").Id };
        Assert.Equal("BQ D401=5000 C5211=5000", Shape(db, (await AccountingService.PostSupplierPaymentEntryAsync(bank, supplier, db, admin.Id))!));
    }

    // J59b: a manual entry that does not balance is refused, as are the automatic journals and the
    // cash account 571; a balanced BQ entry is saved.
    [Fact]
    public async Task ManualEntry_UnbalancedOrReservedJournalOrCashAccount_IsRefused()
    {
        var admin = await AdminAsync();
        using var db = TestEnvironment.Db();
        var libelle = "Saisie " + Tag();

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            AccountingService.CreateManualEntryAsync(DateTime.Today, "OD", "", libelle, Lines(db, "6054", 1000m, "5211", 900m), admin.Id));
        Assert.Contains("pas équilibrée", ex.Message);
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            AccountingService.CreateManualEntryAsync(DateTime.Today, "VT", "", libelle, Lines(db, "6054", 1000m, "5211", 1000m), admin.Id));
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            AccountingService.CreateManualEntryAsync(DateTime.Today, "OD", "", libelle, Lines(db, "6054", 1000m, "571", 1000m), admin.Id));
        Assert.False(db.JournalEntries.Any(e => e.Libelle == libelle));

        var entry = await AccountingService.CreateManualEntryAsync(DateTime.Today, "BQ", "", libelle, Lines(db, "6054", 1000m, "5211", 1000m), admin.Id);
        Assert.Equal("BQ D6054=1000 C5211=1000", Shape(db, entry));
        // The entry window reads a French decimal comma as the decimal point.
        Assert.Equal(1250.50m, new Mon_Gestionnaire_Pro.Views.ManualEntryLineItem { DebitText = "1 250,50" }.Debit);
    }

    // The income statement's net result takes every class 6 line, 673 (discounts granted) included.
    [Fact]
    public async Task IncomeStatement_NetResultCountsEveryClass6Account()
    {
        const int year = 2089; // a year no other test opens
        var admin = await AdminAsync();
        await YearAsync(year);
        using var db = TestEnvironment.Db();
        await AccountingService.CreateManualEntryAsync(new DateTime(year, 3, 1), "OD", "", "Fournitures " + Tag(), Lines(db, "6054", 1000m, "5211", 1000m), admin.Id);
        await AccountingService.CreateManualEntryAsync(new DateTime(year, 3, 2), "OD", "", "Escompte " + Tag(), Lines(db, "673", 400m, "5211", 400m), admin.Id);

        var income = await AccountingService.GetIncomeStatementAsync(new DateTime(year, 1, 1), new DateTime(year, 12, 31), false);
        Assert.Equal(-1400m, income!.ResultatNet);
    }

    // J59e: a definitive period closure refuses entries dated up to it and its lock can't be lifted.
    // Closed a few months past the current lock (before 2019 when it runs first, after the 2019 year-end
    // lock otherwise); its entry moves bank to bank only, so the year-end opening entries stay balanced.
    [Fact]
    public async Task PeriodClosure_ThenRefusesEntriesUpToItsDate()
    {
        var admin = await AdminAsync();
        var floor = await AccountingService.GetLockDateAsync() ?? new DateTime(2017, 12, 31);
        var until = new DateTime(floor.Year, floor.Month, 1).AddMonths(4).AddDays(-1);
        await YearAsync(until.Year);
        using var db = TestEnvironment.Db();
        await AccountingService.CreateManualEntryAsync(until.AddDays(-10), "OD", "", "Avant clôture " + Tag(), Lines(db, "5212", 500m, "5211", 500m), admin.Id);

        var closure = await AccountingService.CloturerPeriodeDefinitivementAsync(admin.Id, until, "Test");
        Assert.True(closure.EntriesCount >= 1);
        Assert.Equal(until, await AccountingService.GetLockDateAsync());
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            AccountingService.CreateManualEntryAsync(until.AddDays(-5), "OD", "", "Après clôture " + Tag(), Lines(db, "5212", 500m, "5211", 500m), admin.Id));
        Assert.Contains("verrouillée", ex.Message);
        await Assert.ThrowsAsync<InvalidOperationException>(() => AccountingService.SetPeriodLockAsync(null, admin.Id));
    }

    // J59e: the year closes through the calls CloseFiscalYearWizardWindow makes (checks, inventory,
    // preview, close): result entry, opening entries carrying the customer's balance, year locked.
    [Fact]
    public async Task FiscalYearClose_ThroughWizardCalls_PostsResultAndOpeningEntries()
    {
        const int year = 2019;
        var admin = await AdminAsync();
        var fy = await YearAsync(year);
        var customer = NewCustomer();
        await SellAsync(admin, new DateTime(year, 6, 15, 10, 0, 0), customer, null, (NewProduct("Stocke"), 1));
        using (var odDb = TestEnvironment.Db())
        {
            await AccountingService.CreateManualEntryAsync(new DateTime(year, 2, 1), "OD", "", "Résultat en instance " + Tag(), Lines(odDb, "5211", 300m, "130", 300m), admin.Id);
            // An opening stock on 311, posted as a product's initial stock is.
            await AccountingService.PostInitialStockEntryAsync(NewProduct("Stocke"), 2, 500m, new DateTime(year, 1, 2), odDb, admin.Id);
            await odDb.SaveChangesAsync();
        }

        var checks = await AccountingService.GetClosingPreChecksAsync(fy.Id, null);
        Assert.True(checks.CanClose, string.Join(" | ", checks.Items.Select(i => i.Details)));
        var inventory = await AccountingService.GetClosingInventoryAsync(null, valueDate: fy.DateFin);
        var preview = await AccountingService.PreviewClosingEntriesAsync(fy.Id, inventory.TotalTheoreticalValue);
        await AccountingService.CloseFiscalYearAsync(fy.Id, inventory.TotalTheoreticalValue, null, admin.Id);

        using var db = TestEnvironment.Db();
        var closed = db.FiscalYears.AsNoTracking().Single(f => f.Id == fy.Id);
        Assert.Equal("Cloture", closed.Statut);
        Assert.Equal(preview.ResultatNet, closed.ResultatCloture);
        Assert.True(db.JournalEntries.Any(e => e.FiscalYearId == fy.Id && e.Piece == $"CLOT-{year}-RES"));
        var opening = db.JournalEntries.Include(e => e.Lines).Single(e => e.JournalCode == "AN" && e.Date == new DateTime(year + 1, 1, 1));
        Assert.Contains(opening.Lines, l => l.TiersId == customer.Id && l.Debit == 1180m);
        Assert.Equal(opening.Lines.Sum(l => l.Debit), opening.Lines.Sum(l => l.Credit));
        // The opening stock is cancelled by the close: 311 reopens at the closing stock alone.
        Assert.Equal(1000m, preview.StockInitialAnnule);
        Assert.Equal(inventory.TotalTheoreticalValue, opening.Lines.Where(l => l.AccountId == Acc(db, "311").Id).Sum(l => l.Debit - l.Credit));
        // The closed year's balance sheet lists account 130 once.
        var sheet = await AccountingService.GetBalanceSheetAsync(fy.DateFin);
        Assert.Single(sheet.PassifLines, l => l.Code == "130");
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            AccountingService.CreateManualEntryAsync(new DateTime(year, 12, 1), "OD", "", "Exercice clos " + Tag(), Lines(db, "6054", 500m, "5211", 500m), admin.Id));
    }

    // J59e: the set-up wizard (AccountingWizardWindow) with its defaults (calendar year, history import
    // checked from January 1) creates the year and posts the documents recorded before it existed.
    [Fact]
    public async Task SetupWizard_DefaultDates_CreatesYearAndPostsEarlierDocuments()
    {
        const int year = 2087; // a year no other test opens; the wizard defaults to the current one
        await AdminAsync();
        var sale = new Sale { SaleUid = Guid.NewGuid().ToString(), Numero = "FAC-" + Tag(), DateVente = new DateTime(year, 3, 10, 9, 0, 0), TotalHT = 2000m, TotalTVA = 360m, Total = 2360m, MontantPaye = 2360m };
        var payment = new Payment { Sale = sale, Mode = "Espèces", Montant = 2360m, Date = sale.DateVente };
        using (var db = TestEnvironment.Db()) { db.Payments.Add(payment); db.SaveChanges(); }

        string title = $"Exercice {year}";
        DateTime newYearStart = new(year, 1, 1), yearEnd = new(year, 12, 31), catchupStart = new(year, 1, 1);
        DateTime catchupEnd = newYearStart.AddDays(-1);
        Assert.False(catchupStart > newYearStart); // the Finish check the default date must pass
        using (var dataService = new DataService(AppDbContext.DatabasePath))
        {
            int fiscalYearId = await dataService.InitializeFiscalYearAsync(newYearStart, yearEnd, title);
            Assert.True(await dataService.PerformCatchupTransferAsync(newYearStart, catchupStart, catchupEnd));

            using var db = TestEnvironment.Db();
            var fy = db.FiscalYears.AsNoTracking().Single(f => f.Libelle == title);
            Assert.Equal((fiscalYearId, newYearStart, yearEnd, "Ouvert"), (fy.Id, fy.DateDebut, fy.DateFin, fy.Statut));
            Assert.Equal("VT D411=2360 C4431=360 C7011=2000", Shape(db, "Sale", sale.Id));
            Assert.Equal("CAI D571=2360 C411=2360", Shape(db, "Payment", payment.Id));
            Assert.All(db.JournalEntries.AsNoTracking().Where(e => (e.SourceType == "Sale" && e.SourceId == sale.Id) || (e.SourceType == "Payment" && e.SourceId == payment.Id)),
                e => Assert.Equal(fiscalYearId, e.FiscalYearId));
        }
    }

    // J70: the fiscal settings test the connection and save (Fiscal.TestUrl pointed at the server
    // stand-in, key kept in the secret store), then a validated sale is certified. The OS vault
    // refuses off Windows, so a store is plugged in through CloudSecretStore.Current.
    [ServerTheory]
    [InlineData("CI", "/fne")]
    [InlineData("BJ", "/emecef")]
    public async Task FiscalCertification_SettingsThenSaleIsCertified(string country, string path)
    {
        var admin = await AdminAsync();
        var previousStore = CloudSecretStore.Current;
        CloudSecretStore.Current = new MemorySecretStore();
        try
        {
            var vm = new FiscalSettingsViewModel(TestEnvironment.Db, () => admin);
            await vm.LoadAsync();
            vm.SelectedCountry = FiscalCatalog.Country(country);
            vm.Mode = FiscalModes.Test;
            vm.TestUrl = ServerTheoryAttribute.Url + path;
            vm.TaxpayerId = "3201234567890";
            vm.PointOfSale = "PV1";
            vm.Establishment = "Siège";
            vm.WalkInPhone = "+2250700000000";
            vm.WalkInEmail = "caisse@test.local";
            vm.TestApiKey = "cle-test-" + country;
            await vm.TestConnectionAsync("Test");
            Assert.True(vm.TestResultOk, vm.TestResult);
            await vm.SaveAsync();
            Assert.False(vm.StatusIsError, vm.StatusMessage);

            var sale = await SellAsync(admin, DateTime.Now, null, "Espèces", (NewProduct("Stocke"), 1));
            using var db = TestEnvironment.Db();
            Assert.Equal("Certifiée", await FiscalCertificationService.CertifySaleAsync(db, sale.Id));
            var certified = db.Sales.AsNoTracking().Single(s => s.Id == sale.Id);
            Assert.False(string.IsNullOrWhiteSpace(certified.FiscalNumero));
            Assert.False(string.IsNullOrWhiteSpace(certified.FiscalQr));
        }
        finally
        {
            FiscalConfig.Reset();
            using (var db = TestEnvironment.Db()) FiscalConfig.Save(db);
            CloudSecretStore.Current = previousStore;
        }
    }

    // ── Helpers ──────────────────────────────────────────────────────────────

    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static User? _admin;

    /// <summary>An active administrator (the first-run one if none exists) and an open fiscal year for today.</summary>
    private static async Task<User> AdminAsync()
    {
        await Gate.WaitAsync();
        try
        {
            await YearAsync(DateTime.Today.Year);
            if (_admin != null) return _admin;
            using var db = TestEnvironment.Db();
            _admin = db.Users.FirstOrDefault(u => u.Role == "Administrateur" && u.Actif);
            if (_admin == null)
            {
                try { _admin = FirstRunService.CreateAdministrator(db, "Admin Compta", "admin.compta@test.local", "Compta#2024-Test", "Compta#2024-Test").admin; }
                catch (InvalidOperationException) { _admin = db.Users.First(u => u.Role == "Administrateur" && u.Actif); }
            }
            return _admin;
        }
        finally { Gate.Release(); }
    }

    private static async Task<FiscalYear> YearAsync(int year)
    {
        using var db = TestEnvironment.Db();
        var mid = new DateTime(year, 6, 1);
        var fy = AccountingService.GetActiveFiscalYearForDate(mid, db);
        if (fy != null) return fy;
        try { return await AccountingService.CreateFiscalYearAsync($"Exercice {year}", new DateTime(year, 1, 1), new DateTime(year, 12, 31)); }
        catch (InvalidOperationException) { return AccountingService.GetActiveFiscalYearForDate(mid, db)!; } // opened by another class
    }

    private static string Tag() => Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();

    /// <summary>A product at 1 180 TTC (1 000 HT at 18 %), 10 in stock.</summary>
    private static Product NewProduct(string itemType)
    {
        using var db = TestEnvironment.Db();
        var tag = Tag();
        var p = new Product { Name = "Article " + tag, Reference = "CP-" + tag, Price = 1180m, PrixAchat = 500m, Quantity = 10, TauxTva = 18m, Categorie = "CP-" + tag, ItemType = itemType };
        db.Products.Add(p);
        db.SaveChanges();
        return p;
    }

    private static Customer NewCustomer()
    {
        using var db = TestEnvironment.Db();
        var c = new Customer { Nom = "Client " + Tag() };
        db.Customers.Add(c);
        db.SaveChanges();
        return c;
    }

    /// <summary>Validates a sale the way the sale screens do; paid in full by <paramref name="mode"/>, or on credit when null.</summary>
    private static async Task<Sale> SellAsync(User seller, DateTime date, Customer? customer, string? mode, params (Product Product, decimal Qty)[] items)
    {
        var lines = items.Select(i => new SaleLineInput
        {
            ProductId = i.Product.Id, ProductName = i.Product.Name, Reference = i.Product.Reference,
            Quantite = i.Qty, PrixUnitaireTTC = 1180m, TauxTva = 18m, CoutAchatUnitaire = 500m
        }).ToList();
        var totals = SaleService.CalculateTotals(lines, 0m, "%");
        var paid = mode == null ? 0m : totals.TotalTTC;
        var payments = mode == null ? new List<SalePaymentInput>() : [new SalePaymentInput { Mode = mode, Montant = paid }];
        return await SaleService.ExecuteSaleTransactionAsync(lines, payments, customer, date, totals.TotalTTC, totals.SousTotalHT,
            totals.TotalTVA, totals.TotalRemise, paid, paid, 0m, seller.Id, null);
    }

    private static Account Acc(AppDbContext db, string numero) => db.Accounts.AsNoTracking().Single(a => a.Numero == numero);

    private static List<ManualJournalLineInput> Lines(AppDbContext db, string debit, decimal debitAmount, string credit, decimal creditAmount) =>
    [
        new ManualJournalLineInput { AccountId = Acc(db, debit).Id, Debit = debitAmount },
        new ManualJournalLineInput { AccountId = Acc(db, credit).Id, Credit = creditAmount },
    ];

    /// <summary>The single entry posted for a source, as "JOURNAL D&lt;account&gt;=amount … C&lt;account&gt;=amount …".</summary>
    private static string Shape(AppDbContext db, string sourceType, int sourceId) =>
        Shape(db, db.JournalEntries.AsNoTracking().Include(e => e.Lines).Single(e => e.SourceType == sourceType && e.SourceId == sourceId));

    private static string Shape(AppDbContext db, JournalEntry entry)
    {
        var sides = entry.Lines
            .Select(l => (Debit: l.Debit > 0, Text: $"{(l.Debit > 0 ? "D" : "C")}{db.Accounts.AsNoTracking().Single(a => a.Id == l.AccountId).Numero}={(l.Debit > 0 ? l.Debit : l.Credit):0}"))
            .OrderByDescending(s => s.Debit).ThenBy(s => s.Text, StringComparer.Ordinal);
        return entry.JournalCode + " " + string.Join(" ", sides.Select(s => s.Text));
    }

    private sealed class MemorySecretStore : ICloudSecretStore
    {
        private readonly Dictionary<string, byte[]> _secrets = new();
        public bool IsSupported => true;
        public void Save(string name, byte[] secret) => _secrets[name] = secret;
        public byte[]? Load(string name) => _secrets.GetValueOrDefault(name);
        public void Delete(string name) => _secrets.Remove(name);
    }
}

/// <summary>
/// A theory that needs the server stand-in (stubs/Server, started by .ci/run before the tests): skipped
/// only when nothing answers on <see cref="Url"/>. The probe accepts any certificate, so a server that
/// answers but isn't trusted still runs the test and fails there.
/// </summary>
public sealed class ServerTheoryAttribute : TheoryAttribute
{
    public const string Url = "https://127.0.0.1:5443";

    private static readonly Lazy<bool> Answers = new(() =>
    {
        try
        {
            using var handler = new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true };
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(5) };
            client.GetAsync(Url + "/api/status").GetAwaiter().GetResult();
            return true;
        }
        catch (Exception) { return false; }
    });

    public ServerTheoryAttribute()
    {
        if (!Answers.Value) Skip = $"Le serveur de test {Url} ne répond pas (stubs/Server/start.sh doit être lancé avant les tests).";
    }
}
