/*
 * Talks to the cloud API over HTTPS on behalf of one device: anonymous pairing, signup and login
 * calls, then authenticated event sync, data pulls, catalog and snapshot pushes, member
 * administration, backups and media. Authenticated JSON calls go through SendJsonAsync. It gets a
 * cached bearer token from EnsureTokenAsync using the credentials given to SetDevice, retries once
 * after a refused token, and turns failures into CloudApiException through ErrorFromAsync and
 * Network. SetDevice must come before any authenticated call, or POSTE_NON_APPAIRE is thrown
 * before any request is sent. Login and password sync bypass that path and return result values
 * instead of throwing, while media and backup downloads run their own retry loops. Responses are
 * read with lenient helpers that substitute defaults for missing or mistyped fields.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

// Client HTTP uniquement sortant vers l'API Cloud.
public sealed class CloudApiClient : IDisposable
{
    /// <summary>
    /// The single HttpClient shared by every call. The base address, five-minute timeout, buffer
    /// cap, user-agent and contract header set in the constructor apply to all requests, anonymous
    /// or authenticated.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// True only when the constructor built its own handler. It is passed as disposeHandler, so a
    /// handler supplied by the caller is left alive when this client is disposed.
    /// </summary>
    private readonly bool _ownsHandler;
    /// <summary>
    /// Device credentials stored by SetDevice. EnsureTokenAsync exchanges them for a bearer token
    /// and throws POSTE_NON_APPAIRE while either of them is null.
    /// </summary>
    private string? _deviceId;
    private string? _deviceSecret;
    /// <summary>
    /// Cached bearer token shared by every authenticated call. Only EnsureTokenAsync writes it, and
    /// it does so under _tokenLock. SetDevice clears it, which forces a new exchange on the next
    /// authenticated call.
    /// </summary>
    private string? _token;
    /// <summary>
    /// Local UTC instant after which the cached token is treated as stale. MinValue means no token
    /// has been obtained yet.
    /// </summary>
    private DateTime _tokenExpiresUtc = DateTime.MinValue;
    /// <summary>
    /// Serializes token refreshes. Concurrent calls that find a stale token produce one
    /// device-token request; the others wait on the lock, then see the new token and return.
    /// </summary>
    private readonly SemaphoreSlim _tokenLock = new(1, 1);
    /// <summary>
    /// Web defaults (camelCase names, case-insensitive matching), used only to deserialize typed
    /// responses. Request bodies are serialized with CloudJson.Options instead.
    /// </summary>
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);
    // Taille maximale d'une réponse lue en mémoire.
    private const long MaxJsonResponseBytes = 16L * 1024 * 1024; // 16 Mio

    // Tout serveur en aval doit le connaître (contrat C-1).
    public const string ContractHeader = "X-Mgp-Contract";
    /// <summary>
    /// Sent as a default header on every request, so the server receives the contract version even
    /// on anonymous calls such as status and pairing.
    /// </summary>
    public const string ContractVersion = "1.4";

    /// <summary>
    /// The address is validated before anything else. An invalid or non-HTTPS address throws
    /// ADRESSE_INVALIDE, and no HttpClient or handler is ever created.
    /// </summary>
    public CloudApiClient(string baseUrl, HttpMessageHandler? handler = null)
    {
        BaseUri = ValidateBaseUrl(baseUrl);
        _ownsHandler = handler is null;
        // MaxResponseContentBufferSize caps how much of a response body HttpClient buffers in
        // memory, here 16 × 1024 × 1024 = 16 777 216 bytes. The timeout bounds each SendAsync
        // call.
        _http = new HttpClient(handler ?? CreateDefaultHandler(), disposeHandler: _ownsHandler)
        {
            BaseAddress = BaseUri,
            Timeout = TimeSpan.FromMinutes(5),
            MaxResponseContentBufferSize = MaxJsonResponseBytes,
        };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("MonGestionnairePro/" + Mon_Gestionnaire_Pro.Common.AppInfo.Version);
        _http.DefaultRequestHeaders.Add(ContractHeader, ContractVersion);
    }

    /// <summary>
    /// Always set by the constructor and always ending in exactly one slash. Because of that,
    /// relative paths such as "api/status" resolve under its path instead of replacing its last
    /// segment.
    /// </summary>
    public Uri BaseUri { get; }

    // SocketsHttpHandler explicite : pool de connexions (Keep-Alive), délais bornés,
    // proxy système, reprise matérielle. (Projet 11)
    public static HttpMessageHandler CreateDefaultHandler()
    {
        // Uses the system proxy with the current user's default credentials and caps the TCP
        // connect at 15 s. Pooled connections are closed after 5 minutes of life or 60 s idle, so
        // a host name is periodically re-resolved. Gzip and deflate responses are decompressed
        // transparently.
        return new SocketsHttpHandler
        {
            UseProxy = true,
            Proxy = HttpClient.DefaultProxy,
            DefaultProxyCredentials = CredentialCache.DefaultCredentials,
            ConnectTimeout = TimeSpan.FromSeconds(15),
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            PooledConnectionIdleTimeout = TimeSpan.FromSeconds(60),
            AutomaticDecompression = DecompressionMethods.GZip
                | DecompressionMethods.Deflate,
            ConnectCallback = ConnectWithKeepAliveAsync,
        };
    }

    // KeepAlive TCP côté socket : détection des connexions mortes sans ping applicatif.
    // Les options TCP keep-alive fines sont disponibles sur Linux et Windows 10+.
    private static async ValueTask<Stream> ConnectWithKeepAliveAsync(
        SocketsHttpConnectionContext context, CancellationToken ct)
    {
        // The two-argument constructor creates a dual-mode IPv6 socket that can also reach IPv4
        // endpoints. On hosts without IPv6 support, an IPv4-only socket is created instead.
        var socket = Socket.OSSupportsIPv6
            ? new Socket(SocketType.Stream, ProtocolType.Tcp)
            : new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        try
        {
            // Disables Nagle's algorithm, so small JSON requests are sent at once instead of
            // waiting to be coalesced with later writes.
            socket.NoDelay = true;
            // Keep-alive is configured before connecting so it applies to the whole life of the
            // connection. Failures inside TrySetKeepAlive are swallowed and never abort the
            // connect.
            TrySetKeepAlive(socket);
            await socket.ConnectAsync(context.DnsEndPoint, ct).ConfigureAwait(false);
            // ownsSocket: true hands the socket to the stream, so when HttpClient disposes the
            // connection's stream the socket is closed with it.
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch
        {
            // On a failed or cancelled connect nothing else holds the socket, so it is disposed
            // here and the original exception is rethrown with its stack intact.
            socket.Dispose();
            throw;
        }
    }

    // Best effort : active le keep-alive TCP puis règle délai, intervalle et nombre de sondes.
    // Chaque option peut être refusée selon la plateforme, d'où un essai protégé pour chacune.
    private static void TrySetKeepAlive(Socket socket)
    {
        // If the platform refuses keep-alive itself, tuning its timers is pointless, so the method
        // returns at once. The three timer options below are each attempted independently, and a
        // refusal of one does not stop the next.
        try { socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true); }
        catch (Exception) { return; }
        // Détection lente normale (2 h 11 min par défaut) beaucoup trop tard (Projet 17).
        try { socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, 15); }
        catch (Exception) { }
        // With 15 s of idle time, a probe every 5 s and 3 unanswered probes, a silent peer is
        // detected after roughly 15 + 3 × 5 = 30 seconds instead of the system default.
        try { socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, 5); }
        catch (Exception) { }
        try { socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveRetryCount, 3); }
        catch (Exception) { }
    }

    public static Uri ValidateBaseUrl(string baseUrl)
    {
        // Null becomes an empty string, and all trailing slashes are trimmed before exactly one is
        // added back. A base whose path is /v1 becomes /v1/, so "api/status" resolves to
        // /v1/api/status rather than /api/status. Null or blank input becomes "/", which is not an
        // absolute URI and is rejected.
        var normalized = (baseUrl ?? string.Empty).Trim().TrimEnd('/') + "/";
        // Only absolute https addresses pass. Plain http, relative or malformed input throws
        // ADRESSE_INVALIDE with status 0, the same status used for failures that never reached a
        // server.
        if (!Uri.TryCreate(normalized, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            throw new CloudApiException(CloudErrors.Text("CloudError.ADRESSE_INVALIDE"), 0, "ADRESSE_INVALIDE");
        return uri;
    }

    /// <summary>
    /// Swaps the device identity and drops the cached token. _tokenExpiresUtc is left as it is, but
    /// EnsureTokenAsync needs a non-null token to skip a refresh, so the next authenticated call
    /// exchanges the new credentials.
    /// </summary>
    public void SetDevice(string deviceId, string deviceSecret)
    {
        _deviceId = deviceId;
        _deviceSecret = deviceSecret;
        _token = null;
    }

    public async Task<CloudStatusInfo> GetStatusAsync(CancellationToken ct = default)
    {
        // Anonymous GET. serverTimeUtc is required: GetProperty throws when it is absent, and
        // GetDateTime throws when it is not a date string. The version fields fall back to empty
        // strings.
        using var doc = await SendJsonAsync(() => new HttpRequestMessage(HttpMethod.Get, "api/status"), false, ct);
        var r = doc.RootElement;
        return new CloudStatusInfo(
            r.GetProperty("serverTimeUtc").GetDateTime().ToUniversalTime(),
            Text(r, "apiVersion") ?? string.Empty,
            Text(r, "contractVersion") ?? string.Empty,
            Text(r, "cloudTermsVersion") ?? string.Empty,
            Text(r, "privacyPolicyVersion") ?? string.Empty);
    }

    public async Task<PairingResult> RedeemAsync(string code, string installationId, string? deviceName,
        string softwareVersion, string termsVersion, string privacyVersion, CancellationToken ct = default)
    {
        // Anonymous call whose anonymous object is serialized with CloudJson.Options; the two
        // accepted-version parameters go on the wire as termsAcceptedVersion and
        // privacyAcceptedVersion. The device credentials in the result are not stored here, so
        // SetDevice must be called with them before authenticated calls can succeed.
        using var doc = await SendJsonAsync(() => JsonRequest(HttpMethod.Post, "api/pairing/redeem", new
        {
            code,
            installationId,
            deviceName,
            softwareVersion,
            termsAcceptedVersion = termsVersion,
            privacyAcceptedVersion = privacyVersion,
        }), false, ct);
        return ReadPairingResult(doc.RootElement);
    }

    // Inscription self-service : demande un code de confirmation envoyé par email. (Projet 33)
    public async Task<CloudSignupChallenge> StartSignupAsync(CloudSignupRequest request, CancellationToken ct = default)
    {
        using var doc = await SendJsonAsync(() => JsonRequest(HttpMethod.Post, "api/signup/start", request), false, ct);
        // The reply is mapped onto CloudSignupChallenge with case-insensitive camelCase matching.
        // The null-forgiving operator covers the null that Deserialize returns for a JSON null
        // body.
        return doc.RootElement.Deserialize<CloudSignupChallenge>(WebJson)!;
    }

    public async Task<PairingResult> ConfirmSignupAsync(string challengeId, string code, string password, CancellationToken ct = default)
    {
        // Anonymous call completing the emailed-code signup, using the challengeId returned by
        // StartSignupAsync. The reply is read as a pairing result, like a redeemed code.
        using var doc = await SendJsonAsync(() => JsonRequest(HttpMethod.Post, "api/signup/confirm", new
        {
            challengeId,
            code,
            password,
        }), false, ct);
        return ReadPairingResult(doc.RootElement);
    }

    // Crée un compte Cloud sans code Odoo et appaire immédiatement le poste.
    public async Task<PairingResult> AutoSignupAsync(CloudAutoSignupRequest request, CancellationToken ct = default)
    {
        // Anonymous. As with the other signup and pairing calls, the returned device credentials
        // are handed back to the caller and not kept by this client.
        using var doc = await SendJsonAsync(() => JsonRequest(HttpMethod.Post, "api/signup/auto", request), false, ct);
        return ReadPairingResult(doc.RootElement);
    }

    // Appaire le poste avec les identifiants Cloud classiques (compte Owner sans code Odoo). 
    public async Task<PairingResult> AutoPairWithCredentialsAsync(string email, string password,
        string installationId, string? deviceName, string softwareVersion,
        string termsVersion, string privacyVersion, CancellationToken ct = default)
    {
        // Same body shape as RedeemAsync, with email and password in place of the pairing code.
        // The call is anonymous, so no device token is needed.
        using var doc = await SendJsonAsync(() => JsonRequest(HttpMethod.Post, "api/auth/auto-pair", new
        {
            email,
            password,
            installationId,
            deviceName,
            softwareVersion,
            termsAcceptedVersion = termsVersion,
            privacyAcceptedVersion = privacyVersion,
        }), false, ct);
        return ReadPairingResult(doc.RootElement);
    }

    // Aligne le mot de passe local sur le Cloud après `negative` au login léger. 
    public async Task<(bool ok, string? error, string? code, bool isTransient)> SyncPasswordChangeWithDetailAsync(
        string email, string currentPassword, string newPassword, CancellationToken ct = default)
    {
        // Unlike the SendJsonAsync callers, this method never throws for server or network
        // failures. It returns a tuple whose isTransient flag tells the caller whether a later
        // retry can help. No bearer token is attached.
        try
        {
            var request = JsonRequest(HttpMethod.Post, "api/auth/change-password", new
            {
                email,
                currentPassword,
                newPassword,
            });
            // ResponseHeadersRead : lire le statut avant de télécharger le corps.
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            // Any 2xx status counts as success, and the response body is not read.
            if (response.IsSuccessStatusCode)
                return (true, null, null, false);

            string? error = null;
            string? code = null;
            // The error body is optional. An empty or non-JSON body leaves error and code null,
            // and the generic message below is returned instead.
            try
            {
                using var doc = await JsonDocument.ParseAsync(
                    await response.Content.ReadAsStreamAsync(ct), default, ct);
                error = Text(doc.RootElement, "error");
                code = Text(doc.RootElement, "code");
            }
            catch { /* corps non exploitable */ }

            // Only 5xx statuses are transient; a 4xx such as a refused current password is final.
            // For example, 503 gives isTransient true and 400 gives false.
            bool transient = (int)response.StatusCode >= 500;
            return (false, error ?? "Le mot de passe n'a pas pu être synchronisé avec le Cloud.", code, transient);
        }
        catch (HttpRequestException)
        {
            // A connection-level failure is reported as transient with the NETWORK_ERROR code.
            return (false, "Serveur Cloud injoignable.", "NETWORK_ERROR", true);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // A cancellation the caller did not request is the HttpClient timeout, so it is
            // reported like an unreachable server. A cancellation the caller did request does not
            // match this filter and reaches the last handler, which returns it as EXCEPTION.
            return (false, "Serveur Cloud injoignable.", "NETWORK_ERROR", true);
        }
        catch (Exception ex) { return (false, ex.Message, "EXCEPTION", true); }
    }

    public async Task<bool> SyncPasswordChangeAsync(string email, string currentPassword, string newPassword,
        CancellationToken ct = default)
    {
        // Keeps only the success flag; the message, code and transient flag are discarded.
        var (ok, _, _, _) = await SyncPasswordChangeWithDetailAsync(email, currentPassword, newPassword, ct);
        return ok;
    }

    // Connexion simple email + mot de passe (sans paire) 
    public async Task<CloudLoginResponse> LoginAsync(string email, string password, CancellationToken ct = default)
    {
        // Returns a CloudLoginResponse in every case instead of throwing. Network failures carry
        // IsNetworkError, so callers can tell an unreachable server from refused credentials. No
        // bearer token is attached.
        try
        {
            var request = JsonRequest(HttpMethod.Post, "api/auth/login", new { email, password });
            // ResponseHeadersRead : lire le statut HTTP sans télécharger le corps.
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            // The body is parsed whatever the status, since both the success payload and the error
            // message come from it. A non-JSON body throws JsonException, which the final handler
            // turns into an EXCEPTION result.
            using var doc = await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync(ct), default, ct);
            var root = doc.RootElement;

            if (response.IsSuccessStatusCode)
            {
                // user and company are both required on success. If either is missing, GetProperty
                // throws and the login is reported as EXCEPTION rather than as a success.
                var userEl    = root.GetProperty("user");
                var companyEl = root.GetProperty("company");

                // Missing user fields fall back to the typed email for both email and name, and to
                // Administrateur for the role. mustChangePassword must be a JSON boolean when
                // present, otherwise GetBoolean throws.
                var user = new CloudUserDto(
                    Email:              Text(userEl, "email") ?? email,
                    Nom:                Text(userEl, "nom")   ?? email,
                    Role:               Text(userEl, "role")  ?? "Administrateur",
                    MustChangePassword: userEl.TryGetProperty("mustChangePassword", out var mcp) && mcp.GetBoolean());

                // Currency defaults to FCFA and the identifiers to empty strings; the optional
                // legal and contact fields stay null.
                var company = new CloudCompanyDto(
                    TenantId:      Text(companyEl, "tenantId")  ?? string.Empty,
                    Name:          Text(companyEl, "name")      ?? string.Empty,
                    Currency:      Text(companyEl, "currency")  ?? "FCFA",
                    LegalForm:     Text(companyEl, "legalForm"),
                    Country:       Text(companyEl, "country"),
                    City:          Text(companyEl, "city"),
                    ManagerName:   Text(companyEl, "managerName"),
                    RccmNumber:    Text(companyEl, "rccmNumber"),
                    TaxIdNumber:   Text(companyEl, "taxIdNumber"),
                    Address:       Text(companyEl, "address"),
                    PhoneNumber:   Text(companyEl, "phoneNumber"),
                    Email:         Text(companyEl, "email"));

                // The token is null when the server omitted it or sent it as anything other than a
                // JSON string.
                return new CloudLoginResponse(true, user, company, Text(root, "token"), null, null);
            }

            // On failure, the server's message or a generic one is returned, plus the stable error
            // code when the body carried one.
            var error    = Text(root, "error") ?? "Erreur de connexion.";
            var code     = Text(root, "code");
            return new CloudLoginResponse(false, null, null, null, error, code);
        }
        catch (HttpRequestException)
        {
            return new CloudLoginResponse(false, null, null, null, "Serveur Cloud injoignable.", "NETWORK_ERROR", IsNetworkError: true);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return new CloudLoginResponse(false, null, null, null, "Serveur Cloud injoignable.", "NETWORK_ERROR", IsNetworkError: true);
        }
        catch (Exception ex)
        {
            // Every other failure becomes a non-network EXCEPTION result carrying the exception
            // message. This includes malformed success bodies, non-JSON error bodies and a caller
            // cancellation.
            return new CloudLoginResponse(false, null, null, null, ex.Message, "EXCEPTION");
        }
    }

    /// <summary>
    /// Shared by every pairing and signup call. deviceId, deviceSecret and deviceCode stay null
    /// when absent, the tenant fields become empty strings, and series marks are read leniently.
    /// </summary>
    private static PairingResult ReadPairingResult(JsonElement root) => new(
        Text(root, "deviceId"),
        Text(root, "deviceSecret"),
        Text(root, "role") ?? string.Empty,
        Text(root, "tenantId") ?? string.Empty,
        Text(root, "tenantName") ?? string.Empty,
        Text(root, "tenantStatus") ?? string.Empty,
        Text(root, "deviceCode"),
        ReadSeriesHighWaterMarks(root));

    // Envoi d'un lot d'évènements. Même lot rejoué = mêmes réponses.
    public async Task<EventsAckDto> PostEventsAsync(IReadOnlyList<EventEnvelopeDto> events, CancellationToken ct = default)
    {
        // Authenticated POST. The body comes from SerializeBatch, so it is exactly the string
        // callers measure against the server's size limit. The factory rebuilds the content if the
        // call is retried after a token refresh.
        using var doc = await SendJsonAsync(() => new HttpRequestMessage(HttpMethod.Post, "api/sync/events")
        {
            Content = new StringContent(SerializeBatch(events), Encoding.UTF8, "application/json"),
        }, true, ct);
        var r = doc.RootElement;
        // A missing or non-array results field yields an empty list. Within each result, deviceSeq
        // is required and read as a 64-bit integer.
        var results = r.TryGetProperty("results", out var rs) && rs.ValueKind == JsonValueKind.Array
            ? rs.EnumerateArray().Select(e => new EventResultDto(
                Text(e, "eventId"), e.GetProperty("deviceSeq").GetInt64(),
                Text(e, "status") ?? string.Empty, Text(e, "code"))).ToList()
            : new List<EventResultDto>();
        // ackedUpTo and highestSeq are required, and the sequence gaps come from Ranges.
        // serverTimeUtc must be a date string when present, or GetDateTime throws; when absent,
        // the local UTC clock is used.
        return new EventsAckDto(r.GetProperty("ackedUpTo").GetInt64(), r.GetProperty("highestSeq").GetInt64(),
            Ranges(r), results, r.TryGetProperty("serverTimeUtc", out var ts) ? ts.GetDateTime().ToUniversalTime() : DateTime.UtcNow);
    }

    // Sérialisation d'un lot exactement comme sur le fil (champs camelCase) — utilisée pour
    // mesurer la taille réelle d'un lot avant envoi (plafond de 1 Mio du serveur).
    public static string SerializeBatch(IReadOnlyList<EventEnvelopeDto> events) =>
        JsonSerializer.Serialize(new { events }, CloudJson.Options);

    public async Task<EventsStateDto> GetEventsStateAsync(CancellationToken ct = default)
    {
        // Authenticated GET of the server's view of this device's sequence. ackedUpTo and
        // highestSeq are required; deviceId falls back to an empty string, and the device code and
        // series marks are optional.
        using var doc = await SendJsonAsync(() => new HttpRequestMessage(HttpMethod.Get, "api/sync/events/state"), true, ct);
        var r = doc.RootElement;
        return new EventsStateDto(Text(r, "deviceId") ?? string.Empty, r.GetProperty("ackedUpTo").GetInt64(),
            r.GetProperty("highestSeq").GetInt64(), Ranges(r), Text(r, "deviceCode"),
            ReadSeriesHighWaterMarks(r));
    }

    // Avec IA Reprise après "poste à jour" : interroge la dernière borne par série.
    public async Task<List<DocumentSeriesHighWaterMark>> GetSeriesHighWaterMarksAsync(CancellationToken ct = default)
    {
        // Parsed with the same reader as the pairing and state replies, so an empty body yields an
        // empty list.
        using var doc = await SendJsonAsync(() => new HttpRequestMessage(HttpMethod.Get, "api/sync/events/series"), true, ct);
        return ReadSeriesHighWaterMarks(doc.RootElement);
    }

    /// <summary>
    /// Lenient reader used by the pairing, state and series replies. A missing or non-array field
    /// gives an empty list, and entries that are not objects or lack seriesKey or docType are
    /// skipped.
    /// </summary>
    private static List<DocumentSeriesHighWaterMark> ReadSeriesHighWaterMarks(JsonElement root)
    {
        var result = new List<DocumentSeriesHighWaterMark>();
        if (!root.TryGetProperty("seriesHighWaterMarks", out var marks) || marks.ValueKind != JsonValueKind.Array)
            return result;
        foreach (var m in marks.EnumerateArray())
        {
            if (m.ValueKind != JsonValueKind.Object) continue;
            var seriesKey = Text(m, "seriesKey");
            var docType = Text(m, "docType");
            if (string.IsNullOrWhiteSpace(seriesKey) || string.IsNullOrWhiteSpace(docType)) continue;
            // A missing or non-numeric year falls back to the current UTC year, and a missing
            // lastSequence to 0. A numeric year that is not a 32-bit integer makes GetInt32 throw.
            var year = m.TryGetProperty("year", out var y) && y.ValueKind == JsonValueKind.Number
                ? y.GetInt32() : DateTime.UtcNow.Year;
            var lastSeq = m.TryGetProperty("lastSequence", out var seq) && seq.ValueKind == JsonValueKind.Number
                ? seq.GetInt64() : 0L;
            // deviceCode and lastNumber stay null when absent or not strings.
            result.Add(new DocumentSeriesHighWaterMark(seriesKey, docType,
                Text(m, "deviceCode"), year, lastSeq, Text(m, "lastNumber")));
        }
        return result;
    }

    // Échantillon informatif des derniers évènements d'un lot déjà reçu (avec IA D). Best-effort.
    public Task<RecentEventsPage> GetRecentEventsAsync(string backupId, long afterId, CancellationToken ct = default)
        => GetRecentEventsCoreAsync(backupId, afterId, ct);

    private async Task<RecentEventsPage> GetRecentEventsCoreAsync(string backupId, long afterId, CancellationToken ct = default)
    {
        // backupId is URL-escaped into the query. afterId is the paging cursor, normally the
        // previous page's nextAfterId.
        using var doc = await SendJsonAsync(() => new HttpRequestMessage(HttpMethod.Get,
            $"api/sync/events/recent?afterBackup={Uri.EscapeDataString(backupId)}&afterId={afterId}"), true, ct);
        var r = doc.RootElement;
        var events = new List<RecentEventDto>();
        // "events" is required and must be an array. id, deviceSeq and occurredAt are required in
        // each event, and a missing one throws.
        foreach (var e in r.GetProperty("events").EnumerateArray())
        {
            // A missing summary leaves a default JsonElement whose kind is Undefined. Text then
            // returns null and the object check on montant fails, so numero, montant and tiers are
            // all null.
            var summary = e.TryGetProperty("summary", out var s) ? s : default;
            events.Add(new RecentEventDto(
                e.GetProperty("id").GetInt64(),
                Text(e, "deviceId") ?? string.Empty,
                e.GetProperty("deviceSeq").GetInt64(),
                Text(e, "type") ?? string.Empty,
                e.GetProperty("occurredAt").GetDateTime().ToUniversalTime(),
                Text(summary, "numero"),
                summary.ValueKind == JsonValueKind.Object && summary.TryGetProperty("montant", out var m) && m.ValueKind == JsonValueKind.Number
                    ? m.GetDecimal() : null,
                Text(summary, "tiers")));
        }
        // A null nextAfterId means there is no further page. truncated is true only for a literal
        // JSON true.
        long? next = r.TryGetProperty("nextAfterId", out var nid) && nid.ValueKind == JsonValueKind.Number
            ? nid.GetInt64() : null;
        return new RecentEventsPage(events, r.TryGetProperty("truncated", out var tr) && tr.ValueKind == JsonValueKind.True, next);
    }

    // Pull Cloud complémentaire (avec IA B) : récupère les évènements
    // créés depuis un autre poste après une borne temporelle.
    public async Task<CloudSyncPullResult> PullSyncAsync(
        long? sinceTimestampUtc = null,
        int limit = 200,
        int offset = 0,
        CancellationToken ct = default)
    {
        // limit is clamped to 1–500 and offset raised to at least 0. For example, limit 1000 and
        // offset -5 become limit=500&offset=0.
        var query =
            $"api/sync/pull?limit={Math.Clamp(limit, 1, 500)}&offset={Math.Max(0, offset)}";
        // A null, zero or negative timestamp leaves the sinceTimestampUtc parameter out of the
        // query entirely.
        if (sinceTimestampUtc is > 0)
            query += $"&sinceTimestampUtc={sinceTimestampUtc.Value}";

        // Authenticated GET. Each section of the reply is optional: one that is missing or of the
        // wrong JSON kind yields an empty list or null instead of failing the whole pull.
        using var doc = await SendJsonAsync(
            () => new HttpRequestMessage(HttpMethod.Get, query), true, ct);

        var r = doc.RootElement;

        CloudCommissioningDto? commissioning = null;
        // When commissioning is present, its status defaults to NonDemarree. Its dates stay null
        // when missing or not valid date strings.
        if (r.TryGetProperty("commissioning", out var commissioningProp) &&
            commissioningProp.ValueKind == JsonValueKind.Object)
        {
            commissioning = new CloudCommissioningDto(
                Text(commissioningProp, "status") ?? "NonDemarree",
                DateUtc(commissioningProp, "goLiveDateUtc"),
                DateUtc(commissioningProp, "validatedAtUtc"));
        }

        var updatedMembers = new List<CloudPulledMemberDto>();
        if (r.TryGetProperty("members", out var members) && members.ValueKind == JsonValueKind.Array)
        {
            foreach (var member in members.EnumerateArray())
            {
                // L'email est un enregistrement candidat indispensable.
                var email = Text(member, "email");
                if (string.IsNullOrWhiteSpace(email))
                    continue;

                // Role defaults to Vendeur and status to actif; the invitation, activation and
                // last-login dates are optional.
                updatedMembers.Add(new CloudPulledMemberDto(
                    Id: Text(member, "id") ?? string.Empty,
                    Email: email,
                    Name: Text(member, "name"),
                    Role: Text(member, "role") ?? "Vendeur",
                    CloudRole: Text(member, "cloudRole"),
                    Status: Text(member, "status") ?? "actif",
                    InvitedAtUtc: DateUtc(member, "invitedAtUtc"),
                    ActivatedAtUtc: DateUtc(member, "activatedAtUtc"),
                    LastLoginAtUtc: DateUtc(member, "lastLoginAtUtc")));
            }
        }

        var updatedProducts = new List<CloudPulledProductDto>();
        if (r.TryGetProperty("updatedProducts", out var products) &&
            products.ValueKind == JsonValueKind.Array)
        {
            foreach (var product in products.EnumerateArray())
            {
                var name = Text(product, "name");

                // Products without a name are dropped. Id and barcode default to empty strings.
                if (string.IsNullOrWhiteSpace(name))
                    continue;

                // Defaults for absent or mistyped fields are 18 % VAT, minimum stock 5, 12 months
                // of warranty, and sellable, purchasable and active. UpdatedAtUtc falls back to
                // the local clock at parse time.
                updatedProducts.Add(new CloudPulledProductDto(
                    Id: Text(product, "id") ?? string.Empty,
                    Reference: Text(product, "reference"),
                    Barcode: Text(product, "barcode") ?? string.Empty,
                    Name: name,
                    Brand: Text(product, "brand"),
                    Category: Text(product, "category") ?? "Général",
                    Unit: Text(product, "unit") ?? "Unité",
                    ItemType: Text(product, "itemType") ?? "Stocke",
                    Location: Text(product, "location"),
                    Description: Text(product, "description"),
                    TvaRate: Dec(product, "tvaRate", 18m),
                    SalePrice: Dec(product, "salePrice", 0m),
                    PurchasePrice: Dec(product, "purchasePrice", 0m),
                    MinSalePrice: Dec(product, "minSalePrice", 0m),
                    StockQuantity: Dec(product, "stockQuantity", 0m),
                    MinStock: Dec(product, "minStock", 5m),
                    CanBeSold: Bool(product, "canBeSold", true),
                    CanBePurchased: Bool(product, "canBePurchased", true),
                    TracksSerialNumbers: Bool(product, "tracksSerialNumbers", false),
                    TracksLots: Bool(product, "tracksLots", false),
                    QuantityDecimals: Int(product, "quantityDecimals", 0),
                    WarrantyMonths: Int(product, "warrantyMonths", 12),
                    IsActive: Bool(product, "isActive", true),
                    UpdatedAtUtc: DateUtc(product, "updatedAtUtc") ?? DateTime.UtcNow));
            }
        }

        // Ajout des tiers distants (avec IA B)
        var updatedCustomers = new List<CloudPulledCustomerDto>();
        if (r.TryGetProperty("updatedCustomers", out var customers) &&
            customers.ValueKind == JsonValueKind.Array)
        {
            foreach (var customer in customers.EnumerateArray())
            {
                var fullName = Text(customer, "fullName");
                // Customers need a full name. PaymentDays stays null unless it is a JSON number
                // that fits in 32 bits; CreditLimit defaults to 0 and IsActive to true.
                if (string.IsNullOrWhiteSpace(fullName)) continue;
                updatedCustomers.Add(new CloudPulledCustomerDto(
                    Id: Text(customer, "id") ?? string.Empty,
                    FullName: fullName,
                    PhoneNumber: Text(customer, "phoneNumber"),
                    Email: Text(customer, "email"),
                    Address: Text(customer, "address"),
                    CreditLimit: Dec(customer, "creditLimit", 0m),
                    Notes: Text(customer, "notes"),
                    IsActive: Bool(customer, "isActive", true),
                    UpdatedAtUtc: DateUtc(customer, "updatedAtUtc") ?? DateTime.UtcNow,
                    CustomerType: Text(customer, "customerType"),
                    Ncc: Text(customer, "ncc"),
                    Rccm: Text(customer, "rccm"),
                    RegimeImposition: Text(customer, "regimeImposition"),
                    ExternalUid: Text(customer, "externalUid"),
                    PaymentDays: customer.TryGetProperty("paymentDays", out var pd) && pd.ValueKind == JsonValueKind.Number ? pd.GetInt32() : null));
            }
        }

        var updatedSuppliers = new List<CloudPulledSupplierDto>();
        if (r.TryGetProperty("updatedSuppliers", out var suppliers) &&
            suppliers.ValueKind == JsonValueKind.Array)
        {
            foreach (var supplier in suppliers.EnumerateArray())
            {
                var name = Text(supplier, "name");
                // Suppliers need a name. DeliveryDays stays null unless the field is a JSON
                // number, and IsActive defaults to true.
                if (string.IsNullOrWhiteSpace(name)) continue;
                updatedSuppliers.Add(new CloudPulledSupplierDto(
                    Id: Text(supplier, "id") ?? string.Empty,
                    Name: name,
                    ContactPerson: Text(supplier, "contactPerson"),
                    PhoneNumber: Text(supplier, "phoneNumber"),
                    Email: Text(supplier, "email"),
                    Address: Text(supplier, "address"),
                    TaxNumber: Text(supplier, "taxNumber"),
                    Notes: Text(supplier, "notes"),
                    IsActive: Bool(supplier, "isActive", true),
                    UpdatedAtUtc: DateUtc(supplier, "updatedAtUtc") ?? DateTime.UtcNow,
                    ExternalUid: Text(supplier, "externalUid"),
                    Rccm: Text(supplier, "rccm"),
                    PaymentTerms: Text(supplier, "paymentTerms"),
                    DeliveryDays: supplier.TryGetProperty("deliveryDays", out var dd) && dd.ValueKind == JsonValueKind.Number ? dd.GetInt32() : null,
                    City: Text(supplier, "city"),
                    Country: Text(supplier, "country"),
                    BusinessDomain: Text(supplier, "businessDomain"),
                    Website: Text(supplier, "website"),
                    Status: Text(supplier, "status")));
            }
        }

        CloudPulledCompanyDto? updatedCompany = null;
        if (r.TryGetProperty("company", out var companyProp) && companyProp.ValueKind == JsonValueKind.Object)
        {
            var name = Text(companyProp, "name");
            // The company block is kept only when it has a non-blank name. Otherwise Company stays
            // null even if its other fields are filled.
            if (!string.IsNullOrWhiteSpace(name))
                updatedCompany = new CloudPulledCompanyDto(
                    Name: name,
                    LegalForm: Text(companyProp, "legalForm"),
                    Currency: Text(companyProp, "currency"),
                    Address: Text(companyProp, "address"),
                    City: Text(companyProp, "city"),
                    PhoneNumber: Text(companyProp, "phoneNumber"),
                    Email: Text(companyProp, "email"),
                    RccmNumber: Text(companyProp, "rccmNumber"),
                    TaxIdNumber: Text(companyProp, "taxIdNumber"));
        }

        var updatedSales = new List<CloudPulledSaleDto>();
        if (r.TryGetProperty("updatedSales", out var sales) && sales.ValueKind == JsonValueKind.Array)
        {
            foreach (var sale in sales.EnumerateArray())
            {
                var saleNumber = Text(sale, "saleNumber");
                // Sales need a sale number. Their items are filtered in turn, and only items with
                // a product name are kept.
                if (string.IsNullOrWhiteSpace(saleNumber)) continue;

                var items = new List<CloudPulledSaleItemDto>();
                if (sale.TryGetProperty("items", out var itemsProp) && itemsProp.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in itemsProp.EnumerateArray())
                    {
                        var productName = Text(item, "productName");
                        if (string.IsNullOrWhiteSpace(productName)) continue;
                        // Item defaults are quantity 1, 18 % VAT and 0 for every amount. The
                        // amounts are taken as sent and not recomputed from quantity and price.
                        items.Add(new CloudPulledSaleItemDto(
                            ProductId: Text(item, "productId"),
                            ProductReference: Text(item, "productReference"),
                            ProductName: productName,
                            Barcode: Text(item, "barcode") ?? string.Empty,
                            Quantity: Dec(item, "quantity", 1m),
                            UnitPrice: Dec(item, "unitPrice", 0m),
                            CostPrice: Dec(item, "costPrice", 0m),
                            TvaRate: Dec(item, "tvaRate", 18m),
                            Discount: Dec(item, "discount", 0m),
                            NetHt: Dec(item, "netHt", 0m),
                            NetTva: Dec(item, "netTva", 0m),
                            Total: Dec(item, "total", 0m)));
                    }
                }

                // Status defaults to Payée and payment method to Espèces. UpdatedAtUtc falls back
                // first to syncedAtUtc, then to the local clock.
                updatedSales.Add(new CloudPulledSaleDto(
                    Id: Text(sale, "id") ?? string.Empty,
                    SaleUid: Text(sale, "saleUid"),
                    SaleNumber: saleNumber,
                    SaleDateUtc: DateUtc(sale, "saleDateUtc") ?? DateTime.UtcNow,
                    Subtotal: Dec(sale, "subtotal", 0m),
                    DiscountAmount: Dec(sale, "discountAmount", 0m),
                    TaxAmount: Dec(sale, "taxAmount", 0m),
                    TotalAmount: Dec(sale, "totalAmount", 0m),
                    PaidAmount: Dec(sale, "paidAmount", 0m),
                    Status: Text(sale, "status") ?? "Payée",
                    PaymentMethod: Text(sale, "paymentMethod") ?? "Espèces",
                    CashierName: Text(sale, "cashierName") ?? string.Empty,
                    CustomerName: Text(sale, "customerName"),
                    CustomerPhone: Text(sale, "customerPhone"),
                    PaymentConditions: Text(sale, "paymentConditions"),
                    DueDateUtc: DateUtc(sale, "dueDateUtc"),
                    DeliveryConditions: Text(sale, "deliveryConditions"),
                    ExternalRef: Text(sale, "externalRef"),
                    DeliveryNoteRef: Text(sale, "deliveryNoteRef"),
                    OriginDeviceCode: Text(sale, "originDeviceCode"),
                    OriginDeviceName: Text(sale, "originDeviceName"),
                    CreatedByUserName: Text(sale, "createdByUserName"),
                    CreatedAtUtc: DateUtc(sale, "createdAtUtc"),
                    Notes: Text(sale, "notes"),
                    UpdatedAtUtc: DateUtc(sale, "updatedAtUtc") ?? DateUtc(sale, "syncedAtUtc") ?? DateTime.UtcNow,
                    Items: items,
                    CashSessionNumber: Text(sale, "cashSessionNumber")));
            }
        }

        var updatedSalesDocuments = new List<CloudPulledSalesDocumentDto>();
        if (r.TryGetProperty("updatedSalesDocuments", out var docs) && docs.ValueKind == JsonValueKind.Array)
        {
            foreach (var document in docs.EnumerateArray())
            {
                var numero = Text(document, "numero");
                var typeDocument = Text(document, "typeDocument");
                // Documents need both numero and typeDocument. Their lines are filtered in turn,
                // and only lines with a description are kept.
                if (string.IsNullOrWhiteSpace(numero) || string.IsNullOrWhiteSpace(typeDocument)) continue;
                var lines = new List<CloudPulledSalesDocumentLineDto>();
                if (document.TryGetProperty("lines", out var linesProp) && linesProp.ValueKind == JsonValueKind.Array)
                {
                    foreach (var line in linesProp.EnumerateArray())
                    {
                        var description = Text(line, "description");
                        if (string.IsNullOrWhiteSpace(description)) continue;
                        // Line defaults follow the sale items: quantity 1, 18 % VAT, discounts and
                        // totals 0, and display order 0.
                        lines.Add(new CloudPulledSalesDocumentLineDto(
                            ProductReference: Text(line, "productReference"),
                            ProductBarcode: Text(line, "productBarcode"),
                            Description: description,
                            Details: Text(line, "details"),
                            Quantity: Dec(line, "quantity", 1m),
                            UnitPrice: Dec(line, "unitPrice", 0m),
                            DiscountValue: Dec(line, "discountValue", 0m),
                            DiscountPercent: Dec(line, "discountPercent", 0m),
                            TvaRate: Dec(line, "tvaRate", 18m),
                            TotalHt: Dec(line, "totalHt", 0m),
                            TotalTva: Dec(line, "totalTva", 0m),
                            TotalTtc: Dec(line, "totalTtc", 0m),
                            DisplayOrder: Int(line, "displayOrder", 0)));
                    }
                }
                // When documentUid is absent, a fresh GUID is generated on each parse, so the same
                // document pulled twice gets two different uids. EstBrouillon defaults to false
                // while Statut defaults to Brouillon. The emission, creation and update dates fall
                // back to the local clock.
                updatedSalesDocuments.Add(new CloudPulledSalesDocumentDto(
                    Id: Text(document, "id") ?? string.Empty,
                    DocumentUid: Text(document, "documentUid") ?? Guid.NewGuid().ToString("D"),
                    Numero: numero,
                    TypeDocument: typeDocument,
                    EstBrouillon: Bool(document, "estBrouillon", false),
                    Statut: Text(document, "statut") ?? "Brouillon",
                    DateEmissionUtc: DateUtc(document, "dateEmissionUtc") ?? DateTime.UtcNow,
                    DateEcheanceUtc: DateUtc(document, "dateEcheanceUtc"),
                    CustomerName: Text(document, "customerName"),
                    CustomerPhone: Text(document, "customerPhone"),
                    ReferenceExterne: Text(document, "referenceExterne"),
                    CommercialName: Text(document, "commercialName"),
                    ModeReglement: Text(document, "modeReglement"),
                    ConditionsPaiement: Text(document, "conditionsPaiement"),
                    ConditionsLivraison: Text(document, "conditionsLivraison"),
                    ReferenceBonLivraison: Text(document, "referenceBonLivraison"),
                    MontantBrutHt: Dec(document, "montantBrutHt", 0m),
                    NetCommercialHt: Dec(document, "netCommercialHt", 0m),
                    TauxEscompte: Dec(document, "tauxEscompte", 0m),
                    EscompteHt: Dec(document, "escompteHt", 0m),
                    NetFinancierHt: Dec(document, "netFinancierHt", 0m),
                    FraisTransportHt: Dec(document, "fraisTransportHt", 0m),
                    TauxTvaTransport: Dec(document, "tauxTvaTransport", 18m),
                    FraisTransportTva: Dec(document, "fraisTransportTva", 0m),
                    FraisTransportTtc: Dec(document, "fraisTransportTtc", 0m),
                    EmballagesHt: Dec(document, "emballagesHt", 0m),
                    EmballagesConsignes: Bool(document, "emballagesConsignes", false),
                    TauxTvaEmballages: Dec(document, "tauxTvaEmballages", 0m),
                    EmballagesTva: Dec(document, "emballagesTva", 0m),
                    AutresTaxes: Dec(document, "autresTaxes", 0m),
                    AcompteVerse: Dec(document, "acompteVerse", 0m),
                    MentionExonerationTva: Text(document, "mentionExonerationTva"),
                    TotalHt: Dec(document, "totalHt", 0m),
                    TotalRemise: Dec(document, "totalRemise", 0m),
                    TotalTva: Dec(document, "totalTva", 0m),
                    TotalTtc: Dec(document, "totalTtc", 0m),
                    SourceDocumentNumero: Text(document, "sourceDocumentNumero"),
                    NotesClient: Text(document, "notesClient"),
                    NotesInternes: Text(document, "notesInternes"),
                    OriginDeviceCode: Text(document, "originDeviceCode"),
                    OriginDeviceName: Text(document, "originDeviceName"),
                    CreatedByUserName: Text(document, "createdByUserName"),
                    CreatedAtUtc: DateUtc(document, "createdAtUtc") ?? DateTime.UtcNow,
                    IsDeleted: Bool(document, "isDeleted", false),
                    UpdatedAtUtc: DateUtc(document, "updatedAtUtc") ?? DateTime.UtcNow,
                    Lines: lines));
            }
        }

        var updatedModuleRecords = new List<CloudPulledModuleRecordDto>();
        if (r.TryGetProperty("updatedModuleRecords", out var modules) && modules.ValueKind == JsonValueKind.Array)
        {
            foreach (var module in modules.EnumerateArray())
            {
                var moduleType = Text(module, "moduleType");
                var recordKey = Text(module, "recordKey");
                // Module records need both moduleType and recordKey. The payload stays an opaque
                // JSON string defaulting to "{}", and its hash defaults to an empty string.
                if (string.IsNullOrWhiteSpace(moduleType) || string.IsNullOrWhiteSpace(recordKey)) continue;
                updatedModuleRecords.Add(new CloudPulledModuleRecordDto(
                    Id: Text(module, "id") ?? string.Empty,
                    ModuleType: moduleType,
                    RecordKey: recordKey,
                    PayloadJson: Text(module, "payloadJson") ?? "{}",
                    PayloadHash: Text(module, "payloadHash") ?? string.Empty,
                    IsDeleted: Bool(module, "isDeleted", false),
                    UpdatedAtUtc: DateUtc(module, "updatedAtUtc") ?? DateTime.UtcNow));
            }
        }

        var serverTimeUtc = DateUtc(r, "serverTimeUtc") ?? DateTime.UtcNow;

        // Without a numeric serverTimestampUtc, the value is derived from serverTimeUtc in Unix
        // seconds. Both sources are UTC-kind, so the conversion adds no offset; for example,
        // 1970-01-01T00:01:00Z gives 60.
        var serverTimestampUtc =
            r.TryGetProperty("serverTimestampUtc", out var ts) &&
            ts.ValueKind == JsonValueKind.Number
                ? ts.GetInt64()
                : new DateTimeOffset(serverTimeUtc).ToUnixTimeSeconds();

        // When the server omits them, SinceTimestampUtc and NextOffset default to 0 and HasMore to
        // false. Limit defaults to the limit argument as passed, before clamping.
        return new CloudSyncPullResult(
            TenantId: Text(r, "tenantId") ?? string.Empty,
            TenantName: Text(r, "tenantName") ?? string.Empty,
            DeviceId: Text(r, "deviceId"),
            DeviceCode: Text(r, "deviceCode"),
            DeviceRole: Text(r, "deviceRole"),
            SinceTimestampUtc:
                r.TryGetProperty("sinceTimestampUtc", out var since) &&
                since.ValueKind == JsonValueKind.Number
                    ? since.GetInt64()
                    : 0,
            Offset: Int(r, "offset", 0),
            Limit: Int(r, "limit", limit),
            HasMore: Bool(r, "hasMore", false),
            NextOffset: Int(r, "nextOffset", 0),
            ServerTimeUtc: serverTimeUtc,
            ServerTimestampUtc: serverTimestampUtc,
            Commissioning: commissioning,
            Members: updatedMembers,
            UpdatedProducts: updatedProducts,
            UpdatedCustomers: updatedCustomers,
            UpdatedSuppliers: updatedSuppliers,
            Company: updatedCompany,
            UpdatedSales: updatedSales,
            UpdatedSalesDocuments: updatedSalesDocuments,
            UpdatedModuleRecords: updatedModuleRecords,
            LastStockPushId: Text(r, "lastStockPushId"));
    }

    /// Étape C → push Cloud des catalogues matière (produits, clients, fournisseurs) (B-1).
    public async Task<CloudCatalogPushResponse> PushCatalogAsync(CloudCatalogPushRequest request, CancellationToken ct = default)
    {
        // Authenticated POST of the request object, serialized with CloudJson.Options.
        using var doc = await SendJsonAsync(
            () => JsonRequest(HttpMethod.Post, "api/sync/catalog", request), true, ct);
        var r = doc.RootElement;
        var serverTime = DateUtc(r, "serverTimeUtc") ?? DateTime.UtcNow;
        // Avec IA D0 : garde-le s'il est fourni, sinon dérive du temps serveur du même push.
        long serverTs = r.TryGetProperty("serverTimestampUtc", out var ts) && ts.ValueKind == JsonValueKind.Number
            ? ts.GetInt64() : new DateTimeOffset(serverTime).ToUnixTimeSeconds();
        // Every upsert count defaults to 0 when absent, and the commissioning status to
        // NonDemarree.
        return new CloudCatalogPushResponse(
            Int(r, "productsUpserted", 0), Int(r, "customersUpserted", 0), Int(r, "suppliersUpserted", 0),
            Text(r, "commissioningStatus") ?? "NonDemarree",
            serverTime,
            serverTs,
            Int(r, "salesUpserted", 0),
            Int(r, "salesDocumentsUpserted", 0),
            Int(r, "moduleRecordsUpserted", 0));
    }

    /// <summary>Client construit sur une adresse validée.</summary>
    public bool IsConfigured => BaseUri is not null;

    /// <summary>Identité de poste connue : les appels authentifiés peuvent obtenir un jeton.</summary>
    public bool IsAuthenticated => !string.IsNullOrWhiteSpace(_deviceId) && !string.IsNullOrWhiteSpace(_deviceSecret);

    // Tirages ciblés du catalogue : même point d'entrée que le pull complémentaire, borné par date.
    public async Task<List<CloudPulledProductDto>> PullProductsAsync(DateTime sinceUtc, int limit, CancellationToken ct = default)
        => (await PullSyncAsync(SinceTimestamp(sinceUtc), limit, 0, ct)).UpdatedProducts;

    /// <summary>
    /// Fetches a single pull page at offset 0 and keeps only one of its lists, discarding the rest.
    /// A sinceUtc at or before the Unix epoch removes the time bound.
    /// </summary>
    public async Task<List<CloudPulledCustomerDto>> PullCustomersAsync(DateTime sinceUtc, int limit, CancellationToken ct = default)
        => (await PullSyncAsync(SinceTimestamp(sinceUtc), limit, 0, ct)).UpdatedCustomers;

    /// <summary>
    /// Same single-page pull, keeping only the suppliers.
    /// </summary>
    public async Task<List<CloudPulledSupplierDto>> PullSuppliersAsync(DateTime sinceUtc, int limit, CancellationToken ct = default)
        => (await PullSyncAsync(SinceTimestamp(sinceUtc), limit, 0, ct)).UpdatedSuppliers;

    // Index complet des produits du cloud, page par page (au plus maxPages). Un échec en cours de
    // lecture rend un index partiel marqué CacheFailed.
    public async Task<CloudRemoteProductIndex> PullAllProductsIndexedByPageAsync(int pageSize, int maxPages, CancellationToken ct = default)
    {
        // One list per page, in the order received, kept alongside the merged index.
        var pages = new List<List<CloudPulledProductDto>>();
        // Keys compare case-insensitively. A later product with the same key replaces an earlier
        // one, so index.Count can be lower than the number of products read.
        var index = new Dictionary<string, CloudPulledProductDto>(StringComparer.OrdinalIgnoreCase);
        var offset = 0;
        try
        {
            // A maxPages of 0 or less sends no request and returns an empty index that is not
            // marked as failed.
            while (pages.Count < maxPages)
            {
                // A null timestamp sends no time bound; only the product list is used from each
                // pull.
                var page = await PullSyncAsync(null, pageSize, offset, ct);
                pages.Add(page.UpdatedProducts);
                // Products without an id are keyed by their name instead.
                foreach (var p in page.UpdatedProducts)
                    index[string.IsNullOrWhiteSpace(p.Id) ? p.Name : p.Id] = p;
                // Stops when the server reports no more data or when nextOffset does not move
                // forward, so a server repeating an offset cannot loop until maxPages. For
                // example, with pageSize 200 the offsets go 0, 200, 400, and a reply of nextOffset
                // 400 at offset 400 ends the loop.
                if (!page.HasMore || page.NextOffset <= offset) break;
                offset = page.NextOffset;
            }
        }
        catch (CloudApiException)
        {
            // Only CloudApiException (server, network or token errors) yields the partial index
            // marked CacheFailed, and the pages already read are kept. Other exceptions, including
            // caller cancellation and malformed replies, propagate.
            return new CloudRemoteProductIndex(index, pages, index.Count, true);
        }
        return new CloudRemoteProductIndex(index, pages, index.Count, false);
    }

    /// <summary>
    /// The value is treated as UTC whatever its Kind, since SpecifyKind relabels without
    /// converting. For example, 1970-01-02 00:00 gives 86400, while the epoch itself or anything
    /// earlier, including DateTime.MinValue, gives null.
    /// </summary>
    private static long? SinceTimestamp(DateTime sinceUtc)
        => sinceUtc <= DateTime.UnixEpoch ? null : new DateTimeOffset(DateTime.SpecifyKind(sinceUtc, DateTimeKind.Utc)).ToUnixTimeSeconds();

    // Attente entre deux reprises d'un transfert : 2, 4, 8… secondes, plafonnée à 30 s.
    private static TimeSpan TransferBackoff(int attempt)
        => TimeSpan.FromSeconds(Math.Min(30, Math.Pow(2, Math.Clamp(attempt, 1, 10))));

    /// <summary>
    /// The readers below share one rule: the element must be an object and the property of the
    /// expected JSON kind, otherwise the fallback or null is returned instead of throwing. Dates
    /// are converted to UTC.
    /// </summary>
    private static DateTime? DateUtc(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value)
           && value.ValueKind == JsonValueKind.String && value.TryGetDateTime(out var date)
            ? date.ToUniversalTime() : null;

    /// <summary>
    /// A string such as "12.5" or a number outside the decimal range also returns the fallback.
    /// </summary>
    private static decimal Dec(JsonElement element, string name, decimal fallback)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value)
           && value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var number)
            ? number : fallback;

    /// <summary>
    /// Fractional or out-of-range numbers return the fallback; for example, 2.5 or 3000000000 both
    /// give it.
    /// </summary>
    private static int Int(JsonElement element, string name, int fallback)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value)
           && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number)
            ? number : fallback;

    /// <summary>
    /// Only literal JSON true and false count. A string "true", a number or null returns the
    /// fallback.
    /// </summary>
    private static bool Bool(JsonElement element, string name, bool fallback)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value)
            ? value.ValueKind == JsonValueKind.True ? true
              : value.ValueKind == JsonValueKind.False ? false
              : fallback
            : fallback;

    // Instantané écrasé par génération ET jeton. Un conflit de version est
    // une perte réseau sans gravité (l'instantané sera recalculé au prochain envoi).
    public async Task<bool> PutSnapshotAsync(string kind, string body, CancellationToken ct = default)
    {
        // Authenticated PUT with the body sent as given and the kind escaped into the path. It
        // returns false only for VERSION_PERIMEE; every other error propagates.
        try
        {
            using var doc = await SendJsonAsync(() => new HttpRequestMessage(
                HttpMethod.Put, "api/sync/snapshots/" + Uri.EscapeDataString(kind))
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json"),
            }, true, ct);
            // The reply content is unused; reaching this line means a 2xx status.
            return true;
        }
        catch (CloudApiException ex) when (ex.Code == "VERSION_PERIMEE")
        {
            return false;
        }
    }

    // Informations du tenant (nom + devise) — utilisé à l'appairage pour le nom de l'entreprise.
    public async Task<CloudCompanyDto> GetTenantInfoAsync(CancellationToken ct = default)
    {
        // Authenticated GET. Id and name default to empty strings, and the remaining fields stay
        // null when absent.
        using var doc = await SendJsonAsync(() => new HttpRequestMessage(HttpMethod.Get, "api/tenant/info"), true, ct);
        var r = doc.RootElement;
        return new CloudCompanyDto(
            Text(r, "id") ?? string.Empty,
            Text(r, "name") ?? string.Empty,
            Currency: Text(r, "currency"),
            LegalForm: Text(r, "legalForm"),
            Country: Text(r, "country"),
            City: Text(r, "city"),
            ManagerName: Text(r, "managerName"),
            RccmNumber: Text(r, "rccmNumber"),
            TaxIdNumber: Text(r, "taxIdNumber"),
            Address: Text(r, "address"),
            PhoneNumber: Text(r, "phoneNumber"),
            Email: Text(r, "email"));
    }

    // Configuration source Cloud — JSON brut d'InstallationConfig ({ config }),
    // ou null si aucun instantané n'existe encore pour ce tenant (404). Autre erreur → exception.
    public async Task<string?> GetConfigurationRawAsync(CancellationToken ct = default)
    {
        try
        {
            // An empty success body comes back as "{}", not as null.
            using var doc = await SendJsonAsync(() => new HttpRequestMessage(HttpMethod.Get, "api/config"), true, ct);
            // Returns the whole reply root as raw JSON text, without mapping it to a type.
            return doc.RootElement.GetRawText();
        }
        catch (CloudApiException ex) when (ex.Status == 404 || ex.Code == "INSTANTANE_INTROUVABLE")
        {
            // Either a 404 status or the INSTANTANE_INTROUVABLE code counts as no configuration
            // yet.
            return null;
        }
    }

    // Appel typé (réponses JSON en camelCase, comme le serveur).
    private async Task<T?> SendAsAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        // Always authenticated. A null body sends the request without any content.
        using var doc = await SendJsonAsync(
            () => body is null ? new HttpRequestMessage(method, path) : JsonRequest(method, path, body),
            true, ct);
        // A JSON null reply gives default(T), hence the nullable return type.
        return doc.RootElement.Deserialize<T>(WebJson);
    }

    // — Personnel (B-2 · admin web) ——————————————————————————
    public Task<List<CloudMemberDto>?> ListMembersAsync(CancellationToken ct = default) =>
        SendAsAsync<List<CloudMemberDto>>(HttpMethod.Get, "api/members", null, ct);

    /// <summary>
    /// The invitation fields go in the JSON body, and the reply is read as a CloudMemberDto.
    /// </summary>
    public Task<CloudMemberDto?> InviteMemberAsync(string email, string name, string role, string? language = null,
        CancellationToken ct = default) =>
        SendAsAsync<CloudMemberDto>(HttpMethod.Post, "api/members/invitations",
            new { email, name, role, language }, ct);

    /// <summary>
    /// memberId is escaped, and action is inserted into the path as given. The POST carries no
    /// body.
    /// </summary>
    public Task<CloudMemberDto?> MemberActionAsync(string memberId, string action, CancellationToken ct = default) =>
        SendAsAsync<CloudMemberDto>(HttpMethod.Post, $"api/members/{Uri.EscapeDataString(memberId)}/{action}", null, ct);

    /// <summary>
    /// PUT carrying the new role in the body.
    /// </summary>
    public Task<CloudMemberDto?> ChangeMemberRoleAsync(string memberId, string role, CancellationToken ct = default) =>
        SendAsAsync<CloudMemberDto>(HttpMethod.Put, $"api/members/{Uri.EscapeDataString(memberId)}/role", new { role }, ct);

    // — Ordinateurs & sessions (B-3) ——————————————————————————
    public Task<CloudComputersDto?> ListComputersAsync(CancellationToken ct = default) =>
        SendAsAsync<CloudComputersDto>(HttpMethod.Get, "api/members/computers", null, ct);

    // Révocation uni-niveau de B-3 (poste ou simple session d'un compte).
    public async Task RevokeComputerAsync(string id, bool isSession, CancellationToken ct = default)
    {
        // A session is revoked with DELETE on its id, and a device with a POST to its revoke path.
        // The reply content is ignored, and errors throw CloudApiException.
        using var doc = await SendJsonAsync(() => isSession
            ? new HttpRequestMessage(HttpMethod.Delete, $"api/members/computers/sessions/{Uri.EscapeDataString(id)}")
            : new HttpRequestMessage(HttpMethod.Post, $"api/members/computers/devices/{Uri.EscapeDataString(id)}/revoke"),
            true, ct);
    }

    // — Sauvegardes & restauration Cloud ——————————————————————————
    // Annoncer une nouvelle sauvegarde → backupId + plan de découpage (chunks ≤ 512 Kio)
    public async Task<BackupAnnounceDto?> AnnounceBackupAsync(long sizeBytes, string sha256, DateTime createdAtUtc,
        string? appVersion, int dbSchemaVersion, int formatVersion, long lastDeviceSeq, string? reason, CancellationToken ct = default)
    {
        // createdAt is formatted by CloudJson.Iso. The other fields are sent as given in an
        // authenticated POST.
        using var doc = await SendJsonAsync(() => JsonRequest(HttpMethod.Post, "api/backups", new
        {
            sizeBytes, sha256, createdAt = CloudJson.Iso(createdAtUtc), appVersion, dbSchemaVersion,
            formatVersion, lastDeviceSeq, reason,
        }), true, ct);
        var r = doc.RootElement;
        // backupId is null if absent. uploadChunkSize, totalChunks and expiresAt are required and
        // throw when missing.
        return new BackupAnnounceDto(Text(r, "backupId"), r.GetProperty("uploadChunkSize").GetInt32(),
            r.GetProperty("totalChunks").GetInt32(), r.GetProperty("expiresAt").GetDateTime().ToUniversalTime());
    }

    // Envoyer un chunk brut (octet-stream) + vérifier son hash côté serveur.
    public async Task PutBackupChunkAsync(string backupId, int index, byte[] buffer, int length, string sha256, CancellationToken ct = default)
    {
        // The content is created inside the factory, so a retry after a token refresh sends a
        // fresh content object.
        using var doc = await SendJsonAsync(() =>
        {
            // Only the first length bytes are sent, so a reused buffer larger than the last chunk
            // can be passed. For example, a 512 KiB buffer with length 1000 sends 1000 bytes.
            var content = new ByteArrayContent(buffer, 0, length);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            // The escaped backupId and the chunk index form the path. X-Chunk-Sha256 carries the
            // hash for the server to check.
            return new HttpRequestMessage(HttpMethod.Put, $"api/backups/{Uri.EscapeDataString(backupId)}/chunks/{index}")
            {
                Content = content,
                Headers = { { "X-Chunk-Sha256", sha256 } }
            };
        }, true, ct);
    }

    // Déduplication média : manquants d'une liste
    public async Task<List<(string Genre, string Sha256)>> GetMissingMediaAsync(IReadOnlyList<(string Genre, string Sha256)> items, CancellationToken ct = default)
    {
        // Each tuple becomes a {genre, sha256} object in the "elements" array.
        using var doc = await SendJsonAsync(() => JsonRequest(HttpMethod.Post, "api/media/manquants", new
        {
            elements = items.Select(i => new { genre = i.Genre, sha256 = i.Sha256 }).ToList(),
        }), true, ct);
        // "manquants" is required and must be an array. Missing fields inside an entry become
        // empty strings.
        var r = doc.RootElement.GetProperty("manquants");
        return r.EnumerateArray().Select(m => (Text(m, "genre") ?? string.Empty, Text(m, "sha256") ?? string.Empty)).ToList();
    }

    // Média : envoyer un élément.
    public async Task PutMediaAsync(string genre, string sha256, byte[] data, CancellationToken ct = default)
    {
        using var doc = await SendJsonAsync(() =>
        {
            var content = new ByteArrayContent(data);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            // Genre and hash are both escaped into the path. As with chunks, the content is
            // rebuilt on each attempt.
            return new HttpRequestMessage(HttpMethod.Put,
                $"api/media/{Uri.EscapeDataString(genre)}/{Uri.EscapeDataString(sha256)}") { Content = content };
        }, true, ct);
    }

    // Média : récupérer un élément (null si absent).
    public async Task<byte[]?> GetMediaAsync(string genre, string sha256, CancellationToken ct = default)
    {
        // Binary download with its own loop instead of SendJsonAsync, keeping the same token rule:
        // the second pass forces a token refresh.
        for (int attempt = 0; ; attempt++)
        {
            await EnsureTokenAsync(ct, attempt > 0);

            using var request = new HttpRequestMessage(HttpMethod.Get,
                $"api/media/{Uri.EscapeDataString(genre)}/{Uri.EscapeDataString(sha256)}");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
            HttpResponseMessage response;
            // The whole body is buffered, so it is bounded by the client's buffer cap like JSON
            // replies. Transport failures and HttpClient timeouts become a network
            // CloudApiException; caller cancellation propagates.
            try { response = await _http.SendAsync(request, HttpCompletionOption.ResponseContentRead, ct); }
            catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
            { throw Network(ex); }

            using (response)
            {
                if (response.IsSuccessStatusCode)
                    return await response.Content.ReadAsByteArrayAsync(ct);
                if (response.StatusCode == HttpStatusCode.NotFound)
                    return null;   // absent : média non encore envoyé, on retente plus tard

                var error = await ErrorFromAsync(response);
                // A 401 without a code, or with JETON_INVALIDE, is treated as an expired token. It
                // is retried only on the first attempt, and the second refusal is thrown.
                bool expired = response.StatusCode == HttpStatusCode.Unauthorized
                    && error.Code is null or "JETON_INVALIDE";
                if (expired && attempt == 0) { continue; }
                throw error;
            }
        }
    }

    // Statut d'une sauvegarde (chunks manquants si REÇUS).
    public async Task<BackupStatusDto?> GetBackupStatusAsync(string backupId, CancellationToken ct = default)
    {
        // Every field except backupId is required. receivedChunks lists the stored indexes; for
        // example, [0, 1, 3] out of 4 chunks means chunk 2 is missing.
        using var doc = await SendJsonAsync(() => new HttpRequestMessage(HttpMethod.Get,
            $"api/backups/{Uri.EscapeDataString(backupId)}"), true, ct);
        var r = doc.RootElement;
        return new BackupStatusDto(Text(r, "backupId"), Text(r, "status") ?? string.Empty, r.GetProperty("sizeBytes").GetInt64(),
            Text(r, "sha256") ?? string.Empty, r.GetProperty("uploadChunkSize").GetInt32(), r.GetProperty("totalChunks").GetInt32(),
            r.GetProperty("receivedChunks").EnumerateArray().Select(x => x.GetInt32()).ToList(),
            r.GetProperty("expiresAt").GetDateTime().ToUniversalTime(), r.GetProperty("createdAt").GetDateTime().ToUniversalTime());
    }

    // Finaliser l'import d'une sauvegarde envoyée.
    public async Task<string> CompleteBackupAsync(string backupId, CancellationToken ct = default)
    {
        using var doc = await SendJsonAsync(() => new HttpRequestMessage(HttpMethod.Post,
            $"api/backups/{Uri.EscapeDataString(backupId)}/complete"), true, ct);
        // Returns an empty string when the server omits the hash.
        return Text(doc.RootElement, "sha256") ?? string.Empty;
    }

    // Liste des sauvegardes Cloud
    public async Task<List<CloudBackupInfo>> ListBackupsAsync(CancellationToken ct = default)
    {
        using var doc = await SendJsonAsync(() => new HttpRequestMessage(HttpMethod.Get, "api/backups"), true, ct);
        // The root must be a JSON array, or EnumerateArray throws. In each entry, createdAt and
        // sizeBytes are required; schema version defaults to 0, format version to 1 and
        // lastDeviceSeq to 0.
        return doc.RootElement.EnumerateArray().Select(b => new CloudBackupInfo(
            Text(b, "backupId"),
            b.GetProperty("createdAt").GetDateTime().ToUniversalTime(),
            b.GetProperty("sizeBytes").GetInt64(),
            Text(b, "sha256") ?? string.Empty,
            Text(b, "appVersion"),
            b.TryGetProperty("dbSchemaVersion", out var sv) && sv.ValueKind == JsonValueKind.Number ? sv.GetInt32() : 0,
            b.TryGetProperty("formatVersion", out var fv) && fv.ValueKind == JsonValueKind.Number ? fv.GetInt32() : 1,
            Text(b, "deviceId") ?? string.Empty,
            b.TryGetProperty("lastDeviceSeq", out var ls) && ls.ValueKind == JsonValueKind.Number ? ls.GetInt64() : 0L,
            Text(b, "reason")
        )).ToList();
    }

    // Téléchargement d'une sauvegarde Cloud longue : flux
    // + reprise HTTP Range après coupure réseau.
    public async Task DownloadBackupAsync(
        string backupId,
        string destinationPath,
        long expectedSize,
        IProgress<double>? progress = null,
        CancellationToken ct = default)
    {
        // One budget shared by network errors, 429 and 5xx replies, and expired-token retries. At
        // most 12 retries are made, and the next failure is thrown.
        const int maxRetries = 12;
        int transientRetry = 0;

        while (true)
        {
            // The resume point is the current file length, so a partial file left by an earlier
            // attempt or run is continued rather than restarted.
            var existing = File.Exists(destinationPath) ? new FileInfo(destinationPath).Length : 0L;
            // With a known size, a file that is already complete or longer ends the call without a
            // request. An expectedSize of 0 or less disables this check and progress reporting.
            if (expectedSize > 0 && existing >= expectedSize)
                return;

            // The first pass reuses a valid cached token; every pass after a retry forces a new
            // one.
            await EnsureTokenAsync(ct, transientRetry > 0);

            using var request = new HttpRequestMessage(HttpMethod.Get, $"api/backups/{Uri.EscapeDataString(backupId)}/download");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
            // Requests only the bytes from the current length onward; for example, 1048576 bytes
            // on disk gives "bytes=1048576-".
            if (existing > 0)
                request.Headers.Range = new RangeHeaderValue(existing, null);

            HttpResponseMessage response;
            try
            {
                // ResponseHeadersRead returns once the headers arrive, so the body can be streamed
                // to disk instead of being buffered.
                response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            }
            catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
            {
                // Connection failures and HttpClient timeouts (not caller cancellation) wait and
                // start a new pass. Once the budget is used up, they become a network
                // CloudApiException.
                if (transientRetry >= maxRetries) throw Network(ex);
                transientRetry++;
                // TransferBackoff doubles per retry, capped at 30 s: retries 1 to 4 wait 2, 4, 8
                // and 16 s, and later retries wait 30 s.
                await Task.Delay(TransferBackoff(transientRetry), ct);
                continue;
            }

            using (response)
            {
                // 429 and every 5xx status count as transient.
                if (response.StatusCode is HttpStatusCode.TooManyRequests or HttpStatusCode.InternalServerError
                    or HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout
                    || (int)response.StatusCode >= 500)
                {
                    var transientError = await ErrorFromAsync(response);
                    if (transientRetry >= maxRetries) throw transientError;
                    // Uses the backoff for the upcoming retry number, lengthened when Retry-After
                    // asks for more. For example, on the third retry the backoff is 8 s, but
                    // Retry-After of 20 s makes it wait 20 s.
                    var wait = TransferBackoff(transientRetry + 1);
                    if (transientError.RetryAfter is { } advertised && advertised > wait) wait = advertised;
                    transientRetry++;
                    await Task.Delay(wait, ct);
                    continue;
                }

                // Here 403 is handled like 401, unlike SendJsonAsync. With no code or
                // JETON_INVALIDE it forces a token refresh and retries within the same budget; any
                // other code is thrown at once.
                if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                {
                    var error = await ErrorFromAsync(response);
                    bool expired = error.Code is null or "JETON_INVALIDE";
                    if (expired && transientRetry < maxRetries)
                    {
                        transientRetry++;
                        // Refreshes now, and the next pass refreshes again because transientRetry
                        // is now above 0.
                        await EnsureTokenAsync(ct, true);
                        continue;
                    }
                    throw error;
                }

                bool partial = response.StatusCode == HttpStatusCode.PartialContent;
                bool complete = response.StatusCode == HttpStatusCode.OK;
                // Any other status, such as 404 or 416, is thrown as a CloudApiException.
                if (!partial && !complete) throw await ErrorFromAsync(response);

                // A 200 means the server sent the whole file even if a range was requested. The
                // file is therefore recreated from the start rather than appended to.
                if (complete)
                {
                    try
                    {
                        // FileShare.None keeps other readers out while the full copy is being
                        // written.
                        await using var fs = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true);
                        await response.Content.CopyToAsync(fs, ct);
                        await fs.FlushAsync(ct);
                        return;
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        // On caller cancellation, the incomplete file is deleted before rethrowing
                        // so a later call starts from zero. A failure to delete is ignored.
                        try { File.Delete(destinationPath); } catch { }
                        throw;
                    }
                    catch (Exception ex) when ((ex is HttpRequestException or IOException or OperationCanceledException) && !ct.IsCancellationRequested)
                    {
                        // A transfer or disk error keeps the partial file, and the next pass
                        // resumes from its length with a Range request.
                        if (transientRetry >= maxRetries) throw Network(ex);
                        transientRetry++;
                        await Task.Delay(TransferBackoff(transientRetry), ct);
                        continue;
                    }
                }
                // 206 path: the body is appended after the bytes already on disk.
                await using var source = await response.Content.ReadAsStreamAsync(ct);
                // OpenOrCreate together with the seek below keeps the existing bytes instead of
                // truncating them.
                await using var target = new FileStream(destinationPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read, 81920, useAsync: true);
                // Content-Range is not read; writing resumes at the local file length that was
                // requested.
                target.Seek(existing, SeekOrigin.Begin);
                var buffer = new byte[81920];
                long read = 0;
                try
                {
                    while (true)
                    {
                        int n = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), ct);
                        if (n <= 0)
                            break;
                        await target.WriteAsync(buffer.AsMemory(0, n), ct);
                        read += n;
                        // Progress counts the bytes already on disk plus the bytes read in this
                        // pass, capped at 1. For example, 3 MiB on disk plus 1 MiB read out of 8
                        // MiB expected reports 0.5.
                        if (expectedSize > 0 && progress != null)
                            progress.Report(Math.Min(1d, (existing + read) / (double)expectedSize));
                    }
                    await target.FlushAsync(ct);
                    return;
                }
                catch (Exception ex) when ((ex is HttpRequestException or IOException or OperationCanceledException) && !ct.IsCancellationRequested)
                {
                    if (ex is OperationCanceledException && ct.IsCancellationRequested) throw;
                    // Without a continue, the loop falls through to a new pass after the delay,
                    // which recomputes the resume offset from the file.
                    if (transientRetry >= maxRetries) throw Network(ex);
                    transientRetry++;
                    await Task.Delay(TransferBackoff(transientRetry), ct);
                }
            }
        }
    }

    /// <summary>
    /// Returns at once while the cached token is still valid, unless force is set.
    /// </summary>
    private async Task EnsureTokenAsync(CancellationToken ct, bool force = false)
    {
        if (!force && _token != null && DateTime.UtcNow < _tokenExpiresUtc) return;
        // Credentials are checked before taking the lock, so an unpaired client fails without
        // sending any request.
        if (_deviceId is null || _deviceSecret is null)
            throw new CloudApiException(CloudErrors.Text("CloudError.POSTE_NON_APPAIRE"), 0, "POSTE_NON_APPAIRE");

        // Another caller may have refreshed the token while this one waited, so the test is
        // repeated inside the lock. With force set, the refresh always happens.
        await _tokenLock.WaitAsync(ct);
        try
        {
            if (!force && _token != null && DateTime.UtcNow < _tokenExpiresUtc) return;
            // The device-token request itself is anonymous. isTokenRequest makes a 401 without a
            // code map to POSTE_REVOQUE.
            using var doc = await SendJsonAsync(() => JsonRequest(HttpMethod.Post, "api/auth/device-token",
                new { deviceId = _deviceId, deviceSecret = _deviceSecret }), false, ct, isTokenRequest: true);
            // A missing token leaves _token null, so the next authenticated call tries to refresh
            // again.
            _token = Text(doc.RootElement, "token");
            var ttl = doc.RootElement.TryGetProperty("expiresInSeconds", out var e) && e.ValueKind == JsonValueKind.Number
                ? e.GetInt32() : 3600;
            // Expiry is set one minute early, but never less than 60 s ahead. For example, 3600
            // gives 3540 s, 90 gives 60 s, and a missing field counts as 3600.
            _tokenExpiresUtc = DateTime.UtcNow.AddSeconds(Math.Max(60, ttl - 60));
        }
        finally { _tokenLock.Release(); }
    }

    /// <summary>
    /// Central path for JSON calls. build is a factory because an HttpRequestMessage can be sent
    /// only once, so a retry needs a fresh one.
    /// </summary>
    private async Task<JsonDocument> SendJsonAsync(Func<HttpRequestMessage> build, bool authenticated, CancellationToken ct,
        bool isTokenRequest = false)
    {
        for (int attempt = 0; ; attempt++)
        {
            // The second attempt forces a token refresh instead of reusing the cached token.
            if (authenticated) await EnsureTokenAsync(ct, attempt > 0);

            using var request = build();
            if (authenticated) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);

            HttpResponseMessage response;
            // Buffers the whole body. Transport errors and HttpClient timeouts become network
            // CloudApiExceptions, while caller cancellation propagates as
            // OperationCanceledException.
            try { response = await _http.SendAsync(request, HttpCompletionOption.ResponseContentRead, ct); }
            catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
            { throw Network(ex); }

            using (response)
            {
                if (response.IsSuccessStatusCode)
                {
                    // Corps vide → document JSON vide.
                    var bytes = await response.Content.ReadAsByteArrayAsync(ct);
                    // Callers that use TryGetProperty then see absent fields, and those that use
                    // GetProperty throw KeyNotFoundException.
                    return bytes.Length == 0 ? JsonDocument.Parse("{}") : JsonDocument.Parse(bytes);
                }

                var error = await ErrorFromAsync(response, isTokenRequest);
                // Only authenticated calls retry, and only on a 401 without a code or with
                // JETON_INVALIDE. A 401 carrying any other code is thrown at once.
                bool expired = authenticated && response.StatusCode == HttpStatusCode.Unauthorized
                    && error.Code is null or "JETON_INVALIDE";
                // A single retry: if the fresh token is also refused, the second error is thrown.
                if (expired && attempt == 0) { continue; }
                throw error;
            }
        }
    }

    /// <summary>
    /// The object is serialized with CloudJson.Options into UTF-8 JSON, and the path is resolved
    /// against BaseUri.
    /// </summary>
    private static HttpRequestMessage JsonRequest(HttpMethod method, string path, object body) => new(method, path)
    {
        Content = new StringContent(JsonSerializer.Serialize(body, CloudJson.Options), Encoding.UTF8, "application/json"),
    };

    internal static CloudApiException Network(Exception ex)
    {
        // A TLS failure is recognized either by an inner AuthenticationException or by
        // SecureConnectionError, and gets the TLS_REFUSE code. Anything else becomes a generic
        // network error without a code; both use status 0.
        bool tls = ex.InnerException is System.Security.Authentication.AuthenticationException ||
            (ex is HttpRequestException req && req.HttpRequestError == HttpRequestError.SecureConnectionError);
        return tls
            ? new CloudApiException(CloudErrors.Text("CloudError.TLS_REFUSE"), 0, "TLS_REFUSE", isNetwork: true)
            : new CloudApiException(CloudErrors.Text("CloudError.Reseau"), 0, null, isNetwork: true);
    }

    // Statut HTTP + Retry-After → CloudApiException (code stable du corps d'erreur uniforme).
    internal static async Task<CloudApiException> ErrorFromAsync(HttpResponseMessage response, bool isTokenRequest = false)
    {
        int status = (int)response.StatusCode;
        // A Retry-After delay is used as is. A Retry-After date becomes the remaining time, which
        // is negative when the date has passed.
        var retryAfter = response.Headers.RetryAfter?.Delta
            ?? (response.Headers.RetryAfter?.Date is { } date ? date - DateTimeOffset.UtcNow : null);
        string? code = null;
        JsonElement? body = null;
        try
        {
            var text = await response.Content.ReadAsStringAsync();
            // Only non-empty bodies shorter than 65 536 characters are parsed. A non-JSON body is
            // ignored through the JsonException handler, leaving code and body null.
            if (text.Length > 0 && text.Length < 65536)
            {
                using var doc = JsonDocument.Parse(text);
                if (doc.RootElement.ValueKind == JsonValueKind.Object)
                {
                    code = Text(doc.RootElement, "code");
                    // Cloned because the JsonDocument is disposed at the end of this block, while
                    // the clone outlives it.
                    body = doc.RootElement.Clone();
                }
            }
        }
        catch (JsonException) { }
        // A 401 on the device-token request without a code means the device credentials were
        // refused, reported as POSTE_REVOQUE. The raw code is passed alongside the resolved one.
        var resolvedCode = isTokenRequest && status == 401 && code is null ? "POSTE_REVOQUE" : code;
        return CloudApiException.FromResponse(status, code, resolvedCode, body, retryAfter, isTokenRequest);
    }

    /// <summary>
    /// "missing" lists sequence gaps as {from, to} pairs, both required in each range. Without the
    /// field, the list is empty.
    /// </summary>
    private static List<SeqRangeDto> Ranges(JsonElement root) =>
        root.TryGetProperty("missing", out var m) && m.ValueKind == JsonValueKind.Array
            ? m.EnumerateArray().Select(x => new SeqRangeDto(x.GetProperty("from").GetInt64(), x.GetProperty("to").GetInt64())).ToList()
            : new List<SeqRangeDto>();

    /// <summary>
    /// Returns null unless the element is an object and the property is a JSON string. A number,
    /// boolean or null value also gives null, which is why callers supply their own defaults.
    /// </summary>
    private static string? Text(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Disposes the HttpClient, and the handler with it only if this client created it, then the
    /// token lock.
    /// </summary>
    public void Dispose()
    {
        _http.Dispose();
        _tokenLock.Dispose();
    }
}
