/*
 * Produces a PDF of the bank details for voluntarily supporting the product and writes it to the
 * given path. It refuses to run when the support state has no bank data. Otherwise it builds a
 * suggested transfer reference from the product name and company. It then lays out an
 * introduction, a label/value table from ProjectSupportService.BankLines with that reference as
 * its last row, a warning box and legal mentions. The Val* helpers below give the section titles
 * and table cells their shared styling.
 */
using System;
using Mon_Gestionnaire_Pro.Services.ProjectSupport;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Mon_Gestionnaire_Pro.Services;

/// <summary>Export PDF des coordonnées de soutien du projet.</summary>
public static partial class PdfExportService
{
    public static void GenerateSupportBankDetailsPdf(SupportState state, string company, string filePath)
    {
        // This check runs before any layout, so without bank data the call throws
        // InvalidOperationException and no file is written.
        if (!state.BankAvailable)
            throw new InvalidOperationException("Informations de soutien indisponibles, vérifiez que votre logiciel est à jour.");
        string reference = ProjectSupportService.SuggestedReference(state.ProductName, company);
        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(1.4f, Unit.Centimetre);
                page.DefaultTextStyle(x => x.FontSize(10));
                page.Header().Element(c => ComposeDocumentHeader(c, $"Soutenir {state.ProductName}", "Coordonnées bancaires pour un soutien par virement"));
                page.Footer().Element(ComposeDocumentFooter);
                page.Content().PaddingVertical(10).Column(col =>
                {
                    col.Spacing(6);
                    col.Item().Text($"{state.ProductName} est un logiciel gratuit, développé par {state.Info.Bank.Beneficiaire} et financé par des soutiens volontaires. Aucune fonction n'est bloquée : ce soutien est entièrement facultatif.");
                    ValSectionTitle(col, "Coordonnées du virement");
                    col.Item().Table(table =>
                    {
                        // The label column is fixed at 150 points and the value column takes the
                        // rest. Each line adds exactly two cells, which keeps each label and its
                        // value on one row.
                        table.ColumnsDefinition(c => { c.ConstantColumn(150); c.RelativeColumn(); });
                        foreach (var item in ProjectSupportService.BankLines(state.Info))
                        {
                            table.Cell().Element(ValBodyCell).Text(item.Label).FontColor(Colors.Grey.Darken2);
                            table.Cell().Element(ValBodyCell).Text(item.Value).SemiBold();
                        }
                        table.Cell().Element(ValBodyCell).Text("Motif conseillé").FontColor(Colors.Grey.Darken2);
                        table.Cell().Element(ValBodyCell).Text(reference).SemiBold();
                    });
                    col.Item().PaddingTop(10).Border(0.75f).BorderColor(Colors.Orange.Darken1)
                        .Background(Colors.Orange.Lighten5).Padding(8)
                        .Text("Vérifiez que le bénéficiaire est ZENLELIO TECH SARL. Ne communiquez jamais un mot de passe de ce logiciel.")
                        .SemiBold().FontColor(Colors.Orange.Darken4);
                    ValSectionTitle(col, "Mentions");
                    col.Item().Text("Les soutiens sont volontaires, non remboursables et ne donnent pas droit à des fonctions supplémentaires. Ils ne constituent pas un don déductible.");
                    // Validation text from the state closes the page in small grey type.
                    col.Item().PaddingTop(4).Text(state.ValidationText).FontSize(8).FontColor(Colors.Grey.Darken1);
                });
            });
        }).GeneratePdf(filePath);
    }

    /// <summary>
    /// Adds two column items: the bold blue title with space above, then a thin grey rule under it.
    /// </summary>
    private static void ValSectionTitle(ColumnDescriptor col, string title)
    {
        col.Item().PaddingTop(10).Text(title).FontSize(12.5f).Bold().FontColor(Colors.Blue.Darken2);
        col.Item().PaddingBottom(2).LineHorizontal(0.75f).LineColor(Colors.Grey.Lighten1);
    }
    private static IContainer ValHeadCell(IContainer cell) => cell.Background(Colors.Grey.Lighten3).PaddingVertical(4).PaddingHorizontal(5);
    /// <summary>
    /// Row separator: a thin bottom border with the same horizontal padding as ValHeadCell, so the
    /// two cell styles align.
    /// </summary>
    private static IContainer ValBodyCell(IContainer cell) => cell.BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).PaddingVertical(3).PaddingHorizontal(5);
}
