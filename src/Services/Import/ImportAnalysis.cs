namespace Mon_Gestionnaire_Pro.Services.Import;

/// <summary>
/// Un nouveau client dont le nom et le téléphone ont été lus dans le fichier.
/// </summary>
public sealed record NewCustomer(string Key, string Name, string Telephone);

/// <summary>
/// Le résultat de l'analyse : ce que l'écran affiche, ce qui permet de valider,
/// et les pièces qu'il faut insérer quand l'utilisateur confirme.
/// </summary>
public sealed class ImportAnalysis
{
    public ImportAnalysis(ImportDefinition definition, ImportTable table,
        IReadOnlyDictionary<string, int> mapping, ImportOptions options)
    {
        Definition = definition;
        Table = table;
        Mapping = mapping;
        Options = options;
    }

    public ImportDefinition Definition { get; }
    public ImportTable Table { get; }
    public IReadOnlyDictionary<string, int> Mapping { get; }
    public ImportOptions Options { get; }

    public List<ImportRow> Rows { get; } = new();
    public List<ImportIssue> Issues { get; } = new();

    public List<string> NewCategories { get; } = new();
    public List<string> NewBrands { get; } = new();
    public List<string> NewLocations { get; } = new();
    public List<string> NewSuppliers { get; } = new();
    public List<NewCustomer> NewCustomers { get; } = new();

    /// <summary>
    /// Les en-têtes du fichier tels qu'ils sont lus, dans leur ordre.
    /// </summary>
    public IReadOnlyList<string> PreviewHeaders { get; set; } = Array.Empty<string>();

    public List<string> NewUnits { get; } = new();
    public List<string> NewAttributes { get; } = new();
    public List<string> NewAttributeValues { get; } = new();

    /// <summary>
    /// Les références de variantes inventées pendant l'analyse, sans égard à la casse.
    /// </summary>
    public HashSet<string> GeneratedVariantReferences { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A file-level error is any error whose line is 0, which is where rowIndex -1 or an
    /// out-of-range row lands in AddIssue.
    /// </summary>
    public bool HasFileError => Issues.Any(i => i.IsError && i.Line == 0);
    /// <summary>
    /// Blank lines are counted as read even though they never become rows.
    /// </summary>
    public int Read => Table.Rows.Count + Table.EmptyLines;
    public int ToCreate => Rows.Count(r => r.Action == ImportRowAction.Create);
    public int ToUpdate => Rows.Count(r => r.Action == ImportRowAction.Update);
    /// <summary>
    /// Blank lines count as ignored too, so Read equals the sum of every outcome only when no row
    /// is in error.
    /// </summary>
    public int Ignored => Rows.Count(r => r.Action == ImportRowAction.Ignore) + Table.EmptyLines;
    public int ErrorRows => Rows.Count(r => r.Action == ImportRowAction.Error);
    public int ErrorCount => Issues.Count(i => i.IsError);
    public int WarningCount => Issues.Count(i => !i.IsError);

    public IEnumerable<ImportRow> ImportableRows
        => Rows.Where(r => r.Action is ImportRowAction.Create or ImportRowAction.Update);

    /// <summary>
    /// Les cinquante premières lignes valides, pour le contrôle visuel.
    /// </summary>
    public IEnumerable<string[]> PreviewRows
        => ImportableRows.Take(50).Select(r => r.Preview);

    /// <summary>
    /// Pourquoi l'import est impossible, ou vide quand il peut se lancer.
    /// Le bouton reste grisé, le message dit quoi faire.
    /// </summary>
    public string BlockingMessage
    {
        // Checks run in order: a file error wins over row errors, which win over an empty import;
        // the first match is the message shown.
        get
        {
            if (HasFileError)
            {
                return Issues.First(i => i.IsError && i.Line == 0).Message;
            }

            // With SkipErrors set, error rows are simply left out and the rest can still import.
            if (ErrorCount > 0 && !Options.SkipErrors)
            {
                // The count cites rows in error, not issues, so one row with three errors counts
                // once.
                return $"{ErrorRows:N0} ligne(s) en erreur : en mode « Tout ou rien », rien n'est importé tant qu'il reste une erreur. Corrigez le fichier ou choisissez « Ignorer les lignes en erreur ».";
            }

            if (ToCreate + ToUpdate == 0)
            {
                return "Aucune ligne à importer.";
            }

            return string.Empty;
        }
    }

    /// <summary>
    /// The button and the message share one rule: importing is allowed only when no message is
    /// produced.
    /// </summary>
    public bool CanImport => BlockingMessage.Length == 0;

    /// <summary>
    /// Line is the file's own line number taken from Table.Lines; any index outside the table gives
    /// 0, which marks the issue as file-wide.
    /// </summary>
    public void AddIssue(int rowIndex, string column, string message, ImportSeverity severity)
    {
        Issues.Add(new ImportIssue
        {
            RowIndex = rowIndex,
            Line = rowIndex >= 0 && rowIndex < Table.Lines.Count ? Table.Lines[rowIndex] : 0,
            Column = column,
            Message = message,
            Severity = severity
        });
    }

    /// <summary>
    /// Row -1 never matches a table line, so these issues always get line 0 and an empty column.
    /// </summary>
    public void FileError(string message) => AddIssue(-1, string.Empty, message, ImportSeverity.Erreur);
    public void FileWarning(string message) => AddIssue(-1, string.Empty, message, ImportSeverity.Avertissement);

    /// <summary>
    /// Le nombre de lignes sans coût valide.
    /// </summary>
    public int MissingCostCount { get; set; }
}
