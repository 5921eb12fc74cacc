/*
 * Writes a sales document or a sale's invoice to a PDF in a monthly folder and wraps it with a
 * French message, a subject and the customer's contact details in a DocumentShare, whose links let
 * the user send it with their own apps. Both Prepare methods build a safe file name, create the
 * folder and run a PDF generator that the generate delegate can replace. They then compose the
 * text with BuildMessage. RevealInFolder and OpenUrl hand the file or link to the operating
 * system.
 */
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Pos;
using Mon_Gestionnaire_Pro.Services;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Mon_Gestionnaire_Pro.Services.Documents
{
    /// <summary>Document généré localement prêt à être partagé.</summary>
    public sealed record DocumentShare(
        string FilePath,
        string Subject,
        string Message,
        string? Phone,
        string? Email)
    {
        public string FileName => Path.GetFileName(FilePath);
        /// <summary>
        /// Blank strings count as absent. WhatsAppUrl uses HasPhone to choose a number-specific
        /// link or the generic one where the user picks the contact. MailtoUrl turns the escaped
        /// '%40' back into '@'.
        /// </summary>
        public bool HasPhone => !string.IsNullOrWhiteSpace(Phone);
        public bool HasEmail => !string.IsNullOrWhiteSpace(Email);

        /// <summary>Lien WhatsApp (numéro forcé au format international). Sans numéro, l'utilisateur choisit le contact.</summary>
        public string WhatsAppUrl => HasPhone
            ? WhatsAppReceiptService.BuildWhatsAppUrl(Phone!, Message)
            : "https://wa.me/?text=" + Uri.EscapeDataString(Message);

        /// <summary>Lien mailto avec l'adresse encodée.</summary>
        public string MailtoUrl =>
            $"mailto:{Uri.EscapeDataString(Email?.Trim() ?? string.Empty).Replace("%40", "@")}?subject={Uri.EscapeDataString(Subject)}&body={Uri.EscapeDataString(Message)}";
    }

    /// <summary>Génère et range localement les PDF que l'on souhaite partager (l'utilisateur les envoie avec sa propre app).</summary>
    public static class DocumentShareService
    {
        /// <summary>
        /// Only builds the path, under Documents with a yyyy-MM subfolder for today by default;
        /// callers create it.
        /// </summary>
        public static string DefaultFolder(DateTime? date = null)
        {
            string root = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            return Path.Combine(root, "Mon Gestionnaire Pro", "Envois", (date ?? DateTime.Today).ToString("yyyy-MM"));
        }

        /// <summary>Nom de fichier sûr (sans caractères interdits par Windows, longueur bornée).</summary>
        public static string BuildFileName(string label, string numero, string? client)
        {
            // Example: label 'Facture', numero 'F-12', client ' A/B ' gives 'Facture F-12 -
            // A-B.pdf'.
            var raw = label + " " + numero + (string.IsNullOrWhiteSpace(client) ? string.Empty : " - " + client!.Trim());
            // The explicit list adds Windows-reserved characters that GetInvalidFileNameChars may
            // not return on other systems.
            var invalid = Path.GetInvalidFileNameChars().Concat(new[] { '/', '\\', ':', '*', '?', '"', '<', '>', '|' }).ToHashSet();
            var safe = new string(raw.Select(c => invalid.Contains(c) || char.IsControl(c) ? '-' : c).ToArray()).Trim(' ', '.');
            // The name is cut to 120 characters before '.pdf' and trimmed again so the cut leaves
            // no trailing dot or space.
            if (safe.Length > 120) safe = safe[..120].TrimEnd(' ', '.');
            return safe + ".pdf";
        }

        /// <summary>
        /// Rounds to whole units and turns French group separators into plain spaces; a blank
        /// AppConfig.Currency gives FCFA. Example: 1234567.6 gives '1 234 568 FCFA'.
        /// </summary>
        static string Amount(decimal v)
        {
            var fr = CultureInfo.GetCultureInfo("fr-FR");
            return Math.Round(v, 0).ToString("N0", fr).Replace('\u202F', ' ').Replace('\u00A0', ' ')
                + " " + (string.IsNullOrWhiteSpace(AppConfig.Currency) ? "FCFA" : AppConfig.Currency);
        }

        /// <summary>Message commercial standard réutilisé par WhatsApp et mail.</summary>
        public static string BuildMessage(string label, string numero, string? client, decimal totalTtc,
            string? dateLabel, DateTime? date, decimal resteAPayer = 0,
            string? companyName = null, string? companyPhone = null)
        {
            var entreprise = string.IsNullOrWhiteSpace(companyName) ? AppConfig.CompanyName : companyName!;
            var telephone = string.IsNullOrWhiteSpace(companyPhone) ? AppConfig.Telephone : companyPhone!;
            var sb = new StringBuilder();
            sb.Append(string.IsNullOrWhiteSpace(client) ? "Bonjour," : "Bonjour " + client!.Trim() + ",").Append("\n\n");
            sb.Append("Veuillez trouver ci-joint notre ").Append(label.ToLower(CultureInfo.GetCultureInfo("fr-FR")))
              .Append(" n° ").Append(numero).Append(" d'un montant de ").Append(Amount(totalTtc)).Append(" TTC");
            // The date clause needs both a date and a label; callers pass a null label when no
            // deadline applies.
            if (date.HasValue && !string.IsNullOrWhiteSpace(dateLabel)) sb.Append(", ").Append(dateLabel).Append(' ').Append(date.Value.ToString("dd/MM/yyyy"));
            sb.Append(".\n");
            // Shown only for a part payment: with a total of 100000, a balance of 60000 is shown,
            // while 0 or the full 100000 omits the line.
            if (resteAPayer > 0 && resteAPayer < totalTtc) sb.Append("Reste à payer : ").Append(Amount(resteAPayer)).Append(".\n");
            if (!string.IsNullOrWhiteSpace(AppConfig.ReminderPaymentInfo)) sb.Append("Règlement possible par ").Append(AppConfig.ReminderPaymentInfo!.Trim()).Append(".\n");
            sb.Append("\nNous restons à votre disposition pour toute question.\nCordialement,");
            if (!string.IsNullOrWhiteSpace(entreprise)) sb.Append('\n').Append(entreprise.Trim());
            // With no company name, the phone lands on the 'Cordialement,' line.
            if (!string.IsNullOrWhiteSpace(telephone)) sb.Append(" — ").Append(telephone.Trim());
            return sb.ToString();
        }

        /// <summary>
        /// Only 'Facture de vente' is reworded; other values pass through into the file name,
        /// subject and message.
        /// </summary>
        static string Label(string typeDocument) => typeDocument switch
        {
            "Facture de vente" => "Facture",
            "Facture proforma" => "Facture proforma",
            _ => typeDocument
        };

        /// <summary>Prépare un devis / proforma / facture commerciale (hors vente caisse) pour partage.</summary>
        public static DocumentShare PrepareSalesDocument(SalesDocument doc, string? language = null, string? folder = null,
            Action<SalesDocument, string, string?>? generate = null)
        {
            var label = Label(doc.TypeDocument);
            var client = doc.Customer?.Nom;
            var dir = folder ?? DefaultFolder();
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, BuildFileName(label, doc.Numero, client));
            (generate ?? ((d, p, l) => PdfExportService.GenerateSalesDocumentPdf(d, p, l)))(doc, path, language);
            // Tested against the raw TypeDocument: quotes and proformas get a validity date, sales
            // invoices a payment deadline, and other types no date clause.
            var dateLabel = doc.TypeDocument is "Devis" or "Facture proforma" ? "valable jusqu'au"
                : doc.TypeDocument == "Facture de vente" ? "à régler avant le" : null;
            var msg = BuildMessage(label, doc.Numero, client, doc.TotalTtc, dateLabel, doc.DateEcheance);
            // Trimming ' ' and '—' drops the dangling dash when the company name is empty.
            return new DocumentShare(path, $"{label} n° {doc.Numero} — {AppConfig.CompanyName}".Trim(' ', '—'), msg, doc.Customer?.Telephone, doc.Customer?.Email);
        }

        /// <summary>Prépare la facture d'une vente (PDF généré via le générateur interne) pour partage.</summary>
        public static DocumentShare PrepareSale(Sale sale, string? language = null, string? folder = null,
            Action<Sale, string, string?>? generate = null)
        {
            // A walk-in customer is left out of the file name and greeting, but its phone and
            // email still reach the share.
            var client = sale.Customer != null && !sale.Customer.IsClientComptant ? sale.Customer.Nom : null;
            var dir = folder ?? DefaultFolder();
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, BuildFileName("Facture", sale.NumeroDisplay, client));
            (generate ?? ((s, p, l) => PdfExportService.GenerateSaleInvoicePdf(s, p, l)))(sale, path, language);

            // Clamped at zero on overpayment. An unpaid sale, with its balance equal to Total,
            // gets the due date but no balance line.
            var reste = Math.Max(0, sale.Total - sale.MontantPaye);
            var msg = BuildMessage("Facture", sale.NumeroDisplay, client, sale.Total, reste > 0 ? "à régler avant le" : null, reste > 0 ? sale.DateEcheance : null, reste);
            return new DocumentShare(path, $"Facture n° {sale.NumeroDisplay} — {AppConfig.CompanyName}".Trim(' ', '—'), msg, sale.Customer?.Telephone, sale.Customer?.Email);
        }

        /// <summary>Ouvre le dossier contenant le fichier et le sélectionne.</summary>
        public static void RevealInFolder(string filePath)
        {
            // Selects the file in Explorer or Finder, or otherwise opens its folder; failures are
            // logged as a warning, not rethrown.
            try
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + filePath + "\"") { UseShellExecute = true });
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) Process.Start("open", new[] { "-R", filePath });
                else Process.Start(new ProcessStartInfo(Path.GetDirectoryName(filePath)!) { UseShellExecute = true });
            }
            catch (Exception ex) { LoggerService.LogWarning("FILES", "Ouverture du dossier impossible : " + ex.Message); }
        }

        /// <summary>Ouvre une URL (WhatsApp / mailto) dans l'application associée du système.</summary>
        public static void OpenUrl(string url)
            => Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
    }
}
