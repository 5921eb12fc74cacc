/*
 * Builds the sales-journal ("VT") entry for a sale. It debits the client net of any deposit, plus
 * rounding losses, the deposit applied and discounts granted. It credits sales revenue split by
 * item type, transport, packaging, collected VAT, other taxes and rounding gains.
 * PostSaleEntryAsync only forwards to CreateEntryForSaleAsync with its arguments reordered. The
 * entry is checked for balance and added to the context without saving, so the caller must save.
 * Null is returned when the sale already has an entry or there is nothing to post.
 */
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services
{
    public static partial class AccountingService
    {
        /// <summary>Écriture de vente (nom utilisé par SaleService).</summary>
        public static Task<JournalEntry?> PostSaleEntryAsync(Sale sale, AppDbContext db, int? userId = null, string source = "Auto")
            => CreateEntryForSaleAsync(db, sale, userId, source);

        public static async Task<JournalEntry?> CreateEntryForSaleAsync(AppDbContext db, Sale sale, int? userId = null, string source = "Auto")
        {
            // The lock check runs before the duplicate check, so a sale dated in a locked period
            // throws even when its entry already exists.
            AssertDateNotLocked(sale.DateVente, db);
            // Makes posting idempotent: a second call for the same sale returns null instead of
            // creating a duplicate entry.
            if (await HasEntryForSourceAsync("Sale", sale.Id, db)) return null;
            var fiscalYear = await EnsureOpenFiscalYearAsync(sale.DateVente, db);
            var settings = await GetSettingsAsync(db);
            var compteClient = await db.Accounts.FirstOrDefaultAsync(a => a.Numero == settings.CompteClient);
            var compteVentes = await db.Accounts.FirstOrDefaultAsync(a => a.Numero == settings.CompteVentes);
            var compteTvaCollectee = await db.Accounts.FirstOrDefaultAsync(a => a.Numero == settings.CompteTvaCollectee);

            // Only the client and sales accounts are mandatory here; the VAT account is required
            // only when VAT turns out to be positive.
            if (compteClient == null || compteVentes == null)
                throw new InvalidOperationException("Comptes clients (411) ou ventes (7011) introuvables dans le plan comptable.");

            // Every amount is rounded to whole units with Math.Round's default banker's rounding,
            // and the optional charges are floored at zero.
            var totalTtc = Math.Round(sale.Total);
            var totalHt = Math.Round(sale.TotalHT);
            var transport = Math.Round(Math.Max(0, sale.FraisTransportHT));
            var emballages = Math.Round(Math.Max(0, sale.EmballagesHT));
            var escompte = Math.Round(Math.Max(0, sale.EscompteHT));
            var autresTaxes = Math.Round(Math.Max(0, sale.AutresTaxes));
            var arrondi = Math.Round(sale.ArrondiCommercial);
            // The deposit is capped at what the client owes, so the client line can reach zero but
            // never go negative. Example: total 10000, rounding -50, deposit 12000 gives acompte
            // 9950.
            var acompte = Math.Min(Math.Max(0, totalTtc + arrondi), Math.Round(Math.Max(0, sale.AcompteVerse)));
            var hasCommercialAdjustments = transport > 0 || emballages > 0 || escompte > 0 || autresTaxes > 0 || acompte > 0 || arrondi != 0;
            // With no positive total and no adjustment there is nothing to post, so no entry is
            // created.
            if (totalTtc <= 0 && !hasCommercialAdjustments) return null;
            // VAT is derived rather than read. Example: total 11800, HT 10000, other taxes 300
            // gives tva 1500.
            var tva = Math.Max(0, totalTtc - totalHt - autresTaxes);
            if (tva > 0 && compteTvaCollectee == null)
                throw new InvalidOperationException($"Compte de TVA collectée ({settings.CompteTvaCollectee}) introuvable dans le plan comptable.");

            // Revenue excludes transport and packaging, which get their own lines, and adds the
            // discount back because it is posted as a separate debit. Example: HT 10000, transport
            // 500, packaging 200, discount 300 gives 9600.
            var ventesHt = hasCommercialAdjustments ? Math.Max(0, totalHt - transport - emballages + escompte) : totalHt;
            // The entry number is drawn per fiscal year and calendar year. The creator is the
            // given user or, failing that, the seller.
            var e = new JournalEntry
            {
                Numero = AppDbContext.GetNextJournalEntryNumber(db, fiscalYear.Id, sale.DateVente.Year),
                Date = sale.DateVente,
                JournalCode = "VT",
                Piece = sale.Numero ?? "FAC-INCONNU",
                Libelle = $"Vente {sale.Numero} — {sale.ClientAffiche}",
                FiscalYearId = fiscalYear.Id,
                Source = source,
                SourceType = "Sale",
                SourceId = sale.Id,
                CreeParUserId = await ResolveValidUserIdAsync(userId ?? sale.VendeurId, db),
                DateCreation = DateTime.Now
            };
            var netClient = Math.Max(0, totalTtc + arrondi - acompte);
            if (netClient > 0 || !hasCommercialAdjustments)
                e.Lines.Add(new JournalLine
                {
                    AccountId = compteClient.Id,
                    TiersType = "Client",
                    TiersId = sale.CustomerId,
                    TiersNom = sale.ClientAffiche,
                    Libelle = $"Facture {sale.Numero}",
                    Debit = hasCommercialAdjustments ? netClient : totalTtc,
                    Credit = 0m
                });
            // A negative commercial rounding is a loss, debited to 658.
            if (arrondi < 0)
            {
                var compteArrondi = await ResolveOrCreateSyscohadaAccountAsync(db, "658", "658", "Charges diverses", 6, "Debit");
                e.Lines.Add(new JournalLine
                {
                    AccountId = compteArrondi.Id,
                    Libelle = $"Écart d'arrondi commercial {sale.Numero}",
                    Debit = Math.Abs(arrondi),
                    Credit = 0m
                });
            }
            // A deposit already received is cleared by debiting the client advances account, which
            // offsets the part of the invoice it covers.
            if (acompte > 0)
            {
                var compteAvances = await ResolveOrCreateSyscohadaAccountAsync(db,
                    settings.CompteAvancesClients, "4191", "Clients, avances et acomptes reçus", 4, "Credit");
                e.Lines.Add(new JournalLine
                {
                    AccountId = compteAvances.Id,
                    TiersType = "Client",
                    TiersId = sale.CustomerId,
                    TiersNom = sale.ClientAffiche,
                    Libelle = $"Imputation acompte {sale.Numero}",
                    Debit = acompte,
                    Credit = 0m
                });
            }
            if (escompte > 0)
            {
                var compteEscompte = await ResolveOrCreateSyscohadaAccountAsync(db,
                    settings.CompteEscomptesAccordes, "673", "Escomptes accordés", 6, "Debit");
                e.Lines.Add(new JournalLine
                {
                    AccountId = compteEscompte.Id,
                    Libelle = $"Escompte accordé {sale.Numero}",
                    Debit = escompte,
                    Credit = 0m
                });
            }
            // Lines tracked in memory are preferred, since lines added in the same context may not
            // be saved yet. If any are tracked, the database is not queried.
            var lignes = db.SaleLines.Local.Where(l => l.SaleId == sale.Id)
                .Select(l => (l.ProductId, l.TotalHT)).ToList();
            if (lignes.Count == 0)
            {
                // Repli sur la base de données si aucune ligne n'est suivie en mémoire
                lignes = (await db.SaleLines.AsNoTracking().Where(l => l.SaleId == sale.Id)
                    .Select(l => new { l.ProductId, l.TotalHT }).ToListAsync())
                    .Select(l => (l.ProductId, l.TotalHT)).ToList();
            }

            // Revenue is spread over the goods, services and non-stocked sales accounts according
            // to the sale lines' products.
            if (ventesHt > 0 || !hasCommercialAdjustments)
            {
                var produitsVentilation = await SplitByItemTypeAsync(db, ventesHt, lignes, compteVentes,
                    settings.CompteVentesServices, settings.CompteVentesNonStockes);
                foreach (var (compte, montant) in produitsVentilation)
                    e.Lines.Add(new JournalLine
                    {
                        AccountId = compte.Id,
                        Libelle = compte.Id == compteVentes.Id ? $"Ventes HT {sale.Numero}" : $"{compte.Libelle} HT {sale.Numero}",
                        Debit = 0,
                        Credit = montant
                    });
            }
            if (transport > 0)
            {
                // Transport re-invoiced as a disbursement goes to a third-party debtor account
                // rather than to revenue.
                var compteTransport = sale.IsPortDebours
                    ? await ResolveOrCreateSyscohadaAccountAsync(db,
                        settings.CompteDebours, "4711", "Débiteurs divers", 4, "Debit")
                    : await ResolveOrCreateSyscohadaAccountAsync(db,
                        settings.ComptePortsFactures, "7071", "Ports, emballages perdus et autres frais facturés", 7, "Credit");
                e.Lines.Add(new JournalLine
                {
                    AccountId = compteTransport.Id,
                    Libelle = $"{(sale.IsPortDebours ? "Port débours refacturé " : "Ports facturés HT ")}{sale.Numero}",
                    Debit = 0,
                    Credit = transport
                });
            }
            if (emballages > 0)
            {
                // Consigned packaging is owed back to the client, so it is credited to a client
                // liability account. Non-consigned packaging is revenue, posted to the same ports
                // account as transport.
                if (sale.EmballagesConsignes)
                {
                    var compteConsignes = await ResolveOrCreateSyscohadaAccountAsync(db,
                        settings.CompteEmballagesConsignes, "4194", "Clients, dettes pour emballages et matériels consignés",
                        4, "Credit");
                    e.Lines.Add(new JournalLine
                    {
                        AccountId = compteConsignes.Id,
                        TiersType = "Client",
                        TiersId = sale.CustomerId,
                        TiersNom = sale.ClientAffiche,
                        Libelle = $"Emballages consignés {sale.Numero}",
                        Debit = 0,
                        Credit = emballages
                    });
                }
                else
                {
                    var compteEmballages = await ResolveOrCreateSyscohadaAccountAsync(db,
                        settings.ComptePortsFactures, "7071", "Ports, emballages perdus et autres frais facturés", 7, "Credit");
                    e.Lines.Add(new JournalLine
                    {
                        AccountId = compteEmballages.Id,
                        Libelle = $"Emballages facturés HT {sale.Numero}",
                        Debit = 0,
                        Credit = emballages
                    });
                }
            }
            if (tva > 0 && compteTvaCollectee != null) e.Lines.Add(new JournalLine { AccountId = compteTvaCollectee.Id, Libelle = $"TVA facturée {sale.Numero}", Debit = 0, Credit = tva });
            if (autresTaxes > 0)
            {
                var compteTaxes = await ResolveOrCreateSyscohadaAccountAsync(db,
                    settings.CompteAutresTaxes, "446", "État, autres taxes sur le chiffre d'affaires", 4, "Credit");
                e.Lines.Add(new JournalLine
                {
                    AccountId = compteTaxes.Id,
                    Libelle = $"Autres taxes {sale.Numero}",
                    Debit = 0,
                    Credit = autresTaxes
                });
            }
            // A positive commercial rounding is a gain, credited to 758.
            if (arrondi > 0)
            {
                var compteProduitArrondi = await ResolveOrCreateSyscohadaAccountAsync(db,
                    "758", "758", "Produits divers", 7, "Credit");
                e.Lines.Add(new JournalLine
                {
                    AccountId = compteProduitArrondi.Id,
                    Libelle = $"Écart d'arrondi commercial {sale.Numero}",
                    Debit = 0,
                    Credit = arrondi
                });
            }
            // When nothing was clamped, debits and credits both total totalTtc + escompte + max(0,
            // arrondi), provided the revenue split sums to ventesHt. Clamping the deposit or
            // revenue at zero can make the two sides differ.
            ValidateEntryBalance(e);
            // The entry is only added to the context. Saving it, along with any accounts created
            // on the fly, is left to the caller.
            db.JournalEntries.Add(e);
            return e;
        }
    }
}
