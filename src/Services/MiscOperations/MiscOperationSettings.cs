/*
 * Reads and writes the control settings for miscellaneous operations as key/value rows of the
 * settings table. Load fetches every row whose key has the shared prefix in one untracked query.
 * It overrides a default only when the value is present and parses. Save first checks that the
 * user is an administrator and that the thresholds are non-negative. It then upserts the four
 * keys, commits, and writes an audit entry. Both sides use the invariant culture and the literal
 * strings True/False, so stored values round-trip.
 */
using System;
using System.Globalization;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.MiscOperations;

/// <summary>
/// Règles de contrôle des opérations diverses, enregistrées dans les paramètres de l'entreprise.
/// Les seuils permettent d'exiger une pièce justificative puis une validation administrateur.
/// </summary>
public sealed class MiscOperationSettings
{
    /// <summary>
    /// All four keys share the prefix that Load filters on, so any new key needs the same prefix to
    /// be read back.
    /// </summary>
    private const string KeySeuilPiece = "OperationsDiverses.SeuilPieceJointe";
    private const string KeyPieceObligatoire = "OperationsDiverses.PieceJointeObligatoire";
    private const string KeyValidationAdmin = "OperationsDiverses.ValidationAdminActive";
    private const string KeySeuilValidation = "OperationsDiverses.SeuilValidationAdmin";

    /// <summary>Au-delà de ce montant, une pièce justificative est exigée.</summary>
    public decimal SeuilPieceJointe { get; set; } = 50_000m;

    public bool PieceJointeObligatoire { get; set; }

    public bool ValidationAdminActive { get; set; }

    /// <summary>Au-delà de ce montant, l'opération attend la validation d'un administrateur.</summary>
    public decimal SeuilValidationAdmin { get; set; } = 1_000_000m;

    public static MiscOperationSettings Load(AppDbContext db)
    {
        var stored = db.Settings.AsNoTracking()
            .Where(s => s.Key.StartsWith("OperationsDiverses."))
            .ToDictionary(s => s.Key, s => s.Value);

        var settings = new MiscOperationSettings();
        // The invariant culture reads "50000.5" the same way whatever the machine locale. An
        // unparsable value leaves the default of 50 000 in place.
        if (stored.TryGetValue(KeySeuilPiece, out var seuil) && decimal.TryParse(seuil, NumberStyles.Number, CultureInfo.InvariantCulture, out var s1))
        {
            settings.SeuilPieceJointe = s1;
        }
        if (stored.TryGetValue(KeyPieceObligatoire, out var obligatoire))
        {
            // Only the exact string True enables the flag, so a stored "true" or "1" reads as
            // false.
            settings.PieceJointeObligatoire = obligatoire == "True";
        }
        if (stored.TryGetValue(KeyValidationAdmin, out var activee))
        {
            settings.ValidationAdminActive = activee == "True";
        }
        if (stored.TryGetValue(KeySeuilValidation, out var seuil2) && decimal.TryParse(seuil2, NumberStyles.Number, CultureInfo.InvariantCulture, out var s2))
        {
            settings.SeuilValidationAdmin = s2;
        }

        return settings;
    }

    public static void Save(AppDbContext db, MiscOperationSettings settings, User? user)
    {
        // This property pattern rejects both a null user and a non-admin user before any row is
        // touched.
        if (user is not { IsAdmin: true })
        {
            throw new UnauthorizedAccessException("Seul l'administrateur modifie les réglages des opérations diverses.");
        }
        if (settings.SeuilPieceJointe < 0 || settings.SeuilValidationAdmin < 0)
        {
            throw new InvalidOperationException("Les seuils ne peuvent pas être négatifs.");
        }

        // Updates the existing row for the key or adds a new one. Changes stay pending until the
        // single SaveChanges below, which commits all four keys together.
        void Set(string key, string value)
        {
            var row = db.Settings.FirstOrDefault(s => s.Key == key);
            if (row is null)
            {
                db.Settings.Add(new AppSetting { Key = key, Value = value });
            }
            else
            {
                row.Value = value;
            }
        }

        Set(KeySeuilPiece, settings.SeuilPieceJointe.ToString(CultureInfo.InvariantCulture));
        Set(KeyPieceObligatoire, settings.PieceJointeObligatoire ? "True" : "False");
        Set(KeyValidationAdmin, settings.ValidationAdminActive ? "True" : "False");
        Set(KeySeuilValidation, settings.SeuilValidationAdmin.ToString(CultureInfo.InvariantCulture));
        db.SaveChanges();

        // The audit entry is written after the commit, so it records values already stored. Its
        // message gives the attachment threshold and whether admin validation is active.
        AuditService.Log("Parametres", "ReglagesOperationsDiverses",
            $"Réglages des opérations diverses : pièce jointe dès {AppConfig.FormatAmount(settings.SeuilPieceJointe)}"
            + (settings.PieceJointeObligatoire ? " (obligatoire)" : "")
            + $", validation par un administrateur {(settings.ValidationAdminActive ? "au-delà de " + AppConfig.FormatAmount(settings.SeuilValidationAdmin) : "désactivée")}.",
            "Settings", null, settings, user, db);
    }
}
