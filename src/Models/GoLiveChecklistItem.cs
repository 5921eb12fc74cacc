/*
 * Plain data holder for one checklist entry: a code, a label, a done flag and a follow-up note.
 */
namespace Mon_Gestionnaire_Pro.Models;

public class GoLiveChecklistItem
{
    public string Code { get; set; } = string.Empty;
    public string Libelle { get; set; } = string.Empty;
    public bool Valide { get; set; }
    public string Suivi { get; set; } = string.Empty;
}
