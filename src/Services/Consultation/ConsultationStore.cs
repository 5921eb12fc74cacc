using System;
using System.IO;
using System.Text;
using System.Text.Json;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Services.Cloud;

namespace Mon_Gestionnaire_Pro.Services.Consultation;

/// <summary>
/// Mémoire locale de la consultation cloud — <c>%APPDATA%\MonGestionnairePro\consultation</c>.
/// </summary>
/// <remarks>
/// <para>
/// Deux classes de données, deux traitements. Le <b>secret</b> — le jeton d'une session de lecture
/// — est enveloppé par DPAPI utilisateur : il n'est lisible que par l'utilisateur Windows qui l'a
/// écrit. La <b>préférence</b> n'est pas un secret ; elle reste du JSON, éditable à la main pour le
/// support.
/// </para>
/// </remarks>
public sealed class ConsultationStore
{
    /// <summary>
    /// Noms des entrées. La session n'est <b>jamais</b> persistée en clair (§8). Seules des
    /// préférences restent en fichier lisible.
    /// </summary>
    private const string SessionName = "session";
    private const string ProfileName = "profil";

    /// <summary>Le secret de la session — persisté seulement si la politique l'autorise.</summary>
    private readonly ICloudSecretStore _secrets;
    /// <summary>Le profil de lecture et les pages lues.</summary>
    private readonly ICloudSecretStore _cache;

    /// <remarks>
    /// <see cref="_secrets"/> recevra le secret de la session. <see cref="_cache"/> recevra le
    /// profil de lecture et les pages lues.
    /// </remarks>
    public ConsultationStore(string folder, ICloudSecretStore secrets, ICloudSecretStore cache)
    {
        Folder = folder;
        _secrets = secrets;
        _cache = cache;
    }

    /// <summary>Dossier de travail de la consultation, sous le répertoire de données.</summary>
    public static string DefaultFolder =>
        Path.Combine(AppConfig.DataDirectory, "consultation");

    /// <summary>
    /// Le magasin propre à ce poste : protégé par DPAPI sous Windows, indisponible ailleurs.
    /// </summary>
    public static ConsultationStore CreateDefault()
    {
        // Off Windows both stores report themselves unsupported, so CanPersist is false and
        // SaveSession and SaveProfile write nothing; reads still go through Read and are treated
        // as absent.
        if (!OperatingSystem.IsWindows())
            return new ConsultationStore(DefaultFolder, new UnsupportedSecretStore(), new UnsupportedSecretStore());

        // Secrets and cache live in separate subfolders of Folder, so EraseAll's recursive delete
        // of Folder removes both along with preferences.json.
        var dossier = Path.Combine(DefaultFolder, "secrets");
        return new ConsultationStore(DefaultFolder,
            new DpapiSecretStore(dossier),
            new DpapiSecretStore(Path.Combine(DefaultFolder, "cache")));
    }

    /// <summary>Dossier du magasin.</summary>
    public string Folder { get; }

    /// <summary>Faux sur un système qui ne protège pas le secret — il ne sera pas gardé faute de pouvoir l'être (§8).</summary>
    public bool CanPersist => _secrets.IsSupported;

    // --- Préférences ---------------------------------------------------------------------------

    private string PreferencesPath => Path.Combine(Folder, "preferences.json");

    /// <summary>Charge les préférences, ou les valeurs par défaut.</summary>
    /// <remarks>
    /// Une préférence est rarement une erreur : si elle n'est pas lisible, on repart des valeurs par
    /// défaut.
    /// </remarks>
    public ConsultationPreferences LoadPreferences()
    {
        try
        {
            // A file holding the JSON literal null deserializes to null and also falls back to the
            // defaults.
            if (File.Exists(PreferencesPath))
                return JsonSerializer.Deserialize<ConsultationPreferences>(File.ReadAllText(PreferencesPath)) ?? new ConsultationPreferences();
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            // Illisible : on repart des valeurs par défaut.
        }
        return new ConsultationPreferences();
    }

    /// <summary>Enregistre les préférences.</summary>
    public void SavePreferences(ConsultationPreferences preferences)
    {
        Directory.CreateDirectory(Folder);
        // Indented output keeps the file readable by hand; CreateDirectory comes first because the
        // folder may not exist yet on a new machine.
        File.WriteAllText(PreferencesPath, JsonSerializer.Serialize(preferences,
            new JsonSerializerOptions { WriteIndented = true }));
    }

    // --- La session ----------------------------------------------------------------------------

    /// <summary>Charge la session de consultation, ou <c>null</c> si aucune n'est enregistrée.</summary>
    public SavedSession? LoadSession() => Read<SavedSession>(_secrets, SessionName);

    /// <summary>Enregistre la session &mdash; ou l&rsquo;oublie, si la politique le commande.</summary>
    public void SaveSession(SavedSession session)
    {
        // When the secret cannot be protected, the session is dropped rather than written
        // unprotected; an older saved session is not removed by this call.
        if (CanPersist)
            Write(_secrets, SessionName, session);
    }

    /// <summary>Efface la session, et le secret qu'elle portait.</summary>
    public void DeleteSession() => _secrets.Delete(SessionName);

    // --- Le profil de lecture ------------------------------------------------------------------

    /// <summary>Charge le profil de lecture enregistré, ou <c>null</c> s&rsquo;il n&rsquo;y en a pas.</summary>
    /// <remarks>
    /// Une donnée altérée est traitée comme l&rsquo;absence du profil : « rien d&rsquo;affichable ».
    /// </remarks>
    public OwnerProfile? LoadProfile() => Read<OwnerProfile>(_cache, ProfileName);

    /// <summary>Enregistre le profil de lecture &mdash; sauf si aucun stockage n&rsquo;est possible.</summary>
    public void SaveProfile(OwnerProfile profile)
    {
        if (_cache.IsSupported)
            Write(_cache, ProfileName, profile);
    }

    public CachedSnapshot? LoadSnapshot(string tenantId, string kind) => Read<CachedSnapshot>(_cache, SnapshotName(tenantId, kind));

    public void SaveSnapshot(string tenantId, CachedSnapshot snapshot)
    {
        // The entry is named from snapshot.Kind, so LoadSnapshot must be called with that same
        // kind to find it again.
        if (_cache.IsSupported) Write(_cache, SnapshotName(tenantId, snapshot.Kind), snapshot);
    }

    /// <summary>
    /// Efface tout : la session et le dossier de la consultation.
    /// </summary>
    public void EraseAll()
    {
        // The session is deleted through the secret store first, so it is also removed if that
        // store sits outside Folder.
        DeleteSession();
        if (Directory.Exists(Folder)) Directory.Delete(Folder, recursive: true);
    }

    /// <summary>
    /// Tenant id and kind are passed through Safe so the entry name holds only ASCII letters,
    /// digits, '_' and '-'. For example tenant "a/b" with kind "ventes" gives
    /// "instantane-a-b-ventes". Distinct inputs can collide: "a/b" and "a.b" map to the same name
    /// and share one snapshot.
    /// </summary>
    private static string SnapshotName(string tenantId, string kind) => "instantane-" + Safe(tenantId) + "-" + Safe(kind);

    private static string Safe(string value)
    {
        var builder = new StringBuilder();
        // Every other character, spaces and accented letters included, becomes '-', so the result
        // has the same length as the input; an empty value gives an empty segment.
        foreach (var character in value)
            builder.Append(char.IsAsciiLetterOrDigit(character) || character == '_' ? character : '-');
        return builder.ToString();
    }

    // --- Le transport, commun aux deux magasins ------------------------------------------------

    private static T? Read<T>(ICloudSecretStore store, string name) where T : class
    {
        try
        {
            // Une entrée absente rend null ; une entrée corrompue aussi.
            var protege = store.Load(name);
            // Only a JsonException is turned into null; an exception thrown by store.Load itself,
            // such as a failed unprotect or an I/O error, reaches the caller.
            return protege is null ? null : JsonSerializer.Deserialize<T>(protege, ConsultationClient.Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static void Write<T>(ICloudSecretStore store, string name, T value) =>
        store.Save(name, JsonSerializer.SerializeToUtf8Bytes(value, ConsultationClient.Json));
}

/// <summary>Verrou local — PBKDF2-SHA256 à 100 000 tours, sel de 16 octets.</summary>
public static class PasswordVerifier
{
    private const int Iterations = 100_000;

    private static int HashLength => 32;
    private static int SaltLength => 16;

    /// <summary>Forme <c>sel.empreinte</c>, tous deux en Base64.</summary>
    public static string Create(string password)
    {
        var salt = System.Security.Cryptography.RandomNumberGenerator.GetBytes(SaltLength);
        var hash = System.Security.Cryptography.Rfc2898DeriveBytes.Pbkdf2(
            password, salt, Iterations, System.Security.Cryptography.HashAlgorithmName.SHA256, HashLength);
        // Base64 never contains '.', so Verify can split on it and expect exactly two parts, e.g.
        // 16 salt bytes give 24 characters, then '.', then 44 characters for the 32-byte hash.
        return Convert.ToBase64String(salt) + "." + Convert.ToBase64String(hash);
    }

    /// <summary>Comparaison en temps constant — pas de sortie anticipée par caractère.</summary>
    public static bool Verify(string password, string verifier)
    {
        if (string.IsNullOrEmpty(password) || string.IsNullOrEmpty(verifier)) return false;
        var parts = verifier.Split('.');
        if (parts.Length != 2) return false;

        try
        {
            var salt = Convert.FromBase64String(parts[0]);
            var expected = Convert.FromBase64String(parts[1]);
            // The derived length follows the stored hash length rather than HashLength, so a
            // verifier made with another hash size can still be checked. Salt and iteration count
            // are read from or fixed by the verifier format, and must match Create.
            var actual = System.Security.Cryptography.Rfc2898DeriveBytes.Pbkdf2(
                password, salt, Iterations, System.Security.Cryptography.HashAlgorithmName.SHA256, expected.Length);
            // The comparison also returns false when the two lengths differ.
            return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(actual, expected);
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
