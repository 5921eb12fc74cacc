/*
 * Renders a customer account statement as a landscape A4 PDF at the given path. The entries are
 * materialised once, and the totals and latest entry date are computed up front. QuestPDF then
 * composes a header with the net balance, a seven-column ledger table closed by a total row, and a
 * footer with the payment dates and page numbering.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.ViewModels;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Avalonia.Media.Imaging;

namespace Mon_Gestionnaire_Pro.Services
{
    public static partial class PdfExportService

    {
        public static void GenerateStatementPdf(Customer customer, IEnumerable<StatementLedgerEntry> entries, string filePath)
        {
            // Materialises the entries once so that the two sums, the Max and the row loop all
            // read the same data; a one-shot sequence would otherwise be exhausted after the first
            // Sum.
            var list = entries.ToList();
            decimal tDebit = list.Sum(e => e.Debit), tCredit = list.Sum(e => e.Credit);
            // Stays null for an empty statement, because Max would throw on an empty list; the
            // footer uses the null to skip its dates line.
            DateTime? lastDate = list.Count > 0 ? list.Max(e => e.Date) : (DateTime?)null;
            QuestPDF.Settings.License = LicenseType.Community;
            Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4.Landscape());
                    page.Margin(20);
                    page.DefaultTextStyle(x => x.FontFamily("Arial").FontSize(9));
                    // The net balance is debit minus credit, e.g. 1 000 debit and 400 credit give
                    // 600; a negative figure means credits exceed debits.
                    page.Header().Row(hr => { hr.RelativeItem().Column(c => { c.Item().Text(GetSocietyName()); c.Item().Text("Relevé de compte client"); c.Item().Text($"Client : {customer.Name}"); }); hr.ConstantItem(180).AlignRight().Column(c => { ApplyHeaderLogos(c.Item()); c.Item().Text($"Généré le {AppConfig.FormatDate(DateTime.Now)}").AlignRight(); c.Item().Text($"Solde net : {AppConfig.FormatAmount(tDebit - tCredit)}").AlignRight().SemiBold(); }); });
                    page.Content().PaddingTop(10).Table(table =>
                    {
                        // There are seven columns, matching the seven header cells and the seven
                        // cells written per entry and in the total row; changing one count without
                        // the others shifts cells into the wrong columns.
                        table.ColumnsDefinition(c => { c.ConstantColumn(80); c.ConstantColumn(95); c.RelativeColumn(3); c.RelativeColumn(2); c.ConstantColumn(75); c.ConstantColumn(75); c.ConstantColumn(85); });
                        table.Header(h => { void cell(IContainer cn, string t, bool right) { var tx = cn.Text(t).SemiBold().FontSize(8.5f); if (right) tx.AlignRight(); } cell(h.Cell(), "Date", false); cell(h.Cell(), "N° Facture", false); cell(h.Cell(), "Description", false); cell(h.Cell(), "Mode paiement", false); cell(h.Cell(), "Débit", true); cell(h.Cell(), "Crédit", true); cell(h.Cell(), "Solde", true); });
                        // num leaves zero amounts blank, so each row shows only the side that
                        // carries a value.
                        void txt(IContainer cc, string s, bool right) { var tx = cc.Text(s).FontSize(8); if (right) tx.AlignRight(); } void num(IContainer cc, decimal v) => txt(cc, v == 0 ? "" : AppConfig.FormatAmount(v), true);
                        // Entries dated on DateTime.MinValue's day print an empty date. The
                        // balance column reads SoldeCumule as supplied rather than recomputing it,
                        // and rows print in the order received.
                        foreach (var e in list) { var d = e.Date.Date == DateTime.MinValue.Date ? "" : e.Date.ToString("dd/MM/yyyy HH:mm"); txt(table.Cell(), d, false); txt(table.Cell(), e.Piece, false); txt(table.Cell(), e.Libelle, false); txt(table.Cell(), PaySummary(e), false); num(table.Cell(), e.Debit); num(table.Cell(), e.Credit); txt(table.Cell(), AppConfig.FormatAmount(e.SoldeCumule), true); }
                        // The total row is added only when there is at least one entry; its
                        // balance figure repeats the header's net balance.
                        if (list.Count > 0) { table.Cell().Text(""); table.Cell().Text(""); table.Cell().Text("TOTAL").SemiBold(); table.Cell().Text(""); txt(table.Cell(), AppConfig.FormatAmount(tDebit), true); txt(table.Cell(), AppConfig.FormatAmount(tCredit), true); txt(table.Cell(), AppConfig.FormatAmount(tDebit - tCredit), true); }
                    });
                    page.Footer().Column(fc =>
                    {
                        // This line appears only when the customer has a last payment date and the
                        // statement has at least one entry.
                        if (customer.LastPaymentDate.HasValue && lastDate.HasValue)
                            fc.Item().PaddingTop(8).Text($"Date dernier paiement client : {AppConfig.FormatDate(customer.LastPaymentDate)}   ·   Date dernière transaction : {AppConfig.FormatDate(lastDate)}").FontSize(8f);
                        // QuestPDF fills in the current page number and the total page count at
                        // render time.
                        fc.Item().AlignRight().Text(t => { t.Span("Page "); t.CurrentPageNumber(); t.Span(" / "); t.TotalPages(); });
                    });
                });
            }).GeneratePdf(filePath);
        }
    }

}
