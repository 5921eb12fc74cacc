/*
 * Declares the request and result shapes for opening an inventory and scanning items. It also adds
 * computed properties to partial summary, line, filter and last-inventory classes: net gap,
 * progress percentage, gap value, status text and days since the last validated count.
 */
using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services;

public class InventoryOpenRequest
{
    public string Type { get; set; } = "Complet";
    public string? Perimetre { get; set; }
    public bool ComptageAveugle { get; set; } = true;
    public string? Notes { get; set; }
}

public class InventoryScanResult
{
    public bool Ok { get; set; }
    public string Message { get; set; } = string.Empty;
    public int? ProductId { get; set; }
    public int? VariantId { get; set; }
    public string? ProductName { get; set; }
    public decimal? QuantiteComptee { get; set; }
}

public partial class InventorySummary
{

    /// <summary>
    /// The net gap is a plain sum, so +12 and -5 give 7 only when negative gaps are stored as
    /// negative numbers.
    /// </summary>
    public decimal EcartNet => EcartsPositifs + EcartsNegatifs;
    public int ProduitsNonComptes => ProduitsTotal - ProduitsComptes;
    /// <summary>
    /// A zero total is guarded against division by zero; 30 counted out of 120 gives 25.
    /// </summary>
    public double Progression => ProduitsTotal == 0 ? 0 : (double)ProduitsComptes / ProduitsTotal * 100;
}

public partial class InventoryLineRow
{
    public decimal StockTheorique { get; set; }

    public bool EstCompte => QuantiteComptee.HasValue;
    /// <summary>
    /// Rounded to whole units using decimal Math.Round's default banker's rounding, so -3 × 2.45 =
    /// -7.35 becomes -7.
    /// </summary>
    public decimal ValeurEcart => Math.Round(Ecart * CoutUnitaire, 0);
    /// <summary>
    /// The recount flag takes precedence, so a line already counted but flagged shows "À
    /// recompter".
    /// </summary>
    public string Statut => ARecompter ? "À recompter" : EstCompte ? "Compté" : "À compter";
    public string EmplacementDisplay => string.IsNullOrWhiteSpace(Emplacement) ? "—" : Emplacement!;
}

public partial class InventoryLineFilter
{
}

public partial class LastInventoryInfo
{
    public bool Exists => Count != null;
    public DateTime? Date => Count?.DateValidation;
    /// <summary>
    /// Compares dates only and clamps future dates to 0; with no inventory, DaysAgo is also 0.
    /// </summary>
    public int DaysAgo => Date == null ? 0 : Math.Max(0, (DateTime.Today - Date.Value.Date).Days);
}
