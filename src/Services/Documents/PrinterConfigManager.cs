/*
 * Keeps the station's print settings as a cached LocalPrinterConfig backed by a JSON file in the
 * application data directory. Current loads lazily on first use; Load rereads the file and
 * replaces the cache; Save replaces the cache first and then writes the file, so the values in
 * memory change even when writing fails.
 */
using System;
using System.IO;
using System.Text.Json;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Services.Documents;

/// <summary>Réglages d'impression propres au poste (imprimantes, largeur et coupe du ticket, tiroir).</summary>
public class LocalPrinterConfig
{
    public string DefaultA4Printer { get; set; } = string.Empty;
    public string DefaultTicketPrinter { get; set; } = string.Empty;
    /// <summary>"80mm" ou "58mm".</summary>
    public string TicketPaperWidth { get; set; } = "80mm";
    public bool AutoCutPaper { get; set; } = true;
    public bool OpenCashDrawer { get; set; } = true;
    public int FeedLinesCount { get; set; } = 3;
    public bool PrintTicketLogo { get; set; } = true;
    public bool PrintTicketQrCode { get; set; } = true;
}

/// <summary>
/// Charge et enregistre <see cref="LocalPrinterConfig"/> dans un fichier du poste
/// (printer_config.json du dossier de données), indépendant de la base de l'entreprise.
/// </summary>
public static class PrinterConfigManager
{
    private static LocalPrinterConfig? _current;

    private static string ConfigPath => Path.Combine(AppConfig.DataDirectory, "printer_config.json");

    public static LocalPrinterConfig Current => _current ??= Load();

    public static LocalPrinterConfig Load()
    {
        try
        {
            if (File.Exists(ConfigPath))
            {
                // Properties missing from the file keep their initializer defaults; a file holding
                // JSON null falls through to a new default config.
                var config = JsonSerializer.Deserialize<LocalPrinterConfig>(File.ReadAllText(ConfigPath));
                if (config != null) return _current = config;
            }
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "PrinterConfigManager.Load");
        }
        // A missing, unreadable or invalid file gives defaults (80mm, auto-cut, 3 feed lines),
        // cached but not written back.
        return _current = new LocalPrinterConfig();
    }

    public static void Save(LocalPrinterConfig config)
    {
        _current = config;
        try
        {
            // The data directory is created first so a first save on a new station can write the
            // file.
            Directory.CreateDirectory(AppConfig.DataDirectory);
            File.WriteAllText(ConfigPath, JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "PrinterConfigManager.Save");
        }
    }
}
