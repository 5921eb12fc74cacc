/*
 * Renders two PDF reports with QuestPDF. One is a landscape A3 table of suppliers with
 * per-supplier order counts and TTC totals. The other is an A4 profile of one supplier, with the
 * first ten orders the caller passes in. Both page builders call ApplyFormationWatermark before
 * any other page setting. That method adds an overlay only in formation mode and counts each
 * application in a shared static counter, which WatermarkedPages exposes. The list export collects
 * all row data, including database reads, before the document is built.
 */
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;

namespace Mon_Gestionnaire_Pro.Services;

public static partial class PdfExportService
{
    /// <summary>
    /// Process-wide count of watermark applications across all exports; it is written only through
    /// Interlocked and read through Volatile, so concurrent exports do not lose increments.
    /// </summary>
    private static int _watermarkedPages;

    public static void GenerateSuppliersPdf(IReadOnlyList<Supplier> suppliers, string filePath)
    {
        // Rows are materialized with ToList before Document.Create, so each database query runs
        // once here rather than inside the layout callbacks that read the tuples.
        var rows = suppliers.Select(s =>
        {
            // A context is created and disposed for each supplier and lives only for that
            // supplier's order query.
            using var db = new AppDbContext();
            // The principal contact is the one flagged EstPrincipal, else the first contact, else
            // null. With null, Contact shows "—" and phone and email fall back to the supplier's
            // own fields.
            var principal = s.Contacts.FirstOrDefault(c => c.EstPrincipal) ?? s.Contacts.FirstOrDefault();
            // Orders whose Statut is exactly "Annulée" are left out of both count and sum. For
            // example, orders of 100, 200 and 50 with the 50 cancelled give Orders 2 and Total
            // 300.
            var orders = db.PurchaseOrders.Where(o => o.SupplierId == s.Id && o.Statut != "Annulée").ToList();
            return (Supplier: s,
                Contact: principal?.Nom ?? "—",
                Phone: string.IsNullOrWhiteSpace(principal?.Telephone) ? s.Telephone : principal.Telephone,
                Email: string.IsNullOrWhiteSpace(principal?.Email) ? s.Email : principal.Email,
                Orders: orders.Count,
                Total: orders.Sum(o => o.TotalTTC));
        }).ToList();

        Document.Create(doc =>
        {
            doc.Page(page =>
            {
                ApplyFormationWatermark(page);
                page.Size(PageSizes.A3.Landscape());
                page.Margin(24);
                page.DefaultTextStyle(t => t.FontSize(8));
                page.Header().Column(c =>
                {
                    c.Item().Text(Common.AppConfig.CompanyName).FontSize(16).Bold().FontColor(Colors.Blue.Darken3);
                    c.Item().Text("Liste des fournisseurs").FontSize(12).SemiBold();
                    c.Item().Text($"Export du {Common.AppConfig.FormatDate(DateTime.Today)}").FontColor(Colors.Grey.Darken1);
                });
                page.Content().PaddingVertical(10).Table(t =>
                {
                    // Nine relative columns match the nine header titles and the nine values per
                    // row. Cells fill row by row, so adding a column means changing all three
                    // together or every later cell shifts.
                    t.ColumnsDefinition(cols =>
                    {
                        cols.RelativeColumn(2.1f);
                        cols.RelativeColumn(1.2f);
                        cols.RelativeColumn(1.3f);
                        cols.RelativeColumn(1.5f);
                        cols.RelativeColumn(1.8f);
                        cols.RelativeColumn(1f);
                        cols.RelativeColumn(0.8f);
                        cols.RelativeColumn(0.8f);
                        cols.RelativeColumn(1.2f);
                    });
                    t.Header(h =>
                    {
                        foreach (var title in new[] { "Nom", "Domaine", "Contact", "Téléphone", "Email", "Pays", "Statut", "Commandes", "Total TTC" })
                            h.Cell().Background(Colors.Grey.Lighten3).Padding(4).Text(title).Bold();
                    });
                    for (int i = 0; i < rows.Count; i++)
                    {
                        var row = rows[i];
                        // Rows alternate backgrounds: even indexes are white and odd indexes are
                        // light grey, so row 0 is white and row 1 grey.
                        var bg = i % 2 == 0 ? Colors.White : Colors.Grey.Lighten5;
                        foreach (var value in new[]
                        {
                            row.Supplier.Name, row.Supplier.DomaineActivite, row.Contact, row.Phone, row.Email,
                            row.Supplier.Pays, row.Supplier.StatutDisplay, row.Orders.ToString(),
                            $"{row.Total:N0} {Common.AppConfig.Currency}"
                        })
                        {
                            // A null value becomes an empty string, so a missing field still takes
                            // its cell and later values stay in their columns.
                            t.Cell().Background(bg).Padding(4).Text(value ?? "");
                        }
                    }
                    t.Footer(f =>
                    {
                        // The footer spans 7 + 2 = 9 columns. The order count sits over the first
                        // seven and the grand total under the last two, aligned with the Commandes
                        // and Total TTC area.
                        f.Cell().ColumnSpan(7).Background(Colors.Grey.Lighten3).Padding(5)
                            .Text($"Total : {rows.Sum(r => r.Orders)} commandes").Bold();
                        f.Cell().ColumnSpan(2).Background(Colors.Grey.Lighten3).Padding(5)
                            .Text($"{rows.Sum(r => r.Total):N0} {Common.AppConfig.Currency}").Bold();
                    });
                });
                page.Footer().AlignRight().Text("Mon Gestionnaire Pro").FontSize(8).FontColor(Colors.Grey.Darken1);
            });
        }).GeneratePdf(filePath);
    }

    public static void GenerateSupplierProfilePdf(Supplier supplier, IReadOnlyList<PurchaseOrder> orders, string filePath)
    {
        // Uses the same contact choice as the list export: the principal contact, else the first,
        // else null.
        var contact = supplier.Contacts.FirstOrDefault(c => c.EstPrincipal) ?? supplier.Contacts.FirstOrDefault();
        Document.Create(doc =>
        {
            doc.Page(page =>
            {
                ApplyFormationWatermark(page);
                page.Size(PageSizes.A4);
                page.Margin(30);
                page.DefaultTextStyle(t => t.FontSize(9));
                page.Header().Column(c =>
                {
                    c.Item().Text(Common.AppConfig.CompanyName).FontSize(16).Bold().FontColor(Colors.Blue.Darken3);
                    c.Item().Text("Fiche fournisseur").FontSize(12).SemiBold();
                });
                page.Content().PaddingVertical(12).Column(c =>
                {
                    c.Item().Text(supplier.Name).FontSize(20).Bold();
                    c.Item().PaddingTop(8).Text($"Domaine : {supplier.DomaineActivite} | Statut : {supplier.StatutDisplay}");
                    c.Item().Text($"Contact : {contact?.Nom ?? "—"} ({contact?.Fonction ?? "—"})");
                    // The null-forgiving access is only reached when the contact's field is
                    // non-blank, which cannot happen with a null contact.
                    c.Item().Text($"Téléphone : {(string.IsNullOrWhiteSpace(contact?.Telephone) ? supplier.Telephone : contact!.Telephone)} | Email : {(string.IsNullOrWhiteSpace(contact?.Email) ? supplier.Email : contact!.Email)}");
                    c.Item().Text($"Pays : {supplier.Pays} | Ville : {supplier.Ville} | Adresse : {supplier.Adresse}");
                    c.Item().Text($"Site : {supplier.SiteWeb} | NCC : {supplier.NCC} | RCCM : {supplier.RCCM}");
                    // A missing delivery delay prints "—" before "jours".
                    c.Item().Text($"Paiement : {supplier.ConditionsPaiement} | Délai livraison : {supplier.DelaiLivraisonJours?.ToString() ?? "—"} jours");
                    c.Item().PaddingTop(12).Text("10 dernières commandes").Bold().FontSize(12);
                    c.Item().Table(t =>
                    {
                        t.ColumnsDefinition(cols =>
                        {
                            cols.RelativeColumn(1.4f);
                            cols.RelativeColumn(1f);
                            cols.RelativeColumn(1f);
                            cols.RelativeColumn(1f);
                        });
                        t.Header(h =>
                        {
                            foreach (var headerText in new[] { "Commande", "Date", "Statut", "Total TTC" })
                                h.Cell().Background(Colors.Grey.Lighten3).Padding(4).Text(headerText).Bold();
                        });
                        // Takes the first ten orders in the caller's order. This method does not
                        // sort, so which orders appear as the latest depends on how the list was
                        // ordered.
                        foreach (var o in orders.Take(10))
                        {
                            t.Cell().Padding(4).Text(o.Numero);
                            t.Cell().Padding(4).Text(Common.AppConfig.FormatDate(o.DateCommande));
                            t.Cell().Padding(4).Text(o.Statut);
                            t.Cell().Padding(4).Text($"{o.TotalTTC:N0} {Common.AppConfig.Currency}");
                        }
                    });
                    // The notes line is added only when notes are non-blank.
                    if (!string.IsNullOrWhiteSpace(supplier.Notes))
                        c.Item().PaddingTop(12).Text("Notes : " + supplier.Notes);
                });
                page.Footer().AlignRight().Text("Fiche générée le " + Common.AppConfig.FormatDate(DateTime.Today))
                    .FontColor(Colors.Grey.Darken1);
            });
        }).GeneratePdf(filePath);
    }

    /// <summary>
    /// Reads the latest counter value even while other threads are exporting.
    /// </summary>
    public static int WatermarkedPages => Volatile.Read(ref _watermarkedPages);

    internal static void ApplyFormationWatermark(PageDescriptor page)
    {
        // Outside formation mode the page is left unchanged and the counter is not incremented.
        if (!Common.AppEnvironment.IsFormation)
            return;

        Interlocked.Increment(ref _watermarkedPages);
        // The overlay is a 560 by 110 box, scaled to fit, centered on the page and rotated -30
        // degrees, with the text centered inside it. It is drawn in the foreground layer, above
        // the page content.
        page.Foreground()
            .AlignMiddle()
            .AlignCenter()
            .ScaleToFit()
            .Width(560)
            .Height(110)
            .Rotate(-30)
            .AlignMiddle()
            .AlignCenter()
            .Text("FORMATION")
            .FontSize(80)
            .Bold()
            .FontColor("#30DC2626");
    }

    private static string Money(decimal amount)
        => Common.AppConfig.FormatAmount(amount);
}
