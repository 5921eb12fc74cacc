using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Common;
using Microsoft.EntityFrameworkCore.Storage;
using Mon_Gestionnaire_Pro.Services.Cloud;

namespace Mon_Gestionnaire_Pro.Services
{
    public static partial class AccountingService
    {
        #region 5. TVA collectée/déductible detail

        public static async Task<VatPeriodSummary> GetVatSummaryAsync(DateTime startDate, DateTime endDate, AppDbContext? existingDb = null, bool includeDetails = true)
        {
            // When no context is passed, this method owns the one it creates and disposes of it in
            // finally. A context passed in by the caller is left open.
            bool disposeDb = false;
            if (existingDb == null)
            {
                existingDb = new AppDbContext();
                disposeDb = true;
            }

            try
            {
                // 1. Base de taxation pour ventes et avoirs
                var salesTaxableBases = await existingDb.Sales
                    .Where(s => s.DateVente >= startDate.Date && s.DateVente <= endDate.Date.AddDays(1).AddTicks(-1)
                        && (s.Statut == "Payée" || s.Statut == "Partielle"))
                    .GroupBy(s => s.Devise)
                    .Select(g => new
                    {
                        Devise = g.Key,
                        TaxableMontantHT = g.Sum(s => s.SousTotal - s.RemiseMontant - s.RemiseGlobaleMontant)
                    })
                    .ToListAsync();

                var refundsTaxableBases = await existingDb.Refunds
                    .Where(r => r.DateRefund >= startDate.Date && r.DateRefund <= endDate.Date.AddDays(1).AddTicks(-1)
                        && (r.Statut == "Valide" || r.Statut == "Validé"))
                    .GroupBy(r => r.Devise)
                    .Select(g => new
                    {
                        Devise = g.Key,
                        TaxableMontantHT = g.Sum(r => r.SousTotal - r.RemiseMontant)
                    })
                    .ToListAsync();

                var salesLines = await existingDb.SaleLines
                    .Include(l => l.Sale).ThenInclude(s => s.Client)
                    .Where(l => l.Sale != null 
                             && l.Sale.DateVente >= startDate.Date && l.Sale.DateVente <= endDate.Date.AddDays(1).AddTicks(-1)
                             && (l.Sale.Statut == "Payée" || l.Sale.Statut == "Partielle")
                             && l.TauxTva > 0)
                    .ToListAsync();

                var returnLines = await existingDb.RefundLines
                    .Include(l => l.Refund).ThenInclude(r => r.Client)
                    .Where(l => l.Refund != null
                             && l.Refund.DateRefund >= startDate.Date && l.Refund.DateRefund <= endDate.Date.AddDays(1).AddTicks(-1)
                             && (l.Refund.Statut == "Valide" || l.Refund.Statut == "Validé")
                             && l.TauxTva > 0)
                    .ToListAsync();

                var taxableBasesPerDeviseAndRate = new Dictionary<string, Dictionary<decimal, decimal>>();

                void RegisterBase(string devise, decimal rate, decimal montantHt)
                {
                    if (!taxableBasesPerDeviseAndRate.TryGetValue(devise, out var rates))
                    {
                        rates = new Dictionary<decimal, decimal>();
                        taxableBasesPerDeviseAndRate[devise] = rates;
                    }
                    if (rates.ContainsKey(rate)) rates[rate] += montantHt;
                    else rates[rate] = montantHt;
                }

                // Lignes d'articles
                foreach (var l in salesLines)
                    RegisterBase(l.Sale!.Devise, l.TauxTva, l.TotalHT);
                foreach (var l in returnLines)
                    RegisterBase(l.Refund!.Devise, l.TauxTva, -l.TotalHT);

                // Remises globales proportionnelles
                foreach (var s in await existingDb.Sales.Where(s => s.DateVente >= startDate.Date && s.DateVente <= endDate.Date.AddDays(1).AddTicks(-1) && (s.Statut == "Payée" || s.Statut == "Partielle")).ToListAsync())
                {
                    if (s.RemiseGlobaleMontant > 0)
                    {
                        var details = GetRemiseGlobaleDetailsByTauxTva(s);
                        foreach (var (taux, montantHtApres) in details)
                            RegisterBase(s.Devise, taux, -(montantHtApres * (s.RemiseGlobaleMontant / (s.SousTotal - s.RemiseMontant))));
                    }
                }
                foreach (var r in await existingDb.Refunds.Where(r => r.DateRefund >= startDate.Date && r.DateRefund <= endDate.Date.AddDays(1).AddTicks(-1) && (r.Statut == "Valide" || r.Statut == "Validé")).ToListAsync())
                {
                    if (r.RemiseMontant > 0)
                    {
                        var details = GetRefundRemiseDetailsByTauxTva(r);
                        foreach (var (taux, montantHtApres) in details)
                            RegisterBase(r.Devise, taux, montantHtApres * (r.RemiseMontant / (r.SousTotal - r.RemiseMontant)));
                    }
                }

                var salesTaxableDict = salesTaxableBases.ToDictionary(s => s.Devise, s => s.TaxableMontantHT);
                var refundsTaxableDict = refundsTaxableBases.ToDictionary(r => r.Devise, r => r.TaxableMontantHT);

                var currenciesInBases = taxableBasesPerDeviseAndRate.Keys.ToList();

                var result = new VatPeriodSummary
                {
                    StartDate = startDate.Date,
                    EndDate = endDate.Date
                };

                // --- A. COLLECTÉE (Sales vs Refunds) ---
                var collecteeCheck = new VatDetailCheck
                {
                    Nom = "A. TVA collectée",
                    IsOk = true
                };

                foreach (var devise in currenciesInBases)
                {
                    var ratesDict = taxableBasesPerDeviseAndRate[devise];
                    var tvaPourCetteDevise = 0m;

                    // Each currency's totals are reset to zero first, so the dictionaries always
                    // hold a key for every currency that has a base.
                    var osDevise = result.OperationsSurPlaceTTC[devise] = 0m;
                    var oceDevise = result.OperationsCommerceExterieurTTC[devise] = 0m;
                    var exemptDevise = result.TaxableBaseExonerTTC[devise] = 0m;
                    var totalTvaH20 = 0m;

                    foreach (var (rate, montantHT) in ratesDict)
                    {
                        // VAT is rounded to two decimals per currency and rate bucket, not per
                        // line. For example, a base of 1000.55 at 18% gives 180.099, which rounds
                        // to 180.10.
                        var tvaForLine = Math.Round(montantHT * (rate / 100m), 2);
                        tvaPourCetteDevise += tvaForLine;

                        if (rate == 0m)
                        {
                            exemptDevise += montantHT;
                        }
                        else
                        {
                            if (rate == 18m)
                                totalTvaH20 += montantHT;
                            else if (rate == 12m)
                            {
                                // Settings are read again on every 12% bucket. The result decides
                                // whether the base is booked as external trade or as local
                                // operations.
                                var sCrt = await existingDb!.Settings.FirstOrDefaultAsync();
                                var frontieres = ((sCrt?.InfosFiscalesSupp ?? "") + " " + (sCrt?.Adresse ?? "")).ToUpper();
                                // The combined settings text is upper-cased before matching, so
                                // the tokens are compared in upper case as plain substrings.
                                var isOce = frontieres.Contains("EXTÉRIEUR") || frontieres.Contains("MALI") || frontieres.Contains("TOGO") || frontieres.Contains("BÉNIN") || frontieres.Contains("CI") || frontieres.Contains("CÔTE D'IVOIRE");
                                if (isOce) oceDevise += montantHT;
                                else osDevise += montantHT;
                            }
                        }
                    }

                    result.OperationsSurPlaceTTC[devise] = osDevise;
                    result.OperationsCommerceExterieurTTC[devise] = oceDevise;
                    result.TaxableBaseExonerTTC[devise] = exemptDevise;

                    var salesBase = salesTaxableDict.TryGetValue(devise, out var sb) ? sb : 0m;
                    var refundBase = refundsTaxableDict.TryGetValue(devise, out var rb) ? rb : 0m;
                    var expectedTaxableBase = salesBase - refundBase;

                    collecteeCheck.Valeurs[$"H20 adrs à HT ({devise})"] = totalTvaH20;
                    collecteeCheck.Valeurs[$"Base taxable 18 ({devise})"] = ratesDict.TryGetValue(18m, out var v18) ? v18 : 0m;
                    collecteeCheck.Valeurs[$"Base taxable 12 ({devise})"] = ratesDict.TryGetValue(12m, out var v12) ? v12 : 0m;
                    collecteeCheck.Valeurs[$"TVA Collectée ({devise})"] = tvaPourCetteDevise;
                    collecteeCheck.Valeurs[$"OS adrs à des clts ({devise})"] = result.OperationsSurPlaceTTC[devise];
                    collecteeCheck.Valeurs[$"OCE adrs à des clts ({devise})"] = result.OperationsCommerceExterieurTTC[devise];
                    collecteeCheck.Valeurs[$"Exo/Taux 0 ({devise})"] = result.TaxableBaseExonerTTC[devise];

                    // The check compares the bucket total, with each bucket rounded to two
                    // decimals, against the aggregate sales base minus the refund base. A gap
                    // above 0.01 marks the check as failed. The message keeps only the last
                    // currency that failed.
                    var roundedRatesSum = ratesDict.Sum(kv => Math.Round(kv.Value, 2));
                    if (Math.Abs(roundedRatesSum - expectedTaxableBase) > 0.01m)
                    {
                        collecteeCheck.IsOk = false;
                        collecteeCheck.Message = $"Écart sur la TVA collectée ({devise}) : {(roundedRatesSum - expectedTaxableBase):N0} FCFA.";
                    }
                }

                if (collecteeCheck.IsOk)
                    collecteeCheck.Message = "Preuve de la TVA collectée est conforme.";
                result.Checks.Add(collecteeCheck);

                // --- B. DÉDUCTIBLE (Autorisée) ---
                var deductibleCheck = new VatDetailCheck
                {
                    Nom = "B. TVA déductible à régulariser (Autorisée)",
                    IsOk = true
                };

                // FCFA is always checked, even when it has no base, so the deductible figure for
                // it is always present.
                foreach (var devise in currenciesInBases.Union(new[] { "FCFA" }).Distinct())
                {
                    // A currency missing from DeductibleTvaAutorisee counts as zero deductible.
                    var deductible = result.DeductibleTvaAutorisee.TryGetValue(devise, out var ded) ? ded : 0m;
                    var salesBase = salesTaxableDict.TryGetValue(devise, out var sb) ? sb : 0m;
                    var refundBase = refundsTaxableDict.TryGetValue(devise, out var rb) ? rb : 0m;
                    var expectedTaxableBase = salesBase - refundBase;

                    // The expected deductible amount is 18% of the 18% base. For example, a base
                    // of 50,000 gives 9,000.
                    var baseRate = taxableBasesPerDeviseAndRate.TryGetValue(devise, out var ratesDict) && ratesDict.ContainsKey(18m) ? ratesDict[18m] : 0m;
                    var expectedTvaDeductible = Math.Round(baseRate * 0.18m, 2);

                    deductibleCheck.Valeurs[$"Base Taxable ({devise})"] = expectedTaxableBase;
                    deductibleCheck.Valeurs[$"TVA Déductible ({devise})"] = expectedTvaDeductible;

                    if (Math.Abs(expectedTvaDeductible - deductible) > 0.01m)
                    {
                        deductibleCheck.IsOk = false;
                        deductibleCheck.Message = $"Écart sur TVA déductible ({devise}) : {(expectedTvaDeductible - deductible):N0} FCFA.";
                    }
                }

                if (deductibleCheck.IsOk)
                    deductibleCheck.Message = "Preuve de la TVA déductible est conforme.";
                result.Checks.Add(deductibleCheck);

                return result;
            }
            finally
            {
                // Only a context created here is disposed of. A caller's context stays usable
                // after return.
                if (disposeDb)
                {
                    await existingDb.DisposeAsync();
                }
            }
        }

        #endregion

        public static Task<JournalEntry> PostVatLiquidationAsync(int year, int month, int userId, AppDbContext? existingDb = null)
        {
            return LiquidateVatAsync(year, month, userId, existingDb);
        }

        public static async Task<JournalEntry> LiquidateVatAsync(int year, int month, int userId, AppDbContext? existingDb = null)
        {
            bool disposeDb = false;
            if (existingDb == null)
            {
                existingDb = new AppDbContext();
                disposeDb = true;
            }

            try
            {
                var monthStart = new DateTime(year, month, 1);
                // The last day of the month is passed as midnight. GetVatSummaryAsync widens it to
                // the day's last tick.
                var monthEnd = monthStart.AddMonths(1).AddDays(-1);

                // 1. Aggregate VAT collected from sales and refunds
                var salesSummary = await GetVatSummaryAsync(monthStart, monthEnd, existingDb);

                // Any failing proof check aborts the settlement before a transaction is opened, so
                // nothing is written.
                var blockingChecks = salesSummary.Checks.Where(c => !c.IsOk).ToList();
                if (blockingChecks.Any())
                {
                    string details = string.Join(" | ", blockingChecks.Select(c => $"{c.Nom} : {c.Message}"));
                    throw new InvalidOperationException($"Liquidation de TVA bloquée car la preuve de la TVA est non conforme : {details}");
                }

                // 2. Aggregate VAT
                var vatEncaissee = Math.Round(salesSummary.Checks.Where(c => c.Nom.Contains("collectée")).SelectMany(c => c.Valeurs.Where(kv => kv.Key.StartsWith("TVA Collectée (FCFA)")).Select(kv => kv.Value)).Sum(), 2);
                var vatDecaissee = Math.Round(salesSummary.Checks.Where(c => c.Nom.Contains("déductible à régulariser")).SelectMany(c => c.Valeurs.Where(kv => kv.Key.StartsWith("TVA Déductible (FCFA)")).Select(kv => kv.Value)).Sum(), 2);

                var soldeRaw = Math.Round(vatEncaissee - vatDecaissee, 2);
                // Exactly one of the amount due and the credit to carry forward can be positive.
                // For example, a balance of −200 gives 0 due and 200 credit.
                var soldeAPayer = Math.Max(0m, soldeRaw);
                var creditReporter = Math.Max(0m, -soldeRaw);

                // When both are zero, collected and deductible VAT are equal and there is nothing
                // to post.
                if (soldeAPayer <= 0 && creditReporter <= 0)
                {
                    throw new InvalidOperationException("Rien à liquider : la TVA collectée est égale à la TVA déductible autorisée à due concurrence.");
                }

                // The nestable transaction lets ReverseAndReliquidateVatAsync wrap this call in
                // its own transaction on the same context.
                using var tx = await existingDb.Database.BeginNestableTransactionAsync();
                try
                {
                    var settings = await GetSettingsAsync(existingDb);
                    var compteId = settings.DefaultAccountId;
                    if (compteId == null)
                    {
                        // When no default account is configured, account 571 is used. If neither
                        // exists, the settlement stops.
                        var fallback = await existingDb.Accounts.FirstOrDefaultAsync(a => a.Numero == "571");
                        if (fallback == null) throw new InvalidOperationException("Un compte de trésorerie/bilan (ex: 571) ou DefaultAccountId doit être configuré pour la liquidation de TVA.");
                        compteId = fallback.Id;
                    }
                    var compteObj = await existingDb.Accounts.FindAsync(compteId);
                    if (compteObj == null) throw new InvalidOperationException("Le compte du moyen de règlement est introuvable.");

                    var entry = new JournalEntry
                    {
                        Numero = AppDbContext.GetNextJournalEntryNumber(existingDb, null, monthEnd.Year),
                        Date = monthEnd,
                        JournalCode = "OD",
                        Piece = $"TVA-{month:00}-{year}",
                        Libelle = $"Liquidation TVA du mois de {month:00}/{year}",
                        ModePaiement = "Virement",
                        CompteBilanId = compteId,
                        Source = "LiquidationTva",
                        CreeParUserId = userId,
                        DateCreation = DateTime.Now
                    };

                    // Debit 4441 with vatEncaissee
                    if (vatEncaissee > 0)
                    {
                        var acc4441 = await existingDb.Accounts.FirstAsync(a => a.Numero == "4441");
                        entry.Lines.Add(new JournalLine { AccountId = acc4441.Id, TiersType = "TVA", TiersNom = "État", Libelle = entry.Libelle, Debit = vatEncaissee, Credit = 0 });
                    }

                    // Credit 4452, 4453 and 4842
                    var comptes = await existingDb.Accounts.Where(a => a.Numero == "4452" || a.Numero == "4453" || a.Numero == "4842").ToDictionaryAsync(a => a.Numero);
                    
                    var dictCalculatedDeductions = new Dictionary<string, decimal>();
                    
                    // Adds the amount to the running total used for rounding and also posts a
                    // provisional line. Those lines are discarded when the entry is rebuilt after
                    // rounding.
                    void AddCalculatedDeduction(string acctNum, decimal montant)
                    {
                        // Zero amounts are skipped, so no account gets an empty total or line.
                        if (montant == 0) return;
                        if (!dictCalculatedDeductions.ContainsKey(acctNum))
                            dictCalculatedDeductions[acctNum] = 0m;
                        dictCalculatedDeductions[acctNum] += montant;
                        
                        if (comptes.TryGetValue(acctNum, out var acc))
                        {
                            entry.Lines.Add(new JournalLine { AccountId = acc.Id, TiersType = "TVA", TiersNom = "État", Libelle = entry.Libelle, Debit = 0, Credit = montant });
                        }
                    }
                    
                    // Adds only to the running totals used for rounding, without creating a
                    // journal line.
                    void AddCalculatedDeductionTemp(string acctNum, decimal montant)
                    {
                        if (montant == 0) return;
                        if (!dictCalculatedDeductions.ContainsKey(acctNum))
                            dictCalculatedDeductions[acctNum] = 0m;
                        dictCalculatedDeductions[acctNum] += montant;
                    }

                    if (comptes.ContainsKey("4452"))
                    {
                        var vatDueImmo = Math.Round(salesSummary.DeductibleTvaDue.FirstOrDefault(kv => kv.Key.Contains("Immobilisations") || kv.Key.Contains("_VAT")).Value, 2);
                        AddCalculatedDeduction("4452", vatDueImmo);
                    }
                    if (comptes.ContainsKey("4453"))
                    {
                        var vatDueBien = Math.Round(salesSummary.DeductibleTvaDue.FirstOrDefault(kv => kv.Key.Contains("Biens et") || kv.Key.Contains("_VAT") == false && kv.Key.Contains("Biens")).Value, 2);
                        AddCalculatedDeduction("4453", vatDueBien);
                    }
                    if (comptes.ContainsKey("4842"))
                    {
                        var vatDueServ = Math.Round(salesSummary.DeductibleTvaDue.FirstOrDefault(kv => kv.Key.Contains("Services")).Value, 2);
                        AddCalculatedDeduction("4842", vatDueServ);
                    }
                    
                    // RatioDeduction is a percentage. For example, 80 becomes 0.8.
                    var autorisedRatio = salesSummary.RatioDeduction / 100m;

                    var pretExo = salesSummary.ImmobilisationsAcquisesDroitDeduction
                        .Where(kv => kv.Key.Contains("(Non taxé)"))
                        .Sum(kv => kv.Value);

                    var immoFacturesIds = salesSummary.ImmobilisationsFacturesDroitDeduction
                        .Select(kv => kv.Key)
                        .ToList();

                    var immobilisationsNonCedees = await existingDb!.Immobilisations
                        .Include(i => i.Product)
                        .Where(i => i.Actif 
                                    && i.DateAcquisition.Date <= monthEnd.Date
                                    && (i.Cessions.All(c => c.DateCession.Date > monthEnd.Date)))
                        .ToListAsync();

                    foreach (var immo in immobilisationsNonCedees)
                    {
                        // Assets already covered by an invoice, and assets acquired outside the
                        // settled month, are skipped.
                        if (immoFacturesIds.Contains(immo.Id) || immo.DateAcquisition.Year != year || immo.DateAcquisition.Month != month)
                            continue;

                        var jrnln = immo.Product?.Journal ?? "";
                        var accountCptExo = comptes.Values.FirstOrDefault(a => a.Numero.StartsWith("443") && a.Libelle.ToLowerInvariant().Contains("exon")) 
                                             ?? comptes.Values.FirstOrDefault(a => a.Numero.StartsWith("443"));

                        switch (jrnln)
                        {
                            case "AC":
                            case "HA":
                                // 18% of the original value, scaled by the deduction ratio. For
                                // example, 100,000 at a ratio of 0.8 gives 14,400.
                                AddCalculatedDeduction("4452", Math.Round(immo.ValeurOrigine * 0.18m * autorisedRatio, 2));
                                break;
                            case "ICE":
                                AddCalculatedDeduction("4453", Math.Round(immo.ValeurOrigine * 0.18m * autorisedRatio, 2));
                                break;
                            case "IS":
                                AddCalculatedDeduction("4842", Math.Round(immo.ValeurOrigine * 0.18m * autorisedRatio, 2));
                                break;
                            case "EEOI":
                                AddCalculatedDeduction("4452", Math.Round(immo.ValeurOrigine * 0.18m * autorisedRatio, 2));
                                break;
                            default:
                                if (accountCptExo != null)
                                {
                                    var amtRawExo = immo.ValeurOrigine * 0.18m * autorisedRatio;
                                    entry.Lines.Add(new JournalLine { AccountId = accountCptExo.Id, TiersType = "TVA", TiersNom = "État", Libelle = entry.Libelle, Debit = 0, Credit = Math.Round(amtRawExo, 2) });
                                    pretExo += Math.Round(immo.ValeurOrigine * 0.18m, 2);
                                }
                                break;
                        }
                    }

                    // 2. Exempt block
                    if (pretExo > 0)
                    {
                        var accountExo = comptes.Values.FirstOrDefault(a => a.Numero.StartsWith("443") && a.Libelle.ToLowerInvariant().Contains("exon")) 
                                         ?? comptes.Values.FirstOrDefault(a => a.Numero.StartsWith("443"));
                                        
                        if (accountExo != null)
                        {
                            var dictExo = salesSummary.ImmobilisationsAcquisesDroitDeduction.Where(kv => kv.Key.Contains("(Non taxé)")).ToList();
                            decimal sumExo = dictExo.Sum(kv => kv.Value);
                            decimal runningRawExo = 0m;
                            
                            foreach (var kv in dictExo)
                            {
                                // Each exempt item gets the same share of pretExo that its value
                                // has in the exempt total. For example, items of 300 and 100 take
                                // 75% and 25%.
                                var rawAmt = pretExo * autorisedRatio * (kv.Value / sumExo);
                                entry.Lines.Add(new JournalLine { AccountId = accountExo.Id, TiersType = "TVA", TiersNom = "État", Libelle = entry.Libelle, Debit = 0, Credit = Math.Round(rawAmt, 2) });
                                runningRawExo += rawAmt;
                            }
                        }
                    }

                    // 3. Taxed block
                    if (immoFacturesIds.Count > 0)
                    {
                        var immosFactures = await existingDb!.Immobilisations
                            .Include(i => i.Product)
                            .Where(i => immoFacturesIds.Contains(i.Id))
                            .ToListAsync();

                        decimal sumVatDueImmo = 0m;
                        decimal sumVatDueBien = 0m;
                        decimal sumVatDueServ = 0m;

                        foreach (var immo in immosFactures)
                        {
                            var jrnln = immo.Product?.Journal ?? "";
                            var amountFactureImmo = salesSummary.ImmobilisationsFacturesDroitDeduction[immo.Id];
                            // An asset without its own rate is assumed to be at 18%.
                            var rate = immo.TauxTva ?? 18m;
                            // The invoiced amount includes VAT, so the net base is found by
                            // dividing by 1 + rate. For example, 118 at 18% gives a base of 100
                            // and VAT of 18.
                            var taxableBase = amountFactureImmo / (1m + rate / 100m);
                            var vatDue = taxableBase * (rate / 100m);

                            switch (jrnln)
                            {
                                case "AC":
                                case "HA":
                                    sumVatDueImmo += vatDue;
                                    break;
                                case "ICE":
                                    sumVatDueBien += vatDue;
                                    break;
                                case "IS":
                                    sumVatDueServ += vatDue;
                                    break;
                                case "EEOI":
                                    sumVatDueImmo += vatDue;
                                    break;
                            }
                        }

                        var rawImmo = Math.Round(sumVatDueImmo * autorisedRatio, 2);
                        if (comptes.ContainsKey("4452"))
                        {
                            AddCalculatedDeductionTemp("4452", rawImmo);
                        }

                        var rawBien = Math.Round(sumVatDueBien * autorisedRatio, 2);
                        if (comptes.ContainsKey("4453"))
                        {
                            AddCalculatedDeductionTemp("4453", rawBien);
                        }

                        var rawServ = Math.Round(sumVatDueServ * autorisedRatio, 2);
                        if (comptes.ContainsKey("4842"))
                        {
                            AddCalculatedDeductionTemp("4842", rawServ);
                        }
                    }

                    // c. Round with Hare-Niemeyer
                    var roundedCredits = FiscalTvaService.RoundWithHareNiemeyer(dictCalculatedDeductions, existingDb);

                    // Override lines in the journal entry to use these rounded deductions
                    entry.Lines.Clear();

                    // Debit 4441 with vatEncaissee (only if non-zero!)
                    if (vatEncaissee > 0)
                    {
                        var acc4441 = await existingDb.Accounts.FirstAsync(a => a.Numero == "4441");
                        entry.Lines.Add(new JournalLine { AccountId = acc4441.Id, TiersType = "TVA", TiersNom = "État", Libelle = entry.Libelle, Debit = vatEncaissee, Credit = 0 });
                    }

                    // Credit 4452, 4453, 4842 with rounded values
                    if (comptes.TryGetValue("4452", out var compte4452) && roundedCredits.TryGetValue("4452", out var v4452) && v4452 > 0)
                    {
                        entry.Lines.Add(new JournalLine { AccountId = compte4452.Id, TiersType = "TVA", TiersNom = "État", Libelle = entry.Libelle, Debit = 0, Credit = v4452 });
                    }
                    if (comptes.TryGetValue("4453", out var compte4453) && roundedCredits.TryGetValue("4453", out var v4453) && v4453 > 0)
                    {
                        entry.Lines.Add(new JournalLine { AccountId = compte4453.Id, TiersType = "TVA", TiersNom = "État", Libelle = entry.Libelle, Debit = 0, Credit = v4453 });
                    }
                    if (comptes.TryGetValue("4842", out var compte4842) && roundedCredits.TryGetValue("4842", out var v4842) && v4842 > 0)
                    {
                        entry.Lines.Add(new JournalLine { AccountId = compte4842.Id, TiersType = "TVA", TiersNom = "État", Libelle = entry.Libelle, Debit = 0, Credit = v4842 });
                    }

                    // This stops the settlement when neither a debit on 4441 nor any positive
                    // credit remains after rounding.
                    if (entry.Lines.Count == 0) throw new InvalidOperationException("Aucune ligne de TVA à liquider pour la période sélectionnée.");

                    // TVA sur paiements exonérés
                    decimal exoPaymentTax = 0m;
                    foreach (var kv in salesSummary.ExemptPaymentsCash)
                    {
                        exoPaymentTax += Math.Round(kv.Value, 2);
                    }
                    foreach (var kv in salesSummary.ExemptPaymentsCheck)
                    {
                        exoPaymentTax += Math.Round(kv.Value, 2);
                    }
                    if (exoPaymentTax > 0)
                    {
                        if (comptes.TryGetValue("4455", out var acc4455Exo))
                        {
                            entry.Lines.Add(new JournalLine { AccountId = acc4455Exo.Id, TiersType = "TVA", TiersNom = "État", Libelle = entry.Libelle + " (TVA sur paiements exonérés)", Debit = 0, Credit = exoPaymentTax });
                        }
                    }

                    // Third party detail
                    var clientsTiers = await existingDb.Sales
                        .Include(s => s.Client)
                        .Where(s => s.DateVente.Year == year && s.DateVente.Month == month
                                 && (s.Statut == "Payée" || s.Statut == "Partielle")
                                 && s.Client != null
                                 && s.Client.Identifiant != "CLIENT_COMPTANT_DIRECT")
                        .Select(s => new { s.ClientId, Nom = s.Client!.Nom + " " + s.Client.Prenom })
                        .Distinct()
                        .ToListAsync();

                    if (vatEncaissee > 0 && clientsTiers.Any())
                    {
                        var firstClient = clientsTiers.First();
                        var addBreakdown = string.Join(" / ", clientsTiers.Select(c => $"{c.ClientId}: {c.Nom}"));
                        // The client breakdown is attached to the first debit line, which is the
                        // 4441 line when it exists.
                        var line = entry.Lines.FirstOrDefault(l => l.Debit > 0);
                        if (line != null)
                        {
                            line.TiersId = firstClient.ClientId;
                            line.TiersNom = addBreakdown;
                        }
                    }

                    // Balance is validated before the entry is added, so an unbalanced entry is
                    // never tracked for saving.
                    ValidateEntryBalance(entry);
                    existingDb.JournalEntries.Add(entry);

                    // Persist VAT due per category
                    if (comptes.TryGetValue("4452", out var c4452))
                    {
                        foreach (var kv in salesSummary.DeductibleTvaDue.Where(kv => kv.Key.Contains("Immobilisations") || kv.Key.Contains("_VAT")))
                        {
                            existingDb.Add(new TvaReglement
                            {
                                Annee = year,
                                Mois = month,
                                ProductId = null, // Total category, no product ID
                                CompteTvaId = c4452.Id,
                                MontantBase = kv.Value,
                                MontantTva = kv.Value * 0.18m,
                                DateLiquidation = DateTime.Now,
                                EcritureId = null // To be set after save
                            });
                        }
                    }

                    if (comptes.TryGetValue("4453", out var c4453))
                    {
                        foreach (var kv in salesSummary.DeductibleTvaDue.Where(kv => kv.Key.Contains("Biens et")))
                        {
                            existingDb.Add(new TvaReglement
                            {
                                Annee = year,
                                Mois = month,
                                ProductId = null,
                                CompteTvaId = c4453.Id,
                                MontantBase = kv.Value,
                                MontantTva = kv.Value * 0.18m,
                                DateLiquidation = DateTime.Now
                            });
                        }
                    }

                    if (comptes.TryGetValue("4842", out var c4842))
                    {
                        foreach (var kv in salesSummary.DeductibleTvaDue.Where(kv => kv.Key.Contains("Services")))
                        {
                            existingDb.Add(new TvaReglement
                            {
                                Annee = year,
                                Mois = month,
                                ProductId = null,
                                CompteTvaId = c4842.Id,
                                MontantBase = kv.Value,
                                MontantTva = kv.Value * 0.18m,
                                DateLiquidation = DateTime.Now
                            });
                        }
                    }

                    await existingDb.SaveChangesAsync();

                    // Set EcritureId on the persisted TvaReglement rows
                    if (entry.Id != 0)
                    {
                        var reglements = await existingDb.UserTvaReglements.Where(r => r.Annee == year && r.Mois == month && r.EcritureId == null).ToListAsync();
                        foreach (var r in reglements) r.EcritureId = entry.Id;
                        await existingDb.SaveChangesAsync();
                    }

                    await tx.CommitAsync();
                    // Cloud sync is requested only after commit, so a rollback never triggers it.
                    CloudSync.RequestCatalogSync(false);

                    LoggerService.Log("CPTA_LIQUIDATION_TVA", $"Liquidation TVA de {month:00}/{year} validée pour l'utilisateur {userId} (Montant Dû: {soldeAPayer} FCFA, Crédit: {creditReporter} FCFA)");

                    return entry;
                }
                catch
                {
                    // Rolling back undoes every write made in this transaction, including the
                    // first save.
                    await tx.RollbackAsync();
                    throw;
                }
            }
            finally
            {
                if (disposeDb)
                {
                    await existingDb.DisposeAsync();
                }
            }
        }

        public static async Task<JournalEntry> ReverseAndReliquidateVatAsync(int year, int month, int userId, AppDbContext? existingDb = null)
        {
            bool dispose = false;
            var db = existingDb;
            if (db == null)
            {
                db = new AppDbContext();
                dispose = true;
            }

            try
            {
                using var tx = await db.Database.BeginNestableTransactionAsync();
                try
                {
                    // Find the active VAT liquidation entry for this month
                    var existingLiq = await db.JournalEntries
                        .Where(e => e.Source == "LiquidationTva" && !e.EstContrePassee && e.Date.Year == year && e.Date.Month == month)
                        .FirstOrDefaultAsync();

                    if (existingLiq != null)
                    {
                        // Reverse it
                        await ReverseEntryAsync(existingLiq.Id, existingLiq.Date, "Obsolescence liquidation TVA", userId, db);
                    }

                    // Re-liquidate this month
                    var newLiq = await LiquidateVatAsync(year, month, userId, db);

                    await tx.CommitAsync();
                    return newLiq;
                }
                catch
                {
                    await tx.RollbackAsync();
                    throw;
                }
            }
            finally
            {
                if (dispose)
                {
                    await db.DisposeAsync();
                }
            }
        }

        public static async Task<JournalEntry> RecordVatPaymentAsync(DateTime date, decimal montant, int treasuryAccountId, string reference, int userId, AppDbContext? existingDb = null)
        {
            bool dispose = false;
            var db = existingDb;
            if (db == null)
            {
                db = new AppDbContext();
                dispose = true;
            }

            try
            {
                using var tx = await db.Database.BeginNestableTransactionAsync();
                try
                {
                    var settings = await GetSettingsAsync(db);
                    var account4441 = await db.Accounts.FirstAsync(a => a.Numero == "4441");

                    var entry = new JournalEntry
                    {
                        Numero = AppDbContext.GetNextJournalEntryNumber(db, null, date.Year),
                        Date = date,
                        JournalCode = "OD",
                        Piece = reference,
                        Libelle = $"Règlement TVA état {reference}",
                        ModePaiement = "Virement",
                        CompteBilanId = treasuryAccountId,
                        Source = "Regularisation",
                        CreeParUserId = userId,
                        DateCreation = DateTime.Now
                    };

                    // Debit 4441 and credit the treasury account for the same amount. The entry is
                    // balanced by construction.
                    entry.Lines.Add(new JournalLine { AccountId = account4441.Id, TiersType = "TVA", TiersNom = "État", Libelle = entry.Libelle, Debit = montant, Credit = 0 });

                    // The treasury account is checked only after the debit line has been built. A
                    // missing account still aborts the whole entry before anything is saved.
                    var trAccount = await db.Accounts.FindAsync(treasuryAccountId);
                    if (trAccount == null) throw new InvalidOperationException("Compte de trésorerie introuvable.");

                    entry.Lines.Add(new JournalLine { AccountId = treasuryAccountId, TiersType = "TVA", TiersNom = "État", Libelle = entry.Libelle, Debit = 0, Credit = montant });

                    ValidateEntryBalance(entry);
                    db.JournalEntries.Add(entry);
                    await db.SaveChangesAsync();

                    await tx.CommitAsync();
                    CloudSync.RequestCatalogSync(false);

                    return entry;
                }
                catch
                {
                    await tx.RollbackAsync();
                    throw;
                }
            }
            finally
            {
                if (dispose)
                {
                    await db.DisposeAsync();
                }
            }
        }

        #region 9. Clôture annuelle - pré-contrôles (Étape 5.2)

        /// <summary>
        /// Contrôles bloquants effectués avant d'autoriser la clôture d'un exercice :
        /// cohérence comptable, écritures en attente, ventes en brouillon et
        /// absence de liquidation de TVA sur une période mensuelle.
        /// </summary>
        public static async Task<ClosingPreCheckResult> GetClosingPreChecksAsync(int fiscalYearId, AppDbContext? existingDb = null)
        {
            bool dispose = false;
            var db = existingDb;
            if (db == null)
            {
                db = new AppDbContext();
                dispose = true;
            }

            try
            {
                var fy = await db.FiscalYears.FindAsync(fiscalYearId);
                if (fy == null) throw new InvalidOperationException("Exercice comptable introuvable.");

                var result = new ClosingPreCheckResult();

                // 1. Cohérence comptable globale
                var consistency = await CheckConsistencyAsync(fy.DateDebut, fy.DateFin, db);
                result.Items.Add(new ClosingPreCheckItem
                {
                    Titre = "Contrôles de cohérence comptable",
                    Description = "Tous les audits de conciliation doivent être conformes.",
                    IsOk = consistency.GlobalConforme,
                    Details = consistency.GlobalConforme ? "Tous les contrôles sont au vert ✓" : "Des écarts de conciliation ont été détectés."
                });

                // 2. Écritures en attente de reclassement
                var reclassifyQuery = db.JournalEntries.Where(e => e.FiscalYearId == fy.Id && e.AReclasser && !e.EstContrePassee);
                int reclassify = await reclassifyQuery.CountAsync();
                result.ReclassifyCount = reclassify;
                result.Items.Add(new ClosingPreCheckItem
                {
                    Titre = "Écritures à reclasser (Comptes d'attente)",
                    Description = "Aucune écriture d'attente ne doit subsister avant la clôture.",
                    IsOk = reclassify == 0,
                    Details = reclassify == 0 ? "Aucune écriture en attente ✓" : $"{reclassify} écriture(s) en attente de reclassement."
                });

                // 3. Ventes en brouillon sur l'exercice
                // Aligner sur les limites exactes de l'exercice comptable (début à minuit, fin juste avant minuit)
                var fyStart = fy.DateDebut.Date;
                // The year end is taken at its last tick, so drafts dated on the final day are
                // counted.
                var fyEnd = fy.DateFin.Date.AddDays(1).AddTicks(-1);
                var draftSalesQuery = db.Sales.Where(s => s.DateVente >= fyStart && s.DateVente <= fyEnd && s.Statut == "Brouillon");
                int draftSales = await draftSalesQuery.CountAsync();
                result.DraftSalesCount = draftSales;
                result.Items.Add(new ClosingPreCheckItem
                {
                    Titre = "Ventes en attente (Brouillons)",
                    Description = "Toutes les ventes de la période doivent être validées ou annulées.",
                    IsOk = draftSales == 0,
                    Details = draftSales == 0 ? "Aucun brouillon de vente ✓" : $"{draftSales} vente(s) en brouillon à valider ou supprimer."
                });

                // 4. Liquidation de TVA mensuelle manquante
                var missingMonths = new List<(int Year, int Month)>();
                var curMonth = new DateTime(fy.DateDebut.Year, fy.DateDebut.Month, 1);
                var endMonth = new DateTime(fy.DateFin.Year, fy.DateFin.Month, 1);

                while (curMonth <= endMonth)
                {
                    var monthStart = curMonth;
                    // The month end is taken at its last tick, the same way the fiscal-year bounds
                    // are.
                    var monthEnd = new DateTime(curMonth.Year, curMonth.Month, DateTime.DaysInMonth(curMonth.Year, curMonth.Month)).AddDays(1).AddTicks(-1);

                    // Check if month has TVA movements
                    var linesWithVat = db.JournalLines
                        .Include(l => l.Entry)
                        .Include(l => l.Account)
                        .Where(l => l.Entry != null
                                 && l.Entry.Date >= monthStart
                                 && l.Entry.Date <= monthEnd
                                 && !l.Entry.EstContrePassee
                                 && l.Entry.ContrePasseDeId == null
                                 && l.Entry.Source != "LiquidationTva"
                                 && l.Account != null
                                 && (l.Account.Numero == "4431" || l.Account.Numero == "4452"));

                    // A month with no VAT lines on 4431 or 4452 never requires a settlement.
                    if (await linesWithVat.AnyAsync())
                    {
                        var hasLiquidation = await db.JournalEntries
                            .AnyAsync(e => e.Source == "LiquidationTva" && !e.EstContrePassee && e.Date.Year == curMonth.Year && e.Date.Month == curMonth.Month);

                        if (!hasLiquidation)
                        {
                            missingMonths.Add((curMonth.Year, curMonth.Month));
                        }
                    }
                    curMonth = curMonth.AddMonths(1);
                }

                result.MissingVatLiquidationsCount = missingMonths.Count;
                result.MissingVatMonths = missingMonths;
                result.Items.Add(new ClosingPreCheckItem
                {
                    Titre = "Liquidations mensuelles de TVA",
                    Description = "Chaque mois de l'exercice doit faire l'objet d'une liquidation de TVA.",
                    IsOk = missingMonths.Count == 0,
                    Details = missingMonths.Count > 0
                        ? $"{missingMonths.Count} liquidation(s) de TVA manquante(s) (ex: {string.Join(", ", missingMonths.Take(3).Select(m => $"{m.Month:D2}/{m.Year}"))})."
                        : "Toutes les liquidations de TVA sont enregistrées ✓"
                });

                // Warnings
                if (reclassify > 0) result.Warnings.Add($"{reclassify} écriture(s) en compte d'attente restent à reclasser.");
                if (draftSales > 0) result.Warnings.Add($"{draftSales} vente(s) sont encore au statut Brouillon.");
                if (missingMonths.Count > 0) result.Warnings.Add($"{missingMonths.Count} liquidation(s) de TVA manquante(s) sur l'exercice.");

                return result;
            }
            finally
            {
                if (dispose) await db.DisposeAsync();
            }
        }

        #endregion

        #region 10. Inventaire de clôture - confrontation des stocks (Étape 5.3)

        /// <summary>
        /// Reconstitue le stock de chaque article à une date donnée à partir de ses enregistrements
        /// de mouvements de stock (ventes, réceptions, entrées/sorties manuelles, inventaires, etc.).
        /// Pour chaque article, on retient le mouvement le plus récent antérieur ou égal à la date
        /// cible : sa valeur après mouvement.
        /// </summary>
        public static async Task<ClosingInventoryResult> GetClosingInventoryAsync(AppDbContext? existingDb = null, DateTime? asOf = null)
        {
            bool dispose = false;
            var db = existingDb;
            if (db == null)
            {
                db = new AppDbContext();
                dispose = true;
            }

            try
            {
                var settings = await GetSettingsAsync(db);
                var cutoff = asOf ?? DateTime.Now;

                // Valeur du stock final (Comptabilité Générale) : somme des montants des écritures
                // débitrices sur comptes 31 à 37 non contre-passées, moins les montants des écritures
                // créditrices correspondantes.
                var stockAccounts = await db.Accounts
                    .Where(a => !a.EstTitre && a.Numero.Length >= 2 &&
                                (a.Numero.StartsWith("31") || a.Numero.StartsWith("32") || a.Numero.StartsWith("33") ||
                                 a.Numero.StartsWith("34") || a.Numero.StartsWith("35") || a.Numero.StartsWith("36") ||
                                 a.Numero.StartsWith("37")))
                    .Select(a => a.Id)
                    .ToListAsync();

                decimal stockComptable = 0m;
                if (stockAccounts.Count > 0)
                {
                    // The accounting stock value is the net balance of the 31 to 37 accounts
                    // across all dates, with reversed and reversing entries excluded.
                    var stockMovements = await db.JournalLines
                        .Include(l => l.Entry)
                        .Where(l => l.Entry != null && !l.Entry.EstContrePassee && l.Entry.ContrePasseDeId == null
                                 && stockAccounts.Contains(l.AccountId))
                        .Select(l => new { l.Debit, l.Credit })
                        .ToListAsync();

                    decimal sumDebit = stockMovements.Sum(m => m.Debit);
                    decimal sumCredit = stockMovements.Sum(m => m.Credit);
                    stockComptable = sumDebit - sumCredit;
                }

                // This stays zero, and it is the value reported as StockMouvement.
                var stockMouvement = 0m;

                // Charger tous les articles non archivés à inventorier.
                var produits = (await db.Products
                    .Where(p => !p.EstArchive && p.TypeProduit != "Service")
                    .ToListAsync())
                    .Where(p => settings.InventaireInclureLesServices || p.TypeProduit != "Service")
                    .Where(p => settings.InventaireInclureStockZero || p.Stock != 0)
                    .ToList();

                // Charger toutes les déclinaisons non archivées.
                var allVariants = await db.ProductVariants
                    .Where(v => !v.EstArchive)
                    .ToListAsync();

                if (!settings.InventaireInclureStockZero)
                    allVariants = allVariants.Where(v => v.Stock != 0).ToList();

                var result = new ClosingInventoryResult();

                // Charger tous les mouvements jusqu'à la date de coupure pour éviter N+1.
                var variantIds = allVariants.Select(v => v.Id).ToList();
                var movements = await db.MouvementsStocks
                    .Where(m => m.DateMouvement <= cutoff &&
                                ((m.ProductId != null && (m.VariantId == null || !variantIds.Contains(m.VariantId.Value))) ||
                                 (m.VariantId != null && variantIds.Contains(m.VariantId.Value))))
                    .OrderBy(m => m.DateMouvement)
                    .ThenBy(m => m.Id)
                    .ToListAsync();

                var movementsByProduct = movements
                    .Where(m => m.ProductId != null && (m.VariantId == null || !variantIds.Contains(m.VariantId.Value)))
                    .GroupBy(m => m.ProductId!.Value)
                    .ToDictionary(g => g.Key, g => g.ToList());

                var movementsByVariant = movements
                    .Where(m => m.VariantId != null && variantIds.Contains(m.VariantId.Value))
                    .GroupBy(m => m.VariantId!.Value)
                    .ToDictionary(g => g.Key, g => g.ToList());

                // Calculer pour chaque produit sans variante sa valeur à la date coupure.
                foreach (var p in produits)
                {
                    var hadVariants = allVariants.Any(v => v.ProductId == p.Id);
                    // Products with variants are counted only once, through their variant lines.
                    if (hadVariants) continue; // traité dans la boucle des variantes

                    var ligne = BuildClosingInventoryLine(p, null, movementsByProduct, movementsByVariant);
                    result.Lignes.Add(ligne);

                    switch (ligne.EndPeriodStatus)
                    {
                        case EndPeriodStockStatus.Critical:
                            result.NombreCritiques++;
                            result.TotalCritique += ligne.ValeurMouvement;
                            break;
                        case EndPeriodStockStatus.LowStock:
                            result.NombreFaibles++;
                            result.TotalFaible += ligne.ValeurMouvement;
                            break;
                        default:
                            result.NombreNormaux++;
                            result.TotalNormal += ligne.ValeurMouvement;
                            break;
                    }
                    if (ligne.ControleAService) result.NombreAService++;
                }

                // Calculer pour les produits qui ont des variantes chaque ligne individuelle.
                foreach (var v in allVariants)
                {
                    var p = produits.FirstOrDefault(x => x.Id == v.ProductId);
                    // Variants whose product was filtered out above are left out too.
                    if (p == null) continue; // variante d'un produit exclu

                    var ligne = BuildClosingInventoryLine(p, v, movementsByProduct, movementsByVariant);
                    result.Lignes.Add(ligne);

                    switch (ligne.EndPeriodStatus)
                    {
                        case EndPeriodStockStatus.Critical:
                            result.NombreCritiques++;
                            result.TotalCritique += ligne.ValeurMouvement;
                            break;
                        case EndPeriodStockStatus.LowStock:
                            result.NombreFaibles++;
                            result.TotalFaible += ligne.ValeurMouvement;
                            break;
                        default:
                            result.NombreNormaux++;
                            result.TotalNormal += ligne.ValeurMouvement;
                            break;
                    }
                    if (ligne.ControleAService) result.NombreAService++;
                }

                result.AsOf = cutoff;
                result.StockComptable = stockComptable;
                result.StockMouvement = stockMouvement;
                // The gap is the inventory total minus the accounting balance. A positive value
                // means the inventory is higher.
                result.Ecart = result.ValeurTotale - stockComptable;

                return result;
            }
            finally
            {
                if (dispose) await db.DisposeAsync();
            }
        }

        #endregion

        #region 11. Aperçu des écritures de clôture (Étape 5.4)

        private static bool ChangesAverageCost(ClosingMovement m)
        {
            // Conforme VSC/VSM et CGI Togo (applicable dès 1er janvier 2026) : seuls les mouvements
            // d'entrée (réception fournisseur, stock initial ou ajustement d'inventaire positif)
            // modifient le PMP. La sortie (vente, perte) ne le modifie PAS — elle décrémente
            // simplement le stock à sa valeur unitaire courante.
            return m.Variation > 0m && (m.MotifCode == "Reception" || m.MotifCode == "StockInitial" || m.MotifCode == "Autre");
        }

        /// <summary>
        /// Recalcule le PMP à l'instant <paramref name="cutoff"/> en rejouant uniquement les
        /// mouvements d'entrée postérieurs à la date de clôture, dans l'ordre anté-chronologique
        /// (le plus récent d'abord). Conforme VSC : on ne remonte pas plus loin que nécessaire ;
        /// la boucle s'arrête dès qu'elle trouve l'entrée antérieure la plus récente à la
        /// date de clôture.
        /// </summary>
        private static async Task<(decimal PumpAt, bool Invalidated)> PumpAtAsync(AppDbContext db, int productId, int? variantId,
            DateTime cutoff, decimal currentPump, List<ClosingMovement> later)
        {
            decimal stockLater = 0m;
            try
            {
                var stockQuery = db.MouvementsStocks.Where(m => m.DateMouvement <= cutoff && m.ProductId == productId);
                if (variantId != null) stockQuery = stockQuery.Where(m => m.VariantId == variantId.Value);
                else stockQuery = stockQuery.Where(m => m.VariantId == null);
                // The starting quantity is the count of movement rows up to the cutoff, not a sum
                // of their variations. If the query throws, the count falls back to zero, and the
                // first outgoing movement then ends the loop as invalidated.
                stockLater = await stockQuery.CountAsync();
            }
            catch { stockLater = 0m; }

            decimal workingPump = currentPump;
            bool invalidated = false;

            // The list reaches this method newest first, so iterating from the end visits the
            // oldest later movement first. Each call therefore ends at the first movement that
            // stops the loop.
            for (int i = later.Count - 1; i >= 0; i--)
            {
                var m = later[i];

                // Sortie alors que le stock est déjà nul (hors période) : le PMP n'est
                // plus fiable ; on bascule sur le coût moyen de la période uniquement.
                if (stockLater <= 0m && m.Variation < 0m)
                {
                    invalidated = true;
                    break;
                }

                // Outgoing movements, and incoming ones whose motif does not change the average
                // cost, only move the running quantity.
                if (!ChangesAverageCost(m))
                {
                    stockLater -= m.Variation;
                    continue;
                }

                // Entrée antérieure à la clôture → c'est le PMP actif à la date de clôture.
                var net = stockLater - m.Variation;
                // A zero or negative remaining quantity would give a meaningless weight in the
                // blend below, so the loop stops without blending.
                if (net <= 0m)
                {
                    invalidated = true;
                    break;
                }

                // Blends the current average cost with the cost of the most recent qualifying
                // entry, weighted by quantity. For example, stockLater 10, Variation 4 at Pump 500
                // and workingPump 400 give net 6, so (6×400 + 4×500) / 10 = 440. Only the first
                // qualifying entry met is applied before the loop stops.
                workingPump = ((net * workingPump) + (m.Variation * m.Pump)) / stockLater;
                invalidated = true;
                break;
            }

            return (workingPump, invalidated);
        }

        /// <summary>
        /// Génère l'aperçu des écritures de clôture :
        /// - Annulation du stock initial (compte 3x crédités au stock initial)
        /// - Constatation du stock final (débit 3x pour le stock final estimé)
        /// - Solde des comptes de produits (7x) et de charges (6x)
        /// Le stock final est valorisé au PMP estimé en fin d'exercice : stock actuel multiplié par
        /// le prix d'achat moyen pondéré de chaque article, tenant compte des entrées et sorties de stock.
        /// </summary>
        public static async Task<ClosingEntriesPreview> PreviewClosingEntriesAsync(int fiscalYearId, decimal finalStockValue, AppDbContext? existingDb = null)
        {
            bool disposeDb = false;
            if (existingDb == null)
            {
                existingDb = new AppDbContext();
                disposeDb = true;
            }

            try
            {
                var fy = await existingDb.FiscalYears.FindAsync(fiscalYearId);
                if (fy == null) throw new InvalidOperationException("Exercice comptable introuvable.");

                var fyStart = fy.DateDebut.Date;
                var fyEnd = fy.DateFin.Date.AddDays(1).AddTicks(-1);

                // Mouvements de stock de l'exercice (ordre chronologique, tie-break sur Id).
                var movements = await existingDb.MouvementsStocks
                    .Where(m => m.DateMouvement >= fyStart && m.DateMouvement <= fyEnd)
                    .OrderBy(m => m.DateMouvement)
                    .ThenBy(m => m.Id)
                    .ToListAsync();

                var productIdsWithMoves = movements.Where(m => m.ProductId != null).Select(m => m.ProductId!.Value).Distinct().ToList();
                var products = (await existingDb.Products
                    .Where(p => productIdsWithMoves.Contains(p.Id))
                    .ToListAsync())
                    .ToDictionary(p => p.Id);

                var variantIdsWithMoves = movements.Where(m => m.VariantId != null).Select(m => m.VariantId!.Value).Distinct().ToList();
                var variants = (await existingDb.ProductVariants
                    .Where(v => variantIdsWithMoves.Contains(v.Id))
                    .ToListAsync())
                    .ToDictionary(v => v.Id);

                // Stock valorisé au PMP actuel de chaque article : stock réel de l'article (variantes
                // non archivées incluses, comme l'inventaire) multiplié par son PMP actuel. Les
                // mouvements postérieurs à la date de clôture sont rejoués pour retrouver le PMP à
                // cette date (VSC/VSM n.19) sans re-parcourir tout l'historique depuis l'origine.
                var stockFinalCurrent = 0m;
                // Products flagged EstInventorie are left out of the valuation after loading, both
                // as products and as the parents of variants.
                var produitsActifs = (await existingDb.Products.Where(p => !p.EstArchive && p.TypeProduit != "Service").ToListAsync()).Where(p => !p.EstInventorie).ToList();
                // Dereferencing Product assumes every non-archived variant has its product loaded
                // through the Include.
                var variantsActives = (await existingDb.ProductVariants.Include(v => v.Product).Where(v => !v.EstArchive).ToListAsync()).Where(v => !v.Product!.EstInventorie).ToList();

                foreach (var p in produitsActifs)
                {
                    var hadVariants = variantsActives.Any(v => v.ProductId == p.Id);
                    if (!hadVariants)
                    {
                        // A product that has variants is valued only through its variants, so its
                        // own stock is not counted twice.
                        stockFinalCurrent += p.Stock * p.PUMP;
                    }
                }

                foreach (var v in variantsActives)
                {
                    stockFinalCurrent += v.Stock * v.PUMP;
                }

                // Mouvements postérieurs à la clôture, à rejouer pour retrouver le PMP à fyEnd.
                var later = await existingDb.MouvementsStocks
                    .Where(m => m.DateMouvement > fyEnd && m.ProductId != null)
                    .OrderByDescending(m => m.DateMouvement)
                    .ThenByDescending(m => m.Id)
                    .ToListAsync();

                var groupsLater = later
                    .GroupBy(m => m.VariantId != null ? $"v_{m.VariantId.Value}" : $"p_{m.ProductId!.Value}")
                    .Select(g =>
                    {
                        var first = g.First();
                        return new
                        {
                            ProductId = first.ProductId!.Value,
                            VariantId = first.VariantId,
                            Moves = g.Select(m => new ClosingMovement
                            {
                                DateMouvement = m.DateMouvement,
                                Variation = m.Variation,
                                MotifCode = AppDbContext.ParseMotifGeneriqueMouvementStock(m.Raison),
                                Pump = m.PUMP
                            }).ToList()
                        };
                    }).ToList();

                // Sépare les articles sans déclinaisons actives de ceux qui en ont.
                var produitsSansVariantes = produitsActifs.Where(p => !variantsActives.Any(v => v.ProductId == p.Id)).ToList();
                var produitsParentsActifs = produitsActifs.Where(p => variantsActives.Any(v => v.ProductId == p.Id)).ToList();

                // PMP retenu par article (clé = Id produit) :
                //  - article sans déclinaison : son PMP unique ;
                //  - article avec déclinaisons : moyenne pondérée par les stocks réels des
                //    déclinaisons (cohérent avec stockFinalCurrent).
                var pumpByCle = new Dictionary<int, decimal>();

                // Articles sans variantes : PMP unique.
                foreach (var p in produitsSansVariantes)
                {
                    pumpByCle[p.Id] = p.PUMP;
                }

                // Articles parents avec variantes : PMP par variante puis moyenne pondérée par stock.
                var pumpParVariante = new Dictionary<int, decimal>();
                foreach (var v in variantsActives)
                {
                    pumpParVariante[v.Id] = v.PUMP;
                }
                foreach (var g in groupsLater)
                {
                    // Only variant groups are replayed here. Product-level groups are handled in
                    // the per-product loop further down.
                    if (g.VariantId == null) continue;
                    // When a variant has no current cost in pumpParVariante, the replay starts
                    // from 0. The result is written back only for variants already in the
                    // dictionary.
                    var (pumpAt, invalidated) = await PumpAtAsync(existingDb, g.ProductId, g.VariantId, fyEnd, pumpParVariante.TryGetValue(g.VariantId.Value, out var cp) ? cp : 0m, g.Moves);
                    if (invalidated && pumpParVariante.ContainsKey(g.VariantId.Value)) pumpParVariante[g.VariantId.Value] = pumpAt;
                }

                foreach (var p in produitsParentsActifs)
                {
                    var varsDuProduit = variantsActives.Where(v => v.ProductId == p.Id).ToList();
                    decimal stockTotal = 0m;
                    decimal valeurPondSum = 0m;
                    foreach (var v in varsDuProduit)
                    {
                        decimal pumpV = pumpParVariante.TryGetValue(v.Id, out var pm) ? pm : 0m;
                        stockTotal += v.Stock;
                        valeurPondSum += v.Stock * pumpV;
                    }
                    // The parent cost is the stock-weighted average of its variants' costs. For
                    // example, variants with stock 3 at 100 and stock 1 at 200 give 500 / 4 = 125.
                    // A total stock of zero gives 0 instead of a division by zero.
                    decimal pumpParent = stockTotal > 0 ? (valeurPondSum / stockTotal) : 0m;
                    pumpByCle[p.Id] = pumpParent;
                }

                // Stock actuel par article (variantes non archivées incluses, héritage de la logique sous-jacente).
                var stockParArticle = new Dictionary<int, decimal>();
                foreach (var p in produitsActifs)
                {
                    var hadVariants = variantsActives.Any(v => v.ProductId == p.Id);
                    // Parents with variants start at zero here. Their stock is then built up from
                    // the variants in the loop below, which keeps the totals consistent with
                    // stockFinalCurrent.
                    stockParArticle[p.Id] = hadVariants ? 0m : p.Stock;
                }
                foreach (var v in variantsActives)
                {
                    stockParArticle[v.ProductId] = (stockParArticle.TryGetValue(v.ProductId, out var s) ? s : 0m) + v.Stock;
                }

                foreach (var p in products.Values.Where(p => p.TypeProduit != "Service" && !p.EstArchive))
                {
                    // Products that already have a cost from the active-product passes are
                    // skipped. Only products with movements in the year but outside those passes
                    // get an estimate here.
                    if (pumpByCle.ContainsKey(p.Id)) continue;

                    var range = movements.Where(m => m.ProductId == p.Id && m.VariantId == null).ToList();
                    if (range.Count == 0) continue;

                    var pumpEntrees = range.Select(m => new ClosingMovement { DateMouvement = m.DateMouvement, Variation = m.Variation, MotifCode = AppDbContext.ParseMotifGeneriqueMouvementStock(m.Raison), Pump = m.PUMP }).Where(ChangesAverageCost).ToList();

                    decimal pumpEstime;
                    if (pumpEntrees.Any())
                    {
                        var qteTotale = pumpEntrees.Sum(m => m.Variation);
                        var valeurTotale = pumpEntrees.Sum(m => m.Variation * m.Pump);
                        // The estimate is the quantity-weighted average of the year's cost-bearing
                        // entries. For example, entries of 10 at 100 and 30 at 200 give 7000 / 40
                        // = 175. If the quantities net to zero or below, the product's current
                        // cost is used instead.
                        pumpEstime = qteTotale > 0 ? (valeurTotale / qteTotale) : p.PUMP;
                    }
                    else
                    {
                        // With no cost-bearing entry in the year, the cost recorded on the
                        // earliest movement of the year is used.
                        pumpEstime = range.First().PUMP;
                    }
                    pumpByCle[p.Id] = pumpEstime;
                    // The last movement's post-movement quantity is added to any stock already
                    // recorded for this product.
                    stockParArticle[p.Id] = range[range.Count - 1].Apres + (stockParArticle.TryGetValue(p.Id, out var prevStock) ? prevStock : 0m);
                }

                foreach (var v in variants.Values.Where(v => v.Product != null && v.Product.TypeProduit != "Service" && !v.Product.EstArchive))
                {
                    // pumpByCle is keyed by product ids, so this check compares a variant id with
                    // product keys.
                    if (pumpByCle.ContainsKey(v.Id)) continue;

                    var range = movements.Where(m => m.VariantId == v.Id).ToList();
                    if (range.Count == 0) continue;

                    var pumpEntrees = range.Select(m => new ClosingMovement { DateMouvement = m.DateMouvement, Variation = m.Variation, MotifCode = AppDbContext.ParseMotifGeneriqueMouvementStock(m.Raison), Pump = m.PUMP }).Where(ChangesAverageCost).ToList();

                    decimal pumpEstime;
                    if (pumpEntrees.Any())
                    {
                        var qteTotale = pumpEntrees.Sum(m => m.Variation);
                        var valeurTotale = pumpEntrees.Sum(m => m.Variation * m.Pump);
                        pumpEstime = qteTotale > 0 ? (valeurTotale / qteTotale) : v.PUMP;
                    }
                    else
                    {
                        pumpEstime = range.First().PUMP;
                    }
                    pumpByCle[v.Id] = pumpEstime;
                    // The variant's last post-movement quantity is added to its parent product's
                    // stock total.
                    stockParArticle[v.ProductId] = (stockParArticle.TryGetValue(v.ProductId, out var prevStock) ? prevStock : 0m) + range[range.Count - 1].Apres;
                }

                // PMP estimé à la clôture pour chaque article : PMP actuel ajusté des mouvements
                // postérieurs à la date de clôture.
                var pumpClotureByArticle = new Dictionary<int, decimal>();
                var stockClotureByArticle = new Dictionary<int, decimal>();
                // This is a copy of pumpByCle, so the later replays can change working values
                // without touching the base averages.
                var workingPump = pumpByCle.ToDictionary(kv => kv.Key, kv => kv.Value);

                foreach (var p in produitsActifs)
                {
                    var hadVariants = variantsActives.Any(v => v.ProductId == p.Id);
                    if (!hadVariants)
                    {
                        var id = p.Id;
                        var stockLater = (int)(later.Where(m => m.ProductId == id && m.VariantId == null).Count());

                        if (!workingPump.TryGetValue(id, out var wp)) wp = p.PUMP;

                        (decimal PumpAt, bool Invalidated) pump;
                        pump = await PumpAtAsync(existingDb, id, null, fyEnd, wp, later.Where(m => m.ProductId == id && m.VariantId == null).OrderByDescending(m => m.DateMouvement).Select(m => new ClosingMovement { DateMouvement = m.DateMouvement, Variation = m.Variation, MotifCode = AppDbContext.ParseMotifGeneriqueMouvementStock(m.Raison), Pump = m.PUMP }).ToList());
                        // workingPump is overwritten only for keys already present, so a product
                        // absent from pumpByCle keeps no entry from this replay.
                        if (pump.Invalidated && workingPump.ContainsKey(id)) workingPump[id] = pump.PumpAt;

                        // For products without variants, the value is read back from workingPump,
                        // which was just updated only if the key already existed. If the key was
                        // missing, this lookup throws.
                        pumpClotureByArticle[id] = workingPump[id];
                        stockClotureByArticle[id] = p.Stock;
                    }
                }

                foreach (var v in variantsActives)
                {
                    var id = v.Id;
                    var stockLater = (int)(later.Where(m => m.VariantId == id).Count());

                    if (!workingPump.TryGetValue(id, out var wp)) wp = v.PUMP;

                    (decimal PumpAt, bool Invalidated) pump;
                    pump = await PumpAtAsync(existingDb, v.ProductId, id, fyEnd, wp, later.Where(m => m.VariantId == id).OrderByDescending(m => m.DateMouvement).Select(m => new ClosingMovement { DateMouvement = m.DateMouvement, Variation = m.Variation, MotifCode = AppDbContext.ParseMotifGeneriqueMouvementStock(m.Raison), Pump = m.PUMP }).ToList());
                    if (pump.Invalidated && workingPump.ContainsKey(id)) workingPump[id] = pump.PumpAt;

                    // A variant takes the replayed cost only when the replay flagged it as
                    // invalidated. Otherwise it keeps the starting cost wp.
                    pumpClotureByArticle[id] = pump.Invalidated ? pump.PumpAt : wp;
                    stockClotureByArticle[id] = v.Stock;
                }

                var stockFinalComputed = 0m;
                // Each id in stockClotureByArticle is either a product without variants or a
                // variant, and each is paired with its own closing cost. An id with no cost counts
                // as zero value.
                foreach (var articleId in stockClotureByArticle.Keys)
                {
                    stockFinalComputed += stockClotureByArticle[articleId] * (pumpClotureByArticle.TryGetValue(articleId, out var pc) ? pc : 0m);
                }

                var result = new ClosingEntriesPreview
                {
                    StockFinalComputed = stockFinalComputed,
                    StockFinalCurrent = stockFinalCurrent
                };

                // 2. Charger tous les comptes bilan 3x, classe 6 et classe 7.
                var comptes = await existingDb.Accounts
                    .Where(a => !a.EstTitre && a.Numero.Length >= 1 &&
                                ((a.Numero.StartsWith("3") && a.Numero.Length >= 2) ||
                                 a.Numero.StartsWith("6") || a.Numero.StartsWith("7")))
                    .ToListAsync();

                var stockAccounts = comptes.Where(a => a.Numero.StartsWith("3")).ToList();
                var chargesAccounts = comptes.Where(a => a.Numero.StartsWith("6")).ToList();
                var produitsAccounts = comptes.Where(a => a.Numero.StartsWith("7")).ToList();

                // 3. Soldes des comptes de classe 3x à la date de clôture
                var stockAccountIds = stockAccounts.Select(a => a.Id).ToList();
                var stockMovements = await existingDb.JournalLines
                    .Include(l => l.Entry)
                    .Where(l => l.Entry != null
                             && !l.Entry.EstContrePassee
                             && l.Entry.ContrePasseDeId == null
                             && l.Entry.Date <= fyEnd
                             && stockAccountIds.Contains(l.AccountId))
                    .Select(l => new { l.AccountId, l.Debit, l.Credit })
                    .ToListAsync();

                var stockMovementGroups = stockMovements
                    .GroupBy(m => m.AccountId)
                    .ToDictionary(g => g.Key, g => new { Debit = g.Sum(x => x.Debit), Credit = g.Sum(x => x.Credit) });

                // 3a. Annulation du stock initial : on annule le soldé en compte 3x
                foreach (var cpt in stockAccounts)
                {
                    // A stock account with no journal lines up to the year end produces no
                    // reversal row.
                    if (stockMovementGroups.TryGetValue(cpt.Id, out var g))
                    {
                        var soldeNet = g.Debit - g.Credit;
                        if (soldeNet != 0)
                        {
                            // A debit balance is reversed by a credit and a credit balance by a
                            // debit. StockInitialAnnule adds up the absolute amounts either way.
                            if (soldeNet > 0)
                            {
                                result.LinesStockInitial.Add(new ClosingPreviewEntryRow
                                {
                                    AccountId = cpt.Id,
                                    AccountNumero = cpt.Numero,
                                    AccountLibelle = cpt.Libelle,
                                    Debit = 0,
                                    Credit = soldeNet
                                });
                                result.StockInitialAnnule += soldeNet;
                            }
                            else
                            {
                                var abs = Math.Abs(soldeNet);
                                result.LinesStockInitial.Add(new ClosingPreviewEntryRow
                                {
                                    AccountId = cpt.Id,
                                    AccountNumero = cpt.Numero,
                                    AccountLibelle = cpt.Libelle,
                                    Debit = abs,
                                    Credit = 0
                                });
                                result.StockInitialAnnule += abs;
                            }
                        }
                    }
                }

                // 3b. Constatation du stock final
                if (stockFinalComputed > 0)
                {
                    var stockCompte = stockAccounts.FirstOrDefault(a => a.Numero == "31") ?? stockAccounts.FirstOrDefault();
                    if (stockCompte != null)
                    {
                        result.LinesStockFinal.Add(new ClosingPreviewEntryRow
                        {
                            AccountId = stockCompte.Id,
                            AccountNumero = stockCompte.Numero,
                            AccountLibelle = stockCompte.Libelle,
                            Debit = stockFinalComputed,
                            Credit = 0
                        });
                    }
                }

                // 4. Déterminer les soldes de comptes de gestion (classe 6 et 7) et le résultat.
                // Dans une écriture de journal : un compte de produit affiche un solde créditeur naturel
                // (crédit - débit). Pour le solder, on l'annule par un débit. De même, un compte de
                // charge affiche un solde naturel débiteur (débit - crédit) qu'on solde par un crédit.
                // Le résultat = produits - charges.

                var gestionAccountIds = produitsAccounts.Select(a => a.Id)
                    .Concat(chargesAccounts.Select(a => a.Id))
                    .Distinct()
                    .ToList();

                // Unlike the stock balances, which include every year up to fyEnd, income and
                // expense balances cover only the fiscal year itself.
                var gestionMovements = await existingDb.JournalLines
                    .Include(l => l.Entry)
                    .Where(l => l.Entry != null
                             && !l.Entry.EstContrePassee
                             && l.Entry.ContrePasseDeId == null
                             && l.Entry.Date >= fyStart && l.Entry.Date <= fyEnd
                             && gestionAccountIds.Contains(l.AccountId))
                    .Select(l => new { l.AccountId, l.Debit, l.Credit })
                    .ToListAsync();

                var gestionGroups = gestionMovements
                    .GroupBy(m => m.AccountId)
                    .ToDictionary(g => g.Key, g => new { Debit = g.Sum(x => x.Debit), Credit = g.Sum(x => x.Credit) });

                decimal totalProduitsDebit = 0;
                decimal totalProduitsCredit = 0;
                decimal totalChargesDebit = 0;
                decimal totalChargesCredit = 0;

                // 4a. Solder les comptes de produits (classe 7) : leur solde naturel créditeur s'annule par un débit.
                foreach (var cpt in produitsAccounts)
                {
                    if (gestionGroups.TryGetValue(cpt.Id, out var g))
                    {
                        var soldeNatureine = g.Credit - g.Debit;
                        if (soldeNatureine != 0)
                        {
                            if (soldeNatureine > 0)
                            {
                                result.LinesProduits.Add(new ClosingPreviewEntryRow
                                {
                                    AccountId = cpt.Id,
                                    AccountNumero = cpt.Numero,
                                    AccountLibelle = cpt.Libelle,
                                    Debit = soldeNatureine,
                                    Credit = 0
                                });
                                totalProduitsDebit += soldeNatureine;
                            }
                            else
                            {
                                var abs = Math.Abs(soldeNatureine);
                                result.LinesProduits.Add(new ClosingPreviewEntryRow
                                {
                                    AccountId = cpt.Id,
                                    AccountNumero = cpt.Numero,
                                    AccountLibelle = cpt.Libelle,
                                    Debit = 0,
                                    Credit = abs
                                });
                                totalProduitsCredit += abs;
                            }
                        }
                    }
                }

                // The total row carries AccountId 0 and an empty account number, so it is a
                // display row, not a postable account.
                if (totalProduitsDebit > 0 || totalProduitsCredit > 0)
                {
                    result.LinesProduits.Add(new ClosingPreviewEntryRow
                    {
                        AccountId = 0,
                        AccountNumero = "",
                        AccountLibelle = "Total",
                        Debit = totalProduitsDebit,
                        Credit = totalProduitsCredit
                    });
                }

                // 4b. Solder les comptes de charges (classe 6) : leur solde naturel débiteur s'annule par un crédit.
                foreach (var cpt in chargesAccounts)
                {
                    if (gestionGroups.TryGetValue(cpt.Id, out var g))
                    {
                        var soldeNatureine = g.Debit - g.Credit;
                        if (soldeNatureine != 0)
                        {
                            if (soldeNatureine > 0)
                            {
                                result.LinesCharges.Add(new ClosingPreviewEntryRow
                                {
                                    AccountId = cpt.Id,
                                    AccountNumero = cpt.Numero,
                                    AccountLibelle = cpt.Libelle,
                                    Debit = 0,
                                    Credit = soldeNatureine
                                });
                                totalChargesCredit += soldeNatureine;
                            }
                            else
                            {
                                var abs = Math.Abs(soldeNatureine);
                                result.LinesCharges.Add(new ClosingPreviewEntryRow
                                {
                                    AccountId = cpt.Id,
                                    AccountNumero = cpt.Numero,
                                    AccountLibelle = cpt.Libelle,
                                    Debit = abs,
                                    Credit = 0
                                });
                                totalChargesDebit += abs;
                            }
                        }
                    }
                }

                if (totalChargesDebit > 0 || totalChargesCredit > 0)
                {
                    result.LinesCharges.Add(new ClosingPreviewEntryRow
                    {
                        AccountId = 0,
                        AccountNumero = "",
                        AccountLibelle = "Total",
                        Debit = totalChargesDebit,
                        Credit = totalChargesCredit
                    });
                }

                // Net result = net debits posted to income minus net credits posted to expenses.
                // For example, income closed by 1000 debit against expenses closed by 700 credit
                // gives 1000 − 700 = 300.
                result.ResultatNet = (totalProduitsDebit - totalProduitsCredit) - (totalChargesCredit - totalChargesDebit);

                return result;
            }
            finally
            {
                if (disposeDb)
                {
                    await existingDb.DisposeAsync();
                }
            }
        }

        #endregion

        public static async Task CloseFiscalYearAsync(int fiscalYearId, decimal finalStockValue, string motifAjustementStock, int userId, AppDbContext? existingDb = null, bool demonstrationFormation = false)
        {
            bool dispose = false;
            var db = existingDb;
            if (db == null)
            {
                db = new AppDbContext();
                dispose = true;
            }

            try
            {
                var user = await db.Users.FindAsync(userId);
                // A missing user and a user without the closing permission are refused in the same
                // way.
                if (user == null || !user.CanCloseFiscalYear)
                    throw new UnauthorizedAccessException("Seul un administrateur peut clôturer un exercice comptable.");

                var fy = await db.FiscalYears.FindAsync(fiscalYearId);
                if (fy == null) throw new InvalidOperationException("Exercice comptable introuvable.");
                if (fy.Statut == "Cloture") throw new InvalidOperationException("Cet exercice est déjà clôturé.");

                bool modeFormation = demonstrationFormation && AppEnvironment.IsFormation;
                // The fiscal year must have ended before today. Only training mode, when both
                // flags are set, gets around this.
                if (fy.DateFin.Date >= DateTime.Today.Date && !modeFormation)
                    throw new InvalidOperationException("Un exercice ne peut être clôturé que lorsque sa date de fin est passée.");

                // Sauvegarde préalable obligatoire
                var backupName = $"avant-cloture-{fy.DateDebut.Year}";
                // The backup runs before anything is written. A FileNotFoundException is ignored
                // and the closing goes on. Any other failure is logged and stops the closing.
                try
                {
                    await BackupService.CreateNamedBackupAsync(backupName, db);
                }
                catch (System.IO.FileNotFoundException)
                {
                }
                catch (Exception ex)
                {
                    LoggerService.LogException(ex, "AccountingService.CloseFiscalYearAsync - sauvegarde préalable");
                    throw new InvalidOperationException("La sauvegarde préalable à la clôture a échoué : " + ex.Message + ". La clôture a été annulée.", ex);
                }

                // The preview is computed before the transaction, so the closing entries use the
                // figures it showed.
                var preview = await PreviewClosingEntriesAsync(fiscalYearId, finalStockValue, db);

                using var tx = await db.Database.BeginNestableTransactionAsync();
                try
                {
                    var closingDate = fy.DateFin.Date;

                    async Task AddClosingEntryAsync(string piece, string libelle, List<ClosingPreviewEntryRow> rows)
                    {
                        var entry = new JournalEntry
                        {
                            Numero = AppDbContext.GetNextJournalEntryNumber(db, fy.Id, closingDate.Year),
                            Date = closingDate,
                            JournalCode = "OD",
                            Piece = piece,
                            Libelle = libelle,
                            FiscalYearId = fy.Id,
                            Source = "Cloture",
                            CreeParUserId = userId,
                            DateCreation = DateTime.Now
                        };

                        foreach (var row in rows)
                        {
                            // Every row must carry an account number that exists, otherwise
                            // FirstAsync throws and the whole closing rolls back. The preview's
                            // total rows, which have an empty number, are never passed here.
                            var account = await db.Accounts.FirstAsync(a => a.Numero == row.AccountNumero);
                            entry.Lines.Add(new JournalLine { AccountId = account.Id, Libelle = entry.Libelle, Debit = row.Debit, Credit = row.Credit });
                        }

                        ValidateEntryBalance(entry);
                        db.JournalEntries.Add(entry);
                    }

                    if (preview.StockInitialAnnule > 0)
                        await AddClosingEntryAsync($"CLOT-{closingDate.Year}-STK-INI", $"Clôture {closingDate.Year} : Annulation stock initial", preview.LinesStockInitial);

                    // The final-stock entry depends on the value passed by the caller, while its
                    // lines come from the preview's computed value.
                    if (finalStockValue > 0)
                        await AddClosingEntryAsync($"CLOT-{closingDate.Year}-STK-FIN", $"Clôture {closingDate.Year} : Constatation stock final au coût", preview.LinesStockFinal);

                    // A net-result entry needs at least two lines to be able to balance.
                    if (preview.LinesDeterminationResultat.Count >= 2)
                        await AddClosingEntryAsync($"CLOT-{closingDate.Year}-RES", $"Clôture {closingDate.Year} : Détermination du résultat net de l'exercice", preview.LinesDeterminationResultat);

                    fy.Statut = "Cloture";
                    fy.DateCloture = DateTime.Now;
                    fy.ClotureParUserId = userId;
                    fy.StockFinalCloture = finalStockValue;
                    fy.ResultatCloture = preview.ResultatNet;
                    fy.MotifAjustementStock = motifAjustementStock;

                    // Exercice suivant (créé s'il n'existe pas)
                    var nextStart = fy.DateFin.Date.AddDays(1);
                    var nextEnd = nextStart.AddYears(1).AddDays(-1);
                    // An existing fiscal year is reused when any year covers the day after the
                    // year end. Otherwise a twelve-month year is created.
                    var nextFy = await db.FiscalYears.FirstOrDefaultAsync(f => f.DateDebut <= nextStart && f.DateFin >= nextStart);
                    if (nextFy == null)
                    {
                        nextFy = new FiscalYear
                        {
                            Libelle = $"Exercice {nextStart.Year}",
                            DateDebut = nextStart,
                            DateFin = nextEnd,
                            Statut = "Ouvert"
                        };
                        db.FiscalYears.Add(nextFy);
                        // The new fiscal year is saved at once so it has an id before the
                        // carry-forward entry refers to it.
                        await db.SaveChangesAsync();
                    }

                    // À-nouveaux sur l'exercice suivant
                    if (preview.LinesANouveaux.Count >= 2)
                    {
                        var entryAn = new JournalEntry
                        {
                            Numero = AppDbContext.GetNextJournalEntryNumber(db, nextFy.Id, nextStart.Year),
                            Date = nextStart,
                            JournalCode = "AN",
                            Piece = $"AN-{nextStart.Year}",
                            Libelle = $"À-nouveaux — Reprise des soldes de bilan de l'exercice {fy.DateDebut.Year}",
                            FiscalYearId = nextFy.Id,
                            Source = "A_Nouveaux",
                            CreeParUserId = userId,
                            DateCreation = DateTime.Now
                        };

                        foreach (var row in preview.LinesANouveaux)
                        {
                            var account = await db.Accounts.FirstAsync(a => a.Numero == row.AccountNumero);
                            var avecTiers = !string.IsNullOrWhiteSpace(row.TiersNom);
                            entryAn.Lines.Add(new JournalLine
                            {
                                AccountId = account.Id,
                                TiersType = row.TiersType ?? (avecTiers ? (row.AccountNumero.StartsWith("401") ? "Fournisseur" : "Client") : null),
                                TiersId = row.TiersId,
                                TiersNom = row.TiersNom,
                                Libelle = avecTiers ? "Solde reporté " + row.TiersNom : entryAn.Libelle,
                                Debit = row.Debit,
                                Credit = row.Credit
                            });
                        }

                        ValidateEntryBalance(entryAn);
                        db.JournalEntries.Add(entryAn);
                    }

                    // Verrouillage de la période clôturée
                    var settings = await GetSettingsAsync(db);
                    // The lock date only ever moves forward, so an earlier lock is never reopened.
                    if (!settings.DateVerrouillage.HasValue || fy.DateFin.Date > settings.DateVerrouillage.Value.Date)
                    {
                        settings.DateVerrouillage = fy.DateFin.Date;
                    }
                    settings.DerniereMiseAJour = DateTime.Now;

                    // Everything from the closing entries to the lock is saved in a single call
                    // before commit.
                    await db.SaveChangesAsync();
                    await tx.CommitAsync();
                    CloudSync.RequestCatalogSync(false);

                    LoggerService.Log("COMPTA_CLOTURE", $"Clôture définitive de l'exercice « {fy.Libelle} » par {user.Nom} (#{userId}). Résultat net = {preview.ResultatNet:N0} FCFA. Sauvegarde créée : {backupName}");
                }
                catch
                {
                    await tx.RollbackAsync();
                    throw;
                }
            }
            finally
            {
                if (dispose)
                {
                    await db.DisposeAsync();
                }
            }
        }
    }
}
