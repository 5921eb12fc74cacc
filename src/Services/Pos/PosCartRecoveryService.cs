/*
 * Saves the in-progress POS cart to a JSON file so it can be offered back after a crash or power
 * cut, and discards the file once the cart is empty or stale. PosCartRecoverySnapshot holds the
 * cart header and its PosCartRecoveryLine items. The static service writes the snapshot through a
 * temporary file, reads it back with an age limit, and deletes it. A single process-wide lock
 * guards every file access, and AppEnvironment.IsFormation selects a separate file name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Mon_Gestionnaire_Pro.Common;
namespace Mon_Gestionnaire_Pro.Services.Pos;

/// <summary>
/// One cart line with what is needed to rebuild it: product and variant, pricing, discount, and the
/// chosen serial-number and option ids.
/// </summary>
public sealed class PosCartRecoveryLine
{
    public int ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public int? VariantId { get; set; }
    public string Reference { get; set; } = string.Empty;
    public decimal Quantite { get; set; }
    public decimal PrixUnitaire { get; set; }
    public decimal CoutAchatUnitaire { get; set; }
    public decimal TauxTva { get; set; }
    public string RemiseType { get; set; } = "%";
    public decimal RemiseValue { get; set; }
    public bool TracksSerialNumbers { get; set; }
    public List<int> SerialNumberIds { get; set; } = new();
    public List<int> OptionChoiceIds { get; set; } = new();
}

public sealed class PosCartRecoverySnapshot
{
    /// <summary>
    /// Overwritten with the current UTC time on every save; LoadSnapshot uses it to expire old
    /// carts.
    /// </summary>
    public DateTime SavedAtUtc { get; set; } = DateTime.UtcNow;
    public int? CashSessionId { get; set; }
    public int? UserId { get; set; }
    public int? CustomerId { get; set; }
    public string CustomerName { get; set; } = "Client comptant";
    public decimal GlobalDiscountValue { get; set; }
    public string GlobalDiscountType { get; set; } = "%";
    public string SelectedPaymentMode { get; set; } = "Espèces";
    public string SelectedMobileMoneyProvider { get; set; } = "Orange Money";
    public decimal EstimatedTotalTTC { get; set; }
    public List<PosCartRecoveryLine> Lines { get; set; } = new();

    public int LineCount => Lines.Count;
    public decimal TotalUnits => Lines.Sum(l => l.Quantite);

    /// <summary>
    /// Builds the restore prompt text. The save time is converted to local time only when the
    /// stored value is marked UTC, and the article count is pluralised above one line.
    /// </summary>
    public string BuildSummaryText()
    {
        var localTime = SavedAtUtc.Kind == DateTimeKind.Utc ? SavedAtUtc.ToLocalTime() : SavedAtUtc;
        var count = LineCount > 1 ? $"{LineCount} articles" : "1 article";
        return $"Panier interrompu détecté ({count} — {AppConfig.FormatAmount(EstimatedTotalTTC)}, sauvegardé à {localTime:HH:mm}).";
    }
}

/// <summary>Persistance locale JSON du panier POS non validé (récupération après crash / coupure).</summary>
public static class PosCartRecoveryService
{
    /// <summary>
    /// Serialises saves, loads and clears within this process; ClearSnapshotUnsafe relies on its
    /// callers already holding this lock.
    /// </summary>
    private static readonly object FileLock = new();
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// On load, snapshots older than this are deleted instead of being returned.
    /// </summary>
    private static readonly TimeSpan MaxSnapshotAge = TimeSpan.FromDays(7);

    public static string GetDefaultFilePath()
    {
        var fileName = AppEnvironment.IsFormation ? "pos-cart-autosave-formation.json" : "pos-cart-autosave.json";
        return Path.Combine(AppConfig.DataDirectory, fileName);
    }

    public static void SaveSnapshot(PosCartRecoverySnapshot? snapshot, string? filePath = null)
    {
        var path = string.IsNullOrWhiteSpace(filePath) ? GetDefaultFilePath() : filePath;
        // An empty or missing cart deletes any saved file, so an emptied sale leaves nothing to
        // recover.
        if (snapshot == null || snapshot.Lines == null || snapshot.Lines.Count == 0)
        {
            ClearSnapshot(path);
            return;
        }

        lock (FileLock)
        {
            try
            {
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                snapshot.SavedAtUtc = DateTime.UtcNow;
                var json = JsonSerializer.Serialize(snapshot, JsonOptions);
                // Writing to a .tmp file and then moving it over the target means a crash
                // mid-write leaves the previous snapshot intact rather than a truncated one.
                var tmpPath = path + ".tmp";
                File.WriteAllText(tmpPath, json);
                File.Move(tmpPath, path, overwrite: true);
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so a failed save never interrupts the sale in
                // progress.
                LoggerService.LogException(ex, "PosCartRecoveryService.SaveSnapshot");
            }
        }
    }

    public static PosCartRecoverySnapshot? LoadSnapshot(string? filePath = null)
    {
        var path = string.IsNullOrWhiteSpace(filePath) ? GetDefaultFilePath() : filePath;
        lock (FileLock)
        {
            try
            {
                if (!File.Exists(path))
                    return null;

                var json = File.ReadAllText(path);
                if (string.IsNullOrWhiteSpace(json))
                    return null;

                var snapshot = JsonSerializer.Deserialize<PosCartRecoverySnapshot>(json, JsonOptions);
                if (snapshot == null || snapshot.Lines == null || snapshot.Lines.Count == 0)
                    return null;

                // A SavedAtUtc equal to default skips the age check, and that snapshot is returned
                // regardless of age.
                if (snapshot.SavedAtUtc != default && DateTime.UtcNow - snapshot.SavedAtUtc > MaxSnapshotAge)
                {
                    ClearSnapshotUnsafe(path);
                    return null;
                }

                return snapshot;
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "PosCartRecoveryService.LoadSnapshot");
                return null;
            }
        }
    }

    /// <summary>
    /// Runs a full load, so it can also delete a stale snapshot as a side effect.
    /// </summary>
    public static bool HasSnapshot(string? filePath = null) => LoadSnapshot(filePath) != null;

    public static void ClearSnapshot(string? filePath = null)
    {
        var path = string.IsNullOrWhiteSpace(filePath) ? GetDefaultFilePath() : filePath;
        lock (FileLock)
        {
            ClearSnapshotUnsafe(path);
        }
    }

    private static void ClearSnapshotUnsafe(string targetPath)
    {
        try
        {
            if (File.Exists(targetPath))
                File.Delete(targetPath);
            // A .tmp file left over from an interrupted save is removed too.
            var tmpPath = targetPath + ".tmp";
            if (File.Exists(tmpPath))
                File.Delete(tmpPath);
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "PosCartRecoveryService.ClearSnapshot");
        }
    }
}
