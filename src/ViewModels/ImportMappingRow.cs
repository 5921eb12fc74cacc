using CommunityToolkit.Mvvm.ComponentModel;
using Mon_Gestionnaire_Pro.Services.Import;

namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>
/// Une ligne de l'écran des colonnes : un champ de l'application, la colonne du fichier
/// choisie pour le remplir, et un exemple de valeur pour décider en connaissance de cause.
/// </summary>
public partial class ImportMappingRow : ObservableObject
{
    /// <summary>La valeur du menu qui écarte le champ.</summary>
    public const string None = "— Ne pas importer —";

    private readonly ImportTable _table;

    /// <summary>
    /// A columnIndex of -1 starts the row on "do not import"; other values must be valid column
    /// positions in the table.
    /// </summary>
    public ImportMappingRow(ImportField field, ImportTable table,
        IReadOnlyList<string> options, int columnIndex)
    {
        Field = field;
        _table = table;
        Options = options;
        // La position 0 du menu est « ne pas importer » : la colonne d'index i est la position i+1.
        _selectedIndex = columnIndex + 1;
    }

    public ImportField Field { get; }
    public string Label => Field.Label;
    public string Format => Field.Format;
    public bool IsRequired => Field.Required;
    public IReadOnlyList<string> Options { get; }

    /// <summary>La colonne du fichier choisie, ou -1 pour « ne pas importer ».</summary>
    public int ColumnIndex => SelectedIndex - 1;

    /// <summary>Vrai quand un champ nécessaire n'a aucune colonne : l'import est impossible.</summary>
    public bool IsMissing => IsRequired && ColumnIndex < 0;

    /// <summary>Les premières valeurs non vides de la colonne choisie, pour vérifier l'affectation.</summary>
    public string Sample
    {
        get
        {
            // Empty string means no column chosen, which differs from "(colonne vide)", meaning
            // the chosen column had no value.
            if (ColumnIndex < 0) return string.Empty;
            // Only the first 50 rows are scanned, so a column filled further down still reads as
            // empty.
            for (var row = 0; row < Math.Min(_table.Rows.Count, 50); row++)
            {
                var value = _table.Cell(row, ColumnIndex);
                if (value.Length > 0)
                    return value.Length <= 60 ? value : value[..60] + "…";
            }
            return "(colonne vide)";
        }
    }

    /// <summary>
    /// Sample and IsMissing derive from this index, so they must be notified whenever it changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Sample))]
    [NotifyPropertyChangedFor(nameof(IsMissing))]
    private int _selectedIndex;
}
