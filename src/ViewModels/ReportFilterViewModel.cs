/*
 * Wraps a report filter definition so a view can bind to it, with the definition's kind deciding
 * which of three observable fields holds the state: selected option, text or checkbox. Value reads
 * that state back as a string and SetValue writes a string into it, so the two round-trip. Options
 * must be filled before SetValue is called on a choice filter, because the match is looked up
 * there.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Mon_Gestionnaire_Pro.Services.Reports;

namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>Wrapper réactif pour lier un <see cref="ReportFilterDefinition"/>.</summary>
public partial class ReportFilterViewModel : ObservableObject
{
    public ReportFilterDefinition Definition { get; }
    public string Label => Definition.Label;
    public string Placeholder => Definition.Placeholder;
    public bool IsChoice => Definition.Kind == ReportFilterKind.Choice;
    public bool IsText => Definition.Kind == ReportFilterKind.Text;
    public bool IsToggle => Definition.Kind == ReportFilterKind.Toggle;

    public ObservableCollection<ReportFilterOption> Options { get; } = new();

    [ObservableProperty] private ReportFilterOption? _selectedOption;
    [ObservableProperty] private string _text = string.Empty;
    [ObservableProperty] private bool _isChecked;

    public ReportFilterViewModel(ReportFilterDefinition definition)
    {
        Definition = definition;
    }

    /// <summary>Valeur courante du filtre.</summary>
    public string Value => Definition.Kind switch
    {
        ReportFilterKind.Text   => Text.Trim(),
        ReportFilterKind.Toggle => IsChecked ? "1" : string.Empty,
        _                       => SelectedOption?.Value ?? string.Empty,
    };

    public void SetValue(string value)
    {
        switch (Definition.Kind)
        {
            case ReportFilterKind.Text:   Text = value; break;
            // Only the exact string "1" checks the box, matching what Value returns for a checked
            // toggle.
            case ReportFilterKind.Toggle: IsChecked = value == "1"; break;
            default:
                // A value with no matching option falls back to the first option, or to null when
                // Options is empty; for example, "x" against options A and B selects A.
                SelectedOption = Options.FirstOrDefault(o => o.Value == value)
                              ?? Options.FirstOrDefault();
                break;
        }
    }
}
