using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Mon_Gestionnaire_Pro.Services.Help;

/// <summary>Un résultat de la recherche dans l'aide.</summary>
public sealed class HelpSearchResult
{
    public HelpTopic Topic { get; init; } = null!;
    public string Section { get; init; } = string.Empty;
    public string Excerpt { get; init; } = string.Empty;
    public int Score { get; init; }

    /// <summary>
    /// The section is shown after the topic title only when it differs from it.
    /// </summary>
    public string Title => string.IsNullOrEmpty(Section) || Section == Topic.Title ? Topic.Title : $"{Topic.Title} — {Section}";
}

/// <summary>Aide contextuelle d'une page : un texte et les rubriques du tutoriel correspondantes.</summary>
public sealed class PageHelp
{
    public string Page { get; init; } = string.Empty;
    public string Markdown { get; init; } = string.Empty;
    public List<string> TopicIds { get; init; } = new();
}

/// <summary>
/// Accès aux rubriques d'aide, livrées avec l'application (pas de connexion). Chaque rubrique
/// est un fichier <c>NN-nom.md</c> embarqué comme ressource.
/// </summary>
public static class HelpService
{
    public const string ComptabiliteTopic = "07-comptabilite";
    public const string GlossaireTopic = "11-glossaire";
    public const string RaccourcisTopic = "12-raccourcis";
    public const string DemarrerTopic = "01-demarrer";

    /// <summary>Les pages de l'interface, dans l'ordre de la barre de navigation.</summary>
    public static readonly string[] PageNames =
    {
        "Stock", "Ventes", "Articles", "Paramètres", "Achats",
        "Clients", "Tableau de bord", "Fournisseurs", "Caisse", "Comptabilité",
        "Rapports", "Soutenir le projet", "Opérations diverses",
    };

    // Ressources chargées une seule fois, à la première demande.
    private static readonly Lazy<List<HelpTopic>> AllTopics = new(LoadTopics);
    private static readonly Lazy<List<HelpTopic>> AllTraining = new(LoadTraining);

    /// <summary>
    /// Tutoriel interactif : un module par fichier <c>_NN-theme.md</c>. L'identifiant est
    /// <c>formation-</c> suivi du nom sans tiret bas de tête (<c>_20-magasin.md</c> → <c>formation-20-magasin</c>) ;
    /// le titre est lu dans le premier titre du module. Le tri suit ce numéro.
    /// </summary>
    private static List<HelpTopic> LoadTraining()
    {
        const string prefix = ".Help.formation.";
        var asm = typeof(HelpService).Assembly;
        var list = new List<HelpTopic>();
        foreach (var res in asm.GetManifestResourceNames().Where(n => n.Contains(".Help.formation.", StringComparison.Ordinal) && n.EndsWith(".md", StringComparison.Ordinal)))
        {
            var file = res[(res.IndexOf(prefix, StringComparison.Ordinal) + prefix.Length)..];
            // Drops the ".md" extension and any leading underscores; the two leading digits then
            // give the sort order.
            var id = file[..^3].TrimStart('_');
            // Names without two leading digits are skipped, so int.Parse below always gets two
            // digits.
            if (id.Length < 3 || !char.IsDigit(id[0]) || !char.IsDigit(id[1])) continue;
            using var stream = asm.GetManifestResourceStream(res)!;
            using var reader = new StreamReader(stream, Encoding.UTF8);
            var md = reader.ReadToEnd();

            // Falls back to the identifier when the module has no "# " line.
            var title = md.Replace("\r\n", "\n").Split('\n').FirstOrDefault(l => l.StartsWith("# ", StringComparison.Ordinal))?[2..].Trim() ?? id;
            list.Add(new HelpTopic { Id = "formation-" + id, Title = title, Markdown = md, Order = int.Parse(id[..2], System.Globalization.CultureInfo.InvariantCulture) });
        }
        // OrderBy is stable, so modules with the same number keep the order in which the resources
        // are listed.
        return list.OrderBy(t => t.Order).ToList();
    }

    /// <summary>Le tutoriel interactif, dans l'ordre de visite.</summary>
    public static IReadOnlyList<HelpTopic> TrainingModules => AllTraining.Value;

    /// <summary>Un module du tutoriel interactif, par son identifiant.</summary>
    public static HelpTopic? GetTraining(string id)
        => TrainingModules.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Texte brut d'une ressource de l'aide (<c>pages.md</c>, <c>nouveautes.md</c>) ; vide si absente.
    /// </summary>
    private static string ReadResource(string fileName)
    {
        var asm = typeof(HelpService).Assembly;
        var res = asm.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith("." + fileName, StringComparison.OrdinalIgnoreCase) && n.Contains(".Help.", StringComparison.Ordinal));
        if (res is null) return string.Empty;

        using var stream = asm.GetManifestResourceStream(res)!;
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    private static List<HelpTopic> LoadTopics()
    {
        const string prefix = ".Help.";
        var asm = typeof(HelpService).Assembly;
        var list = new List<HelpTopic>();
        foreach (var res in asm.GetManifestResourceNames().Where(n => n.Contains(".Help.", StringComparison.Ordinal) && n.EndsWith(".md", StringComparison.Ordinal)))
        {
            // Cuts at the first ".Help." in the resource name. Everything after it, including any
            // subfolder segment, stays in the identifier.
            var file = res[(res.IndexOf(prefix, StringComparison.Ordinal) + prefix.Length)..];
            var id = file[..^3].TrimStart('_');
            // Resources of the tutorial also pass the ".Help." filter, but their remainder starts
            // with "formation.", so the digit check drops them here.
            if (id.Length < 3 || !char.IsDigit(id[0]) || !char.IsDigit(id[1])) continue; // « pages.md », « nouveautes.md »
            using var stream = asm.GetManifestResourceStream(res)!;
            using var reader = new StreamReader(stream, Encoding.UTF8);
            var md = reader.ReadToEnd();

            // Le titre est lu dans le contenu (première ligne « # … »), pour ne pas dupliquer
            // dans le code les libellés déjà écrits dans les rubriques.
            string? title = md.Replace("\r\n", "\n").Split('\n').FirstOrDefault(l => l.StartsWith("# ", StringComparison.Ordinal))?[2..].Trim();
            // Order comes only from the two-digit prefix; two topics with the same prefix tie.
            list.Add(new HelpTopic { Id = id, Title = title ?? id, Markdown = md, Order = int.Parse(id[..2], System.Globalization.CultureInfo.InvariantCulture) });
        }
        return list.OrderBy(t => t.Order).ToList();
    }

    /// <summary>Toutes les rubriques (fichiers <c>NN-nom.md</c> embarqués comme ressources).</summary>
    public static IReadOnlyList<HelpTopic> Topics => AllTopics.Value;

    /// <summary>Une rubrique par son identifiant.</summary>
    public static HelpTopic? Get(string id)
        => Topics.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Aide des pages (<c>pages.md</c>), par nom de page. Chargée une fois.
    /// </summary>
    private static readonly Lazy<Dictionary<string, PageHelp>> AllPages = new(LoadPages);

    private static Dictionary<string, PageHelp> LoadPages()
    {
        var dict = new Dictionary<string, PageHelp>(StringComparer.OrdinalIgnoreCase);
        var raw = ReadResource("pages.md").Replace("\r\n", "\n");
        // Une section par page, à chaque « ## » en début de ligne ; ce qui précède la première est ignoré.
        foreach (var sec in raw.Split("\n## ", StringSplitOptions.RemoveEmptyEntries).Skip(1))
        {
            var lines = sec.Split('\n').ToList();
            string name = lines[0].Trim();
            var topicIds = new List<string>();
            var sb = new StringBuilder();
            foreach (var l in lines.Skip(1))
            {
                if (l.StartsWith("Rubriques :", StringComparison.Ordinal))
                    topicIds.AddRange(l["Rubriques :".Length..].Split(',').Select(i => i.Trim()).Where(i => i.Length > 0));
                else sb.AppendLine(l);
            }
            // A page name appearing twice keeps only its last section.
            dict[name] = new PageHelp { Page = name, Markdown = sb.ToString().Trim(), TopicIds = topicIds };
        }
        return dict;
    }

    /// <summary>Le texte de l'aide d'une page (tolère null). Mis en cache.</summary>
    public static PageHelp? ForPage(string? pageName)
        => pageName is not null && AllPages.Value.TryGetValue(pageName, out var h) ? h : null;

    /// <summary>Le texte de l'aide d'une page par son index de navigation. Null si inconnu.</summary>
    public static PageHelp? ForNavIndex(int navIndex)
    {
        // Out-of-range indexes return null instead of throwing, so the list order must match the
        // navigation bar.
        if (navIndex < 0 || navIndex >= PageNames.Length) return null;
        return ForPage(PageNames[navIndex]);
    }

    /// <summary>
    /// Les captures des rubriques, par nom, lues une seule fois.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte[]> CaptureCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Les octets d'une capture (PNG ou JPG embarqué) — <c>null</c> si le nom est vide ou inconnu.
    /// Le résultat est mis en cache.
    /// </summary>
    public static byte[]? Capture(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        return CaptureCache.GetOrAdd(name, n =>
        {
            var asm = typeof(HelpService).Assembly;
            var res = asm.GetManifestResourceNames().FirstOrDefault(r => r.Contains(".Help.captures.", StringComparison.Ordinal)
                && (r.EndsWith("." + n + ".png", StringComparison.OrdinalIgnoreCase) || r.EndsWith("." + n + ".jpg", StringComparison.OrdinalIgnoreCase)));
            // The null is stored in the cache too, so an unknown name is searched only once.
            // Callers still receive null. Under concurrent first calls the factory may run more
            // than once for the same name.
            if (res is null) return null!;
            using var s = asm.GetManifestResourceStream(res)!;
            using var ms = new MemoryStream();
            s.CopyTo(ms);
            return ms.ToArray();
        });
    }

    /// <summary>Les captures citées par les rubriques et le tutoriel, sans doublon.</summary>
    public static IEnumerable<string> ReferencedCaptures() =>
        Topics.Concat(TrainingModules).SelectMany(t => t.Blocks)
            .Where(b => b.Kind == MarkdownBlockKind.Image).Select(b => b.Source).Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>Notes de version d'une version — section « ## x.y.z » de nouveautes.md.</summary>
    public static string ReleaseNotes(string version)
    {
        var raw = ReadResource("nouveautes.md").Replace("\r\n", "\n");
        // The header must be preceded by a newline and followed directly by one. A section on the
        // very first line of the file, or one with trailing text after the version, is not found
        // and yields an empty string.
        int start = raw.IndexOf("\n## " + version + "\n", StringComparison.Ordinal);
        if (start < 0) return string.Empty;
        // Skips the matched header, e.g. for version "1.2.0" that is 4 for "\n## ", 5 for the
        // version and 1 for the closing newline, so 10 characters, landing on the first line of
        // the notes.
        start += version.Length + 5;
        int end = raw.IndexOf("\n## ", start, StringComparison.Ordinal);
        return (end < 0 ? raw[start..] : raw[start..end]).Trim();
    }

    /// <summary>
    /// Pliage pour la recherche : minuscules + retrait des accents (« bénéfice » ≡ « benefice »).
    /// </summary>
    private static string Fold(string text)
    {
        // FormD splits accented letters into base letter plus combining mark, so dropping
        // NonSpacingMark removes only the accent, e.g. "é" becomes "e".
        var decomposed = text.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(decomposed.Length);
        foreach (char c in decomposed)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(char.ToLowerInvariant(c));
        return sb.ToString();
    }

    /// <summary>
    /// Recherche dans le contenu des rubriques (titres et corps). Tous les termes doivent être
    /// présents dans un même bloc (ou à la suite dans un titre). L'ordre des rubriques fait foi
    /// à score égal, donc le choix par défaut est stable.
    /// </summary>
    public static List<HelpSearchResult> Search(string? query)
    {
        // Apostrophes, hyphens and commas split terms like spaces do. Single-character terms are
        // dropped, so a query made only of them returns no result.
        var terms = Fold(query ?? string.Empty)
            .Split(new[] { ' ', '\'', '-', ',' }, StringSplitOptions.RemoveEmptyEntries)
            .Where(w => w.Length >= 2).ToList();

        var results = new List<HelpSearchResult>();
        if (terms.Count == 0) return results;

        foreach (var topic in Topics.Concat(TrainingModules))
        {
            // Until the first heading, matches are attributed to the topic title itself.
            string section = topic.Title;
            foreach (var b in topic.Blocks)
            {
                if (b.Kind == MarkdownBlockKind.Heading)
                {
                    // Every following block is attributed to the latest heading until the next
                    // one.
                    section = b.Text;
                    string foldHeading = Fold(b.Text);
                    // A heading match scores 10 against 1 for body text, so headings always rank
                    // above excerpts.
                    if (terms.All(foldHeading.Contains))
                        results.Add(new HelpSearchResult { Topic = topic, Section = section, Excerpt = b.Text, Score = 10 });
                    continue;
                }

                // Un tableau est cherché ligne par ligne (sans l'en-tête), une liste élément par élément.
                string[] units = b.Kind switch
                {
                    MarkdownBlockKind.Paragraph or MarkdownBlockKind.Image or MarkdownBlockKind.Callout => new[] { b.Text },
                    MarkdownBlockKind.Table => b.Rows.Skip(1).Select(r => string.Join(" — ", r)).ToArray(),
                    _ => b.Items.Select(i => i.Text).ToArray(),
                };
                foreach (var unit in units)
                {
                    // La comparaison porte sur le texte sans mise en forme, qui sert aussi d'extrait.
                    string plain = Markdown.Plain(unit);
                    string fold = Fold(plain);
                    if (terms.All(fold.Contains))
                        results.Add(new HelpSearchResult
                        {
                            Topic = topic, Section = section, Score = 1,
                            Excerpt = plain.Length > 180 ? plain[..180].TrimEnd() + "…" : plain,
                        });
                }
            }
        }

        // The sort is stable: at equal score and order, results keep topic and block order. Only
        // the first 40 are returned.
        return results.OrderByDescending(r => r.Score).ThenBy(r => r.Topic.Order).Take(40).ToList();
    }
}
