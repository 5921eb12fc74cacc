/*
 * Holds the result and input types that the accounting screens bind to: dashboard KPIs, manual
 * journal lines, ledger and trial balance rows, income statement and balance sheet lines, VAT
 * period summaries, the closing pre-check and the closing inventory. Callers fill the stored
 * properties. The expression-bodied properties then derive balances, sides, ratios, variations and
 * display strings, and they are recomputed on every read. None of these types share state or
 * require calls in a set order, but several computed values depend on the caller filling the
 * related stored totals or list entries consistently.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Services;

/// <summary>
/// Period figures for the dashboard. ResultatPeriode is derived on each read, so ProduitsHT 500000
/// with ChargesHT 320000 gives 180000, and it turns negative when charges are higher.
/// </summary>
public class AccountingKpiResult
{
    public decimal ProduitsHT { get; set; }

    public decimal ChargesHT { get; set; }

    // ✅ Résultat calculé automatiquement
    public decimal ResultatPeriode => ProduitsHT - ChargesHT;

    public decimal SoldeTresorerie { get; set; }

    // ✅ Les nouvelles propriétés de variation
    public decimal? VariationProduitsPercent { get; set; }
    public decimal? VariationChargesPercent { get; set; }
    public decimal? VariationResultatPercent { get; set; }

    /// <summary>
    /// True as soon as any one of the three variations holds a value. A variation of 0 still counts
    /// as data, and only null means no comparison was set.
    /// </summary>
    public bool HasPreviousPeriodData =>
        VariationProduitsPercent.HasValue ||
        VariationChargesPercent.HasValue ||
        VariationResultatPercent.HasValue;

    // ✅ Alias conservés pour ne pas casser AccueilViewModel
    public decimal? VariationProduits => VariationProduitsPercent;
    public decimal? VariationCharges => VariationChargesPercent;
    public decimal? VariationResultat => VariationResultatPercent;

    // Indicateurs de gestion (AccountingService.GetAccountingKpiAsync)
    public IncomeStatementResult? IncomeStatement { get; set; }
    public decimal CashInflow { get; set; }
    public decimal ClientPaymentReceipts { get; set; }
    public decimal CashOutflow { get; set; }
    public decimal NetCashFlow { get; set; }
    public decimal NetAssetValue { get; set; }
    public decimal VariationOfNav { get; set; }
    public decimal TotalDepreciation { get; set; }
    /// <summary>
    /// Starts as an empty dictionary, so readers get no entries rather than null when nothing was
    /// added. Each key maps to a numeric value plus two strings. Assigning through the indexer
    /// overwrites a duplicate key, while Add throws on one.
    /// </summary>
    public Dictionary<string, (decimal Value, string Status, string Interpretation)> Kpis { get; set; } = new();
}

/// <summary>
/// One line of a manual journal entry. Debit and Credit both default to zero and nothing in this
/// type limits which side is filled. The three tiers fields are nullable and independent of each
/// other.
/// </summary>
public class ManualJournalLineInput
{
    public int AccountId { get; set; }
    public string Libelle { get; set; } = string.Empty;

    public string? TiersType { get; set; }
    public int? TiersId { get; set; }
    public string? TiersNom { get; set; }

    public decimal Debit { get; set; }
    public decimal Credit { get; set; }
}

// ════════════════════════════════════════════════════════════
// GRAPHIQUE PRODUITS / CHARGES — Évolution mensuelle
// Points de données pour le mini-sparkline dans la section Performance
// ════════════════════════════════════════════════════════════
public class MonthlyAccountingPoint
{
    public int Mois { get; set; }                       // 1–12
    public string MoisNom { get; set; } = string.Empty;  // "Janv", "Févr", "Mars"...
    public decimal Produits { get; set; }                // Somme crédits compte 7
    public decimal Charges { get; set; }                 // Somme débits compte 6
}

// ════════════════════════════════════════════════════════════
// RÉPARTITION DES CHARGES PAR GROUPE SYSCOHADA
// Utilisé pour le bar chart horizontal dans AccueilView
// ════════════════════════════════════════════════════════════
public class ExpenseGroupDistribution
{
    public string GroupCode { get; set; } = string.Empty;  // "64", "63", "66", "61"…
    public string Libelle { get; set; } = string.Empty;     // "Frais de personnel"
    public decimal Montant { get; set; }                    // Total TTC des comptes de ce groupe
    public double Pourcentage { get; set; }                 // % par rapport au total (0–100)
    /// <summary>
    /// Used when the caller sets no group colour.
    /// </summary>
    public string Color { get; set; } = "#0066FF";          // Couleur hex du groupe
}

/// <summary>
/// The Type string drives every display property below. Only the exact, case-sensitive values
/// "Caisse", "Banque" and "MobileMoney" are recognised, so "banque", an empty string or the default
/// "Autre" all take the fallback branches.
/// </summary>
public class TreasuryAccountItem
{
    public int Id { get; set; }
    public string Numero { get; set; } = string.Empty;
    public string Libelle { get; set; } = string.Empty;
    public string? NumeroCompteExterne { get; set; }
    public string Type { get; set; } = "Autre";
    public decimal Solde { get; set; }

    // ✅ Propriété calculée pour l'affichage formaté
    public string FormattedSolde => $"{Solde:N0} {AppConfig.Currency}";
    /// <summary>
    /// Only "MobileMoney" gets a label different from its key, and any unrecognised type displays
    /// as "Autre".
    /// </summary>
    public string TypeDisplay => Type switch
    {
        "Caisse" => "Caisse",
        "Banque" => "Banque",
        "MobileMoney" => "Mobile Money",
        _ => "Autre"
    };
    // Propriétés booléennes pour le DataTemplate
    public bool IsBank => Type == "Banque";
    public bool IsMobileMoney => Type == "MobileMoney";
    public bool IsCash => Type == "Caisse";
    /// <summary>
    /// Defined as the complement of the other three flags, so exactly one of the four is true for
    /// any Type value.
    /// </summary>
    public bool IsOther => !IsBank && !IsMobileMoney && !IsCash;

    // Clé d'icône pour le conteneur icône de la carte
    public string IconData => Type switch
    {
        "Caisse" => "IconCash",
        "Banque" => "IconBank",
        "MobileMoney" => "IconPhone",
        _ => "IconWallet"
    };

    // Couleur de fond du conteneur icône (pattern identique à ProductListItem)
    public string IconBg => Type switch
    {
        "Caisse" => "#FEF3C7",
        "Banque" => "#DBEAFE",
        "MobileMoney" => "#DCFCE7",
        _ => "#F1F5F9"
    };

    // Couleur du stroke de l'icône SVG
    public string IconFg => Type switch
    {
        "Caisse" => "#B45309",
        "Banque" => "#1D4ED8",
        "MobileMoney" => "#15803D",
        _ => "#475569"
    };
}

/// <summary>
/// SoldeProgressif is stored rather than derived from Debit and Credit, so the caller must fill it
/// in row order for the running balance to read correctly.
/// </summary>
public class GeneralLedgerRow
{
    public DateTime Date { get; set; }

    // ✅ Nouveaux champs séparés
    public string Numero { get; set; } = string.Empty;
    public string Piece { get; set; } = string.Empty;
    public string JournalCode { get; set; } = string.Empty;

    public string Libelle { get; set; } = string.Empty;
    /// <summary>[M1] Libellé du tiers client/fournisseur (NomAffiche) si l'écriture en concerne un, null sinon.</summary>
    public string? TiersDisplay { get; set; }
    public decimal Debit { get; set; }
    public decimal Credit { get; set; }
    public decimal SoldeProgressif { get; set; }

    // Propriétés calculées pour l'affichage
    public string FormattedDebit => Debit > 0 ? $"{Debit:N0}" : "—";
    public string FormattedCredit => Credit > 0 ? $"{Credit:N0}" : "—";
    public string FormattedSoldeProgressif => $"{SoldeProgressif:N0}";
}

/// <summary>
/// One account's block in the general ledger. The totals and SoldeFinal are stored values that the
/// caller fills alongside Rows, and no property recomputes them from the rows.
/// </summary>
public class GeneralLedgerAccountSection
{
    public string AccountNumero { get; set; } = string.Empty;
    public string AccountLibelle { get; set; } = string.Empty;
    public decimal ReportInitial { get; set; }
    public List<GeneralLedgerRow> Rows { get; set; } = new();
    public decimal TotalDebit { get; set; }
    public decimal TotalCredit { get; set; }
    public decimal SoldeFinal { get; set; }
    /// <summary>The account's normal side ("Debit" or "Credit"), in which SoldeFinal is signed.</summary>
    public string SensNormal { get; set; } = "Debit";

    /// <summary>
    /// SoldeFinal is positive on the account's normal side, so a zero or positive balance takes
    /// that side's label. The formatted final balance shows the absolute value, and the direction
    /// appears only in the label in parentheses.
    /// </summary>
    public string SensSoldeFinal => (SoldeFinal >= 0) == (SensNormal == "Debit") ? "Débiteur" : "Créditeur";
    public string FormattedTotalDebit => $"{TotalDebit:N0} {AppConfig.Currency}";
    public string FormattedTotalCredit => $"{TotalCredit:N0} {AppConfig.Currency}";
    /// <summary>
    /// Continuing the debit-normal example, -5000 displays as "5,000" with the currency and
    /// "(Créditeur)". The minus sign is dropped and only the label carries the side.
    /// </summary>
    public string FormattedSoldeFinal => $"{Math.Abs(SoldeFinal):N0} {AppConfig.Currency} ({SensSoldeFinal})";
    public string HeaderDisplay => AccountNumero + " — " + AccountLibelle;
    public string FormattedReportInitial => $"{ReportInitial:N0} {AppConfig.Currency}";
}

/// <summary>
/// One account line of the trial balance. The two balances below are derived from the movement
/// totals, so only the totals need setting.
/// </summary>
public class TrialBalanceRow
{
    public string Numero { get; set; } = string.Empty;
    public string Libelle { get; set; } = string.Empty;
    public int Classe { get; set; }
    public decimal TotalDebit { get; set; }
    public decimal TotalCredit { get; set; }

    /// <summary>
    /// At most one of the two balances is non-zero, and equal totals make both zero. For example,
    /// TotalDebit 800 and TotalCredit 300 give SoldeDebiteur 500 and SoldeCrediteur 0.
    /// </summary>
    public decimal SoldeDebiteur => TotalDebit > TotalCredit ? TotalDebit - TotalCredit : 0;
    public decimal SoldeCrediteur => TotalCredit > TotalDebit ? TotalCredit - TotalDebit : 0;

    public string FormattedDebit => TotalDebit > 0 ? $"{TotalDebit:N0}" : "—";
    public string FormattedCredit => TotalCredit > 0 ? $"{TotalCredit:N0}" : "—";
    public string FormattedSoldeDebiteur => SoldeDebiteur > 0 ? $"{SoldeDebiteur:N0}" : "—";
    public string FormattedSoldeCrediteur => SoldeCrediteur > 0 ? $"{SoldeCrediteur:N0}" : "—";
}

public class TrialBalanceResult
{
    public List<TrialBalanceRow> Rows { get; set; } = new();
    /// <summary>
    /// Returns the same list instance as Rows, so a change through either name is seen through
    /// both.
    /// </summary>
    public List<TrialBalanceRow> Lines => Rows; // Alias pour compatibilité XAML

    public decimal TotalMouvementsDebit { get; set; }
    public decimal TotalMouvementsCredit { get; set; }
    public decimal TotalSoldesDebiteurs { get; set; }
    public decimal TotalSoldesCrediteurs { get; set; }

    /// <summary>
    /// The four totals are stored by the caller and compared with exact decimal equality. A
    /// difference of 0.01 in either pair makes the balance read as unbalanced.
    /// </summary>
    public bool IsEquilibree =>
        TotalMouvementsDebit == TotalMouvementsCredit &&
        TotalSoldesDebiteurs == TotalSoldesCrediteurs;
}

public class IncomeStatementAccountDetail
{
    public string Numero { get; set; } = string.Empty;
    public string Libelle { get; set; } = string.Empty;
    public decimal Montant { get; set; }
    public decimal? MontantPrecedent { get; set; }

    /// <summary>
    /// Passes the signed amount straight to the formatter, unlike the line items, which add their
    /// own "- " prefix.
    /// </summary>
    public string FormattedMontant => AppConfig.FormatAmount(Montant);
    public string FormattedMontantPrecedent => MontantPrecedent != null ? AppConfig.FormatAmount((decimal)MontantPrecedent) : "—";
}

public class IncomeStatementItem
{
    public string Code { get; set; } = string.Empty;
    public string Libelle { get; set; } = string.Empty;
    public string Comptes { get; set; } = string.Empty; // Z1: Comptes source SYSCOHADA (ex: "701–707")
    public decimal Montant { get; set; }
    public decimal? MontantPrecedent { get; set; }
    public decimal? PartCA { get; set; }

    // Z3: Badge Excel — couleurs de fond/texte et statut sous-total/résultat final
    public string BadgeBg { get; set; } = "#F8FAFC";
    public string BadgeFg { get; set; } = "#0F172A";
    public bool IsSubtotal { get; set; } = false;
    public bool IsMainResult { get; set; } = false;
    public bool IsNormalLine => !IsSubtotal && !IsMainResult;

    /// <summary>
    /// Writes the sign prefix and then formats the absolute value, so -1500 shows as "- " followed
    /// by the formatted 1500. Zero gets no prefix.
    /// </summary>
    public string FormattedMontant => (Montant < 0 ? "- " : "") + AppConfig.FormatAmount(Math.Abs(Montant));
    public string FormattedMontantPrecedent => MontantPrecedent != null ? ((MontantPrecedent < 0 ? "- " : "") + AppConfig.FormatAmount(Math.Abs((decimal)MontantPrecedent))) : "—";
    /// <summary>
    /// F1 keeps one decimal, so 12.345 shows as "12.3 %" with the current culture's decimal
    /// separator.
    /// </summary>
    public string FormattedPartCA => PartCA != null ? $"{PartCA:F1} %" : "—";

    /// <summary>
    /// Null when there is no previous amount. Montant 1200 against a previous 1500 gives -300,
    /// shown as "- " followed by the formatted 300. A zero variation is shown with "+ ".
    /// </summary>
    public decimal? Variation => MontantPrecedent != null ? Montant - (decimal)MontantPrecedent : null;
    public string FormattedVariation => Variation != null ? ((Variation >= 0 ? "+ " : "- ") + AppConfig.FormatAmount(Math.Abs((decimal)Variation))) : "—";
    public bool IsEstimatedStock { get; set; } = false;

    // Détail des comptes pour les lignes agrégées (mode Synthétique)
    public List<IncomeStatementAccountDetail> DetailComptes { get; set; } = new();
    public bool HasDetailComptes => DetailComptes.Count > 0;
}

/// <summary>
/// Carries two independent sets of figures: the SYSCOHADA intermediate balances and the simplified
/// management figures further down. All amounts are stored by the caller, and only the two rates
/// and EstBenefice are computed here.
/// </summary>
public class IncomeStatementResult
{
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }

    public decimal VentesMarchandises { get; set; }
    public decimal AchatsMarchandises { get; set; }
    public decimal VariationStocks { get; set; }

    public decimal MargeCommerciale { get; set; }
    /// <summary>
    /// Returns 0 when sales are zero or negative, which avoids a division by zero. MargeCommerciale
    /// 300000 on VentesMarchandises 1200000 gives 25.
    /// </summary>
    public decimal TauxMargeCommerciale => VentesMarchandises > 0 ? (MargeCommerciale / VentesMarchandises) * 100m : 0;

    public decimal ServicesExterieursEtAutresAchats { get; set; }
    public decimal ValeurAjoutee { get; set; }
    /// <summary>
    /// Also divides by merchandise sales, not by the total of all products, with the same guard for
    /// zero.
    /// </summary>
    public decimal TauxValeurAjoutee => VentesMarchandises > 0 ? (ValeurAjoutee / VentesMarchandises) * 100m : 0;

    public decimal ChargesPersonnel { get; set; }
    public decimal ExcedentBrutExploitation { get; set; }

    public decimal ImpotsEtTaxes { get; set; }
    public decimal AutresChargesExploitation { get; set; }
    public decimal AutresProduitsExploitation { get; set; }
    public decimal DotationsAmortissements { get; set; }
    public decimal ReprisesAmortissements { get; set; }
    public decimal ResultatExploitation { get; set; }

    public decimal ProduitsFinanciers { get; set; }
    public decimal ChargesFinancieres { get; set; }
    public decimal ResultatFinancier { get; set; }
    public decimal ResultatActivitesOrdinaires { get; set; }

    public decimal ProduitsHAO { get; set; }
    public decimal ChargesHAO { get; set; }
    public decimal ResultatHAO { get; set; }

    public decimal ImpotSurBenefice { get; set; }
    public decimal ResultatNet { get; set; }
    /// <summary>
    /// A zero result counts as a profit.
    /// </summary>
    public bool EstBenefice => ResultatNet >= 0;

    public string FormattedVentes => AppConfig.FormatAmount(VentesMarchandises);
    public string FormattedMarge => AppConfig.FormatAmount(MargeCommerciale);
    public string FormattedVA => AppConfig.FormatAmount(ValeurAjoutee);
    /// <summary>
    /// Always prefixed, so a zero result shows as "+ " followed by the formatted 0.
    /// </summary>
    public string FormattedResultatNet => (ResultatNet < 0 ? "- " : "+ ") + AppConfig.FormatAmount(Math.Abs(ResultatNet));

    public bool HasComparative { get; set; } = false;
    public string ComparativeLabel { get; set; } = "Exercice N-1";

    public bool IsStockEstimated { get; set; } = false;
    public decimal StockEstimeValeur { get; set; } = 0;

    public List<IncomeStatementItem> Items { get; set; } = new();

    // Compte de résultat simplifié de gestion (AccountingService.GetIncomeStatementAsync(db, début, fin))
    public decimal Sales { get; set; }
    public decimal CostOfGoodsSold { get; set; }
    public decimal GrossProfit { get; set; }
    public Dictionary<string, decimal> ExpensesByCategory { get; set; } = new();
    public decimal TotalExpenses { get; set; }
    public decimal Depreciation { get; set; }
    public decimal OperatingResult { get; set; }
    public decimal NetResult { get; set; }
}

/// <summary>
/// A balance sheet row in one of three roles: category header, total, or a normal line when neither
/// flag is set. IsEstimated only mirrors IsEstimatedStock.
/// </summary>
public class BalanceSheetLine
{
    public string Code { get; set; } = string.Empty;
    public string Rubrique { get; set; } = string.Empty;
    public decimal MontantNet { get; set; }
    public decimal? MontantNetPrecedent { get; set; }
    public string ComptesInclus { get; set; } = string.Empty;
    public bool IsTotal { get; set; }
    public bool IsCategoryHeader { get; set; }
    public bool IsEstimatedStock { get; set; }

    public bool IsEstimated => IsEstimatedStock;
    public bool IsNormalLine => !IsCategoryHeader && !IsTotal;
    public string FormattedNet => AppConfig.FormatAmount(MontantNet);
    public string FormattedNetPrecedent => MontantNetPrecedent != null ? AppConfig.FormatAmount((decimal)MontantNetPrecedent) : "—";
}

public class BalanceSheetResult
{
    public DateTime AsOfDate { get; set; }

    public decimal TotalActifImmobilise { get; set; }
    public decimal TotalActifCirculant { get; set; }
    public decimal TotalTresorerieActif { get; set; }
    public decimal TotalActif { get; set; }

    public decimal TotalCapitauxPropres { get; set; }
    public decimal TotalPassifCirculant { get; set; }
    public decimal TotalTresoreriePassif { get; set; }
    public decimal TotalPassif { get; set; }
    public decimal ResultatNetExercice { get; set; }

    /// <summary>
    /// Exact comparison of the stored totals. Ecart is an absolute value, so it does not say which
    /// side is larger: Actif 1000500 against Passif 1000000 gives Ecart 500 and EstEquilibre false.
    /// </summary>
    public bool EstEquilibre => Math.Abs(TotalActif - TotalPassif) == 0m;
    public decimal Ecart => Math.Abs(TotalActif - TotalPassif);

    public bool HasComparative { get; set; } = false;
    public decimal? TotalActifPrecedent { get; set; }
    public decimal? TotalPassifPrecedent { get; set; }
    public string ComparativeLabel { get; set; } = "Exercice N-1";

    public bool IsStockEstimated { get; set; } = false;
    public decimal StockEstimeValeur { get; set; } = 0;

    public string FormattedTotalActif => AppConfig.FormatAmount(TotalActif);
    public string FormattedTotalPassif => AppConfig.FormatAmount(TotalPassif);
    public string FormattedTotalActifPrecedent => TotalActifPrecedent != null ? AppConfig.FormatAmount((decimal)TotalActifPrecedent) : "—";
    public string FormattedTotalPassifPrecedent => TotalPassifPrecedent != null ? AppConfig.FormatAmount((decimal)TotalPassifPrecedent) : "—";
    public string FormattedResultatNet => (ResultatNetExercice < 0 ? "- " : "+ ") + AppConfig.FormatAmount(Math.Abs(ResultatNetExercice));

    public List<BalanceSheetLine> ActifLines { get; set; } = new();
    public List<BalanceSheetLine> PassifLines { get; set; } = new();
}

/// <summary>
/// Holds two shapes of data: Nature with BaseHT and TvaMontant for a single nature, and the sales
/// and purchase pairs per rate. The integrity totals in VatPeriodSummary read only the
/// VentesTvaCollectee and AchatsTvaRecuperable fields.
/// </summary>
public class VatRateSummaryRow
{
    public decimal Taux { get; set; }
    public string Nature { get; set; } = "Ventes"; // "Ventes" or "Achats"
    public decimal BaseHT { get; set; }
    public decimal TvaMontant { get; set; }

    public decimal VentesBaseHT { get; set; }
    public decimal VentesTvaCollectee { get; set; }
    public decimal AchatsBaseHT { get; set; }
    public decimal AchatsTvaRecuperable { get; set; }

    /// <summary>
    /// G29 drops trailing zeros, so a stored 18.00 shows as "18 %" and 5.5 as "5.5 %".
    /// </summary>
    public string FormattedTaux => $"{Taux:G29} %";
    public string FormattedBaseHT => $"{BaseHT:N0} FCFA";
    public string FormattedTva => $"{TvaMontant:N0} FCFA";

    public string FormattedVentesBaseHT => $"{VentesBaseHT:N0} FCFA";
    public string FormattedVentesTvaCollectee => $"{VentesTvaCollectee:N0} FCFA";
    public string FormattedAchatsBaseHT => $"{AchatsBaseHT:N0} FCFA";
    public string FormattedAchatsTvaRecuperable => $"{AchatsTvaRecuperable:N0} FCFA";
}

/// <summary>
/// IsCollectee needs the exact accented string "Collectée", and every other Type value reads as
/// false.
/// </summary>
public class VatEntryDetailRow
{
    public int EntryId { get; set; }
    public DateTime Date { get; set; }
    public string Piece { get; set; } = string.Empty;
    public string Libelle { get; set; } = string.Empty;
    public string Tiers { get; set; } = string.Empty;
    public string Type { get; set; } = "Collectée";
    public decimal BaseHT { get; set; }
    public decimal TvaMontant { get; set; }
    public bool IsCollectee => Type == "Collectée";

    // ✅ AJOUT : Traçabilité complète TVA
    public string? SourceType { get; set; }  // Type source (Sale, Purchase, SaleReturn, PurchaseReturn)
    public int? SourceId { get; set; }        // ID source pour navigation contextuelle

    // ✅ AJOUT : Affichage formaté des montants
    public string FormattedDate => Date.ToString("dd/MM/yyyy");
    public string FormattedBaseHT => $"{BaseHT:N0} FCFA";
    public string FormattedTva => $"{TvaMontant:N0} FCFA";
}

public class VatLiquidationOrPaymentRow
{
    public DateTime Date { get; set; }
    public string Numero { get; set; } = string.Empty;
    public string Libelle { get; set; } = string.Empty;
    public decimal Montant { get; set; }
    public string FormattedDate => Date.ToString("dd/MM/yyyy");
    public string FormattedMontant => $"{Montant:N0} FCFA";
}

/// <summary>
/// VAT summary for one period. Collected VAT, recoverable VAT and the carried credit are stored,
/// and the net figure, the amount due or the credit, the headings and the integrity checks are all
/// derived from them on each read.
/// </summary>
public class VatPeriodSummary
{
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }

    public decimal TvaCollectee { get; set; }
    public decimal TvaRecuperable { get; set; }
    public decimal CreditTvaReporte { get; set; }

    /// <summary>
    /// Collected 900000, recoverable 600000 and carried credit 100000 give 200000 due, with
    /// TvaAPayer 200000 and CreditTvaAReporter 0. With 950000 recoverable the net is -150000, so
    /// TvaAPayer is 0, the credit is 150000 and the heading switches. A net of exactly zero counts
    /// as due, with 0 to pay.
    /// </summary>
    public decimal NetTva => TvaCollectee - TvaRecuperable - CreditTvaReporte;
    public bool HasTvaDue => NetTva >= 0;
    public bool IsTvaDue => HasTvaDue; // Alias utilisé par la vue
    public decimal TvaAPayer => Math.Max(0, NetTva);
    public decimal CreditTvaAReporter => Math.Max(0, -NetTva);
    public decimal CreditReporte => CreditTvaReporte;    // Alias
    public decimal CreditAReporter => CreditTvaAReporter; // Alias
    public bool IsCreditReport => !HasTvaDue;

    public string FormattedTvaCollectee => $"{TvaCollectee:N0} FCFA";
    public string FormattedTvaRecuperable => $"{TvaRecuperable:N0} FCFA";
    public string FormattedCreditTvaReporte => $"{CreditTvaReporte:N0} FCFA";
    public string FormattedCreditReporte => FormattedCreditTvaReporte; // Alias
    public string FormattedTvaAPayer => $"{TvaAPayer:N0} FCFA";
    public string FormattedCreditAReporter => $"{CreditTvaAReporter:N0} FCFA";
    public string ResultatTitre => HasTvaDue ? "TVA NETTE À PAYER" : "CRÉDIT DE TVA À REPORTER";
    public string FormattedSoldeTva => HasTvaDue ? FormattedTvaAPayer : FormattedCreditAReporter;

    // Propriétés d'intégrité TVA
    public decimal TotalTvaCollecteeParTaux => RatesSummary.Sum(r => r.VentesTvaCollectee);
    public decimal TotalTvaRecuperableParTaux => RatesSummary.Sum(r => r.AchatsTvaRecuperable);

    public decimal EcartCollectee => Math.Abs(TotalTvaCollecteeParTaux - TvaCollectee);
    public decimal EcartRecuperable => Math.Abs(TotalTvaRecuperableParTaux - TvaRecuperable);

    /// <summary>
    /// Requires exact equality between the per-rate sums and the stored totals, so a gap of 0.01 on
    /// either side flags a mismatch.
    /// </summary>
    public bool IsRatesConforme => EcartCollectee == 0m && EcartRecuperable == 0m;
    public bool HasRateMismatch => !IsRatesConforme;

    public string FormattedEcartVentes => $"{EcartCollectee:N0} FCFA";
    public string FormattedEcartAchats => $"{EcartRecuperable:N0} FCFA";

    public string EcartMessage => IsRatesConforme
        ? string.Empty
        : $"Écart détecté : Ventes ({EcartCollectee:N0} FCFA), Achats ({EcartRecuperable:N0} FCFA)";

    public List<VatRateSummaryRow> RatesSummary { get; set; } = new();
    public List<VatEntryDetailRow> Details { get; set; } = new();
    public List<VatLiquidationOrPaymentRow> LiquidationsAndPayments { get; set; } = new();

    // Alias pour compatibilité view
    public List<VatEntryDetailRow> DetailEntries => Details;

    // État de liquidation
    public bool HasLiquidationForMonth { get; set; }
    public bool IsAlreadyLiquidated => HasLiquidationForMonth;
    /// <summary>La JournalEntry de liquidation existante pour ce mois (null si non liquidée).</summary>
    public JournalEntry? LiquidationEntry { get; set; }

    // ✅ AJOUT v1.4.6 — Liquidation obsolète :
    //    Trésorerie/Passif calculent toujours le net TVA depuis les écritures brutes (journal),
    //    même après une liquidation. Si les totaux bruts ont changé depuis la liquidation d'un
    //    mois déjà clôturé, le passif 4441 correspondant est figé à l'ancienne valeur — les deux
    //    pages affichent alors des chiffres incohérents. HasLiquidationForMonth=true +
    //    IsLiquidationObsolete=true signifie qu'une liquidation existe mais ne reflète plus
    //    les montants actuels : il faut annuler (déclaration rectificative) et re-liquider.
    public bool IsLiquidationObsolete { get; set; }
    /// <summary>
    /// Stored by the caller. Only the message below reads it, formatted to whole units.
    /// </summary>
    public decimal ObsoleteEcart { get; set; }
    public decimal LiquidationObsoleteEcart => ObsoleteEcart;
    public string ObsoleteMessage => IsLiquidationObsolete
        ? $"La liquidation de ce mois est obsolète (écart de {ObsoleteEcart:N0} FCFA)"
        : string.Empty;

    // Solde compte 4441
    public decimal SoldeCompte4441 { get; set; }
    public string FormattedSolde4441 => $"{SoldeCompte4441:N0} FCFA";
}

// =====================================================================
// P-CLOT — Résultat de la liste de pré-check avant clôture annuelle
// Collecté par PurchaseService.GetClosingPreCheckAsync et consommé par
// AccueilViewModel.ExecuterClotureExercice avant tout calcul du résultat.
// =====================================================================
public class ClosingPreCheckItem
{
    public bool IsOk { get; set; }
    public string Titre { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Details { get; set; } = string.Empty;  // vide si rien d'autre à afficher
}

/// <summary>
/// Outcome of the checks run before the yearly closing. The counts and MissingVatMonths are stored
/// separately, so MissingVatLiquidationsCount need not equal the number of months listed.
/// </summary>
public class ClosingPreCheckResult
{
    public int ReclassifyCount { get; set; }
    public int DraftSalesCount { get; set; }
    public int MissingVatLiquidationsCount { get; set; }
    public List<(int Year, int Month)> MissingVatMonths { get; set; } = new();
    public List<ClosingPreCheckItem> Items { get; set; } = new();
    public List<string> Warnings { get; set; } = new();

    public bool HasBlockingErrors => !CanClose;

    // True only if the structural check is ok.
    // Warnings (e.g. missing VAT liquidations) do NOT block the closing.
    public bool CanClose => Items.Count > 0 && Items[0].IsOk;
}

// =====================================================================
// Saisie serveur de l'inventaire de clôture
// =====================================================================
// DTO remplaçant le jaune en dur de la grille d'inventaire. A exactement les
// trois colonnes CsvService.WriteInventory + 1bis (P-8) :
// Reference_Interne, Nom, Quantite_Physique.
// Pas de colonne Prix_Achat: on recopie le PAMP courant serveur (sinon P-9).
public class ClosingInventoryProductItem
{
    /// <summary>
    /// One product row of the closing inventory. The value is derived from the quantity and the
    /// stored weighted average cost, and the display strings are derived from those.
    /// </summary>
    public int ProductId { get; set; }
    public string Reference { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Unite { get; set; } = "U";
    public decimal Quantity { get; set; }

    public decimal PrixAchatPUMP { get; set; }
    public decimal PrixAchat => PrixAchatPUMP; // Alias rétrocompat
    /// <summary>
    /// Rounded to two decimals, with midpoints rounded away from zero. Quantity 3 at 1234.565 gives
    /// 3703.695, which becomes 3703.70. FormattedTotal then rounds again to whole units.
    /// </summary>
    public decimal ValeurTotale => Math.Round(Quantity * PrixAchatPUMP, 2, MidpointRounding.AwayFromZero);

    public int? VariantId { get; set; }

    // FormattedX — calculés serveur pour que l'UI n'ait plus besoin de formater
    public string FormattedQuantity => Qty.Format(Quantity);
    public string FormattedPUMP => $"{PrixAchatPUMP:N0} FCFA";
    public string FormattedTotal => $"{ValeurTotale:N0} FCFA";

    public bool Archive { get; set; }
    public bool PumpEstime { get; set; }
}
