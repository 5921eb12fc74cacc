using System;
using System.Globalization;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Services;

/// <summary>
/// Suivi de la performance commerciale individuelle : pour chaque vendeur,
/// le CA HT net des ventes sur la période choisie, son pourcentage
/// d'atteinte d'un objectif de CA, sa projection de commission sur ce qui
/// est effectivement encaissé, le reste à faire pour atteindre l'objectif
/// et son rang dans l'équipe commerciale.
/// </summary>
public sealed partial class SellerPerformance
{
    /// <summary>Clé d'identification du vendeur.</summary>
    public string SellerKey { get; init; } = string.Empty;

    /// <summary>Nom d'affichage.</summary>
    public string Vendeur { get; init; } = string.Empty;

    public int UserId { get; init; }
    /// <summary>
    /// No derived value in this class uses the sale count, and it has no effect on Rang.
    /// </summary>
    public int NbVentes { get; init; }

    /// <summary>CA HT net des ventes de la période.</summary>
    public decimal CaHtNet { get; init; }

    /// <summary>Part du CA HT net réellement encaissée. C'est cette part qui
    /// fonde la projection de commission.</summary>
    public decimal EncaisseHtNet { get; init; }

    /// <summary>Objectif de CA HT de la période (peut-être reconduit d'une
    /// période antérieure, voir <see cref="ObjectifReconduit"/>).</summary>
    public decimal Objectif { get; init; }

    /// <summary>Taux de commission contractuel appliqué.</summary>
    public decimal TauxCommission { get; init; }

    /// <summary>L'objectif affiché n'a pas de montant défini pour la période
    /// courante : il est reconduit d'une période antérieure.</summary>
    public bool ObjectifReconduit { get; init; }

    /// <summary>1 = meilleur CA de la période ; 0 si non renseigné.</summary>
    public int Rang { get; set; }

    /// <summary>Nombre total de commerciaux actifs de la période.</summary>
    public int NbCommerciaux { get; set; }

    /// <summary>% d'atteinte de l'objectif (<see cref="CaHtNet"/> /
    /// <see cref="Objectif"/>), 0 si pas d'objectif défini, jamais plafonné
    /// (140 % possible). Natif, pour le tri.</summary>
    public decimal TauxAtteinte => Objectif > 0 ? decimal.Round(100 * CaHtNet / Objectif, 1) : 0;

    /// <summary>Commission projetée sur le CA encaissé (<see cref="EncaisseHtNet"/>),
    /// pas sur le CA constaté. Natif, pour le tri.</summary>
    public decimal Commission =>
        decimal.Round(Math.Max(0, EncaisseHtNet) * TauxCommission / 100, 0);

    /// <summary>Montant de CA restant à réaliser pour atteindre l'objectif,
    /// jamais négatif.</summary>
    public decimal ResteAFaire => Math.Max(0, Objectif - CaHtNet);

    /// <summary>
    /// Net sales are shown unclamped. ResteAFaire and TauxAtteinte are derived from this same
    /// value, for example a target of 10 000 with 7 500 of sales gives 2 500 remaining and 75 %.
    /// </summary>
    public string FormattedCa => AppConfig.FormatAmount(CaHtNet);
    /// <summary>
    /// The collected amount is shown as stored, so it can be negative. Commission clamps it to 0
    /// before applying the rate, so a negative value here still yields a commission of 0.
    /// </summary>
    public string FormattedEncaisse => AppConfig.FormatAmount(EncaisseHtNet);
    /// <summary>
    /// The " *" suffix is added only when a positive target exists and it was carried over from an
    /// earlier period. A zero or negative target shows a dash, with no asterisk.
    /// </summary>
    public string FormattedObjectif => Objectif > 0
        ? AppConfig.FormatAmount(Objectif) + (ObjectifReconduit ? " *" : string.Empty)
        : "—";
    /// <summary>
    /// A dash appears when there is no target, so "no target" is not confused with a real 0 %. The
    /// "0.#" format with fr-FR uses a comma and drops a trailing zero: 87.5 shows as "87,5 %" and
    /// 140.0 as "140 %".
    /// </summary>
    public string AtteinteDisplay => Objectif > 0
        ? TauxAtteinte.ToString("0.#", CultureInfo.GetCultureInfo("fr-FR")) + " %"
        : "—";

    /// <summary>Part du CA réalisée par rapport à l'objectif, bornée à 100 % pour
    /// la barre de progression (sa valeur brute reste <see cref="TauxAtteinte"/>,
    /// affichée en chiffres). 0 si pas d'objectif.</summary>
    public double AtteinteBar => Objectif > 0 ? (double)Math.Min(100m, TauxAtteinte) : 0;

    /// <summary>Taux de commission en clair (pas de * : conditions tarifaires
    /// du commercial, pas un montant reconduit d'une période à l'autre).</summary>
    public string TauxDisplay => TauxCommission > 0
        ? TauxCommission.ToString("0.##", CultureInfo.GetCultureInfo("fr-FR")) + " %"
        : "—";

    /// <summary>Commission projetée formatée, calculée sur l'encaissé.</summary>
    public string FormattedCommission => AppConfig.FormatAmount(Commission);

    /// <summary>Libellé d'affichage du rang (« 1er », « 2e », …).</summary>
    public string RangDisplay => Rang == 1 ? "1er" : $"{Rang}e";
}
