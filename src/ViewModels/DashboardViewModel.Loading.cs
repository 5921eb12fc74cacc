/*
 * Rebuilds the dashboard figures for the selected period. LoadDashboardAsync gets the active and
 * comparison date ranges from CalculatePeriodRanges. It reuses a cached snapshot keyed on user,
 * role and those ranges when the data version allows; otherwise it builds one on a worker thread.
 * It then copies the snapshot onto the bound properties and collections. ComputeVariationBadge and
 * BuildSparklinePath turn current, previous and daily figures into badge texts, colours and path
 * strings, and ApplyTopArticlesRanking orders the stored article list. IsLoading and
 * _reloadRequested together collapse overlapping reload requests into one follow-up reload.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Cloud;
using Mon_Gestionnaire_Pro.Services.Performance;

namespace Mon_Gestionnaire_Pro.ViewModels;

public partial class DashboardViewModel : ViewModelBase
{
    /// <summary>
    /// Recharge le tableau de bord depuis la base.
    /// </summary>
    public async Task LoadDashboardAsync()
    {
        // The timing scope is disposed when the method returns, so it covers the cached path, the
        // fresh load and the early return taken on reentry.
        using var _slow = SlowOperationLog.Measure("Chargement du tableau de bord");
        // Verrou anti-rechargement réentrant
        if (IsLoading)
        {
            // A call that arrives while a load is running only raises this flag. The finally block
            // then starts exactly one more load, so several requests during one load collapse into
            // a single follow-up.
            _reloadRequested = true;
            return;
        }

        IsLoading = true;
        try
        {
            var currentUser = CurrentSession.CurrentUser;
            // Roles are compared as exact strings. Only a seller passes their own Id as vendorId
            // to LoadData; any other role, or no user, passes null.
            var isVendeur = currentUser?.Role == "Vendeur";
            var isStock = currentUser?.Role == "Stock";
            int? vendorId = isVendeur ? currentUser?.Id : null;

            // Période active + période de comparaison (calculées depuis DateTime.Now)
            var (startDate, endDate, compStart, compEnd, periodLabel, comparisonPeriodLabel) = CalculatePeriodRanges();
            PeriodLabel = periodLabel;
            ComparisonPeriodLabel = comparisonPeriodLabel;

            // Clé de cache : profil de session + période appliquée ; le numéro de version des données
            // invalide l'instantané mis en cache.
            string cacheKey = $"{currentUser?.Id}|{currentUser?.Role}|{startDate:O}|{endDate:O}|{compStart:O}|{compEnd:O}";
            // The version is read before any loading starts, and the snapshot is stored under that
            // value together with the key.
            long dataVersion = DataChangeVersion.Current;

            // A null result means no usable cached entry. Only then does LoadData run on a
            // thread-pool thread, which keeps the database work off the calling thread. Its result
            // is then stored for the next call.
            var cachedSnapshot = TryGetCachedSnapshot(cacheKey, dataVersion);
            // The await resumes on the caller's synchronization context, so the assignments below
            // run on the context the call started from.
            var snapshot = cachedSnapshot ?? await Task.Run(() => LoadData(startDate, endDate, compStart, compEnd, vendorId, isVendeur, isStock));

            if (cachedSnapshot == null)
                StoreSnapshot(cacheKey, dataVersion, snapshot);

            // --- MAPPAGE SUR LES PROPRIÉTÉS (UI MAIN THREAD)
            HasAnySalesInDatabase = snapshot.AnySalesInDb;
            ChiffreAffairesHT = snapshot.CaHT;
            ChiffreAffairesTTC = snapshot.CaTTC;
            ChiffreAffairesTVA = snapshot.CaTVA;
            AvoirsHT = snapshot.AvoirsHT;
            AvoirsTTC = snapshot.AvoirsTTC;
            // The credit-note sub-line appears only when AvoirsHT is strictly positive. A zero or
            // negative value leaves it empty.
            HasAvoirsInPeriod = snapshot.AvoirsHT > 0;
            SubAvoirsText = HasAvoirsInPeriod ? $"dont avoirs : -{AppConfig.FormatAmount(snapshot.AvoirsHT)}" : string.Empty;
            NombreVentes = snapshot.CountSales;
            FormattedCAHT = AppConfig.FormatAmount(snapshot.CaHT) + " HT";
            SalesCountText = $"{snapshot.CountSales} vente(s) enregistrée(s)";
            SubTTCText = "TTC : " + AppConfig.FormatAmount(snapshot.CaTTC);
            SubTVAText = "TVA : " + AppConfig.FormatAmount(snapshot.CaTVA);

            // For example, CaHT 120,000 against PrevCAHT 100,000 gives the badge "↑ +20 %" on a
            // green background.
            var (hasCA, textCA, bgCA, fgCA) = ComputeVariationBadge(snapshot.CaHT, snapshot.PrevCAHT);
            HasVariationCA = hasCA; VariationCAText = textCA; VariationCABg = bgCA; VariationCAFg = fgCA;
            SparklineCAPath = BuildSparklinePath(snapshot.DailySales.Values.ToList());
            // This matches BuildSparklinePath's two-point minimum. It also hides a series with no
            // positive day, such as all zeros.
            HasSparklineCA = snapshot.DailySales.Count >= 2 && snapshot.DailySales.Values.Any(v => v > 0);

            MargeBruteHT = snapshot.CaHT - snapshot.CostHT;
            // For example, CaHT 200 and CostHT 150 give MargeBruteHT 50 and TauxMarge 25. A zero
            // or negative CaHT gives a rate of 0 instead of dividing.
            TauxMarge = snapshot.CaHT > 0 ? (MargeBruteHT / snapshot.CaHT) * 100m : 0m;
            FormattedMargeHT = AppConfig.FormatAmount(MargeBruteHT) + " HT";
            TauxMargeText = snapshot.CaHT > 0 ? $"Taux de marge : {TauxMarge:F1} %" : "Taux de marge : —";
            decimal prevMarge = snapshot.PrevCAHT - snapshot.PrevCostHT;
            var (hasMg, textMg, bgMg, fgMg) = ComputeVariationBadge(MargeBruteHT, prevMarge);
            HasVariationMarge = hasMg; VariationMargeText = textMg; VariationMargeBg = bgMg; VariationMargeFg = fgMg;
            SparklineMargePath = BuildSparklinePath(snapshot.DailyMargin.Values.ToList());
            HasSparklineMarge = snapshot.DailyMargin.Count >= 2 && snapshot.DailyMargin.Values.Any(v => v > 0);

            // Both the current and the previous basket are rounded to two decimals before they are
            // compared. Zero sales gives 0, which avoids division by zero.
            PanierMoyenHT = snapshot.CountSales > 0 ? Math.Round(snapshot.CaHT / snapshot.CountSales, 2) : 0m;
            FormattedPanierMoyen = AppConfig.FormatAmount(PanierMoyenHT) + " HT";
            decimal prevPanier = snapshot.PrevCountSales > 0 ? Math.Round(snapshot.PrevCAHT / snapshot.PrevCountSales, 2) : 0m;
            var (hasPn, textPn, bgPn, fgPn) = ComputeVariationBadge(PanierMoyenHT, prevPanier);
            HasVariationPanier = hasPn; VariationPanierText = textPn; VariationPanierBg = bgPn; VariationPanierFg = fgPn;
            // The basket card reuses the revenue sparkline and its visibility flag because no
            // daily basket series is built.
            SparklinePanierPath = SparklineCAPath;
            HasSparklinePanier = HasSparklineCA;

            ValeurStockPump = snapshot.ValStockPump;
            ValeurStockVente = snapshot.ValStockVente;
            FormattedValeurStockPump = AppConfig.FormatAmount(snapshot.ValStockPump);
            ValeurVentePotentielleText = "Valeur marchande : " + AppConfig.FormatAmount(snapshot.ValStockVente) + " HT";
            // The stock card never shows a variation badge or a sparkline. These values are reset
            // on each load.
            HasVariationStock = false; VariationStockText = string.Empty; HasSparklineStock = false;

            AchatsRecusHT = snapshot.AchatsRecusHT;
            FormattedAchatsRecus = AppConfig.FormatAmount(snapshot.AchatsRecusHT) + " HT";
            CommandesEnCoursCount = snapshot.PendingOrdersCount;
            AchatsSubText = $"{snapshot.PendingOrdersCount} commande(s) en cours";

            CreancesClients = snapshot.CreancesTotal;
            FormattedCreancesClients = AppConfig.FormatAmount(snapshot.CreancesTotal);
            ClientsAvecSoldeCount = snapshot.ClientsDebiteursCount;
            CreancesSubText = $"{snapshot.ClientsDebiteursCount} client(s) concerné(s)";

            DettesFournisseurs = snapshot.DettesFournisseurs;
            DettesEchues = snapshot.DettesEchues;
            DepensesPeriodeHT = snapshot.DepensesPeriodeHT;
            // The estimated result is gross margin minus the period's expenses. Its sign selects
            // green or red below.
            ResultatEstime = MargeBruteHT - snapshot.DepensesPeriodeHT;
            FormattedDettesFournisseurs = AppConfig.FormatAmount(snapshot.DettesFournisseurs);
            DettesFournisseursSubText = snapshot.DettesEchues > 0 ? "dont échu : " + AppConfig.FormatAmount(snapshot.DettesEchues) : "Aucune dette échue";
            FormattedDepensesPeriode = AppConfig.FormatAmount(snapshot.DepensesPeriodeHT);
            FormattedResultatEstime = AppConfig.FormatAmount(ResultatEstime);
            ResultatEstimeColor = ResultatEstime >= 0 ? "#15803D" : "#DC2626";

            // The overdue-debt alert needs both the permission and at least one overdue debt. The
            // text on the next line is built in every case.
            HasOverdueDebts = CanViewSupplierDebts && snapshot.DettesEchuesCount > 0;
            OverdueDebtsText = $"{snapshot.DettesEchuesCount} dette(s) échue(s) pour un total de {AppConfig.FormatAmount(snapshot.DettesEchues)}.";
            // A null or empty summary means no double payment was detected, and the text stays
            // empty.
            HasDoublePayments = !string.IsNullOrEmpty(snapshot.DoublePaymentSummary);
            DoublePaymentsText = HasDoublePayments
                ? snapshot.DoublePaymentSummary + " Excédent total : " + AppConfig.FormatAmount(snapshot.DoublePaymentTotal)
                    + ", à rembourser ou à garder en crédit."
                : string.Empty;
            // CanViewSupplierDebts is not assigned here. Raising the notification makes bindings
            // re-read it on every reload.
            OnPropertyChanged(nameof(CanViewSupplierDebts));

            HasDefectiveStock = snapshot.DefectiveUnits > 0;
            // The permission decides whether the estimated cost value appears in the message. The
            // unit count appears in both versions.
            DefectiveStockText = CanViewStockValuation
                ? Qty.Format(snapshot.DefectiveUnits) + " unité(s) défectueuse(s), pour une valeur estimée au coût de " + AppConfig.FormatAmount(snapshot.DefectiveValue) + " : à retourner au fournisseur ou à mettre au rebut."
                : Qty.Format(snapshot.DefectiveUnits) + " unité(s) défectueuse(s) : à retourner au fournisseur ou à mettre au rebut.";

            // Alerte discrète : dernier inventaire ancien ou jamais fait (réservée aux utilisateurs ayant accès aux inventaires)
            ShowInventoryInfo = CurrentSession.CurrentUser?.CanAccessInventories ?? false;
            // Only the date part is used, so the time of day at which the inventory was validated
            // does not change the day count.
            if (snapshot.LastInventoryDate.HasValue)
            {
                var d = snapshot.LastInventoryDate.Value.Date;
                // Negative spans are clamped to 0, so a date in the future reads as 0 days. Only a
                // count strictly greater than InventoryAlertDays counts as overdue: with a limit
                // of 90, exactly 90 days is not overdue.
                int joursPasses = Math.Max(0, (DateTime.Today - d).Days);
                IsInventoryOverdue = joursPasses > InventoryAlertDays;
                InventoryInfoTitle = $"Dernier inventaire : il y a {joursPasses} jour(s)";
                InventoryInfoText = IsInventoryOverdue
                    ? $"Validé le {AppConfig.FormatDate(snapshot.LastInventoryDate.Value)}, il y a plus de {InventoryAlertDays} jours : un nouvel inventaire est recommandé."
                    : "Validé le " + AppConfig.FormatDate(snapshot.LastInventoryDate.Value) + ".";
            }
            else
            {
                // An installation with no validated inventory is always treated as overdue.
                IsInventoryOverdue = true;
                InventoryInfoTitle = "Dernier inventaire : aucun";
                InventoryInfoText = "Aucun inventaire n'a jamais été validé : comptez votre stock pour le fiabiliser.";
            }
            // Missing serials raise the alert only for users who have inventory access.
            HasMissingSerials = ShowInventoryInfo && snapshot.MissingSerials > 0;
            MissingSerialsText = $"Numéros de série manquants : {snapshot.MissingSerials} (perdus, volés ou non trouvés à l'inventaire).";
            ProduitsEnAlerteCount = snapshot.AlerteStockCount;
            ProduitsEnRuptureCount = snapshot.RuptureStockCount;
            StockAlertsText = $"{snapshot.AlerteStockCount} en alerte • {snapshot.RuptureStockCount} en rupture";
            // This load is started without awaiting it, so mapping continues and this reload does
            // not wait for the expiry alerts.
            _ = LoadExpiryAlertsAsync();

            EncaissementsPeriode = snapshot.EncaissementsPeriode;
            FormattedEncaissements = AppConfig.FormatAmount(snapshot.EncaissementsPeriode);
            ReglementsCount = snapshot.ReglementsCount;
            EncaissementsSubText = $"{snapshot.ReglementsCount} règlement(s) encaissé(s)";

            // Graphique d'évolution (ventes TTC vs achats HT)
            EvolutionDataPoints.Clear();
            // The collection instance is kept and refilled point by point rather than replaced.
            foreach (var pt in snapshot.ChartPoints) EvolutionDataPoints.Add(pt);

            // --- CLASSEMENT DES ARTICLES (marge ou volume, knob utilisateur)
            _allTopProducts = snapshot.TopList;
            // This rebuilds TopProducts from the freshly stored list using the current ranking
            // criterion.
            ApplyTopArticlesRanking();

            // Both collections are refilled together, one donut slice per payment summary, in the
            // snapshot's order.
            PaymentBreakdown.Clear();
            DonutSlices.Clear();
            foreach (var summary in snapshot.PaymentBreakdownList)
            {
                PaymentBreakdown.Add(summary);
                // Color.Parse throws on an unparseable ColorHex. The catch below then logs the
                // error, and every section after this one keeps its previous values.
                DonutSlices.Add(new DonutSlice
                {
                    Label = summary.Method,
                    Value = summary.TotalAmount,
                    Brush = new SolidColorBrush(Color.Parse(summary.ColorHex)),
                    ColorHex = summary.ColorHex,
                    Percentage = (double)summary.Percentage
                });
            }
            if (snapshot.PaymentBreakdownList.Count > 0)
            {
                // The first entry becomes the headline in the donut centre, so the list order set
                // by the snapshot decides which method is shown.
                var topMethod = snapshot.PaymentBreakdownList[0];
                DonutPercentage = $"{topMethod.Percentage:F0}%";
                DonutMethodName = topMethod.Method;
                DonutTotalText = AppConfig.FormatAmount(snapshot.EncaissementsPeriode) ?? "";
            }
            else
            {
                // With no payments, fixed placeholder texts replace the figures.
                DonutPercentage = "0%";
                DonutMethodName = "Aucun";
                DonutTotalText = "0 FCFA";
            }

            RecentTransactions.Clear();
            foreach (var item in snapshot.RecentTransactionsList)
                RecentTransactions.Add(item);

            CriticalStockProducts.Clear();
            foreach (var p in snapshot.CriticalProducts)
                CriticalStockProducts.Add(p);

            // Marges
            UnreliableMarginCount = snapshot.UnreliableList.Count;
            // The counts and the stored lists come from the same snapshot lists, so they always
            // agree.
            _unreliableMarginProducts = snapshot.UnreliableList;
            LossSalesCount = snapshot.LossList.Count;
            _lossSaleLines = snapshot.LossList;
            IsBackupOld = snapshot.BackupOld;
            BackupWarningText = snapshot.BackupText;

            // ————— Bandeau « à votre attention » : vrai si une des alertes est active
            HasAnyAttentionAlert = snapshot.CriticalProducts.Count > 0
                                   || UnreliableMarginCount > 0
                                   || LossSalesCount > 0
                                   || IsBackupOld
                                   || HasOverdueDebts
                                   || HasDoublePayments
                                   || HasDefectiveStock
                                   || ShowInventoryInfo
                                   || HasMissingSerials;

            // Local time is used. The stamp is refreshed even when the snapshot came from the
            // cache.
            LastUpdateText = $"Dernière mise à jour : {DateTime.Now:HH:mm}";

            // This runs only after a successful mapping; an exception earlier skips it.
            SupportInvitation.Refresh();
        }
        catch (Exception ex)
        {
            // Any failure is logged and swallowed, so the returned task completes normally.
            // Properties set before the failure keep their new values, and later ones keep their
            // old values.
            LoggerService.LogException(ex, "DashboardViewModel.LoadDashboardAsync");
        }
        finally
        {
            // The flag is cleared before the reload check so that the follow-up call passes the
            // reentry guard.
            IsLoading = false;

            // Vérifier si un rechargement a été demandé pendant le chargement
            if (_reloadRequested)
            {
                _reloadRequested = false;
                // The follow-up load is fire-and-forget. Any further request made during it is
                // handled by the same flag.
                _ = LoadDashboardAsync();
            }
        }
    }

    /// <summary>
    /// Sorts _allTopProducts by TopSortCriterionIndex: 1 sorts by quantity, 2 by margin, and any
    /// other value by revenue, with the second key breaking ties. The sorted list replaces the
    /// stored one, and every item's Rank is renumbered from 1, not only the five copied into
    /// TopProducts.
    /// </summary>
    private void ApplyTopArticlesRanking()
    {
        TopProducts.Clear();
        // An empty list leaves TopProducts empty and the criterion unused.
        if (_allTopProducts.Count == 0) return;

        // Tri primaire selon le knob, secondaire sur l'autre axe pour départager
        var ranked = _allTopProducts = (TopSortCriterionIndex switch
        {
            1 => _allTopProducts.OrderByDescending(x => x.QuantitySold).ThenByDescending(x => x.TotalRevenue),
            2 => _allTopProducts.OrderByDescending(x => x.TotalMargin).ThenByDescending(x => x.TotalRevenue),
            _ => _allTopProducts.OrderByDescending(x => x.TotalRevenue).ThenByDescending(x => x.QuantitySold)
        }).ToList();

        // Attribution du rang (1, 2, 3, …) pour le badge visuel
        for (int i = 0; i < ranked.Count; i++) ranked[i].Rank = i + 1;

        // Affichage : 5 premiers
        foreach (var item in ranked.Take(5)) TopProducts.Add(item);
    }

    /// <summary>
    /// Returns the active range, the comparison range and their labels, all computed from
    /// DateTime.Now. The day-based ranges end one tick before the following midnight, which makes
    /// their ends inclusive.
    /// </summary>
    private (DateTime Start, DateTime End, DateTime CompStart, DateTime CompEnd, string Label, string CompLabel) CalculatePeriodRanges()
    {
        var now = DateTime.Now;
        switch (SelectedPeriodIndex)
        {
            // The comparison is the whole of yesterday, from midnight to one tick before today.
            case 0: // Aujourd'hui
            {
                var startDate = now.Date;
                var endDate = startDate.AddDays(1).AddTicks(-1);
                var compStart = startDate.AddDays(-1);
                var compEnd = startDate.AddTicks(-1);
                return (startDate, endDate, compStart, compEnd, $"Aujourd'hui ({now:dd/MM/yyyy})", $"vs hier ({compStart:dd/MM})");
            }
            // The comparison is the whole day before yesterday, ending one tick before yesterday's
            // midnight.
            case 1: // Hier
            {
                var startDate = now.Date.AddDays(-1);
                var endDate = now.Date.AddTicks(-1);
                var compStart = now.Date.AddDays(-2);
                var compEnd = startDate.AddTicks(-1);
                return (startDate, endDate, compStart, compEnd, $"Hier ({startDate:dd/MM/yyyy})", $"vs avant-hier ({compStart:dd/MM})");
            }
            case 2: // Cette semaine
            {
                // Weeks start on Monday: Monday gives diff 0 and Sunday gives 6. For example, a
                // Wednesday gives diff 2, so the week starts two days earlier.
                int diff = (7 + (int)now.DayOfWeek - 1) % 7;
                var startDate = now.Date.AddDays(-diff);
                var endDate = now.Date.AddDays(1).AddTicks(-1);
                var compStart = startDate.AddDays(-7);
                // The comparison covers the same number of days of the previous week. On a
                // Wednesday it runs from the previous Monday through the previous Wednesday at the
                // last tick.
                var compEnd = compStart.AddDays(diff + 1).AddTicks(-1);
                return (startDate, endDate, compStart, compEnd, $"Cette semaine ({startDate:dd/MM} – {now:dd/MM})", $"vs semaine précédente ({compStart:dd/MM} – {compEnd:dd/MM})");
            }
            case 3: // Ce mois-ci
            {
                // The active range is the whole calendar month, including days still to come, and
                // it is compared with the whole previous month.
                var startDate = new DateTime(now.Year, now.Month, 1);
                var endDate = new DateTime(now.Year, now.Month, DateTime.DaysInMonth(now.Year, now.Month), 23, 59, 59);
                var compDate = startDate.AddMonths(-1);
                var compStart = new DateTime(compDate.Year, compDate.Month, 1);
                var compEnd = new DateTime(compDate.Year, compDate.Month, DateTime.DaysInMonth(compDate.Year, compDate.Month), 23, 59, 59);
                return (startDate, endDate, compStart, compEnd, $"Ce mois-ci ({now:MMMM yyyy})", $"vs mois précédent ({compStart:dd/MM} – {compEnd:dd/MM})");
            }
            case 4: // Mois dernier
            {
                // AddMonths clamps the day, for example March 31 becomes the end of February, but
                // only the year and month are used here.
                var lastMonth = now.Date.AddMonths(-1);
                var startDate = new DateTime(lastMonth.Year, lastMonth.Month, 1);
                var endDate = new DateTime(lastMonth.Year, lastMonth.Month, DateTime.DaysInMonth(lastMonth.Year, lastMonth.Month), 23, 59, 59);
                var compDate = startDate.AddMonths(-1);
                var compStart = new DateTime(compDate.Year, compDate.Month, 1);
                var compEnd = new DateTime(compDate.Year, compDate.Month, DateTime.DaysInMonth(compDate.Year, compDate.Month), 23, 59, 59);
                return (startDate, endDate, compStart, compEnd, $"Mois dernier ({startDate:MMMM yyyy})", $"vs {compStart:MMMM yyyy}");
            }
            case 5: // Ce trimestre
            {
                // For example, August gives quarter 2 and startMonth 7, so the range is July
                // through September and the label is T3.
                int quarter = (now.Month - 1) / 3;
                int startMonth = (quarter * 3) + 1;
                var startDate = new DateTime(now.Year, startMonth, 1);
                var endDate = new DateTime(now.Year, startMonth + 2, DateTime.DaysInMonth(now.Year, startMonth + 2), 23, 59, 59);
                // The comparison ends one tick before the quarter starts. AddMonths(-3) carries a
                // January start back to October of the previous year.
                var compEnd = startDate.AddTicks(-1);
                var compStart = new DateTime(startDate.AddMonths(-3).Year, startDate.AddMonths(-3).Month, 1);
                // The first quarter compares against T4. The previous year is not shown in the
                // label.
                return (startDate, endDate, compStart, compEnd, $"Ce trimestre (T{quarter + 1} {now.Year})", $"vs trimestre précédent (T{(quarter == 0 ? 4 : quarter)})");
            }
            case 6: // Cette année
            {
                var startDate = new DateTime(now.Year, 1, 1);
                var endDate = new DateTime(now.Year, 12, 31, 23, 59, 59);
                var compStart = new DateTime(now.Year - 1, 1, 1);
                var compEnd = new DateTime(now.Year - 1, 12, 31, 23, 59, 59);
                return (startDate, endDate, compStart, compEnd, $"Cette année ({now.Year})", $"vs année précédente ({now.Year - 1})");
            }
            case 7: // Personnalisé
            default:
            {
                // With no custom dates set, the range defaults to the last 30 days through the end
                // of today.
                var startDate = (CustomStartDate?.DateTime ?? now.Date.AddDays(-30)).Date;
                var endDate = (CustomEndDate?.DateTime ?? now.Date).Date.AddDays(1).AddTicks(-1);
                // A reversed range collapses to the start day alone.
                if (endDate < startDate) endDate = startDate.AddDays(1).AddTicks(-1);
                var daysCount = endDate - startDate;
                // The comparison has the same length and ends just before startDate. For a ten-day
                // range it begins one tick after midnight ten days before startDate.
                var compStart = startDate - daysCount;
                var compEnd = startDate.AddTicks(-1);
                return (startDate, endDate, compStart, compEnd, $"{startDate:dd/MM/yyyy} – {endDate:dd/MM/yyyy}", $"vs {compStart:dd/MM/yyyy} – {compEnd:dd/MM/yyyy}");
            }
        }
    }

    /// <summary>
    /// Returns the visibility flag, the text and the background and foreground colours for a change
    /// badge. A previous value of zero cannot give a percentage: a positive current value shows
    /// "Nouveau", and anything else hides the badge.
    /// </summary>
    private static (bool HasVar, string Text, string Bg, string Fg) ComputeVariationBadge(decimal current, decimal previous)
    {
        if (previous == 0)
        {
            if (current > 0)
                return (true, "Nouveau", "#E0EDFE", "#0066FF");
            return (false, string.Empty, "#F1F5F9", "#475569");
        }

        // Dividing by the absolute previous value keeps the direction right when the previous
        // value is negative. For example, previous -50 and current 25 give +150 %.
        decimal pct = ((current - previous) / Math.Abs(previous)) * 100m;
        if (pct > 0)
            return (true, $"↑ +{pct:0.#} %", "#DCFCE7", "#15803D");
        if (pct < 0)
            return (true, $"↓ {pct:0.#} %", "#FEE2E2", "#B91C1C");
        return (true, "→ 0 %", "#F1F5F9", "#475569");
    }

    /// <summary>
    /// Scales the values into a 75 by 18 box with 2 units of vertical padding. Higher values sit
    /// nearer the top. For example, [0, 5, 10] gives "M 0 16 L 37.5 9 L 75 2".
    /// </summary>
    private static string BuildSparklinePath(IReadOnlyList<decimal> values)
    {
        if (values.Count < 2)
            return string.Empty;

        decimal maxV = values.Max();
        decimal minV = values.Min();
        decimal range = maxV - minV;
        // In a flat series every ratio is 0, so the line is drawn at y 16 along the bottom.
        if (range == 0) range = 1m;

        const double W = 75.0;
        const double H = 18.0;
        const double padY = 2.0;

        double dx = W / (values.Count - 1);
        var sb = new StringBuilder();
        for (int i = 0; i < values.Count; i++)
        {
            double x = i * dx;
            double ratio = (double)((values[i] - minV) / range);
            double y = H - (ratio * (H - padY * 2)) - padY;
            sb.Append(i == 0 ? $"M {x:0.#} {y:0.#}" : $" L {x:0.#} {y:0.#}");
        }
        return sb.ToString();
    }

    // Installation appairée au cloud mais sans sauvegarde cloud configurée : signalé sur le Tableau de bord.
    private static bool CloudBackupMissing()
    {
        // If the cloud state cannot be read, the warning is logged and false is returned, so the
        // dashboard shows no missing-backup warning.
        try
        {
            // A missing backup is reported only outside training mode, for a paired and
            // non-revoked installation that has no cloud backup configured.
            return !AppEnvironment.IsFormation
                && CloudInstallation.Current is { IsPaired: true, Revoked: false }
                && !CloudBackupService.IsConfigured;
        }
        catch (Exception ex)
        {
            LoggerService.LogWarning("DASHBOARD", "État de la sauvegarde cloud illisible : " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Ranges of up to 90 days give one point per day; longer ranges give one point per calendar
    /// month. Days absent from the dictionaries read as 0 through the TryGetValue default. A key
    /// matches only when it is a midnight date.
    /// </summary>
    private static List<ChartDataPoint> GenerateEvolutionChartPoints(DateTime start, DateTime end, Dictionary<DateTime, decimal> dailySales, Dictionary<DateTime, decimal> dailyPurchases)
    {
        var points = new List<ChartDataPoint>();
        var spanDays = (end - start).TotalDays;

        if (spanDays <= 90)
        {
            // Journalier
            for (var d = start.Date; d <= end.Date; d = d.AddDays(1))
            {
                dailySales.TryGetValue(d, out var sales);
                dailyPurchases.TryGetValue(d, out var purchases);
                points.Add(new ChartDataPoint
                {
                    Date = d,
                    Label = d.ToString("dd/MM"),
                    SalesHT = sales,
                    PurchasesHT = purchases
                });
            }
        }
        else
        {
            // Mensuel
            var cur = new DateTime(start.Year, start.Month, 1);
            var last = new DateTime(end.Year, end.Month, 1);
            while (cur <= last)
            {
                var next = cur.AddMonths(1);
                // Each month sums its entries over the half-open interval from its first day up
                // to, but not including, the first day of the next month.
                var sales = dailySales.Where(kvp => kvp.Key >= cur && kvp.Key < next).Sum(x => x.Value);
                var purchases = dailyPurchases.Where(kvp => kvp.Key >= cur && kvp.Key < next).Sum(x => x.Value);
                points.Add(new ChartDataPoint
                {
                    Date = cur,
                    Label = cur.ToString("MMM yy", System.Globalization.CultureInfo.GetCultureInfo("fr-FR")),
                    SalesHT = sales,
                    PurchasesHT = purchases
                });
                cur = next;
            }
        }

        return points;
    }

    /// <summary>
    /// Modes are matched as exact, case-sensitive strings. Any unlisted mode gets the slate grey
    /// default.
    /// </summary>
    private static string GetPaymentModeColor(string mode) => mode switch
    {
        "Espèces" => "#10B981",
        "Orange Money" => "#EA580C",
        "MTN MoMo" => "#EAB308",
        "Moov Money" => "#0284C7",
        "Wave" => "#06B6D4",
        "Virement bancaire" => "#6366F1",
        "Chèque" => "#8B5CF6",
        _ => "#64748B"
    };
}
