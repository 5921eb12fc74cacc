/*
 * Defines how product attributes are stored. A ProductAttribute holds its ProductAttributeValue
 * rows through Values, and each value points back through AttributeId and Attribute.
 * ProductAttributeLink attaches an attribute to a Product at a given Position. Attributes and
 * values each have their own SortOrder and IsArchived flag.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;

namespace Mon_Gestionnaire_Pro.Models {
    public class ProductAttribute {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string NameKey { get; set; } = string.Empty;
        public int SortOrder { get; set; }
        public bool IsArchived { get; set; }
        public System.DateTime DateCreation { get; set; } = System.DateTime.Now;
        public ICollection<ProductAttributeValue> Values { get; set; } = new List<ProductAttributeValue>();
        /// <summary>
        /// The label depends only on IsArchived.
        /// </summary>
        public string StatusLabel => IsArchived ? "Archivé" : "Actif";
        public override string ToString() => Name;
    }

    public class ProductAttributeValue {
        public int Id { get; set; }
        public int AttributeId { get; set; }
        public ProductAttribute Attribute { get; set; } = null!;
        public string Name { get; set; } = string.Empty;
        public string NameKey { get; set; } = string.Empty;
        public string? ColorHex { get; set; }
        public int SortOrder { get; set; }
        public bool IsArchived { get; set; }
        public bool HasColor => !string.IsNullOrWhiteSpace(ColorHex);
        /// <summary>
        /// When no colour is set, this falls back to a fixed hex string, so a swatch binding always
        /// gets a value. A ColorHex that holds only whitespace counts as no colour.
        /// </summary>
        public string SwatchColor => HasColor ? ColorHex! : "#00000000";
        public override string ToString() => Name;
    }

    public class ProductAttributeLink {
        public int Id { get; set; }
        public int ProductId { get; set; }
        public Product Product { get; set; } = null!;
        public int AttributeId { get; set; }
        public ProductAttribute Attribute { get; set; } = null!;
        public int Position { get; set; }
    }
}
