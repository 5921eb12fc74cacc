using CommunityToolkit.Mvvm.ComponentModel;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Services.Commissioning;
using Mon_Gestionnaire_Pro.Services.Import;

// Bilan parallèle d'ouverture : un indicateur, la valeur logicielle, l'éditeur de la valeur externe
// et le calcul de l'écart côté logiciel.
// La valeur externe est LIBRE (du texte) ; un montant illisible est signalé, jamais converti en 0.
// Un signe moins en tête (« - » ou « − ») rend le montant négatif. L'écart est signé.
namespace Mon_Gestionnaire_Pro.ViewModels;

public partial class ParallelFigureItem : ObservableObject
{
    public ParallelFigureItem(ParallelIndicator indicator)
    {
        Indicateur     = indicator.Indicateur;
        Aide           = indicator.Aide;
        ValeurLogiciel = indicator.ValeurLogiciel;
    }

    public string  Indicateur { get; }
    public string  Aide { get; }
    public decimal ValeurLogiciel { get; }

    /// <summary>Valeur logicielle formatée pour l'affichage (réutilise la convention AppConfig).</summary>
    public string FormattedLogiciel => AppConfig.FormatAmount(ValeurLogiciel);

    /// <summary>Valeur lue dans la solution à migrer (fournie par l'utilisateur, texte libre).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EcartText))]
    [NotifyPropertyChangedFor(nameof(EcartColor))]
    [NotifyPropertyChangedFor(nameof(HasValue))]
    private string _valeurExterne = string.Empty;

    /// <summary>Vraie dès que la saisie nettoyée contient un caractère.</summary>
    public bool HasValue => ImportText.Clean(ValeurExterne).Length > 0;

    /// <summary>
    /// Montant signé réellement lu (le nombre lui-même), ou null si la saisie est vide/illisible.
    /// Un signe moins en tête rend le montant négatif.
    /// </summary>
    public decimal? Parsed
    {
        get
        {
            // HasValue uses the same cleaning, so "empty" means the same thing in both places.
            string text = ImportText.Clean(ValeurExterne);
            if (text.Length == 0) return null;
            bool negative = text.StartsWith('-') || text.StartsWith('−');
            // The leading minus, either "-" or "−", is removed and re-applied after parsing, so
            // TryAmount only sees an unsigned amount. Trimming afterwards also accepts "- 12,50".
            if (negative) text = text[1..].Trim();
            return ImportParse.TryAmount(text, out decimal a, out _)
                ? (negative ? -a : a) : null;
        }
    }

    /// <summary>
    /// Écart signé entre la valeur externe et la valeur logicielle. « — » tant que rien n'est saisi,
    /// « Montant illisible » si la saisie ne se lit pas comme un montant.
    /// </summary>
    public string EcartText
    {
        get
        {
            if (!HasValue) return "—";
            // Unreadable input is reported as such and never treated as 0. A 0 would show a false
            // gap.
            if (Parsed is not decimal v) return "Montant illisible";
            // The gap is the external value minus the software value. For example, external 120
            // against software 100 shows +20, and external 80 shows −20.
            return v == ValeurLogiciel ? "✓ Aucun écart" : AppConfig.FormatAmount(v - ValeurLogiciel);
        }
    }

    public string EcartColor
    {
        get
        {
            // Grey while nothing is entered, matching "—" in EcartText.
            if (!HasValue) return "#94A3B8";
            decimal? p = Parsed;
            // Unreadable input is red like a real mismatch. Only an exact match is green.
            return p == null || p.Value != ValeurLogiciel ? "#DC2626" : "#15803D";
        }
    }
}
