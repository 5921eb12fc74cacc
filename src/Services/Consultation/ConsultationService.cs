using System.IO;
using Mon_Gestionnaire_Pro.Services.Cloud;

namespace Mon_Gestionnaire_Pro.Services.Consultation;

/// <summary>
/// Session, cache et état de l'appareil de consultation (CDC §§ 3, 7, 8, 9). Partagé entre
/// écrans ; aucun accès SQLite local (CDC 14), uniquement le cache chiffré du propriétaire.
/// </summary>
public sealed class ConsultationService : IDisposable
{
    public const int UnderstoodSchemaVersion = 1;
    public const int MaxUnlockAttempts = 5;
    public const string DefaultServerUrl = "https://cloud.consultation.example";
    public static readonly string[] Kinds = SnapshotKinds.All.ToArray();
    /// <summary>Au-delà, les données locales sont effacées à la prochaine ouverture (CDC 9.6).</summary>
    public static readonly TimeSpan MaxOffline = TimeSpan.FromDays(30);

    private readonly ConsultationStore _store;
    private readonly Func<string, ConsultationClient> _clientFactory;
    private ConsultationClient? _client;
    private string? _pendingVerifier;
    private string? _pendingEmail;
    private string? _verifier;
    private bool _remember;

    public ConsultationService(ConsultationStore store, Func<string, ConsultationClient>? clientFactory = null)
    {
        _store = store;
        _clientFactory = clientFactory ?? (url => new ConsultationClient(url));
        Preferences = store.LoadPreferences();
    }

    public ConsultationPreferences Preferences { get; }

    public string ServerUrl
    {
        get
        {
            // An explicit preference wins over the installation file; the default is used only
            // when both are missing or reading the file throws.
            if (!string.IsNullOrWhiteSpace(Preferences.ServerUrl))
                return CloudInstallation.WithoutLegacyAddress(Preferences.ServerUrl);
            try
            {
                if (File.Exists(CloudInstallation.FilePath))
                    return CloudInstallation.Current.ServerUrl;
            }
            catch (Exception) { }
            return DefaultServerUrl;
        }
    }

    public bool IsSignedIn => _client?.RefreshToken is not null || _store.LoadSession() is not null;
    public bool IsLocked { get; private set; }
    public string? Email { get; private set; }
    public OwnerProfile? Profile { get; private set; }

    public int UnlockAttemptsLeft { get; private set; } = MaxUnlockAttempts;
    public bool OfflineExpired { get; private set; }

    public TenantInfo? Tenant => Profile?.Tenants.FirstOrDefault(t => t.TenantId == Preferences.LastTenantId)
                                 ?? Profile?.Tenants.FirstOrDefault();

    public Dictionary<string, CachedSnapshot> Snapshots { get; } = new();

    public ConsultationConnection Connection { get; private set; }
    public string? LastError { get; private set; }
    public DateTime? LastRefreshUtc { get; private set; }

    /// <summary>Date la plus récente parmi les snapshots et la dernière synchronisation (CDC 9.5).</summary>
    public DateTime? DataAsOfUtc
    {
        get
        {
            // The newest of the snapshot generation dates and the tenant's last sync is used, all
            // normalised to UTC. It is null only when neither exists.
            var ages = Snapshots.Values.Select(s => (DateTime?)Utc(s.GeneratedAt))
                .Append(Tenant?.LastSyncAt is { } last ? Utc(last) : null)
                .Where(d => d is not null).ToList();
            return ages.Count == 0 ? null : ages.Max();
        }
    }

    /// <summary>
    /// An Unspecified kind is taken as already UTC, not converted, so stored values without a kind
    /// are read as UTC.
    /// </summary>
    public static DateTime Utc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
    };

    public void SavePreferences() => _store.SavePreferences(Preferences);

    private ConsultationClient Client => _client ??= NewClient();

    private ConsultationClient NewClient()
    {
        var c = _clientFactory(ServerUrl);
        // Each token rotation is re-saved so the remembered refresh token stays current. This
        // happens only when the device was remembered and the sign-in is complete.
        c.TokensChanged = tokens =>
        {
            if (_remember && Email is not null && _verifier is not null)
                _store.SaveSession(new SavedSession(Email, tokens.RefreshToken, _verifier, DateTime.UtcNow));
        };
        return c;
    }

    public void SetServerUrl(string? url)
    {
        var normalized = string.IsNullOrWhiteSpace(url)
            ? null
            : CloudApiClient.ValidateBaseUrl(url).ToString().TrimEnd('/');
        Preferences.ServerUrl = normalized;
        SavePreferences();
        // The cached client was built for the old URL. Dropping it makes the next access create a
        // client for the new address.
        _client?.Dispose();
        _client = null;
    }

    // ---- Authentification -------------------------------------------------

    public async Task<LoginChallenge> StartLoginAsync(string email, string password, CancellationToken ct = default)
    {
        var challenge = await Client.LoginAsync(email.Trim(), password, ct);
        // The verifier and email are held only after the server accepts the password.
        // CompleteLoginAsync refuses to run without them.
        _pendingVerifier = PasswordVerifier.Create(password);
        _pendingEmail = email.Trim().ToLowerInvariant();
        return challenge;
    }

    public async Task CompleteLoginAsync(string challengeId, string code, bool rememberDevice,
        string? deviceName, CancellationToken ct = default)
    {
        if (_pendingVerifier is null || _pendingEmail is null)
            throw new InvalidOperationException("Connexion non commencée.");
        // A device that cannot persist never remembers the session, even if the user asked for it.
        _remember = rememberDevice && _store.CanPersist;
        Email = _pendingEmail;
        _verifier = _pendingVerifier;
        var tokens = await Client.VerifyAsync(challengeId, code, deviceName, rememberDevice, ct);
        MustChangePassword = tokens.MustChangePassword;
        // Without remembering, any earlier saved session is removed so that a previous login
        // cannot be resumed.
        if (!_remember) _store.DeleteSession();
        else _store.SaveSession(new SavedSession(Email!, tokens.RefreshToken, _verifier!, DateTime.UtcNow));
        _pendingVerifier = null;
        _pendingEmail = null;
        IsLocked = false;
        UnlockAttemptsLeft = MaxUnlockAttempts;
        Preferences.LastEmail = Email;
        SavePreferences();
    }

    /// <summary>Mot de passe provisoire ou réinitialisé : la grille force le changement (CDC 4.2).</summary>
    public bool MustChangePassword { get; private set; }

    public async Task ChangePasswordAsync(string currentPassword, string newPassword, CancellationToken ct = default)
    {
        await Client.ChangePasswordAsync(currentPassword, newPassword, ct);
        MustChangePassword = false;
        // Le cache local suit le nouveau mot de passe (CDC 8.2-bis).
        _verifier = PasswordVerifier.Create(newPassword);
        if (_remember && Email is not null && Client.RefreshToken is not null)
            _store.SaveSession(new SavedSession(Email, Client.RefreshToken, _verifier, DateTime.UtcNow));
    }

    public Task ForgotPasswordAsync(string email, CancellationToken ct = default)
        => Client.ForgotPasswordAsync(email.Trim(), ct);

    public Task ResetPasswordAsync(string email, string code, string newPassword, CancellationToken ct = default)
        => Client.ResetPasswordAsync(email.Trim(), code.Trim(), newPassword, ct);

    /// <summary>Reprise d'une session mémorisée : verrouillée, sans appel réseau (CDC 8.3).</summary>
    public bool ResumeSavedSession(DateTime? nowUtc = default)
    {
        var session = _store.LoadSession();
        if (session is null) return false;
        // A session with no recorded online time counts as infinitely old and is dropped. After 30
        // days offline the saved session is deleted and OfflineExpired is set.
        if ((nowUtc ?? DateTime.UtcNow) - (session.LastOnlineUtc ?? DateTime.MinValue) > MaxOffline)
        {
            _store.DeleteSession();
            OfflineExpired = true;
            return false;
        }
        Email = session.Email;
        _verifier = session.PasswordVerifier;
        _remember = true;
        // The refresh token is only loaded here, with no network call; the session starts locked
        // until the password is checked locally.
        Client.UseRefreshToken(session.RefreshToken);
        IsLocked = true;
        UnlockAttemptsLeft = MaxUnlockAttempts;
        LoadCache();
        return true;
    }

    /// <summary>
    /// Verrouille uniquement la session déjà ouverte. Un brouillon de connexion en attente de
    /// code reste intact, et l'inactivité sans session ne doit ni verrouiller ni « déconnecter ».
    /// </summary>
    public void Lock()
    {
        // Only a session with a verifier can be locked, so a pending login or a signed-out state
        // stays unlocked.
        if (_verifier is not null) IsLocked = true;
    }

    public async Task<bool> UnlockAsync(string password)
    {
        if (PasswordVerifier.Verify(password, _verifier))
        {
            IsLocked = false;
            UnlockAttemptsLeft = MaxUnlockAttempts;
            return true;
        }
        // 5 tentatives erronées : session fermée et effacée de cet appareil (CDC 8.3).
        if (--UnlockAttemptsLeft <= 0) await LogoutAsync(erase: false);
        return false;
    }

    // ---- Cache et synchronisation -----------------------------------------

    public void SelectTenant(string tenantId)
    {
        Preferences.LastTenantId = tenantId;
        SavePreferences();
        LoadCache();
    }

    public void LoadCache()
    {
        Profile ??= _store.LoadProfile();
        // A cached profile belonging to another email is discarded so that one owner's figures are
        // never shown to another.
        if (Profile is not null && Email is not null
            && !string.Equals(Profile.Email, Email, StringComparison.OrdinalIgnoreCase))
            Profile = null;
        Snapshots.Clear();
        // With no tenant there are no snapshots to load; the dictionary stays empty after the
        // clear.
        if (Tenant is null) return;
        foreach (var kind in Kinds)
        {
            var cached = _store.LoadSnapshot(Tenant.TenantId, kind);
            if (cached is not null) Snapshots[kind] = cached;
        }
    }

    /// <summary>Rafraîchit profil et snapshots depuis le serveur (CDC 7.4).</summary>
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        if (IsLocked) return;
        try
        {
            var profile = await Client.MeAsync(ct);
            // Le compte centralisé garde la langue préférée de ses emails transactionnels
            var synced = await SyncEmailLanguageAsync(profile, ct);
            Profile = synced;
            _store.SaveProfile(synced);
            if (Tenant is { } tenant)
            {
                // The cache is loaded before comparing versions so that unchanged snapshots are
                // not downloaded again.
                if (Snapshots.Count == 0) LoadCache();
                var versions = await Client.SnapshotVersionsAsync(tenant.TenantId, ct);
                // Un snapshot ne doit pas survivre à la suppression de son type côté PC.
                foreach (var stale in Snapshots.Keys.Where(k => versions.All(v => v.Kind != k)).ToList())
                    Snapshots.Remove(stale);
                foreach (var version in versions.Where(v => Kinds.Contains(v.Kind)))
                {
                    // The same version number means the body is unchanged, so the download is
                    // skipped.
                    if (Snapshots.TryGetValue(version.Kind, out var current) && current.Version == version.Version)
                        continue;
                    var body = await Client.SnapshotAsync(tenant.TenantId, version.Kind, ct);
                    // A missing body keeps any previous cached copy of that kind.
                    if (body is null) continue;
                    // La date de génération sert de seuil de fraîcheur (CDC 9.5) et doit
                    // refléter le travail du PC, pas l'heure à laquelle le cache a été écrit.
                    var generatedAt = ReadGeneratedAt(body)
                        ?? Utc(version.GeneratedAt);
                    var cached = new CachedSnapshot(version.Kind, version.Version, version.SchemaVersion,
                        generatedAt, Utc(version.StoredAt), body);
                    Snapshots[version.Kind] = cached;
                    _store.SaveSnapshot(tenant.TenantId, cached);
                }
            }
            Connection = ConsultationConnection.Online;
            LastError = null;
            LastRefreshUtc = DateTime.UtcNow;
        }
        catch (CloudApiException ex) when (ex.IsNetwork)
        {
            // Le cache reste consultable, avec indicateur de connexion indisponible (CDC 9.9).
            Connection = ConsultationConnection.Offline;
            LastError = ex.DisplayMessage;
            // While offline, the cached data is loaded if nothing is shown yet, so the screens
            // still have figures.
            if (Snapshots.Count == 0) LoadCache();
        }
        catch (CloudApiException ex) when (ex.Code == "SESSION_FERMEE")
        {
            // The server ended the session, so the saved session and verifier are dropped before
            // rethrowing. The cached snapshots are kept.
            _store.DeleteSession();
            _verifier = null;
            throw;
        }
        // Autres erreurs : propagées, l'écran les affiche sans effacer le cache.
    }

    /// <summary>
    /// La boîte mail transactionnelle du serveur envoie ses messages dans la langue du compte.
    /// La langue attendue est renvoyée au serveur lorsqu'elle diffère de celle du profil.
    /// </summary>
    private async Task<OwnerProfile> SyncEmailLanguageAsync(OwnerProfile profile, CancellationToken ct)
    {
        var wanted = Mon_Gestionnaire_Pro.Services.Cloud.CloudMembersService.EmailLanguage(null);
        // A profile with no language is left alone; only a different, non-null language is sent.
        if (profile.Language == null || profile.Language == wanted) return profile;
        try
        {
            await Client.SetLanguageAsync(wanted, ct);
            return profile with { Language = wanted };
        }
        catch (CloudApiException ex) when (ex.Code != "SESSION_FERMEE")
        {
            // Cosmétique : un échec ne doit pas bloquer l'ouverture de la consultation.
            LoggerService.LogWarning("CONSULTATION", "Langue des emails non enregistrée : " + ex.Message);
            return profile;
        }
    }

    private static DateTime? ReadGeneratedAt(string body)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(body);
            return doc.RootElement.TryGetProperty("generatedAt", out var g) && g.TryGetDateTime(out var t)
                ? Utc(t) : null;
        }
        catch (System.Text.Json.JsonException) { return null; }
    }

    // ---- Sessions, raccourcis, déconnexion (CDC 3.6, 8.6, 6) ---------------

    public Task<List<SessionInfo>> SessionsAsync(CancellationToken ct = default)
        => Client.SessionsAsync(ct);

    public Task<string> ConfigurationAsync(string tenantId, CancellationToken ct = default)
        => Client.ConfigurationAsync(tenantId, ct);

    public Task<string> TakeoverCodeAsync(string tenantId, CancellationToken ct = default)
        => Client.TakeoverCodeAsync(tenantId, ct);

    public Task RevokeSessionAsync(string sessionId, CancellationToken ct = default)
        => Client.RevokeSessionAsync(sessionId, ct);

    public Task RevokeAllSessionsAsync(CancellationToken ct = default) => Client.RevokeAllSessionsAsync(ct);

    public async Task LogoutAsync(bool erase)
    {
        // Logout succeeds locally even when the server call fails, and the call is made only if a
        // refresh token exists.
        try { if (_client?.RefreshToken is not null) await _client.LogoutAsync(); }
        catch (CloudApiException) { /* hors ligne : la session locale tombe quand même */ }
        _store.DeleteSession();
        _client?.UseRefreshToken(null);
        _verifier = null;
        Email = null;
        IsLocked = false;
        Profile = null;
        Snapshots.Clear();
        // Only with erase are all stored data wiped; otherwise the cache files remain on the
        // device.
        if (erase) _store.EraseAll();
    }

    public void Dispose() => _client?.Dispose();
}

// ---- Préférences locales et session mémorisée ------------------------------

public sealed class ConsultationPreferences
{
    public string? ServerUrl { get; set; }
    /// <summary>
    /// The default lock delay is 15 minutes of inactivity.
    /// </summary>
    public int LockMinutes { get; set; } = 15;
    public bool WarningAcknowledged { get; set; }
    public string? LastEmail { get; set; }
    public string? LastTenantId { get; set; }
}

/// <summary>Session conservée sur l'appareil, chiffrée par l'appelant. Aucun mot de passe en clair.</summary>
public sealed record SavedSession(string Email, string RefreshToken, string PasswordVerifier, DateTime? LastOnlineUtc = null);
