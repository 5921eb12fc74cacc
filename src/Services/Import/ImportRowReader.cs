namespace Mon_Gestionnaire_Pro.Services.Import;

/// <summary>
/// La lecture d'une ligne, partagée par l'analyse et l'écriture.
///
/// Une valeur illisible rejette la ligne — jamais une valeur par défaut : un
/// fichier mal rempli ne devient pas silencieusement quelque chose qu'on n'a pas dit.
/// </summary>
internal sealed class ImportRowReader
{
    private readonly ImportAnalysis _analysis;

    public ImportRowReader(ImportAnalysis analysis)
    {
        _analysis = analysis;
    }

    public int Row { get; private set; }
    public bool HasError { get; private set; }

    /// <summary>
    /// Call before reading each row: HasError is reset here and nowhere else, so it would otherwise
    /// carry over from the previous row.
    /// </summary>
    public void Begin(int row)
    {
        Row = row;
        HasError = false;
    }

    /// <summary>
    /// A mapping to a negative or too-large column counts as unmapped, so Raw returns empty instead
    /// of failing.
    /// </summary>
    public bool IsMapped(string key)
        => _analysis.Mapping.TryGetValue(key, out int col) && col >= 0 && col < _analysis.Table.ColumnCount;

    public string Raw(string key)
        => IsMapped(key) ? _analysis.Table.Cell(Row, _analysis.Mapping[key]) : string.Empty;

    /// <summary>
    /// Le nom de la colonne tel qu'il sera cité dans un rapport : celui du
    /// fichier quand il est reconnu, celui de la définition sinon.
    /// </summary>
    public string Column(string key)
    {
        // A file column with an empty header falls back to the definition's header, so a report
        // never cites a blank name.
        if (IsMapped(key))
        {
            var name = _analysis.Table.Headers[_analysis.Mapping[key]];
            if (name.Length > 0)
            {
                return name;
            }
        }

        return _analysis.Definition.Field(key).Header;
    }

    /// <summary>
    /// Only errors set HasError; warnings leave the row importable.
    /// </summary>
    public void Error(string key, string message)
    {
        HasError = true;
        _analysis.AddIssue(Row, Column(key), message, ImportSeverity.Erreur);
    }

    public void Warn(string key, string message)
        => _analysis.AddIssue(Row, Column(key), message, ImportSeverity.Avertissement);

    public string? Text(string key)
    {
        string raw = Raw(key);
        return raw.Length == 0 ? null : raw;
    }

    /// <summary>
    /// Un nom de produit ou de variante : les espaces en trop n'en distinguent
    /// jamais deux.
    /// </summary>
    public string? Name(string key)
    {
        string raw = Raw(key);
        // Inner runs of spaces collapse to one, so "Sac   rouge" and "Sac rouge" give the same
        // name; only the space character is split on.
        return raw.Length == 0 ? null : string.Join(' ', raw.Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// An empty cell gives null with no issue; an unreadable one gives null and records an error,
    /// so callers must check HasError to tell the two apart.
    /// </summary>
    public decimal? Amount(string key)
    {
        string raw = Raw(key);
        if (raw.Length == 0)
        {
            return null;
        }

        if (ImportParse.TryAmount(raw, out decimal value, out string? error))
        {
            return value;
        }

        Error(key, $"Valeur lue « {raw} » : {error}.");
        return null;
    }

    public int? Quantity(string key)
    {
        string raw = Raw(key);
        if (raw.Length == 0)
        {
            return null;
        }

        if (ImportParse.TryQuantity(raw, out int value, out string? error))
        {
            return value;
        }

        Error(key, $"Valeur lue « {raw} » : {error}.");
        return null;
    }

    /// <summary>
    /// Une mesure, lue comme un nombre décimal.
    /// </summary>
    public decimal? Measure(string key)
    {
        string raw = Raw(key);
        if (raw.Length == 0)
        {
            return null;
        }

        if (ImportParse.TryMeasure(raw, out decimal value, out string? error))
        {
            return value;
        }

        Error(key, $"Valeur lue « {raw} » : {error}.");
        return null;
    }

    public bool? Bool(string key)
    {
        string raw = Raw(key);
        if (raw.Length == 0)
        {
            return null;
        }

        if (ImportParse.TryBool(raw, out bool value))
        {
            return value;
        }

        Error(key, $"Valeur lue « {raw} » : « Oui » ou « Non » est attendu.");
        return null;
    }

    public DateTime? Date(string key)
    {
        string raw = Raw(key);
        if (raw.Length == 0)
        {
            return null;
        }

        if (ImportParse.TryDate(raw, out DateTime value))
        {
            return value;
        }

        Error(key, $"Valeur lue « {raw} » : une date au format jj/mm/aaaa ou aaaa-mm-jj est attendue.");
        return null;
    }

    public decimal? Percent(string key)
    {
        string raw = Raw(key);
        if (raw.Length == 0)
        {
            return null;
        }

        if (ImportParse.TryPercent(raw, out decimal value))
        {
            return value;
        }

        Error(key, $"Valeur lue « {raw} » : un taux en pourcentage est attendu (0 ou 18).");
        return null;
    }

    /// <summary>
    /// Une valeur prise dans une liste connue : « Espèce », « especes » et
    /// « ESPECE » désignent la même chose.
    /// </summary>
    public string? Choice(string key, IReadOnlyDictionary<string, string> accepted, string expected)
    {
        string raw = Raw(key);
        if (raw.Length == 0)
        {
            return null;
        }

        // Lookup goes through ImportText.Key, so the dictionary keys must already be in that
        // normalised form.
        if (accepted.TryGetValue(ImportText.Key(raw), out string? value))
        {
            return value;
        }

        Error(key, $"Valeur lue « {raw} » : {expected} est attendu.");
        return null;
    }
}

/// <summary>
/// Les doublons de code d'un même fichier, pour les rapporter avec leurs
/// numéros de ligne.
/// </summary>
internal sealed class DuplicateTracker
{
    /// <summary>
    /// Keys compare ordinally, so callers must normalise them before Add and Duplicates.
    /// </summary>
    private readonly Dictionary<string, List<int>> _rows = new(StringComparer.Ordinal);

    public void Add(string key, int row)
    {
        // Empty codes are never tracked, so rows without a code are never reported as duplicates.
        if (key.Length == 0)
        {
            return;
        }

        if (!_rows.TryGetValue(key, out var rows))
        {
            _rows[key] = rows = new List<int>();
        }

        rows.Add(row);
    }

    public IReadOnlyList<int>? Duplicates(string key)
    {
        // Returns the full row list, including the first occurrence, only when the key appears
        // more than once.
        return key.Length > 0 && _rows.TryGetValue(key, out var rows) && rows.Count > 1 ? rows : null;
    }

    /// <summary>True when the key was added at least once, even without a duplicate.</summary>
    public bool Contains(string key) => _rows.ContainsKey(key);

    /// <summary>
    /// Rows are indexes into the table and are mapped to file lines; past twelve, the list is cut
    /// and the total appended, e.g. 15 rows give twelve numbers then "(15 lignes)".
    /// </summary>
    public static string Lines(ImportTable table, IReadOnlyList<int> rows)
    {
        var lines = rows.Select(r => table.Lines[r]).ToList();
        return lines.Count > 12
            ? string.Join(", ", lines.Take(12)) + $"… ({lines.Count} lignes)"
            : string.Join(", ", lines);
    }
}
