using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Data
{
    public partial class AppDbContext : DbContext
    {
        // Enregistre les colonnes/tables de l'article à variantes (migration SQLite idempotente).
        private static void AddVariantColumns(AppDbContext context)
        {
            // The Products flag is handed to AddColumnIfMissing unconditionally; the default of 0
            // gives every existing product a non-null value, so old rows read as having no
            // variants.
            AddColumnIfMissing(context, "Products", "HasVariants", "INTEGER NOT NULL DEFAULT 0");

            // Each table in VariantLineTables is processed on its own, so a missing table only
            // skips that one entry and does not stop the loop.
            foreach (string table in VariantLineTables)
            {
                // The table name is concatenated into the query, and a count of 0 from
                // sqlite_master means no table of that name exists yet.
                if (ScalarLong(context, "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = '" + table + "'") == 0L)
                {
                    // Table non encore créée : elle le sera par EnsureCreated avec sa colonne.
                    continue;
                }
                // The column is nullable, so lines already stored keep a null VariantId, which
                // stands for a line with no variant attached.
                AddColumnIfMissing(context, table, "VariantId", "INTEGER NULL");
            }
        }

        /// <summary>
        /// Returns the engine version reported by the live SQLite connection, or the fixed fallback
        /// string when the query yields nothing or anything throws.
        /// </summary>
        public static string GetSqliteVersion()
        {
            try
            {
                // A fresh context is created and disposed here, so the method needs no caller
                // context and leaves no state behind.
                using (var context = new AppDbContext())
                {
                    // Exécutez une commande SQL brute pour interroger la version interne du moteur SQLite
                    System.Data.Common.DbConnection connection = context.Database.GetDbConnection();
                    // Remembers whether the connection was already open, so the finally block
                    // closes it only when this method opened it.
                    bool wasClosed = connection.State != System.Data.ConnectionState.Open;
                    if (wasClosed) connection.Open();
                    
                    try
                    {
                        using (var command = connection.CreateCommand())
                        {
                            command.CommandText = "SELECT sqlite_version()";
                            string version = command.ExecuteScalar()?.ToString();
                            // A null scalar becomes null through the ?. operator and an empty
                            // result is treated the same way; both fall back to the fixed string.
                            return !string.IsNullOrEmpty(version) ? version : "3.45.3";
                        }
                    }
                    finally
                    {
                        // Runs on both the return path and the exception path, so an opened
                        // connection is closed before the outer catch returns the fallback.
                        if (wasClosed) connection.Close();
                    }
                }
            }
            catch
            {
                // The bare catch covers failures from creating the context, opening the connection
                // and running the query alike.
                return "3.45.3";
            }
        }

        /// <summary>
        /// Each legacy column is checked separately before being touched, so on a database without
        /// any of them the method makes no changes, and a second run finds nothing left to do.
        /// </summary>
        private static void DropLegacyPurchaseOrderColumns(AppDbContext context)
        {
            // The copy must come before the drop; reversing the two statements would discard the
            // legacy order numbers.
            if (ColumnExists(context, "PurchaseOrders", "NumeroCommande"))
            {
                // Le code utilise désormais la colonne standard PurchaseOrders.Numero.
                context.Database.ExecuteSqlRaw("UPDATE PurchaseOrders SET Numero = NumeroCommande WHERE Numero IS NULL OR Numero = ''");
                // Example: a row with Numero empty and NumeroCommande 'BC-12' ends with Numero
                // 'BC-12' before NumeroCommande is removed; rows that already have a Numero keep
                // it.
                context.Database.ExecuteSqlRaw("ALTER TABLE PurchaseOrders DROP COLUMN NumeroCommande");
            }

            // Both sides are cast to REAL so text and numeric storage compare alike.
            if (ColumnExists(context, "PurchaseOrders", "MontantTTC"))
            {
                // Les anciennes bases ont parfois un TotalTTC semé à 0. On conserve la valeur métier utile.
                context.Database.ExecuteSqlRaw("UPDATE PurchaseOrders SET TotalTTC = MontantTTC WHERE CAST(TotalTTC AS REAL) = 0 AND CAST(MontantTTC AS REAL) <> 0");
                // Example: TotalTTC 0 and MontantTTC 1500 gives TotalTTC 1500; TotalTTC 0 and
                // MontantTTC 0 is left unchanged; any non-zero TotalTTC is kept before the drop.
                context.Database.ExecuteSqlRaw("ALTER TABLE PurchaseOrders DROP COLUMN MontantTTC");
            }

            // These two columns are dropped without copying their values anywhere first.
            if (ColumnExists(context, "PurchaseOrders", "SupplierInitial"))
            {
                context.Database.ExecuteSqlRaw("ALTER TABLE PurchaseOrders DROP COLUMN SupplierInitial");
            }

            if (ColumnExists(context, "PurchaseOrders", "NombreArticles"))
            {
                context.Database.ExecuteSqlRaw("ALTER TABLE PurchaseOrders DROP COLUMN NombreArticles");
            }
        }

        /// <summary>
        /// Reports whether a table has a column, matching names case-insensitively, so 'numero'
        /// matches 'Numero'.
        /// </summary>
        private static bool ColumnExists(AppDbContext context, string table, string column)
        {
            System.Data.Common.DbConnection connection = context.Database.GetDbConnection();
            bool wasClosed = connection.State != System.Data.ConnectionState.Open;
            // The shared EF connection is opened only when needed, so a caller's open connection
            // and any transaction on it are reused rather than replaced.
            if (wasClosed) connection.Open();

            try
            {
                using var command = connection.CreateCommand();
                command.CommandText = $"PRAGMA table_info({table})";
                // Attaching the command to the current transaction, if any, keeps the schema read
                // on the same transaction as the caller's pending work.
                command.Transaction = context.Database.CurrentTransaction?.GetDbTransaction();
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    // Ordinal 1 of a table_info row is the column name.
                    if (string.Equals(reader.GetString(1), column, System.StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }

                // An unknown table returns no rows, so it also yields false.
                return false;
            }
            finally
            {
                // The connection is left open while a transaction is active, even if this method
                // opened it, because closing it would end that transaction.
                if (wasClosed && context.Database.CurrentTransaction == null) connection.Close();
            }
        }

        /// <summary>
        /// These sets are expression-bodied properties, so each access calls Set&lt;T&gt;() rather
        /// than reading a stored field.
        /// </summary>
        public DbSet<ProductCategory> ProductCategories => Set<ProductCategory>();
        public DbSet<ProductUnit> ProductUnits => Set<ProductUnit>();
        public DbSet<ReferenceSequence> ReferenceSequences => Set<ReferenceSequence>();
        public DbSet<ProductImage> ProductImages => Set<ProductImage>();
        public DbSet<ProductAttribute> ProductAttributes => Set<ProductAttribute>();
        public DbSet<ProductAttributeValue> ProductAttributeValues => Set<ProductAttributeValue>();
        public DbSet<ProductAttributeLink> ProductAttributeLinks => Set<ProductAttributeLink>();
        public DbSet<ProductVariant> ProductVariants => Set<ProductVariant>();
        public DbSet<ProductVariantValue> ProductVariantValues => Set<ProductVariantValue>();
        public DbSet<OptionGroup> OptionGroups => Set<OptionGroup>();
        public DbSet<OptionChoice> OptionChoices => Set<OptionChoice>();
        public DbSet<ProductOptionGroupLink> ProductOptionGroupLinks => Set<ProductOptionGroupLink>();
        public DbSet<ProductComponent> ProductComponents => Set<ProductComponent>();
        public DbSet<SaleLineOption> SaleLineOptions => Set<SaleLineOption>();
        public DbSet<StockConsumption> StockConsumptions => Set<StockConsumption>();
        public DbSet<ProductLot> ProductLots => Set<ProductLot>();
        public DbSet<StockMovementLot> StockMovementLots => Set<StockMovementLot>();
        public DbSet<InventoryCountLot> InventoryCountLots => Set<InventoryCountLot>();
        // Méthode utilitaire pour mettre à jour la quantité en temps réel
        public void RecalculateQuantity(int productId)
        {
            // Find checks entities already tracked by the context before querying, so the product
            // may be one changed but not yet saved.
            var product = Products.Find(productId);
            // On ne recalcule la quantité globale que si c'est un produit suivi par série (Téléphone, etc.)
            // Pour les produits standards, la quantité est gérée manuellement ou par les achats/ventes standards
            if (product != null && product.TracksSerialNumbers)
            {
                // La quantité est toujours le TOTAL du produit (somme de ses variantes).
                if (product.HasVariants)
                {
                    // Builds a map from variant id to the number of its in-stock serials; serials
                    // with no variant are left out of the map.
                    var byVariant = SerialNumbers
                        .Where(s => s.ProductId == productId && s.Statut == "En stock" && s.VariantId != null)
                        .GroupBy(s => s.VariantId!.Value)
                        .Select(g => new { g.Key, Count = g.Count() })
                        .ToDictionary(x => x.Key, x => x.Count);

                    // Every variant of the product is visited, so a variant with no in-stock
                    // serials is reset to 0 instead of keeping an old count.
                    foreach (var v in ProductVariants.Where(v => v.ProductId == productId).ToList())
                    {
                        // Example: in-stock serials 2 on variant 5 and 1 on variant 7 give
                        // Quantity 2 and 1, and any other variant of the product gets 0.
                        v.Quantity = byVariant.TryGetValue(v.Id, out var q) ? q : 0;
                    }
                }

                // This count ignores VariantId, so serials without a variant are included; with
                // the example above plus one unassigned serial the product total is 4, one more
                // than the variant sum.
                product.Quantity = SerialNumbers.Count(s => s.ProductId == productId && s.Statut == "En stock");
                // The variant and product updates are saved together; a missing product or one
                // that does not track serial numbers saves nothing.
                SaveChanges();
            }
        }

        /// <summary>
        /// Delegates to the numbering service's allocation method without passing a device code
        /// argument.
        /// </summary>
        public static string GetNextJournalEntryNumber(AppDbContext context, int fiscalYearId, int year)
        {
            return Services.DocumentNumberingService.AllocateNextJournalEntryNumber(context, fiscalYearId, year);
        }

        /// <summary>
        /// Same delegation as above, forwarding the optional device code unchanged.
        /// </summary>
        public static string AllocateNextJournalEntryNumber(AppDbContext context, int fiscalYearId, int year, string? deviceCode = null)
        {
            return Services.DocumentNumberingService.AllocateNextJournalEntryNumber(context, fiscalYearId, year, deviceCode);
        }

        /// <summary>
        /// Each of the three blocks checks only whether its own table is empty, so a table with
        /// even one row is not filled further, and a partly seeded database keeps what it has.
        /// </summary>
        public static void SeedAccountingData(AppDbContext context)
        {
            if (!context.Journals.Any())
            {
                context.Journals.AddRange(
                    new Journal { Code = "VT", Libelle = "Journal des Ventes" },
                    new Journal { Code = "AC", Libelle = "Journal des Achats" },
                    new Journal { Code = "CAI", Libelle = "Journal de Caisse" },
                    new Journal { Code = "BQ", Libelle = "Journal de Banque" },
                    new Journal { Code = "MM", Libelle = "Journal Mobile Money" },
                    new Journal { Code = "OD", Libelle = "Opérations Diverses" },
                    new Journal { Code = "AN", Libelle = "Journal des À-nouveaux" }
                );
                // The journals are saved before the accounts are queried, so a failure in a later
                // block does not undo them.
                context.SaveChanges();
            }

            if (!context.Accounts.Any())
            {
                // Each account carries its class number and normal balance side; Type marks the
                // treasury accounts (Banque, MobileMoney, Caisse), and every other account here
                // uses Autre.
                var accounts = new List<Account>
                {
                    // Classe 1 : comptes de capitaux
                    new Account { Numero = "101", Libelle = "Capital social", Classe = 1, SensNormal = "Credit", Type = "Autre" },
                    new Account { Numero = "121", Libelle = "Report à nouveau créditeur", Classe = 1, SensNormal = "Credit", Type = "Autre" },
                    new Account { Numero = "129", Libelle = "Report à nouveau débiteur", Classe = 1, SensNormal = "Debit", Type = "Autre" },
                    new Account { Numero = "130", Libelle = "Résultat en instance d'affectation", Classe = 1, SensNormal = "Credit", Type = "Autre" },
                    new Account { Numero = "131", Libelle = "Résultat net : bénéfice", Classe = 1, SensNormal = "Credit", Type = "Autre" },
                    new Account { Numero = "139", Libelle = "Résultat net : perte", Classe = 1, SensNormal = "Debit", Type = "Autre" },
                    // Classe 2 - Immobilisations
                    new Account { Numero = "244", Libelle = "Matériel et mobilier", Classe = 2, SensNormal = "Debit", Type = "Autre" },

                    // Classe 3 - Stocks
                    new Account { Numero = "311", Libelle = "Marchandises", Classe = 3, SensNormal = "Debit", Type = "Autre" },

                    // Classe 4 - Tiers
                    new Account { Numero = "401", Libelle = "Fournisseurs", Classe = 4, SensNormal = "Credit", Type = "Autre" },
                    new Account { Numero = "411", Libelle = "Clients", Classe = 4, SensNormal = "Debit", Type = "Autre" },
                    new Account { Numero = "421", Libelle = "Personnel, rémunérations dues", Classe = 4, SensNormal = "Credit", Type = "Autre" },
                    new Account { Numero = "431", Libelle = "Sécurité sociale", Classe = 4, SensNormal = "Credit", Type = "Autre" },
                    new Account { Numero = "4431", Libelle = "TVA facturée sur ventes", Classe = 4, SensNormal = "Credit", Type = "Autre" },
                    new Account { Numero = "4441", Libelle = "État, TVA due", Classe = 4, SensNormal = "Credit", Type = "Autre" },
                    new Account { Numero = "4449", Libelle = "État, crédit de TVA à reporter", Classe = 4, SensNormal = "Debit", Type = "Autre" },
                    new Account { Numero = "4452", Libelle = "TVA récupérable sur achats", Classe = 4, SensNormal = "Debit", Type = "Autre" },
                    new Account { Numero = "462", Libelle = "Associés, comptes courants", Classe = 4, SensNormal = "Credit", Type = "Autre" },
                    // 4711/4721 : comptes d'attente pour encaissements/décaissements de type Autre
                    new Account { Numero = "4711", Libelle = "Débiteurs divers", Classe = 4, SensNormal = "Debit", Type = "Autre" },
                    new Account { Numero = "4721", Libelle = "Créditeurs divers", Classe = 4, SensNormal = "Credit", Type = "Autre" },

                    // Classe 5 - Trésorerie
                    new Account { Numero = "521", Libelle = "Banques locales", Classe = 5, SensNormal = "Debit", Type = "Banque" },
                    new Account { Numero = "5211", Libelle = "Banque principale", Classe = 5, SensNormal = "Debit", Type = "Banque", NumeroCompteExterne = "CI93 01010 1234567890 01" },
                    new Account { Numero = "5212", Libelle = "Mobile Money", Classe = 5, SensNormal = "Debit", Type = "MobileMoney", NumeroCompteExterne = "+225 05 00 00 00 00" },
                    new Account { Numero = "571", Libelle = "Caisse", Classe = 5, SensNormal = "Debit", Type = "Caisse" },

                    // Classe 6 - Charges
                    new Account { Numero = "6011", Libelle = "Achats de marchandises", Classe = 6, SensNormal = "Debit", Type = "Autre" },
                    new Account { Numero = "6031", Libelle = "Variations des stocks de marchandises", Classe = 6, SensNormal = "Debit", Type = "Autre" },
                    new Account { Numero = "605", Libelle = "Autres achats (eau, électricité, carburant)", Classe = 6, SensNormal = "Debit", Type = "Autre" },
                    new Account { Numero = "6054", Libelle = "Fournitures de bureau et consommables", Classe = 6, SensNormal = "Debit", Type = "Autre" },
                    new Account { Numero = "6057", Libelle = "Achats d'études et prestations de services", Classe = 6, SensNormal = "Debit", Type = "Autre" },
                    new Account { Numero = "611", Libelle = "Transports sur achats", Classe = 6, SensNormal = "Debit", Type = "Autre" },
                    new Account { Numero = "612", Libelle = "Transports sur ventes", Classe = 6, SensNormal = "Debit", Type = "Autre" },
                    new Account { Numero = "622", Libelle = "Locations et charges locatives", Classe = 6, SensNormal = "Debit", Type = "Autre" },
                    new Account { Numero = "624", Libelle = "Entretien et réparations", Classe = 6, SensNormal = "Debit", Type = "Autre" },
                    new Account { Numero = "625", Libelle = "Primes d'assurance", Classe = 6, SensNormal = "Debit", Type = "Autre" },
                    new Account { Numero = "627", Libelle = "Publicité", Classe = 6, SensNormal = "Debit", Type = "Autre" },
                    new Account { Numero = "628", Libelle = "Frais de télécommunications", Classe = 6, SensNormal = "Debit", Type = "Autre" },
                    new Account { Numero = "631", Libelle = "Frais bancaires", Classe = 6, SensNormal = "Debit", Type = "Autre" },
                    new Account { Numero = "632", Libelle = "Rémunérations d'intermédiaires et honoraires", Classe = 6, SensNormal = "Debit", Type = "Autre" },
                    new Account { Numero = "641", Libelle = "Impôts et taxes directs", Classe = 6, SensNormal = "Debit", Type = "Autre" },
                    new Account { Numero = "658", Libelle = "Charges diverses", Classe = 6, SensNormal = "Debit", Type = "Autre" },
                    new Account { Numero = "661", Libelle = "Rémunérations du personnel", Classe = 6, SensNormal = "Debit", Type = "Autre" },
                    new Account { Numero = "664", Libelle = "Charges sociales", Classe = 6, SensNormal = "Debit", Type = "Autre" },

                    // Classe 7 - Produits
                    new Account { Numero = "7011", Libelle = "Ventes de marchandises", Classe = 7, SensNormal = "Credit", Type = "Autre" },
                    new Account { Numero = "706", Libelle = "Services vendus", Classe = 7, SensNormal = "Credit", Type = "Autre" },
                    new Account { Numero = "7071", Libelle = "Ports, emballages perdus et autres frais facturés", Classe = 7, SensNormal = "Credit", Type = "Autre" },
                    new Account { Numero = "758", Libelle = "Produits divers", Classe = 7, SensNormal = "Credit", Type = "Autre" },

                    // Classe 4 - Comptes de tiers complémentaires
                    new Account { Numero = "4191", Libelle = "Clients, avances et acomptes reçus", Classe = 4, SensNormal = "Credit", Type = "Autre" },
                    new Account { Numero = "4194", Libelle = "Clients, dettes pour emballages et matériels consignés", Classe = 4, SensNormal = "Credit", Type = "Autre" },
                    new Account { Numero = "446", Libelle = "État, autres taxes sur le chiffre d'affaires", Classe = 4, SensNormal = "Credit", Type = "Autre" },

                    // Classe 6 - Escomptes
                    new Account { Numero = "673", Libelle = "Escomptes accordés", Classe = 6, SensNormal = "Debit", Type = "Autre" }
                };
                // The whole chart is inserted in one AddRange and saved at once, so it is added
                // completely or not at all.
                context.Accounts.AddRange(accounts);
                context.SaveChanges();
            }

            // The settings refer to accounts by their Numero strings, so renumbering an account in
            // the list above also needs the matching setting changed here.
            if (!context.AccountingSettings.Any())
            {
                // The key is set explicitly to 1 rather than left for the database to generate.
                context.AccountingSettings.Add(new AccountingSetting
                {
                    Id = 1,
                    CompteClient = "411",
                    CompteFournisseur = "401",
                    CompteVentes = "7011",
                    CompteAchats = "6011",
                    CompteTvaCollectee = "4431",
                    CompteTvaDeductible = "4452",
                    CompteCaisse = "571",
                    CompteBanque = "5211",
                    CompteMobileMoney = "5212",
                    // 462 : comptes courants des associés (retrait du propriétaire / apport de l'exploitant)
                    CompteRetraitProprietaire = "462",
                    CompteApportExploitant = "462",
                    CompteAttenteDebiteur = "4711",
                    CompteAttenteCrediteur = "4721",
                    DerniereMiseAJour = DateTime.Now
                });
                // DerniereMiseAJour is taken from DateTime.Now, the machine's local time, at the
                // moment the seed runs.
                context.SaveChanges();
            }
        }
    }
}
