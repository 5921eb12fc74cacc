/*
 * Seeds a fixed catalog of twelve products, gives a default supplier name to any stored product
 * that has none, and records three sample restocking movements when the movement table is empty.
 * The static method works only through the context passed in and saves in up to three steps. New
 * products are saved first, then the supplier fill, then the movements, whose product lookups and
 * Ids depend on the products already being in the database. Each step is guarded, so calling it
 * again adds no duplicate products and no second batch of movements.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Data
{
    public partial class AppDbContext : DbContext
    {
        /// <summary>
        /// Reads and writes only through the context passed in, not through the current instance.
        /// </summary>
        private static void SeedDefaultProducts(AppDbContext context)
        {
            // Each entry has a distinct Reference and Name, which the duplicate check below relies
            // on. Several start below their StockMinimum, for example the toner at 2 against 5,
            // the battery at 1 against 3 and the mouse at 3 against 5.
            var defaultProducts = new System.Collections.Generic.List<Product>
            {
                // ORDINATEURS
                new Product { Name = "HP ProBook 430 G4", Reference = "HP430G4-001", CodeBarre = "888793012456", Categorie = "Ordinateurs", Marque = "HP", Emplacement = "Rayon A1 - Étagère 2", UniteMesure = "Unité", TauxTva = 18, Price = 149900, PrixAchat = 110000, Quantity = 12, StockMinimum = 5, SupplierName = "TechnoFourniture" },

                // IMPRIMANTES
                new Product { Name = "HP LaserJet Pro 2055", Reference = "HP2055-002", CodeBarre = "884420102055", Categorie = "Imprimantes", Marque = "HP", Emplacement = "Rayon B2 - Étagère 1", UniteMesure = "Unité", TauxTva = 18, Price = 49900, PrixAchat = 35000, Quantity = 8, StockMinimum = 3, SupplierName = "HP Côte d'Ivoire" },

                // ÉCRANS
                new Product { Name = "Écran 24\" HP", Reference = "HP24-003", CodeBarre = "889911223344", Categorie = "Écrans", Marque = "HP", Emplacement = "Rayon A2 - Étagère 1", UniteMesure = "Unité", TauxTva = 18, Price = 79900, PrixAchat = 55000, Quantity = 15, StockMinimum = 5, SupplierName = "TechnoFourniture" },

                // CONSOMMABLES
                new Product { Name = "Toner HP 05A", Reference = "CE505A-004", CodeBarre = "884420100051", Categorie = "Consommables", Marque = "HP", Emplacement = "Rayon C2 - Casier 4", UniteMesure = "Carton", TauxTva = 18, Price = 70000, PrixAchat = 45000, Quantity = 2, StockMinimum = 5, SupplierName = "HP Côte d'Ivoire" },

                // ORDINATEURS
                new Product { Name = "HP EliteDesk 800 G3", Reference = "HP800G3-005", CodeBarre = "884420100800", Categorie = "Ordinateurs", Marque = "HP", Emplacement = "Rayon A1 - Étagère 3", UniteMesure = "Unité", TauxTva = 18, Price = 129900, PrixAchat = 95000, Quantity = 6, StockMinimum = 2, SupplierName = "Microsoft CI" },

                // IMPRIMANTES
                new Product { Name = "Canon Pixma 4511", Reference = "CAN4511-006", CodeBarre = "884420104511", Categorie = "Imprimantes", Marque = "Canon", Emplacement = "Rayon B1 - Étagère 2", UniteMesure = "Unité", TauxTva = 18, Price = 59900, PrixAchat = 42000, Quantity = 4, StockMinimum = 3, SupplierName = "Canon Côte d'Ivoire" },

                // APPLE
                new Product { Name = "MacBook Air (M2)", Reference = "MBA-M2-007", CodeBarre = "190198000013", Categorie = "Apple", Marque = "Apple", Emplacement = "Vitrine Sécurisée A", UniteMesure = "Unité", TauxTva = 18, Price = 975000, PrixAchat = 780000, Quantity = 3, StockMinimum = 2, SupplierName = "TechnoFourniture" },

                // ONDULEURS
                new Product { Name = "Onduleur TOPLINK 2000 VA", Reference = "TOPLINK-008", CodeBarre = "693456789012", Categorie = "Onduleurs", Marque = "TopLink", Emplacement = "Rayon C1 - Étagère 3", UniteMesure = "Unité", TauxTva = 18, Price = 89900, PrixAchat = 65000, Quantity = 5, StockMinimum = 2, SupplierName = "Leboss Tech" },

                // RÉSEAUX
                new Product { Name = "Switch TP-Link 24 ports", Reference = "TPL-SW24-009", CodeBarre = "693456789024", Categorie = "Réseaux", Marque = "TP-Link", Emplacement = "Rayon C3 - Étagère 1", UniteMesure = "Unité", TauxTva = 18, Price = 69900, PrixAchat = 48000, Quantity = 7, StockMinimum = 3, SupplierName = "TechnoFourniture" },

                // STOCKAGE
                new Product { Name = "Disque dur externe 1To", Reference = "HDD-1TO-010", CodeBarre = "693456789100", Categorie = "Stockage", Marque = "Toshiba", Emplacement = "Rayon D1 - Casier 2", UniteMesure = "Unité", TauxTva = 18, Price = 49900, PrixAchat = 34000, Quantity = 10, StockMinimum = 4, SupplierName = "Informatique CI" },

                // PÉRIPHÉRIQUES
                new Product { Name = "Batterie PC portable", Reference = "BAT-PC-011", CodeBarre = "889922334455", Categorie = "Périphériques", Marque = "HP", Emplacement = "Rayon D2 - Étagère 1", UniteMesure = "Unité", TauxTva = 18, Price = 45000, PrixAchat = 28000, Quantity = 1, StockMinimum = 3, SupplierName = "TechnoFourniture" },
                new Product { Name = "Souris sans fil", Reference = "SOU-SF-012", CodeBarre = "889922334466", Categorie = "Périphériques", Marque = "Logitech", Emplacement = "Rayon D2 - Étagère 2", UniteMesure = "Unité", TauxTva = 18, Price = 15000, PrixAchat = 9000, Quantity = 3, StockMinimum = 5, SupplierName = "TechnoFourniture" }
            };

            // Each product is added only when no stored row matches either its Reference or its
            // Name. A stored product keeps blocking its default entry even if only one of the two
            // values still matches.
            foreach (var p in defaultProducts)
            {
                // Any runs against the database, so products added earlier in this loop but not
                // yet saved are not counted.
                if (!context.Products.Any(x => x.Reference == p.Reference || x.Name == p.Name))
                {
                    context.Products.Add(p);
                }
            }

            // Writes the new products before the queries below, so those queries and the movement
            // rows can see them and their Ids.
            context.SaveChanges();

            // Ensure TechnoFourniture is filled for existing items too
            var allProducts = context.Products.Where(p => string.IsNullOrEmpty(p.SupplierName)).ToList();
            // Saves only when at least one product was changed, so calls where every product
            // already has a supplier make no extra save.
            if (allProducts.Count > 0)
            {
                foreach (var p in allProducts)
                {
                    // Both null and empty supplier names get the same default value.
                    p.SupplierName = "TechnoFourniture";
                }
                context.SaveChanges();
            }

            // --- SÉED DYNAMIQUE DE L'HISTORIQUE ET DU SUIVI D'INVENTAIRE ---
            if (!context.StockMovements.Any())
            {
                // Each lookup matches part of the product name and falls back to the first, second
                // or third product the query returns. With fewer products stored, a fallback can
                // come back null.
                var laptop = context.Products.FirstOrDefault(p => p.Name.Contains("ProBook")) ?? context.Products.FirstOrDefault();
                var monitor = context.Products.FirstOrDefault(p => p.Name.Contains("Écran")) ?? context.Products.Skip(1).FirstOrDefault();
                var toner = context.Products.FirstOrDefault(p => p.Name.Contains("Toner")) ?? context.Products.Skip(2).FirstOrDefault();

                // A missing product skips its movement instead of failing, so fewer than three
                // movements may be written.
                if (laptop != null)
                {
                    // StockApres copies the product's current Quantity, and adding the movement
                    // does not change Quantity. The date is 10 hours before now.
                    context.StockMovements.Add(new StockMovement
                    {
                        ProductId = laptop.Id,
                        DateMouvement = System.DateTime.Now.AddHours(-10),
                        TypeMouvement = "Entrée / Réappro",
                        Quantite = 5,
                        PrixAchatUnitaire = laptop.PrixAchat,
                        StockApres = laptop.Quantity,
                        Motif = "Livraison fournisseur"
                    });
                }

                if (monitor != null)
                {
                    // Minus one day plus three hours dates this movement 21 hours ago.
                    context.StockMovements.Add(new StockMovement
                    {
                        ProductId = monitor.Id,
                        DateMouvement = System.DateTime.Now.AddDays(-1).AddHours(3),
                        TypeMouvement = "Entrée / Réappro",
                        Quantite = 10,
                        PrixAchatUnitaire = monitor.PrixAchat,
                        StockApres = monitor.Quantity,
                        Motif = "Réapprovisionnement stock"
                    });
                }

                if (toner != null)
                {
                    // Minus two days plus five hours dates this movement 43 hours ago, making it
                    // the oldest of the three.
                    context.StockMovements.Add(new StockMovement
                    {
                        ProductId = toner.Id,
                        DateMouvement = System.DateTime.Now.AddDays(-2).AddHours(5),
                        TypeMouvement = "Entrée / Réappro",
                        Quantite = 10,
                        PrixAchatUnitaire = toner.PrixAchat,
                        StockApres = toner.Quantity,
                        Motif = "Réception commande CMD-2025-0081"
                    });
                }

                // All movements are written in one save. Because this block runs only while the
                // movement table is empty, later calls skip it even if fewer than three movements
                // were written.
                context.SaveChanges();
            }
        }
    }
}
