using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Reports;

/// <summary>
/// Définition d'un état : les colonnes de l'état portent leur en-tête, leur largeur et leur calcul
/// de total, les données viennent d'une requête SQL paramétrée, les cartes résument l'état, les
/// blocs affichent les lignes, et les contrôles de cohérence comparent le total avec une référence.
/// </summary>
public abstract class ReportDefinition
{
    /// <summary>Identifiant de l'état.</summary>
    public abstract string Id { get; }

    /// <summary>Famille de l'état (cf. <see cref="ReportFamily"/>).</summary>
    public abstract string Family { get; }

    public abstract string Name { get; }

    /// <summary>Libellé détaillé de l'état.</summary>
    public abstract string Description { get; }
    public abstract IReadOnlyList<ReportColumn> Columns(ReportContext c);
    public abstract ReportQuery Query(ReportContext c);

    /// <summary>Profils HABILITÉS à exécuter l'état. Défaut : administration et comptabilité.
    /// Un vendeur ne voit que ses propres ventes via <see cref="ReportContext.VendorId"/>.</summary>
    public virtual string[] Roles => new[] { "Administrateur", "Comptable" };

    /// <summary>L'utilisateur peut-il exécuter cet état ?</summary>
    public bool IsAllowed(User user) => user != null && System.Array.Exists(Roles, r => r == user.Role);
    public virtual bool UsesPeriod => true;

    /// <summary>État « à date » (stock, appro) : la date de fin s'affiche seule.</summary>
    public virtual bool IsAsOfDate => false;

    /// <summary>L'état peut être exporté directement.</summary>
    public virtual bool IsDirectExport => true;

    /// <summary>Détail chronologique (écritures, mouvements).</summary>
    public virtual bool IsChronological => false;

    /// <summary>Onglet comptable associé à l'état, sinon null.</summary>
    public virtual int? AccountingTab => null;

    /// <summary>Titre des exports : par défaut le nom de l'état.</summary>
    public virtual string ExportTitle => Name;
    /// <summary>
    /// The user is passed in so that overrides can hide filters by role.
    /// </summary>
    public virtual IReadOnlyList<ReportFilterDefinition> Filters(User user) => System.Array.Empty<ReportFilterDefinition>();

    /// <summary>Étend les paramètres (ex. période précédente de taille identique) avant l'exécution.</summary>
    public virtual Task PrepareAsync(ReportContext c) => Task.CompletedTask;

    /// <summary>Ne s'exécute pas encore — message à afficher (ex. paramètre requis absent).</summary>
    public virtual string? MissingParameter(ReportContext c) => null;

    /// <summary>
    /// Shown when the query returns no rows.
    /// </summary>
    public virtual Task<string> EmptyMessageAsync(ReportContext c) => Task.FromResult("Aucune donnée sur cette période");
    public virtual Task<IReadOnlyList<ReportCard>> CardsAsync(ReportContext c, ReportTotals totals) =>
        Task.FromResult<IReadOnlyList<ReportCard>>(System.Array.Empty<ReportCard>());
    public virtual Task<ReportChart?> ChartAsync(ReportContext c) => Task.FromResult<ReportChart?>(null);
    public virtual Task<IReadOnlyList<ReportBlock>> BlocksAsync(ReportContext c) =>
        Task.FromResult<IReadOnlyList<ReportBlock>>(System.Array.Empty<ReportBlock>());
    public virtual Task<ReportCheck?> CheckAsync(ReportContext c, ReportTotals totals) => Task.FromResult<ReportCheck?>(null);

    /// <summary>Période d'en-tête : intervalle de la période, date de référence d'un état à date,
    /// ou date du jour pour un état sans période.</summary>
    public virtual string PeriodText(ReportContext c) => UsesPeriod
        ? (IsAsOfDate ? "Au " + AppConfig.FormatDate(AsOf(c)) : c.P.PeriodLabel)
        : "Au " + AppConfig.FormatDate(c.Now);

    /// <summary>Date de référence d'un état à date : l'intervalle se ferme aujourd'hui.</summary>
    public static System.DateTime AsOf(ReportContext c) => c.P.End.Date > c.Now.Date ? c.Now : c.P.End;

    protected static IReadOnlyList<ReportCard> Cards(params ReportCard[] cards) => cards;

    /// <summary>Aucun des filtres indiqués n'est sélectionné.</summary>
    protected static bool NoFilter(ReportContext c, params string[] keys) =>
        System.Linq.Enumerable.All(keys, k => !c.P.Has(k));
}
