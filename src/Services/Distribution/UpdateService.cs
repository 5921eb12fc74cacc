using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Services.Distribution;

/// <summary>Résultat du contrôle de mise à jour effectué au démarrage.</summary>
public sealed class StartupUpdateOutcome
{
    public StartupUpdateStatus Status { get; init; }
    public string? Version { get; init; }
    /// <summary>
    /// No initializer, so Message is null unless it is set at construction.
    /// </summary>
    public string Message { get; init; }
}

/// <summary>
/// État persistant de la mise à jour préparée.
/// Conserve l'état entre le téléchargement et l'installation du prochain démarrage, ainsi que
/// les compteurs qui bornent l'installation automatique (échecs consécutifs, annulations UAC).
/// </summary>
public sealed class PendingUpdateState
{
    public UpdateManifest Manifest { get; set; } = new();
    public string InstallerPath { get; set; } = string.Empty;
    /// <summary>
    /// Stored in UTC so that comparisons across restarts don't depend on time-zone or
    /// daylight-saving changes.
    /// </summary>
    public DateTime StagedAtUtc { get; set; } = DateTime.UtcNow;

    /// <summary>Nombre d'installations lancées depuis le téléchargement.</summary>
    public int Attempts { get; set; }
    public string? LastError { get; set; }
    public DateTime? LastAttemptUtc { get; set; }

    /// <summary>Nombre d'annulations de la demande d'élévation (UAC).</summary>
    public int UacCancelCount { get; set; }

    /// <summary>
    /// L'opérateur peut désactiver l'installation automatique et la refaire à la main depuis
    /// Paramètres.
    /// </summary>
    public bool AutoInstallOnNextStartup { get; set; } = true;
}

/// <summary>Paramètres de la mise à jour. Les tests substituent l'hôte HTTP.</summary>
public sealed class UpdateOptions
{
    /// <summary>URL du manifeste.</summary>
    public string ManifestUrl { get; set; } = AppInfo.UpdateManifestUrl;

    /// <summary>
    /// Clé publique Ed25519 (32 octets bruts) embarquée dans l'exécutable. Jamais la clé privée.
    /// </summary>
    public byte[] PublicKey { get; set; } = Convert.FromBase64String("5ibNnJ3yWXml9UFd+yVdVawR/x3ov9+zUnvv1e66Ozs=");

    public string CurrentVersion { get; set; } = AppInfo.Version;
    /// <summary>
    /// Refers to UpdateService, so defaults depend on that class's static members.
    /// </summary>
    public string DownloadDirectory { get; set; } = UpdateService.DefaultStagingDirectory;

    /// <summary>Vérification de signature Authenticode. Substituable en test.</summary>
    public Func<string, AuthenticodeStatus> AuthenticodeCheck { get; set; } = UpdateService.CheckAuthenticode;

    /// <summary>Connexion.</summary>
    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(20);

    /// <summary>Délai maximum <b>sans réception de données</b>, et non la durée totale d'un transfert.</summary>
    public TimeSpan ReadIdleTimeout { get; set; } = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Assumed to count retries after the first try, so a failing transfer is made at most four
    /// times.
    /// </summary>
    public int MaxRetries { get; set; } = 3;
    public TimeSpan RetryDelay { get; set; } = TimeSpan.FromSeconds(2);

    /// <summary>Contrôle d'espace disque avant téléchargement.</summary>
    public bool CheckDiskSpace { get; set; } = true;
    /// <summary>
    /// 100 MiB = 104,857,600 bytes kept free on top of the installer size.
    /// </summary>
    public long MinFreeSpaceBufferBytes { get; set; } = 100L * 1024 * 1024;

    /// <summary>Substituable en test pour vérifier le choix de l'installeur.</summary>
    public string Platform { get; set; } =
        OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux";

    /// <summary>
    /// Le manifeste ne pousse un programme exécutable (.exe, .msi) que si la plateforme
    /// courante est Windows.
    /// </summary>
    public bool IsCurrentPlatformSupported(UpdateManifest manifest)
    {
        // A null or blank URL counts as non-executable, so it is allowed on every platform.
        var url = (manifest.InstallerUrl ?? string.Empty).Trim();
        // The absolute path is used so that a query string such as "setup.exe?x=1" still counts as
        // an executable.
        var path = Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.AbsolutePath : url;
        var isExecutable = path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(".msi", StringComparison.OrdinalIgnoreCase);
        // Other installer types are allowed on any platform; only .exe and .msi require Windows.
        return !isExecutable || string.Equals(Platform, "windows", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Développement uniquement : autorise les URL <c>http://</c>.</summary>
    public bool AllowInsecureHttp { get; set; }

    /// <summary>Substitution de l'hôte HTTP pour les tests.</summary>
    public HttpMessageHandler? Handler { get; set; }
}

public sealed class UpdateException : Exception
{
    /// <summary>
    /// A stable code that callers can test, separate from the message shown to users.
    /// </summary>
    public string Code { get; }
    public UpdateException(string code, string message) : base(message) => Code = code;
}
