using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Performance;

namespace Mon_Gestionnaire_Pro.Services.Distribution;

/// <summary>
/// Dossier de diagnostic destiné au support technique.
///
/// Le dossier réunit les informations strictement utiles pour comprendre une panne :
/// version du logiciel, environnement, état des domaines, résultat du contrôle de santé,
/// opérations lentes et journaux d'erreurs. Il ne contient JAMAIS la base de données
/// (donnée de l'entreprise) ni les données client ou fournisseur, et assainit les messages
/// métier qui pourraient porter un nom, un montant ou un identifiant.
/// </summary>
public static class SupportService
{
    public const string AdminOnlyMessage =
        "Accès refusé : seul un administrateur peut créer un dossier de support.";

    public const string MaskedMessage = "(message métier masqué)";

    /// <summary>7 jours de journaux, comme la fenêtre des opérations lentes.</summary>
    private const int MaxLogFiles = 7;

    /// <summary>Catégories techniques conservées telles quelles dans les journaux.</summary>
    private static readonly HashSet<string> TechnicalCategories = new(StringComparer.OrdinalIgnoreCase)
    {
        "SECURITY", "DATA_PROTECTION", "MAINTENANCE", "MISE-A-JOUR", "SUPPORT", "SYSTEME"
    };

    /// <summary>
    /// Only a bracketed prefix of one to four capital letters, a dash and four hex digits counts as
    /// a code, e.g. "[E-1A2F]"; anything else makes the whole business message masked.
    /// </summary>
    private static readonly Regex LeadingCode = new(@"^\[([A-Z]{1,4}-[0-9A-F]{4})\]", RegexOptions.Compiled);
    /// <summary>
    /// Groups are category, "yyyy-MM-dd HH:mm:ss" timestamp and message, separated by an em dash; a
    /// line that doesn't match this shape exactly falls into the trace branch of SanitizeLog.
    /// </summary>
    private static readonly Regex LogLine = new(@"^\[([^\]]+)\] (\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}) — (.*)$", RegexOptions.Compiled);
    private static readonly Regex Quoted = new(@"«[^»]*»|""[^""]*""|'[^']*'", RegexOptions.Compiled);
    private static readonly Regex Email = new(@"[\w.+-]+@[\w-]+\.[\w.-]+", RegexOptions.Compiled);
    /// <summary>
    /// Any digit run with inner spaces, non-breaking spaces, dots or commas is one match, so "1
    /// 234,56" becomes a single "#" and amounts with thousands separators leave no digits behind.
    /// </summary>
    private static readonly Regex Numbers = new(@"\d[\d\s\u00A0\u202F.,]*", RegexOptions.Compiled);
    /// <summary>
    /// Keeps the "X:\Users\" prefix and drops only the account segment up to the next backslash or
    /// whitespace.
    /// </summary>
    private static readonly Regex UserPath = new(@"(?i)([A-Z]:\\Users\\)[^\\\s]+", RegexOptions.Compiled);

    /// <summary>
    /// Both conditions are needed: an inactive administrator is refused, and so is a null user.
    /// </summary>
    public static bool CanCreateBundle(User? user) =>
        user is { Actif: true, Role: "Administrateur" };

    // =====================================================================
    // Assainissement
    // =====================================================================

    /// <summary>
    /// Retire du texte les noms entre guillemets, les adresses, les nombres et le nom du
    /// compte Windows. Le reste (codes, chemins, verbes d'action) est conservé : un message
    /// comme « Le produit "Maître" n'a plus de prix » devient « Le produit … n'a plus de prix ».
    /// </summary>
    public static string Scrub(string? text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;

        // The user path goes first so that the later number rule cannot split a digit-bearing
        // account name and leave part of it behind.
        var result = UserPath.Replace(text!, "$1…");
        result = Quoted.Replace(result, "« … »");
        result = Email.Replace(result, "…@…");
        // Numbers run last, after e-mail addresses have already been replaced, so digits inside an
        // address are not broken into separate pieces first.
        result = Numbers.Replace(result, "# ");
        // The number replacement appends a space after "#", so a trailing number would leave a
        // dangling blank.
        return result.TrimEnd();
    }

    /// <summary>Journaux assainis : les événements techniques passent tels quels, les messages métier sont masqués.</summary>
    public static string SanitizeLog(IEnumerable<string> lines)
    {
        var builder = new StringBuilder();

        foreach (var line in lines)
        {
            var match = LogLine.Match(line);
            if (!match.Success)
            {
                // Lignes de traces (« at … », chemins de fichiers), en-têtes et blocs de séparation.
                if (line.StartsWith("Message", StringComparison.Ordinal) && line.Contains(':'))
                {
                    var colon = line.IndexOf(':');
                    var rMsg = line[(colon + 1)..].Trim();
                    builder.AppendLine($"{line[..(colon + 1)]} (message masqué) — code {UserError.CodeFor(UserError.Translate(rMsg), "E")}");
                }
                else if (line.StartsWith("Contexte", StringComparison.Ordinal))
                {
                    // Context lines may carry business data, so they are scrubbed as in the diagnostic.
                    builder.AppendLine(Scrub(line));
                }
                else if (line.StartsWith("[ERREUR]", StringComparison.Ordinal)
                    || line.StartsWith("Contexte", StringComparison.Ordinal)
                    || line.StartsWith("Type", StringComparison.Ordinal)
                    || line.StartsWith("Trace", StringComparison.Ordinal)
                    || line.StartsWith("---", StringComparison.Ordinal)
                    || line.StartsWith("===", StringComparison.Ordinal)
                    || line.TrimStart().StartsWith("at ", StringComparison.Ordinal)
                    || line.Trim().Length == 0)
                {
                    // Trace and header lines are kept whole; only the Windows account name in file
                    // paths is removed.
                    builder.AppendLine(UserPath.Replace(line, "$1…"));
                }
                else
                {
                    // Any other unparsed line is treated as possible business content and masked
                    // as a whole.
                    builder.AppendLine(MaskedMessage);
                }
                continue;
            }

            var category = match.Groups[1].Value;
            var message = match.Groups[3].Value;
            var leading = LeadingCode.Match(message);

            // Le préfixe de code précède le libellé métier ; il n'est donc pas masqué lui-même.
            var safeMessage = TechnicalCategories.Contains(category)
                ? Scrub(message)
                : leading.Success
                    ? $"[{leading.Groups[1].Value}] {MaskedMessage}"
                    : MaskedMessage;

            builder.AppendLine($"[{category}] {match.Groups[2].Value} — {safeMessage}");
        }

        return builder.ToString();
    }

    // =====================================================================
    // Rapport et dossier
    // =====================================================================

    /// <summary>
    /// Derniers événements d'erreur réellement survenus, extraits des journaux techniques.
    /// <paramref name="logsDirectory"/> est renseigné par les tests ; la production utilise
    /// le dossier de journaux de l'application.
    /// </summary>
    public static List<string> RecentErrorEvents(string? logsDirectory = null, int max = 8)
    {
        var events = new List<string>();
        try
        {
            var directory = logsDirectory ?? AppConfig.LogsDirectory;
            if (!Directory.Exists(directory)) return events;

            // File names sort by date order ("app_" plus a date), so descending order reads the
            // newest files first.
            foreach (var file in Directory.GetFiles(directory, "app_*.log")
                .OrderByDescending(f => f).Take(MaxLogFiles))
            {
                var lines = File.ReadAllLines(file);
                // Reads each file from the end so the newest events come first, stopping once max
                // is reached.
                for (int i = lines.Length - 1; i >= 0 && events.Count < max; i--)
                {
                    if (!lines[i].StartsWith("[ERREUR] Date : ", StringComparison.Ordinal)) continue;

                    var date = lines[i]["[ERREUR] Date : ".Length..].Trim();
                    // The context and type are expected on the two lines that follow the date
                    // line; a missing or differently labelled line gives "?".
                    var context = i + 1 < lines.Length && lines[i + 1].StartsWith("Contexte", StringComparison.Ordinal)
                        ? lines[i + 1][(lines[i + 1].IndexOf(':') + 1)..].Trim() : "?";
                    var type = i + 2 < lines.Length && lines[i + 2].StartsWith("Type", StringComparison.Ordinal)
                        ? lines[i + 2][(lines[i + 2].IndexOf(':') + 1)..].Trim() : "?";

                    // Only the context is scrubbed; the type is kept as it stands.
                    events.Add($"{date} — {Scrub(context)} — {type}");
                }
                if (events.Count >= max) break;
            }
        }
        // IOException : journaux verrouillés ou indisponibles. Le diagnostic ne doit jamais
        // échouer à cause de journaux illisibles.
        catch (IOException) { }
        return events;
    }

    /// <summary>Rapport texte : lisible sans outil, n'expose jamais de donnée métier.</summary>
    public static string BuildDiagnostic(AppDbContext? existingDb = null, string? logsDirectory = null)
    {
        var builder = new StringBuilder();

        builder.AppendLine("Mon Gestionnaire Pro — informations de diagnostic");
        builder.AppendLine($"Générées le : {DateTime.Now:dd/MM/yyyy HH:mm}");
        builder.AppendLine($"Version : {AppInfo.Version}");
        builder.AppendLine($"Date de la dernière mise à jour : {AppInfo.BuildDateDisplay}");
        builder.AppendLine($"Éditeur : {AppInfo.Publisher}");
        builder.AppendLine($"Version du schéma : {50}");
        builder.AppendLine($"Mode : {(AppEnvironment.IsFormation ? "formation" : "base réelle")}");
        builder.AppendLine($"Système : {System.Runtime.InteropServices.RuntimeInformation.OSDescription} ({System.Runtime.InteropServices.RuntimeInformation.OSArchitecture})");
        builder.AppendLine($"Environnement .NET : {System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription}");
        builder.AppendLine($"Processeurs : {Environment.ProcessorCount}");
        builder.AppendLine($"Langue du système : {System.Globalization.CultureInfo.CurrentCulture.Name}");
        builder.AppendLine($"Mémoire utilisée par le logiciel : {DatabaseMaintenanceService.FormatSize(Environment.WorkingSet)}");

        try
        {
            // Seul le contexte créé ici est libéré ; celui de l'appelant reste ouvert.
            using var ownedContext = existingDb == null ? new AppDbContext() : null;
            var context = existingDb ?? ownedContext!;
            var path = context.Database.GetDbConnection().DataSource;
            // A database that is in memory or missing has no file, and its size is reported as 0.
            var size = File.Exists(path) ? new FileInfo(path).Length : 0;
            builder.AppendLine($"Taille de la base : {DatabaseMaintenanceService.FormatSize(size)}");

            var root = Path.GetPathRoot(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(root))
                builder.AppendLine($"Espace libre du disque : {DatabaseMaintenanceService.FormatSize(new DriveInfo(root).AvailableFreeSpace)}");

            // Volumes seuls, sans aucun contenu de données.
            builder.AppendLine($"Volumes : {context.Products.Count()} produits, {context.Sales.Count()} ventes, {context.Customers.Count()} clients, {context.JournalEntries.Count()} écritures");

            var lastOptimize = DatabaseMaintenanceService.LastOptimization(context);
            builder.AppendLine($"Dernière optimisation de la base : {lastOptimize?.ToString("dd/MM/yyyy HH:mm") ?? "jamais"}");
        }
        catch (Exception ex)
        {
            // Only the exception type is written, because the message could contain a path or
            // data.
            builder.AppendLine($"Base de données : illisible ({ex.GetType().Name})");
        }

        builder.AppendLine("Dernier contrôle de santé : " +
            (string.IsNullOrWhiteSpace(AppConfig.LastSystemCheckDate) ? "jamais exécuté" : AppConfig.LastSystemCheckDate) +
            (string.IsNullOrWhiteSpace(AppConfig.LastSystemCheckStatus) ? string.Empty : " — " + AppConfig.LastSystemCheckStatus));
        // The 7-day window used here matches MaxLogFiles.
        builder.AppendLine($"Opérations lentes (7 derniers jours) : {SlowOperationLog.ReadRecent().Count}");

        var events = RecentErrorEvents(logsDirectory);
        builder.AppendLine();
        builder.AppendLine(events.Count == 0
            ? "Derniers événements d'erreur : aucun."
            : "Derniers événements d'erreur :");
        foreach (var e in events) builder.AppendLine("  - " + e);

        return builder.ToString();
    }

    private static void AddText(ZipArchive zip, string name, string content)
    {
        // The true argument writes a UTF-8 BOM so that simple Windows editors show accented
        // characters correctly.
        using var writer = new StreamWriter(zip.CreateEntry(name, CompressionLevel.Optimal).Open(), new UTF8Encoding(true));
        writer.Write(content);
    }

    /// <summary>
    /// Crée le dossier de support (.zip) dans le sous-dossier <c>support</c> des données
    /// et trace l'opération dans le journal d'audit.
    /// </summary>
    public static async Task<string> CreateBundleAsync(AppDbContext db, User? user,
        string? destinationFolder = null, string? logsDirectory = null)
    {
        // Checked before any file is created, so a refused user leaves nothing on disk.
        if (!CanCreateBundle(user)) throw new UnauthorizedAccessException(AdminOnlyMessage);

        var folder = destinationFolder ?? Path.Combine(AppConfig.DataDirectory, "support");
        Directory.CreateDirectory(folder);

        // The second-level timestamp keeps names distinct, but two bundles made in the same second
        // would share one path, and File.Create overwrites it.
        var path = Path.Combine(folder,
            $"Dossier-support-MonGestionnairePro-{AppInfo.Version}-{DateTime.Now:yyyyMMdd-HHmmss}.zip");

        // Runs before the archive is opened, so a failing health check leaves no partial zip
        // behind.
        var health = await SystemHealthService.RunGeneralHealthCheckAsync(db);

        var healthBuilder = new StringBuilder();
        healthBuilder.AppendLine($"Rapport de santé du {health.Date:dd/MM/yyyy HH:mm} — {health.GlobalSummary}");
        healthBuilder.AppendLine($"Version {health.AppVersion}, schéma {health.SchemaVersion}, base {health.DatabaseSizeFormatted}, espace libre {health.FreeDiskSpaceFormatted}");
        healthBuilder.AppendLine();
        foreach (var check in health.Checks) healthBuilder.AppendLine($"[{check.Status}] {check.Name}");

        var slow = SlowOperationLog.ReadRecent();
        var slowBuilder = new StringBuilder();
        slowBuilder.AppendLine($"Opérations de plus de {500} ms des {7} derniers jours : {slow.Count}");
        foreach (var op in slow) slowBuilder.AppendLine($"{op.DateDisplay}\t{op.DurationMs} ms\t{op.Operation}");

        // Le fichier est libéré avant l'écriture du journal d'audit.
        await using (var fileStream = File.Create(path))
        using (var zip = new ZipArchive(fileStream, ZipArchiveMode.Create))
        {
            AddText(zip, "LISEZMOI.txt",
                "Dossier de support du logiciel Mon Gestionnaire Pro.\r\n\r\n" +
                "Contenu : informations de diagnostic, rapport de santé, opérations lentes, journaux techniques.\r\n" +
                "Ce dossier ne contient pas la base de données. Les noms, les adresses et les montants ont été retirés des journaux.\r\n" +
                "Envoyez ce fichier au développeur avec le code d'erreur affiché et une courte description du problème.\r\n");
            AddText(zip, "diagnostic.txt", BuildDiagnostic(db, logsDirectory));
            AddText(zip, "sante-systeme.txt", healthBuilder.ToString());
            AddText(zip, "requetes-lentes.txt", slowBuilder.ToString());

            var logsDir = logsDirectory ?? AppConfig.LogsDirectory;
            if (Directory.Exists(logsDir))
            {
                // Uses the same file selection as RecentErrorEvents, so the archive holds the same
                // 7 newest logs.
                foreach (var file in Directory.GetFiles(logsDir, "app_*.log").OrderByDescending(f => f).Take(MaxLogFiles))
                {
                    string[] lines;
                    // A file that can't be read is skipped rather than making the whole bundle
                    // fail.
                    try { lines = File.ReadAllLines(file); }
                    catch (IOException) { continue; } // journal du jour en cours d'écriture
                    AddText(zip, "journaux/" + Path.GetFileName(file), SanitizeLog(lines));
                }
            }
        }

        // Logged only after the archive is closed, so the audit entry refers to a complete file.
        AuditService.Log("Donnees", "SUPPORT_BUNDLE",
            "Création d'un dossier de support (sans base de données ni donnée client)",
            null, null, new { Fichier = Path.GetFileName(path) }, user, db);
        // user is non-null here because CanCreateBundle rejected null at the start.
        LoggerService.Log("SUPPORT", $"Dossier de support créé par l'utilisateur #{user!.Id}.");

        return path;
    }
}
