namespace Mon_Gestionnaire_Pro.Services.Import;

/// <summary>
/// Le contenu d'un fichier d'import tel qu'il a été lu : en-têtes, lignes de données non vides
/// (avec leur numéro de ligne dans le fichier), nombre de lignes vides et empreinte du fichier.
/// </summary>
public sealed class ImportTable
{
    public ImportTable(string filePath, string hash, string formatInfo,
        IReadOnlyList<string> headers, List<string[]> rows, List<int> lines, int emptyLines)
    {
        FilePath = filePath;
        FileName = Path.GetFileName(filePath);
        Hash = hash;
        FormatInfo = formatInfo;
        Headers = headers;
        Rows = rows;
        Lines = lines;
        EmptyLines = emptyLines;
    }

    public string FilePath { get; }
    public string FileName { get; }

    /// <summary>Empreinte SHA-256 du fichier, pour reconnaître un fichier déjà importé.</summary>
    public string Hash { get; }

    /// <summary>Format lu, affiché à l'utilisateur (« Excel (.xlsx), feuille « Produits » »).</summary>
    public string FormatInfo { get; }

    public IReadOnlyList<string> Headers { get; }

    /// <summary>Les lignes de données, chacune aussi large que les en-têtes.</summary>
    public List<string[]> Rows { get; }

    /// <summary>Numéro de ligne dans le fichier (1-basé) de chaque ligne de <see cref="Rows"/>.</summary>
    public List<int> Lines { get; }

    /// <summary>Lignes entièrement vides rencontrées entre les données.</summary>
    public int EmptyLines { get; }

    public int ColumnCount => Headers.Count;

    /// <summary>La valeur d'une cellule, vide hors du tableau.</summary>
    public string Cell(int row, int column) =>
        row >= 0 && row < Rows.Count && column >= 0 && column < Rows[row].Length ? Rows[row][column] : string.Empty;
}
