/*
 * Certifies invoices with the e-MECeF tax service over HTTP and checks a taxpayer number against
 * it. CertifyAsync turns a FiscalInvoice into the JSON body from BuildBody, posts it, then
 * confirms the returned uid with a second request on the same client. Only that confirmation
 * yields the MECeF code placed in the FiscalCertification. HTTP failures in certification become
 * FiscalCertificationException with a retry flag from FiscalProviders.IsRetryable, whereas
 * TestConnectionAsync turns errors into a failed FiscalConnectionResult. Refunds are not
 * supported.
 */
using System.Net.Http;
using System.Text.Json.Nodes;

namespace Mon_Gestionnaire_Pro.Services.Fiscal;

/// <summary>
/// e-MECeF / e-MCF DGI.
/// Certification en deux temps : POST /api/invoice → la réponse fournit un <c>uid</c>
/// qu'il faut CONFIRMER (PUT /api/invoice/{uid}/confirm) pour obtenir le code MECeF/DGI.
/// </summary>
public sealed class EMecefProvider : IFiscalProvider
{
    public string SystemCode => "EMECEF";
    public bool SupportsRefunds => false;

    /// <summary>
    /// Throws on every call; SupportsRefunds reports false to match.
    /// </summary>
    public Task<FiscalCertification> RefundAsync(string baseUrl, string apiKey, FiscalRefund refund, CancellationToken ct = default)
        => throw new FiscalCertificationException("e-MECeF : la certification des factures d'avoir n'est pas encore intégrée.");

    /// <summary>Groupe de taxation au format DGI : A = exonéré (0 %), B = taxé.</summary>
    internal static string TaxGroup(decimal rate) => rate > 0 ? "B" : "A";

    /// <summary>Mode de paiement au format DGI.</summary>
    internal static string PaymentName(string mode)
    {
        // Keywords are tested in order and the first match wins, so "Carte de crédit" maps to
        // CARTEBANCAIRE, not CREDIT; a mode matching none of them, such as "Bon", gives AUTRE.
        var m = mode.ToLowerInvariant();
        if (m.Contains("mobile") || m.Contains("momo") || m.Contains("moov") || m.Contains("mtn")) return "MOBILEMONEY";
        if (m.Contains("carte")) return "CARTEBANCAIRE";
        if (m.Contains("chèque") || m.Contains("cheque")) return "CHEQUES";
        if (m.Contains("virement")) return "VIREMENT";
        if (m.Contains("crédit") || m.Contains("credit")) return "CREDIT";
        return m.Contains("espèce") || m.Contains("espece") || m.Contains("cash") ? "ESPECES" : "AUTRE";
    }

    /// <summary>
    /// Unit price is recomputed from the TTC line total and rounded to a whole amount, away from
    /// zero: a total of 1000 for quantity 3 gives 333.33, sent as 333. Zero quantity uses
    /// UnitPriceTtc instead, so there is no division by zero. Any positive VAT rate goes to group
    /// B. Blank reference, client tax id and client name are set to null, seller id defaults to
    /// "1", and a single payment entry carries the rounded invoice total.
    /// </summary>
    internal static object BuildBody(FiscalInvoice inv) => new
    {
        ifu = inv.TaxpayerId,
        type = "FV",
        items = inv.Lines.Select(l => new
        {
            code = string.IsNullOrWhiteSpace(l.Reference) ? null : l.Reference,
            name = l.Description,
            price = Math.Round(l.Quantity == 0 ? l.UnitPriceTtc : l.TotalTtc / l.Quantity, 0, MidpointRounding.AwayFromZero),
            quantity = l.Quantity,
            taxGroup = TaxGroup(l.VatRate),
        }).ToList(),
        client = new
        {
            ifu = string.IsNullOrWhiteSpace(inv.ClientTaxId) ? null : inv.ClientTaxId,
            name = string.IsNullOrWhiteSpace(inv.ClientName) ? null : inv.ClientName,
            contact = inv.ClientPhone,
            address = inv.ClientAddress,
        },
        seller = new { id = inv.SellerId ?? "1", name = inv.SellerName },
        payment = new[] { new { name = PaymentName(inv.PaymentMode), amount = Math.Round(inv.TotalTtc, 0, MidpointRounding.AwayFromZero) } },
    };

    public async Task<FiscalConnectionResult> TestConnectionAsync(string baseUrl, string apiKey, string taxpayerId, CancellationToken ct = default)
    {
        using var http = FiscalProviders.CreateClient(apiKey);
        try
        {
            // The taxpayer number is URL-escaped into the query string.
            using var req = new HttpRequestMessage(HttpMethod.Get, baseUrl + $"/api/ifu?ifu={Uri.EscapeDataString(taxpayerId)}");
            var (status, body) = await FiscalProviders.SendAsync(http, req, ct);
            var code = (int)status;
            if (code >= 200 && code < 300)
            {
                var n = JsonNode.Parse(body);
                // The taxpayer counts as valid only when the used field reads as the string
                // "true"; any other value, or no value, counts as not recognised.
                var valid = FiscalProviders.Str(n, "used") == "true";
                var name = FiscalProviders.Str(n, "reason", "name", "name_or_reason");
                return new FiscalConnectionResult(valid,
                    (valid ? "IFU valide" : "IFU non reconnu") + (name is null ? "" : " : " + name) + " (e-MECeF)");
            }
            // Non-2xx replies are reported as a failed result, not thrown.
            return new FiscalConnectionResult(false, $"e-MECeF : {FiscalProviders.ErrorText(status, body)}");
        }
        catch (Exception ex) when (ex is not FiscalCertificationException)
        {
            // Network and JSON errors become a failed result, while the filter lets
            // FiscalCertificationException propagate.
            return new FiscalConnectionResult(false, "e-MECeF : " + ex.Message);
        }
    }

    public async Task<FiscalCertification> CertifyAsync(string baseUrl, string apiKey, FiscalInvoice invoice, CancellationToken ct = default)
    {
        // One client serves both the create and the confirm request, and it is disposed when the
        // method ends.
        using var http = FiscalProviders.CreateClient(apiKey);

        // Étape 1 : émission de la facture.
        using var create = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/api/invoice") { Content = FiscalProviders.Json(BuildBody(invoice)) };
        var (status, body) = await FiscalProviders.SendAsync(http, create, ct);
        if ((int)status < 200 || (int)status >= 300)
            throw new FiscalCertificationException("e-MECeF : " + FiscalProviders.ErrorText(status, body), FiscalProviders.IsRetryable(status));

        var root = JsonNode.Parse(body);
        var desc = FiscalProviders.Str(root, "errorDesc");
        var uid = FiscalProviders.Str(root, "uid");
        // A 2xx reply without a uid counts as a rejection; errorDesc explains it when present.
        if (uid is null)
            throw new FiscalCertificationException("e-MECeF : " + (desc ?? "facture refusée (pas d'identifiant)."));

        // Étape 2 : confirmation — sans elle, la facture n'a pas de code MECeF.
        using var confirm = new HttpRequestMessage(HttpMethod.Put, baseUrl + $"/api/invoice/{uid}/confirm");
        var (status2, body2) = await FiscalProviders.SendAsync(http, confirm, ct);
        if ((int)status2 < 200 || (int)status2 >= 300)
            throw new FiscalCertificationException("e-MECeF (confirmation) : " + FiscalProviders.ErrorText(status2, body2), FiscalProviders.IsRetryable(status2));

        var n = JsonNode.Parse(body2);
        var mec = FiscalProviders.Str(n, "codeMECeFDGI");
        if (mec is null)
            throw new FiscalCertificationException("e-MECeF : " + (FiscalProviders.Str(n, "errorDesc") ?? "confirmation sans code MECeF/DGI."));

        var nim = FiscalProviders.Str(n, "nim");
        var counters = FiscalProviders.Str(n, "counters");
        // Absent parts are dropped, so extra holds both parts joined by " · ", one part alone, or
        // becomes null below when neither field came back.
        var extra = string.Join(" · ", new[] { nim is null ? null : "NIM " + nim, counters is null ? null : "Compteurs " + counters }
            .Where(s => s is not null));
        // The raw confirmation body is kept with the certification, and the timestamp is local
        // time from DateTime.Now.
        return new FiscalCertification(mec, FiscalProviders.Str(n, "qrCode"), extra.Length == 0 ? null : extra, DateTime.Now, body2);
    }
}
