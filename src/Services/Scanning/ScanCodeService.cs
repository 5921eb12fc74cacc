using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Catalog;
using Mon_Gestionnaire_Pro.Services.Pos;

namespace Mon_Gestionnaire_Pro.Services.Scanning;

/// <summary>Résultat d'une analyse GS1-128 (affichage, traçabilité, saisie lot/péremption).</summary>
public sealed record Gs1Data(
    string? Gtin, string? Lot, DateTime? Expiry, string? Serial, decimal? Quantity)
{
    /// <summary>Au moins une donnée exploitable (GTIN, lot, péremption ou série).</summary>
    public bool HasAny => Gtin != null || Lot != null || Expiry.HasValue || Serial != null;
}

/// <summary>Résultat de la recherche d'un code scanné dans la base.</summary>
public sealed class ScanMatch
{
    public Product? Product { get; init; }
    public ProductVariant? Variant { get; init; }

    /// <summary>Numéro de série en stock retrouvé par le code scanné.</summary>
    public SerialNumber? Serial { get; init; }
    /// <summary>Données GS1 extraites du code (null pour un code simple).</summary>
    public Gs1Data? Gs1 { get; init; }
    /// <summary>Le code reçu avait été saisi en clavier AZERTY et a été corrigé.</summary>
    public bool CorrectedFromAzerty { get; init; }

    /// <summary>Le code qui a matché (après corrections).</summary>
    public string MatchedCode { get; init; } = string.Empty;
    public bool Found => Product != null;
}

/// <summary>
/// Décodage et résolution des codes scannés.
///
/// - GS1-128 : identifiants d'application parenthésés « (01)… » ou simples
///   « 01… » avec séparateur de groupe GS ; le préambule AIM (]C1…) transmis
///   par certains scanners est retiré.
/// - Clavier AZERTY : une douchette HID se comporte exactement comme un
///   clavier, les chiffres tombent alors en &é"'(è_çà — on retranscrit
///   (cf. PosQuickAuthService.FromAzertyTyped).
/// - Code connu : on retourne le code matché tel que le produit l'a en base.
/// </summary>
public static class ScanCodeService
{
    // ------------------------------------------------------------------
    // 1. Nettoyage
    // ------------------------------------------------------------------

    private const char Gs = '\u001D';

    /// <summary>Trim + caractères de fin de ligne + préambule AIM ]Xn.</summary>
    public static string Clean(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
        var s = raw.Trim().Trim('\r', '\n', '\t');
        // Préambule AIM : ]C1 (GS1-128), ]Q3 (QR)… 3 caractères total.
        if (s.Length > 3 && s[0] == ']' && char.IsLetter(s[1]) && char.IsDigit(s[2]))
            s = s.Substring(3);
        return s.Trim();
    }

    /// <summary>Transcription clavier AZERTY → chiffres (chaîne scannée
    /// alors que le focus est en mode clavier). Déléguée au décodage partagé.</summary>
    public static string FromAzertyTyped(string value) => PosQuickAuthService.FromAzertyTyped(value);

    /// <summary>Heuristique : présence de caractères propres au clavier AZERTY et
    /// absence de chiffres → très probablement un code-barres tapé en azerty.</summary>
    public static bool LooksAzertyTyped(string value)
    {
        const string azertyMarks = "&é\"'(è_çà";
        // A digit anywhere disables the correction, so a code mixing digits and accented marks is
        // left as typed.
        return value.Any(c => azertyMarks.Contains(c)) && !value.Any(char.IsDigit);
    }

    // ------------------------------------------------------------------
    // 2. Décodage GS1-128
    // ------------------------------------------------------------------

    /// <summary>
    /// Longueurs des identifiants d'application courants. Variables (null) :
    /// lu jusqu'au séparateur GS ou la fin (cf. GS1 General Spec).
    /// </summary>
    private static readonly Dictionary<string, int?> AiLengths = new()
    {
        ["00"] = 18, ["01"] = 14, ["02"] = 14, ["10"] = null, ["11"] = 6,
        ["12"] = 6, ["13"] = 6, ["15"] = 6, ["16"] = 6, ["17"] = 6,
        ["20"] = 2, ["21"] = null, ["22"] = null, ["30"] = null, ["37"] = null,
        ["240"] = null, ["241"] = null, ["250"] = null, ["400"] = null,
        ["410"] = 13, ["414"] = 13, ["420"] = null, ["422"] = 3,
        ["90"] = null, ["91"] = null, ["92"] = null, ["93"] = null, ["94"] = null,
        ["95"] = null, ["96"] = null, ["97"] = null, ["98"] = null, ["99"] = null,
    };

    /// <summary>Décode un code GS1-128 ; null s'il n'en est pas un.</summary>
    public static Gs1Data? ParseGs1(string? raw)
    {
        var s = Clean(raw);
        // Shorter strings cannot hold a 14-digit GTIN with its two-digit identifier, so they are
        // not treated as GS1.
        if (s.Length < 16) return null;
        var ais = new Dictionary<string, string>();

        if (s.StartsWith('(')) // forme parenthésée « (01)… »
        {
            var i = 0;
            while (i < s.Length && s[i] == '(')
            {
                var close = s.IndexOf(')', i);
                if (close < 0) return null;
                var ai = s[(i + 1)..close];
                // Values run to the next "(", so a value that itself contains "(" is cut short
                // there.
                var next = s.IndexOf('(', close);
                var value = next < 0 ? s[(close + 1)..] : s[(close + 1)..next];
                // GS separators left around a parenthesised value are dropped.
                ais[ai] = value.Trim(Gs);
                i = next < 0 ? s.Length : next;
            }
        }
        else if (s.StartsWith("01") || s.StartsWith("02") || s.StartsWith("00"))
        {
            var i = 0;
            while (i < s.Length)
            {
                // Skipping stray GS keeps the identifier lookup aligned with the next identifier.
                if (s[i] == Gs) { i++; continue; } // séparateur en tête/doublé
                // AI identifié à 3 chiffres prioritaires, sinon 2 (longueurs
                // fixes connues).
                string? ai = AiLengths.Keys
                    .Where(k => s.Length >= i + k.Length && s.Substring(i, k.Length) == k)
                    .OrderByDescending(k => k.Length)
                    .FirstOrDefault();
                // AI 31xx-36xx (mesures) ne sont pas dans la table ci-dessus :
                // identifiant à 4 chiffres, valeur lue sur 6 chiffres.
                if (ai == null && s.Length >= i + 10 && s[i] == '3')
                {
                    var m = s[i + 1];
                    if (m is >= '1' and <= '6' && char.IsDigit(s[i + 3])) ai = s.Substring(i, 4);
                }
                // An unknown identifier ends decoding; what was already read is kept, since the
                // rest cannot be split reliably.
                if (ai == null) return ais.Count > 0 ? Build(ais) : null; // AI inconnu : on garde ce qui a déjà été lu
                i += ai.Length;
                // Identifiers missing from the table are the 31xx-36xx measures, read as 6
                // characters.
                var elen = AiLengths.TryGetValue(ai, out var l) ? l : 6;
                string value;
                if (elen != null)
                {
                    // A truncated fixed-length value ends decoding with the fields read so far.
                    if (s.Length < i + elen.Value) return ais.Count > 0 ? Build(ais) : null;
                    value = s.Substring(i, elen.Value);
                    i += elen.Value;
                }
                else
                {
                    var end = s.IndexOf(Gs, i);
                    value = end < 0 ? s[i..] : s[i..end];
                    // Variable values end at the next GS or at the end of the string; the GS is
                    // consumed.
                    i = end < 0 ? s.Length : end + 1;
                }
                ais[ai] = value;
            }
        }
        else
            return null;

        // Without a GTIN the result is not treated as GS1, even if other identifiers were decoded.
        if (!ais.ContainsKey("01") && !ais.ContainsKey("02")) return null;
        return Build(ais);
    }

    private static Gs1Data Build(Dictionary<string, string> f)
    {
        string? Get(string k) => f.TryGetValue(k, out var v) && !string.IsNullOrWhiteSpace(v) ? v.Trim() : null;
        decimal? qty = null;
        // NumberStyles.None accepts digits only, so a count with a sign or separator leaves
        // Quantity null.
        if (decimal.TryParse(Get("30"), NumberStyles.None, CultureInfo.InvariantCulture, out var n))
            qty = n;
        return new Gs1Data(
            Gtin: Get("01") ?? Get("02"),
            Lot: Get("10"),
            Expiry: ParseAiDate(Get("17") ?? Get("15")),
            Serial: Get("21"),
            Quantity: qty);
    }

    /// <summary>YYMMDD → date. Jour "00" = dernier jour du mois (règle GS1).</summary>
    internal static DateTime? ParseAiDate(string? yymmdd)
    {
        if (yymmdd == null || yymmdd.Length != 6 || !yymmdd.All(char.IsDigit)) return null;
        int yy = int.Parse(yymmdd[0..2], CultureInfo.InvariantCulture);
        int mm = int.Parse(yymmdd[2..4], CultureInfo.InvariantCulture);
        int dd = int.Parse(yymmdd[4..6], CultureInfo.InvariantCulture);
        // Years always map to 2000-2099; e.g. "991231" gives 31 Dec 2099.
        int year = 2000 + yy;
        if (mm is < 1 or > 12) return null;
        // Example: "240200" gives 29 Feb 2024, the last day of that month.
        if (dd == 0) return new DateTime(year, mm, DateTime.DaysInMonth(year, mm));
        // Out-of-range days yield null instead of throwing from the DateTime constructor.
        if (dd > DateTime.DaysInMonth(year, mm)) return null;
        return new DateTime(year, mm, dd);
    }

    // ------------------------------------------------------------------
    // 3. Variantes de GTIN (zéros de tête / longueurs normalisées)
    // ------------------------------------------------------------------

    /// <summary>
    /// Un GTIN se représente en EAN-8/12/13/14 équivalents. Le code matché
    /// est renvoyé tel que saisi côté produit : l'appelant compare donc
    /// indifféremment toutes les représentations.
    /// </summary>
    public static IEnumerable<string> GtinVariants(string code)
    {
        // Only all-digit codes of 8 to 14 characters get variants; others yield nothing.
        if (code.Length < 8 || code.Length > 14 || !code.All(char.IsDigit)) yield break;
        // Leading zeros are stripped, then each standard length that can hold the rest is padded
        // back. Example: "03012345678901" gives "3012345678901" (13) but no 8- or 12-digit form.
        // The input itself is not repeated.
        var trimmed = code.TrimStart('0');
        foreach (var len in new[] { 8, 12, 13, 14 })
        {
            if (trimmed.Length <= len)
            {
                var padded = trimmed.PadLeft(len, '0');
                if (padded != code) yield return padded;
            }
        }
    }

    /// <summary>Codes à tester, dans l'ordre : brut, corrigé azerty, GTIN GS1 et ses variantes.</summary>
    public static List<(string Code, bool Azerty, Gs1Data? Gs1)> Candidates(string? raw)
    {
        var list = new List<(string Code, bool Azerty, Gs1Data? Gs1)>();
        void Add(string code, bool azerty, Gs1Data? gs1)
        {
            // Duplicates are compared case-insensitively and the first entry wins, keeping its
            // azerty flag and GS1 data.
            if (!string.IsNullOrWhiteSpace(code) && list.All(x => !string.Equals(x.Code, code, StringComparison.OrdinalIgnoreCase)))
                list.Add((code, azerty, gs1));
        }

        var cleaned = Clean(raw);
        if (cleaned.Length == 0) return list;

        var bases = new List<(string Value, bool Azerty)> { (cleaned, false) };
        // The raw string is always tried before its AZERTY transcription, so a code stored with
        // those characters still matches first.
        if (LooksAzertyTyped(cleaned)) bases.Add((FromAzertyTyped(cleaned), true));

        foreach (var (value, azerty) in bases)
        {
            var gs1 = ParseGs1(value);
            Add(value, azerty, gs1);
            if (gs1?.Gtin != null)
            {
                // The GS1 serial is tried before the GTIN, so a serialised item in stock resolves
                // to its serial number.
                if (gs1.Serial != null) Add(gs1.Serial, azerty, gs1);
                Add(gs1.Gtin, azerty, gs1);
                foreach (var v in GtinVariants(gs1.Gtin)) Add(v, azerty, gs1);
            }
            // Variants of the whole value itself, for plain EAN/UPC codes with different zero
            // padding.
            foreach (var v in GtinVariants(value)) Add(v, azerty, null);
        }
        return list;
    }

    // ------------------------------------------------------------------
    // 4. Résolution dans la base
    // ------------------------------------------------------------------

    /// <summary>Cherche le produit d'un code scanné (GS1, GTIN ou clavier AZERTY).</summary>
    public static async Task<ScanMatch> ResolveAsync(AppDbContext db, string? raw, bool sellableOnly = false)
    {
        var candidates = Candidates(raw);
        foreach (var (code, azerty, gs1) in candidates)
        {
            // 1. Variante : le code d'une déclinaison résout le produit ET la
            //    variante.
            var vmatch = await VariantService.FindByCodeAsync(db, code, false);
            // Only products flagged HasVariants accept a variant match; otherwise the lookup falls
            // through to the product itself.
            if (vmatch is { Product.HasVariants: true } && (!sellableOnly || vmatch.Product.CanBeSold))
                return new ScanMatch { MatchedCode = code, Product = vmatch.Product, Variant = vmatch.Variant, Gs1 = gs1, CorrectedFromAzerty = azerty };

            // 2. Produit sans variantes.
            var lowered = code.ToLower();
            var products = db.Products.AsNoTracking().Where(p => !p.IsArchived);
            if (sellableOnly) products = ProductService.Sellable(products);
            // Barcode is tried before reference for each candidate; comparison is case-insensitive
            // through ToLower on both sides.
            var product = await products.FirstOrDefaultAsync(p => p.CodeBarre != null && p.CodeBarre.ToLower() == lowered)
                          ?? await products.FirstOrDefaultAsync(p => p.Reference != null && p.Reference.ToLower() == lowered);
            if (product != null)
                return new ScanMatch { MatchedCode = code, Product = product, Gs1 = gs1, CorrectedFromAzerty = azerty };

            // 3. Numéro de série en stock → produit (+ variante éventuelle).
            var serial = await db.SerialNumbers.AsNoTracking().Include(s => s.Product)
                .FirstOrDefaultAsync(s => s.Numero.ToLower() == lowered && s.Statut == "En stock");
            if (serial?.Product is { } sp && (!sellableOnly || sp.CanBeSold))
            {
                var variant = serial.VariantId != null
                    ? await db.ProductVariants.AsNoTracking().FirstOrDefaultAsync(v => v.Id == serial.VariantId)
                    : null;
                return new ScanMatch { MatchedCode = code, Product = sp, Variant = variant, Serial = serial, Gs1 = gs1, CorrectedFromAzerty = azerty };
            }
        }

        // Aucun match : on restitue le code reçu.
        var fallback = candidates.FirstOrDefault();
        return new ScanMatch { MatchedCode = fallback.Code ?? Clean(raw), Gs1 = fallback.Gs1, CorrectedFromAzerty = fallback.Azerty };
    }

    /// <summary>
    /// Code connu en base pour un code scanné : numéro de série, code de la
    /// variante, ou code-barres / référence du produit ; le code nettoyé si
    /// rien ne correspond.
    /// </summary>
    public static async Task<string> ToKnownCodeAsync(AppDbContext db, string? raw, bool productCodeForSerial = false)
    {
        var m = await ResolveAsync(db, raw, false);
        if (!m.Found) return Clean(raw);
        // Set productCodeForSerial to get the product or variant code instead of the serial
        // number.
        if (m.Serial != null && !productCodeForSerial) return m.Serial.Numero;
        // Variante scannée : on rend le code de la variante.
        if (m.Variant != null && m.Product!.HasVariants)
            return !string.IsNullOrWhiteSpace(m.Variant.CodeBarre) ? m.Variant.CodeBarre! : m.Variant.Reference;
        return !string.IsNullOrWhiteSpace(m.Product!.CodeBarre) ? m.Product.CodeBarre! : m.Product.Reference;
    }
}
