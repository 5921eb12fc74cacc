using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Services.Performance;

/// <summary>Une opération anormalement longue, telle qu'elle est enregistrée d'une exécution sur l'autre pour permettre le diagnostic.</summary>
public sealed class SlowOperation
{
    public DateTime Date { get; set; }

    /// <summary>Description anonymisée (l'opération et ses paramètres, jamais leurs valeurs).</summary>
    public string Operation { get; set; } = string.Empty;

    public long DurationMs { get; set; }

    /// <summary>Date au format français pour l'affichage.</summary>
    [JsonIgnore]
    public string DateDisplay => Date.ToString("dd/MM/yyyy HH:mm:ss");

    /// <summary>Durée au format français : on reste lisible que l'opération soit longue de 700 millisecondes ou de trois secondes.</summary>
    [JsonIgnore]
    public string DurationDisplay => DurationMs < 1000 ? DurationMs + " ms" : (DurationMs / 1000.0).ToString("0.0") + " s";
}

/// <summary>
/// Mémorise d'une exécution sur l'autre toutes les opérations anormalement longues, pour que les lenteurs intermittentes
/// soient interprétables : un dictionnaire est-il simplement lent une fois, ou l'est-il tous les jours ?
/// Seule la durée et la description anonymisée sont conservées (jamais les données ni le contenu des requêtes en clair).
/// </summary>
/// <remarks>
/// Le journal est un simple fichier texte qu'on peut effacer à tout moment,
/// il ne quitte jamais le poste et la durée est sans rapport avec les données du dossier.
/// </remarks>
public static class SlowOperationLog
{
    /// <summary>
    /// Seuil à partir duquel une opération est jugée anormalement longue. Fixé ici plutôt qu'en rapport avec la limite de temps
    /// d'une requête : quand une opération approche d'une seconde sur un poste en réseau, il importe déjà d'en connaître la cause.
    /// </summary>
    public const int ThresholdMs = 500;

    /// <summary>Les opérations antérieures à ce délai sont effacées, pour que le fichier ne grossisse pas indéfiniment.</summary>
    public const int RetentionDays = 7;

    /// <summary>Longueur maximale conservée pour la description d'une opération.</summary>
    private const int MaxOperationLength = 220;

    private static readonly object Sync = new();
    /// <summary>
    /// Quoted literals (with '' read as an escaped apostrophe) and standalone numbers become "?".
    /// The \b boundaries leave digits inside identifiers such as t0 or Col2 untouched. Example:
    /// "WHERE Siret = '123' AND Montant = 4.5" gives "WHERE Siret = ? AND Montant = ?".
    /// </summary>
    private static readonly Regex Literals = new(@"'(?:[^']|'')*'|\b\d+(?:[.,]\d+)?\b", RegexOptions.Compiled);
    private static readonly Regex Spaces = new(@"\s+", RegexOptions.Compiled);
    private static string? _filePath;

    /// <summary>Désactivé par défaut : rien n'est écrit dans le journal tant que le programme ne l'active pas.</summary>
    public static bool Enabled { get; set; }

    /// <summary>Fichier une ligne par opération, pour pouvoir l'ajouter en fin de fichier sans relire l'ensemble.</summary>
    public static string FilePath
    {
        get => _filePath ?? Path.Combine(AppConfig.LogsDirectory, AppEnvironment.IsFormation ? "requetes-lentes-formation.jsonl" : "requetes-lentes.jsonl");
        set => _filePath = value;
    }

    /// <summary>
    /// Anonymise une requête ou une opération avant de les conserver : les valeurs sont remplacées par un marqueur.
    /// </summary>
    /// <remarks>
    /// En EF Core elles le sont déjà par la base, mais les accès SQL directs embarquent leurs paramètres dans le texte.
    /// On remplace donc aussi les valeurs entre apostrophes et les nombres tout seuls pour ne jamais conserver un montant, un SIRET
    /// ni une période saisie.
    /// </remarks>
    public static string Scrub(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;

        // Literals are replaced before whitespace is collapsed, so a quoted value spanning several
        // lines is removed whole. The result is cut to 220 characters plus an ellipsis, so the
        // stored text never exceeds 221.
        var clean = Spaces.Replace(Literals.Replace(text, "?"), " ").Trim();
        return clean.Length <= MaxOperationLength ? clean : clean[..MaxOperationLength] + "…";
    }

    /// <summary>
    /// Enregistre l'opération si sa durée atteint le seuil. Elle doit parvenir jusqu'ici même empêchée de réussir :
    /// c'est précisément ce qui permet ensuite d'expliquer ce qu'un utilisateur a subi.
    /// </summary>
    public static void Record(string operation, long durationMs, DateTime? date = null)
    {
        // Checked before any serialization, so a disabled log or a fast operation costs nothing. A
        // duration of exactly 500 ms is recorded.
        if (!Enabled || durationMs < ThresholdMs) return;

        try
        {
            var entry = new SlowOperation { Date = date ?? DateTime.Now, DurationMs = durationMs, Operation = operation };
            var line = JsonSerializer.Serialize(entry);

            // The same lock guards appending, reading and rewriting. Within this process, a purge
            // cannot overwrite a line appended between its read and its write.
            lock (Sync)
            {
                // Recreated on every write because the log directory may have been deleted since
                // the previous one.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.AppendAllText(FilePath, line + Environment.NewLine);
            }
        }
        catch (Exception)
        {
            // Le journal ne doit jamais faire échouer l'opération elle-même.
        }
    }

    /// <summary>Relit les opérations récentes, les plus récentes d'abord.</summary>
    public static List<SlowOperation> ReadRecent(int? days = null, DateTime? now = null)
    {
        // With default arguments, entries older than seven days before now are ignored. Passing
        // now fixes the clock for tests.
        var cutoff = (now ?? DateTime.Now).AddDays(-(days ?? RetentionDays));
        var recent = new List<SlowOperation>();

        try
        {
            string[] lines;
            lock (Sync)
            {
                if (!File.Exists(FilePath)) return recent;
                // Only the file read is locked. Parsing happens outside the lock so writers wait
                // as little as possible.
                lines = File.ReadAllLines(FilePath);
            }

            foreach (var line in lines)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                try
                {
                    var entry = JsonSerializer.Deserialize<SlowOperation>(line);
                    if (entry is not null && entry.Date >= cutoff) recent.Add(entry);
                }
                catch (JsonException)
                {
                    // Une ligne altérée ne doit pas empêcher de lire les autres.
                }
            }
        }
        catch (IOException)
        {
        }

        // An unreadable or locked file yields whatever was collected before the failure, possibly
        // an empty list.
        return recent.OrderByDescending(o => o.Date).ToList();
    }

    /// <summary>Efface du journal les opérations antérieures au délai de conservation.</summary>
    public static void Purge(DateTime? now = null)
    {
        try
        {
            // The read takes the lock itself. Lines are rewritten oldest first, so later appends
            // keep the file in chronological order.
            var kept = ReadRecent(now: now).OrderBy(o => o.Date).Select(o => JsonSerializer.Serialize(o)).ToList();
            lock (Sync)
            {
                // A purge never creates a missing file.
                if (!File.Exists(FilePath)) return;
                File.WriteAllLines(FilePath, kept);
            }
        }
        catch (IOException)
        {
        }
    }

    /// <summary>Mesure le temps écoulé entre l'ouverture de ce cadre et sa fermeture.</summary>
    /// <remarks>
    /// Fermé aussi quand le code appelant lève une exception : c'est exactement le cas d'une opération qui échoue parce qu'elle
    /// a atteint sa limite de temps ou qu'un utilisateur a tenté d'y mettre fin, donc sans doute le plus utile à voir dans ce journal.
    /// </remarks>
    public static IDisposable Measure(string operation) => new Scope(operation);

    private sealed class Scope : IDisposable
    {
        private readonly string _operation;
        /// <summary>
        /// The clock starts when Measure creates the scope, not at the first statement of the
        /// measured code.
        /// </summary>
        private readonly long _start = System.Diagnostics.Stopwatch.GetTimestamp();
        /// <summary>
        /// Stays 0 until the first Dispose. Interlocked.Exchange makes any later Dispose, even a
        /// concurrent one, record nothing.
        /// </summary>
        private int _done;

        public Scope(string operation) => _operation = operation;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _done, 1) == 1) return;
            var elapsed = System.Diagnostics.Stopwatch.GetElapsedTime(_start).TotalMilliseconds;
            Record(_operation, (long)elapsed);
        }
    }
}
