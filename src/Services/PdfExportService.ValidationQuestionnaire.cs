/*
 * Builds the accounting-validation questionnaire PDF with QuestPDF and provides table helpers for
 * journal-entry and statement listings. GenerateValidationQuestionnairePdf walks
 * ValidationDossierService.Questionnaire section by section. For each section it draws a titled
 * four-column table with three empty tick boxes per question and a blank comments box, then ends
 * with a signature block. EntryTable and StatementTable draw rows into a container or column
 * supplied by their caller. Every table here takes its cell styling from ValHeadCell and
 * ValBodyCell.
 */
using System.Collections.Generic;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Services.Validation;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Mon_Gestionnaire_Pro.Services;

public static partial class PdfExportService
{
    /// <summary>
    /// Renders the whole document in one pass and writes it to filePath; company appears only in
    /// the page subtitle.
    /// </summary>
    public static void GenerateValidationQuestionnairePdf(string company, string filePath)
    {
        Document.Create(container =>
        {
            container.Page(page =>
            {
                ValidationPage(page, "Questionnaire de validation comptable", company + " — à remplir et signer par l'expert-comptable", false);

                page.Content().PaddingVertical(8).Column(col =>
                {
                    col.Spacing(4);
                    col.Item().Text("Pour chaque question, cochez une case. « À corriger » : précisez la correction attendue dans les commentaires. Appuyez-vous sur la notice de méthode comptable et sur le scénario de démonstration.")
                        .FontSize(9);

                    // Declared outside the section loop so numbering runs on across sections: with
                    // sections of 3 and 2 questions, the second section's questions are numbered 4
                    // and 5.
                    int number = 0;
                    foreach (var (section, questions) in ValidationDossierService.Questionnaire)
                    {
                        ValSectionTitle(col, section);
                        col.Item().Table(table =>
                        {
                            // The question text takes all width left after the three fixed answer
                            // columns (36, 36 and 58 points).
                            table.ColumnsDefinition(c =>
                            {
                                c.RelativeColumn();
                                c.ConstantColumn(36);
                                c.ConstantColumn(36);
                                c.ConstantColumn(58);
                            });
                            // répète l'en-tête si la section dépasse la page
                            table.Header(h =>
                            {
                                h.Cell().Element(ValHeadCell).Text("Question").SemiBold();
                                h.Cell().Element(ValHeadCell).AlignCenter().Text("Oui").SemiBold();
                                h.Cell().Element(ValHeadCell).AlignCenter().Text("Non").SemiBold();
                                h.Cell().Element(ValHeadCell).AlignCenter().Text("À corriger").SemiBold();
                            });
                            foreach (var question in questions)
                            {
                                // Each question adds exactly four cells, one per column, so rows
                                // stay aligned. The pre-increment makes the first question 1.
                                table.Cell().Element(ValBodyCell).Text($"{++number}. {question}");
                                // Three cells give the Oui, Non and À corriger boxes. Each is an
                                // empty 11-point bordered square centred in its cell, left for
                                // marking by hand.
                                for (int i = 0; i < 3; i++)
                                    table.Cell().Element(ValBodyCell).AlignCenter().AlignMiddle()
                                        .Width(11).Height(11).Border(0.8f).BorderColor(Colors.Grey.Darken2);
                            }
                        });
                        // Every section, even one with no questions, gets a label and a fixed
                        // 34-point-high bordered box for handwritten comments.
                        col.Item().PaddingTop(3).Text("Commentaires :").FontSize(8.5f).FontColor(Colors.Grey.Darken2);
                        col.Item().Height(34).Border(0.5f).BorderColor(Colors.Grey.Lighten1);
                    }

                    // ShowEntire keeps the conclusion and both signature areas on one page,
                    // pushing the block to the next page rather than splitting it.
                    col.Item().PaddingTop(14).ShowEntire().Column(sign =>
                    {
                        sign.Item().Text("Conclusion de l'expert-comptable").FontSize(11).Bold();
                        sign.Item().PaddingTop(4).Text(
                            "☐ Méthode validée sans réserve      ☐ Validée avec réserves (voir commentaires)      ☐ Non validée");
                        sign.Item().PaddingTop(12).Row(row =>
                        {
                            row.RelativeItem().Column(c =>
                            {
                                c.Item().Text("Nom, qualité et numéro d'inscription à l'ordre :");
                                c.Item().PaddingTop(30).LineHorizontal(0.75f).LineColor(Colors.Grey.Darken1);
                            });
                            // Fixed 24-point gap between the two equal-width signature columns.
                            row.ConstantItem(24);
                            row.RelativeItem().Column(c =>
                            {
                                c.Item().Text("Date, signature et cachet :");
                                c.Item().PaddingTop(30).LineHorizontal(0.75f).LineColor(Colors.Grey.Darken1);
                            });
                        });
                    });
                });
            });
        }).GeneratePdf(filePath);
    }

    // Montant sans symbole monétaire, vide s'il est nul.
    private static string ValAmt(decimal value) =>
        value == 0 ? string.Empty
            : AppConfig.FormatAmount(value).Replace(" " + AppConfig.Currency, string.Empty);

    /// <summary>
    /// The withDate test is repeated in the column, header and row definitions. All three must
    /// agree, or cells shift across the 7 or 8 columns.
    /// </summary>
    private static void EntryTable(IContainer container, IReadOnlyList<EntryLineRow> lines, bool withDate)
    {
        container.Table(table =>
        {
            table.ColumnsDefinition(c =>
            {
                if (withDate) c.ConstantColumn(54);   // Date
                c.ConstantColumn(34);                 // Jal
                c.ConstantColumn(84);                 // N° écriture
                c.ConstantColumn(48);                 // Compte
                c.RelativeColumn(1.5f);               // Libellé du compte
                c.RelativeColumn(2);                  // Libellé
                c.ConstantColumn(68);                 // Débit
                c.ConstantColumn(68);                 // Crédit
            });
            table.Header(h =>
            {
                if (withDate) h.Cell().Element(ValHeadCell).Text("Date").SemiBold();
                h.Cell().Element(ValHeadCell).Text("Jal").SemiBold();
                h.Cell().Element(ValHeadCell).Text("N° écriture").SemiBold();
                h.Cell().Element(ValHeadCell).Text("Compte").SemiBold();
                h.Cell().Element(ValHeadCell).Text("Libellé du compte").SemiBold();
                h.Cell().Element(ValHeadCell).Text("Libellé").SemiBold();
                h.Cell().Element(ValHeadCell).AlignRight().Text("Débit").SemiBold();
                h.Cell().Element(ValHeadCell).AlignRight().Text("Crédit").SemiBold();
            });
            foreach (var line in lines)
            {
                // The 8-point body text lets the eight columns fit on the page.
                if (withDate) table.Cell().Element(ValBodyCell).Text(AppConfig.FormatDate(line.Date)).FontSize(8);
                table.Cell().Element(ValBodyCell).Text(line.Journal).FontSize(8);
                table.Cell().Element(ValBodyCell).Text(line.NumeroEcriture).FontSize(8);
                table.Cell().Element(ValBodyCell).Text(line.Compte).FontSize(8);
                table.Cell().Element(ValBodyCell).Text(line.LibelleCompte).FontSize(8);
                // A non-empty Tiers is appended with a dash, e.g. Libelle "Facture" and Tiers
                // "Client A" give "Facture — Client A". A null or empty Tiers leaves the label
                // alone.
                table.Cell().Element(ValBodyCell).Text(string.IsNullOrEmpty(line.Tiers)
                    ? line.Libelle : line.Libelle + " — " + line.Tiers).FontSize(8);
                // ValAmt blanks a zero amount, so a line with only a debit shows an empty credit
                // cell. Non-zero amounts are shown without the currency symbol.
                table.Cell().Element(ValBodyCell).AlignRight().Text(ValAmt(line.Debit)).FontSize(8);
                table.Cell().Element(ValBodyCell).AlignRight().Text(ValAmt(line.Credit)).FontSize(8);
            }
        });
    }

    /// <summary>
    /// Adds its own section title, then a two-column table with no header row.
    /// </summary>
    private static void StatementTable(ColumnDescriptor col, string title,
        IReadOnlyList<StatementLine> lines)
    {
        ValSectionTitle(col, title);
        col.Item().Table(table =>
        {
            table.ColumnsDefinition(c =>
            {
                c.RelativeColumn();
                c.ConstantColumn(110);
            });
            foreach (var line in lines)
            {
                // The text descriptors are kept so that total styling can be applied after the
                // cells are created.
                var label = table.Cell().Element(ValBodyCell).Text(line.Libelle);
                // Unlike EntryTable, amounts go straight through AppConfig.FormatAmount, so zero
                // is printed and the currency text is kept.
                var amount = table.Cell().Element(ValBodyCell).AlignRight().Text(AppConfig.FormatAmount(line.Montant));
                // Lines flagged Total get both their label and amount in semi-bold.
                if (line.Total)
                {
                    label.SemiBold();
                    amount.SemiBold();
                }
            }
        });
    }
}
