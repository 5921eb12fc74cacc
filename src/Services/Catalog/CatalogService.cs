/*
 * Defines the catalog module's data shapes: an exception carrying a message meant to be shown to
 * the user and, optionally, the name of the input it concerns; the input for a category; and a set
 * of creation counters that is turned into a one-line summary.
 */
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Catalog;

/// <summary>Erreur de validation (saisie) du module Catalogue. Message affichable tel quel.</summary>
public sealed class CatalogException : Exception
{
    /// <summary>
    /// Field is null unless the caller passes a field name, so the error is not always tied to a
    /// single input.
    /// </summary>
    public CatalogException(string message, string? field = null) : base(message) { Field = field; }
    public string? Field { get; }
}

public sealed class CategoryInput
{
    public string Name { get; set; } = string.Empty;
    public int? ParentId { get; set; }
    public decimal? DefaultTvaRate { get; set; }
    public string? ReferencePrefix { get; set; }
}

public sealed class TemplateResult
{
    public int CategoriesCreated { get; set; }
    public int CategoriesExisting { get; set; }
    public int UnitsCreated { get; set; }
    public int AttributesCreated { get; set; }
    public int ValuesCreated { get; set; }
    public int OptionGroupsCreated { get; set; }

    /// <summary>
    /// The category count always appears, while each other part appears only when its counter is
    /// above zero, and attributes and values share one part that is shown if either is nonzero; for
    /// example 2 created, 1 existing and the rest zero gives "2 catégorie(s) créée(s), 1 déjà
    /// présente(s)."
    /// </summary>
    public string Summary =>
        $"{CategoriesCreated} catégorie(s) créée(s)"
        + (CategoriesExisting > 0 ? $", {CategoriesExisting} déjà présente(s)" : string.Empty)
        + (UnitsCreated > 0 ? $", {UnitsCreated} unité(s) ajoutée(s)" : string.Empty)
        + (AttributesCreated > 0 || ValuesCreated > 0
            ? $", {AttributesCreated} attribut(s) et {ValuesCreated} valeur(s) ajoutés" : string.Empty)
        + (OptionGroupsCreated > 0 ? $", {OptionGroupsCreated} groupe(s) d'options ajouté(s)" : string.Empty)
        + ".";
}
