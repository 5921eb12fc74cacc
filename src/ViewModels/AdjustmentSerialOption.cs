/*
 * A selectable serial number entry that raises property-change notifications and an optional
 * callback whenever its selection flag changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Mon_Gestionnaire_Pro.ViewModels;

public partial class AdjustmentSerialOption : ObservableObject
{
    public int Id { get; init; }
    public string Numero { get; init; } = string.Empty;
    public string Statut { get; init; } = string.Empty;

    [ObservableProperty]
    private bool _isSelected;

    public System.Action? SelectionChanged { get; set; }

    /// <summary>
    /// The generated IsSelected setter calls this only when the value actually changes, so
    /// assigning the same value never invokes the callback.
    /// </summary>
    partial void OnIsSelectedChanged(bool value) => SelectionChanged?.Invoke();
}
