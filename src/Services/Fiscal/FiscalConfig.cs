/*
 * Holds the company's e-invoicing settings in static properties and resolves the values actually
 * used from them. Load fills these properties from the "Fiscal."-prefixed rows of db.Settings, and
 * Save writes them back; SaveStickerBalance writes only the sticker pair. The Effective* members
 * pick the typed value or fall back to company data from AppConfig or to the defaults from
 * FiscalCatalog. The API key is kept outside the database, in CloudSecretStore, under a name built
 * from the current system code and environment.
 */
using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Cloud;

namespace Mon_Gestionnaire_Pro.Services.Fiscal;

/// <summary>
/// La configuration fiscale de l'entreprise — stockée dans les Settings, clé API dans
/// le coffre-fort système.
/// </summary>
public static class FiscalConfig
{
    /// <summary>
    /// Load and Reset use this same "CI" default.
    /// </summary>
    public static string CountryIso { get; set; } = "CI";
    public static string Mode { get; set; } = FiscalModes.Desactive;
    public static string TestUrl { get; set; } = string.Empty;
    public static string ProductionUrl { get; set; } = string.Empty;
    public static string TaxpayerId { get; set; } = string.Empty;
    public static string PointOfSale { get; set; } = string.Empty;
    public static string Establishment { get; set; } = string.Empty;

    /// <summary>TVAD = exonéré de TVA ; TVAC = TVA comprise.</summary>
    public static string ExemptionCode { get; set; } = "TVAD";

    /// <summary>Le nom imprimé sur la facture du client de passage (personnalisable).</summary>
    public static string WalkInName { get; set; } = string.Empty;
    public static string WalkInPhone { get; set; } = string.Empty;
    public static string WalkInEmail { get; set; } = string.Empty;

    /// <summary>
    /// La dernière fois qu'une facture a été visée avec succès, conservée pour chaque
    /// environnement.
    /// </summary>
    public static DateTime? LastTestOkTest { get; set; }
    public static DateTime? LastTestOkProduction { get; set; }

    /// <summary>
    /// Le stock de STIMBRES restant sur le compte. <c>null</c> tant qu'il n'est pas connu.
    /// <c>StickerWarning</c> : l'avertissement affiché quand le stock est bas.
    /// </summary>
    public static int? StickerBalance { get; set; }
    public static bool StickerWarning { get; set; }

    /// <summary>
    /// Le client de passage imprimé sur la facture : le vôtre s'il est renseigné, sinon un
    /// nom neutre ; à défaut, téléphone et e-mail de la société.
    /// </summary>
    public static string EffectiveWalkInName
        => !string.IsNullOrWhiteSpace(WalkInName) ? WalkInName.Trim() : "Client comptant";

    /// <summary>
    /// A blank or whitespace-only WalkInPhone counts as empty and falls back to
    /// AppConfig.Telephone, then to an empty string if that is null.
    /// </summary>
    public static string EffectiveWalkInPhone
        => !string.IsNullOrWhiteSpace(WalkInPhone) ? WalkInPhone.Trim() : AppConfig.Telephone ?? string.Empty;

    public static string EffectiveWalkInEmail
        => !string.IsNullOrWhiteSpace(WalkInEmail) ? WalkInEmail.Trim() : AppConfig.Email ?? string.Empty;

    /// <summary>
    /// This is resolved again on each access, so changing CountryIso also changes the secret names
    /// and default URLs.
    /// </summary>
    public static FiscalSystemInfo System => FiscalCatalog.SystemFor(CountryIso);
    /// <summary>
    /// Both conditions must hold: a Test or Production mode on a country whose system is not
    /// integrated still counts as inactive.
    /// </summary>
    public static bool IsActive => Mode != FiscalModes.Desactive && System.IsIntegrated;
    public static bool IsProduction => Mode == FiscalModes.Production;

    /// <summary>L'environnement effectivement utilisé : Test sauf mode Production.</summary>
    public static string Environment => IsProduction ? FiscalModes.Production : FiscalModes.Test;

    /// <summary>
    /// Falls back to AppConfig.Ncc when no taxpayer id is typed.
    /// </summary>
    public static string EffectiveTaxpayerId
        => !string.IsNullOrWhiteSpace(TaxpayerId) ? TaxpayerId.Trim() : AppConfig.Ncc ?? string.Empty;

    /// <summary>L'URL utilisée : celle saisie, sinon celle du système.</summary>
    public static string EffectiveUrl(string environment)
    {
        // Any environment other than exactly Production selects the test URL.
        var saisie = environment == FiscalModes.Production ? ProductionUrl : TestUrl;
        // The value is trimmed and trailing slashes are removed, so "abc//" becomes "abc". This
        // applies to the catalog default too.
        if (!string.IsNullOrWhiteSpace(saisie)) return saisie.Trim().TrimEnd('/');
        return (environment == FiscalModes.Production ? System.DefaultProductionUrl
                                                      : System.DefaultTestUrl)?.TrimEnd('/') ?? string.Empty;
    }

    /// <summary>
    /// For example, code "XY" with environment "Production" gives "fiscal-xy-production".
    /// </summary>
    public static string SecretName(string systemCode, string environment)
        => $"fiscal-{systemCode.ToLowerInvariant()}-{environment.ToLowerInvariant()}";

    public static string? LoadApiKey(string environment)
    {
        // Any exception from the store is logged and returned as null, so callers see a read
        // failure the same way as a missing key.
        try
        {
            return CloudSecretStore.Current.IsSupported
                ? CloudSecretStore.LoadText(SecretName(System.Code, environment)) : null;
        }
        catch (Exception ex)
        {
            LoggerService.LogWarning("FISCAL", "Lecture de la clé d'API impossible : " + ex.Message);
            return null;
        }
    }

    /// <summary>La clé d'API est gardée par le coffre-fort du système.</summary>
    public static bool CanStoreApiKey => CloudSecretStore.Current.IsSupported;

    /// <summary>
    /// Throws InvalidOperationException when the store is unsupported. A blank key deletes the
    /// stored secret; any other key is saved trimmed.
    /// </summary>
    public static void SaveApiKey(string environment, string apiKey)
    {
        var store = CloudSecretStore.Current;
        if (!store.IsSupported)
            throw new InvalidOperationException(
                "Ce système ne permet pas encore de garder la clé d'API de façon protégée.");
        // The name uses the current System.Code, so a key saved under one country is not found
        // after CountryIso changes.
        var name = SecretName(System.Code, environment);
        if (string.IsNullOrWhiteSpace(apiKey)) store.Delete(name);
        else CloudSecretStore.SaveText(name, apiKey.Trim());
    }

    // ── Persistance (Settings) ────────────────────────────────────────────

    public static void Load(AppDbContext db)
    {
        // Reads without tracking and turns null values into empty strings. ToDictionary throws if
        // two rows share a key.
        var values = db.Settings.AsNoTracking().Where(s => s.Key.StartsWith("Fiscal."))
            .ToDictionary(s => s.Key, s => s.Value ?? string.Empty);
        // The default applies only when the key is absent; a stored empty string is returned as
        // is.
        string Get(string k, string d) => values.TryGetValue("Fiscal." + k, out var v) ? v : d;
        // Parses the round-trip "O" text that Save writes. An empty or unparseable value gives
        // null.
        DateTime? Date(string k) => DateTime.TryParse(Get(k, string.Empty),
            global::System.Globalization.CultureInfo.InvariantCulture,
            global::System.Globalization.DateTimeStyles.RoundtripKind, out var d) ? d : null;

        CountryIso = Get("Country", "CI");
        // An unknown stored mode falls back to Desactive. The match is exact and case-sensitive.
        Mode = FiscalModes.All.Contains(Get("Mode", FiscalModes.Desactive))
            ? Get("Mode", FiscalModes.Desactive) : FiscalModes.Desactive;
        TestUrl = Get("TestUrl", string.Empty);
        ProductionUrl = Get("ProductionUrl", string.Empty);
        TaxpayerId = Get("TaxpayerId", string.Empty);
        PointOfSale = Get("PointOfSale", string.Empty);
        Establishment = Get("Establishment", string.Empty);
        LastTestOkTest = Date("LastTestOk.Test");
        LastTestOkProduction = Date("LastTestOk.Production");
        // Any value other than exactly "TVAC" becomes "TVAD".
        ExemptionCode = Get("ExemptionCode", "TVAD") == "TVAC" ? "TVAC" : "TVAD";
        WalkInName = Get("WalkInName", string.Empty);
        WalkInPhone = Get("WalkInPhone", string.Empty);
        WalkInEmail = Get("WalkInEmail", string.Empty);
        // An empty or non-numeric value leaves the balance unknown (null).
        StickerBalance = int.TryParse(Get("StickerBalance", string.Empty), out var b) ? b : null;
        // Only the exact text "True" turns the warning on.
        StickerWarning = Get("StickerWarning", "False") == "True";
    }

    public static void Save(AppDbContext db)
    {
        // Updates the row if the key exists, otherwise adds one. Nothing reaches the database
        // until SaveChanges. A null value is read back by Load as an empty string.
        void Put(string k, string? v)
        {
            var key = "Fiscal." + k;
            var row = db.Settings.FirstOrDefault(x => x.Key == key);
            if (row == null) db.Settings.Add(new AppSetting { Key = key, Value = v });
            else row.Value = v;
        }
        Put("Country", CountryIso);
        Put("Mode", Mode);
        Put("TestUrl", TestUrl);
        Put("ProductionUrl", ProductionUrl);
        Put("TaxpayerId", TaxpayerId);
        Put("PointOfSale", PointOfSale);
        Put("Establishment", Establishment);
        Put("LastTestOk.Test", LastTestOkTest?.ToString("O", global::System.Globalization.CultureInfo.InvariantCulture));
        Put("LastTestOk.Production", LastTestOkProduction?.ToString("O", global::System.Globalization.CultureInfo.InvariantCulture));
        Put("ExemptionCode", ExemptionCode);
        Put("WalkInName", WalkInName);
        Put("WalkInPhone", WalkInPhone);
        Put("WalkInEmail", WalkInEmail);
        Put("StickerBalance", StickerBalance?.ToString(global::System.Globalization.CultureInfo.InvariantCulture));
        Put("StickerWarning", StickerWarning ? "True" : "False");
        // One SaveChanges commits every key written above together.
        db.SaveChanges();
    }

    /// <summary>Reprend tous les réglages fiscaux à leur valeur d'origine.</summary>
    public static void Reset()
    {
        // Changes only the in-memory values. Call Save afterwards to persist them.
        CountryIso = "CI"; Mode = FiscalModes.Desactive;
        Establishment = PointOfSale = TaxpayerId = ProductionUrl = TestUrl = string.Empty;
        LastTestOkProduction = LastTestOkTest = null;
        ExemptionCode = "TVAD"; WalkInEmail = WalkInPhone = WalkInName = string.Empty;
        StickerBalance = null; StickerWarning = false;
    }

    /// <summary>Enregistre le stock de stimbres et son avertissement quand il est bas.</summary>
    public static void SaveStickerBalance(AppDbContext db, int? balance, bool warning)
    {
        // The static values are updated before the write, so if SaveChanges throws, memory already
        // holds the new balance.
        StickerBalance = balance; StickerWarning = warning;
        void Put(string k, string? v)
        {
            var key = "Fiscal." + k;
            var row = db.Settings.FirstOrDefault(x => x.Key == key);
            if (row == null) db.Settings.Add(new AppSetting { Key = key, Value = v });
            else row.Value = v;
        }
        // Only these two keys are written; all other fiscal settings in the database are left as
        // they are.
        Put("StickerBalance", balance?.ToString(global::System.Globalization.CultureInfo.InvariantCulture));
        Put("StickerWarning", warning ? "True" : "False");
        db.SaveChanges();
    }
}
