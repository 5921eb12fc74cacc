using System.Text;
using System.Text.Json.Serialization;

namespace Mon_Gestionnaire_Pro.Services.Distribution;

/// <summary>
/// Coordonnées bancaires de soutien – bénéficiaire, IBAN/BIC internationaux
/// ET RIB/code banque/code guichet/compte/clé nationaux, avec devise.
/// </summary>
public sealed class SupportBankInfo
{
    public string Beneficiaire { get; set; } = string.Empty;
    public string Banque { get; set; } = string.Empty;
    public string Agence { get; set; } = string.Empty;
    public string CodeBanque { get; set; } = string.Empty;
    public string CodeGuichet { get; set; } = string.Empty;
    public string NumeroCompte { get; set; } = string.Empty;
    public string CleRib { get; set; } = string.Empty;
    public string Iban { get; set; } = string.Empty;
    public string Bic { get; set; } = string.Empty;
    public string Devise { get; set; } = string.Empty;
}

/// <summary>
/// Informations de soutien structurées : lien de paiement, coordonnées
/// bancaires et version du texte de soutien. Le nom du produit et l'e-mail
/// de contact ne sont sérialisés que s'ils sont renseignés.
/// </summary>
public sealed class SupportInfo
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ProductName { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ContactEmail { get; set; }

    /// <summary>HTTPS obligatoire, hôte autorisé (voir SupportValidation.AllowedPaymentHosts).</summary>
    public string PaymentUrl { get; set; } = string.Empty;
    public SupportBankInfo Bank { get; set; } = new();

    /// <summary>
    /// Numéro de version du texte de soutien ; il doit valoir au moins 1
    /// pour une configuration valide.
    /// </summary>
    public int SupportTextVersion { get; set; }

    /// <summary>
    /// Lignes canoniques (ordre fixe, retours chariot et sauts de ligne
    /// remplacés par des espaces, valeurs rognées).
    /// </summary>
    public IEnumerable<string> SignedLines()
    {
        // A Bank set to null still yields the same thirteen lines, with empty bank fields.
        var bank = Bank ?? new SupportBankInfo();
        yield return "support";
        // The invariant culture keeps the version text the same on every machine locale.
        yield return SupportTextVersion.ToString(System.Globalization.CultureInfo.InvariantCulture);
        yield return Clean(PaymentUrl);
        yield return Clean(bank.Beneficiaire);
        yield return Clean(bank.Banque);
        yield return Clean(bank.Agence);
        yield return Clean(bank.CodeBanque);
        yield return Clean(bank.CodeGuichet);
        yield return Clean(bank.NumeroCompte);
        yield return Clean(bank.CleRib);
        yield return Clean(bank.Iban);
        yield return Clean(bank.Bic);
        yield return Clean(bank.Devise);
    }

    /// <summary>
    /// Line breaks are replaced by spaces so that one value always stays on one line and the line
    /// count stays fixed.
    /// </summary>
    private static string Clean(string value)
        => (value ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Trim();
}

/// <summary>
/// Validations métier des informations de soutien (lien de paiement et
/// coordonnées bancaires).
/// </summary>
public static class SupportValidation
{
    /// <summary>Seul hôte autorisé pour le lien de paiement HTTPS.</summary>
    public static readonly IReadOnlyList<string> AllowedPaymentHosts = new[] { "paystack.shop" };

    public static bool IsAllowedPaymentUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url) || url!.Length > 300) return false;
        // Rejects control characters, spaces, non-ASCII, backslashes and @ before parsing. This
        // keeps Uri from normalizing such input into a different host.
        if (url.Any(c => c <= ' ' || c > '~' || c == '\\' || c == '@')) return false;
        if (!url.StartsWith("https://", StringComparison.Ordinal)) return false;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        // A userinfo part or an explicit non-443 port is refused, even when the host matches.
        if (uri.Scheme != Uri.UriSchemeHttps || !uri.IsDefaultPort || !string.IsNullOrEmpty(uri.UserInfo)) return false;
        // IP addresses and IDN forms are refused, so only a plain DNS name can be compared with
        // the allowed list.
        if (uri.HostNameType != UriHostNameType.Dns) return false;
        return AllowedPaymentHosts.Any(host => string.Equals(uri.Host, host, StringComparison.OrdinalIgnoreCase));
    }

    public static string NormalizeIban(string? iban)
        => new string((iban ?? string.Empty).Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();

    public static string FormatIban(string? iban)
    {
        string normalized = NormalizeIban(iban);
        // Capacity covers one space per group of four. For example, FR7612345 becomes FR76 1234 5.
        var sb = new StringBuilder(normalized.Length + (normalized.Length / 4));
        for (int i = 0; i < normalized.Length; i++)
        {
            if (i > 0 && i % 4 == 0) sb.Append(' ');
            sb.Append(normalized[i]);
        }
        return sb.ToString();
    }

    private static bool IsAsciiLetterOrDigit(char c)
        => c is (>= 'A' and <= 'Z') or (>= '0' and <= '9');

    /// <summary>
    /// Reste modulo 97 d'un texte alphanumérique en majuscules, chaque lettre
    /// valant deux chiffres (A=10 ... Z=35).
    /// </summary>
    private static int Mod97(string text)
    {
        int remainder = 0;
        foreach (char c in text)
        {
            int value = c <= '9'
                ? c - '0'
                : c - 'A' + 10; // A=10 ... Z=35.
            // Letters add two decimal digits, so the remainder shifts by 100. For example, for AB:
            // A gives 10, then (10 × 100 + 11) % 97 = 41.
            remainder = value < 10
                ? (remainder * 10 + value) % 97
                : (remainder * 100 + value) % 97;
        }
        return remainder;
    }

    /// <summary>
    /// Contrôle modulo 97 d'un IBAN : les 4 caractères de tête sont déplacés en
    /// fin, les lettres converties en deux chiffres, puis le reste par 97 doit
    /// valoir 1. Entrée non conforme à la syntaxe IBAN (15-34 caractères, deux
    /// lettres, deux chiffres, suite alphanumérique) => false plutôt qu'une exception.
    /// </summary>
    public static bool IsValidIban(string? iban)
    {
        string normalized = NormalizeIban(iban);
        if (normalized.Length is < 15 or > 34) return false;
        if (!normalized.All(IsAsciiLetterOrDigit)) return false;
        if (!char.IsLetter(normalized[0])
            || !char.IsLetter(normalized[1])
            || !char.IsDigit(normalized[2])
            || !char.IsDigit(normalized[3]))
        {
            return false;
        }

        // The four-character move happens only after the checks above, so Substring can never go
        // out of range here.
        return Mod97(normalized.Substring(4) + normalized.Substring(0, 4)) == 1;
    }

    /// <summary>
    /// Clé RIB à deux chiffres : code banque + code guichet + compte, les lettres
    /// trouvant leur équivalent numérique par la grille habituelle des RIB
    /// francophones, puis 97 - (reste × 100 modulo 97). Renvoie null pour une
    /// saisie vide ou non alphanumérique (ASCII strict).
    /// </summary>
    public static string? ComputeRibKey(string? bankCode, string? branchCode, string? account)
    {
        string combined = ((bankCode ?? string.Empty) + (branchCode ?? string.Empty) + (account ?? string.Empty))
            .Trim().ToUpperInvariant();
        // Returns null for empty or non-ASCII input, so the key comparison in BankError fails
        // instead of throwing.
        if (combined.Length == 0 || !combined.All(IsAsciiLetterOrDigit)) return null;

        int remainder = 0;
        foreach (char c in combined)
        {
            int value;
            if (c <= '9') value = c - '0';
            else if (c <= 'I') value = c - 'A' + 1;   // A..I -> 1..9
            else if (c <= 'R') value = c - 'J' + 1;   // J..R -> 1..9
            else value = c - 'S' + 2;                  // S..Z -> 2..9
            remainder = (remainder * 10 + value) % 97;
        }

        // The result lies between 1 and 97. For example, for "1": 97 - (100 % 97) = 94, giving
        // "94". A remainder of 0 gives "97".
        int check = 97 - (remainder * 100 % 97);
        return check.ToString("00", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Détaille pourquoi un RIB/IBAN déclaré ne tient pas ensemble – donnée
    /// manquante, IBAN modulo 97 invalide ou RIB (code banque/guichet/compte/clé)
    /// contradictoire avec l'IBAN. null si tout est cohérent.
    /// </summary>
    public static string? BankError(SupportBankInfo? bank)
    {
        if (bank == null) return "coordonnées bancaires absentes";
        if (string.IsNullOrWhiteSpace(bank.Beneficiaire)) return "bénéficiaire absent";
        if (string.IsNullOrWhiteSpace(bank.Banque)) return "banque absente";

        string bankCode = (bank.CodeBanque ?? string.Empty).Trim().ToUpperInvariant();
        string branchCode = (bank.CodeGuichet ?? string.Empty).Trim().ToUpperInvariant();
        string account = (bank.NumeroCompte ?? string.Empty).Trim().ToUpperInvariant();
        // The key is not upper-cased, so it must match the computed digits exactly.
        string ribKey = (bank.CleRib ?? string.Empty).Trim();
        if (bankCode.Length == 0 || branchCode.Length == 0 || account.Length == 0 || ribKey.Length == 0)
            return "RIB incomplet";

        string iban = NormalizeIban(bank.Iban);
        if (!IsValidIban(iban))
            return "IBAN invalide (contrôle modulo 97)";

        // The IBAN after the country code and check digits must equal the concatenated national
        // fields exactly, with no padding applied.
        string ibanRib = iban.Substring(4);
        if (ibanRib != bankCode + branchCode + account + ribKey)
            return "IBAN différent du code banque, du code guichet, du numéro de compte et de la clé RIB";

        string? expectedKey = ComputeRibKey(bankCode, branchCode, account);
        if (!string.Equals(expectedKey, ribKey, StringComparison.Ordinal))
            return "clé RIB incohérente avec le code banque, le code guichet et le numéro de compte";

        return null;
    }

    /// <summary>
    /// Détaille pourquoi un lien de paiement n'est pas un lien HTTPS
    /// autorisé, pour un message d'erreur exploitable plutôt
    /// qu'un simple "invalide".
    /// </summary>
    public static string? PaymentUrlError(string? url)
        => IsAllowedPaymentUrl(url)
            ? null
            : $"lien de paiement refusé (seul https://{AllowedPaymentHosts[0]} est autorisé)";

    public static string? Error(SupportInfo? info)
    {
        if (info == null) return "informations de soutien absentes";
        // Checked first, so a version of zero or below is reported before any problem with the URL
        // or the bank details.
        if (info.SupportTextVersion <= 0) return "numéro de version des informations de soutien absent";
        return PaymentUrlError(info.PaymentUrl)
               ?? BankError(info.Bank);
    }
}
