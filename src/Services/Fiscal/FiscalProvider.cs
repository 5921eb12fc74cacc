using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Mon_Gestionnaire_Pro.Services.Fiscal;

/// <summary>Résultat de la certification d'une facture auprès du provider agréé DGI.</summary>
public sealed record FiscalCertification(
    string Numero, string QrPayload, string? Seal, DateTime CertifiedAt, string RawResponse)
{
    /// <summary>Id attribué par la plateforme.</summary>
    public string? InvoiceId { get; init; }
    /// <summary>Articles certifiés (id plateforme + quantité), pour l'avoir.</summary>
    public List<FiscalCertifiedItem> Items { get; init; } = new();
    /// <summary>Solde de stickers, s'il est communiqué.</summary>
    public int? StickerBalance { get; init; }
    /// <summary>Vrai si la plateforme signale une alerte sur le stock de stickers.</summary>
    public bool StickerWarning { get; init; }
}

/// <summary>Avoir fiscal : articles certifiés retournés d'une facture d'origine.</summary>
public sealed record FiscalRefund(string OriginalInvoiceId, IReadOnlyList<(string Reference, decimal Quantity)> Items);

/// <summary>Résultat du test de connexion à un provider.</summary>
public sealed record FiscalConnectionResult(bool Success, string Message);

/// <summary>Erreur de certification. <see cref="Retryable"/> : erreur transitoire réseau/serveur,
/// l'item reste en file d'attente ; sinon la facture est marquée en erreur.</summary>
public sealed class FiscalCertificationException : Exception
{
    public bool Retryable { get; }

    public FiscalCertificationException(string message, bool retryable = false, Exception? inner = null)
        : base(message, inner) => Retryable = retryable;
}

/// <summary>Point d'accès unique aux providers (aucun SDK DGI : HTTP/JSON uniquement).</summary>
public static class FiscalProviders
{
    /// <summary>
    /// Returns a fresh provider on each call; any unrecognised or null code yields null rather than
    /// throwing, so callers must check for null.
    /// </summary>
    public static IFiscalProvider? For(string? systemCode) => systemCode switch
    {
        "FNE" => new FneProvider(),
        "EMECEF" => new EMecefProvider(),
        _ => null,
    };

    /// <summary>Fabrique du HttpMessageHandler ; overridable en test pour bouchonner le réseau.</summary>
    public static Func<HttpMessageHandler> HandlerFactory { get; set; } = () => new HttpClientHandler();

    /// <summary>Client HTTP jetable : une instance par appel (jamais réutilisée).</summary>
    internal static HttpClient CreateClient(string apiKey)
    {
        // With disposeHandler true, disposing the client also disposes the handler from
        // HandlerFactory, so the factory must hand out a new handler on every call.
        var client = new HttpClient(HandlerFactory(), disposeHandler: true)
        {
            Timeout = TimeSpan.FromSeconds(30),
            DefaultRequestHeaders =
            {
                Authorization = new AuthenticationHeaderValue("Bearer", apiKey),
                Accept = { new MediaTypeWithQualityHeaderValue("application/json") },
            },
        };
        return client;
    }

    /// <summary>
    /// Null entries are left out of the JSON, so a blank client tax id is omitted entirely instead
    /// of being sent as null.
    /// </summary>
    internal static StringContent Json(object body) => new(
        JsonSerializer.Serialize(body, new JsonSerializerOptions
        {
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        }),
        Encoding.UTF8, "application/json");

    /// <summary>
    /// Returns the first listed property whose value is a non-blank JSON string. Numbers, objects
    /// and blank strings are skipped, and a null node gives null.
    /// </summary>
    internal static string? Str(JsonNode? node, params string[] names)
    {
        foreach (var name in names)
        {
            if ((node?[name] as JsonValue)?.TryGetValue<string>(out var value) == true && !string.IsNullOrWhiteSpace(value))
                return value;
        }
        return null;
    }

    /// <summary>Message d'erreur lisible : le champ message/errorDesc de la plateforme, avec retombée sur le statut HTTP.</summary>
    internal static string ErrorText(HttpStatusCode status, string body)
    {
        // Any body that does not parse as JSON falls through to the raw-text form.
        try
        {
            // The candidate fields are tried in this order, so "message" wins over "errorDesc"
            // when both are present.
            var msg = Str(JsonNode.Parse(body), "message", "errorDesc", "error", "detail", "title");
            if (msg != null) return $"{msg} (HTTP {(int)status})";
        }
        catch (JsonException) { /* corps non JSON */ }
        // Raw bodies are cut to their first 200 characters, so an HTML error page of 5000
        // characters contributes only 200.
        return $"HTTP {(int)status}" + (string.IsNullOrWhiteSpace(body) ? string.Empty : " : " + (body.Length > 200 ? body[..200] : body));
    }

    internal static async Task<(HttpStatusCode Status, string Body)> SendAsync(
        HttpClient client, HttpRequestMessage request, CancellationToken ct)
    {
        try
        {
            using var response = await client.SendAsync(request, ct);
            var body = await response.Content.ReadAsStringAsync(ct);
            return (response.StatusCode, body);
        }
        catch (HttpRequestException ex)
        {
            // Network-level failures such as DNS or a refused connection are transient, so the
            // invoice stays queued.
            throw new FiscalCertificationException("Serveur de certification injoignable : " + ex.Message, retryable: true, ex);
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // If the caller's token was not cancelled, the cancellation came from the 30-second
            // client timeout. A real cancellation is not caught here and propagates unchanged.
            throw new FiscalCertificationException("Le serveur de certification n'a pas répondu à temps.", retryable: true, ex);
        }
    }

    /// <summary>
    /// Server errors (5xx), 429 and 408 are worth retrying. Every other non-success status, such as
    /// 400 or 422, is final.
    /// </summary>
    internal static bool IsRetryable(HttpStatusCode status) =>
        (int)status >= 500 || status == HttpStatusCode.TooManyRequests || status == HttpStatusCode.RequestTimeout;
}
