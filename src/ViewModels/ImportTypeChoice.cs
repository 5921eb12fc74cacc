using CommunityToolkit.Mvvm.ComponentModel;
using Mon_Gestionnaire_Pro.Services.Import;

namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>
/// Une case du premier écran : un type de données que le magasin peut importer, avec les
/// colonnes que cet import reconnaît.
/// </summary>
public partial class ImportTypeChoice : ObservableObject
{
    public ImportTypeChoice(ImportDefinition definition) => Definition = definition;

    public ImportDefinition Definition { get; }
    public string Label => Definition.Label;
    public string Description => Definition.Description;
    /// <summary>
    /// Joins the field labels in definition order with ", "; a definition with no fields gives an
    /// empty string.
    /// </summary>
    public string Columns => string.Join(", ", Definition.Fields.Select(f => f.Label));

    /// <summary>
    /// Lets the first screen bind the selection state of each choice.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;
}
