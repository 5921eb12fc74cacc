/*
 * Builds an income statement for a date range from the journal lines of account classes 6 to 8. It
 * computes the intermediate balances (commercial margin, value added, EBE, operating result) and
 * the net result by summing lines per account-number prefix. It can replace the booked stock
 * movement with an estimate based on current product quantities. It assembles the display items
 * and, when entries exist in the equal-length period just before the start, fills each item's
 * previous amount by matching its Code. A context passed by the caller stays open; one created
 * here is disposed on exit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services
{
    public static partial class AccountingService
    {
        /// <summary>
        /// Both dates are reduced to whole days. The stock estimation flag can be overridden to
        /// false by the fiscal year check, and the previous-period figures are attached to the
        /// returned items.
        /// </summary>
        public static async Task<IncomeStatementResult?> GetIncomeStatementAsync(DateTime startDate, DateTime endDate,
                                                                                       bool includeStockEstimation,
                                                                                       AppDbContext? existingDb = null)
        {
            // Ownership is recorded before the context is chosen so the finally block disposes
            // only a context created here. A caller-supplied context stays usable after the call,
            // even if it throws.
            bool isOwnDb = existingDb == null;
            var db = existingDb ?? new AppDbContext();
            try
            {
                // The window runs from midnight of the start day to the last tick of the end day.
                // For an end date of 31 March, endTicks is 31 March 23:59:59.9999999, so entries
                // at any time that day are included.
                var startTicks = startDate.Date;
                var endTicks = endDate.Date.AddDays(1).AddTicks(-1);

                // ----- CALCUL COMMERCIAL ÉCONOMIQUE BASÉ SUR L'EXERCICE OUVERT -----
                // Déterminer si l'exercice est clôturé (il n'y a plus d'estimation de stocks si clôturé)
                var fiscalYear = await db.FiscalYears
                    .Where(f => f.DateDebut <= endTicks && f.DateFin >= startTicks)
                    .OrderByDescending(f => f.DateDebut)
                    .FirstOrDefaultAsync();
                // Only the overlapping fiscal year with the latest DateDebut is checked. If no
                // year overlaps, fiscalYear is null and the caller's flag stays as passed.
                if (fiscalYear?.Statut == "Cloture")
                    includeStockEstimation = false;

                // 1. Charger toutes les écritures des classes 6 à 8 sur la période
                var lines = await db.JournalLines
                    .Include(l => l.Account)
                    .Include(l => l.Entry)
                    .Where(l => l.Entry != null && l.Entry.Date >= startTicks && l.Entry.Date <= endTicks &&
                                !(l.Entry.Source == "Cloture" && l.Entry.Piece != null && l.Entry.Piece.EndsWith("-RES")) &&
                                l.Account != null && (l.Account.Classe >= 6 && l.Account.Classe <= 8))
                    .ToListAsync();

                // 2. Calcul de la marge brute économique
                var ventesNettes = lines.Where(l => l.Account!.Numero.StartsWith("70")).Sum(l => l.Credit - l.Debit);
                // Purchases are debit minus credit, so credited returns lower the total. Sales
                // above are credit minus debit over every 70 account.
                var mpAchats = lines.Where(l => l.Account!.Numero.StartsWith("601")).Sum(l => l.Debit - l.Credit);
                // These defaults stand when no estimate is made. In that case isStockEstimated
                // stays false and the estimate value is reported as zero.
                var variationStocks = 0m;
                var isStockEstimated = false;
                var stockEstimeValeur = 0m;

                // The estimate runs only for a period ending today or later, because it values
                // current quantities. A period ending in the past keeps the booked 603 movement.
                if (includeStockEstimation && endDate.Date >= DateTime.Today.Date)
                {
                    // Stock is valued at purchase cost over non-archived products, using their
                    // quantities now rather than at endDate. For example, 10 units at 4 give 40.
                    var products = await db.Products.Where(p => !p.IsArchived).ToListAsync();
                    stockEstimeValeur = products.Sum(p => p.Quantity * p.PrixAchat);
                    // The lower bound of the opening-balance query comes from
                    // GetBalanceMinDateAsync for the period start.
                    var minEntryDate = await GetBalanceMinDateAsync(db, startTicks);
                    // The opening balance of account 311 takes its lines dated before the start,
                    // plus in-period lines that are opening entries (journal AN, source A_Nouveaux
                    // or GoLive type).
                    var balanceDebut = await db.JournalLines
                        .Include(l => l.Entry)
                        .Where(l => l.Entry != null && l.Entry.Date >= minEntryDate && l.Entry.Date <= endTicks &&
                                    (l.Entry.Date < startTicks || l.Entry.JournalCode == "AN" || l.Entry.Source == "A_Nouveaux" || l.Entry.SourceType == "GoLive") &&
                                    l.Account != null && l.Account.Numero == "311")
                        .SumAsync(l => l.Debit - l.Credit);
                    // A negative opening balance counts as zero. With an opening balance of 500
                    // and an estimate of 800, the variation is -300, which lowers goods consumed
                    // by 300.
                    var soldeDebut = Math.Max(0m, balanceDebut);
                    variationStocks = soldeDebut - stockEstimeValeur;
                    isStockEstimated = true;
                }
                else
                {
                    // Without an estimate, the booked 603 movements, taken as debit minus credit,
                    // stand as the variation.
                    var mvtStocks = lines.Where(l => l.Account!.Numero.StartsWith("603"))
                                         .Sum(l => l.Debit - l.Credit);
                    variationStocks = mvtStocks;
                }

                // With sales of 1000, purchases of 600 and a variation of -300, the margin is 1000
                // - (600 - 300) = 700.
                var margeCommerciale = ventesNettes - (mpAchats + variationStocks);

                // 3. Autres achats et charges (comptes de la classe 6) et autres produits
                var autresAchats = lines.Where(l => l.Account!.Numero.StartsWith("605") || l.Account.Numero.StartsWith("604")).Sum(l => l.Debit - l.Credit);
                // Charge groups are debit minus credit, so normal charges are positive, and 75 is
                // credit minus debit like sales. Transports (61) enter neither value added, EBE
                // nor the operating result; they reach only the net result.
                var transports = lines.Where(l => l.Account!.Numero.StartsWith("61")).Sum(l => l.Debit - l.Credit);
                var servicesExt = lines.Where(l => l.Account!.Numero.StartsWith("62") || l.Account.Numero.StartsWith("63")).Sum(l => l.Debit - l.Credit);
                var impots = lines.Where(l => l.Account!.Numero.StartsWith("64")).Sum(l => l.Debit - l.Credit);
                var autresCharges = lines.Where(l => l.Account!.Numero.StartsWith("65")).Sum(l => l.Debit - l.Credit);
                var chargesPersonnel = lines.Where(l => l.Account!.Numero.StartsWith("66")).Sum(l => l.Debit - l.Credit);
                var autresProduits = lines.Where(l => l.Account!.Numero.StartsWith("75")).Sum(l => l.Credit - l.Debit);

                // 4. SIG 2 : Valeur ajoutée
                var vaBrute = margeCommerciale - (servicesExt + autresAchats);
                // The net value added equals the gross figure: no further deduction is applied.
                var vaNette = vaBrute;

                // 5. SIG 3 : EBE
                var ebe = vaBrute - chargesPersonnel;

                // 6. SIG 4 : Résultat Exploitation
                var resultatExploit = ebe - impots - autresCharges + autresProduits;

                // 7. Résultat Net
                var totalProduits = lines.Where(l => l.Account!.Numero.StartsWith("7")).Sum(l => l.Credit - l.Debit);
                // Net result takes every class 6 and 7 line, with 603 replaced by the variation
                // computed above. Class 8 lines are loaded but do not affect it.
                var totalCharges = lines.Where(l => l.Account!.Numero.StartsWith("6") && !l.Account.Numero.StartsWith("603"))
                                        .Sum(l => l.Debit - l.Credit) + variationStocks;
                // The sign of this value selects the label and the badge colours of the SIG-NET
                // item.
                var resultatNet = totalProduits - totalCharges;

                // Charge lines carry negative amounts for display, while subtotal lines carry
                // their signed value. The Code strings are matched again for the comparison, so
                // they must stay in step with the switch below.
                // Part du chiffre d'affaires (ventes nettes) en %, sans objet sans ventes.
                decimal? Opg(decimal montant) => ventesNettes != 0 ? montant / ventesNettes * 100m : null;

                // The list order is the display order. PartCA is taken on the positive amount:
                // with purchases of 600 and sales of 1000, Montant is -600 and PartCA is 60. The
                // 6031 line carries no account detail, and the operating result is returned only
                // on the result object.
                var items = new List<IncomeStatementItem>
                {
                    new() { Code = "701", Libelle = "Ventes de marchandises", Comptes = "701, 7011", Montant = ventesNettes, PartCA = 100, DetailComptes = ConvertToDetailList(lines.Where(l => l.Account!.Numero.StartsWith("70")).ToList(), true) },
                    new() { Code = "601", Libelle = "Achats de marchandises", Comptes = "601, 6011", Montant = -mpAchats, PartCA = Opg(mpAchats), DetailComptes = ConvertToDetailList(lines.Where(l => l.Account!.Numero.StartsWith("601")).ToList(), false) },
                    new() { Code = "6031", Libelle = "Variation des stocks de marchandises", Comptes = "6031", Montant = -variationStocks, PartCA = Opg(variationStocks), IsEstimatedStock = isStockEstimated },
                    new() { Code = "SIG-1", Libelle = "MARGE COMMERCIALE", Comptes = "701 − (601 ± 6031)", Montant = margeCommerciale, PartCA = Opg(margeCommerciale), IsSubtotal = true, BadgeBg = "#EFF6FF", BadgeFg = "#1D4ED8" },
                    new() { Code = "75", Libelle = "Autres produits", Comptes = "75", Montant = autresProduits, PartCA = Opg(autresProduits), DetailComptes = ConvertToDetailList(lines.Where(l => l.Account!.Numero.StartsWith("75")).ToList(), true) },
                    new() { Code = "605", Libelle = "Autres achats (fournitures, fluides)", Comptes = "604, 605", Montant = -autresAchats, PartCA = Opg(autresAchats), DetailComptes = ConvertToDetailList(lines.Where(l => l.Account!.Numero.StartsWith("605") || l.Account.Numero.StartsWith("604")).ToList(), false) },
                    new() { Code = "61", Libelle = "Transports", Comptes = "61", Montant = -transports, PartCA = Opg(transports), DetailComptes = ConvertToDetailList(lines.Where(l => l.Account!.Numero.StartsWith("61")).ToList(), false) },
                    new() { Code = "62_63", Libelle = "Services extérieurs (loyers, télécoms)", Comptes = "62, 63", Montant = -servicesExt, PartCA = Opg(servicesExt), DetailComptes = ConvertToDetailList(lines.Where(l => l.Account!.Numero.StartsWith("62") || l.Account.Numero.StartsWith("63")).ToList(), false) },
                    new() { Code = "SIG-2", Libelle = "VALEUR AJOUTÉE (VA)", Comptes = "Marge commerciale − Services extérieurs et autres achats", Montant = vaNette, PartCA = Opg(vaNette), IsSubtotal = true, BadgeBg = "#F0FDF4", BadgeFg = "#16A34A" },
                    new() { Code = "66", Libelle = "Charges de personnel", Comptes = "66", Montant = -chargesPersonnel, PartCA = Opg(chargesPersonnel), DetailComptes = ConvertToDetailList(lines.Where(l => l.Account!.Numero.StartsWith("66")).ToList(), false) },
                    new() { Code = "SIG-3", Libelle = "EXCÉDENT BRUT D'EXPLOITATION (EBE)", Comptes = "Valeur ajoutée − Charges de personnel", Montant = ebe, PartCA = Opg(ebe), IsSubtotal = true, BadgeBg = "#FEF3C7", BadgeFg = "#D97706" },
                    new() { Code = "64", Libelle = "Impôts et taxes", Comptes = "64", Montant = -impots, PartCA = Opg(impots), DetailComptes = ConvertToDetailList(lines.Where(l => l.Account!.Numero.StartsWith("64")).ToList(), false) },
                    new() { Code = "65", Libelle = "Autres charges", Comptes = "65", Montant = -autresCharges, PartCA = Opg(autresCharges), DetailComptes = ConvertToDetailList(lines.Where(l => l.Account!.Numero.StartsWith("65")).ToList(), false) },
                    new() { Code = "SIG-NET", Libelle = resultatNet >= 0 ? "RÉSULTAT NET : BÉNÉFICE DE L'EXERCICE" : "RÉSULTAT NET : PERTE DE L'EXERCICE", Comptes = "Total produits (7) − Total charges (6)", Montant = resultatNet, PartCA = Opg(resultatNet), IsMainResult = true, BadgeBg = resultatNet >= 0 ? "#DCFCE7" : "#FEE2E2", BadgeFg = resultatNet >= 0 ? "#15803D" : "#DC2626" }
                };

                // Comparatif N-1
                var period = endTicks - startTicks;
                // The previous window ends one tick before the start and has the same length. For
                // 1 to 31 March in a non-leap year, it runs from 29 January 00:00 to 28 February
                // 23:59:59.9999999, so it is not a calendar month.
                var prevD2 = startTicks.AddTicks(-1);
                var prevD1 = prevD2 - period;
                // Any entry in the window on any account, other than those flagged
                // EstContrePassee, enables the comparison. The figures themselves use only class 6
                // to 8 lines.
                var hasComp = await db.JournalEntries.AnyAsync(e => e.Date >= prevD1 && e.Date <= prevD2 && !e.EstContrePassee);

                if (hasComp)
                {
                    // The same filter as the current period is applied, including the exclusion of
                    // closing "-RES" pieces.
                    var prevLines = await db.JournalLines
                        .Include(l => l.Account)
                        .Include(l => l.Entry)
                        .Where(l => l.Entry != null && l.Entry.Date >= prevD1 && l.Entry.Date <= prevD2 &&
                                    !(l.Entry.Source == "Cloture" && l.Entry.Piece != null && l.Entry.Piece.EndsWith("-RES")) &&
                                    l.Account != null && (l.Account.Classe >= 6 && l.Account.Classe <= 8))
                        .ToListAsync();

                    var pVentesNettes = prevLines.Where(l => l.Account!.Numero.StartsWith("70")).Sum(l => l.Credit - l.Debit);
                    var pMpAchats = prevLines.Where(l => l.Account!.Numero.StartsWith("601")).Sum(l => l.Debit - l.Credit);
                    // The previous period always uses the booked 603 movement and never an
                    // estimate. The total charges below therefore take every class 6 line as
                    // booked.
                    var pVarStocks = prevLines.Where(l => l.Account!.Numero.StartsWith("603")).Sum(l => l.Debit - l.Credit);
                    var pMargeComm = pVentesNettes - (pMpAchats + pVarStocks);
                    var pAutresAchats = prevLines.Where(l => l.Account!.Numero.StartsWith("605") || l.Account.Numero.StartsWith("604")).Sum(l => l.Debit - l.Credit);
                    var pTransports = prevLines.Where(l => l.Account!.Numero.StartsWith("61")).Sum(l => l.Debit - l.Credit);
                    var pSvcExt = prevLines.Where(l => l.Account!.Numero.StartsWith("62") || l.Account.Numero.StartsWith("63")).Sum(l => l.Debit - l.Credit);
                    var pImpots = prevLines.Where(l => l.Account!.Numero.StartsWith("64")).Sum(l => l.Debit - l.Credit);
                    var pAutresCharges = prevLines.Where(l => l.Account!.Numero.StartsWith("65")).Sum(l => l.Debit - l.Credit);
                    var pChargesPers = prevLines.Where(l => l.Account!.Numero.StartsWith("66")).Sum(l => l.Debit - l.Credit);
                    var pAutresProduits = prevLines.Where(l => l.Account!.Numero.StartsWith("75")).Sum(l => l.Credit - l.Debit);

                    var pVa = pMargeComm - (pSvcExt + pAutresAchats);
                    var pVaNette = pVa;
                    var pEbe = pVa - pChargesPers;
                    var pTotalProduits = prevLines.Where(l => l.Account!.Numero.StartsWith("7")).Sum(l => l.Credit - l.Debit);
                    var pTotalCharges = prevLines.Where(l => l.Account!.Numero.StartsWith("6")).Sum(l => l.Debit - l.Credit);
                    var pResNet = pTotalProduits - pTotalCharges;

                    foreach (var it in items)
                    {
                        // All fourteen item codes have a case here, with charges negated as in the
                        // current items. An unmatched code would get null. When hasComp is false,
                        // this loop never runs and MontantPrecedent keeps its default.
                        it.MontantPrecedent = it.Code switch
                        {
                            "701" => pVentesNettes,
                            "601" => -pMpAchats,
                            "6031" => -pVarStocks,
                            "SIG-1" => pMargeComm,
                            "75" => pAutresProduits,
                            "605" => -pAutresAchats,
                            "61" => -pTransports,
                            "62_63" => -pSvcExt,
                            "SIG-2" => pVaNette,
                            "66" => -pChargesPers,
                            "SIG-3" => pEbe,
                            "64" => -pImpots,
                            "65" => -pAutresCharges,
                            "SIG-NET" => pResNet,
                            _ => null
                        };
                    }
                }

                // Component amounts are clamped at zero with Math.Max, while the variation and
                // every subtotal keep their sign. EndDate carries the last tick of the end day,
                // not midnight.
                return new IncomeStatementResult
                {
                    StartDate = startTicks,
                    EndDate = endTicks,
                    VentesMarchandises = Math.Max(0, ventesNettes),
                    AchatsMarchandises = Math.Max(0, mpAchats),
                    VariationStocks = variationStocks,
                    MargeCommerciale = margeCommerciale,
                    ServicesExterieursEtAutresAchats = Math.Max(0, servicesExt + autresAchats),
                    ValeurAjoutee = vaNette,
                    ChargesPersonnel = Math.Max(0, chargesPersonnel),
                    ExcedentBrutExploitation = ebe,
                    ResultatExploitation = resultatExploit,
                    ImpotsEtTaxes = Math.Max(0, impots),
                    AutresChargesExploitation = Math.Max(0, autresCharges),
                    AutresProduitsExploitation = Math.Max(0, autresProduits),
                    ResultatNet = resultatNet,
                    HasComparative = hasComp,
                    ComparativeLabel = $"Exercice N-1",
                    IsStockEstimated = isStockEstimated,
                    StockEstimeValeur = stockEstimeValeur,
                    Items = items
                };
            }
            finally { if (isOwnDb) await db.DisposeAsync(); }
        }
    }
}
