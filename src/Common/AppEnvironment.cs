using System.IO;
using System.Text.Json;

namespace Mon_Gestionnaire_Pro.Common;

/// <summary>
/// Gestion de l'environnement de travail : base de production (données réelles)
/// ou base de FORMATION (données fictives, totalement isolées).
///
/// Le mode est mémorisé dans environnement.json, dans le dossier de données
/// de l'application.
/// </summary>
public static class AppEnvironment
{
    public const string FormationBanner = "MODE FORMATION — données fictives";
    public const string FormationWatermark = "FORMATION";

    public static string ConfigPath =>
        Path.Combine(AppConfig.DataDirectory, "environnement.json");

    public static string ProductionDatabasePath =>
        Path.Combine(AppConfig.DataDirectory, "gestionnaire.db");

    public static string FormationDatabasePath =>
        Path.Combine(AppConfig.DataDirectory, "formation.db");

    private static string? _mode;
    /// <summary>
    /// The mode is read once and cached; later changes to the file are not seen until OverrideMode
    /// sets it or the process restarts.
    /// </summary>
    public static string Mode => _mode ??= ReadMode();

    public static bool IsFormation => Mode == "Formation";

    /// <summary>Chemin de la base active.</summary>
    public static string DatabasePath =>
        IsFormation ? FormationDatabasePath : ProductionDatabasePath;

    /// <summary>Préfixe apposé aux sauvegardes effectuées en mode Formation.</summary>
    public static string BackupPrefix => IsFormation ? "FORMATION-" : string.Empty;

    public static string ReadMode()
    {
        try
        {
            if (File.Exists(ConfigPath))
            {
                var txt = File.ReadAllText(ConfigPath);
                var cfg = JsonSerializer.Deserialize<EnvironmentFile>(txt);
                // Formation is chosen only when the file asks for it and formation.db exists, so a
                // missing training database falls back to production.
                if (cfg?.DbMode == "Formation" && File.Exists(FormationDatabasePath))
                    return "Formation";
            }
        }
        catch
        {
            // Fichier absent ou illisible : démarrage normal en production.
        }

        return "Production";
    }

    /// <summary>
    /// Any value other than "Formation" is saved as "Production". This writes the file only and
    /// leaves the cached Mode unchanged.
    /// </summary>
    public static void SaveMode(string mode)
    {
        Directory.CreateDirectory(AppConfig.DataDirectory);
        var cfg = new EnvironmentFile
        {
            DbMode = mode == "Formation" ? "Formation" : "Production"
        };
        File.WriteAllText(ConfigPath,
            JsonSerializer.Serialize(cfg, new JsonSerializerOptions { WriteIndented = true }));
    }

    // Basculement à chaud sans toucher au fichier disque.
    public static void OverrideMode(string mode)
    {
        // Sets only the cached value; ReadMode is not called again and the file is left as it is.
        _mode = mode;
    }

    private sealed class EnvironmentFile
    {
        public string DbMode { get; set; } = "Production";
    }
}
