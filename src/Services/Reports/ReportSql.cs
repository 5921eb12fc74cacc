using System.Collections.Generic;

namespace Mon_Gestionnaire_Pro.Services.Reports;

/// <summary>
/// Agrégats SQL canoniques. Source unique des formules SQL de montants des rapports. Les conventions :
/// formules en texte brut sans alias, répliquées entre ventes et avoirs
/// (ce code historique utilise des `CAST(... AS REAL)`), Ventes avec `s.` comme alias, Avoirs `cn.`.
///
/// <para>Définitions métier :</para>
/// <list type="bullet">
/// <item><description><b>CA HT net</b> signé (ventes positives, avoirs négatifs) ; à défaut de HT
/// enregistré, le HT est déduit du TTC au taux forfaitaire de 18 %.</description></item>
/// <item><description><b>Marge</b> au coût d'achat d'une ligne : coût unitaire de la ligne, sinon coût
/// d'achat copié sur la ligne, sinon prix d'achat actuel du produit.</description></item>
/// <item><description><b>Trésorerie</b> : comptes de caisse, banque, mobile money et comptes 52*/57*
/// (<see cref="TreasuryAccount"/>).</description></item>
/// </list>
/// </summary>
public static class ReportSql
{
    /// <summary>Vente valide de CA ; le filtre s'écrit sur l'alias <c>s.</c> (Sales).</summary>
    public const string ValidSale = "s.Statut IN ('Payée', 'Partiellement payée')";

    /// <summary>CA HT net d'une vente, sur l'alias <c>s.</c> (Sales) : HT + escompte, moins emballages consignés
    /// et port débours ; sinon TTC / 1,18.</summary>
    public const string SaleHT = "(CASE WHEN CAST(s.TotalHT AS REAL) > 0 THEN CAST(s.TotalHT AS REAL) + COALESCE(CAST(s.EscompteHT AS REAL), 0) - (CASE WHEN s.EmballagesConsignes = 1 THEN COALESCE(CAST(s.EmballagesHT AS REAL), 0) ELSE 0 END) - (CASE WHEN s.ConditionsLivraison = 'Port débours' THEN COALESCE(CAST(s.FraisTransportHT AS REAL), 0) ELSE 0 END) ELSE ROUND(CAST(s.Total AS REAL) / 1.18, 2) END)";

    /// <summary>
    /// TVA facturée d'une vente, défensive sur les documents historiques : source principale
    /// <c>TotalTVA</c> persistée ; sinon différence arithmétique du document (TTC − HT − autres taxes) ;
    /// sinon lecture interne dans le TTC forfaitaire 18 %.
    /// </summary>
    public const string SaleTVA = "(CASE WHEN CAST(s.TotalTVA AS REAL) > 0 THEN CAST(s.TotalTVA AS REAL) WHEN CAST(s.TotalHT AS REAL) > 0 THEN CAST(s.Total AS REAL) - CAST(s.TotalHT AS REAL) - COALESCE(CAST(s.AutresTaxes AS REAL), 0) ELSE CAST(s.Total AS REAL) - ROUND(CAST(s.Total AS REAL) / 1.18, 2) END)";

    /// <summary>
    /// This holds the escompte, consigned packaging and 'Port débours' adjustments of SaleHT on
    /// their own. Any change to these rules must also be made in SaleHT, LineShareHT and
    /// CreditNoteHT, which repeat the same text inline.
    /// </summary>
    private const string SaleCaAdjustment =
        "COALESCE(CAST(s.EscompteHT AS REAL), 0) - (CASE WHEN s.EmballagesConsignes = 1 THEN COALESCE(CAST(s.EmballagesHT AS REAL), 0) ELSE 0 END) - (CASE WHEN s.ConditionsLivraison = 'Port débours' THEN COALESCE(CAST(s.FraisTransportHT AS REAL), 0) ELSE 0 END)";

    /// <summary>HT net d'un avoir, alias <c>cn.</c> : HT + escompte, moins emballages consignés et port débours
    /// selon les conditions de la vente d'origine.</summary>
    public const string CreditNoteHT = "(CAST(cn.TotalHT AS REAL) + COALESCE(CAST(cn.EscompteHT AS REAL), 0) - (CASE WHEN s.EmballagesConsignes = 1 THEN COALESCE(CAST(cn.EmballagesHT AS REAL), 0) ELSE 0 END) - (CASE WHEN s.ConditionsLivraison = 'Port débours' THEN COALESCE(CAST(cn.FraisTransportHT AS REAL), 0) ELSE 0 END))";

    /// <summary>HT net d'un avoir réparti sur une ligne d'avoir au prorata du TotalHT des lignes.</summary>
    public const string CreditNoteLineShareHT = "(CASE WHEN (SELECT SUM(CAST(y.TotalHT AS REAL)) FROM CreditNoteLines y WHERE y.CreditNoteId = cn.Id) > 0 THEN (CAST(cn.TotalHT AS REAL) + COALESCE(CAST(cn.EscompteHT AS REAL), 0) - (CASE WHEN s.EmballagesConsignes = 1 THEN COALESCE(CAST(cn.EmballagesHT AS REAL), 0) ELSE 0 END) - (CASE WHEN s.ConditionsLivraison = 'Port débours' THEN COALESCE(CAST(cn.FraisTransportHT AS REAL), 0) ELSE 0 END)) * CAST(cnl.TotalHT AS REAL) / (SELECT SUM(CAST(y.TotalHT AS REAL)) FROM CreditNoteLines y WHERE y.CreditNoteId = cn.Id) ELSE CAST(cnl.TotalHT AS REAL) END)";

    /// <summary>Coût d'achat unitaire d'une ligne de vente, alias <c>l.</c> : coût unitaire de la ligne,
    /// sinon coût d'achat unitaire copié sur la ligne, sinon prix d'achat actuel du produit.</summary>
    public const string LineUnitCost =
        "(CASE WHEN CAST(l.CoutUnitaire AS REAL) > 0 THEN CAST(l.CoutUnitaire AS REAL) WHEN CAST(l.CoutAchatUnitaire AS REAL) > 0 THEN CAST(l.CoutAchatUnitaire AS REAL) ELSE COALESCE(CAST(p.PrixAchat AS REAL), 0) END)";

    /// <summary>Coût d'achat d'une ligne de retour revendable : coût gelé sur l'avoir en priorité,
    /// puis coût de la ligne de vente origine, puis prix d'achat actuel du produit en fallback.</summary>
    public const string ReturnUnitCost =
        "(CASE WHEN CAST(cnl.CoutUnitaire AS REAL) > 0 THEN CAST(cnl.CoutUnitaire AS REAL) WHEN CAST(l.CoutUnitaire AS REAL) > 0 THEN CAST(l.CoutUnitaire AS REAL) ELSE COALESCE(CAST(p.PrixAchat AS REAL), 0) END)";

    /// <summary>Stock effectif d'un article, alias <c>p.</c> (Products) : pour les articles sérialisés,
    /// nombre de numéros de série En stock ; sinon Quantity.</summary>
    public const string EffectiveStock =
        "(CASE WHEN p.TracksSerialNumbers = 1 THEN (SELECT COUNT(*) FROM SerialNumbers sn WHERE sn.ProductId = p.Id AND sn.Statut = 'En stock') ELSE p.Quantity END)";

    /// <summary>Stock effectif d'une variante, alias <c>pv.</c> : idem mais via VariantId.</summary>
    public const string VariantStock =
        "(CASE WHEN p.TracksSerialNumbers = 1 THEN (SELECT COUNT(*) FROM SerialNumbers sn WHERE sn.VariantId = pv.Id AND sn.Statut = 'En stock') ELSE pv.Quantity END)";

    /// <summary>Prix HT affiché d'une variante : prix variante propre, sinon prix article, converti
    /// depuis le TTC si le taux existe.</summary>
    public const string VariantPriceHT =
        "(CASE WHEN CAST(p.TauxTva AS REAL) > 0 THEN ROUND(CAST(COALESCE(pv.Price, p.Price) AS REAL) / (1 + CAST(p.TauxTva AS REAL) / 100.0), 2) ELSE CAST(COALESCE(pv.Price, p.Price) AS REAL) END)";

    /// <summary>Prix HT d'un article hors variante, alias <c>p.</c>.</summary>
    public const string ProductPriceHT =
        "(CASE WHEN CAST(p.TauxTva AS REAL) > 0 THEN ROUND(CAST(p.Price AS REAL) / (1 + CAST(p.TauxTva AS REAL) / 100.0), 2) ELSE CAST(p.Price AS REAL) END)";

    /// <summary>Catégorie effective d'un article, alias <c>p.</c> (Products) : valeur brute nulle,
    /// blanche ou strictement composée d'espaces normalisée ('Non classé').</summary>
    public const string Category = "COALESCE(NULLIF(TRIM(p.Categorie), ''), 'Non classé')";

    /// <summary>Libellé d'une ligne : variante à libellé renseigné → "Article — Variante (Réf variante)" ;
    /// sinon "Article (Réf)" ; article absent → 'Non classé'.</summary>
    public const string VariantLabel =
        "COALESCE(CASE WHEN pv.Libelle IS NOT NULL AND pv.Libelle <> '' THEN p.Name || ' — ' || pv.Libelle || ' (' || pv.Reference || ')' ELSE p.Name || ' (' || p.Reference || ')' END, 'Non classé')";

    /// <summary>Compte de trésorerie (caisse, banque, mobile money, comptes 52*/57*).</summary>
    public const string TreasuryAccount = "(a.Type IN ('Caisse', 'Banque', 'MobileMoney') OR a.Numero LIKE '52%' OR a.Numero LIKE '57%')";

    /// <summary>
    /// HT net d'une vente réparti sur la ligne <c>l.</c> au prorata de son HT ; à parts égales
    /// entre les lignes quand leur HT total est nul.
    /// </summary>
    public static readonly string LineShareHT = "(CASE WHEN CAST(s.TotalHT AS REAL) > 0 THEN CAST(s.TotalHT AS REAL) + COALESCE(CAST(s.EscompteHT AS REAL), 0) - (CASE WHEN s.EmballagesConsignes = 1 THEN COALESCE(CAST(s.EmballagesHT AS REAL), 0) ELSE 0 END) - (CASE WHEN s.ConditionsLivraison = 'Port débours' THEN COALESCE(CAST(s.FraisTransportHT AS REAL), 0) ELSE 0 END) ELSE ROUND(CAST(s.Total AS REAL) / 1.18, 2) END) * (CASE WHEN (SELECT SUM(" + LineHT("x") + ") FROM SaleLines x WHERE x.SaleId = s.Id) > 0 THEN " + LineHT("l") + " / (SELECT SUM(" + LineHT("x") + ") FROM SaleLines x WHERE x.SaleId = s.Id) ELSE 1.0 / (SELECT COUNT(*) FROM SaleLines x WHERE x.SaleId = s.Id) END)";

    /// <summary>
    /// Reste dû des ventes validées à une date T : TTC arrondi moins avoirs ≤ T, moins paiements
    /// (montant payé courant si @asOfNow = 1, sinon paiements ≤ T) nets des remboursements ≤ T.
    /// </summary>
    public const string ReceivablesSales = @"
        SELECT s.Id AS SaleId, s.CustomerId AS CustomerId, s.NomClient AS NomClient, s.DateVente AS DateVente, s.Numero AS Numero,
               COALESCE(s.DateEcheance, datetime(s.DateVente, '+30 days')) AS DateEcheance,
               MAX(0,
                   MAX(0, MAX(0, CAST(s.Total AS REAL) + COALESCE(CAST(s.ArrondiCommercial AS REAL), 0)) - COALESCE((SELECT SUM(CAST(cn.TotalTTC AS REAL)) FROM CreditNotes cn WHERE cn.SaleId = s.Id AND cn.Date <= @asOf), 0))
                 - MAX(0, (CASE WHEN @asOfNow = 1 THEN CAST(s.MontantPaye AS REAL)
                                ELSE COALESCE((SELECT SUM(CAST(pm.Montant AS REAL)) FROM Payments pm WHERE pm.SaleId = s.Id AND pm.Date <= @asOf), 0) END)
                        - COALESCE((SELECT SUM(CAST(rf.Montant AS REAL)) FROM Refunds rf JOIN CreditNotes cn ON cn.Id = rf.CreditNoteId
                                    WHERE cn.SaleId = s.Id AND rf.Date <= @asOf), 0))) AS Reste
        FROM Sales s
        WHERE s.Statut IN ('Payée', 'Partiellement payée') AND s.DateVente <= @asOf
          AND (@asOfNow = 0 OR CAST(s.Total AS REAL) + COALESCE(CAST(s.ArrondiCommercial AS REAL), 0) > CAST(s.MontantPaye AS REAL) + 0.005 OR s.Id IN (SELECT cnx.SaleId FROM CreditNotes cnx))";

    /// <summary>
    /// Créances clients à une date T = reste dû des ventes (même requête que <see cref="ReceivablesSales"/>)
    /// + soldes d'ouverture clients validés, quand le Go-Live est validé à cette date, diminués des
    /// paiements rattachés (OpeningBalanceItemId) datés ≤ T. Échéance : DateEcheance, sinon DatePiece.
    /// Paramètres @asOf/@asOfNow.
    /// </summary>
    public const string Receivables = @"
        SELECT s.Id AS SaleId, s.CustomerId AS CustomerId, s.NomClient AS NomClient, s.DateVente AS DateVente, s.Numero AS Numero,
               COALESCE(s.DateEcheance, datetime(s.DateVente, '+30 days')) AS DateEcheance,
               MAX(0,
                   MAX(0, MAX(0, CAST(s.Total AS REAL) + COALESCE(CAST(s.ArrondiCommercial AS REAL), 0)) - COALESCE((SELECT SUM(CAST(cn.TotalTTC AS REAL)) FROM CreditNotes cn WHERE cn.SaleId = s.Id AND cn.Date <= @asOf), 0))
                 - MAX(0, (CASE WHEN @asOfNow = 1 THEN CAST(s.MontantPaye AS REAL)
                                ELSE COALESCE((SELECT SUM(CAST(pm.Montant AS REAL)) FROM Payments pm WHERE pm.SaleId = s.Id AND pm.Date <= @asOf), 0) END)
                        - COALESCE((SELECT SUM(CAST(rf.Montant AS REAL)) FROM Refunds rf JOIN CreditNotes cn ON cn.Id = rf.CreditNoteId
                                    WHERE cn.SaleId = s.Id AND rf.Date <= @asOf), 0))) AS Reste
        FROM Sales s
        WHERE s.Statut IN ('Payée', 'Partiellement payée') AND s.DateVente <= @asOf
          AND (@asOfNow = 0 OR CAST(s.Total AS REAL) + COALESCE(CAST(s.ArrondiCommercial AS REAL), 0) > CAST(s.MontantPaye AS REAL) + 0.005 OR s.Id IN (SELECT cnx.SaleId FROM CreditNotes cnx))
        UNION ALL
        SELECT NULL AS SaleId, ob.TiersId AS CustomerId, NULL AS NomClient, ob.DatePiece AS DateVente,
               CASE WHEN ob.Reference <> '' THEN ob.Reference ELSE 'Solde d''ouverture' END AS Numero,
               COALESCE(ob.DateEcheance, ob.DatePiece) AS DateEcheance,
               MAX(0, CAST(ob.MontantTTC AS REAL)
                      - COALESCE((SELECT SUM(CAST(pm.Montant AS REAL)) FROM Payments pm
                                  WHERE pm.OpeningBalanceItemId = ob.Id AND pm.Date <= @asOf), 0)) AS Reste
        FROM OpeningBalanceItems ob
        WHERE ob.Type = 'Client' AND ob.Statut = 'Valide'
          AND EXISTS (SELECT 1 FROM GoLive g WHERE g.Statut = 'Validee' AND g.DateBascule <= @asOf)";

    /// <summary>Filtre de catégorie, alias <c>p.</c> : égalité exacte avec la catégorie effective,
    /// ou sous-catégorie dont le chemin commence par « @cat &gt; ».
    /// Paramètres : @cat (catégorie depuis le client, non vide garantie par l'appelant).</summary>
    public const string CategoryMatch =
        "(COALESCE(NULLIF(TRIM(p.Categorie), ''), 'Non classé') = @cat OR substr(COALESCE(NULLIF(TRIM(p.Categorie), ''), 'Non classé'), 1, length(@cat) + 3) = @cat || ' > ')";

    public static string LineHT(string l = "l")
    {
        // The parameter is the table alias written into the SQL, for example "x" in the
        // LineShareHT subqueries. It is pasted as is, so it must be a literal alias and never
        // outside input. When TotalHT is missing, HT is taken from TTC at the flat 18 % rate: 1180
        // TTC gives 1000.00.
        return $"(CASE WHEN CAST({l}.TotalHT AS REAL) > 0 THEN CAST({l}.TotalHT AS REAL) ELSE ROUND(CAST({l}.TotalTTC AS REAL) / 1.18, 2) END)";
    }

    /// <summary>Faits ventes granularité ticket : une ligne par vente validée (date de vente) +
    /// une ligne signée par avoir (date de l'avoir ; associé à la vente d'origine pour le client).
    /// Paramètres : @start, @end, @vendor (optionnel).
    /// withCost ajoute la colonne Cout : coût des lignes de vente, et coût des retours revendables
    /// retranché pour les avoirs.</summary>
    public static string SalesFacts(bool withCost, bool vendor, string extraWhere = "")
    {
        // The vendor and extraWhere filters apply to s. in every branch, including credit notes
        // joined to Sales through a LEFT JOIN. A credit note with no matching sale has NULL s.
        // columns, so any such filter drops it. extraWhere is pasted into the SQL as is, so it
        // must start with " AND" and may only use the s., cn., l. and p. aliases that every branch
        // where it lands can see.
        string vw = vendor ? " AND s.VendeurId = @vendor" : string.Empty;
        // The whole cost of a sale is summed here in one correlated subquery, giving one Cout per
        // ticket. A sale with no lines gets 0 through COALESCE.
        string costVente = withCost
            ? ", COALESCE((SELECT SUM(l.Quantite * (CASE WHEN CAST(l.CoutUnitaire AS REAL) > 0 THEN CAST(l.CoutUnitaire AS REAL) WHEN CAST(l.CoutAchatUnitaire AS REAL) > 0 THEN CAST(l.CoutAchatUnitaire AS REAL) ELSE COALESCE(CAST(p.PrixAchat AS REAL), 0) END)) FROM SaleLines l LEFT JOIN Products p ON p.Id = l.ProductId WHERE l.SaleId = s.Id), 0) AS Cout"
            : string.Empty;
        // Only returns marked 'Revendable' give their cost back, so the margin counts the cost of
        // goods that come back into stock. Non-resellable returns keep their cost as a loss. The
        // whole subquery is negated so it offsets the sale cost when the columns are summed.
        string costAvoir = withCost
            ? ", -COALESCE((SELECT SUM(cnl.Quantite * (CASE WHEN CAST(cnl.CoutUnitaire AS REAL) > 0 THEN CAST(cnl.CoutUnitaire AS REAL) WHEN CAST(l.CoutUnitaire AS REAL) > 0 THEN CAST(l.CoutUnitaire AS REAL) ELSE COALESCE(CAST(p.PrixAchat AS REAL), 0) END)) FROM CreditNoteLines cnl LEFT JOIN SaleLines l ON l.Id = cnl.SaleLineId LEFT JOIN Products p ON p.Id = l.ProductId WHERE cnl.CreditNoteId = cn.Id AND cnl.EtatRetour = 'Revendable'), 0) AS Cout"
            : string.Empty;

        // Credit note rows carry the sign themselves: HT, TVA and TTC are negated, and NbVentes
        // and Remises are 0, so a plain SUM over both branches gives the net CA. AvoirsHT and
        // AvoirsTTC stay positive for display. The gross columns (HTBrut, TTCBrut) are 0 on credit
        // notes, so they hold sales only.
        return $@"
            SELECT s.DateVente AS Jour, s.Id AS SaleId, s.CustomerId AS CustomerId, s.VendeurId AS VendeurId,
                   1 AS NbVentes, {SaleHT} AS HT, {SaleTVA} AS TVA, CAST(s.Total AS REAL) AS TTC, CAST(s.Remise AS REAL) AS Remises,
                   {SaleHT} AS HTBrut, CAST(s.Total AS REAL) AS TTCBrut, 0 AS AvoirsHT, 0 AS AvoirsTTC, 0 AS NbAvoirs{costVente}
            FROM Sales s
            WHERE {ValidSale} AND s.DateVente >= @start AND s.DateVente <= @end{vw}{extraWhere}
            UNION ALL
            SELECT cn.Date AS Jour, s.Id, s.CustomerId, s.VendeurId,
                   0, -{CreditNoteHT}, -CAST(cn.TotalTVA AS REAL), -CAST(cn.TotalTTC AS REAL), 0,
                   0, 0, {CreditNoteHT}, CAST(cn.TotalTTC AS REAL), 1{costAvoir}
            FROM CreditNotes cn
            LEFT JOIN Sales s ON s.Id = cn.SaleId
            WHERE cn.Date >= @start AND cn.Date <= @end{vw}{extraWhere}";
    }

    /// <summary>Faits ventes granularité ligne : une ligne par ligne de vente (HT net de la vente réparti)
    /// + une ligne signée par ligne d'avoir (HT net de l'avoir réparti) ; vente ou avoir sans ligne
    /// en clé NULL. QteVendue/QteRetournee pour le taux de retour produit.</summary>
    public static string SalesLineFacts(bool withCost, bool vendor, string extraWhere = "")
    {
        string vw = vendor ? " AND s.VendeurId = @vendor" : string.Empty;
        // The sale-line cost uses LineUnitCost's fallback order written inline: CoutUnitaire, then
        // CoutAchatUnitaire, then the product's current PrixAchat, and 0 when there is no product.
        // Keep it in step with LineUnitCost and with costVente.
        string costL = withCost ? ", l.Quantite * (CASE WHEN CAST(l.CoutUnitaire AS REAL) > 0 THEN CAST(l.CoutUnitaire AS REAL) WHEN CAST(l.CoutAchatUnitaire AS REAL) > 0 THEN CAST(l.CoutAchatUnitaire AS REAL) ELSE COALESCE(CAST(p.PrixAchat AS REAL), 0) END) AS Cout" : string.Empty;
        // Rows with no line have no cost of their own, but they still need the Cout column so the
        // UNION ALL lines up.
        string costLNull = withCost ? ", 0 AS Cout" : string.Empty;
        // This is the per-line version of the credit note cost in SalesFacts. Lines that are not
        // resellable give 0 rather than being left out, so every credit note line still produces a
        // row with its HT share.
        string costRetour = withCost
            ? ", -(CASE WHEN cnl.EtatRetour = 'Revendable' THEN cnl.Quantite * (CASE WHEN CAST(cnl.CoutUnitaire AS REAL) > 0 THEN CAST(cnl.CoutUnitaire AS REAL) WHEN CAST(l.CoutUnitaire AS REAL) > 0 THEN CAST(l.CoutUnitaire AS REAL) ELSE COALESCE(CAST(p.PrixAchat AS REAL), 0) END) ELSE 0 END) AS Cout"
            : string.Empty;

        // The four branches must give the same column list in the same order, including Cout when
        // withCost is set. Sales and credit notes with no lines still get a row with NULL product
        // keys, so the line-level total of HT matches the ticket-level total.
        return $@"
            SELECT s.DateVente AS Jour, l.ProductId AS ProductId, l.VariantId AS VariantId, l.Quantite AS QteVendue, 0 AS QteRetournee, {LineShareHT} AS HT{costL}
            FROM SaleLines l
            JOIN Sales s ON s.Id = l.SaleId
            LEFT JOIN Products p ON p.Id = l.ProductId
            WHERE {ValidSale} AND s.DateVente >= @start AND s.DateVente <= @end{vw}{extraWhere}
            UNION ALL
            SELECT s.DateVente, NULL, NULL, 0, 0, {SaleHT}{costLNull}
            FROM Sales s
            WHERE {ValidSale} AND s.DateVente >= @start AND s.DateVente <= @end{vw}{extraWhere}
              AND NOT EXISTS (SELECT 1 FROM SaleLines x WHERE x.SaleId = s.Id)
            UNION ALL
            SELECT cn.Date, cnl.ProductId, COALESCE(cnl.VariantId, l.VariantId), 0, cnl.Quantite, -{CreditNoteLineShareHT}{costRetour}
            FROM CreditNoteLines cnl
            JOIN CreditNotes cn ON cn.Id = cnl.CreditNoteId
            LEFT JOIN Sales s ON s.Id = cn.SaleId
            LEFT JOIN SaleLines l ON l.Id = cnl.SaleLineId
            LEFT JOIN Products p ON p.Id = l.ProductId
            WHERE cn.Date >= @start AND cn.Date <= @end{vw}{extraWhere}
            UNION ALL
            SELECT cn.Date, NULL, NULL, 0, 0, -{CreditNoteHT}{costLNull}
            FROM CreditNotes cn
            LEFT JOIN Sales s ON s.Id = cn.SaleId
            WHERE cn.Date >= @start AND cn.Date <= @end{vw}{extraWhere}
              AND NOT EXISTS (SELECT 1 FROM CreditNoteLines y WHERE y.CreditNoteId = cn.Id)";
    }

    /// <summary>Params d'arrêté temporel : @asOf = borne et @asOfNow (0/1). Quand T &gt;= aujourd'hui,
    /// l'état courant s'applique (@asOf devient sentinelle haute et @asOfNow = 1).</summary>
    public static System.Collections.Generic.Dictionary<string, object> AsOfParams(System.DateTime asOf, System.DateTime now)
    {
        // When T is today or later, @asOf becomes DateTime.MaxValue and @asOfNow 1, so the
        // receivables queries read MontantPaye instead of summing dated payments, and every credit
        // note and refund counts whatever its date. A past T gives @asOfNow 0 and keeps T as the
        // bound. Only the date part is compared, so any time of day on the current date counts as
        // current.
        bool current = asOf.Date >= now.Date;
        return ReportEngine.Params(("@asOf", current ? System.DateTime.MaxValue : asOf), ("@asOfNow", current ? 1 : 0));
    }
}

/// <summary>KPI agrégés des faits ventes/avoirs (CA HT net, TVA, panier moyen, marge).</summary>
public sealed class SalesKpi
{
    /// <summary>
    /// Only sales rows carry 1 here, so credit notes never lower the ticket count used for the
    /// average basket.
    /// </summary>
    public int NbVentes { get; set; }

    /// <summary>CA facturé avant ristournes et retours : seules les ventes validées y contribuent.</summary>
    public decimal CaHTBrut { get; set; }

    /// <summary>CA commercial net : ventes validées moins avoirs (retours/reprises).</summary>
    public decimal CaHT { get; set; }

    /// <summary>
    /// This is the VAT net of credit notes, since credit note rows carry a negative TVA.
    /// </summary>
    public decimal Tva { get; set; }

    /// <summary>
    /// This is the TTC net of credit notes.
    /// </summary>
    public decimal CaTTC { get; set; }

    /// <summary>
    /// Only sales rows contribute to this; credit note rows put 0 here.
    /// </summary>
    public decimal Remises { get; set; }

    /// <summary>Retours/reprises/corrections négatives sortis du CA net.</summary>
    public decimal AvoirsHT { get; set; }

    /// <summary>
    /// This is kept positive, like AvoirsHT; the sign is applied only in CaTTC.
    /// </summary>
    public decimal AvoirsTTC { get; set; }

    /// <summary>Nombre d'avoirs assignés à la période du rapport (date de l'avoir).</summary>
    public int NbAvoirs { get; set; }

    /// <summary>
    /// This is the purchase cost, net of resellable returns, filled in only when the facts were
    /// built with withCost.
    /// </summary>
    public decimal Cout { get; set; }

    /// <summary>
    /// The margin is taken on the net CA after credit notes, with Cout already net of the cost of
    /// resellable returns. Example: CaHT 1000 and Cout 600 give a Marge of 400.
    /// </summary>
    public decimal Marge => CaHT - Cout;

    /// <summary>
    /// The rate is a percentage of net CA and is 0 when CA is zero or negative, which also avoids a
    /// division by zero. Example: 400 / 1000 × 100 = 40.
    /// </summary>
    public decimal TauxMarge => CaHT > 0 ? Marge / CaHT * 100 : 0;

    /// <summary>
    /// The basket is net CA divided by the number of sales, rounded to 2 decimals. Example: 1000 /
    /// 3 = 333.33. It is 0 when there are no sales.
    /// </summary>
    public decimal PanierMoyen => NbVentes > 0 ? System.Math.Round(CaHT / NbVentes, 2) : 0;

    /// <summary>
    /// A period that has only credit notes still counts as having data.
    /// </summary>
    public bool HasData => NbVentes > 0 || NbAvoirs > 0;
}
