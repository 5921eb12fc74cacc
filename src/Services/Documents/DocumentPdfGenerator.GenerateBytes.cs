/*
 * Turns one DocumentModel into a PDF and returns the rendered bytes, using a single QuestPDF page
 * definition. The header shows the document type, its number and a status badge. The content then
 * flows top to bottom: the party and date block, the line-item table, legal text beside the
 * totals, a rule, and the footer row. Flags on model.Settings decide which optional fields appear.
 * The method keeps no state of its own, but it writes the global QuestPDF license before
 * composing, and ComposeTotalsSummary and renderFooter receive the same model.
 */
using Mon_Gestionnaire_Pro.Common;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Mon_Gestionnaire_Pro.Services.Documents;

public static partial class DocumentPdfGenerator
{
    public static byte[] Generate(DocumentModel model)
    {
        // This is a process-wide static, written again on every call. It must be set before
        // GeneratePdf runs, because QuestPDF refuses to render until a license type is chosen.
        QuestPDF.Settings.License = LicenseType.Community;

        // Document.Create only records the layout callbacks; the GeneratePdf call at the end of
        // the chain runs them and produces the in-memory byte array.
        return Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                // The margin is 45 points on every side, so an A4 page (595.28 points wide) leaves
                // about 505 points of usable width.
                page.Margin(45);
                // Every text below inherits 9-point Arial unless it sets its own size or colour.
                page.DefaultTextStyle(x => x.FontSize(9).FontFamily("Arial"));

                // ── Header ──────────────────────────────────────────────────
                page.Header().Column(col =>
                {
                    // A proforma flag overrides DocumentType. Otherwise the type goes through
                    // model.T and is upper-cased with the invariant culture, so the result does
                    // not depend on the machine's culture.
                    var typeLabel = model.IsProforma ? model.T("FACTURE PROFORMA") : model.T(model.DocumentType).ToUpperInvariant();
                    col.Item().Text(typeLabel).Bold().FontSize(22).FontColor(Colors.Black);
                    col.Item().PaddingTop(2).Text(model.T("N° {0}", model.Numero)).FontSize(9.5f).FontColor(Colors.Grey.Darken2);

                    // Badge de statut sous le numéro
                    string badgeText; string badgeBg;
                    // The first matching branch wins, so the order matters: cancelled beats draft,
                    // draft beats proforma, and all three beat payment state. A document counts as
                    // paid when IsPaid is set or when the amounts prove it. For example, TotalTTC
                    // 100000 with MontantRecu 100000 and ResteAPayer 0 shows the paid badge even
                    // if IsPaid is false. A zero total is never inferred as paid. MontantRecu
                    // 40000 with ResteAPayer 60000 gives the partial badge. DocumentType is
                    // compared exactly and case-sensitively; any unmatched type falls through to
                    // Statut, or to the default label when Statut is null.
                    if (model.IsCancelled)
                    { badgeText = model.T("ANNULÉE"); badgeBg = "#DC2626"; }
                    else if (model.IsDraft)
                    { badgeText = model.T("BROUILLON"); badgeBg = "#64748B"; }
                    else if (model.IsProforma)
                    { badgeText = model.T("PROFORMA"); badgeBg = "#7C3AED"; }
                    else if (model.IsPaid || (model.TotalTTC > 0 && model.ResteAPayer <= 0 && model.MontantRecu >= model.TotalTTC))
                    { badgeText = model.T("PAYÉE"); badgeBg = "#16A34A"; }
                    else if (model.MontantRecu > 0 && model.ResteAPayer > 0)
                    { badgeText = model.T("PARTIELLEMENT PAYÉE"); badgeBg = "#D97706"; }
                    else if (model.DocumentType == "Devis / Proforma")
                    { badgeText = model.T("DEVIS"); badgeBg = "#2563EB"; }
                    else if (model.DocumentType == "Bon de livraison")
                    { badgeText = model.T("LIVRAISON"); badgeBg = "#2563EB"; }
                    else if (model.DocumentType == "Bon de commande fournisseur")
                    { badgeText = model.T("COMMANDE"); badgeBg = "#2563EB"; }
                    else if (model.DocumentType == "Facture d'avoir")
                    { badgeText = model.T("AVOIR"); badgeBg = "#EA580C"; }
                    else
                    { badgeText = model.Statut != null ? model.T(model.Statut).ToUpperInvariant() : model.T("VALIDÉ"); badgeBg = "#16A34A"; }

                    col.Item().PaddingTop(6).Row(r =>
                    {
                        // AutoItem sizes the badge to its text instead of stretching it across the
                        // header width.
                        r.AutoItem()
                            .Background(Color.FromHex(badgeBg))
                            .CornerRadius(4)
                            .PaddingHorizontal(10)
                            .PaddingVertical(3)
                            .Text(badgeText).Bold().FontSize(8.5f).FontColor(Colors.White);
                    });
                });

                // ── Content ──────────────────────────────────────────────────
                page.Content().Column(content =>
                {
                    // Bloc FACTURER A + DATE D'EMISSION + DATE D'ECHEANCE
                    content.Item().Row(row =>
                    {
                        // Two RelativeItem(1) columns split the row into equal halves: the party
                        // on the left, dates and references on the right.
                        row.RelativeItem(1).Column(c =>
                        {
                            // This switch uses the same exact type strings as the badge chain.
                            // Invoices, credit notes and any unrecognised type all get the default
                            // billing label.
                            var partyLabel = model.DocumentType switch
                            {
                                "Bon de livraison" => model.T("LIVRER À"),
                                "Bon de commande fournisseur" => model.T("FOURNISSEUR"),
                                "Devis / Proforma" => model.T("DESTINATAIRE / DEVIS POUR"),
                                _ => model.T("FACTURER À"),
                            };
                            c.Item().Text(partyLabel).Bold().FontSize(7.5f).FontColor(Colors.Grey.Darken3);
                            // A fixed 42-point underline sits under the label rather than spanning
                            // the column.
                            c.Item().PaddingTop(1).Row(r => r.AutoItem().Width(42).LineHorizontal(1.5f).LineColor(Colors.Black));
                            // A null or whitespace-only name prints the cash-customer label, so
                            // this line is never blank.
                            c.Item().PaddingTop(4)
                                .Text(!string.IsNullOrWhiteSpace(model.CustomerName) ? model.CustomerName.ToUpperInvariant() : model.T("CLIENT COMPTANT"))
                                .Bold().FontSize(12).FontColor(Colors.Black);
                            // Each contact line is added only when its value has non-whitespace
                            // text, so missing fields leave no empty gaps.
                            if (!string.IsNullOrWhiteSpace(model.CustomerPhone))
                                c.Item().PaddingTop(2).Text(model.T("Tél: {0}", model.CustomerPhone)).FontSize(8.5f).FontColor(Colors.Grey.Darken2);
                            if (!string.IsNullOrWhiteSpace(model.CustomerAddress))
                                c.Item().Text(model.CustomerAddress).FontSize(8.5f).FontColor(Colors.Grey.Darken2);
                            if (!string.IsNullOrWhiteSpace(model.CustomerEmail))
                                c.Item().Text(model.CustomerEmail).FontSize(8.5f).FontColor(Colors.Grey.Darken2);
                            // The tax identifier needs both the settings switch and a non-blank
                            // value.
                            if (model.Settings.ShowCustomerNcc && !string.IsNullOrWhiteSpace(model.CustomerNcc))
                                c.Item().Text(model.T("NCC: {0}", model.CustomerNcc)).FontSize(8f).FontColor(Colors.Grey.Darken3);
                        });
                        row.RelativeItem(1).AlignRight().Column(c =>
                        {
                            c.Item().Text(model.T("DATE D'ÉMISSION")).Bold().FontSize(7.5f).FontColor(Colors.Grey.Darken3);
                            c.Item().PaddingTop(1).Row(r => r.AutoItem().Width(62).LineHorizontal(1.5f).LineColor(Colors.Black));
                            // The fixed day-month-year pattern ignores the culture's field order.
                            c.Item().PaddingTop(4).Text($"{model.Date:dd/MM/yyyy}").Bold().FontSize(11.5f).FontColor(Colors.Black);

                            // The due-date block, including its label and underline, appears only
                            // when DateEcheance has a value.
                            if (model.DateEcheance.HasValue)
                            {
                                c.Item().PaddingTop(8).Text(model.T("DATE D'ÉCHÉANCE")).Bold().FontSize(7.5f).FontColor(Colors.Grey.Darken3);
                                c.Item().PaddingTop(1).Row(r => r.AutoItem().Width(62).LineHorizontal(1.5f).LineColor(Colors.Black));
                                c.Item().PaddingTop(4).Text($"{model.DateEcheance.Value:dd/MM/yyyy}").Bold().FontSize(11.5f).FontColor(Colors.Black);
                            }

                            // The delivery condition value itself also goes through model.T before
                            // it is placed into the "{0}" template.
                            if (!string.IsNullOrWhiteSpace(model.ConditionsLivraison))
                                c.Item().PaddingTop(6).Text(model.T("Livraison : {0}", model.T(model.ConditionsLivraison))).FontSize(8).FontColor(Colors.Grey.Darken3);

                            if (!string.IsNullOrWhiteSpace(model.DeliveryNoteReference))
                                c.Item().Text(model.T("Réf. BL : {0}", model.DeliveryNoteReference)).FontSize(8).FontColor(Colors.Grey.Darken3);

                            if (!string.IsNullOrWhiteSpace(model.OrderReference))
                                c.Item().Text(model.T("Réf. commande : {0}", model.OrderReference)).FontSize(8).FontColor(Colors.Grey.Darken3);
                        });
                    });

                    // Articles
                    content.Item().PaddingTop(16).Table(table =>
                    {
                        // With about 505 usable points, the 25-point index column leaves 480
                        // points split 4:1:2:2. That gives roughly 213 for the description, 53 for
                        // quantity, and 107 each for unit price and amount.
                        table.ColumnsDefinition(cols =>
                        {
                            cols.ConstantColumn(25); // N°
                            cols.RelativeColumn(4);  // Description
                            cols.RelativeColumn(1);  // Qty
                            cols.RelativeColumn(2);  // PU
                            cols.RelativeColumn(2);  // Total
                        });

                        // Table header
                        table.Header(h =>
                        {
                            // The header cells must stay in the same order as the column
                            // definitions above; QuestPDF repeats a table header on each page the
                            // table spans.
                            h.Cell().Background(Colors.Grey.Darken3).Padding(6).Text("#").Bold().FontSize(7.5f).FontColor(Colors.White);
                            h.Cell().Background(Colors.Grey.Darken3).Padding(6).Text(model.T("DÉSIGNATION")).Bold().FontSize(7.5f).FontColor(Colors.White);
                            h.Cell().Background(Colors.Grey.Darken3).Padding(6).AlignCenter().Text(model.T("QTÉ")).Bold().FontSize(7.5f).FontColor(Colors.White);
                            h.Cell().Background(Colors.Grey.Darken3).Padding(6).AlignRight().Text("P.U.").Bold().FontSize(7.5f).FontColor(Colors.White);
                            h.Cell().Background(Colors.Grey.Darken3).Padding(6).AlignRight().Text(model.T("MONTANT")).Bold().FontSize(7.5f).FontColor(Colors.White);
                        });

                        // Rows
                        for (var i = 0; i < model.Lines.Count; i++)
                        {
                            // Each line adds exactly five cells, which QuestPDF fills left to
                            // right. Adding or dropping a cell would shift every following cell
                            // into the wrong column.
                            var l = model.Lines[i];

                            // The displayed index is one-based, so the first line prints 1.
                            table.Cell().BorderBottom(0.5f).BorderColor("#cccccc").Padding(6)
                                .Text((i + 1).ToString()).FontSize(8).FontColor(Colors.Grey.Darken2);

                            table.Cell().BorderBottom(0.5f).BorderColor("#cccccc").Padding(6)
                                .Column(col =>
                                {
                                    col.Item().Text(l.Designation).FontSize(8f);
                                    // Each sub-line under the designation is gated both by its own
                                    // settings flag and by a non-blank value; several can stack
                                    // within one cell.
                                    if (model.Settings.DocumentLineShowNotes && !string.IsNullOrWhiteSpace(l.Notes)) col.Item().Text(l.Notes).FontSize(6.5f).FontColor(Colors.Grey.Darken1);
                                    if (model.Settings.DocumentLineShowStockReference && !string.IsNullOrWhiteSpace(l.StockReference)) col.Item().Text(l.StockReference).FontSize(6.5f).FontColor(Colors.Grey.Darken1);
                                    if (model.Settings.DocumentLineShowOriginReference && !string.IsNullOrWhiteSpace(l.OriginReference)) col.Item().Text(model.T("Origine {0}", l.OriginReference)).FontSize(6.5f).FontColor(Colors.Grey.Darken1);
                                    if (model.Settings.DocumentLineShowDestinationReference && !string.IsNullOrWhiteSpace(l.DestinationReference)) col.Item().Text(model.T("Destination {0}", l.DestinationReference)).FontSize(6.5f).FontColor(Colors.Grey.Darken1);
                                    if (model.Settings.DocumentLineShowTransferReference && !string.IsNullOrWhiteSpace(l.TransferReference)) col.Item().Text(model.T("Transfert {0}", l.TransferReference)).FontSize(6.5f).FontColor(Colors.Grey.Darken1);
                                });

                            // A blank unit or "U" prints as "pcs", and any other unit prints
                            // unchanged. For example, Unite "kg" appends " kg" to the formatted
                            // quantity.
                            table.Cell().BorderBottom(0.5f).BorderColor("#cccccc").Padding(6)
                                .AlignCenter().Text(Qty.Format(l.Quantite) + " " + (string.IsNullOrWhiteSpace(l.Unite) || l.Unite == "U" ? "pcs" : l.Unite)).FontSize(8);

                            // N0 rounds to whole units and uses the current culture's group
                            // separator. For example, 12500.6 prints as "12,501" under en-US,
                            // followed by the configured currency.
                            table.Cell().BorderBottom(0.5f).BorderColor("#cccccc").Padding(6)
                                .AlignRight().Text($"{l.PrixUnitaireHT:N0} {AppConfig.Currency}").FontSize(8);

                            table.Cell().BorderBottom(0.5f).BorderColor("#cccccc").Padding(6)
                                .AlignRight().Text($"{l.TotalHT:N0} {AppConfig.Currency}").FontSize(8).SemiBold();
                        }
                    });

                    // Totaux & Notes
                    content.Item().PaddingTop(16).Row(row =>
                    {
                        // The notes block and the totals share the row 3:2, with a fixed 24-point
                        // spacer between them.
                        row.RelativeItem(3).Column(c =>
                        {
                            c.Item().Text(model.T("Conditions & Garantie :")).Bold().FontSize(8.5f).FontColor(Colors.Black);
                            var defaultLegal = model.T("Le paiement est exigible à la réception de la facture. Une clause de réserve de propriété s'applique : le matériel reste la propriété du vendeur jusqu'au paiement intégral du prix. La garantie accordée sur le matériel est de 03 mois. En cas de retard, une pénalité de 1,5% par mois sera appliquée.");
                            // A non-blank LegalMentionsText replaces the default paragraph
                            // entirely rather than adding to it.
                            var legalText = !string.IsNullOrWhiteSpace(model.LegalMentionsText)
                                ? model.LegalMentionsText
                                : defaultLegal;
                            // Notes are appended after a newline, so they appear under whichever
                            // legal text was chosen.
                            if (!string.IsNullOrWhiteSpace(model.Notes))
                                legalText += "\nNotes : " + model.Notes;
                            c.Item().PaddingTop(3).Text(legalText).FontSize(7.5f).FontColor(Colors.Grey.Darken2).LineHeight(1.25f);
                        });
                        row.ConstantItem(24);
                        // The totals column is composed by ComposeTotalsSummary, which receives
                        // this column, the model and 9f.
                        row.RelativeItem(2).AlignRight().Column(c => ComposeTotalsSummary(c, model, 9f));
                    });

                    content.Item().PaddingTop(18).LineHorizontal(1.5f).LineColor(Colors.Black);

                    // The footer is part of the content flow, not page.Footer, so it follows the
                    // last content item instead of being pinned to the bottom of each page.
                    content.Item().PaddingTop(10).Row(row => renderFooter(row, model));
                });
            });
        }).GeneratePdf();
    }
}
