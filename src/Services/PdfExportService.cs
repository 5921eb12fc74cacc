using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services;

public static partial class PdfExportService
{
    /// <summary>
    /// Runs once before first use. These QuestPDF settings are process-wide and also affect other
    /// PDF generators.
    /// </summary>
    static PdfExportService()
    {
        // Configuration obligatoire dans la version récente de QuestPDF
        QuestPDF.Settings.License = LicenseType.Professional;
        // Unmapped glyphs, such as the emoji status marks and arrows in the table, fall back
        // silently instead of aborting the export.
        QuestPDF.Settings.UseSystemFonts = true;
        // Les symboles absents d'une police ne doivent pas faire tomber une génération comptable.
        QuestPDF.Settings.ThrowOnMissingTextGlyphs = false;
    }

    // Documents comptables : langue choisie dans les paramètres des documents.
    private static string Doc(string french) => Services.Localization.LocalizationService.Instance.TranslateDocumentText(french, Documents.DocumentSettingsManager.Current.DocumentLanguage);
    /// <summary>
    /// Doc* follows the document language from document settings. Rep* follows the current
    /// interface language. This stock report uses Rep* throughout.
    /// </summary>
    private static string Doc(string frenchFormat, params object[] args) => Services.Localization.LocalizationService.Instance.FormatDocumentText(Documents.DocumentSettingsManager.Current.DocumentLanguage, frenchFormat, args);
    // Rapports et statistiques : output interface language.
    internal static string Rep(string french) => Services.Localization.LocalizationService.Instance.TranslateDocumentText(french, Services.Localization.LocalizationService.Instance.CurrentLanguage);
    internal static string Rep(string frenchFormat, params object[] args) => Services.Localization.LocalizationService.Instance.FormatDocumentText(Services.Localization.LocalizationService.Instance.CurrentLanguage, frenchFormat, args);


    public static void GeneratePreparationTicketPdf(Sale sale, string filePath)
    {
        // Line options must be settled on the sale before the document model copies its lines.
        EnsureLineOptions(sale);
        // The slip is built from the sale with the fixed title "Bon de préparation", passed in
        // French for the document generator.
        Documents.DocumentPdfGenerator.GeneratePdf(Documents.DocumentModel.FromSale(sale, "Bon de préparation", false, null), filePath);
    }
}
