namespace Mon_Gestionnaire_Pro.Services.Performance;

/// <summary>
/// Volumétrie des données de test générées d'un coup (module Performance).
/// </summary>
public sealed record LoadDataPlan(
    string Name,
    int Products,
    int Customers,
    int Suppliers,
    int Sales,
    int Years,
    int SerialProducts,
    int SerialsPerProduct,
    int Receptions,
    int Expenses,
    int CustomerPayments,
    int SupplierPayments)
{
    /// <summary>Nombre de numéros de série effectivement créés.</summary>
    public int SerialNumbers => SerialProducts * SerialsPerProduct;

    /// <summary>Résumé humain de la volumétrie.</summary>
    public string Summary =>
        $"{Products:N0} produits, {Customers:N0} clients, {Suppliers:N0} fournisseurs, " +
        $"{Sales:N0} ventes sur {Years} an(s)" +
        (SerialNumbers > 0 ? $", {SerialNumbers:N0} numéros de série" : string.Empty) +
        $", {Receptions:N0} réceptions, {Expenses:N0} dépenses, règlements et écritures comptables.";
}

/// <summary>Progression d'une étape de génération.</summary>
public sealed record LoadDataProgress(string Step, int Done, int Total)
{
    /// <summary>Ratio d'avancement (0..1), ou 0 si le total est inconnu.</summary>
    public double Ratio => Total > 0 ? Math.Min(1.0, (double)Done / Total) : 0;
}

/// <summary>Résultat d'une génération de données de test.</summary>
public sealed class LoadDataResult
{
    /// <summary>
    /// The null! only silences the nullable warning, so whoever creates the result must set Plan in
    /// its initializer or readers will get null.
    /// </summary>
    public LoadDataPlan Plan { get; init; } = null!;
    /// <summary>
    /// The summary prints this in minutes with one decimal, so 90 seconds shows as 1.5 min, with
    /// the decimal separator taken from the current culture.
    /// </summary>
    public TimeSpan Duration { get; init; }
    public int Sales { get; init; }
    public int JournalEntries { get; init; }
    /// <summary>
    /// This flag only changes the summary's opening words; the sales and entry counts are printed
    /// either way.
    /// </summary>
    public bool Cancelled { get; init; }

    /// <summary>Résumé humain de l'exécution.</summary>
    public string Summary => (Cancelled ? "Génération interrompue : " : "Jeu de données généré : ") +
        $"{Sales:N0} ventes et {JournalEntries:N0} écritures comptables en {Duration.TotalMinutes:0.0} min.";
}
