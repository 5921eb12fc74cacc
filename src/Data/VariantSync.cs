using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Data
{
    internal static partial class VariantSync
    {
        /// <summary>
        /// Variante par défaut suivie ou enregistrée d'un produit, ou null s'il n'en a pas encore.
        /// </summary>
        private static ProductVariant? DefaultVariantOf(AppDbContext db, Product product)
        {
            var local = LocalVariantsOf(db, product).FirstOrDefault(v => v.IsDefault);
            if (local != null || product.Id <= 0) return local;
            return db.ProductVariants.FirstOrDefault(v => v.ProductId == product.Id && v.IsDefault);
        }

        /// <summary>
        /// Un article sans variantes porte son stock, son stock défectueux, son coût, sa référence
        /// et son code-barres sur une ligne par défaut : elle est créée au besoin et recopie
        /// l'article à chaque enregistrement.
        /// </summary>
        private static bool MirrorDefaults(AppDbContext db, List<Product> products)
        {
            var changed = false;
            foreach (var product in products)
            {
                var variant = DefaultVariantOf(db, product);
                if (variant == null)
                {
                    db.ProductVariants.Add(new ProductVariant
                    {
                        Product = product,
                        IsDefault = true,
                        Reference = product.Reference,
                        CodeBarre = product.CodeBarre,
                        Quantity = product.Quantity,
                        PrixAchat = product.PrixAchat,
                        StockDefectueux = product.StockDefectueux,
                    });
                    changed = true;
                    continue;
                }

                // Assignment only on a difference avoids marking unchanged properties as modified.
                if (variant.Reference != product.Reference) { variant.Reference = product.Reference; changed = true; }
                if (variant.CodeBarre != product.CodeBarre) { variant.CodeBarre = product.CodeBarre; changed = true; }
                if (variant.Quantity != product.Quantity) { variant.Quantity = product.Quantity; changed = true; }
                if (variant.PrixAchat != product.PrixAchat) { variant.PrixAchat = product.PrixAchat; changed = true; }
                if (variant.StockDefectueux != product.StockDefectueux) { variant.StockDefectueux = product.StockDefectueux; changed = true; }
            }
            return changed;
        }

        /// <summary>
        /// Rattache les nouvelles lignes sans variante à la variante par défaut de leur article.
        /// Un article à variantes n'a pas de ligne de repli : la variante doit être choisie, sauf
        /// dans une portée <see cref="AllowFallbackVariantScope"/> (synchronisation).
        /// </summary>
        private static bool AssignVariants(AppDbContext db, List<IVariantLine> lines)
        {
            var changed = false;
            foreach (var line in lines)
            {
                var product = db.ChangeTracker.Entries<Product>()
                                  .Select(e => e.Entity)
                                  .FirstOrDefault(p => p.Id == line.ProductId && p.Id > 0)
                              ?? (line.ProductId > 0 ? db.Products.Find(line.ProductId) : null);
                if (product == null) continue;

                ProductVariant? variant;
                if (product.HasVariants)
                {
                    if (!_allowFallbackForSync.Value)
                        throw new System.InvalidOperationException($"Choisissez la variante de « {product.Name} ».");
                    variant = DefaultVariantOf(db, product)
                              ?? LocalVariantsOf(db, product).FirstOrDefault()
                              ?? db.ProductVariants.Where(v => v.ProductId == product.Id).OrderBy(v => v.SortOrder).FirstOrDefault();
                    if (variant == null) continue;
                }
                else
                {
                    variant = DefaultVariantOf(db, product);
                    if (variant == null)
                    {
                        variant = new ProductVariant
                        {
                            Product = product,
                            IsDefault = true,
                            Reference = product.Reference,
                            CodeBarre = product.CodeBarre,
                            Quantity = product.Quantity,
                            PrixAchat = product.PrixAchat,
                            StockDefectueux = product.StockDefectueux,
                        };
                        db.ProductVariants.Add(variant);
                    }
                }

                line.Variant = variant;
                if (variant.Id > 0) line.VariantId = variant.Id;
                changed = true;
            }
            return changed;
        }
    }
}
