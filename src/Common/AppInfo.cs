using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Mon_Gestionnaire_Pro.Common;

/// <summary>
/// Informations sur l'application en cours d'exécution et sur la distribution
/// actuelle : nom de l'éditeur, URLs du site web, du manifeste de mise à jour
/// et du support — lus depuis le fichier distribution.json installé
/// à côté de l'application. S'il est absent ou illisible, des valeurs par
/// défaut sont utilisées.
/// </summary>
public static class AppInfo
{
    public const string ProductName = "Mon Gestionnaire Pro";

    // Préfixe commun des noms de fichier des installeurs.
    public const string InstallerPrefix = "MonGestionnairePro-Setup-";

    // AppUserModelID de l'application pour Windows (barre des tâches).
    public const string AppUserModelId = "ZenlelioTech.MonGestionnairePro";

    public const string RunningMutexName = "MonGestionnairePro_EnCours";
    public const string ConfigFileName = "distribution.json";

    // Valeurs par défaut, utilisées si distribution.json est absent ou incomplet.
    public const string DefaultPublisher = "EDITIONS EXEMPLE";

    public const string OfficialWebsiteUrl = "https://www.product-site.example/";
    public const string DefaultManifestUrl = "https://www.product-site.example/updates/manifest.json";

    /// <summary>
    /// Informations de distribution lues depuis distribution.json.
    /// Tous les champs peuvent être null si le fichier est absent ou incomplet
    /// — d'où les replis vers les valeurs *Default ci-dessus.
    /// </summary>
    private static readonly Lazy<DistributionFile> Distribution =
        new(ReadDistributionFile);

    /// <summary>
    /// Computed once when the type is initialised, from the assembly attributes.
    /// </summary>
    public static string Version { get; } = ReadVersion();

    /// <summary>Date et heure de la build, ou null si indisponible.</summary>
    public static DateTime? BuildDate { get; } = ReadBuildDate();

    /// <summary>"22/05/2026 à 14:30" — affichage français de la date de build.</summary>
    public static string BuildDateDisplay =>
        BuildDate.HasValue
            ? BuildDate.Value.ToLocalTime().ToString("dd/MM/yyyy 'à' HH:mm")
            : "inconnue";

    /// <summary>Nom de l'entreprise qui édite l'application.</summary>
    public static string Publisher =>
        !string.IsNullOrWhiteSpace(Distribution.Value.Editeur)
            ? Distribution.Value.Editeur.Trim()
            : DefaultPublisher;

    /// <summary>Adresse du manifeste JSON vérifié pour détecter une nouvelle version.</summary>
    public static string UpdateManifestUrl =>
        (Distribution.Value.UrlManifeste ?? string.Empty).Trim() is { Length: > 0 } v
            ? v : DefaultManifestUrl;

    /// <summary>Adresse du site web officiel.</summary>
    public static string WebsiteUrl =>
        !string.IsNullOrWhiteSpace(Distribution.Value.SiteWeb)
            ? Distribution.Value.SiteWeb.Trim()
            : OfficialWebsiteUrl;

    /// <summary>Adresse de la page de téléchargement.</summary>
    public static string DownloadUrl =>
        !string.IsNullOrWhiteSpace(Distribution.Value.Telechargement)
            ? Distribution.Value.Telechargement.Trim()
            : OfficialWebsiteUrl;

    /// <summary>Email du support (ou chaîne vide s'il n'est pas renseigné).</summary>
    public static string SupportEmail =>
        (Distribution.Value.SupportEmail ?? string.Empty).Trim();

    /// <summary>Téléphone du support (ou chaîne vide s'il n'est pas renseigné).</summary>
    public static string SupportPhone =>
        (Distribution.Value.SupportTelephone ?? string.Empty).Trim();

    /// <summary>Dossier d'installation de l'application.</summary>
    public static string InstallDirectory => AppContext.BaseDirectory;

    /// <summary>
    /// Nom de fichier d'un installeur pour une version donnée :
    /// MonGestionnairePro-Setup-1.14.2.exe.
    /// </summary>
    public static string InstallerFileName(string version)
        => InstallerPrefix + version + ".exe";

    /// <summary>Nom de fichier du manuel utilisateur pour une version donnée.</summary>
    public static string ManualFileName(string version)
        => "Manuel-utilisateur-Mon-Gestionnaire-PRO-" + version + ".pdf";

    /// <summary>Nom de fichier du guide de formation pour une version donnée.</summary>
    public static string TrainingGuideFileName(string version)
        => "Guide-de-formation-Mon-Gestionnaire-PRO-" + version + ".pdf";

    /// <summary>
    /// Compare deux versions X.Y.Z (préfixe ou suffixe -pre/+build toléré).
    /// Retourne un nombre négatif, 0 ou positif comme String.CompareTo.
    /// </summary>
    public static int CompareVersions(string a, string b)
    {
        static int[] Parse(string v)
        {
            // Example: " v1.14.2-beta+7" becomes "1.14.2"; a leading v or V and everything from
            // the first '-' or '+' are dropped.
            var t = v.Trim().TrimStart('v', 'V');
            var dash = t.IndexOfAny(['-', '+']);
            if (dash >= 0) t = t[..dash];
            var parts = t.Split('.');
            var nums = new int[3];
            // Missing or non-numeric parts count as 0, so "1.2" equals "1.2.0" and "1.x.3" equals
            // "1.0.3". Parts past the third are ignored.
            for (var i = 0; i < 3; i++)
                nums[i] = i < parts.Length && int.TryParse(parts[i], out var n) ? n : 0;
            return nums;
        }

        var pa = Parse(a);
        var pb = Parse(b);
        for (var i = 0; i < 3; i++)
        {
            // Compares major, then minor, then patch; the first difference decides, so "1.10.0" is
            // greater than "1.9.9".
            if (pa[i] != pb[i]) return pa[i].CompareTo(pb[i]);
        }
        return 0;
    }

    /// <summary>True pour une version X.Y.Z valide.</summary>
    public static bool IsValidVersion(string? version) =>
        !string.IsNullOrWhiteSpace(version) && Regex.IsMatch(version.Trim(), @"^\d+\.\d+\.\d+$");

    private static string ReadVersion()
    {
        var assembly = typeof(AppInfo).Assembly;

        var info = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        // Falls back to the assembly version cut to three parts, then to "0.0.0" when neither is
        // available.
        var raw = string.IsNullOrWhiteSpace(info)
            ? assembly.GetName().Version?.ToString(3) ?? "0.0.0"
            : info;

        // Le suffixe de métadonnées de build (+...) est coupé.
        var plus = raw.IndexOf('+');
        // A '+' in the first position is left in place, because only plus > 0 cuts, so the result
        // is never an empty string.
        if (plus > 0)
        {
            raw = raw[..plus];
        }
        return raw;
    }

    private static DateTime? ReadBuildDate()
    {
        var metadata = typeof(AppInfo).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "BuildDate")
            ?.Value;

        // The value is read as UTC and kept in UTC; BuildDateDisplay converts it to local time.
        if (!DateTime.TryParse(
                metadata,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out var buildDate))
        {
            return null;
        }

        return buildDate;
    }

    private static DistributionFile ReadDistributionFile()
    {
        try
        {
            var path = Path.Combine(InstallDirectory, ConfigFileName);
            if (File.Exists(path))
            {
                // A file holding the JSON literal null also yields an empty model, so callers
                // always get a non-null object.
                return JsonSerializer.Deserialize<DistributionFile>(
                           File.ReadAllText(path)) ?? new DistributionFile();
            }
        }
        catch
        {
            // Fichier absent ou illisible : valeurs par défaut ci-dessus.
        }

        return new DistributionFile();
    }

    // Modèle de désérialisation du fichier - tous les champs sont nullables
    // pour absorber sans faute un fichier partiel
    private sealed class DistributionFile
    {
        public string? Editeur { get; set; }
        public string? UrlManifeste { get; set; }
        public string? SiteWeb { get; set; }
        public string? Telechargement { get; set; }
        public string? SupportEmail { get; set; }
        public string? SupportTelephone { get; set; }
    }
}
