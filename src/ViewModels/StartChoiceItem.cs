/*
 * Wraps a StartChoice for display, fetching its title and description from FirstRunService on
 * every read.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Services.Distribution;

namespace Mon_Gestionnaire_Pro.ViewModels;

public sealed class StartChoiceItem
{
    public StartChoice Choice { get; init; }
    public string Title => FirstRunService.ChoiceTitle(Choice);
    public string Description => FirstRunService.ChoiceDescription(Choice);
    /// <summary>
    /// Controls that render items as plain text show the title.
    /// </summary>
    public override string ToString() => Title;
}
