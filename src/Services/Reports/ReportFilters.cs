namespace Mon_Gestionnaire_Pro.Services.Reports;

/// <summary>
/// Bibliothèque partagée des filtres : chaque source de liste (catégories, clients, vendeurs…) est
/// définie UNE FOIS et réutilisée par tous les états, qui ne gardent que leur libellé et leur valeur
/// par défaut.
/// </summary>
internal static class ReportFilters
{
    /// <summary>Catégorie (défaut « Tout ») : toutes les sous-catégories préfixées
    /// <c>Catégorie > Sous-catégorie</c> ainsi que les catégories des produits, « Non classé »
    /// pour ceux qui n'en ont pas.</summary>
    public static ReportFilterDefinition Category(string key = "cat") => new()
    {
        Key = key, Label = "Catégorie", AllLabel = "Toutes les catégories",
        Options = (db, _) => ReportEngine.OptionsAsync(db,
            "\r\n            SELECT n FROM (\r\n" +
            "                SELECT CASE WHEN c.ParentId IS NULL THEN c.Name ELSE pc.Name || ' > ' || c.Name END AS n\r\n" +
            "                FROM ProductCategories c LEFT JOIN ProductCategories pc ON pc.Id = c.ParentId\r\n" +
            "                UNION SELECT DISTINCT COALESCE(NULLIF(TRIM(p.Categorie), ''), 'Non classé') FROM Products p)\r\n" +
            "            ORDER BY 1 COLLATE NOCASE")
    };

    public static ReportFilterDefinition Customer() => new()
    {
        Key = "client", Label = "Client", AllLabel = "Tous les clients",
        Options = (db, _) => ReportEngine.OptionsAsync(db, "SELECT Id, Nom FROM Customers ORDER BY Nom COLLATE NOCASE")
    };

    /// <summary>
    /// Every user is listed whatever the role; the seller restriction comes from
    /// ReportContext.VendorId, not from this list.
    /// </summary>
    public static ReportFilterDefinition Seller() => new()
    {
        Key = "seller", Label = "Vendeur", AllLabel = "Tous les vendeurs",
        Options = (db, _) => ReportEngine.OptionsAsync(db, "SELECT Id, Nom FROM Users ORDER BY Nom COLLATE NOCASE")
    };

    public static ReportFilterDefinition Product(string allLabel = "Tous les produits") => new()
    {
        Key = "product", Label = "Produit", AllLabel = allLabel,
        Options = (db, _) => ReportEngine.OptionsAsync(db,
            "SELECT Id, Name || ' (' || Reference || ')' FROM Products WHERE IsArchived = 0 ORDER BY Name COLLATE NOCASE")
    };

    public static ReportFilterDefinition Supplier(string label = "Fournisseur") => new()
    {
        Key = "supplier", Label = label, AllLabel = "Tous les fournisseurs",
        Options = (db, _) => ReportEngine.OptionsAsync(db, "SELECT Id, Name FROM Suppliers ORDER BY Name COLLATE NOCASE")
    };

    public static ReportFilterDefinition Location() => new()
    {
        Key = "location", Label = "Emplacement", AllLabel = "Tous les emplacements",
        Options = (db, _) => ReportEngine.OptionsAsync(db,
            "SELECT DISTINCT TRIM(Emplacement) FROM Products WHERE Emplacement IS NOT NULL AND TRIM(Emplacement) <> '' " +
            "ORDER BY 1 COLLATE NOCASE")
    };

    /// <summary>« Regrouper par » : automatique, jour, semaine ou mois ; « auto »
    /// choisit mois/jour selon la durée de la période.</summary>
    public static ReportFilterDefinition Grouping(bool withWeek = true) => withWeek
        ? ReportFilterDefinition.Fixed("grp", "Regrouper par", "auto",
            ("auto", "Automatique"), (ReportGrouping.Jour, "Jour"), (ReportGrouping.Semaine, "Semaine"), (ReportGrouping.Mois, "Mois"))
        : ReportFilterDefinition.Fixed("grp", "Regrouper par", "auto",
            ("auto", "Automatique"), (ReportGrouping.Jour, "Jour"), (ReportGrouping.Mois, "Mois"));

    /// <summary>Regroupement résolu d'un état : le choix du filtre, sinon mois/jour selon la durée.</summary>
    public static string ResolveGrouping(ReportContext c)
    {
        var choice = c.P.Get("grp");
        if (choice is ReportGrouping.Jour or ReportGrouping.Semaine or ReportGrouping.Mois)
            return choice;
        // Any other value, including "auto" or empty, decides by length: more than 62 days groups
        // by month, so two full months still show day by day.
        return (c.P.End - c.P.Start).TotalDays > 62 ? ReportGrouping.Mois : ReportGrouping.Jour;
    }
}
