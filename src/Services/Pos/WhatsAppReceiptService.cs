using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Pos;

/// <summary>Envoi du reçu au client via WhatsApp (lien <c>wa.me</c> prérempli, aucun envoi automatique).</summary>
public static class WhatsAppReceiptService
{
    /// <summary>
    /// Normalise un numéro de téléphone au format international sans « + ».
    /// Numéro local d'au plus 10 chiffres ne commençant pas par l'indicatif pays : indicatif pays ajouté devant.
    /// Déjà international (+… / 00…) ou indicatif pays déjà présent : inchangé (hors préfixe 00 retiré).
    /// </summary>
    public static string NormalizePhoneNumber(string rawPhone, string? defaultCountryCode = null)
    {
        // Null, empty or whitespace input yields an empty string, which BuildWhatsAppUrl turns
        // into a contact-less link.
        if (string.IsNullOrWhiteSpace(rawPhone))
            return string.Empty;

        string trimmed = rawPhone.Trim();
        // The international flag is read from the raw text, before non-digits are stripped,
        // because "+" and the leading "00" are lost once only digits remain.
        bool isInternational = trimmed.StartsWith("+") || trimmed.StartsWith("00");
        string digits = Regex.Replace(trimmed, @"[^\d]", string.Empty);
        if (string.IsNullOrEmpty(digits))
            return string.Empty;

        // The "00" exit prefix is dropped only when digits follow it; "00" alone stays "00".
        if (trimmed.StartsWith("00") && digits.Length > 2)
            digits = digits[2..];

        // An explicit argument wins over the configured code, which wins over "225"; a code given
        // as "+225" is reduced to "225".
        string countryCode = Regex.Replace(defaultCountryCode ?? AppConfig.DefaultPhoneCountryCode ?? "225", @"[^\d]", string.Empty);

        // Example with code 225: "07 12 34 56 78" gives 10 digits and becomes "2250712345678". An
        // 11-digit local number, or one already starting with 225, is left unchanged.
        if (!isInternational && !string.IsNullOrEmpty(countryCode) && !digits.StartsWith(countryCode) && digits.Length <= 10)
            digits = countryCode + digits;

        return digits;
    }

    /// <summary>
    /// Construit le message WhatsApp du reçu avec les vraies lignes de vente : produit réel, prix réel,
    /// IMEI/numéro de série, quantité et total de ligne, remise, emballages et totaux. Chaque ligne est
    /// chargée sur son produit réel et, si elle est sérialisée, sur son numéro de série réel.
    /// </summary>
    public static string BuildReceiptMessage(Sale sale, IEnumerable<SaleLine>? lines = null,
        decimal? loyaltyPointsEarned = null, decimal? loyaltyPointsBalance = null,
        AppDbContext? existingDb = null)
    {
        // The caller's sequence is materialised once, so it is enumerated only once below.
        var lineList = lines?.ToList();
        if (lineList == null || lineList.Count == 0)
        {
            // Lignes absentes ou incomplètes (produit / numéro de série non chargés) : on recharge les lignes
            // avec le produit et le numéro de série de chacune, pour ne jamais envoyer un reçu aux lignes vides.
            bool needReload = sale.Id > 0 &&
                              (sale.Lines == null || sale.Lines.Count == 0 ||
                               sale.Lines.Any(l => (l.SerialNumberId.HasValue && l.SerialNumber == null) || l.Product == null));
            // The query uses a short-lived context of its own only when the caller passed none;
            // otherwise it reuses the caller's context.
            if (needReload && existingDb == null)
            {
                using var db = new AppDbContext();
                lineList = db.SaleLines.AsNoTracking()
                    .Include(l => l.SerialNumber)
                    .Include(l => l.Product)
                    .Where(l => l.SaleId == sale.Id)
                    .ToList();
            }
            else if (needReload)
            {
                // AsNoTracking keeps these read-only rows out of the caller's change tracker, so a
                // later SaveChanges on that context does not touch them.
                lineList = existingDb!.SaleLines.AsNoTracking()
                    .Include(l => l.SerialNumber)
                    .Include(l => l.Product)
                    .Where(l => l.SaleId == sale.Id)
                    .ToList();
            }
            else if (sale.Lines != null && sale.Lines.Count > 0)
            {
                // This branch is reached only when every line already has its product and, if
                // serialised, its serial number loaded.
                lineList = sale.Lines.ToList();
            }
            else
            {
                // An unsaved sale (Id 0) with no lines still produces a receipt header and totals,
                // with no item lines.
                lineList = [];
            }
        }

        var sb = new StringBuilder();
        // Asterisks, underscores and backticks are WhatsApp formatting marks for bold, italic and
        // monospace.
        sb.AppendLine($"*{AppConfig.CompanyName}*");
        if (!string.IsNullOrWhiteSpace(AppConfig.Telephone))
            sb.AppendLine($"Tél : {AppConfig.Telephone}");
        sb.AppendLine("——————————————");
        sb.AppendLine($"*Reçu N° {sale.NumeroDisplay}*");
        sb.AppendLine($"Date : {sale.DateVente:dd/MM/yyyy à HH:mm}");
        sb.AppendLine($"Client : {sale.ClientAffiche}");
        sb.AppendLine();
        foreach (var line in lineList!)
        {
            sb.AppendLine($"• {Qty.Format(line.Quantite)} × {line.EffectiveProductName} : *{AppConfig.FormatAmount(line.TotalTTC)}*");
            string? serial = line.SerialNumber?.Numero;
            if (!string.IsNullOrWhiteSpace(serial))
                sb.AppendLine($"   IMEI / S/N : `{serial}`");
            int warranty = line.Product?.DureeGarantieMois ?? 0;
            // A warranty shows on serialised lines from 1 month, and on other lines only from 3
            // months. Example: sold 31/01, 1 month gives an end date of 28/02 or 29/02, because
            // AddMonths clamps to the month's last day.
            if (warranty > 0 && (!string.IsNullOrWhiteSpace(serial) || warranty >= 3))
                sb.AppendLine($"   Garantie : {warranty} mois (jusqu'au {sale.DateVente.AddMonths(warranty):dd/MM/yyyy})");
        }

        sb.AppendLine("——————————————");
        if (sale.Remise > 0)
            sb.AppendLine($"Remise : -{AppConfig.FormatAmount(sale.Remise)}");
        if (sale.EmballagesConsignes && sale.EmballagesHT > 0)
            sb.AppendLine($"Consignes emballages : {AppConfig.FormatAmount(sale.EmballagesHT)}");
        if (sale.ArrondiCommercial != 0)
            sb.AppendLine($"Arrondi commercial : {CashRoundingHelper.FormatAdjustment(sale.ArrondiCommercial)}");
        sb.AppendLine($"*TOTAL NET À PAYER : {AppConfig.FormatAmount(sale.NetAPayer)}*");
        sb.AppendLine($"Règlement : {sale.ModePaiement}");
        if (loyaltyPointsEarned.HasValue && loyaltyPointsEarned.Value > 0)
        {
            string balance = loyaltyPointsBalance.HasValue
                ? $" (Solde : {loyaltyPointsBalance.Value:N0} pts = {AppConfig.FormatAmount(Math.Round(loyaltyPointsBalance.Value * AppConfig.LoyaltyPointValueFcfa))})"
                : string.Empty;
            sb.AppendLine($"Fidélité : +{loyaltyPointsEarned.Value:N0} pts gagnés{balance}");
        }

        sb.AppendLine();
        sb.Append($"Merci pour votre confiance ! _{AppConfig.CompanyName}_");
        return sb.ToString();
    }

    /// <summary>
    /// URL <c>wa.me</c> ouvrant WhatsApp avec le message prérempli. Si le numéro du client est absent, le
    /// lien reste exploitable (choix du contact dans WhatsApp).
    /// </summary>
    public static string BuildWhatsAppUrl(string? rawPhone, string message)
    {
        string number = NormalizePhoneNumber(rawPhone ?? string.Empty);
        // Escaping keeps newlines, "&", "#" and accented characters intact inside the text query
        // parameter.
        string encoded = Uri.EscapeDataString(message ?? string.Empty);
        return string.IsNullOrWhiteSpace(number)
            ? $"https://wa.me/?text={encoded}"
            : $"https://wa.me/{number}?text={encoded}";
    }

    /// <summary>Ouvre WhatsApp (navigateur / application) avec le reçu prérempli : aucun envoi automatique.</summary>
    public static void OpenWhatsApp(string? rawPhone, string message)
    {
        string url = BuildWhatsAppUrl(rawPhone, message);
        // UseShellExecute is required for a URL to open in the default browser or app; without it,
        // Process.Start treats the URL as an executable path.
        Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
    }
}
