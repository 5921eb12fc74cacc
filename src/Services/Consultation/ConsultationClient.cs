/*
 * Provides the owner-space HTTP client: the public methods build paths and JSON bodies, then go
 * through SendAsync, which deserializes, or SendRawAsync, which returns the raw response text.
 * Authenticated calls first pass through EnsureAccessAsync, which uses the stored refresh token to
 * get a new access token when needed. Accept stores each new token pair and reports it through
 * TokensChanged. VerifyAsync or UseRefreshToken must run before any authenticated call; otherwise
 * that call fails with SessionClosed. The two token fields and the expiry are shared by all calls,
 * and refreshes are serialized by a single lock.
 */
namespace Mon_Gestionnaire_Pro.Services.Consultation;

using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Services.Cloud;

// Client HTTP de l'espace propriétaire (SPEC-V15 §3, CONTRAT-V15-SERVEUR §6.1). Il réutilise
// CloudApiClient pour la validation de l'adresse, la gestion des erreurs en français et le
// message de serveur injoignable ; là s'arrête la réutilisation : espace propriétaire, jetons
// distincts. Le jeton d'accès est renouvelé de façon préventive au-delà de la marge de validité ;
// une requête refusée pour jeton invalide est rejouée une fois après renouvellement, et une
// session fermée par le serveur efface les jetons.
public sealed class ConsultationClient : IDisposable
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, for both request
    /// bodies and responses.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    /// <summary>
    /// Admits one holder at a time, so concurrent callers do not each spend the same refresh token.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);
    private string? _accessToken;
    /// <summary>
    /// Stays at default(DateTime) until Accept runs, and is only read together with a non-null
    /// access token.
    /// </summary>
    private DateTime _accessExpiresUtc;

    public ConsultationClient(string baseUrl, HttpMessageHandler? handler = null)
    {
        BaseUri = CloudApiClient.ValidateBaseUrl(baseUrl);
        // The client disposes the handler only when it created the default one itself; a handler
        // passed in by the caller is left for the caller to dispose.
        _http = new HttpClient(handler ?? CloudApiClient.CreateDefaultHandler(), handler is null)
        {
            BaseAddress = BaseUri,
            Timeout = TimeSpan.FromSeconds(60),
            MaxResponseContentBufferSize = 8 << 20
        };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("MonGestionnairePro-Consultation/" + AppInfo.Version);
        _http.DefaultRequestHeaders.Add("X-Mgp-Contract", "1.4");
    }

    public Uri BaseUri { get; }

    public string? RefreshToken { get; private set; }

    /// <summary>Reçoit les jetons obtenus, pour que l'appelant les persiste (CONTRAT-V15-TAMPON).</summary>
    public Action<OwnerTokens>? TokensChanged { get; set; }

    /// <summary>Charge un jeton obtenu précédemment (appareils mémorisés) pour renouveler la session.</summary>
    public void UseRefreshToken(string refreshToken)
    {
        RefreshToken = refreshToken;
        // Clearing the access token sends the next authenticated call through a refresh that uses
        // the newly loaded refresh token.
        _accessToken = null;
    }

    /// <summary>
    /// Sent without authentication; the returned challenge is what VerifyAsync expects as
    /// challengeId.
    /// </summary>
    public Task<LoginChallenge> LoginAsync(string email, string password, CancellationToken ct = default)
        => SendAsync<LoginChallenge>(HttpMethod.Post, "api/owner/login", new { email, password }, false, ct);

    public async Task<OwnerTokens> VerifyAsync(string challengeId, string code, string deviceName,
        bool rememberDevice, CancellationToken ct = default)
    {
        var tokens = await SendAsync<OwnerTokens>(HttpMethod.Post, "api/owner/login/verify",
            new { challengeId, code, deviceName, rememberDevice }, false, ct);
        // Stores the tokens and fires TokensChanged before the caller gets them back.
        Accept(tokens);
        return tokens;
    }

    /// <summary>
    /// JsonElement serves only to read the response; an empty body is read as "{}".
    /// </summary>
    public Task ForgotPasswordAsync(string email, CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Post, "api/owner/password/forgot", new { email }, false, ct);

    public Task ResetPasswordAsync(string email, string code, string newPassword, CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Post, "api/owner/password/reset",
            new { email, code, newPassword }, false, ct);

    public Task ChangePasswordAsync(string currentPassword, string newPassword, CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Post, "api/owner/password/change",
            new { currentPassword, newPassword }, true, ct);

    public Task<OwnerProfile> MeAsync(CancellationToken ct = default)
        => SendAsync<OwnerProfile>(HttpMethod.Get, "api/owner/me", null, true, ct);

    public Task SetLanguageAsync(string language, CancellationToken ct = default)
        => SendAsync<JsonElement>(HttpMethod.Put, "api/owner/language", new { language }, true, ct);

    public Task<List<SnapshotVersion>> SnapshotVersionsAsync(string tenantId, CancellationToken ct = default)
        => SendAsync<List<SnapshotVersion>>(HttpMethod.Get,
            "api/owner/tenants/" + Uri.EscapeDataString(tenantId) + "/snapshots", null, true, ct);

    /// <summary>Instantané d'un secteur, ou null s'il n'a encore jamais été produit (CONTRAT-V15-SERVEUR §6.1).</summary>
    public async Task<string?> SnapshotAsync(string tenantId, string kind, CancellationToken ct = default)
    {
        // Only the INSTANTANE_INTROUVABLE error becomes null; every other error reaches the
        // caller.
        try
        {
            return await SendRawAsync(HttpMethod.Get,
                "api/owner/tenants/" + Uri.EscapeDataString(tenantId) + "/snapshots/" + Uri.EscapeDataString(kind),
                null, true, ct);
        }
        catch (CloudApiException ex) when (ex.Code == "INSTANTANE_INTROUVABLE")
        {
            return null;
        }
    }

    /// <summary>Configuration de l'atelier choisi, ou null si elle n'a encore jamais été produite.</summary>
    public async Task<string?> ConfigurationAsync(string tenantId, CancellationToken ct = default)
    {
        try
        {
            return await SendRawAsync(HttpMethod.Get, "api/config?tenantId=" + Uri.EscapeDataString(tenantId),
                null, true, ct);
        }
        catch (CloudApiException ex) when (ex.Code == "INSTANTANE_INTROUVABLE")
        {
            return null;
        }
    }

    public async Task<string> TakeoverCodeAsync(string tenantId, CancellationToken ct = default)
    {
        var result = await SendAsync<JsonElement>(HttpMethod.Post,
            "api/owner/tenants/" + Uri.EscapeDataString(tenantId) + "/takeover", null, true, ct);
        // Returns the "code" string property of the JSON response.
        return result.GetProperty("code").GetString()!;
    }

    public Task<List<SessionInfo>> SessionsAsync(CancellationToken ct = default)
        => SendAsync<List<SessionInfo>>(HttpMethod.Get, "api/owner/sessions", null, true, ct);

    public Task RevokeSessionAsync(string sessionId, CancellationToken ct = default)
        => SendRawAsync(HttpMethod.Delete, "api/owner/sessions/" + Uri.EscapeDataString(sessionId), null, true, ct);

    public Task RevokeAllSessionsAsync(CancellationToken ct = default)
        => SendRawAsync(HttpMethod.Delete, "api/owner/sessions", null, true, ct);

    public async Task LogoutAsync(CancellationToken ct = default)
    {
        try
        {
            // The response body is discarded.
            await SendRawAsync(HttpMethod.Post, "api/owner/logout", null, true, ct);
        }
        finally
        {
            // Runs even when the server call throws, so the local session always ends;
            // TokensChanged is not fired here.
            _accessToken = null;
            RefreshToken = null;
        }
    }

    private void Accept(OwnerTokens tokens)
    {
        _accessToken = tokens.AccessToken;
        // The lifetime is shortened by 60 seconds, with a floor of 30 seconds: 900 s gives 840 s,
        // and 60 s gives max(30, 0) = 30 s.
        _accessExpiresUtc = DateTime.UtcNow.AddSeconds(Math.Max(30, tokens.ExpiresInSeconds - 60));
        RefreshToken = tokens.RefreshToken;
        TokensChanged?.Invoke(tokens);
    }

    /// <summary>Renouvelle le jeton d'accès s'il est absent, expiré ou si le renouvellement est forcé.</summary>
    private async Task EnsureAccessAsync(bool force, CancellationToken ct)
    {
        // This check runs without the lock, so valid tokens cost no waiting.
        if (!force && _accessToken is not null && DateTime.UtcNow < _accessExpiresUtc)
            return;
        await _refreshLock.WaitAsync(ct);
        try
        {
            // The state is checked again under the lock, because another caller may have refreshed
            // while this one waited.
            if (!force && _accessToken is not null && DateTime.UtcNow < _accessExpiresUtc)
                return; // Une requête concurrente a déjà rotaté.
            if (RefreshToken is null)
                throw SessionClosed();
            // Sent as unauthenticated so the call does not loop back into EnsureAccessAsync;
            // Accept then replaces both tokens.
            Accept(await SendAsync<OwnerTokens>(HttpMethod.Post, "api/owner/token/refresh",
                new { refreshToken = RefreshToken }, false, ct));
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    /// <summary>
    /// A 401 error with the French text and code SESSION_FERMEE, also thrown when there is no
    /// refresh token.
    /// </summary>
    public static CloudApiException SessionClosed()
        => new(CloudErrors.Text("CloudError.SESSION_FERMEE", "fr"), 401, "SESSION_FERMEE");

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, bool authenticated,
        CancellationToken ct)
    {
        var raw = await SendRawAsync(method, path, body, authenticated, ct);
        // An empty body is parsed as "{}"; a body that deserializes to null throws
        // REPONSE_INVALIDE with status 0.
        return JsonSerializer.Deserialize<T>(string.IsNullOrEmpty(raw) ? "{}" : raw, Json)
            ?? throw new CloudApiException(
                CloudErrors.Text("CloudError.REPONSE_INVALIDE", "fr"), 0, "REPONSE_INVALIDE");
    }

    private async Task<string> SendRawAsync(HttpMethod method, string path, object? body, bool authenticated,
        CancellationToken ct)
    {
        // Runs at most twice: the first attempt, and one retry after the token was rejected.
        for (var attempt = 0; ; attempt++)
        {
            if (authenticated)
                await EnsureAccessAsync(attempt > 0, ct);
            // A fresh request is built on each attempt, since an HttpRequestMessage cannot be sent
            // twice.
            using var request = new HttpRequestMessage(method, path);
            if (body is not null)
                request.Content = new StringContent(JsonSerializer.Serialize(body, Json), Encoding.UTF8,
                    "application/json");
            if (authenticated)
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken!);
            HttpResponseMessage response;
            try
            {
                response = await _http.SendAsync(request, HttpCompletionOption.ResponseContentRead, ct);
            }
            catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
            {
                throw CloudApiClient.Network(ex);
            }
            using (response)
            {
                if (response.IsSuccessStatusCode)
                    return await response.Content.ReadAsStringAsync(ct);
                var error = await CloudApiClient.ErrorFromAsync(response, false);
                // A 401 counts as a rejected token when it has no error code or the code
                // JETON_INVALIDE; other 401 codes are thrown directly.
                var tokenGone = authenticated && response.StatusCode == HttpStatusCode.Unauthorized
                                && error.Code is null or "JETON_INVALIDE";
                // A second rejection on attempt 1 does not retry again and is thrown below.
                if (tokenGone && attempt == 0)
                    continue; // Jeton rejeté → renouvellement forcé, puis rejeu (CONTRAT-V15-SERVEUR §6.1).
                // Clears the tokens for both authenticated and unauthenticated calls, including a
                // failed refresh; TokensChanged is not notified.
                if (error.Code == "SESSION_FERMEE")
                {
                    _accessToken = null;
                    RefreshToken = null;
                }
                throw error;
            }
        }
    }

    public void Dispose()
    {
        _http.Dispose();
        _refreshLock.Dispose();
    }
}
