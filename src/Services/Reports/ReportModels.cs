using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Reports;

/// <summary>Option d'un filtre (identifiant + libellé affiché).</summary>
public sealed class ReportFilterOption
{
    public string Value { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
    /// <summary>
    /// ToString returns the label so that list controls show it without a display template.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>
/// Filtre d'un état (liste chargée en SQL, ex. toutes les catégories) ou liste fixe
/// (« Regrouper par »).
/// </summary>
public sealed class ReportFilterDefinition
{
    public string Key { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
    /// <summary>Valeur par défaut (chaîne vide : « Tout »).</summary>
    public string DefaultValue { get; init; } = string.Empty;
    /// <summary>Indication de la zone de saisie quand la liste peut être VIDE (ex. « Tout »).</summary>
    public string Placeholder { get; init; } = string.Empty;
    public ReportFilterKind Kind { get; init; }
    /// <summary>
    /// Options are loaded on demand with the database and the current user, so a list can depend on
    /// the session.
    /// </summary>
    public Func<AppDbContext, User, Task<List<ReportFilterOption>>>? Options { get; init; }

    /// <summary>Libellé de l'option proposée en premier (« Tous les clients », ex. sans sélection).</summary>
    public string? AllLabel { get; init; }

    public static ReportFilterDefinition Fixed(string key, string label, string defaultValue,
        params (string Value, string Label)[] options) => new()
        {
            Key = key, Label = label, DefaultValue = defaultValue,
            Options = (_, _) => Task.FromResult(System.Linq.Enumerable.Select(options,
                    o => new ReportFilterOption { Value = o.Value, Label = o.Label }).ToList())
        };
}

/// <summary>
/// Paramètres d'exécution d'un état : période courante, période de comparaison et valeur des filtres
/// (clé → valeur). Sérialisable en JSON.
/// </summary>
public sealed class ReportParameters
{
    public DateTime Start { get; set; }
    public DateTime End { get; set; }
    public DateTime PrevStart { get; set; }
    public DateTime PrevEnd { get; set; }
    public string PeriodLabel { get; set; } = string.Empty;
    /// <summary>
    /// PeriodIndex starts at 3; it selects a period preset outside this type.
    /// </summary>
    public int PeriodIndex { get; set; } = 3;
    public bool Compare { get; set; }
    public Dictionary<string, string> Filters { get; set; } = new();

    /// <summary>
    /// A missing key and a null value both give an empty string, so callers never need a null
    /// check.
    /// </summary>
    public string Get(string key) => Filters.TryGetValue(key, out var v) ? v ?? string.Empty : string.Empty;

    public bool Has(string key) => !string.IsNullOrWhiteSpace(Get(key));

    /// <summary>
    /// An absent or non-integer filter gives null, which callers read as no restriction.
    /// </summary>
    public int? GetInt(string key) => int.TryParse(Get(key), out var i) ? i : null;

    /// <summary>Case à cocher d'un filtre (« 1 » = activée).</summary>
    public bool IsOn(string key) => Get(key) == "1";

    /// <summary>
    /// The filters dictionary is copied, so changing a clone's filters leaves the original as it
    /// was.
    /// </summary>
    public ReportParameters Clone() => new()
    {
        Start = Start, End = End, PrevStart = PrevStart, PrevEnd = PrevEnd,
        PeriodLabel = PeriodLabel, PeriodIndex = PeriodIndex, Compare = Compare,
        Filters = new Dictionary<string, string>(Filters)
    };

    public string ToJson() => JsonSerializer.Serialize(this);

    public static ReportParameters? FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        // Saved parameters that are corrupt or from an incompatible shape give null rather than an
        // exception.
        try { return JsonSerializer.Deserialize<ReportParameters>(json); } catch (JsonException) { return null; }
    }
}

/// <summary>
/// Contexte d'exécution passé à chaque calcul d'état : base de données, session et
/// paramètres. Le <see cref="VendorId"/> restreint un vendeur à ses propres ventes.
/// </summary>
public sealed class ReportContext
{
    public AppDbContext Db { get; }
    public User User { get; }
    public ReportParameters P { get; }
    /// <summary>
    /// Now is fixed when the context is created, so every step of a run uses the same instant.
    /// </summary>
    public DateTime Now { get; } = DateTime.Now;

    /// <summary>Identifiant du vendeur imposé par le rôle (vendeur → ses propres ventes), sinon null.</summary>
    public int? VendorId => User.Role == "Vendeur" ? User.Id : null;

    /// <summary>Les valeurs d'achat et les marges ne sont pas exposées aux vendeurs.</summary>
    public bool ShowCosts => User.Role != "Vendeur";

    /// <summary>
    /// TodayEnd is the last tick of today, so a "&lt;=" comparison includes the whole of the
    /// current day.
    /// </summary>
    public DateTime TodayEnd => Now.Date.AddDays(1).AddTicks(-1);

    public ReportContext(AppDbContext db, User user, ReportParameters parameters)
    {
        Db = db;
        User = user;
        P = parameters;
    }

    /// <summary>
    /// With keeps the same database and user, so a comparison-period run stays under the same role
    /// restrictions.
    /// </summary>
    public ReportContext With(ReportParameters parameters) => new(Db, User, parameters);
}

/// <summary>Requête d'un état : SQL paramétré (<c>@p</c>) + tri optionnel (clé de colonne).</summary>
public sealed class ReportQuery
{
    public string Sql { get; }
    public Dictionary<string, object?> Parameters { get; } = new();
    public string OrderBy { get; set; } = string.Empty;
    public bool Descending { get; set; }

    public ReportQuery(string sql) => Sql = sql;

    /// <summary>
    /// Setting the same name again replaces the earlier value.
    /// </summary>
    public ReportQuery Set(string name, object? value) { Parameters[name] = value; return this; }

    /// <summary>
    /// The key is a column key, never raw SQL; calling Order again replaces the earlier sort.
    /// </summary>
    public ReportQuery Order(string key, bool descending = false) { OrderBy = key; Descending = descending; return this; }
}

/// <summary>Totaux agrégés par colonne (clés = clés de colonnes).</summary>
public sealed class ReportTotals
{
    public Dictionary<string, double> Values { get; } = new();
    public int RowCount { get; set; }

    /// <summary>
    /// A column with no computed total reads as 0.
    /// </summary>
    public double Get(string key) => Values.TryGetValue(key, out var v) ? v : 0;

    public decimal GetDecimal(string key) => Math.Round((decimal)Get(key), 2);
}

public sealed class ReportPage
{
    public List<object[]> Rows { get; init; } = new();
    public int TotalRows { get; init; }
}

/// <summary>Carte KPI ; <see cref="Sub"/> = texte secondaire (ex. variation vs période précédente).</summary>
public sealed class ReportCard
{
    public string Label { get; init; } = string.Empty;
    public string Value { get; init; } = string.Empty;
    public string Sub { get; init; } = string.Empty;

    /// <summary>Couleur d'accent de la carte.</summary>
    public string Color { get; init; } = "#0F172A";

    public bool HasSub => !string.IsNullOrEmpty(Sub);

    public static ReportCard Amount(string label, double value, string sub = "", string color = "#0F172A") =>
        new() { Label = label, Value = ReportValue.FormatAmount(value), Sub = sub, Color = color };

    public static ReportCard Count(string label, double value, string sub = "") =>
        new() { Label = label, Value = value.ToString("N0", ReportValue.Culture), Sub = sub };

    public static ReportCard Of(string label, string value, string sub = "", string color = "#0F172A") =>
        new() { Label = label, Value = value, Sub = sub, Color = color };
}

public sealed class ReportChartSeries
{
    public string Name { get; init; } = string.Empty;
    public double[] Values { get; init; } = Array.Empty<double>();
    public string Color { get; init; } = "#0066FF";
}

/// <summary>Graphique data-driven : barres, lignes, surfaces ou camemberts (répartitions).</summary>
public sealed class ReportChart
{
    public ReportChartKind Kind { get; init; } = ReportChartKind.Bar;
    public string Title { get; init; } = string.Empty;

    /// <summary>Libellés de l'axe (mois, jours…).</summary>
    public string[] Labels { get; init; } = Array.Empty<string>();

    public List<ReportChartSeries> Series { get; init; } = new();

    /// <summary>Texte au centre d'un camembert (montant total).</summary>
    public string CenterText { get; init; } = string.Empty;
    public string CenterSubtitle { get; init; } = string.Empty;

    /// <summary>Pas de données à représenter (toutes les valeurs nulles).</summary>
    public bool IsEmpty => Labels.Length == 0 || Series.Count == 0 ||
        Series.TrueForAll(s => Array.TrueForAll(s.Values, v => Math.Abs(v) < 0.005));

    /// <summary>
    /// Colours are picked in this order; with more than ten series they have to wrap around.
    /// </summary>
    public static readonly string[] Palette = { "#0066FF", "#10B981", "#8B5CF6", "#F59E0B", "#EF4444", "#06B6D4", "#94A3B8", "#EC4899", "#84CC16", "#F97316" };
}

/// <summary>Bloc de données d'un état : un libellé et un tableau (en-têtes + lignes).</summary>
public sealed class ReportBlock
{
    public string Title { get; init; } = string.Empty;
    public string[] Headers { get; init; } = Array.Empty<string>();
    public List<string[]> Rows { get; init; } = new();

    /// <summary>Colonnes numériques.</summary>
    public int[] NumericColumns { get; init; } = Array.Empty<int>();
    public string EmptyText { get; init; } = "Aucune donnée";

    public bool IsEmpty => Rows.Count == 0;
    public bool IsNumeric(int index) => Array.IndexOf(NumericColumns, index) >= 0;
}

/// <summary>Contrôle de cohérence : le total de référence confirme le calcul (✔/✘).</summary>
public sealed class ReportCheck
{
    public bool Ok { get; init; }
    public string Message { get; init; } = string.Empty;

    public static ReportCheck Compare(double reportTotal, double reference, string okMessage, string referenceName)
    {
        var gap = Math.Round(reportTotal - reference, 2);
        // A gap under one currency unit in absolute size passes, so cent rounding between the
        // report and the reference never fails the check.
        return Math.Abs(gap) < 1
            ? new ReportCheck { Ok = true, Message = okMessage }
            : new ReportCheck { Ok = false, Message = PdfExportService.Rep(
                "Écart de {0} avec {1} ({2})", ReportValue.FormatAmount(gap), PdfExportService.Rep(referenceName), ReportValue.FormatAmount(reference)) };
    }
}
