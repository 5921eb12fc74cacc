using Mon_Gestionnaire_Pro.Services.Cloud;
using System;
using System.Globalization;

namespace Mon_Gestionnaire_Pro.Services.Documents;

/// <summary>
/// Construit la valeur encodée dans le QR de contrôle des factures.
/// </summary>
public static class DocumentQrPayload
{
    /// <summary>Chemin commun de vérification (serveur SaaS autohébergé et local).</summary>
    public const string VerificationPath = "verifier";

    /// <summary>URL publique de vérification utilisée avec le serveur officiel.</summary>
    public const string PublicVerificationUrl = "https://verification.example/facture";

    /// <summary>
    /// Builds the payload from a model, reading the current cloud installation at call time, so the
    /// result can change once the installation is paired.
    /// </summary>
    public static string Build(DocumentModel model)
    {
        return Build(
            model.FneQrCodePayload,
            model.DocumentType,
            model.Numero,
            model.Date,
            model.TotalTTC,
            model.CompanyName,
            model.Ncc,
            CloudInstallation.Current);
    }

    public static string Build(string? fnePayload, string? documentType, string? numero, DateTime date,
        decimal totalTtc, string? companyName, string? ncc, CloudInstallation? installation)
    {
        // Une facture reconnue par la DGI doit embarquer le QR normalisé de la plateforme.
        if (!string.IsNullOrWhiteSpace(fnePayload))
        {
            // The platform payload is returned as is, without trimming, and takes precedence over
            // both the verification link and the readable text.
            return fnePayload;
        }

        // Le lien permet une vérification en ligne; le texte structuré reste lisible
        // hors vérification web.
        return VerificationUrl(installation, numero, totalTtc)
            ?? ReadableText(documentType, numero, date, totalTtc, companyName, ncc);
    }

    /// <summary>
    /// URL de vérification en ligne, construite à partir du locataire de l'installation appairée.
    /// </summary>
    public static string? VerificationUrl(
        CloudInstallation? installation, string? numero, decimal totalTtc)
    {
        // Without a paired installation, a tenant, a server and a document number, no link can be
        // built, and the caller falls back to the readable text.
        if (installation is not { IsPaired: true }
            || string.IsNullOrWhiteSpace(installation.TenantId)
            || string.IsNullOrWhiteSpace(installation.ServerUrl)
            || string.IsNullOrWhiteSpace(numero))
        {
            return null;
        }

        // The trailing slash is restored after trimming, so the path is appended as a child of the
        // server base. Only HTTPS addresses give a link; otherwise it is null.
        if (!Uri.TryCreate(installation.ServerUrl.Trim().TrimEnd('/') + "/", UriKind.Absolute, out var baseUri)
            || baseUri.Scheme != Uri.UriSchemeHttps)
        {
            return null;
        }

        // The amount is rounded to whole units with midpoints rounded away from zero, and written
        // without separators, for example 1 805 400.5 becomes 1805401.
        var montant = Math.Round(totalTtc, 0, MidpointRounding.AwayFromZero)
            .ToString("0", CultureInfo.InvariantCulture);
        // The official server uses the fixed public URL; any other server gets its own base URL
        // followed by the shared path.
        var officialServer = CloudInstallation.IsOfficialServer(installation.ServerUrl);
        var verificationBase = officialServer
            ? PublicVerificationUrl
            : $"{baseUri}{VerificationPath}";

        // The tenant and number are URL-escaped; the amount needs no escaping because it is made
        // of digits and an optional sign only.
        return $"{verificationBase}" +
               $"?t={Uri.EscapeDataString(installation.TenantId.Trim())}" +
               $"&n={Uri.EscapeDataString(numero.Trim())}" +
               $"&m={montant}";
    }

    /// <summary>
    /// Every missing field is dropped or replaced, so the text always has at least the type, date
    /// and amount lines.
    /// </summary>
    public static string ReadableText(string? documentType, string? numero, DateTime date,
        decimal totalTtc, string? companyName, string? ncc)
    {
        var text = new System.Text.StringBuilder();
        var type = string.IsNullOrWhiteSpace(documentType) ? "Document" : documentType.Trim();
        text.Append(type);

        if (!string.IsNullOrWhiteSpace(numero))
        {
            text.Append(" N° ").Append(numero.Trim());
        }

        text.Append('\n').Append("Date : ")
            .Append(date.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture));
        // The fr-FR N0 format groups digits with non-breaking spaces, for example 1 805 400; these
        // are replaced just before returning.
        text.Append('\n').Append("Montant TTC : ")
            .Append(Math.Round(totalTtc, 0, MidpointRounding.AwayFromZero).ToString("N0", CultureInfo.GetCultureInfo("fr-FR")))
            .Append(" FCFA");

        if (!string.IsNullOrWhiteSpace(companyName))
        {
            text.Append('\n').Append("Émetteur : ").Append(companyName.Trim());
            if (!string.IsNullOrWhiteSpace(ncc))
            {
                text.Append(" (NCC ").Append(ncc.Trim()).Append(')');
            }
        }

        // Les espaces fines insécables du format français sont remplacées par des
        // espaces ordinaires, plus prudentes en QR ordinaire.
        return text.ToString().Replace('\u202F', ' ').Replace('\u00A0', ' ');
    }
}
