/*
 * Carries the figures of a financial report for one period, plus row types for its top-product and
 * payment lists. FinancialReportData stores each figure once under a French name and adds English
 * aliases whose get and set read and write that same property, so setting TotalRevenue changes
 * ChiffreAffairesHT. Margin, margin rate and average basket are computed on each read from the
 * stored HT amounts, and they return 0 when the denominator is zero. TopProductItem and
 * PaymentMethodSummary pair raw numbers with display strings built through AppConfig.
 */
using System;
using System.Collections.Generic;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.Models
{
    public class FinancialReportData
    {
        // --- ÉTAPE 1 : CHIFFRE D'AFFAIRES (VENTES) ---
        public decimal ChiffreAffairesHT { get; set; }
        /// <summary>
        /// An alias with no storage of its own; writing either name updates the same value.
        /// </summary>
        public decimal TotalRevenue { get => ChiffreAffairesHT; set => ChiffreAffairesHT = value; }
        public decimal TotalTVA { get; set; }
        public decimal ChiffreAffairesTTC { get; set; }

        // --- ÉTAPE 2 : AVOIRS (RETOURS CLIENTS) ---
        public decimal TotalAvoirsHT { get; set; }
        public decimal TotalAvoirsTTC { get; set; }

        // --- ÉTAPE 3 : MARGE BRUTE ---
        public decimal CoutVentesHT { get; set; }
        public decimal TotalCost { get => CoutVentesHT; set => CoutVentesHT = value; }
        /// <summary>
        /// For example, revenue of 200000 and cost of 150000 give a margin of 50000, and TauxMarge
        /// gives 25, a rate on the 0–100 scale rather than a fraction. A loss gives a negative
        /// rate.
        /// </summary>
        public decimal MargeBruteHT => ChiffreAffairesHT - CoutVentesHT;
        public decimal TotalGrossMargin => MargeBruteHT;
        public decimal TauxMarge => ChiffreAffairesHT > 0 ? (MargeBruteHT / ChiffreAffairesHT) * 100 : 0;
        public decimal MarginRate => TauxMarge;

        // --- ÉTAPE 4 : ACHATS ---
        public decimal AchatsRecusHT { get; set; }
        public int CommandesEnCoursCount { get; set; }

        // --- ÉTAPE 5 : TRÉSORERIE ---
        public decimal EncaissementsPeriode { get; set; }
        public decimal CreancesClients { get; set; }
        public int ClientsAvecSoldeCount { get; set; }

        // --- ÉTAPE 6 : STOCKS ---
        public decimal ValeurStockPump { get; set; }
        public decimal TotalStockValuePump { get => ValeurStockPump; set => ValeurStockPump = value; }
        public decimal ValeurStockVente { get; set; }
        public decimal TotalStockValueSell { get => ValeurStockVente; set => ValeurStockVente = value; }
        public int ProduitsEnAlerteCount { get; set; }
        public int ProduitsEnRuptureCount { get; set; }

        // --- ÉTAPE 7 & 8 : DETTES, CHARGES, RÉSULTAT ---
        public decimal DettesFournisseurs { get; set; }
        public decimal DettesEchues { get; set; }
        public decimal DepensesPeriodeHT { get; set; }
        /// <summary>
        /// Unlike MargeBruteHT, this result is stored as given and is not computed here.
        /// </summary>
        public decimal ResultatEstime { get; set; }

        // Infos de Période & Utilisateur
        public string PeriodLabel { get; set; } = string.Empty;
        public DateTime DateDebut { get; set; } = DateTime.Today;
        /// <summary>
        /// DateStart and DateEnd are aliases of DateDebut and DateFin, and both default to today.
        /// </summary>
        public DateTime DateStart { get => DateDebut; set => DateDebut = value; }
        public DateTime DateFin { get; set; } = DateTime.Today;
        public DateTime DateEnd { get => DateFin; set => DateFin = value; }
        /// <summary>
        /// The local time at which the report object was built.
        /// </summary>
        public DateTime DateEdition { get; set; } = DateTime.Now;

        public string Utilisateur { get; set; } = "Administrateur";
        public string RoleUtilisateur { get; set; } = "Administrateur";

        // Statistiques additionnelles
        public int NombreVentes { get; set; }
        public int TotalSalesCount { get => NombreVentes; set => NombreVentes = value; }
        /// <summary>
        /// For example, 100000 over 3 sales gives 33333.33. It returns 0 when there are no sales
        /// instead of dividing by zero.
        /// </summary>
        public decimal PanierMoyenHT => NombreVentes > 0 ? Math.Round(ChiffreAffairesHT / NombreVentes, 2) : 0;
        public decimal AverageBasket => PanierMoyenHT;

        // Listes de données
        public IReadOnlyList<TopProductItem> TopProducts { get; set; } = new List<TopProductItem>();
        /// <summary>
        /// Both lists read as empty, not null, until they are assigned.
        /// </summary>
        public IReadOnlyList<PaymentMethodSummary> PaymentBreakdown { get; set; } = new List<PaymentMethodSummary>();
    }

    public class TopProductItem
    {
        public int Rank { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Reference { get; set; } = string.Empty;
        public int ProductId { get; set; }
        /// <summary>Chemin IMAGE ARTICLE stocké en base (Product.ImagePath).</summary>
        public string? ImagePath { get; set; }
        /// <summary>Vrai si le produit a une image résolvable sur le poste courant.</summary>
        public bool HasImage => ProductImageService.Exists(ImagePath);
        public decimal QuantitySold { get; set; }
        public decimal TotalRevenue { get; set; }
        public decimal TotalCost { get; set; }
        public decimal TotalMargin => TotalRevenue - TotalCost;
        /// <summary>
        /// Computed from this product's own revenue and cost; it returns 0 when there is no
        /// revenue.
        /// </summary>
        public decimal MarginRate => TotalRevenue > 0 ? (TotalMargin / TotalRevenue) * 100 : 0;

        // Propriétés de formatage
        public string ArticleIcon => string.IsNullOrWhiteSpace(Name) || Name.Length < 2 ? "PR" : Name.Substring(0, 2).ToUpperInvariant();
        public string FormattedRevenue => AppConfig.FormatAmount(TotalRevenue);
        public string FormattedMargin => AppConfig.FormatAmount(TotalMargin);
        /// <summary>
        /// Shows one decimal, for example "25.0 %", and shows a dash when there is no revenue so
        /// that a zero rate is not displayed.
        /// </summary>
        public string FormattedMarginRate => TotalRevenue > 0 ? $"{MarginRate:F1} %" : "—";
    }

    public class PaymentMethodSummary
    {
        public string Method { get; set; } = string.Empty; // Espèces, Mobile Money, Carte Bancaire...
        public int Count { get; set; }
        public decimal TotalAmount { get; set; }
        /// <summary>
        /// Percentage is not computed here and is printed with "%" without being multiplied, so it
        /// must already be on the 0–100 scale.
        /// </summary>
        public decimal Percentage { get; set; }
        public string ColorHex { get; set; } = "#10B981";

        public string FormattedAmount => AppConfig.FormatAmount(TotalAmount);
        public string FormattedPercentage => $"{Percentage:F1} %";
    }
}
