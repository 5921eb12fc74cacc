using System.IO.Compression;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;

namespace Mon_Gestionnaire_Pro.Services;

/// <summary>
/// Résultat de l'aperçu « rattrapage » — module Comptable ↔ Opérations.
/// Compte les opérations métier (ventes, paiements clients, réceptions
/// fournisseurs, mouvements de caisse, avoirs, remboursements, règlements
/// fournisseurs, dépenses) susceptibles de ne pas avoir d'écriture comptable.
/// </summary>
public class CatchupPreviewResult
{
    public int VentesCount { get; set; }
    public int PaiementsCount { get; set; }
    public int ReceptionsCount { get; set; }
    public int MouvementsCaisseCount { get; set; }
    public int AvoirsCount { get; set; }
    public int RemboursementsCount { get; set; }
    public int ReglementsFournisseursCount { get; set; }
    public int DepensesCount { get; set; }
    public int AvoirsFournisseursCount { get; set; }
    public int RemboursementsFournisseursCount { get; set; }

    /// <summary>
    /// Must be extended whenever a new count property is added, otherwise the total silently omits
    /// it.
    /// </summary>
    public int TotalOperations =>
        VentesCount + PaiementsCount + ReceptionsCount + MouvementsCaisseCount
        + AvoirsCount + RemboursementsCount + ReglementsFournisseursCount + DepensesCount
        + AvoirsFournisseursCount + RemboursementsFournisseursCount;
}

/// <summary>
/// Élément du contrôle de cohérence — valeur comptable comparée à la valeur métier.
/// </summary>
public class ConsistencyCheckItem
{
    public string Titre { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string LibelleComptable { get; set; } = "Comptabilité";
    public string LibelleMetier { get; set; } = "Module métier";
    public string ValeurComptable { get; set; } = string.Empty;
    public string ValeurMetier { get; set; } = string.Empty;
    /// <summary>
    /// Held as preformatted text, so callers compare amounts before formatting; this class never
    /// parses them back.
    /// </summary>
    public string Ecart { get; set; } = string.Empty;
    public bool IsConforme { get; set; }

    /// <summary>
    /// Indicateur purement informatif, affiché mais jamais inclus dans
    /// <see cref="ConsistencyCheckResult.GlobalConforme"/>.
    /// </summary>
    public bool IsInformative { get; set; }
}

public class ConsistencyCheckResult
{
    public List<ConsistencyCheckItem> Items { get; set; } = new();
    /// <summary>
    /// Any operation still lacking an entry makes the whole check non-conforming, whatever the item
    /// results.
    /// </summary>
    public int MissingOperationsCount { get; set; }
    /// <summary>
    /// All() is true on an empty sequence, so with no items, or only informative ones, the result
    /// depends only on MissingOperationsCount being zero.
    /// </summary>
    public bool GlobalConforme =>
        Items.Where(i => !i.IsInformative).All(i => i.IsConforme)
        && MissingOperationsCount == 0;
}
