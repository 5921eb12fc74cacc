/*
 * Reads the catalog module's field visibility and activity-type settings from up to three
 * AppSetting rows holding semicolon-separated lists, and answers whether a given field is shown.
 * Load fills an instance from a single query, and IsVisible then applies two rules: opt-in fields
 * follow the saved shown list when that row exists, otherwise a default derived from the activity
 * types, while every other field is visible unless listed as hidden.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Catalog;

/// <summary>
/// Paramètres du module Catalogue persistés dans AppSetting.
/// </summary>
public sealed class CatalogSettings
{
    public const string HiddenFieldsKey = "Catalogue.ChampsMasques";
    public const string ActivityTypesKey = "Catalogue.TypesActivite";
    public const string ShownFieldsKey = "Catalogue.ChampsAffiches";

    // Champs opt-in : visibilité par défaut selon les types d'activité tant que l'utilisateur
    // n'a pas mémorisé une liste explicite ("Catalogue.ChampsAffiches").
    public HashSet<string> ShownFields { get; } = new(StringComparer.Ordinal);
    /// <summary>
    /// True as soon as the shown-fields row exists, even with an empty value, so an empty saved
    /// list hides every opt-in field instead of falling back to the activity-type defaults.
    /// </summary>
    public bool HasShownSetting { get; private set; }

    /// <summary>
    /// Both field sets compare names ordinally, so matching is case-sensitive.
    /// </summary>
    public HashSet<string> HiddenFields { get; } = new(StringComparer.Ordinal);
    public List<string> ActivityTypes { get; } = [];

    public bool IsVisible(string field)
    {
        if (CatalogFields.OptIn.Contains(field))
        {
            if (!HasShownSetting)
                return CatalogFields.DefaultVisible(field, ActivityTypes);

            return ShownFields.Contains(field);
        }

        return !HiddenFields.Contains(field);
    }

    /// <summary>
    /// Any exception while reading is logged and swallowed, and the caller gets whatever was filled
    /// before the failure, at worst empty settings with HasShownSetting false.
    /// </summary>
    public static CatalogSettings Load(AppDbContext db)
    {
        var settings = new CatalogSettings();
        try
        {
            // One query fetches all three keys; if a key has several rows, FirstOrDefault below
            // keeps only the first one returned.
            var rows = db.Settings.AsNoTracking()
                .Where(s => s.Key == HiddenFieldsKey || s.Key == ActivityTypesKey
                            || s.Key == ShownFieldsKey)
                .ToList();
            foreach (var field in Split(rows.FirstOrDefault(r => r.Key == HiddenFieldsKey)?.Value))
                settings.HiddenFields.Add(field);
            var shown = rows.FirstOrDefault(r => r.Key == ShownFieldsKey);
            settings.HasShownSetting = shown != null;
            foreach (var field in Split(shown?.Value))
                settings.ShownFields.Add(field);
            settings.ActivityTypes.AddRange(Split(rows.FirstOrDefault(r => r.Key == ActivityTypesKey)?.Value));
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "CatalogSettings.Load");
        }
        return settings;
    }

    /// <summary>
    /// A null value is treated as empty and yields nothing; entries are trimmed and empty ones
    /// dropped, so " a; ;b " yields "a" and "b".
    /// </summary>
    private static IEnumerable<string> Split(string? value) =>
        (value ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries
                                            | StringSplitOptions.TrimEntries);
}
