/*
 * Models a sellable variant of a Product with its own reference, barcode, quantities and image.
 * Price and StockMinimum are optional overrides, and each falls back to the parent product when it
 * is null. The stock and price helpers take the parent Product as an argument, so callers must
 * pass the product the variant belongs to. ProductVariantValue links a variant to the attribute
 * values that tell it apart. ValueCode turns one attribute value into a short uppercase ASCII
 * code.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;

namespace Mon_Gestionnaire_Pro.Models {
    public class ProductVariant {
        public int Id { get; set; }
        public int ProductId { get; set; }
        public Product Product { get; set; } = null!;
        public string Reference { get; set; } = string.Empty;
        public string Libelle { get; set; } = string.Empty;
        public string? CodeBarre { get; set; }
        public decimal PrixAchat { get; set; }
        public decimal? Price { get; set; }
        [Common.QuantityColumn] public decimal? StockMinimum { get; set; }
        [Common.QuantityColumn] public decimal Quantity { get; set; }
        [Common.QuantityColumn] public decimal StockDefectueux { get; set; }
        public string? ImagePath { get; set; }
        public bool IsArchived { get; set; }
        public bool IsDefault { get; set; }
        public int SortOrder { get; set; }
        /// <summary>Reliquat en unités de consommation d'une unité entamée.</summary>
        public decimal ConsumptionRemainder { get; set; }
        public DateTime DateCreation { get; set; } = DateTime.Now;
        public DateTime DateModification { get; set; } = DateTime.Now;

        public ICollection<ProductVariantValue> Values { get; set; } = new List<ProductVariantValue>();

        /// <summary>Prix effectif TTC en devise principale ; null = hérite du produit parent.</summary>
        public decimal EffectivePrice(Product product) => Price ?? product.Price;

        /// <summary>Seuil effectif ; null = hérite du produit parent.</summary>
        public decimal EffectiveStockMinimum(Product product) => StockMinimum ?? product.StockMinimum;

        /// <summary>
        /// A product that is not stocked never reports rupture or low stock. Example: parent
        /// StockMinimum 5 and variant StockMinimum null; Quantity 3 is low stock, and Quantity 0 is
        /// rupture but not low stock. The two states therefore never overlap.
        /// </summary>
        public bool IsRupture(Product product) => product.IsStocked && Quantity <= 0m;
        public bool IsStockBas(Product product) => product.IsStocked && Quantity > 0m && Quantity <= EffectiveStockMinimum(product);

        /// <summary>Nom complet affichable : « Produit — Libellé variante ».</summary>
        public static string DisplayName(string productName, string libelle) =>
            string.IsNullOrWhiteSpace(libelle) ? productName : productName + " — " + libelle;

        /// <summary>
        /// Example: product "Tee" with Libelle "Rouge" gives "Tee — Rouge", and a blank Libelle
        /// gives "Tee".
        /// </summary>
        public string FullName(Product product) => DisplayName(product.Name, Libelle);

        public override string ToString() => string.IsNullOrWhiteSpace(Libelle) ? Reference : Libelle;

        /// <summary>Code court d'une valeur d'attribut pour la génération SKU. Nombre → 6 chiffres ; texte → 3 lettres ; valeur vide → "V"; accents retirés, lettres majuscules.</summary>
        public static string ValueCode(string value) {
            // Null is treated as empty. FormD splits an accented letter into its base letter plus
            // a combining mark; the mark is dropped and the base letter kept, and any non-ASCII
            // character is discarded. Examples: "Édition" gives "EDI", and "128 Go" gives "128GO"
            // because a leading digit allows six characters, letters included. "--" gives "V".
            var normalized = (value ?? string.Empty).Normalize(System.Text.NormalizationForm.FormD);
            var sb = new System.Text.StringBuilder();
            foreach (var c in normalized) {
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark
                    && char.IsLetterOrDigit(c) && c < 128) sb.Append(char.ToUpperInvariant(c));
            }
            var cleaned = sb.ToString();
            if (cleaned.Length == 0) return "V";
            return char.IsDigit(cleaned[0])
                ? (cleaned.Length <= 6 ? cleaned : cleaned[..6])
                : (cleaned.Length <= 3 ? cleaned : cleaned[..3]);
        }
    }

    /// <summary>
    /// This has no Id of its own; each row pairs one variant with one attribute value.
    /// </summary>
    public class ProductVariantValue {
        public int VariantId { get; set; }
        public ProductVariant Variant { get; set; } = null!;
        public int AttributeValueId { get; set; }
        public ProductAttributeValue AttributeValue { get; set; } = null!;
    }
}
