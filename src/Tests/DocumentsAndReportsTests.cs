using System.Diagnostics;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Documents;
using Mon_Gestionnaire_Pro.Services.Help;
using Mon_Gestionnaire_Pro.Services.Reports;
using Mon_Gestionnaire_Pro.ViewModels;
using QuestPDF.Fluent;
using Xunit;

namespace Mon_Gestionnaire_Pro.Tests;

/// <summary>PDF text read back with poppler's pdftotext: whitespace collapsed, and the page count.</summary>
internal static class PdfFile
{
    public static (string Text, int Pages) Read(string path)
    {
        var psi = new ProcessStartInfo("pdftotext") { RedirectStandardOutput = true, UseShellExecute = false };
        psi.ArgumentList.Add("-enc"); psi.ArgumentList.Add("UTF-8");
        psi.ArgumentList.Add(path); psi.ArgumentList.Add("-");
        using var process = Process.Start(psi)!;
        var raw = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        return (Norm(raw), raw.Count(c => c == '\f'));
    }

    /// <summary>Whitespace (narrow no-break spaces of French amounts included) as single spaces.</summary>
    public static string Norm(string text) => Regex.Replace(text, @"\s+", " ");

    public static string TempFile(string name) =>
        Path.Combine(Directory.CreateTempSubdirectory("mgp-pdf-").FullName, name);
}

/// <summary>Manual, training guide and samples, sales documents, reports, report history and dashboard
/// (issues 5 and 11). In the Global collection: the PDFs read the settings other tests change.</summary>
[Collection("Global")]
public class DocumentsAndReportsTests
{
    // --manuel / --formation: every help topic (title and opening paragraph) is in the PDF, pages numbered.
    [Fact]
    public void ManualAndTrainingGuide_HoldEveryTopicWithPageNumbers()
    {
        foreach (var (generate, topics, title) in new (Action<string>, IReadOnlyList<HelpTopic>, string)[]
                 {
                     (p => ManualPdfService.Generate(p), HelpService.Topics, "Manuel utilisateur"),
                     (p => ManualPdfService.GenerateTrainingGuide(p), HelpService.TrainingModules, "Guide de formation")
                 })
        {
            var path = PdfFile.TempFile("guide.pdf");
            generate(path);
            var (text, pages) = PdfFile.Read(path);
            Assert.Contains(title, text);
            Assert.NotEmpty(topics);
            Assert.True(pages > topics.Count, $"{title}: {pages} pages for {topics.Count} chapters");
            Assert.Contains($"Page 2 / {pages}", text);
            foreach (var topic in topics)
            {
                Assert.Contains(topic.Title, text);
                var paragraph = topic.Blocks.FirstOrDefault(b => b.Kind == MarkdownBlockKind.Paragraph)?.Text ?? "";
                Assert.Contains(PdfFile.Norm(paragraph.Replace("*", "").Replace("`", "")), text);
            }
        }
    }

    // --generate-samples: one PDF per returned path, each showing the sample's lines.
    [Fact]
    public void GenerateSamples_WritesEveryPdfWithTheSampleData()
    {
        var dir = Path.GetDirectoryName(PdfFile.TempFile("x"))!;
        var paths = DocumentSampleGenerator.GenerateAllVerificationSamples(dir);

        Assert.True(paths.Count >= 15, $"{paths.Count} samples");
        Assert.Equal(paths.Count, Directory.GetFiles(dir, "*.pdf").Length);
        foreach (var path in paths)
        {
            var (text, _) = PdfFile.Read(path);
            Assert.True(text.Contains("Ordinateur Portable Dell") || text.Contains("Fourniture et composant"), Path.GetFileName(path));
        }
        // The 45-line sample breaks over several pages and keeps every line.
        var (longText, longPages) = PdfFile.Read(paths.Single(p => p.Contains("45Lignes")));
        Assert.True(longPages > 1);
        for (var i = 1; i <= 45; i++) Assert.Contains($"ART-{i:D3}", longText);
    }

    // J62b: the « Bandeau Latéral » invoice shows the customer's details, not the company's, under « Facturé à ».
    [Fact]
    public void BandeauLateralInvoice_ShowsTheCustomerUnderBilledTo()
    {
        var model = DocumentSampleData.CreateSampleDocument("Facture", DocumentTemplateIds.BandeauLateral, "A4");
        var path = PdfFile.TempFile("bandeau-lateral.pdf");
        DocumentPdfGenerator.GeneratePdf(model, path);
        var (text, _) = PdfFile.Read(path);
        Assert.Contains("Facturé à", text);
        Assert.Contains(model.CustomerEmail, text);
        Assert.Contains(model.CustomerAddress, text);
    }

    /// <summary>A final invoice (Facture de vente) on credit through the program's document service; HT 1 000 a unit, VAT 18 %.</summary>
    private static async Task<Sale> InvoiceAsync(User admin, Customer customer, Product product, IEnumerable<(string Label, decimal Qty)> lines, int? sellerId = null)
    {
        using var db = TestEnvironment.Db();
        var doc = await SalesDocumentService.CreateDocumentAsync(db,
            new SalesDocument { TypeDocument = "Facture de vente", CustomerId = customer.Id, DateEmission = DateTime.Now, CommercialId = sellerId },
            lines.Select(l => new SalesDocumentLine { ProductId = product.Id, Description = l.Label, Quantite = l.Qty, PrixUnitaire = 1000m, TauxTva = 18m }).ToList(),
            admin, isDraft: false);
        return db.Sales.AsNoTracking().Single(s => s.Numero == doc.Numero);
    }

    // J21: the A4 invoice of a real sale, opened as the sale detail window does, holds every line and
    // the totals, over as many pages as it needs; the 80 mm receipt holds them too.
    [Fact]
    public async Task SaleInvoiceAndReceipt_HoldEveryLineAndTheTotals()
    {
        var admin = await SalesData.AdminAsync();
        CurrentSession.CurrentUser = admin;
        var tag = SalesData.Tag();
        var lines = Enumerable.Range(1, 40).Select(i => ($"Ligne {tag} n{i:D2}", 1m)).ToList();
        var sale = await InvoiceAsync(admin, SalesData.Customer(), SalesData.Product(100), lines);
        var vm = new SaleDetailViewModel(sale.Id);

        var invoice = PdfFile.TempFile("facture.pdf");
        PdfExportService.GenerateSaleInvoicePdf(vm.SaleEntity, invoice, vm.DocumentLanguage);
        var (text, pages) = PdfFile.Read(invoice);
        Assert.True(pages > 1, $"{pages} page(s) for 40 lines");
        Assert.Contains(sale.NumeroDisplay, text);
        foreach (var (label, _) in lines) Assert.Contains(label, text);
        Assert.Contains($"{40000m:N0}", text);   // total HT
        Assert.Contains($"{7200m:N0}", text);    // VAT
        Assert.Contains($"{47200m:N0}", text);   // total TTC

        var receipt = PdfFile.TempFile("ticket.pdf");
        PdfExportService.GenerateReceiptPdf(vm.SaleEntity, receipt, vm.DocumentLanguage);
        var (receiptText, _) = PdfFile.Read(receipt);
        foreach (var (label, _) in lines) Assert.Contains(label, receiptText);
        Assert.Contains($"{47200m:N0}", receiptText);
        using var pdf = PdfSharp.Pdf.IO.PdfReader.Open(receipt, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
        Assert.InRange(pdf.Pages[0].Width.Millimeter, 79, 81);
    }

    // J21: a sale paid in part at the till and settled later the same day (« Encaisser ») is
    // printed on its invoice with cash payment terms.
    [Fact]
    public async Task SaleInvoice_SettledLaterTheSameDay_IsPrintedAsCash()
    {
        var admin = await SalesData.AdminAsync();
        CurrentSession.CurrentUser = admin;
        var product = SalesData.Product(5);
        var line = new SaleLineInput { ProductId = product.Id, ProductName = product.Name, Reference = product.Reference, Quantite = 1, PrixUnitaireTTC = 1180m, CoutAchatUnitaire = 500m, TauxTva = 18m };
        var t = SaleService.CalculateTotals([line], 0m, "%");
        var sale = await SaleService.ExecuteSaleTransactionAsync([line], [new SalePaymentInput { Montant = 500m }], SalesData.Customer(), DateTime.Now,
            t.TotalTTC, t.SousTotalHT, t.TotalTVA, t.TotalRemise, 500m, 500m, 0m, admin.Id, null);
        using (var db = TestEnvironment.Db())
            await SaleService.RegisterCustomerPaymentAsync(db, sale.Id, 680m, "Espèces", null, DateTime.Now, admin.Id);

        var vm = new SaleDetailViewModel(sale.Id);
        Assert.Equal("Comptant", DocumentModel.FromSale(vm.SaleEntity, "Facture", false, vm.DocumentLanguage).ConditionsPaiement);
    }

    // J60r, J61r: a catalog report run from the reports page for a period shows the totals of the
    // sales it covers, writes its PDF and .xlsx into the reports folder with GeneratedReport rows,
    // and the history reopens a report and deletes one with its file.
    [Fact]
    public async Task SalesByCustomerReport_TotalsMatchTheSales_ExportsAndDeletes()
    {
        var admin = await SalesData.AdminAsync();
        CurrentSession.CurrentUser = admin;
        var customer = SalesData.Customer();
        var product = SalesData.Product(100);
        await InvoiceAsync(admin, customer, product, [("Article A", 1m)]);
        await InvoiceAsync(admin, customer, product, [("Article B", 2m)]);

        var reports = new ReportsViewModel(null, admin);
        string? error = null;
        reports.ShowMessageAsync = m => { error = m; return Task.CompletedTask; };
        Assert.True(await reports.OpenReportForPeriodAsync("V3", DateTime.Today, DateTime.Today, ReportPeriod.Personnalisee,
            new() { ["client"] = customer.Id.ToString() }));
        var viewer = reports.Viewer!;
        Assert.False(viewer.HasError, viewer.ErrorMessage);
        Assert.Equal(1, viewer.TotalRows);
        var caHt = viewer.Columns.ToList().FindIndex(c => c.Key == "CaHT");
        var total = viewer.Rows.Single(r => r.IsTotal);
        Assert.Equal(viewer.Columns[caHt].Format(3000d), total.Cells[caHt]);

        await viewer.ExportPdfCommand.ExecuteAsync(null);
        var pdfReport = reports.LastGenerated;
        await viewer.ExportExcelCommand.ExecuteAsync(null);
        var xlsxReport = reports.LastGenerated;
        Assert.Null(error);
        Assert.NotNull(pdfReport);
        Assert.NotNull(xlsxReport);
        Assert.NotEqual(pdfReport.Id, xlsxReport.Id);
        foreach (var report in new[] { pdfReport, xlsxReport })
        {
            Assert.Equal(ReportStorageService.EnsureDirectory(), Path.GetDirectoryName(report.CheminFichier));
            Assert.True(File.Exists(report.CheminFichier));
        }
        var (pdfText, _) = PdfFile.Read(pdfReport.CheminFichier);
        Assert.Contains("Client : " + customer.Nom, pdfText);   // the filter is named, not its id
        Assert.Contains(PdfFile.Norm(total.Cells[caHt]), pdfText);
        Assert.Contains(PdfFile.Norm(viewer.Columns[caHt].Format(3540d)), pdfText);

        using (var wb = new XLWorkbook(xlsxReport.CheminFichier))
        {
            var ws = wb.Worksheet(1);
            var dataRow = ws.CellsUsed().Single(c => c.GetString() == customer.Nom).Address.RowNumber;
            var col = ws.Row(dataRow - 1).CellsUsed().Single(c => c.GetString() == "CA HT net").Address.ColumnNumber;
            Assert.Equal("Total", ws.Cell(dataRow + 1, 1).GetString());
            Assert.Equal(2d, ws.Cell(dataRow + 1, col - 1).GetDouble());
            Assert.Equal(3000d, ws.Cell(dataRow + 1, col).GetDouble());
            Assert.Equal(3540d, ws.Cell(dataRow + 1, col + 1).GetDouble());
        }

        string? opened = null;
        reports.OpenFileAsync = p => { opened = p; return Task.CompletedTask; };
        var history = new GeneratedReportsViewModel(reports, admin, () => TestEnvironment.Db());
        await history.InitializeAsync();
        history.SelectedItem = history.Reports.Single(r => r.Id == xlsxReport.Id);
        await history.OpenCommand.ExecuteAsync(null);
        Assert.Equal(xlsxReport.CheminFichier, opened);
        history.SelectedItem = history.Reports.Single(r => r.Id == pdfReport.Id);
        await history.DeleteCommand.ExecuteAsync(null);
        Assert.False(File.Exists(pdfReport.CheminFichier));
        using var db = TestEnvironment.Db();
        Assert.False(db.GeneratedReports.Any(g => g.Id == pdfReport.Id));
        Assert.True(db.GeneratedReports.Any(g => g.Id == xlsxReport.Id));
    }

    // J60r: a period with no data gives an empty report and still writes both files, not a failure.
    [Fact]
    public async Task ReportOfAnEmptyPeriod_IsEmptyAndStillExports()
    {
        var admin = await SalesData.AdminAsync();
        CurrentSession.CurrentUser = admin;
        var reports = new ReportsViewModel(null, admin);
        string? error = null;
        reports.ShowMessageAsync = m => { error = m; return Task.CompletedTask; };
        var day = new DateTime(1990, 1, 15);
        Assert.True(await reports.OpenReportForPeriodAsync("V1", day, day, ReportPeriod.Personnalisee));
        var viewer = reports.Viewer!;
        Assert.False(viewer.HasError, viewer.ErrorMessage);
        Assert.True(viewer.IsEmpty);

        await viewer.ExportPdfCommand.ExecuteAsync(null);
        var pdfReport = reports.LastGenerated;
        await viewer.ExportExcelCommand.ExecuteAsync(null);
        var xlsxReport = reports.LastGenerated;
        Assert.Null(error);
        Assert.Contains(viewer.EmptyMessage, PdfFile.Read(pdfReport!.CheminFichier).Text);
        using var wb = new XLWorkbook(xlsxReport!.CheminFichier);
        Assert.Contains(wb.Worksheet(1).CellsUsed(), c => c.GetString() == viewer.EmptyMessage);
    }

    /// <summary>A supplier added through the supplier form, and an order of the parts' sum at cost HT (VAT 18 %)
    /// received today in those parts, through the purchase services.</summary>
    private static async Task<Supplier> ReceivedPurchaseAsync(User admin, Product product, decimal cost, params decimal[] parts)
    {
        var tag = SalesData.Tag();
        var form = new AddSupplierViewModel { Name = "Fournisseur DR " + tag, Email = $"dr{tag}@fournisseur.test" };
        form.Save();
        Assert.Equal(string.Empty, form.ErrorMessage);
        using var db = TestEnvironment.Db();
        var supplier = db.Suppliers.AsNoTracking().Single(s => s.Name == form.Name);
        var order = await PurchaseOrderService.SaveAsync(new PurchaseOrderRequest
        {
            SupplierId = supplier.Id,
            Lines = { new() { ProductId = product.Id, ProductName = product.Name, Reference = product.Reference, Quantite = parts.Sum(), CoutUnitaireHT = cost } }
        }, admin);
        var lineId = db.PurchaseLines.Single(l => l.PurchaseOrderId == order.Id).Id;
        foreach (var qty in parts)
            await PurchaseReceptionService.ReceiveAsync(new ReceptionRequest { PurchaseOrderId = order.Id, Lines = { new() { PurchaseLineId = lineId, Quantite = qty } } }, admin);
        return supplier;
    }

    // J60r: every report of the catalog the reports page lists runs for a period holding a sale and a
    // purchase reception and is written as PDF and .xlsx into the reports folder with a GeneratedReport
    // row, through the page's generation zone. Reports that need a choice open in the viewer, where it
    // is made and the export run; K4 opens in the accounting page, so it is exported as the history
    // regenerates it; K6 (VAT statement) exists in PDF only and says so.
    [Fact]
    public async Task EveryCatalogReport_ExportsPdfAndExcelForAPeriodWithData()
    {
        var admin = await SalesData.AdminAsync();
        CurrentSession.CurrentUser = admin;
        var product = SalesData.Product(100);
        await InvoiceAsync(admin, SalesData.Customer(), product, [("Article", 1m)]);
        await ReceivedPurchaseAsync(admin, product, 400m, 2m);

        var reports = new ReportsViewModel(null, admin) { CustomStart = DateTime.Today, CustomEnd = DateTime.Today };
        string? error = null;
        int? accountingTab = null;
        reports.ShowMessageAsync = m => { error = m; return Task.CompletedTask; };
        reports.OpenAccountingAsync = (tab, _, _, _) => { accountingTab = tab; return Task.CompletedTask; };
        await reports.LoadAsync();
        reports.ExportPeriodIndex = ReportPeriod.Personnalisee;
        Assert.Equal(ReportCatalog.All.Select(r => r.Id), reports.ExportTypes.Select(i => i.Id));

        var failures = new List<string>();
        foreach (var item in reports.ExportTypes.ToList())
            foreach (var format in new[] { "PDF", "Excel" })
            {
                var where = $"{item.Id} {item.Definition.Name} ({format})";
                (error, accountingTab) = (null, null);
                reports.CloseViewer();
                reports.SelectedExportType = item;
                if (format == "PDF") reports.ExportPdf = true; else reports.ExportExcel = true;
                var before = reports.LastGenerated;
                await reports.GenerateSelectedAsync();
                if (reports.Viewer is { } viewer)
                {
                    foreach (var filter in viewer.Filters)
                        if (filter.Definition.Key == "product") filter.SetValue(product.Id.ToString());
                        else if (filter.Definition.Key == "serial") filter.SetValue("SN-" + SalesData.Tag());
                    await viewer.RefreshCommand.ExecuteAsync(null);
                    if (viewer.HasError) { failures.Add($"{where}: {viewer.ErrorMessage}"); continue; }
                    await (format == "PDF" ? viewer.ExportPdfCommand : viewer.ExportExcelCommand).ExecuteAsync(null);
                }
                else if (accountingTab != null)
                {
                    using var db = TestEnvironment.Db();
                    var context = new ReportContext(db, admin, ReportPeriod.Resolve(ReportPeriod.Personnalisee, DateTime.Today, DateTime.Today));
                    try { await reports.OnReportGeneratedAsync(await ReportExportService.ExportAsync(item.Definition, context, format), print: false); }
                    catch (Exception ex) { error = ex.Message; }
                }
                if (item.Id == "K6" && format == "Excel")
                {
                    if (error?.Contains("qu'en PDF") != true) failures.Add($"{where}: {error ?? "no PDF-only message"}");
                    continue;
                }
                var report = ReferenceEquals(reports.LastGenerated, before) ? null : reports.LastGenerated;
                if (error != null || report == null) { failures.Add($"{where}: {error ?? "nothing generated"}"); continue; }
                using (var db = TestEnvironment.Db())
                    if (!db.GeneratedReports.Any(g => g.Id == report.Id && g.ReportId == item.Id && g.Format == format))
                        failures.Add($"{where}: no GeneratedReport row");
                if (!File.Exists(report.CheminFichier) || new FileInfo(report.CheminFichier).Length == 0
                    || Path.GetDirectoryName(report.CheminFichier) != ReportStorageService.EnsureDirectory()
                    || Path.GetExtension(report.CheminFichier) != (format == "PDF" ? ".pdf" : ".xlsx"))
                    failures.Add($"{where}: bad file {report.CheminFichier}");
            }
        Assert.True(failures.Count == 0, string.Join(Environment.NewLine, failures));
    }

    // J60r: « Achats par fournisseur » filtered on a supplier totals that supplier's order received in
    // two parts: receptions, purchases HT and VAT as the receptions hold them, and the debt left.
    [Fact]
    public async Task PurchasesBySupplierReport_TotalsMatchTheReceptions()
    {
        var admin = await SalesData.AdminAsync();
        CurrentSession.CurrentUser = admin;
        var supplier = await ReceivedPurchaseAsync(admin, SalesData.Product(0), 400m, 2m, 3m);
        List<PurchaseReception> receptions;
        decimal debt;
        using (var db = TestEnvironment.Db())
        {
            receptions = db.PurchaseReceptions.AsNoTracking().Where(r => r.PurchaseOrder!.SupplierId == supplier.Id).ToList();
            debt = (await SupplierDebtService.GetSupplierBalanceAsync(db, supplier.Id)).SoldeDu;
        }
        Assert.Equal((2, 2000m, 360m, 2360m), (receptions.Count, receptions.Sum(r => r.TotalHT), receptions.Sum(r => r.TotalTVA), debt));

        var reports = new ReportsViewModel(null, admin);
        Assert.True(await reports.OpenReportForPeriodAsync("A1", DateTime.Today, DateTime.Today, ReportPeriod.Personnalisee,
            new() { ["supplier"] = supplier.Id.ToString() }));
        var viewer = reports.Viewer!;
        Assert.False(viewer.HasError, viewer.ErrorMessage);
        Assert.Equal(1, viewer.TotalRows);
        var row = viewer.Rows.Single(r => !r.IsTotal);
        string Cell(ReportRow r, string key, double expected)
        {
            var i = viewer.Columns.ToList().FindIndex(c => c.Key == key);
            Assert.Equal(viewer.Columns[i].Format(expected), r.Cells[i]);
            return r.Cells[i];
        }
        Assert.Equal(supplier.Name, row.Cells[0]);
        Cell(row, "NbCommandes", 1); Cell(row, "NbReceptions", 2);
        Cell(row, "AchatsHT", 2000); Cell(row, "NetHT", 2000); Cell(row, "TVA", 360); Cell(row, "SoldeDu", 2360);
        var total = viewer.Rows.Single(r => r.IsTotal);
        Cell(total, "NetHT", (double)receptions.Sum(r => r.TotalHT));
        Cell(total, "TVA", (double)receptions.Sum(r => r.TotalTVA));
        Cell(total, "SoldeDu", (double)debt);
        Assert.Contains(viewer.Cards, c => c.Label == "Achats nets HT" && c.Value == ReportValue.FormatAmount(2000));
    }

    // J16, J17: the dashboard's figures reflect a sale made (a seller's dashboard counts only their
    // sales), and its financial report PDF carries them.
    [Fact]
    public async Task Dashboard_ShowsTheFiguresOfASaleMade()
    {
        var admin = await SalesData.AdminAsync();
        CurrentSession.CurrentUser = admin;
        var tag = SalesData.Tag();
        var addUser = new AddUserViewModel { Nom = "Vendeur " + tag, Email = $"vendeur.{tag}@test.local", Role = "Vendeur", Password = "Vendeur#2024-Test" };
        await addUser.SaveCommand.ExecuteAsync(null);
        Assert.False(addUser.HasError, addUser.ErrorMessage);
        User seller;
        using (var db = TestEnvironment.Db()) seller = db.Users.Single(u => u.Email == addUser.Email);
        await InvoiceAsync(admin, SalesData.Customer(), SalesData.Product(100), [("Article " + tag, 3m)], seller.Id);

        CurrentSession.CurrentUser = seller;
        try
        {
            var vm = new DashboardViewModel();
            for (var i = 0; i < 200 && vm.IsLoading; i++) await Task.Delay(50);
            Assert.False(vm.IsLoading);
            Assert.Equal(1, vm.NombreVentes);
            Assert.Equal(3000m, vm.ChiffreAffairesHT);
            Assert.Equal(3540m, vm.ChiffreAffairesTTC);
            Assert.Equal(540m, vm.ChiffreAffairesTVA);

            var report = PdfFile.TempFile("bilan_financier.pdf");
            vm.ExportFinancialReportCallbackAsync = data => Task.Run(() => PdfExportService.GenerateFinancialReportPdf(data, report));
            await vm.ExportFinancialReportCommand.ExecuteAsync(null);
            var (text, _) = PdfFile.Read(report);
            Assert.Contains("Chiffre d'affaires HT", text);
            Assert.Contains(PdfFile.Norm(AppConfig.FormatAmount(3000m)), text);
            Assert.Contains(PdfFile.Norm(AppConfig.FormatAmount(3540m)), text);
        }
        finally { CurrentSession.CurrentUser = admin; }
    }

    // J16: a sale below its purchase cost is in the dashboard's loss-sales alert, and its details
    // window gets that line.
    [Fact]
    public async Task Dashboard_LossSalesAlert_ListsASaleBelowCost()
    {
        var admin = await SalesData.AdminAsync();
        CurrentSession.CurrentUser = admin;
        var product = SalesData.Product(10);
        var line = new SaleLineInput { ProductId = product.Id, ProductName = product.Name, Reference = product.Reference, Quantite = 1m, PrixUnitaireTTC = 1180m, CoutAchatUnitaire = 1500m, TauxTva = 18m };
        var t = SaleService.CalculateTotals([line], 0m, "%");
        await SaleService.ExecuteSaleTransactionAsync([line], [new SalePaymentInput { Mode = "Espèces", Montant = t.TotalTTC }], null, DateTime.Now,
            t.TotalTTC, t.SousTotalHT, t.TotalTVA, t.TotalRemise, t.TotalTTC, t.TotalTTC, 0m, admin.Id, null);

        var vm = new DashboardViewModel();
        for (var i = 0; i < 200 && vm.IsLoading; i++) await Task.Delay(50);
        System.Collections.IEnumerable? shown = null;
        vm.ShowAlertDetailsDialogAsync = (_, _, items, _) => { shown = items; return Task.CompletedTask; };
        await vm.ShowLossSalesCommand.ExecuteAsync(null);
        Assert.NotNull(shown);
        Assert.Contains(shown.Cast<object>(), row => row.ToString()!.Contains(product.Name));
    }

    // J16, J17: « Tout voir » and the financial report's top 10 list the products by revenue, best first.
    [Fact]
    public async Task Dashboard_TopProducts_AreListedByRevenue()
    {
        var admin = await SalesData.AdminAsync();
        CurrentSession.CurrentUser = admin;
        await SalesData.SellAsync(admin, SalesData.Product(10), 1m, null, "Espèces");
        await SalesData.SellAsync(admin, SalesData.Product(10), 2m, null, "Espèces");

        var vm = new DashboardViewModel();
        for (var i = 0; i < 200 && vm.IsLoading; i++) await Task.Delay(50);
        IReadOnlyList<TopProductItem> shown = [], printed = [];
        vm.ShowAllTopProductsDialogAsync = (items, _) => { shown = items; return Task.CompletedTask; };
        vm.ExportFinancialReportCallbackAsync = data => { printed = data.TopProducts; return Task.CompletedTask; };
        await vm.ShowAllTopProductsCommand.ExecuteAsync(null);
        await vm.ExportFinancialReportCommand.ExecuteAsync(null);
        Assert.Equal(shown.Select(p => p.TotalRevenue).OrderDescending(), shown.Select(p => p.TotalRevenue));
        Assert.Equal(shown.Take(10), printed);
    }

    // J62b: the « Bandeau Noir », « Facture FNE » and « SYSCOHADA Révisé » invoices show the company's name and
    // legal number, the customer's name and address, every line's designation and the total. Issue 43: so do the
    // page layouts of BuildDocument (classic, side band) as far as they print them.
    [Fact]
    public void DedicatedTemplateInvoices_ShowCompanyCustomerLinesAndTotal()
    {
        var before = (AppConfig.CompanyName, AppConfig.Rccm, AppConfig.Ncc);
        (AppConfig.CompanyName, AppConfig.Rccm, AppConfig.Ncc) = ("Boutique Modèle", "CI-ABJ-2026-B-12345", "2612345X");
        try
        {
            foreach (var template in new[] { DocumentTemplateIds.BandeauNoir, DocumentTemplateIds.FactureFne, DocumentTemplateIds.Syscohada })
            {
                var model = DocumentSampleData.CreateSampleDocument("Facture", template, "A4");
                model.MontantRecu = 12345; // received apart from the total: the total is printed only as the total
                var path = PdfFile.TempFile("facture.pdf");
                DocumentPdfGenerator.GeneratePdf(model, path);
                var (text, _) = PdfFile.Read(path);
                var legal = template == DocumentTemplateIds.FactureFne ? AppConfig.Ncc : AppConfig.Rccm;
                foreach (var s in new[] { AppConfig.CompanyName, legal, model.CustomerName, model.CustomerAddress, $"{model.TotalTTC:N0}" }
                             .Concat(model.Lines.Select(l => l.Designation[..18])))
                    Assert.True(text.Contains(PdfFile.Norm(s)), $"{template}: {s}");
                Assert.Equal(template == DocumentTemplateIds.Syscohada ? 0 : 1, Regex.Count(text, "à la somme de")); // the amount in words reads once
                Assert.True(template != DocumentTemplateIds.FactureFne || text.Contains(PdfFile.Norm($"{model.ModePaiement} : {model.MontantRecu:N2}")), "FNE: paid");
            }
            // The page layouts built by BuildDocument (DocumentSettings.LayoutStyle) on A4, A5 and no paper size
            // (read as A4): the header shows the number, the page the whole customer's name, every line apart and
            // the amount in words once.
            foreach (var (layout, paper) in new[] { (DocumentLayoutStyles.Standard, "A4"), (DocumentLayoutStyles.Standard, "A5"), (DocumentLayoutStyles.Sidebar, null) })
            {
                var model = DocumentSampleData.CreateSampleDocument("Facture", DocumentTemplateIds.Classique, "A4");
                (model.Settings.LayoutStyle, model.Settings.FactureFormat) = (layout, paper);
                var path = PdfFile.TempFile("facture.pdf");
                Document.Create(c => DocumentPdfGenerator.BuildDocument(c, model)).GeneratePdf(path);
                var (text, _) = PdfFile.Read(path);
                foreach (var s in new[] { model.Numero, model.CustomerName }.Concat(model.Lines.Select(l => l.Designation[..18])))
                    Assert.True(text.Contains(PdfFile.Norm(s)), $"{layout} {paper}: {s}");
                Assert.Equal(1, Regex.Count(text, "à la somme de"));
                if (layout != DocumentLayoutStyles.Sidebar) continue;
                // The side band (45 points) runs down the page's left edge: the content starts to its right.
                using (var bbox = Process.Start("pdftotext", new[] { "-bbox", "-enc", "UTF-8", path, path + ".html" })) bbox.WaitForExit();
                var lefts = Regex.Matches(File.ReadAllText(path + ".html"), @"xMin=""([\d.]+)""[^>]*>(?:Désignation|Informations|Ordinateur)<")
                    .Select(m => double.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture)).ToList();
                Assert.Equal(3, lefts.Count);
                Assert.All(lefts, x => Assert.True(x >= 45, $"word at x = {x}"));
            }
        }
        finally { (AppConfig.CompanyName, AppConfig.Rccm, AppConfig.Ncc) = before; }
    }

    // Issue 36: the live preview of Paramètres › Documents renders the sample invoice to page images.
    [Fact]
    public async Task DocumentSettingsPreview_RendersTheSampleInvoiceToPages()
    {
        Avalonia.Skia.SkiaPlatform.Initialize(); // the page images are Avalonia bitmaps, drawn by Skia
        var vm = new DocumentSettingsViewModel(() => { });
        await vm.RefreshPreviewAsync();
        Assert.NotEmpty(vm.PreviewPages);
        Assert.NotNull(vm.CurrentPreviewImage);
        Assert.Equal($"Page 1 / {vm.PreviewPages.Count}", vm.CurrentPageDisplay);
    }

    // Opening Paramètres › Documents keeps the ticket printer options stored on the workstation.
    [Fact]
    public void DocumentSettings_Opening_KeepsTheStoredTicketPrinterOptions()
    {
        var before = PrinterConfigManager.Load();
        try
        {
            PrinterConfigManager.Save(new LocalPrinterConfig { DefaultA4Printer = "Bureau A4", DefaultTicketPrinter = "Caisse", TicketPaperWidth = "58mm", AutoCutPaper = false });
            _ = new DocumentSettingsViewModel(() => { });
            var saved = PrinterConfigManager.Load();
            Assert.Equal(("Bureau A4", "Caisse", "58mm", false), (saved.DefaultA4Printer, saved.DefaultTicketPrinter, saved.TicketPaperWidth, saved.AutoCutPaper));
        }
        finally { PrinterConfigManager.Save(before); }
    }

    [Fact] // J60r: a report card's neutral value sets no fixed #0F172A ink: it keeps the theme's text colour from its card, readable in the dark theme
    public void ReportCard_NeutralValue_KeepsTheThemeTextColour()
    {
        var card = new Avalonia.Controls.StackPanel();
        card.SetValue(Avalonia.Controls.Documents.TextElement.ForegroundProperty, Avalonia.Media.Brushes.White);
        var value = new Avalonia.Controls.TextBlock { DataContext = ReportCard.Amount("Panier moyen HT", 98273) };
        value.Bind(Avalonia.Controls.TextBlock.ForegroundProperty, new Avalonia.Data.Binding(nameof(ReportCard.Color)) { Converter = ReportColorConverters.Foreground });
        card.Children.Add(value);
        Assert.Same(Avalonia.Media.Brushes.White, value.Foreground);
    }
}
