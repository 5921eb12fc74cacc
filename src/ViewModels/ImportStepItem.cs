using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>
/// Une pastille de la barre de progression de l'import.
/// </summary>
public partial class ImportStepItem : ObservableObject
{
    public ImportStepItem(int number, string title)
    {
        Number = number;
        Title = title;
    }

    public int Number { get; }
    public string Title { get; }

    /// <summary>
    /// Each colour property is computed, so both flags must notify all three or the pill keeps its
    /// old colours.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Background))]
    [NotifyPropertyChangedFor(nameof(Foreground))]
    [NotifyPropertyChangedFor(nameof(TitleColor))]
    private bool _isCurrent;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Background))]
    [NotifyPropertyChangedFor(nameof(Foreground))]
    [NotifyPropertyChangedFor(nameof(TitleColor))]
    private bool _isDone;

    /// <summary>
    /// Current wins over done, so a step flagged both shows as current; neither flag gives the grey
    /// idle look.
    /// </summary>
    public string Background => IsCurrent ? "#0066FF" : IsDone ? "#DCFCE7" : "#E2E8F0";
    public string Foreground => IsCurrent ? "#FFFFFF" : IsDone ? "#15803D" : "#64748B";
    /// <summary>
    /// Only the current step gets the theme's text colour; done and pending steps share its muted grey.
    /// </summary>
    public IBrush TitleColor => IsCurrent ? ThemeBrushResolver.Resolve("TextPrimary", "#0F172A") : ThemeBrushResolver.Resolve("TextMuted", "#64748B");
}
