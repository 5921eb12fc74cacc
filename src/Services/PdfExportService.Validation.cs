/*
 * Builds the accountant's method notice as a PDF and writes it to a given file path.
 * GenerateMethodNoticePdf creates the document, sets up its page with ValidationPage, and fills
 * one column with fixed explanatory text and values from MethodNoticeData: company, currency,
 * journals, account mappings, journal rules, go-live date and chart of accounts. The content runs
 * over as many A4 pages as it needs under that one page setup. The chart-of-accounts appendix is
 * pushed onto a new page, and the notice ends with the ValidationMention sentence and blank fields
 * for the accountant's name and signature.
 */
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Services.Validation;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Mon_Gestionnaire_Pro.Services;

/// <summary>
/// PDF de validation expert-comptable : plan comptable, correspondances
/// événement par événement, notice de méthode.
/// </summary>
public static partial class PdfExportService
{
    /// <summary>
    /// Printed in bold just above the signature block at the end of the notice.
    /// </summary>
    private const string ValidationMention = "Document à valider par un expert-comptable.";

    /// <summary>
    /// Applies the page setup shared by these validation documents: watermark, A4 size, 1.4 cm
    /// margins, 9-point default text, and a header built from title and subtitle plus the common
    /// footer. Portrait is the default, and the method notice uses it.
    /// </summary>
    private static void ValidationPage(PageDescriptor page, string title, string subtitle, bool landscape = false)
    {
        ApplyFormationWatermark(page);
        // Landscape() swaps the A4 width and height, which gives wider tables more room.
        page.Size(landscape ? PageSizes.A4.Landscape() : PageSizes.A4);
        page.Margin(1.4f, Unit.Centimetre);
        // The 9-point default applies to every text on the page unless a call overrides it, as the
        // 8-point remarks and footnotes do.
        page.DefaultTextStyle(x => x.FontSize(9));
        page.Header().Element(c => ComposeDocumentHeader(c, title, subtitle));
        page.Footer().Element(ComposeDocumentFooter);
    }

    /// <summary>Notice de méthode : comment la comptabilité est tenue.</summary>
    public static void GenerateMethodNoticePdf(MethodNoticeData data, string filePath)
    {
        // Document.Create only describes the layout. Nothing is rendered or written until
        // GeneratePdf at the end, so a layout or file error is raised from that call.
        Document.Create(container =>
        {
            container.Page(page =>
            {
                ValidationPage(page, "Notice de méthode comptable",
                    $"Établie le {AppConfig.FormatDate(data.Date)}");

                // All sections sit in one column. When it overflows, QuestPDF continues it on a
                // new page that carries the same header and footer.
                page.Content().PaddingVertical(8).Column(col =>
                {
                    col.Spacing(5);

                    col.Item().Background(Colors.Orange.Lighten4).Padding(7).Text(
                        "Document à valider par un expert-comptable. " +
                        "Cette notice décrit comment le logiciel tient la comptabilité à partir des opérations saisies. " +
                        "Elle ne remplace pas l'avis d'un professionnel.").FontSize(9).SemiBold();

                    ValSectionTitle(col, "1. Principes généraux");
                    col.Item().Text($"Entreprise : {data.Company}. Monnaie de tenue : {data.Currency}. " +
                        "Le plan comptable suit le référentiel SYSCOHADA révisé. " +
                        "Chaque opération de gestion (vente, réception, règlement, dépense, avoir) crée automatiquement une écriture équilibrée, rattachée à sa pièce d'origine. " +
                        "Une écriture validée ne se modifie pas et ne se supprime pas : elle se corrige par contre-passation.");

                    ValSectionTitle(col, "2. Journaux");
                    // Each (code, label) pair becomes its own line. An empty collection leaves the
                    // section heading with nothing under it.
                    foreach (var (code, label) in data.Journals)
                        col.Item().Text($"{code} — {label}");

                    ValSectionTitle(col, "3. Correspondances des comptes");
                    // The fixed 70-point account column is taken off the width first, and the two
                    // relative columns share the rest 2.2 to 3. On portrait A4, 595 points less
                    // two 1.4 cm margins (about 79 points) leaves about 516 points. Taking off 70
                    // leaves 446, which splits into about 189 points for usage and 257 for label.
                    col.Item().Table(table =>
                    {
                        table.ColumnsDefinition(c =>
                        {
                            c.RelativeColumn(2.2f);
                            c.ConstantColumn(70);
                            c.RelativeColumn(3f);
                        });
                        // A table header in QuestPDF is repeated at the top of each page the table
                        // spans.
                        table.Header(h =>
                        {
                            h.Cell().Element(ValHeadCell).Text("Usage").SemiBold();
                            h.Cell().Element(ValHeadCell).Text("Compte").SemiBold();
                            h.Cell().Element(ValHeadCell).Text("Libellé").SemiBold();
                        });
                        // Cells fill the table left to right, one row at a time. Each mapping must
                        // add exactly three cells to keep its row aligned, and adding a field
                        // needs both a new cell here and a new column above.
                        foreach (var m in data.Mappings)
                        {
                            table.Cell().Element(ValBodyCell).Text(m.Usage);
                            table.Cell().Element(ValBodyCell).Text(m.Numero);
                            table.Cell().Element(ValBodyCell).Text(m.Libelle);
                        }
                    });

                    ValSectionTitle(col, "4. Règles de journalisation, événement par événement");
                    col.Item().Table(table =>
                    {
                        // The four weights add up to 7.1. That gives the event about 20% of the
                        // width, the journal about 13%, and debit and credit about 34% each.
                        table.ColumnsDefinition(c =>
                        {
                            c.RelativeColumn(1.4f);
                            c.RelativeColumn(0.9f);
                            c.RelativeColumn(2.4f);
                            c.RelativeColumn(2.4f);
                        });
                        table.Header(h =>
                        {
                            h.Cell().Element(ValHeadCell).Text("Événement").SemiBold();
                            h.Cell().Element(ValHeadCell).Text("Journal").SemiBold();
                            h.Cell().Element(ValHeadCell).Text("Débit").SemiBold();
                            h.Cell().Element(ValHeadCell).Text("Crédit").SemiBold();
                        });
                        foreach (var r in data.Rules)
                        {
                            table.Cell().Element(ValBodyCell).Text(r.Evenement).SemiBold();
                            table.Cell().Element(ValBodyCell).Text(r.Journal);
                            table.Cell().Element(ValBodyCell).Text(r.Debit);
                            table.Cell().Element(ValBodyCell).Text(r.Credit);
                            // This fifth cell spans all four columns, so each rule takes two
                            // visual rows: the values, then its remark. The remark's bottom border
                            // is the only separator between rules.
                            table.Cell().ColumnSpan(4).BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten1)
                                .PaddingLeft(4).PaddingBottom(5)
                                .Text(r.Remarque).FontSize(8).Italic().FontColor(Colors.Grey.Darken2);
                        }
                    });
                    // Plain text placed after the table, so it prints once, below the last rule.
                    col.Item().Text("Les numéros de comptes sont ceux du paramétrage en cours. " +
                        "Le « scénario de démonstration comptable » montre, opération par opération, les écritures réellement générées.")
                        .FontSize(8).FontColor(Colors.Grey.Darken2);

                    ValSectionTitle(col, "5. Traitement de la TVA");
                    col.Item().Text(
                        "La TVA est calculée ligne par ligne, au taux du produit ou de la dépense. " +
                        "La TVA collectée est constatée à la facturation, la TVA récupérable à la réception de la facture " +
                        "du fournisseur ou à la saisie de la dépense. " +
                        "La liquidation mensuelle solde les deux comptes : la différence est la TVA à payer, " +
                        "ou un crédit de TVA reporté sur le mois suivant. Le paiement s'enregistre comme une sortie de trésorerie.");

                    ValSectionTitle(col, "6. Stock : inventaire intermittent et valorisation au PUMP");
                    col.Item().Text(
                        "Les achats de marchandises sont passés en charge à la réception (compte d'achats). " +
                        "Le stock n'est pas mouvementé en comptabilité pendant l'exercice : la variation de stock " +
                        "est constatée à la clôture, à partir de la valeur du stock final. " +
                        "Le stock est valorisé au prix unitaire moyen pondéré (PUMP), recalculé à chaque réception : " +
                        "(valeur du stock présent + valeur reçue) / (quantité présente + quantité reçue). " +
                        "Le coût des ventes et la marge affichés dans la gestion utilisent ce PUMP. " +
                        "Les produits défectueux sont isolés du stock vendable ; les produits mis au rebut sortent du stock.");

                    ValSectionTitle(col, "7. Arrondis");
                    // The currency comes from the data, while the rounding rules are fixed text.
                    col.Item().Text($"Les montants sont tenus dans la monnaie {data.Currency}, sans décimale à l'affichage. " +
                        "La TVA d'une ligne est arrondie à l'unité ; le total d'une pièce est la somme de ses lignes arrondies. " +
                        "Une écriture n'est enregistrée que si le total de ses débits est égal au total de ses crédits.");

                    ValSectionTitle(col, "8. Clôture et à-nouveaux");
                    col.Item().Text(
                        "La clôture d'un exercice n'est possible qu'après sa date de fin, par un administrateur, après une sauvegarde automatique. " +
                        "Elle constate la variation de stock, solde les comptes de charges et de produits, détermine le résultat, " +
                        "puis reporte les soldes des comptes de bilan sur l'exercice suivant dans le journal des à-nouveaux. " +
                        "Un exercice clôturé est verrouillé : aucune écriture ne peut plus y être ajoutée.");

                    ValSectionTitle(col, "9. Mise en service (écriture d'ouverture)");
                    // The parentheses around the conditional are needed because + binds tighter
                    // than ?:. Without them, the whole joined string would be compared to null. A
                    // null GoLiveDate prints the "not yet validated" sentence; otherwise the date
                    // value is interpolated as is.
                    col.Item().Text(
                        "Pour une entreprise déjà en activité, la situation à la date de bascule est reprise par une " +
                        "écriture d'ouverture unique, dans le journal des à-nouveaux, pièce « OUVERTURE » : stock, trésorerie, créances " +
                        "clients et dettes fournisseurs pièce par pièce, capital et autres soldes. La différence entre l'actif et le passif " +
                        "repris est portée en report à nouveau. Les opérations antérieures ne sont pas reprises. " +
                        (data.GoLiveDate != null ? $"Date de bascule de cette base : {data.GoLiveDate}." : "La mise en service de cette base n'est pas encore validée."));

                    ValSectionTitle(col, "10. Limites connues");
                    // The list of limits is fixed text, and each entry is printed as its own
                    // bulleted line.
                    foreach (var limit in new[]
                    {
                        "Pas de calcul des amortissements ni de gestion détaillée des immobilisations.",
                        "Pas de calcul des charges financières (intérêts d'emprunt, agios).",
                        "Pas de calcul de l'impôt sur les bénéfices.",
                        "Pas de gestion de la paie ni des charges sociales.",
                        "Les écarts de clôture de caisse sont notés sur la session de caisse mais ne sont pas comptabilisés : le compte de caisse n'accepte pas d'écriture manuelle.",
                        "Ces opérations se saisissent par écritures manuelles, sur les indications de l'expert-comptable."
                    })
                        col.Item().Text("• " + limit);

                    // Plan comptable en annexe : le compte est la pièce maîtresse
                    // de la correspondance journal ↔ déclaration fiscale.
                    col.Item().PageBreak();
                    // The page break before this heading means the appendix always starts at the
                    // top of a new page, however much room is left on the previous one.
                    ValSectionTitle(col, "Annexe : plan comptable utilisé");
                    col.Item().Table(table =>
                    {
                        // A fixed 70-point account number, a label column that takes the remaining
                        // width, and a fixed 50-point class column.
                        table.ColumnsDefinition(c =>
                        {
                            c.ConstantColumn(70);
                            c.RelativeColumn(1f);
                            c.ConstantColumn(50);
                        });
                        table.Header(h =>
                        {
                            h.Cell().Element(ValHeadCell).Text("Compte").SemiBold();
                            h.Cell().Element(ValHeadCell).Text("Libellé").SemiBold();
                            h.Cell().Element(ValHeadCell).AlignRight().Text("Classe").SemiBold();
                        });
                        foreach (var a in data.Accounts)
                        {
                            table.Cell().Element(ValBodyCell).Text(a.Numero);
                            table.Cell().Element(ValBodyCell).Text(a.Libelle);
                            // Classe is turned into text with ToString and right-aligned to match
                            // its header cell.
                            table.Cell().Element(ValBodyCell).AlignRight().Text(a.Classe.ToString());
                        }
                    });

                    // The 16-point top padding sets the validation sentence apart from the table
                    // above.
                    col.Item().PaddingTop(16).Text(ValidationMention).SemiBold();
                    // Two RelativeItem calls with the default weight split the row into equal
                    // halves. Both captions are left without values so the accountant can fill
                    // them in by hand.
                    col.Item().PaddingTop(4).Row(row =>
                    {
                        row.RelativeItem().Text("Nom et qualité de l'expert-comptable :");
                        row.RelativeItem().Text("Date et signature :");
                    });
                });
            });
        }).GeneratePdf(filePath);
    }
}
