/*
 * Wraps an already loaded MiscOperationDetail for the detail view and derives display flags and
 * header texts from it, so the view can hide empty sections and lock edits. The description is
 * copied once into a separate editable field. The filter option type shows its label as its string
 * form.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Mon_Gestionnaire_Pro.Services.MiscOperations;

namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>Valeur d'un filtre de l'écran Opérations diverses (id null = Toutes).</summary>
public sealed class OdFilterOption
{
    public string Label { get; init; } = string.Empty;

    public int? Id { get; init; }

    /// <summary>
    /// Returning Label means any control that shows an item's string form displays the label.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>Vue détail d'une opération diverse : lignes comptables, pièces jointes,
/// historique, contre-passation/annulation et description.</summary>
public partial class MiscOperationDetailViewModel : ObservableObject
{
    [ObservableProperty]
    private string _descriptionText = string.Empty;

    [ObservableProperty]
    private bool _isEditingDescription;

    public MiscOperationDetailViewModel(MiscOperationDetail detail, bool canSeeAccounts)
    {
        Detail = detail;
        CanSeeAccounts = canSeeAccounts;
        // A null description becomes an empty string, and edits to DescriptionText are never
        // written back to Detail here.
        DescriptionText = detail.Description ?? string.Empty;
    }

    public MiscOperationDetail Detail { get; }

    public MiscOperationRow Row => Detail.Row;

    public bool CanSeeAccounts { get; }

    public bool HasAttachments => Detail.Attachments.Count > 0;

    public bool HasEntry => Detail.EntryLines.Count > 0;

    public bool HasHistory => Detail.History.Count > 0;

    public bool HasReversal => !string.IsNullOrEmpty(Detail.ReversalText);

    public bool HasCancellation => !string.IsNullOrEmpty(Detail.CancellationText);

    /// <summary>
    /// Extras can only be edited on validated rows that are not legacy entries.
    /// </summary>
    public bool CanEditExtras => !Row.IsLegacy && Row.IsValidated;

    public string Title => Row.TypeDisplay + " " + Row.Numero;

    /// <summary>
    /// For a legacy row this gives, for example, date · status · ancienne saisie.
    /// </summary>
    public string Subtitle => Row.DateDisplay + " · " + Row.StatutDisplay +
        (Row.IsLegacy ? " · ancienne saisie" : string.Empty);
}
