/*
 * Certifies sales invoices and issues refunds against the FNE platform over REST and JSON, relying
 * on the FiscalProviders helpers for clients, bodies, sending and error text. CertifyAsync
 * validates the invoice, maps it to a request body through BuildBody, which uses PaymentMethod and
 * TaxCode, posts it to the sign endpoint, converts non-2xx statuses into
 * FiscalCertificationException and parses the reply. RefundAsync posts returned quantities against
 * a platform invoice id and parses the reply without line mapping. TestConnectionAsync probes the
 * same sign endpoint and judges only the status code. Each call builds its own HttpClient and
 * disposes it when done.
 */
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Mon_Gestionnaire_Pro.Services.Fiscal;

/// <summary>
/// Provider e-Facturation FNE (DGI). HTTP REST + JSON, aucun SDK DGI.
/// Authentification par jeton Bearer.
/// </summary>
public sealed class FneProvider : IFiscalProvider
{
    /// <summary>
    /// Matches the "FNE" code that FiscalProviders.For maps to this class.
    /// </summary>
    public string SystemCode => "FNE";
    public bool SupportsRefunds => true;

    // --- Conversions (fonctions pures) ---

    /// <summary>Mode de paiement app → code FNE : cash, card, mobile-money, transfer, check,
    /// deferred. "virement" → transfer, puis on retombe sur "cash" par défaut pour toute valeur inconnue.</summary>
    public static string PaymentMethod(string mode)
    {
        // Lowercasing with the invariant culture makes "Carte" and "CARTE" match alike. The tests
        // run in order and the first match wins: "Orange Money" gives mobile-money, and "Carte
        // crédit" gives card because card is tested before deferred.
        var m = mode.ToLowerInvariant();
        return
            m.Contains("mobile") || m.Contains("wave") || m.Contains("orange") || m.Contains("mtn") || m.Contains("moov") || m.Contains("momo") ? "mobile-money" :
            m.Contains("carte") || m.Contains("card") ? "card" :
            m.Contains("chèque") || m.Contains("cheque") ? "check" :
            m.Contains("virement") ? "transfer" :
            m.Contains("crédit") || m.Contains("credit") || m.Contains("terme") ? "deferred" :
            "cash";
    }

    /// <summary>Taux de TVA → code tax du catalogue FNE : 18 → TVA, taux réduit → TVAB,
    /// 0 → TVAC si le code d'exonération est TVAC, sinon TVAD.</summary>
    public static string TaxCode(decimal rate, string? exemptionCode) =>
        rate >= 17.5m ? "TVA" :
        rate > 0 ? "TVAB" :
        exemptionCode == "TVAC" ? "TVAC" : "TVAD";

    /// <summary>
    /// Collects every missing field before throwing, so the user sees all gaps in one message. The
    /// exception is not retryable because resending the same data cannot succeed. The client tax id
    /// is required only when Template is exactly "B2B".
    /// </summary>
    internal static void Validate(FiscalInvoice inv)
    {
        var miss = new List<string>();
        if (string.IsNullOrWhiteSpace(inv.PointOfSale)) miss.Add("point de vente (Paramètres > Certification fiscale)");
        if (string.IsNullOrWhiteSpace(inv.Establishment)) miss.Add("établissement (Paramètres > Certification fiscale)");
        if (string.IsNullOrWhiteSpace(inv.ClientName)) miss.Add("nom du client");
        if (string.IsNullOrWhiteSpace(inv.ClientPhone)) miss.Add("téléphone du client");
        if (string.IsNullOrWhiteSpace(inv.ClientEmail)) miss.Add("e-mail du client");
        if (inv.Template == "B2B" && string.IsNullOrWhiteSpace(inv.ClientTaxId)) miss.Add("NCC du client (obligatoire en B2B)");
        if (inv.Lines.Count == 0) miss.Add("articles");
        if (miss.Count > 0)
            throw new FiscalCertificationException("FNE : champ(s) obligatoire(s) manquant(s) : " + string.Join(", ", miss) + ".", retryable: false);
    }

    /// <summary>
    /// Null entries are dropped by FiscalProviders.Json (WhenWritingNull), so a blank client tax id
    /// or line reference omits the key instead of sending null. Each line's tax code comes from its
    /// own rate plus the invoice exemption code: rate 9 gives TVAB, and rate 0 with exemption
    /// "TVAC" gives TVAC. A blank unit falls back to "pcs".
    /// </summary>
    internal static object BuildBody(FiscalInvoice inv) => new Dictionary<string, object?>
    {
        ["invoiceType"] = "sale",
        ["paymentMethod"] = PaymentMethod(inv.PaymentMode),
        ["template"] = inv.Template,
        ["isRne"] = false,
        ["clientNcc"] = string.IsNullOrWhiteSpace(inv.ClientTaxId) ? null : inv.ClientTaxId.Trim(),
        ["clientCompanyName"] = inv.ClientName?.Trim(),
        ["clientPhone"] = inv.ClientPhone?.Trim(),
        ["clientEmail"] = inv.ClientEmail?.Trim(),
        ["clientSellerName"] = inv.SellerName,
        ["pointOfSale"] = inv.PointOfSale?.Trim(),
        ["establishment"] = inv.Establishment?.Trim(),
        ["commercialMessage"] = inv.CommercialMessage,
        ["footer"] = inv.Footer,
        ["foreignCurrency"] = string.Empty,
        ["foreignCurrencyRate"] = 0,
        ["items"] = inv.Lines.Select(l => new Dictionary<string, object?>
        {
            ["taxes"] = new[] { TaxCode(l.VatRate, inv.ExemptionCode) },
            ["reference"] = string.IsNullOrWhiteSpace(l.Reference) ? null : l.Reference,
            ["description"] = l.Description,
            ["quantity"] = l.Quantity,
            ["amount"] = l.UnitPriceHt,
            ["discount"] = l.DiscountPercent,
            ["measurementUnit"] = string.IsNullOrWhiteSpace(l.MeasurementUnit) ? "pcs" : l.MeasurementUnit,
        }).ToList(),
        ["discount"] = inv.GlobalDiscountPercent,
    };

    /// <summary>
    /// Posts an empty invoice to the sign endpoint. Any status other than 401/403, 404 or 500 and
    /// above counts as success, including a 400 validation rejection, since that means the key
    /// itself got through.
    /// </summary>
    public async Task<FiscalConnectionResult> TestConnectionAsync(string baseUrl, string apiKey, string taxpayerId, CancellationToken ct = default)
    {
        // Sonde passive : la plateforme répond 401/403 pour une mauvaise clé, même sur un corps vide.
        using var client = FiscalProviders.CreateClient(apiKey);
        using var request = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/external/invoices/sign")
        {
            Content = FiscalProviders.Json(new { invoiceType = "sale", items = Array.Empty<object>() }),
        };
        // SendAsync wraps unreachable-server errors and timeouts in FiscalCertificationException.
        // A cancellation requested through ct is not wrapped and still propagates.
        try
        {
            var (status, body) = await FiscalProviders.SendAsync(client, request, ct);
            return status switch
            {
                HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden =>
                    new FiscalConnectionResult(false, "Clé d'API refusée par la plateforme FNE (" + FiscalProviders.ErrorText(status, body) + ")."),
                HttpStatusCode.NotFound =>
                    new FiscalConnectionResult(false, "Adresse de l'API introuvable : vérifiez l'URL (test : http://203.0.113.10/ws)."),
                _ when (int)status >= 500 =>
                    new FiscalConnectionResult(false, "La plateforme FNE est indisponible (" + FiscalProviders.ErrorText(status, body) + ")."),
                _ => new FiscalConnectionResult(true, "Connexion réussie : la plateforme FNE accepte la clé d'API."),
            };
        }
        catch (FiscalCertificationException ex)
        {
            // Transport failures become a failed result carrying the exception text instead of
            // escaping to the caller.
            return new FiscalConnectionResult(false, ex.Message);
        }
    }

    /// <summary>Réponse : reference, token (QR), invoice.id, invoice.items[].id (l'ordre suit
    /// les lignes envoyées), balance_sticker, warning.</summary>
    private static FiscalCertification ParseResponse(string body, IReadOnlyList<FiscalInvoiceLine>? lines)
    {
        // A non-JSON body makes Parse throw JsonException, which reaches the caller unwrapped. A
        // JSON null body gives a null root, so the reference lookup below throws.
        var root = JsonNode.Parse(body);
        var reference = FiscalProviders.Str(root, "reference")
            ?? throw new FiscalCertificationException("FNE : réponse sans référence de facture.", retryable: false);
        // The invoice id and the item ids sit under the nested "invoice" object, while reference,
        // token and the sticker fields are read from the root.
        var inv = root?["invoice"];
        var items = new List<FiscalCertifiedItem>();
        if (lines != null
            && (inv?["items"] as JsonArray) is { } arr)
        {
            // Returned items are paired with the sent lines by position, stopping at the shorter
            // list. With 3 lines and 2 returned items, only the first two lines are mapped.
            for (var i = 0; i < arr.Count && i < lines.Count; i++)
            {
                // An item without an id is skipped, but the index still advances, so the items
                // after it keep their pairing with the lines.
                var id = FiscalProviders.Str(arr[i], "id");
                if (id != null) items.Add(new FiscalCertifiedItem(lines[i].SaleLineId, id, lines[i].Quantity));
            }
        }
        // The balance is kept only when the JSON value reads as an int. A missing field gives
        // null.
        int? sticker = root?["balance_sticker"] is JsonValue v && v.TryGetValue<int>(out var s) ? s : null;
        // The warning is true for JSON true or the exact string "true"; anything else, or a
        // missing field, gives false.
        var warning = root?["warning"] is JsonValue w
            && (w.TryGetValue<bool>(out var wb) && wb || w.TryGetValue<string>(out var ws) && ws == "true");
        // FNE supplies no seal, and CertifiedAt is the local clock at parse time, not a platform
        // timestamp.
        return new FiscalCertification(
            reference,
            FiscalProviders.Str(root, "token"),
            Seal: null,
            CertifiedAt: DateTime.Now,
            RawResponse: body)
        {
            InvoiceId = FiscalProviders.Str(inv, "id"),
            Items = items,
            StickerBalance = sticker,
            StickerWarning = warning,
        };
    }

    public async Task<FiscalCertification> CertifyAsync(string baseUrl, string apiKey, FiscalInvoice invoice, CancellationToken ct = default)
    {
        // Validation runs before any client is created, so an incomplete invoice never reaches the
        // network.
        Validate(invoice);
        using var client = FiscalProviders.CreateClient(apiKey);
        using var request = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/external/invoices/sign")
        {
            Content = FiscalProviders.Json(BuildBody(invoice)),
        };
        var (status, body) = await FiscalProviders.SendAsync(client, request, ct);
        // A 503, 408 or 429 is flagged retryable, while a 400 or 422 is not.
        if ((int)status is < 200 or >= 300)
            throw new FiscalCertificationException("FNE : " + FiscalProviders.ErrorText(status, body), FiscalProviders.IsRetryable(status));
        return ParseResponse(body, invoice.Lines);
    }

    /// <summary>Avoir : POST /external/invoices/{id}/refund avec les quantités des articles
    /// certifiés retournés.</summary>
    public async Task<FiscalCertification> RefundAsync(string baseUrl, string apiKey, FiscalRefund refund, CancellationToken ct = default)
    {
        // Rejects a refund with no original id or no items before any request is made.
        if (string.IsNullOrWhiteSpace(refund.OriginalInvoiceId) || refund.Items.Count == 0)
            throw new FiscalCertificationException("FNE : avoir sans facture certifiée d'origine ou sans article.", retryable: false);
        using var client = FiscalProviders.CreateClient(apiKey);
        // Uri.EscapeDataString keeps characters such as '/' in the id from changing the request
        // path.
        using var request = new HttpRequestMessage(HttpMethod.Post,
            baseUrl + "/external/invoices/" + Uri.EscapeDataString(refund.OriginalInvoiceId) + "/refund")
        {
            Content = FiscalProviders.Json(new { items = refund.Items.Select(i => new { reference = i.Reference, quantity = i.Quantity }).ToList() }),
        };
        var (status, body) = await FiscalProviders.SendAsync(client, request, ct);
        if ((int)status is < 200 or >= 300)
            throw new FiscalCertificationException("FNE (avoir) : " + FiscalProviders.ErrorText(status, body), FiscalProviders.IsRetryable(status));
        // Passing null lines leaves Items empty, while the reference, invoice id and sticker
        // fields are still read.
        return ParseResponse(body, null);
    }
}
