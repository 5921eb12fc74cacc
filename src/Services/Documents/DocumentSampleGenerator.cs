/*
 * Writes a fixed set of sample PDFs into one folder. Each sample is built by
 * DocumentSampleData.CreateSampleDocument from a document type, template name, paper format,
 * length flag and colour flag, then rendered by DocumentPdfGenerator.GeneratePdf. Every sample is
 * created, written and recorded in the same order, and the collected paths are returned. Each call
 * to the sample builder reads the global settings and company configuration again, so every PDF
 * reflects those values as they stand during the run.
 */
namespace Mon_Gestionnaire_Pro.Services.Documents;

/// <summary>
/// Zone de test visuelle : fabrique le grand lot de documents d'exemple pour vérification PDF à la demande.
/// </summary>
public static class DocumentSampleGenerator
{
    /// <summary>
    /// Returns the written paths in generation order. Nothing here catches exceptions, so a failure
    /// in any sample ends the run and the caller receives no list.
    /// </summary>
    public static List<string> GenerateAllVerificationSamples(string outputFolder)
    {
        // Directory.CreateDirectory also creates any missing parent folders, so outputFolder may
        // be a nested path.
        if (!Directory.Exists(outputFolder))
        {
            Directory.CreateDirectory(outputFolder);
        }

        // A path is added only after its GeneratePdf call returns, so the list names only files
        // whose generation finished without throwing.
        var paths = new List<string>();

        // 1. Facture - Moderne (Sombre) - A4
        var f1 = DocumentSampleData.CreateSampleDocument("Facture", "Moderne", "A4", isLong: false, isDark: true);
        // Two-digit prefixes keep the files in generation order under ordinal sorting. The
        // lettered 04b to 04d sort after 04_ because '_' comes before lowercase letters, and
        // before 05.
        var p1 = Path.Combine(outputFolder, "01_Facture_Moderne_Fonce_Court.pdf");
        DocumentPdfGenerator.GeneratePdf(f1, p1);
        paths.Add(p1);

        // 2. Facture - Classique (Clair) - A4
        var f2 = DocumentSampleData.CreateSampleDocument("Facture", "Classique", "A4", isLong: false, isDark: false);
        // Samples 2 and 6 are the only ones built with isDark false; every other call uses the
        // dark colour pair, including the monochrome sample 3.
        var p2 = Path.Combine(outputFolder, "02_Facture_Classique_Clair_Court.pdf");
        DocumentPdfGenerator.GeneratePdf(f2, p2);
        paths.Add(p2);

        // 3. Facture - Sobre (Noir & Blanc) - A4
        var f3 = DocumentSampleData.CreateSampleDocument("Facture", "Sobre", "A4", isLong: false, isDark: true);
        var p3 = Path.Combine(outputFolder, "03_Facture_Sobre_Monochrome.pdf");
        DocumentPdfGenerator.GeneratePdf(f3, p3);
        paths.Add(p3);

        // 4. Facture - Dense Compacte (45 lignes) - A4
        var f4 = DocumentSampleData.CreateSampleDocument("Facture", "Compact", "A4", isLong: true, isDark: true);
        // Sample 4 is the only long one: 45 generated lines and no transport fees, and its file
        // name marks it as the multi-page case.
        var p4 = Path.Combine(outputFolder, "04_Facture_Compact_MultiPages_45Lignes.pdf");
        DocumentPdfGenerator.GeneratePdf(f4, p4);
        paths.Add(p4);

        // 4b. Facture - Bandeau Noir - A4
        var f4b = DocumentSampleData.CreateSampleDocument("Facture", "Bandeau Noir", "A4", isLong: false, isDark: true);
        var p4b = Path.Combine(outputFolder, "04b_Facture_BandeauNoir.pdf");
        DocumentPdfGenerator.GeneratePdf(f4b, p4b);
        paths.Add(p4b);

        // 4c. Facture - Bandeau Latéral - A4
        var f4c = DocumentSampleData.CreateSampleDocument("Facture", "Bandeau Latéral", "A4", isLong: false, isDark: true);
        var p4c = Path.Combine(outputFolder, "04c_Facture_BandeauLateral.pdf");
        DocumentPdfGenerator.GeneratePdf(f4c, p4c);
        paths.Add(p4c);

        // 4d. Facture - Facture FNE (officielle CI) - A4
        var f4d = DocumentSampleData.CreateSampleDocument("Facture", "Facture FNE", "A4", isLong: false, isDark: true);
        // The FNE templates in samples 4d and 17 are rendered from the same sample model as the
        // others, which sets no FNE payload.
        var p4d = Path.Combine(outputFolder, "04d_Facture_FNE.pdf");
        DocumentPdfGenerator.GeneratePdf(f4d, p4d);
        paths.Add(p4d);

        // 5. Facture d'avoir - Moderne - A4
        var f5 = DocumentSampleData.CreateSampleDocument("Facture d'avoir", "Moderne", "A4", isLong: false, isDark: true);
        var p5 = Path.Combine(outputFolder, "05_Avoir_Moderne.pdf");
        DocumentPdfGenerator.GeneratePdf(f5, p5);
        paths.Add(p5);

        // 6. Devis / Proforma - Classique - A4
        var f6 = DocumentSampleData.CreateSampleDocument("Devis / Proforma", "Classique", "A4", isLong: false, isDark: false);
        // As a quote, sample 6 is built with IsDraft and IsProforma set, and it gets transport
        // fees like the short invoices.
        var p6 = Path.Combine(outputFolder, "06_Devis_Proforma_Classique.pdf");
        DocumentPdfGenerator.GeneratePdf(f6, p6);
        paths.Add(p6);

        // 7. Bon de Livraison - Classique - A4
        var f7 = DocumentSampleData.CreateSampleDocument("Bon de livraison", "Classique", "A4", isLong: false, isDark: true);
        var p7 = Path.Combine(outputFolder, "07_BonLivraison_Classique.pdf");
        DocumentPdfGenerator.GeneratePdf(f7, p7);
        paths.Add(p7);

        // 8. Reçu de Paiement - Moderne - A4
        var f8 = DocumentSampleData.CreateSampleDocument("Reçu de paiement", "Moderne", "A4", isLong: false, isDark: true);
        var p8 = Path.Combine(outputFolder, "08_RecuPaiement_Moderne.pdf");
        DocumentPdfGenerator.GeneratePdf(f8, p8);
        paths.Add(p8);

        // 9. Bon de Commande - Classique - A4
        var f9 = DocumentSampleData.CreateSampleDocument("Bon de commande fournisseur", "Classique", "A4", isLong: false, isDark: true);
        var p9 = Path.Combine(outputFolder, "09_BonCommande_Fournisseur_Classique.pdf");
        DocumentPdfGenerator.GeneratePdf(f9, p9);
        paths.Add(p9);

        // 10. Ticket de caisse - Standard 80mm
        var f10 = DocumentSampleData.CreateSampleDocument("Ticket de caisse", "Standard 80 mm", "80 mm", isLong: false, isDark: true);
        // Receipts pass the paper width, "80 mm" or "58 mm", as the format, which is stored for
        // the ticket type next to the template name.
        var p10 = Path.Combine(outputFolder, "10_Ticket_Standard_80mm.pdf");
        DocumentPdfGenerator.GeneratePdf(f10, p10);
        paths.Add(p10);

        // 11. Ticket de caisse - Compact 58mm
        var f11 = DocumentSampleData.CreateSampleDocument("Ticket de caisse", "Compact 58 mm", "58 mm", isLong: false, isDark: true);
        var p11 = Path.Combine(outputFolder, "11_Ticket_Compact_58mm.pdf");
        DocumentPdfGenerator.GeneratePdf(f11, p11);
        paths.Add(p11);

        // 12. Ticket de caisse - Détaillé
        var f12 = DocumentSampleData.CreateSampleDocument("Ticket de caisse", "Détaillé", "80 mm", isLong: false, isDark: true);
        var p12 = Path.Combine(outputFolder, "12_Ticket_Detaille_TVA_80mm.pdf");
        DocumentPdfGenerator.GeneratePdf(f12, p12);
        paths.Add(p12);

        // 13. Ticket de caisse - Boutique
        var f13 = DocumentSampleData.CreateSampleDocument("Ticket de caisse", "Boutique (Style MyKomela)", "80 mm", isLong: false, isDark: true);
        var p13 = Path.Combine(outputFolder, "13_Ticket_Boutique_MyKomela_80mm.pdf");
        DocumentPdfGenerator.GeneratePdf(f13, p13);
        paths.Add(p13);

        // 14. Ticket de caisse - Moderne avec code-barres
        var f14 = DocumentSampleData.CreateSampleDocument("Ticket de caisse", "Moderne avec code-barres", "80 mm", isLong: false, isDark: true);
        // Ticket samples 10 to 17 share the same four fixed lines, so their PDFs differ only by
        // the template name and width passed in.
        var p14 = Path.Combine(outputFolder, "14_Ticket_Moderne_Barcode_80mm.pdf");
        DocumentPdfGenerator.GeneratePdf(f14, p14);
        paths.Add(p14);

        // 15. Ticket de caisse - Épuré / Reçu de caisse
        var f15 = DocumentSampleData.CreateSampleDocument("Ticket de caisse", "Épuré / Reçu de caisse", "58 mm", isLong: false, isDark: true);
        var p15 = Path.Combine(outputFolder, "15_Ticket_Minimaliste_58mm.pdf");
        DocumentPdfGenerator.GeneratePdf(f15, p15);
        paths.Add(p15);

        // 16. Ticket de caisse - Fidélité & Avis client
        var f16 = DocumentSampleData.CreateSampleDocument("Ticket de caisse", "Fidélité & Avis client", "80 mm", isLong: false, isDark: true);
        var p16 = Path.Combine(outputFolder, "16_Ticket_Fidelite_Avis_80mm.pdf");
        DocumentPdfGenerator.GeneratePdf(f16, p16);
        paths.Add(p16);

        // 17. Ticket de caisse - Reçu FNE
        var f17 = DocumentSampleData.CreateSampleDocument("Ticket de caisse", "Reçu FNE", "80 mm", isLong: false, isDark: true);
        var p17 = Path.Combine(outputFolder, "17_Ticket_Recu_FNE_80mm.pdf");
        DocumentPdfGenerator.GeneratePdf(f17, p17);
        paths.Add(p17);

        // The list holds one entry per sample, 20 in all.
        return paths;
    }
}
