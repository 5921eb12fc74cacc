/*
 * Renders three customer-facing PDFs with QuestPDF and writes each one straight to the given file
 * path: an account statement, a customer list and a narrow payment receipt. Only the statement
 * method reads data. It gets its entries and totals from CustomerStatementService.Build, using
 * either the caller's AppDbContext or one it creates and disposes itself. The list and receipt
 * methods only format values already held by their arguments. All three take company details from
 * AppConfig, pass fixed labels through Doc and format money with AppConfig.FormatAmount.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;

namespace Mon_Gestionnaire_Pro.Services;

public static partial class PdfExportService
{
    // Generates Customer Account Statement PDF
    public static void GenerateCustomerStatementPdf(Customer customer, DateTime? dateDebut, DateTime? dateFin, string filePath, AppDbContext? existingDb = null)
    {
        // A context is created only when the caller passes none. A supplied context is used as is
        // and left open, because the finally block disposes only ownContext.
        var ownContext = existingDb == null ? new AppDbContext() : null;
        // Everything, including PDF rendering, sits inside the try, so a failure anywhere still
        // disposes a context this method created.
        try
        {
            // Build receives the context, the customer id, both optional bounds and a callback
            // that routes its raw strings through Doc. The entries and all three totals come from
            // the returned statement and are not recomputed here.
            var statement = CustomerStatementService.Build(
                existingDb ?? ownContext!, customer.Id, dateDebut, dateFin,
                raw => Doc(raw));
            var entries = statement.Entries;
            var totalDebit = statement.TotalDebit;
            var totalCredit = statement.TotalCredit;
            var soldeFinal = statement.SoldeFinal;

            // The period line has three shapes. With neither bound it reads as the full history.
            // With only one bound, the missing side is replaced by the "début" or "ce jour"
            // wording. With both bounds, both dates are printed in day/month/year form.
            var periodStr = (dateDebut.HasValue || dateFin.HasValue)
                ? Doc("Période du ") + (dateDebut.HasValue ? dateDebut.Value.ToString("dd/MM/yyyy") : Doc("début")) + Doc(" au ") + (dateFin.HasValue ? dateFin.Value.ToString("dd/MM/yyyy") : Doc("ce jour"))
                : Doc("Historique complet des opérations");

            // Document.Create only describes the layout. GeneratePdf at the end of this call
            // renders it and writes filePath, so nothing reaches the disk until the whole
            // description has been built.
            Document.Create(doc => doc.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(1.5f, QuestPDF.Infrastructure.Unit.Centimetre);
                page.PageColor(Colors.White);
                page.DefaultTextStyle(x => x.FontSize(9));
                ApplyFormationWatermark(page);

                page.Header().Column(col =>
                {
                    col.Item().Row(row =>
                    {
                        row.RelativeItem().Column(c1 =>
                        {
                            // The logo takes the place of the company name block: when a logo is
                            // configured and its file exists, the name, address and phone are not
                            // printed in this column.
                            if (AppConfig.HasLogo && File.Exists(AppConfig.LogoPath))
                            {
                                // A failure while adding the image is logged and swallowed, so the
                                // export continues. This column is then left empty, because the
                                // text fallback sits in the else branch.
                                try { c1.Item().Height(50).Image(AppConfig.LogoPath).FitArea(); }
                                catch (Exception ex) { LoggerService.LogException(ex, "PdfExportService"); }
                            }
                            else
                            {
                                c1.Item().Text(AppConfig.CompanyName).FontSize(16).Bold().FontColor(Colors.Blue.Darken3);
                                if (!string.IsNullOrWhiteSpace(AppConfig.Adresse)) c1.Item().Text(AppConfig.Adresse).FontSize(9);
                                if (!string.IsNullOrWhiteSpace(AppConfig.Telephone)) c1.Item().Text(Doc("Tél: ") + AppConfig.Telephone).FontSize(9);
                            }
                        });

                        row.RelativeItem().Column(c2 =>
                        {
                            c2.Item().AlignRight().Text(Doc("RELEVÉ DE COMPTE CLIENT")).FontSize(16).Bold().FontColor(Colors.Blue.Darken3);
                            // The generation timestamp uses the local clock at the moment the
                            // document is described.
                            c2.Item().AlignRight().Text((Doc("Généré le ") + DateTime.Now.ToString("dd/MM/yyyy à HH:mm"))).FontSize(9).FontColor(Colors.Grey.Darken1);
                        });
                    });
                    
                });

                page.Content().PaddingVertical(0.3f, QuestPDF.Infrastructure.Unit.Centimetre).Column(col =>
                {
                    // Customer info
                    col.Item().PaddingBottom(0.5f, Unit.Centimetre).Border(1).BorderColor(Colors.Grey.Lighten2).Padding(0.5f, Unit.Centimetre).Column(c =>
                    {
                        c.Item().Text(Doc("DÉTAILS DU CLIENT")).FontSize(11).ExtraBold().FontColor(Colors.Blue.Lighten1);
                        c.Item().Text(customer.Nom).FontSize(13).ExtraBold().FontColor(Colors.Black);
                        if (!string.IsNullOrWhiteSpace(customer.Telephone)) c.Item().Text((Doc("Téléphone: ") + customer.Telephone)).FontSize(10);
                        if (!string.IsNullOrWhiteSpace(customer.Adresse)) c.Item().Text((Doc("Zone: ") + customer.Adresse)).FontSize(10);
                        // periodStr is printed under the customer details so the reader knows
                        // which bounds the summary totals and the movement table refer to.
                        c.Item().Text(periodStr).FontSize(9).Italic().FontColor(Colors.Grey.Darken2);
                    });

                    // Account Summary box
                    col.Item().PaddingBottom(0.5f, Unit.Centimetre).Background(Colors.Grey.Lighten4).Border(1).BorderColor(Colors.Grey.Lighten2).Padding(0.4f, Unit.Centimetre).Row(row2 =>
                    {
                        row2.RelativeItem().Column(c =>
                        {
                            c.Item().Text(Doc("TOTAL DÉBIT (ACHATS)")).FontSize(8.5f).Bold();
                            c.Item().Text(AppConfig.FormatAmount(totalDebit)).FontSize(12).Bold().FontColor(Colors.Red.Darken1);
                        });
                        row2.RelativeItem().Column(c =>
                        {
                            c.Item().Text(Doc("TOTAL CRÉDIT (PAIEMENTS)")).FontSize(8.5f).Bold();
                            c.Item().Text(AppConfig.FormatAmount(totalCredit)).FontSize(12).Bold().FontColor(Colors.Green.Darken2);
                        });
                        row2.RelativeItem().Column(c =>
                        {
                            c.Item().Text(Doc("SOLDE DÛ SUR LA PÉRIODE")).FontSize(8.5f).Bold();
                            // A positive balance means the customer owes money and is shown in
                            // red. A zero or negative balance, where payments exceed purchases, is
                            // shown in blue.
                            c.Item().Text(AppConfig.FormatAmount(soldeFinal)).FontSize(12).Bold().FontColor(soldeFinal > 0 ? Colors.Red.Darken3 : Colors.Blue.Darken3);
                        });
                    });

                    // Movements table
                    col.Item().Table(table =>
                    {
                        table.ColumnsDefinition(cols =>
                        {
                            // The date column has a fixed width of 68 points. The other five
                            // columns share the remaining width in proportion to their weights, so
                            // the description column gets the largest share.
                            cols.ConstantColumn(68); // Date
                            cols.RelativeColumn(2f); // Référence
                            cols.RelativeColumn(2.5f); // Détails/Désignation
                            cols.RelativeColumn(1.3f); // Débit
                            cols.RelativeColumn(1.3f); // Crédit
                            cols.RelativeColumn(1.3f); // Solde Cumulé
                        });

                        table.Header(header =>
                        {
                            header.Cell().Element(HeaderStyle).Text(Doc("Date"));
                            header.Cell().Element(HeaderStyle).Text(Doc("Référence"));
                            header.Cell().Element(HeaderStyle).Text(Doc("Détail / Désignation"));
                            header.Cell().Element(HeaderStyle).AlignRight().Text(Doc("Débit (+)"));
                            header.Cell().Element(HeaderStyle).AlignRight().Text(Doc("Crédit (-)"));
                            header.Cell().Element(HeaderStyle).AlignRight().Text(Doc("Solde Dû"));

                            // Static local function shared by the six header cells. It applies
                            // semi-bold 9-point text, padding, the dark blue band and its darker
                            // bottom border.
                            static IContainer HeaderStyle(IContainer container)
                            {
                                return container.DefaultTextStyle(x => x.SemiBold().FontSize(9))
                                                .PaddingVertical(5).PaddingHorizontal(3)
                                                .Background(Colors.Blue.Darken3)
                                                .BorderBottom(1).BorderColor(Colors.Blue.Darken4);
                            }
                        });

                        // Rows alternate between white and light grey, and the first entry is
                        // white.
                        bool alternate = false;
                        // The running balance starts at zero on every export. It therefore
                        // reflects only the entries Build returned, in the order they were
                        // returned.
                        decimal cumulBalance = 0m;
                        foreach (var mv in entries)
                        {
                            // Each entry adds its debit and subtracts its credit. For example, a
                            // purchase of 500 followed by a payment of 200 shows 500 on the first
                            // row and 300 on the second.
                            cumulBalance += mv.Debit - mv.Credit;

                            var rowBgColor = alternate ? Colors.Grey.Lighten5 : Colors.White;
                            alternate = !alternate;

                            // The stored date is printed as is.
                            table.Cell().Background(rowBgColor).Padding(4).Text(mv.Date.ToString("dd/MM/yyyy"));
                            table.Cell().Background(rowBgColor).Padding(4).Text(mv.Piece);
                            table.Cell().Background(rowBgColor).Padding(4).Text(mv.Libelle).FontSize(8.5f);
                            // A debit or credit cell shows a dash when its amount is zero or
                            // negative, so a row normally shows a value in only one of the two
                            // columns.
                            table.Cell().Background(rowBgColor).Padding(4).AlignRight().Text(mv.Debit > decimal.Zero ? (AppConfig.FormatAmount(mv.Debit)) : "-");
                            table.Cell().Background(rowBgColor).Padding(4).AlignRight().Text(mv.Credit > decimal.Zero ? (AppConfig.FormatAmount(mv.Credit)) : "-");
                            table.Cell().Background(rowBgColor).Padding(4).AlignRight().Text((mv.Debit - mv.Credit) > 0 && cumulBalance < mv.Debit ? (AppConfig.FormatAmount(cumulBalance)) : (AppConfig.FormatAmount(cumulBalance))).Bold();
                        }
                    });
                });

                // The footer shows the current page number and the total page count, which
                // QuestPDF fills in once layout has determined how many pages the table needs.
                page.Footer().AlignCenter().Text(x =>
                {
                    x.Span(Doc("Page ")).FontSize(8);
                    x.CurrentPageNumber().FontSize(8);
                    x.Span(Doc(" / ")).FontSize(8);
                    x.TotalPages().FontSize(8);
                });

            })).GeneratePdf(filePath);
        }
        finally
        {
            // Only a context created by this method is disposed. ownContext is null when the
            // caller supplied one, so that context stays usable afterwards.
            ownContext?.Dispose();
        }
    }

    // Generates client list PDF
    public static void GenerateCustomersListPdf(IReadOnlyList<Customer> customers, string filterName, string filePath)
    {
        // The totals are computed from the list as passed, so they follow whatever filtering the
        // caller applied. An empty list yields zero amounts, a zero count and a table with only
        // its header.
        var totalAchats = customers.Sum(c => c.TotalAchats);
        var totalSoldes = customers.Sum(c => c.SoldeDu);
        // Only strictly positive balances count as owing. Customers at zero or in credit are left
        // out of this count.
        var clientsAvecSolde = customers.Count(c => c.SoldeDu > 0);

        Document.Create(doc => doc.Page(page =>
        {
            page.Size(PageSizes.A4);
            page.Margin(1.5f, QuestPDF.Infrastructure.Unit.Centimetre);
            page.PageColor(Colors.White);
            page.DefaultTextStyle(x => x.FontSize(9));

            page.Header().Column(col =>
            {
                col.Item().Row(row =>
                {
                    row.RelativeItem().Column(c1 =>
                    {
                        c1.Item().Text(Doc("LISTE DES CLIENTS")).FontSize(16).Bold().FontColor(Colors.Blue.Darken3);
                        // filterName is printed exactly as given; only its label passes through
                        // Doc.
                        c1.Item().Text(Doc("Filtre : ") + filterName).FontSize(9).FontColor(Colors.Grey.Darken2).Italic();
                        c1.Item().Text(Doc("Exporté le ") + DateTime.Now.ToString("dd/MM/yyyy à HH:mm")).FontSize(9).FontColor(Colors.Grey.Darken2);
                    });
                    row.RelativeItem().AlignRight().Column(c2 =>
                    {
                        c2.Item().AlignRight().Text(AppConfig.CompanyName).FontSize(11).Bold();
                        if (!string.IsNullOrWhiteSpace(AppConfig.Ncc)) c2.Item().AlignRight().Text(Doc("NCC: ") + AppConfig.Ncc).FontSize(8);
                    });
                });
                ApplyFormationWatermark(page);
            });

            page.Content().Column(col =>
            {
                // Summary cards
                col.Item().PaddingVertical(0.5f, Unit.Centimetre).Row(r =>
                {
                    // The four summary cards share the width equally and are separated by fixed
                    // half-centimetre gaps.
                    r.RelativeItem().Background(Colors.Blue.Lighten5).Border(1).BorderColor(Colors.Blue.Lighten3).Padding(0.3f, Unit.Centimetre).Column(c =>
                    {
                        c.Item().Text(Doc("NOMBRE DE CLIENTS")).FontSize(8).Bold();
                        // The count covers every customer passed in, whatever their balance or
                        // status.
                        c.Item().Text(customers.Count.ToString()).FontSize(14).Bold().FontColor(Colors.Blue.Darken3);
                    });
                    r.ConstantItem(0.5f, Unit.Centimetre);
                    r.RelativeItem().Background(Colors.Orange.Lighten5).Border(1).BorderColor(Colors.Orange.Lighten2).Padding(0.3f, Unit.Centimetre).Column(c =>
                    {
                        c.Item().Text(Doc("TOTAL ACHATS")).FontSize(8).Bold();
                        c.Item().Text(AppConfig.FormatAmount(totalAchats)).FontSize(10).Bold().FontColor(Colors.Orange.Darken2);
                    });
                    r.ConstantItem(0.5f, Unit.Centimetre);
                    r.RelativeItem().Background(Colors.Red.Lighten5).Border(1).BorderColor(Colors.Red.Lighten3).Padding(0.3f, Unit.Centimetre).Column(c =>
                    {
                        c.Item().Text(Doc("SOLDES DÛS")).FontSize(8).Bold();
                        c.Item().Text(AppConfig.FormatAmount(totalSoldes)).FontSize(10).Bold().FontColor(Colors.Red.Darken2);
                        // This count comes from positive balances only, so it can be lower than
                        // the number of rows in the table.
                        c.Item().Text((clientsAvecSolde.ToString() + Doc(" client(s) concerné(s)"))).FontSize(7);
                    });
                    r.ConstantItem(0.5f, Unit.Centimetre);
                    r.RelativeItem().Background(Colors.Green.Lighten5).Border(1).BorderColor(Colors.Green.Lighten3).Padding(0.3f, Unit.Centimetre).Column(c =>
                    {
                        c.Item().Text(Doc("CRÉANCES TOTALES")).FontSize(8).Bold();
                        c.Item().Text(AppConfig.FormatAmount(totalSoldes)).FontSize(10).Bold().FontColor(Colors.Green.Darken2);
                    });
                });

                col.Item().Table(table =>
                {
                    table.ColumnsDefinition(cols =>
                    {
                        // The narrow first column holds the customer's Id, not a row position, so
                        // numbers can skip or appear in any order.
                        cols.ConstantColumn(22);  // #
                        cols.RelativeColumn(2.2f); // Nom
                        cols.RelativeColumn(1.2f); // Téléphone
                        cols.RelativeColumn(1f);   // Zone
                        cols.RelativeColumn(0.7f); // Type
                        cols.RelativeColumn(1.1f); // Limite crédit
                        cols.RelativeColumn(1.1f); // Total Achats
                        cols.RelativeColumn(1.1f); // Solde Dû
                        cols.RelativeColumn(0.7f); // Statut
                    });

                    table.Header(header =>
                    {
                        header.Cell().Element(HeaderStyle).AlignCenter().Text(Doc("#"));
                        header.Cell().Element(HeaderStyle).Text(Doc("Nom / Entreprise"));
                        header.Cell().Element(HeaderStyle).Text(Doc("Téléphone"));
                        header.Cell().Element(HeaderStyle).Text(Doc("Zone"));
                        header.Cell().Element(HeaderStyle).AlignCenter().Text(Doc("Type"));
                        header.Cell().Element(HeaderStyle).AlignRight().Text("Limite (F)");
                        header.Cell().Element(HeaderStyle).AlignRight().Text(Doc("Total Achats"));
                        header.Cell().Element(HeaderStyle).AlignRight().Text(Doc("Solde Dû"));
                        header.Cell().Element(HeaderStyle).AlignCenter().Text("Statut");

                        static IContainer HeaderStyle(IContainer container)
                        {
                            return container.DefaultTextStyle(x => x.SemiBold().FontSize(8.3f))
                                            .PaddingVertical(5).PaddingHorizontal(3)
                                            .Background(Colors.Blue.Darken3)
                                            .BorderBottom(1).BorderColor(Colors.Blue.Darken4);
                        }
                    });

                    // Rows alternate between white and light grey, starting with white.
                    bool alt = false;
                    foreach (var c in customers)
                    {
                        var bg = alt ? Colors.Grey.Lighten5 : Colors.White;
                        alt = !alt;
                        table.Cell().Background(bg).Padding(5).AlignCenter().Text(c.Id.ToString()).FontSize(8);
                        table.Cell().Background(bg).Padding(5).Text(c.Nom);
                        // Only null values fall back. A null phone or zone prints a dash and a
                        // null type prints the default label, while an empty string prints an
                        // empty cell.
                        table.Cell().Background(bg).Padding(5).Text(c.Telephone ?? Doc("-"));
                        table.Cell().Background(bg).Padding(5).Text(c.Adresse ?? Doc("-"));
                        table.Cell().Background(bg).Padding(5).AlignCenter().Text(c.Type ?? Doc("Physique"));
                        // A customer with no credit limit set is shown with a limit of zero.
                        table.Cell().Background(bg).Padding(5).AlignRight().Text(AppConfig.FormatAmount(c.PlafondCredit ?? 0m));
                        table.Cell().Background(bg).Padding(5).AlignRight().Text(AppConfig.FormatAmount(c.TotalAchats));
                        // Balances above zero appear in red, and zero or negative balances in
                        // green, matching the sign convention of the owing count above.
                        table.Cell().Background(bg).Padding(5).AlignRight().Text(AppConfig.FormatAmount(c.SoldeDu)).FontColor(c.SoldeDu > 0 ? Colors.Red.Darken1 : Colors.Green.Darken2).Bold();
                        // The status is derived from Actif alone, with green for active and red
                        // for inactive.
                        table.Cell().Background(bg).Padding(5).AlignCenter().Text(c.Actif ? Doc("Actif") : Doc("Inactif")).FontSize(8).FontColor(c.Actif ? Colors.Green.Darken2 : Colors.Red.Darken1);
                    }
                });
            });

            // This is the same page-number footer as the statement. The totals are resolved when
            // GeneratePdf lays out the whole list.
            page.Footer().AlignCenter().Text(x =>
            {
                x.Span(Doc("Page ")).FontSize(8);
                x.CurrentPageNumber().FontSize(8);
                x.Span(Doc(" / ")).FontSize(8);
                x.TotalPages().FontSize(8);
            });
        })).GeneratePdf(filePath);
    }

    // Generates professional Cash Payment Receipt PDF
    public static void GeneratePaymentReceiptPdf(PaymentReceiptModel receipt, string filePath)
    {
        Document.Create(container =>
        {
            container.Page(page =>
            {
                ApplyFormationWatermark(page);
                // The receipt page is a fixed 80 by 220 millimetre strip. If the list of settled
                // sales is too long for one page, the content flows onto further pages of the same
                // size and the header is repeated on each.
                page.Size(80, 220, QuestPDF.Infrastructure.Unit.Millimetre); // 80mm POS thermal printer paper Width x Height 220mm
                page.Margin(4, Unit.Millimetre);
                page.PageColor(Colors.White);
                page.DefaultTextStyle(x => x.FontSize(8));

                page.Header().Column(col =>
                {
                    // Logo
                    if (AppConfig.HasLogo && File.Exists(AppConfig.LogoPath))
                    {
                        try
                        {
                            // The logo is kept to 28 points high to suit the narrow paper. If
                            // adding it fails, the failure is logged and the company name below is
                            // still printed, since that line does not depend on the logo branch.
                            col.Item().AlignCenter().Height(28).Image(AppConfig.LogoPath).FitArea();
                        }
                        catch (Exception ex) { LoggerService.LogException(ex, "PdfExportService"); }
                    }

                    col.Item().AlignCenter().Text(AppConfig.CompanyName).FontSize(11).Bold();
                    if (!string.IsNullOrWhiteSpace(AppConfig.Adresse)) col.Item().AlignCenter().Text(AppConfig.Adresse).FontSize(7).FontColor(Colors.Grey.Darken2);
                    if (!string.IsNullOrWhiteSpace(AppConfig.Telephone)) col.Item().AlignCenter().Text(Doc("Tél: ") + AppConfig.Telephone).FontSize(7).FontColor(Colors.Grey.Darken2);
                    if (!string.IsNullOrWhiteSpace(AppConfig.Ncc)) col.Item().AlignCenter().Text(Doc("NCC: ") + AppConfig.Ncc).FontSize(6.5f).FontColor(Colors.Grey.Darken2);

                    col.Item().PaddingTop(2).LineHorizontal(0.5f).LineColor(Colors.Black);
                    col.Item().AlignCenter().Text(Doc("REÇU DE RÈGLEMENT")).FontSize(9.5f).Bold();
                    col.Item().PaddingTop(2).LineHorizontal(0.5f).LineColor(Colors.Black);

                    col.Item().PaddingTop(2).Row(r =>
                    {
                        r.RelativeItem().Text((Doc("Réf : ") + receipt.ReceiptNumber)).FontSize(7).Bold();
                        // In this custom format the slash is the current culture's date separator,
                        // and the year is printed with two digits, followed by hours and minutes.
                        r.RelativeItem().AlignRight().Text($"{receipt.Date:dd/MM/yy HH:mm}").FontSize(7);
                    });
                    col.Item().Row(r =>
                    {
                        r.RelativeItem().Text((Doc("Client : ") + receipt.Customer.Nom)).FontSize(7.5f).Bold();
                        // The phone cell is added only when there is a number, so without it the
                        // client name's relative item takes the full row width.
                        if (!string.IsNullOrWhiteSpace(receipt.Customer.Telephone))
                            r.RelativeItem().AlignRight().Text((Doc("Tél: ") + receipt.Customer.Telephone)).FontSize(7);
                    });
                    col.Item().PaddingTop(2).LineHorizontal(0.5f).LineColor(Colors.Black);
                });

                page.Content().PaddingVertical(3).Column(col =>
                {
                    col.Item().PaddingVertical(4).Border(1).BorderColor(Colors.Black).Padding(4).Column(c =>
                    {
                        c.Item().AlignCenter().Text(Doc("MONTANT ENCAISSÉ")).FontSize(7.5f).SemiBold();
                        // The amount comes from the model's preformatted string rather than from
                        // FormatAmount, so its appearance depends on how the model builds that
                        // text.
                        c.Item().AlignCenter().Text(receipt.FormattedMontantTotal).FontSize(14).Bold();
                        // Unlike the other data values, Mode is passed through Doc as well as its
                        // label.
                        c.Item().AlignCenter().Text((Doc("Mode : ") + Doc(receipt.Mode))).FontSize(7.5f);
                        if (!string.IsNullOrWhiteSpace(receipt.Reference))
                        {
                            c.Item().AlignCenter().Text((Doc("Réf : ") + receipt.Reference)).FontSize(7).FontColor(Colors.Grey.Darken3);
                        }
                    });

                    col.Item().PaddingTop(4).Text(Doc("AFFECTATION DU RÈGLEMENT :")).FontSize(7.5f).Bold();
                    // Each settled sale gets one row with its number and the amount applied to it.
                    // An empty list leaves only the heading above.
                    foreach (var sale in receipt.SettledSales)
                    {
                        col.Item().Row(r =>
                        {
                            r.RelativeItem().Text("• " + sale.SaleNumero).FontSize(7.5f);
                            r.RelativeItem().AlignRight().Text(AppConfig.FormatAmount(sale.MontantAffecte)).FontSize(7.5f).Bold();
                        });
                    }

                    col.Item().PaddingTop(3).LineHorizontal(0.5f).LineColor(Colors.Black);
                    col.Item().PaddingTop(2).Row(r =>
                    {
                        r.RelativeItem().Text(Doc("Ancien solde :")).FontSize(7.5f);
                        r.RelativeItem().AlignRight().Text(receipt.FormattedAncienSolde).FontSize(7.5f);
                    });
                    col.Item().Row(r =>
                    {
                        r.RelativeItem().Text(Doc("Règlement :")).FontSize(7.5f);
                        // The payment line reuses the formatted total with a leading minus sign,
                        // so the three lines read as old balance, minus payment, new balance. The
                        // new balance is taken from the model and is not computed here.
                        r.RelativeItem().AlignRight().Text("-" + receipt.FormattedMontantTotal).FontSize(7.5f).Bold();
                    });
                    col.Item().PaddingTop(1).Row(r =>
                    {
                        r.RelativeItem().Text(Doc("NOUVEAU SOLDE DÛ :")).FontSize(8).Bold();
                        r.RelativeItem().AlignRight().Text(receipt.FormattedNouveauSolde).FontSize(8.5f).Bold();
                    });

                    // Notes are printed only when they contain text other than whitespace.
                    if (!string.IsNullOrWhiteSpace(receipt.Notes))
                    {
                        col.Item().PaddingTop(3).Text((Doc("Notes : ") + receipt.Notes)).FontSize(6.8f).FontColor(Colors.Grey.Darken2);
                    }

                    col.Item().PaddingTop(3).LineHorizontal(0.5f).LineColor(Colors.Black);
                    // The collector's name is printed as stored in the model, after the label.
                    col.Item().PaddingTop(2).Text((Doc("Encaissé par : ") + receipt.EncaissPar)).FontSize(7).FontColor(Colors.Grey.Darken3);
                    col.Item().PaddingTop(4).AlignCenter().Text(Doc("Merci de votre confiance !")).FontSize(8).SemiBold();
                });
            });
        }).GeneratePdf(filePath);
    }
}
