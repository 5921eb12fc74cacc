/*
 * Copies import plans onto product, supplier, contact and customer entities, and builds the text
 * rows shown in the import preview. Each apply method overwrites a field only when the plan
 * carries a value that differs from the current one, and ORs every result into a flag so the
 * caller learns whether the entity changed. Each preview builder returns its cells in the same
 * order as the matching header array, so the two must be edited together.
 */
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Import;

public static class ImportApply
{
    // ── Helpers : n'écrase que si la valeur prévue est présente (« réimport partiel ») ─────────────
    static bool Text(string? current, string? value, System.Action<string> set)
    {
        // A null plan value means the column was absent and leaves the field alone; a null current
        // value is compared as empty, so a plan value of "" does not count as a change, while a
        // change of letter case does.
        if (value is null || string.Equals(current ?? string.Empty, value, System.StringComparison.Ordinal)) return false;
        set(value); return true;
    }
    static bool Value<T>(T current, T? value, System.Action<T> set) where T : struct
    {
        // For non-nullable fields, a null plan value skips the field, otherwise the value is set
        // only if it differs under the type's default equality.
        if (value is null || System.Collections.Generic.EqualityComparer<T>.Default.Equals(current, value.Value)) return false;
        set(value.Value); return true;
    }
    static bool Nullable<T>(T? current, T? value, System.Action<T> set) where T : struct
    {
        // For nullable fields, a null current value is always replaced when the plan has one; a
        // plan can never set the field back to null.
        if (value is null || (current is not null && System.Collections.Generic.EqualityComparer<T>.Default.Equals(current.Value, value.Value))) return false;
        set(value.Value); return true;
    }

    /// <summary>Applique un plan article (création ou mise à jour). Retourne vrai si quelque chose a changé.</summary>
    public static bool Product(ProductPlan plan, Product p, int? supplierId, string? supplierName)
    {
        bool ch = false;
        // The |= operator does not short-circuit, so every setter below runs even after a change
        // has already been found.
        ch |= Text(p.Name, plan.Name, v => p.Name = v);
        ch |= Text(p.Categorie, plan.Categorie, v => p.Categorie = v);
        ch |= Text(p.Marque, plan.Marque, v => p.Marque = v);
        ch |= Text(p.CodeBarre, plan.CodeBarre, v => p.CodeBarre = v);
        ch |= Text(p.UniteMesure, plan.Unite, v => p.UniteMesure = v);
        ch |= Text(p.Emplacement, plan.Emplacement, v => p.Emplacement = v);
        ch |= Text(p.Description, plan.Description, v => p.Description = v);
        ch |= Value(p.Price, plan.Prix, v => p.Price = v);
        ch |= Value(p.TauxTva, plan.Tva, v => p.TauxTva = v);
        ch |= Value(p.StockMinimum, plan.Seuil, v => p.StockMinimum = v);
        ch |= Value(p.DureeGarantieMois, plan.Garantie, v => p.DureeGarantieMois = v);
        ch |= Value(p.IsArchived, plan.Archive, v => p.IsArchived = v);
        // The item type is written only when the plan allows it, even if a type is present.
        if (plan.ApplyType) ch |= Text(p.ItemType, plan.ItemType, v => p.ItemType = v);
        ch |= Value(p.CanBeSold, plan.Vendable, v => p.CanBeSold = v);
        ch |= Value(p.CanBePurchased, plan.Achetable, v => p.CanBePurchased = v);

        // Fournisseur : on garde le *nom* (comme le catalogue) + le lien quand la correspondance est forte.
        if (supplierName is not null && Models.SupplierNameNormalization.Normalize(p.SupplierName) != Models.SupplierNameNormalization.Normalize(supplierName))
        { p.SupplierName = supplierName; p.SupplierId = supplierId; ch = true; }
        else if (supplierName is not null && supplierId is not null && p.SupplierId != supplierId) { p.SupplierId = supplierId; ch = true; }

        // Suivi : fourni seulement quand le fichier le demande explicitement.
        if (plan.ApplyTracking) ch |= Value(p.TracksSerialNumbers, plan.Suivi, v => p.TracksSerialNumbers = v);

        // Stock initial : ne s'applique qu'aux articles stockés, et seulement s'il est saisi.
        if (plan.ApplyStock)
        {
            // Purchase cost and quantity are written only when the plan enables stock.
            ch |= Value(p.PrixAchat, plan.Cout, v => p.PrixAchat = v);
            ch |= Value(p.Quantity, plan.StockQuantity, v => p.Quantity = v);
        }
        // Un article suivi par numéros de série se compte en unités entières.
        int d = p.TracksSerialNumbers ? 0 : plan.DecimalesQuantite;
        // Decimals are always taken from the plan, and they are read after tracking may have been
        // switched on above. Enabling tracking with a plan value of 2 therefore stores 0, while an
        // untracked product takes the 2.
        if (p.DecimalesQuantite != d) { p.DecimalesQuantite = d; ch = true; }
        return ch;
    }

    /// <summary>En-têtes de l'aperçu des articles, dans l'ordre de <see cref="ProductPreview"/>.</summary>
    public static readonly string[] ProductPreviewHeaders =
    {
        "Action", "Référence", "Désignation", "Catégorie", "Type", "Unité", "Marque", "Code-barres",
        "Coût d'achat HT", "Prix de vente TTC", "TVA", "Stock initial", "N° de série", "Fournisseur", "Statut"
    };

    /// <summary>
    /// Fifteen cells in the order of ProductPreviewHeaders. The stock cell shows the quantity only
    /// for stocked products that are not tracked by serial number, and the VAT format turns 18 into
    /// "18 %".
    /// </summary>
    public static string[] ProductPreview(ImportRow row, Product p) => new[]
    {
        row.ActionLabel,
        p.Reference, p.Name, p.Categorie, Models.ProductItemType.ShortLabel(p.ItemType), p.UniteMesure, p.Marque ?? string.Empty, p.CodeBarre ?? string.Empty,
        AppConfig.FormatAmount(p.PrixAchat),
        AppConfig.FormatAmount(p.Price),
        $"{p.TauxTva:0.##} %",
        p.IsStocked ? (p.TracksSerialNumbers ? "Par numéros de série" : Qty.Format(p.Quantity)) : "Sans stock",
        p.TracksSerialNumbers ? "Oui" : "Non",
        p.SupplierName ?? string.Empty,
        p.IsArchived ? "Archivé" : "Actif"
    };

    /// <summary>
    /// Fifteen columns matched cell by cell by SupplierPreview.
    /// </summary>
    public static readonly string[] SupplierPreviewHeaders =
    {
        "Action", "Nom", "Domaine d'activité", "Contact", "Fonction", "Téléphone", "Email", "Pays", "Ville", "Adresse",
        "NCC", "RCCM", "Conditions de paiement", "Délai de livraison (j)", "Statut"
    };

    // ── Fournisseurs ──────────────────────────────────────────────────────────
    public static bool Supplier(SupplierPlan plan, Supplier s)
    {
        bool ch = false;
        // The name is written only for a new supplier; a supplier matched to an existing record
        // keeps its stored name.
        if (plan.ExistingId is null) ch |= Text(s.Name, plan.Name, v => s.Name = v);
        // The key is recomputed on every call from the name the entity ends up with, and doesn't
        // set the change flag.
        s.NameKey = Models.SupplierNameNormalization.Normalize(s.Name);
        ch |= Text(s.DomaineActivite, plan.Domaine, v => s.DomaineActivite = v);
        ch |= Text(s.Telephone, plan.Telephone, v => s.Telephone = v);
        ch |= Text(s.Email, plan.Email, v => s.Email = v);
        ch |= Text(s.Pays, plan.Pays, v => s.Pays = v);
        ch |= Text(s.Ville, plan.Ville, v => s.Ville = v);
        ch |= Text(s.Adresse, plan.Adresse, v => s.Adresse = v);
        ch |= Text(s.NCC, plan.Ncc, v => s.NCC = v);
        ch |= Text(s.RCCM, plan.Rccm, v => s.RCCM = v);
        ch |= Text(s.ConditionsPaiement, plan.Conditions, v => s.ConditionsPaiement = v);
        ch |= Nullable(s.DelaiLivraisonJours, plan.Delai, v => s.DelaiLivraisonJours = v);
        // Statut and IsArchived move together: "Archivé" archives and any other status unarchives,
        // and a mismatch in either field triggers the write.
        if (plan.Statut is not null && (s.Statut != plan.Statut || s.IsArchived != (plan.Statut == "Archivé"))) { s.Statut = plan.Statut; s.IsArchived = plan.Statut == "Archivé"; ch = true; }
        return ch;
    }

    /// <summary>Contact du fournisseur (fonction + nom) — l'interlocuteur porté par les fichiers pros.</summary>
    public static bool Contact(SupplierPlan plan, SupplierContact c)
    {
        bool ch = false;
        // Applies the same only-if-present rule to the contact's name and role.
        ch |= Text(c.Nom, plan.Contact, v => c.Nom = v);
        ch |= Text(c.Fonction, plan.Fonction, v => c.Fonction = v);
        return ch;
    }

    /// <summary>
    /// A missing contact yields empty cells for its name and role, and a missing delivery delay
    /// yields an empty cell.
    /// </summary>
    public static string[] SupplierPreview(ImportRow row, Supplier s, SupplierContact? contact) => new[]
    {
        row.ActionLabel, s.Name, s.DomaineActivite, contact?.Nom ?? string.Empty, contact?.Fonction ?? string.Empty,
        s.Telephone, s.Email, s.Pays, s.Ville, s.Adresse, s.NCC, s.RCCM, s.ConditionsPaiement,
        s.DelaiLivraisonJours?.ToString() ?? string.Empty,
        s.StatutDisplay
    };

    /// <summary>
    /// Nine columns matched cell by cell by CustomerPreview.
    /// </summary>
    public static readonly string[] CustomerPreviewHeaders =
    {
        "Action", "Nom", "Type", "Téléphone", "Email", "Adresse", "NCC", "Plafond de crédit", "Notes"
    };

    // ── Clients ───────────────────────────────────────────────────────────────
    public static bool Customer(CustomerPlan plan, Customer c)
    {
        bool ch = false;
        // As with suppliers, the name is written only when the customer is being created.
        if (plan.ExistingId is null) ch |= Text(c.Nom, plan.Name, v => c.Nom = v);
        ch |= Text(c.Type, plan.Type, v => c.Type = v);
        ch |= Text(c.Telephone, plan.Telephone, v => c.Telephone = v);
        ch |= Text(c.Email, plan.Email, v => c.Email = v);
        ch |= Text(c.Adresse, plan.Adresse, v => c.Adresse = v);
        ch |= Text(c.Ncc, plan.Ncc, v => c.Ncc = v);
        ch |= Text(c.Notes, plan.Notes, v => c.Notes = v);
        // A plan limit of zero or less clears the limit to null. A stored 0 and null are treated
        // as the same "no limit", so a plan of 0 over a stored 0 is no change, while a plan of 500
        // over null sets 500.
        if (plan.Plafond is { } ap) { var val = ap > 0m ? (decimal?)ap : null; if (c.PlafondCredit != val && (val is not null || c.PlafondCredit != 0)) { c.PlafondCredit = val; ch = true; } }
        return ch;
    }

    /// <summary>
    /// Null NCC and notes show as empty cells; the credit limit uses the entity's own formatted
    /// text.
    /// </summary>
    public static string[] CustomerPreview(ImportRow row, Customer c) => new[]
    {
        row.ActionLabel, c.Nom, c.Type, c.Telephone, c.Email, c.Adresse, c.Ncc ?? string.Empty, c.FormattedPlafondCredit, c.Notes ?? string.Empty
    };

    /// <summary>
    /// Column titles for the serial-number preview rows.
    /// </summary>
    public static readonly string[] SerialPreviewHeaders = { "Action", "Référence produit", "Produit", "Numéro de série", "Coût unitaire HT", "Statut" };
    /// <summary>
    /// Column titles for the warranty preview rows.
    /// </summary>
    public static readonly string[] WarrantyPreviewHeaders = { "Action", "Référence produit", "Produit", "Numéro de série", "Date de vente", "Client", "Téléphone", "Facture d'origine", "Fin de garantie" };

    /// <summary>Clé de rapprochement d'un nom : insensible à la casse et aux espaces multiples.</summary>
    public static string NameKey(string? name) => string.Join(' ', ImportText.Clean(name).Split(' ', System.StringSplitOptions.RemoveEmptyEntries)).Normalize(System.Text.NormalizationForm.FormKC).ToUpperInvariant();

    /// <summary>Ligne d'aperçu d'une variante, sur le même modèle que les lignes d'article.</summary>
    public static string[] VariantPreview(ImportRow row, Product p, VariantPlan v) => new[]
    {
        row.ActionLabel + " (variante)", v.Reference, ProductVariant.DisplayName(p.Name, v.Libelle), p.Categorie, Models.ProductItemType.ShortLabel(p.ItemType), p.UniteMesure, p.Marque ?? string.Empty, v.CodeBarre ?? string.Empty,
        AppConfig.FormatAmount(v.Cout),
        v.Prix is { } pv ? AppConfig.FormatAmount(pv) : AppConfig.FormatAmount(p.Price) + " (article)",
        $"{p.TauxTva:0.##} %",
        p.IsStocked ? (p.TracksSerialNumbers ? "Par numéros de série" : Qty.Format(v.Quantite)) : "Sans stock",
        p.TracksSerialNumbers ? "Oui" : "Non",
        p.SupplierName ?? string.Empty,
        p.IsArchived ? "Archivé" : "Actif"
    };
    /// <summary>
    /// The customer balance columns include a phone number; the supplier columns replace it with a
    /// due date.
    /// </summary>
    public static readonly string[] CustomerBalancePreviewHeaders = { "Action", "Client", "Téléphone", "Référence de la pièce", "Date de la pièce", "Montant restant dû TTC" };
    public static readonly string[] SupplierBalancePreviewHeaders = { "Action", "Fournisseur", "Référence de la pièce", "Date de la pièce", "Échéance", "Montant restant dû TTC" };
}
