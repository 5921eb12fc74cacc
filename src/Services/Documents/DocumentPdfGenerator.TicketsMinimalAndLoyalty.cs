/*
 * Draws two receipt layouts for narrow thermal paper into a QuestPDF column supplied by the
 * caller, using the document model, a base font size and a paper format label. Both methods add
 * items top to bottom in a fixed order. Every font size is set relative to fontSize, and narrower
 * fixed column widths are used when the format is exactly "58 mm". The loyalty layout derives a
 * card number and point figures from the model, and calls StableCardHash when no customer
 * identifier is present.
 */
using System;
using System.Linq;
using QuestPDF.Enumerations;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using QRCoder;

namespace Mon_Gestionnaire_Pro.Services.Documents
{
    public static partial class DocumentPdfGenerator
    {
        // ══════════════════════════════════════════════════
        // TICKET MINIMALISTE — Simple et efficace
        // ══════════════════════════════════════════════════
        private static void RenderTicketMinimaliste(QuestPDF.Fluent.ColumnDescriptor col, DocumentModel model, float fontSize, string format)
        {
            // En-tête simple
            col.Item().AlignCenter().Text(model.T("REÇU DE CAISSE")).FontSize(fontSize + 2).Bold();
            
            // Date and time share one row. The date takes its natural width and the time fills the
            // remaining space right-aligned, so they sit at opposite edges.
            col.Item().Row(r =>
            {
                r.AutoItem().Text($"{model.Date:dd/MM/yyyy}").FontSize(fontSize - 0.5f);
                r.RelativeItem(1).AlignRight().Text($"{model.Date:HH:mm}").FontSize(fontSize - 0.5f);
            });

            col.Item().PaddingVertical(2).LineHorizontal(0.5f).LineColor(Colors.Black);

            col.Item().AlignCenter().Text(model.CompanyName).Bold();
            // The phone line is left out when the number is null, empty or only whitespace, while
            // the company name above is always printed.
            if (!string.IsNullOrWhiteSpace(model.Telephone)) 
                col.Item().AlignCenter().Text(model.T("Tél: {0}", model.Telephone)).FontSize(fontSize - 1f);

            // This empty padded item only adds a small vertical gap before the article lines.
            col.Item().PaddingVertical(2);

            // Articles simplifiés
            foreach (var l in model.Lines)
            {
                col.Item().Row(r =>
                {
                    r.RelativeItem(1).Text(l.FullDesignation).FontSize(fontSize);
                    // Quantity and amount have fixed widths so they line up from row to row, while
                    // the designation takes the remaining width and wraps. Any format other than
                    // the exact string "58 mm" gets the wider widths.
                    r.AutoItem().Width(format == "58 mm" ? 16 : 20).AlignRight()
                        .Text("x" + Common.Qty.Format(l.Quantite)).FontSize(fontSize);
                    r.AutoItem().Width(format == "58 mm" ? 38 : 50).AlignRight()
                        .Text($"{l.TotalTTC:N0}").Bold().FontSize(fontSize);
                });
            }

            col.Item().PaddingVertical(2).LineHorizontal(0.5f).LineColor(Colors.Black);

            // Remise si applicable
            var totalEconomie = model.RemiseGlobale + model.Lines.Sum(l => l.Remise);
            // Savings are the global discount plus every line's Remise. With no lines and no
            // global discount the sum is 0, so the boxed banner is skipped. For example,
            // RemiseGlobale 500 with line discounts 200 and 300 gives 1000.
            if (totalEconomie > 0)
            {
                col.Item().AlignCenter().PaddingVertical(3).Border(0.8f).BorderColor(Colors.Black).Padding(3)
                   .Text(model.T("VOUS AVEZ ÉCONOMISÉ {0:N0} {1} !", totalEconomie, Common.AppConfig.Currency)).Bold().FontSize(fontSize);
            }

            // Total
            col.Item().Row(r =>
            {
                r.AutoItem().Text(model.T("TOTAL")).Bold().FontSize(fontSize + 1.5f);
                // The N0 format prints the total with no decimals, so any fractional part is
                // rounded in the printed value.
                r.RelativeItem(1).AlignRight().Text($"{model.TotalTTC:N0} {Common.AppConfig.Currency}").Bold().FontSize(fontSize + 1.5f);
            });

            // Mode paiement
            col.Item().Row(r =>
            {
                r.AutoItem().Text(model.T("Règlement :")).FontSize(fontSize - 0.5f);
                // The payment mode also goes through model.T, so its stored value is used as a
                // translation key.
                r.RelativeItem(1).AlignRight().Text(model.T(model.ModePaiement)).FontSize(fontSize - 0.5f);
            });

            // Signature
            col.Item().PaddingTop(8).Text(model.T("SIGNATURE DU CLIENT :")).FontSize(fontSize - 1f);
            col.Item().PaddingTop(12).LineHorizontal(0.5f).LineColor(Colors.Black);

            col.Item().PaddingTop(4).AlignCenter().Text(model.ThankYouMessageText).Italic().FontSize(fontSize - 1f);
            // A fixed-height blank item leaves trailing space after the last text.
            col.Item().Height(8);
        }

        // ══════════════════════════════════════════════════
        // TICKET FIDÉLITÉ & AVIS — Professionnel avec QR Code
        // ══════════════════════════════════════════════════
        private static void RenderTicketFideliteAvis(QuestPDF.Fluent.ColumnDescriptor col, DocumentModel model, float fontSize, string format)
        {
            // En-tête professionnel
            col.Item().AlignCenter().Text(model.CompanyName).Bold().FontSize(fontSize + 2.5f);
            col.Item().AlignCenter().Text(model.T("TICKET DE CAISSE")).FontSize(fontSize - 0.5f);
            col.Item().Row(r =>
            {
                r.RelativeItem(1).Text(model.T("N° {0}", model.Numero)).FontSize(fontSize - 0.5f);
                r.RelativeItem(1).AlignRight().Text($"{model.Date:dd/MM/yy HH:mm}").FontSize(fontSize - 0.5f);
            });

            col.Item().PaddingVertical(2).LineHorizontal(0.5f).LineColor(Colors.Black);

            // En-tête articles
            col.Item().Row(r =>
            {
                // These header widths match the article row widths below, so the QTÉ and MONTANT
                // labels sit over their columns.
                r.AutoItem().Width(format == "58 mm" ? 14 : 18).Text(model.T("QTÉ")).FontSize(fontSize - 1f);
                r.RelativeItem(1).Text(model.T("DÉSIGNATION")).FontSize(fontSize - 1f);
                r.AutoItem().Width(format == "58 mm" ? 36 : 48).AlignRight().Text(model.T("MONTANT")).FontSize(fontSize - 1f);
            });
            col.Item().PaddingVertical(1).LineHorizontal(0.5f).LineColor(Colors.Black);

            // Articles
            foreach (var l in model.Lines)
            {
                col.Item().Row(r =>
                {
                    // The null-coalescing fallback keeps the cell from receiving null if
                    // Qty.Format returns none.
                    r.AutoItem().Width(format == "58 mm" ? 14 : 18).Text(Common.Qty.Format(l.Quantite) ?? "").FontSize(fontSize);
                    r.RelativeItem(1).Text(l.FullDesignation).FontSize(fontSize);
                    r.AutoItem().Width(format == "58 mm" ? 36 : 48).AlignRight().Text($"{l.TotalTTC:N0}").Bold().FontSize(fontSize);
                });
            }

            col.Item().PaddingVertical(2).LineHorizontal(0.5f).LineColor(Colors.Black);

            // Total
            col.Item().Row(r =>
            {
                r.AutoItem().Text(model.T("Total commande :")).Bold().FontSize(fontSize + 1f);
                r.RelativeItem(1).AlignRight().Text($"{model.TotalTTC:N0} {Common.AppConfig.Currency}").Bold().FontSize(fontSize + 1.5f);
            });

            // Section Fidélité & Avis
            col.Item().PaddingVertical(4).LineHorizontal(0.5f).LineColor(Colors.Grey.Medium);
            
            col.Item().AlignCenter().Text("★ ★ ★ ★ ★").FontSize(fontSize + 1f).FontColor(Colors.Amber.Darken2);
            col.Item().AlignCenter().Text(model.T("Comment s'est passée votre visite ?")).Bold().FontSize(fontSize);
            col.Item().AlignCenter().Text(model.T("Donnez votre avis sur notre site web ou en boutique !")).FontSize(fontSize - 1f);

            // ── Section Fidélité ──
            col.Item().PaddingVertical(3).LineHorizontal(0.5f).LineColor(Colors.Grey.Medium);

            // Calcul points
            int pointsGagnes = Math.Max(1, (int)(model.TotalTTC / 1000m));
            // When CustomerNcc is null or empty, the card number falls back to CLI- plus a code
            // derived from the customer name, or from "CLIENT" when the name is null. The
            // remainder is taken before Math.Abs, so the value stays within 0..99999 and D5 pads
            // it with leading zeros.
            string carteNum = string.IsNullOrEmpty(model.CustomerNcc) ? $"CLI-{Math.Abs(StableCardHash(model.CustomerName ?? "CLIENT")%100000):D5}" : model.CustomerNcc;

            col.Item().Row(r =>
            {
                r.AutoItem().Text(model.T("N° CARTE FIDÉLITÉ :")).FontSize(fontSize - 0.5f);
                r.RelativeItem(1).AlignRight().Text(carteNum).Bold().FontSize(fontSize - 0.5f);
            });
            col.Item().Row(r =>
            {
                r.AutoItem().Text(model.T("POINTS CETTE VISITE :")).FontSize(fontSize - 0.5f);
                // Points for this visit are one per full 1000 of TotalTTC, truncated by the int
                // cast and never below 1. For example, 4750 gives +4 and 800 gives +1.
                r.RelativeItem(1).AlignRight().Text($"+{pointsGagnes}").Bold().FontSize(fontSize - 0.5f);
            });
            col.Item().Row(r =>
            {
                r.AutoItem().Text(model.T("POINTS TOTAL CUMULÉS :")).FontSize(fontSize - 0.5f);
                r.RelativeItem(1).AlignRight().Text(model.T("{0} pts", pointsGagnes * 7 + 25)).Bold().FontSize(fontSize - 0.5f);
            });

            col.Item().PaddingTop(4).AlignCenter().Text(model.ThankYouMessageText).Italic().FontSize(fontSize - 1f);
            col.Item().Height(8);
        }

        // Hash stable d'un processus à l'autre
        private static int StableCardHash(string value)
        {
            // The unchecked block lets the multiply-add wrap around on long strings instead of
            // throwing OverflowException if the project compiles with overflow checking.
            unchecked
            {
                int hash = 17;
                // The hash depends only on the character codes in order, starting from 17 and
                // multiplying by 31 at each step. For example, "AB" gives 17*31+65 = 592, then
                // 592*31+66 = 18418, which prints as card CLI-18418.
                foreach (char c in value)
                    hash = hash * 31 + c;
                return hash;
            }
        }
    }
}
