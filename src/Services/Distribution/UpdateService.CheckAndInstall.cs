using Microsoft.Data.Sqlite;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Performance;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Mon_Gestionnaire_Pro.Services.Distribution;

/// <summary>Vérification, téléchargement et lancement silencieux des mises à jour (Admin).</summary>
public static class UpdateService
{
    /// <summary>Autorisations Windows refusées (UAC) par le processus d'installation.</summary>
    private const int Win32ErrorCanceled = 1223;

    /// <summary>
    /// The pending-update file is written indented so it can be read by hand.
    /// </summary>
    private static readonly JsonSerializerOptions StagingJsonOptions = new() { WriteIndented = true };

    /// <summary>Clé publique Ed25519 (Base64, 32 octets) embarquée — clé privée jamais stockée dans le dépôt.</summary>
    public const string EmbeddedPublicKey = "5ibNnJ3yWXml9UFd+yVdVawR/x3ov9+zUnvv1e66Ozs=";

    /// <summary>Nom du fichier de travail décrivant une mise à jour téléchargée mais pas encore installée (anti-TOCTOU).</summary>
    public const string PendingUpdateFileName = "pending-update.json";

    /// <summary>Nombre maximal d'installations automatiques au démarrage pour une même version (anti-boucle infinie).</summary>
    public const int MaxAutoInstallAttempts = 2;

    /// <summary>Taille maximale acceptée pour le fichier <c>distribution.json</c> (téléchargement du serveur).</summary>
    public const int MaxManifestBytes = 256 * 1024;

    public const string AdminOnlyMessage = "Accès refusé : seul un administrateur peut rechercher et installer une mise à jour.";
    public const string CodeNotConfigured = "MAJ-01";
    public const string CodeInsecureUrl = "MAJ-02";
    public const string CodeNetwork = "MAJ-03";
    public const string CodeFormat = "MAJ-04";
    public const string CodeSignature = "MAJ-05";
    public const string CodeDowngrade = "MAJ-06";
    public const string CodeSha256 = "MAJ-07";
    public const string CodeAuthenticode = "MAJ-08";
    public const string CodeDownload = "MAJ-09";
    public const string CodeLaunch = "MAJ-10";
    public const string CodeDiskSpace = "MAJ-11";
    public const string CodeUnsupportedPlatform = "MAJ-12";
    public const string CodeUacCanceled = "MAJ-13";

    /// <summary>Dossier local de staging (sous <c>AppConfig.DataDirectory</c>).</summary>
    public static string DefaultStagingDirectory => Path.Combine(AppConfig.DataDirectory, "updates");

    public static string? LastStartupNotice { get; set; }

    /// <summary>Seul l'administrateur accède aux fonctions de mise à jour.</summary>
    public static bool CanUpdate(User? user) => user is { Actif: true, Role: "Administrateur" };

    public static void EnsureCanUpdate(User? user)
    {
        if (!CanUpdate(user)) throw new UnauthorizedAccessException(AdminOnlyMessage);
    }

    /// <summary>Vérification automatique (une fois par jour au démarrage) — activée par défaut.</summary>
    public static bool IsAutoCheckEnabled(AppDbContext? db = null)
        => SettingsStore.Get("UpdateAutoCheck", "True", db) != "False";

    public static void SetAutoCheck(bool enabled, User? user, AppDbContext? db = null)
    {
        EnsureCanUpdate(user);
        SettingsStore.Set("UpdateAutoCheck", enabled ? "True" : "False", db);
        AuditService.Log("Parametres", "UPDATE_AUTOCHECK",
            enabled
                ? "Vérification automatique des mises à jour activée"
                : "Vérification automatique des mises à jour désactivée",
            user: user, context: db);
    }

    /// <summary>Installation automatique au prochain démarrage — activée par défaut.</summary>
    public static bool IsAutoInstallOnStartupEnabled(AppDbContext? db = null)
        => SettingsStore.Get("UpdateAutoInstallOnStartup", "True", db) != "False";

    /// <param name="stagingDirectory">Dossier de staging (surcharge pour les tests).</param>
    public static void SetAutoInstallOnStartup(
        bool enabled, User? user, AppDbContext? db = null, string? stagingDirectory = null)
    {
        EnsureCanUpdate(user);
        SettingsStore.Set("UpdateAutoInstallOnStartup", enabled ? "True" : "False", db);
        var directory = stagingDirectory ?? DefaultStagingDirectory;
        var pending = LoadPendingUpdate(directory);
        if (pending is not null)
        {
            pending.AutoInstallOnNextStartup = enabled;
            if (enabled)
            {
                // La réactivation manuelle vaut confirmation : on repart d'un compteur sain.
                pending.Attempts = 0;
                pending.UacCancelCount = 0;
                pending.LastError = null;
            }
            SavePendingUpdate(pending, directory);
        }
        AuditService.Log("Parametres", "UPDATE_AUTOINSTALL",
            enabled
                ? "Installation automatique des mises à jour au prochain démarrage activée"
                : "Installation automatique des mises à jour au prochain démarrage désactivée",
            user: user, context: db);
    }

    public static bool ShouldAutoCheck(AppDbContext? db = null, DateTime? now = null)
    {
        if (!IsAutoCheckEnabled(db)) return false;
        if (string.IsNullOrWhiteSpace(AppInfo.UpdateManifestUrl)) return false;
        var last = SettingsStore.GetDate("LastUpdateCheck", db);
        if (last is null) return true;
        // The check runs at most once per local calendar day, not once every 24 hours. A check
        // late in the evening still allows another just after midnight.
        return last.Value.Date < (now ?? DateTime.Now).Date;
    }

    public static void MarkChecked(AppDbContext? db = null, DateTime? now = null)
        => SettingsStore.SetDate("LastUpdateCheck", now ?? DateTime.Now, db);

    /// <summary>HTTPS obligatoire ; HTTP uniquement en boucle locale pour les tests.</summary>
    private static bool IsAllowedUrl(string? url, UpdateOptions options)
    {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        if (uri.Scheme == Uri.UriSchemeHttps) return true;
        // Plain HTTP passes only when AllowInsecureHttp is set and the host is loopback. A remote
        // HTTP address is always refused.
        return options.AllowInsecureHttp && uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback;
    }

    private static HttpClient CreateClient(UpdateOptions options)
    {
        // disposeHandler: false lets an injected handler outlive each short-lived client, so it
        // can be shared across calls.
        var client = options.Handler is null ? new HttpClient() : new HttpClient(options.Handler, disposeHandler: false);
        client.Timeout = options.Timeout;
        // Every request carries the installed version in the User-Agent.
        client.DefaultRequestHeaders.UserAgent.ParseAdd("MonGestionnairePro/" + options.CurrentVersion);
        return client;
    }

    private static UpdateCheckResult Refused(string code, string message) => new()
    {
        Status = UpdateStatus.Refusee,
        Code = code,
        Message = message + "\n\nCode d'erreur : " + code
    };

    /// <summary>Télécharge puis vérifie le fichier <c>distribution.json</c> et en déduit l'état de mise à jour.</summary>
    public static async Task<UpdateCheckResult> CheckAsync(
        UpdateOptions? options = null, CancellationToken cancellationToken = default)
    {
        options ??= new UpdateOptions();
        if (string.IsNullOrWhiteSpace(options.ManifestUrl))
            return new UpdateCheckResult
            {
                Status = UpdateStatus.NonConfiguree,
                Code = CodeNotConfigured,
                Message = "Aucune adresse de mise à jour n'est configurée (fichier « distribution.json »). "
                        + "Le logiciel fonctionne normalement, sans mise à jour automatique."
            };
        if (!IsAllowedUrl(options.ManifestUrl, options))
            return Refused(CodeInsecureUrl, "L'adresse de mise à jour n'est pas une adresse sécurisée (HTTPS). "
                                            + "La vérification est annulée.");
        string json;
        try
        {
            using var client = CreateClient(options);
            using var response = await client.GetAsync(options.ManifestUrl, HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);
            // RequestMessage.RequestUri holds the address after redirects. A redirect from HTTPS
            // to HTTP, or to any address not allowed, is refused even though the first address was
            // HTTPS.
            if (response.RequestMessage?.RequestUri is { } finalUri && !IsAllowedUrl(finalUri.AbsoluteUri, options))
                return Refused(CodeInsecureUrl, "La redirection du fichier de mise à jour n'est pas sécurisée "
                                                + "(HTTPS). La vérification est annulée.");
            response.EnsureSuccessStatusCode();
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var ms = new MemoryStream();
            var buffer = new byte[8192];
            int read;
            while ((read = await stream.ReadAsync(buffer, cancellationToken)) > 0)
            {
                // The check is made before the write, so memory never holds more than
                // MaxManifestBytes (256 KiB). A reply of exactly that size is accepted.
                if (ms.Length + read > MaxManifestBytes)
                    return Refused(CodeFormat, "Le fichier de mise à jour reçu dépasse la taille autorisée. "
                                               + "La mise à jour est annulée.");
                ms.Write(buffer, 0, read);
            }
            json = Encoding.UTF8.GetString(ms.ToArray());
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            return new UpdateCheckResult
            {
                Status = UpdateStatus.Erreur,
                Code = CodeNetwork,
                Message = "La recherche de mise à jour n'a pas abouti : le serveur ne répond pas ou "
                          + "l'ordinateur n'est pas connecté à Internet. Le logiciel continue de fonctionner "
                          + "hors ligne.\n\nCode d'erreur : " + CodeNetwork
            };
        }

        UpdateManifest manifest;
        try { manifest = UpdateManifest.Parse(json); }
        catch (Exception ex) when (ex is JsonException or FormatException)
        {
            return Refused(CodeFormat, "Le fichier de mise à jour reçu est illisible. La mise à jour est annulée.");
        }
        return Evaluate(manifest, options);
    }

    /// <summary>Évalue un manifeste : signature, cohérence, refus d'un retour en arrière.</summary>
    public static UpdateCheckResult Evaluate(UpdateManifest manifest, UpdateOptions options)
    {
        if (!UpdateSignature.VerifyManifest(manifest, options.PublicKey))
            return Refused(CodeSignature, "La signature du fichier de mise à jour est invalide : il ne vient pas de "
                                          + "l'éditeur ou il a été modifié. La mise à jour est annulée.");
        // A SHA-256 value written in hex is 64 characters. A size of zero or less is refused,
        // which also keeps the later divisions by Size well defined.
        if (!AppInfo.IsValidVersion(manifest.Version) || manifest.Sha256.Trim().Length != 64 || manifest.Size <= 0)
            return Refused(CodeFormat, "Le fichier de mise à jour est incomplet (version, empreinte ou taille "
                                       + "manquante). La mise à jour est annulée.");
        if (!IsAllowedUrl(manifest.InstallerUrl, options))
            return Refused(CodeInsecureUrl, "L'adresse de l'installateur n'est pas une adresse sécurisée (HTTPS). "
                                            + "La mise à jour est annulée.");
        var comparison = AppInfo.CompareVersions(manifest.Version, options.CurrentVersion);
        // An older version is a refusal with an error code. An equal version is a normal "up to
        // date" result.
        if (comparison < 0)
            return Refused(CodeDowngrade, $"La version proposée ({manifest.Version}) est inférieure à la version "
                                          + $"installée ({options.CurrentVersion}). Elle est refusée.");
        if (comparison == 0)
            return new UpdateCheckResult
            {
                Status = UpdateStatus.AJour, Manifest = manifest,
                Message = "Le logiciel est à jour (version " + options.CurrentVersion + ")."
            };
        return new UpdateCheckResult
        {
            Status = UpdateStatus.Disponible, Manifest = manifest,
            Message = $"La version {manifest.Version} est disponible (version installée : {options.CurrentVersion})."
        };
    }

    public static string ComputeSha256(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// Vérifie que le fichier présent sur disque correspond exactement au manifeste (taille + SHA-256) puis
    /// à la signature Authenticode — contre un remplacement du fichier entre le téléchargement et
    /// l'installation, ou entre l'enregistrement de la mise à jour en attente et son démarrage.
    /// </summary>
    public static bool VerifyInstallerIntegrity(
        string path, UpdateManifest manifest, UpdateOptions options,
        out string failureCode, out string failureMessage)
    {
        failureCode = string.Empty;
        failureMessage = string.Empty;
        if (!File.Exists(path))
        {
            failureCode = CodeLaunch;
            failureMessage = "L'installateur téléchargé est introuvable.";
            return false;
        }
        var size = new FileInfo(path).Length;
        // The size is compared first, so a file of the wrong length is refused without hashing.
        // The hex case is ignored because ComputeSha256 returns lowercase.
        if (size != manifest.Size || !string.Equals(ComputeSha256(path), manifest.Sha256.Trim(),
                StringComparison.OrdinalIgnoreCase))
        {
            failureCode = CodeSha256;
            failureMessage = "Le fichier téléchargé ne correspond pas à la mise à jour annoncée "
                           + "(empreinte SHA-256 différente).";
            return false;
        }
        // Only Invalide is refused. Absente, for example on systems other than Windows or an
        // unsigned file, still passes once the checksum matches.
        if (options.AuthenticodeCheck(path) == AuthenticodeStatus.Invalide)
        {
            failureCode = CodeAuthenticode;
            failureMessage = "La signature numérique de l'installateur est invalide.";
            return false;
        }
        return true;
    }

    /// <summary>Refuse le téléchargement si l'espace disque libre est insuffisant.</summary>
    private static void EnsureSufficientDiskSpace(string directory, long installerSize, UpdateOptions options)
    {
        if (!options.CheckDiskSpace) return;
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(directory));
            if (string.IsNullOrEmpty(root)) return;
            DriveInfo drive = new(root);
            if (!drive.IsReady) return;
            // Réserve : au moins trois fois la taille de l'installateur, et au moins la taille plus la marge minimale.
            var required = Math.Max(installerSize * 3, installerSize + options.MinFreeSpaceBufferBytes);
            if (drive.AvailableFreeSpace < required)
                throw new UpdateException(CodeDiskSpace,
                    $"Espace disque insuffisant pour télécharger la mise à jour ({DatabaseMaintenanceService.FormatSize(required)} requis, "
                    + $"{DatabaseMaintenanceService.FormatSize(drive.AvailableFreeSpace)} disponibles). "
                    + "La mise à jour est annulée, rien n'a été installé.");
        }
        catch (UpdateException) { throw; }
        catch (Exception)
        {
            // Vérification d'espace disque impossible (lecteur réseau, API indisponible) : on n'empêche pas le
            // téléchargement pour autant — la vérification d'intégrité finale reste la garantie principale.
        }
    }

    /// <summary>
    /// Télécharge l'installateur, vérifie taille + SHA-256 + Authenticode. Le fichier n'est renommé qu'après succès.
    /// Reprise automatique sur coupure réseau via HTTP Range (si l'hôte prend en charge <c>Range</c>).
    /// </summary>
    public static async Task<string> DownloadAndVerifyAsync(UpdateManifest manifest,
        UpdateOptions? options = null, IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        options ??= new UpdateOptions();
        var check = Evaluate(manifest, options);
        // The manifest is evaluated again here: signature, format, HTTPS and a version above the
        // current one. Callers can pass any UpdateManifest object, not only one that CheckAsync
        // just accepted.
        if (check.Status != UpdateStatus.Disponible) throw new UpdateException(check.Code, check.Message);
        if (!options.IsCurrentPlatformSupported(manifest))
            throw new UpdateException(CodeUnsupportedPlatform,
                "La mise à jour automatique directe concerne uniquement Windows. Téléchargez la version "
                + manifest.Version + " pour votre système sur le site officiel.");

        Directory.CreateDirectory(options.DownloadDirectory);
        var target = Path.Combine(options.DownloadDirectory, AppInfo.InstallerFileName(manifest.Version));
        var partPath = target + ".part";

        // Réutilisation d'un téléchargement complet déjà valide (ex. nouvelle tentative après échec UAC).
        if (File.Exists(target))
        {
            // A full installer left by an earlier run is reused only if it still matches this
            // manifest. A file that does not match is deleted and downloaded again.
            if (VerifyInstallerIntegrity(target, manifest, options, out _, out _))
            {
                TryDelete(partPath);
                progress?.Report(1);
                return target;
            }
            TryDelete(target);
        }

        EnsureSufficientDiskSpace(options.DownloadDirectory, manifest.Size, options);

        var maxAttempts = Math.Max(1, options.MaxRetries);
        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                // Taille déjà téléchargée dans le .part → demande de reprise (HTTP Range), sinon on repart à zéro.
                var existingOffset = File.Exists(partPath) ? new FileInfo(partPath).Length : 0L;
                if (existingOffset > manifest.Size)
                {
                    // Fichier .part trop gros → corrompu, on recommence proprement.
                    TryDelete(partPath);
                    existingOffset = 0L;
                }

                // A part that already has exactly the announced size skips the network and goes
                // straight to verification. This covers a crash between the last write and the
                // rename.
                if (existingOffset < manifest.Size)
                {
                    using var client = CreateClient(options);
                    // The overall HttpClient timeout would cap the full body transfer. The header
                    // wait and idle reads are limited by their own CancelAfter calls instead.
                    client.Timeout = Timeout.InfiniteTimeSpan; // le délai de lecture est géré par CancelAfter, pas HttpClient

                    using var request = new HttpRequestMessage(HttpMethod.Get, manifest.InstallerUrl);
                    if (existingOffset > 0) request.Headers.Range = new RangeHeaderValue(existingOffset, null);

                    using var headerCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    // Délai d'attente des en-têtes de réponse.
                    headerCts.CancelAfter(options.Timeout);
                    using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead,
                        headerCts.Token);

                    // Redirection : refuser tout changement de schéma HTTPS→HTTP en cours de route.
                    if (response.RequestMessage?.RequestUri is { } finalInstallerUri
                        && !IsAllowedUrl(finalInstallerUri.AbsoluteUri, options))
                        throw new UpdateException(CodeInsecureUrl,
                            WithCancellationNotice("La redirection de l'installateur n'est pas sécurisée (HTTPS)."));

                    // 416 = Range invalide (fichier .part plus grand que l'original, ou version modifiée) :
                    // on supprime le .part et on recommence sur la prochaine boucle.
                    if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable && existingOffset > 0)
                    {
                        TryDelete(partPath);
                        // Continue moves to the next loop pass, so a 416 uses one attempt. The
                        // retry delay is skipped because the next request restarts from byte zero.
                        continue;
                    }

                    // 4xx = refus définitif du serveur (manifeste erroné, fichier supprimé) — pas de tentative.
                    var statusCode = (int)response.StatusCode;
                    // Any 4xx is treated as final, except 408 and 429, which may clear on their
                    // own and go through EnsureSuccessStatusCode into the retry path. A 5xx is
                    // also retried.
                    if (statusCode is >= 400 and < 500
                        && response.StatusCode is not HttpStatusCode.RequestTimeout
                        && statusCode != 429)
                        throw new UpdateException(CodeDownload,
                            WithCancellationNotice("Le téléchargement de la mise à jour a échoué : vérifiez la connexion Internet "
                                 + "puis réessayez."));

                    response.EnsureSuccessStatusCode();

                    // Si on a demandé une reprise mais que le serveur répond 200 OK (pas de prise en charge Range),
                    // on repart à zéro pour ne pas concaténer deux réponses.
                    var resuming = existingOffset > 0 && response.StatusCode == HttpStatusCode.PartialContent;
                    // A 206 starting at another byte than the local length would leave a gap or
                    // overlap, so it is treated as a full restart. When the Content-Range header
                    // has no From, the server's answer is trusted.
                    if (resuming && response.Content.Headers.ContentRange?.From is { } from && from != existingOffset)
                        resuming = false;

                    // When resuming, progress starts from the bytes already on disk. For example,
                    // 30 MB kept out of 100 MB reports 0.3 before the first new chunk.
                    var total = resuming ? existingOffset : 0L;
                    if (resuming) progress?.Report(Math.Min(1, total / (double)manifest.Size));

                    await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
                    await using var destination = new FileStream(partPath,
                        resuming ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None,
                        bufferSize: 81920, useAsync: true);
                    var buffer = new byte[81920];
                    while (true)
                    {
                        // A fresh linked source for each read makes ReadIdleTimeout a limit on
                        // silence between chunks, not on the whole transfer. A slow but steady
                        // download of a large installer is not cut off.
                        using var readCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                        readCts.CancelAfter(options.ReadIdleTimeout);
                        var read = await source.ReadAsync(buffer, readCts.Token);
                        if (read <= 0) break;
                        total += read;
                        // The check runs before the write, so the part file never grows past the
                        // announced size. An oversize reply is refused as a checksum mismatch and
                        // both files are deleted by the UpdateException catch.
                        if (total > manifest.Size)
                            throw new UpdateException(CodeSha256,
                                WithCancellationNotice("Le fichier téléchargé ne correspond pas à la mise à jour annoncée "
                                     + "(taille différente)."));
                        await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                        progress?.Report(Math.Min(1, total / (double)manifest.Size));
                    }
                    await destination.FlushAsync(cancellationToken);
                }

                if (!VerifyInstallerIntegrity(partPath, manifest, options,
                        out var failureCode, out var failureMessage))
                {
                    // Le .part ne correspond pas encore à l'annonce (souvent une coupure en cours de transfert) :
                    // on conserve le .part sur disque pour une reprise ultérieure, sauf si on a déjà fait toutes
                    // les tentatives disponibles.
                    var partSize = File.Exists(partPath) ? new FileInfo(partPath).Length : 0L;
                    // An incomplete part is kept so the next pass can ask for a Range from its
                    // end. A full-size part that still fails the checks is not retried, because
                    // downloading it again would most likely give the same bytes.
                    if (partSize < manifest.Size && attempt < maxAttempts)
                    {
                        // Incomplet — on tente une reprise ou un nouveau transfert complet.
                        await DelayRetryAsync(options.RetryDelay, attempt, cancellationToken);
                        continue;
                    }
                    throw new UpdateException(failureCode, WithCancellationNotice(failureMessage));
                }

                // The rename happens only after size, SHA-256 and Authenticode pass. The final
                // installer name therefore never points at unverified content.
                File.Move(partPath, target, overwrite: true);
                progress?.Report(1);
                return target;
            }
            catch (UpdateException)
            {
                TryDelete(partPath);
                TryDelete(target);
                throw;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                TryDelete(partPath);
                throw;
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or OperationCanceledException)
            {
                if (attempt >= maxAttempts)
                {
                    TryDelete(partPath);
                    throw new UpdateException(CodeDownload, WithCancellationNotice(
                        "Le téléchargement de la mise à jour a échoué : vérifiez la connexion Internet puis "
                        + "réessayez."));
                }
                // Backoff léger avant la tentative suivante (reprise HTTP Range). Zéro en test (RetryDelay = Zero).
                await DelayRetryAsync(options.RetryDelay, attempt, cancellationToken);
            }
        }
        // This is reached only when the last pass ended with a 416 continue, since every other
        // path returns or throws.
        throw new UpdateException(CodeDownload, WithCancellationNotice(
            "Le téléchargement de la mise à jour a échoué : vérifiez la connexion Internet puis réessayez."));
    }

    private static Task DelayRetryAsync(TimeSpan baseDelay, int attempt, CancellationToken ct)
        => baseDelay <= TimeSpan.Zero
            ? Task.CompletedTask
            : Task.Delay(Math.Min(15_000, (int)(baseDelay.TotalMilliseconds * attempt)), ct);

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    #region Mise à jour en attente (anti-TOCTOU + installation automatique au démarrage)

    /// <summary>Chemin du fichier de suivi de la mise à jour en attente d'installation.</summary>
    public static string PendingUpdateFilePath(string? stagingDirectory = null)
        => Path.Combine(stagingDirectory ?? DefaultStagingDirectory, PendingUpdateFileName);

    private static bool IsPathWithinDirectory(string filePath, string allowedDirectory)
    {
        if (string.IsNullOrWhiteSpace(filePath) || string.IsNullOrWhiteSpace(allowedDirectory)) return false;
        try
        {
            var fullFile = Path.GetFullPath(filePath);
            var fullDir = Path.GetFullPath(allowedDirectory).TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var comparison = OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;
            return fullFile.StartsWith(fullDir, comparison);
        }
        catch { return false; }
    }

    /// <summary>Enregistre une mise à jour téléchargée et vérifiée, en attente d'installation au prochain démarrage.</summary>
    /// <param name="stagingDirectory">Dossier de staging (par défaut le dossier de <c>installerPath</c>).</param>
    public static PendingUpdateState StagePendingUpdate(
        UpdateManifest manifest, string installerPath, bool autoInstallOnNextStartup = true,
        string? stagingDirectory = null)
    {
        var directory = stagingDirectory ?? Path.GetDirectoryName(installerPath) ?? DefaultStagingDirectory;
        Directory.CreateDirectory(directory);

        // On préserve le compteur de tentatives déjà consommées pour CETTE version (anti-boucle
        // infinie) ainsi que le nombre de refus UAC — un nouveau téléchargement ne repart pas à zéro
        // si on retombe exactement sur la même situation.
        var previous = LoadPendingUpdate(directory);
        // Versions are compared as text, ignoring case. A different version string starts from
        // zero counters.
        var sameVersion = previous is not null && string.Equals(previous.Manifest.Version, manifest.Version,
            StringComparison.OrdinalIgnoreCase);
        var previousAttempts = sameVersion ? previous!.Attempts : 0;
        var previousUac = sameVersion ? previous!.UacCancelCount : 0;
        // Auto-désactivation si l'utilisateur a déjà refusé deux fois l'autorisation
        // Windows (UAC) ou consommé ses deux tentatives pour cette même version.
        var autoOn = autoInstallOnNextStartup
                     && (!sameVersion
                         || (previous!.AutoInstallOnNextStartup
                             && previousAttempts < MaxAutoInstallAttempts
                             && previousUac < 2));

        var state = new PendingUpdateState
        {
            Manifest = manifest,
            InstallerPath = installerPath,
            StagedAtUtc = DateTime.UtcNow,
            Attempts = previousAttempts,
            UacCancelCount = previousUac,
            AutoInstallOnNextStartup = autoOn,
            LastError = sameVersion && !autoOn ? previous!.LastError : null,
            LastAttemptUtc = previous?.LastAttemptUtc
        };
        SavePendingUpdate(state, directory);
        return state;
    }

    public static void SavePendingUpdate(PendingUpdateState state, string? stagingDirectory = null)
    {
        var directory = stagingDirectory ?? Path.GetDirectoryName(state.InstallerPath) ?? DefaultStagingDirectory;
        Directory.CreateDirectory(directory);
        var path = PendingUpdateFilePath(directory);
        var tempPath = path + ".tmp";
        // Writing to a .tmp file and then moving it over the real file means a crash mid-write
        // leaves either the old JSON or the new one, never a cut-off file.
        File.WriteAllText(tempPath, JsonSerializer.Serialize(state, StagingJsonOptions), Encoding.UTF8);
        File.Move(tempPath, path, overwrite: true);
    }

    /// <summary>Lit le fichier de mise à jour en attente ; <c>null</c> si absent ou illisible (auto-nettoyage).</summary>
    public static PendingUpdateState? LoadPendingUpdate(string? stagingDirectory = null)
    {
        var path = PendingUpdateFilePath(stagingDirectory);
        if (!File.Exists(path)) return null;
        try
        {
            var state = JsonSerializer.Deserialize<PendingUpdateState>(File.ReadAllText(path, Encoding.UTF8));
            // A file that parses but lacks a version or an installer path is treated as absent but
            // kept on disk. Only a file that fails to parse or read is deleted.
            if (state?.Manifest is null || string.IsNullOrWhiteSpace(state.Manifest.Version)
                || string.IsNullOrWhiteSpace(state.InstallerPath)) return null;
            return state;
        }
        catch (Exception) { TryDelete(path); return null; }
    }

    /// <summary>Retire la mise à jour en attente (fichier de suivi et, optionnellement, l'installateur).</summary>
    public static void ClearPendingUpdate(string? stagingDirectory = null, bool deleteInstaller = false)
    {
        var directory = stagingDirectory ?? DefaultStagingDirectory;
        var state = LoadPendingUpdate(directory);
        TryDelete(PendingUpdateFilePath(directory));
        if (deleteInstaller && state is not null)
        {
            TryDelete(state.InstallerPath);
            TryDelete(state.InstallerPath + ".part");
        }
    }

    /// <summary>
    /// Nettoie les fichiers de staging obsolètes : installateurs (.exe), fichiers partiels (.part) et
    /// temporaires (.tmp) déjà installés ou abandonnés. Conserve seulement la mise à jour non encore
    /// installée (déclarée dans <see cref="PendingUpdateFileName"/>).
    /// </summary>
    public static int CleanupStaleUpdateFiles(string? stagingDirectory = null, string? currentVersion = null)
    {
        var directory = stagingDirectory ?? DefaultStagingDirectory;
        if (!Directory.Exists(directory)) return 0;
        var version = currentVersion ?? AppInfo.Version;

        var pending = LoadPendingUpdate(directory);
        // Fichier protégé uniquement s'il correspond à une vraie mise à jour future.
        string? protectedInstaller = null;
        // The installer is protected only when the pending version is above the current one. A
        // pending file for an installed or older version is deleted, and its .exe is then removed
        // by the loop.
        if (pending is not null && AppInfo.CompareVersions(pending.Manifest.Version, version) > 0)
        {
            protectedInstaller = Path.GetFullPath(pending.InstallerPath);
        }
        else if (pending is not null)
        {
            TryDelete(PendingUpdateFilePath(directory)); // désormais obsolète
        }

        var removed = 0;
        try
        {
            foreach (var file in Directory.EnumerateFiles(directory))
            {
                var fileName = Path.GetFileName(file);
                // The pending file is skipped by name because it may have been kept above. Files
                // with other extensions are never touched.
                if (string.Equals(fileName, PendingUpdateFileName, StringComparison.OrdinalIgnoreCase)) continue;
                if (protectedInstaller is not null
                    && string.Equals(Path.GetFullPath(file), protectedInstaller, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (!fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                    && !fileName.EndsWith(".part", StringComparison.OrdinalIgnoreCase)
                    && !fileName.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) continue;
                TryDelete(file);
                // The count includes only files that are really gone, since TryDelete hides
                // locked-file failures.
                if (!File.Exists(file)) removed++;
            }
        }
        catch (Exception) { /* nettoyage best-effort : ne doit jamais bloquer le démarrage */ }
        return removed;
    }

    /// <summary>
    /// Démarrage : si une mise à jour a été téléchargée et vérifiée lors d'une session précédente (et que
    /// l'option automatique est active), relit le fichier de suivi, vérifie de nouveau l'intégrité du fichier
    /// sur disque (taille + SHA-256 + Authenticode → ferme la fenêtre de substitution), sauvegarde la base,
    /// puis lance l'installateur Inno Setup en silencieux.
    /// Toute anomalie (version invalide, erreur UAC, lancement impossible, fichier compromis)
    /// arrête la procédure proprement : le logiciel démarre normalement ou signale l'anomalie de façon claire.
    /// </summary>
    public static StartupUpdateOutcome TryApplyPendingUpdateAtStartup(
        UpdateOptions? options = null, Func<ProcessStartInfo, bool>? launcher = null,
        Action? releaseMutexes = null, Action? reacquireMutexes = null,
        Func<UpdateManifest, Task<string>>? preInstallBackupAsync = null)
    {
        options ??= new UpdateOptions();
        var staging = options.DownloadDirectory;
        var pending = LoadPendingUpdate(staging);
        if (pending is null)
        {
            // Pas de mise à jour planifiée — nettoyage simple des éventuels anciens fichiers de staging
            CleanupStaleUpdateFiles(staging, options.CurrentVersion);
            // With no pending update, only old staging files are removed.
            return new StartupUpdateOutcome { Status = StartupUpdateStatus.None };
        }

        var version = pending.Manifest.Version;

        // Cas 1 : la version en attente est déjà installée (ou plus ancienne que la version courante)
        if (AppInfo.CompareVersions(version, options.CurrentVersion) <= 0)
        {
            ClearPendingUpdate(staging, deleteInstaller: true);
            CleanupStaleUpdateFiles(staging, options.CurrentVersion);
            return new StartupUpdateOutcome
                { Status = StartupUpdateStatus.CleanedAlreadyInstalled, Version = version };
        }

        // Cas 2 : l'utilisateur a désactivé l'installation automatique dans les Paramètres
        if (!pending.AutoInstallOnNextStartup)
        {
            return new StartupUpdateOutcome { Status = StartupUpdateStatus.SkippedDisabled, Version = version };
        }

        // Cas 3 : plateforme non supportée pour l'installation directe
        if (!options.IsCurrentPlatformSupported(pending.Manifest))
        {
            // The installer cannot run on this platform, so it is deleted along with the record.
            ClearPendingUpdate(staging, deleteInstaller: true); // Ne peut pas installer, on nettoie
            return new StartupUpdateOutcome { Status = StartupUpdateStatus.None, Version = version };
        }

        // Cas 4 : garde-fou anti-boucle — trop de tentatives infructueuses pour cette version
        if (pending.Attempts >= MaxAutoInstallAttempts)
        {
            pending.AutoInstallOnNextStartup = false;
            pending.LastError = $"Installation automatique suspendue après {pending.Attempts} tentatives infructueuses.";
            SavePendingUpdate(pending, staging);
            LoggerService.LogWarning("MISE-A-JOUR",
                $"Garde-fou anti-boucle activé pour la version {version} ({pending.Attempts} tentatives).");
            return new StartupUpdateOutcome
            {
                Status = StartupUpdateStatus.AbortedMaxAttempts, Version = version,
                Message = $"La mise à jour {version} n'a pas pu s'installer automatiquement après {pending.Attempts} essais. "
                        + $"Ouvrez Paramètres > Général > Mises à jour pour réessayer manuellement."
            };
        }

        // Cas 5 : vérification d'intégrité du fichier à l'instant T (anti-TOCTOU). Tout échec :
        // mise à jour annulée, démarrage normal, journal d'erreur.
        var evaluation = Evaluate(pending.Manifest, options);
        var failureMessage = string.Empty;
        // The containment check comes first. When it fails, ClearPendingUpdate is told not to
        // delete the installer, so a path outside the staging folder written in the JSON is never
        // removed.
        var installerPathAllowed = IsPathWithinDirectory(pending.InstallerPath, staging);
        if (!installerPathAllowed || evaluation.Status != UpdateStatus.Disponible
            || !VerifyInstallerIntegrity(pending.InstallerPath, pending.Manifest, options,
                out _, out failureMessage))
        {
            // Whatever failed, the tracking file is dropped so the same refused update is not
            // tried again at each startup.
            ClearPendingUpdate(staging, deleteInstaller: installerPathAllowed);
            var reason = !installerPathAllowed
                ? "Le chemin de l'installateur sort du dossier de mise à jour autorisé."
                : evaluation.Status != UpdateStatus.Disponible
                    ? evaluation.Message
                    : failureMessage;
            LoggerService.LogError("SECURITY", "Mise à jour en attente " + version
                + " refusée au démarrage (anti-TOCTOU) : " + reason);
            return new StartupUpdateOutcome
            {
                Status = StartupUpdateStatus.AbortedInvalidIntegrity, Version = version,
                Message = $"La mise à jour {version} en attente a été annulée car le fichier a été modifié ou supprimé "
                        + "avant installation."
            };
        }

        // Cas 6 : sauvegarde de la base, notes de version et journal d'audit AVANT d'installer
        string? backupPath = null;
        try
        {
            if (preInstallBackupAsync is not null)
            {
                // This is a synchronous startup path, so the backup delegate is blocked on with
                // GetResult. Any exception lands in the catch below and does not stop the install.
                backupPath = preInstallBackupAsync(pending.Manifest).GetAwaiter().GetResult();
            }
            else if (File.Exists(AppDbContext.DatabasePath))
            {
                var backup = BackupService.CreateBackupAsync(
                        "AvantOperation", $"Sauvegarde automatique avant mise à jour vers la version {version}")
                    .GetAwaiter().GetResult();
                backupPath = backup.CheminLocal;
                SettingsStore.Set("PendingReleaseNotes", $"{version}\n{pending.Manifest.Notes}");
                AuditService.Log("Parametres", "UPDATE_AUTO_INSTALL",
                    $"Mise à jour automatique au démarrage : version {options.CurrentVersion} vers {version}",
                    null, null,
                    new
                    {
                        AncienneVersion = options.CurrentVersion, NouvelleVersion = version,
                        Sha256 = pending.Manifest.Sha256, Sauvegarde = backupPath
                    });
                // Pooled SQLite connections hold the database file open. Clearing them lets the
                // installer replace or touch files next to it.
                SqliteConnection.ClearAllPools();
            }
        }
        catch (Exception ex)
        {
            // Pas de sauvegarde possible (disque plein, IO) — on continue quand même l'installation
            // pour ne pas bloquer indéfiniment le démarrage.
            LoggerService.LogException(ex, "UpdateService.TryApplyPendingUpdateAtStartup - PreBackup");
        }

        // Cas 7 : lancement de l'installateur Inno Setup (installation silencieuse),
        // résultat remonté explicitement au lieu d'avaler les erreurs.
        pending.Attempts++;
        pending.LastAttemptUtc = DateTime.UtcNow;
        pending.LastError = null;
        // The save must come before releaseMutexes and the launch. The process may be replaced
        // right after Process.Start, and anything not yet on disk would be lost.
        SavePendingUpdate(pending, staging);

        // Empêche la sauvegarde de fermeture pendant la mise à jour
        App.SkipExitBackupForUpdate = true;

        // Libère les ressources (verrous, instance unique) juste avant d'installer
        if (releaseMutexes is not null) releaseMutexes();

        // UseShellExecute is true, so Windows can show the elevation prompt. A refused prompt
        // surfaces as Win32Exception 1223.
        var startInfo = CreateInstallerStartInfo(pending.InstallerPath);
        try
        {
            // An injected launcher replaces Process.Start. A false return counts the same as
            // Process.Start returning null.
            var started = launcher is not null ? launcher(startInfo) : Process.Start(startInfo) is not null;
            if (!started)
            {
                pending.LastError = "Le processus d'installation n'a pas démarré.";
                SavePendingUpdate(pending, staging);

                // Processus non démarré : on reprend la main sur ses verrous pour que le logiciel
                // puisse repasser aux initialisations classiques.
                App.SkipExitBackupForUpdate = false;
                if (reacquireMutexes is not null) reacquireMutexes();

                return new StartupUpdateOutcome
                    { Status = StartupUpdateStatus.AbortedLaunchFailed, Version = version,
                      Message = $"L'installateur de la version {version} n'a pas pu être lancé au démarrage." };
            }

            LoggerService.Log("MISE-A-JOUR", $"Installation automatique au démarrage lancée vers {version} "
                                            + $"(tentative {pending.Attempts}). Sauvegarde : {backupPath ?? "aucune"}");
            return new StartupUpdateOutcome { Status = StartupUpdateStatus.Launched, Version = version };
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == Win32ErrorCanceled)
        {
            // The counter was raised before the launch, so taking it back here means a refused UAC
            // prompt does not use up one of the MaxAutoInstallAttempts. Only UacCancelCount grows,
            // and the second refusal turns automatic install off.
            pending.Attempts = Math.Max(0, pending.Attempts - 1); // un refus UAC ne consomme pas une vraie tentative
            pending.UacCancelCount++;
            if (pending.UacCancelCount >= 2)
            {
                pending.AutoInstallOnNextStartup = false;
                pending.LastError = "Installation automatique suspendue après plusieurs refus d'autorisation "
                                  + "administrateur Windows (UAC).";
            }
            else
            {
                pending.LastError = "Autorisation administrateur Windows refusée.";
            }
            SavePendingUpdate(pending, staging);

            // L'installateur n'a pas pu démarrer (refus UAC) : on rend les ressources
            // pour que le logiciel continue normalement, comme avant l'essai d'installation.
            App.SkipExitBackupForUpdate = false;
            if (reacquireMutexes is not null) reacquireMutexes();

            LoggerService.LogWarning("MISE-A-JOUR", $"Autorisation UAC refusée au démarrage pour la version {version} "
                                                   + $"(refus #{pending.UacCancelCount}).");
            return new StartupUpdateOutcome { Status = StartupUpdateStatus.AbortedUacCanceled, Version = version,
                Message = $"L'installation de la version {version} a été reportée (autorisation Windows annulée)." };
        }
        catch (Exception ex)
        {
            pending.LastError = ex.Message;
            SavePendingUpdate(pending, staging);
            App.SkipExitBackupForUpdate = false;
            if (reacquireMutexes is not null) reacquireMutexes();
            LoggerService.LogException(ex, "UpdateService.TryApplyPendingUpdateAtStartup - Launch");
            return new StartupUpdateOutcome { Status = StartupUpdateStatus.AbortedLaunchFailed, Version = version,
                Message = $"L'installation de la version {version} a échoué au démarrage : {ex.Message}" };
        }
    }

    /// <summary>
    /// Construit la commande silencieuse de l'installateur Inno Setup. Le drapeau <c>/MISEAJOUR</c> identifie
    /// l'origine de l'installation.
    /// </summary>
    public static ProcessStartInfo CreateInstallerStartInfo(string installerPath) => new(installerPath)
    {
        Arguments = "/SILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /MISEAJOUR",
        UseShellExecute = true
    };

    /// <summary>Identifiant de l'action WINTRUST_ACTION_GENERIC_VERIFY_V2 (vérification Authenticode).</summary>
    private static readonly Guid ActionGenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>
    /// Sauvegarde, consigne, puis lance l'installateur en mode silencieux (manuel depuis les Paramètres),
    /// avec les drapeaux de <see cref="CreateInstallerStartInfo"/>.
    /// <para>Échec UAC / lancement : ressources rendues, sauvegarde préalable conservée, mise à jour en attente
    /// inchangée.</para>
    /// </summary>
    public static async Task<string> PrepareInstallAsync(
        UpdateManifest manifest, string installerPath, User? user, Func<ProcessStartInfo, bool>? launcher = null,
        AppDbContext? existingDb = null, UpdateOptions? options = null,
        Action? beforeLaunchReleaseResources = null, Action? reacquireResourcesOnFailure = null)
    {
        EnsureCanUpdate(user);

        // Re-vérification immédiate du fichier avant l'installation : anti-TOCTOU, anti-rétrogradation,
        // anti-faux fichier. Toute anomalie → pas d'installation.
        var immediateOptions = options ?? new UpdateOptions();
        var evaluation = Evaluate(manifest, immediateOptions);
        if (evaluation.Status != UpdateStatus.Disponible)
        {
            LoggerService.LogError("SECURITY", "Installation immédiate refusée (manifeste non valide) : "
                + evaluation.Message);
            // A non-available result with no code, such as "up to date", is reported under the
            // signature code.
            throw new UpdateException(string.IsNullOrEmpty(evaluation.Code) ? CodeSignature : evaluation.Code,
                evaluation.Message);
        }
        // The installer must sit inside the download folder of these options before it is hashed
        // or launched.
        if (!IsPathWithinDirectory(installerPath, immediateOptions.DownloadDirectory))
        {
            LoggerService.LogError("SECURITY", "Installation immédiate refusée : chemin hors dossier de staging ("
                + installerPath + ").");
            throw new UpdateException(CodeLaunch,
                "Le chemin de l'installateur n'est pas autorisé. La mise à jour est annulée, rien n'a été installé.");
        }
        if (!File.Exists(installerPath))
            throw new UpdateException(CodeLaunch,
                "L'installateur téléchargé est introuvable. La mise à jour est annulée.");
        if (!VerifyInstallerIntegrity(installerPath, manifest, immediateOptions, out var integrityCode, out var integrityMessage))
        {
            // A file that fails the checks is deleted here, so the next attempt downloads it
            // again.
            TryDelete(installerPath);
            throw new UpdateException(integrityCode, integrityMessage
                + " La mise à jour est annulée, rien n'a été installé.");
        }

        // Sauvegarde BDD + sauvegarde cloud avant l'installation
        var backup = await BackupService.CreateBackupAsync(
                "AvantOperation", $"Sauvegarde avant mise à jour vers la version {manifest.Version}",
                sourceDb: existingDb);
        // Cloud backup, CloudSync stop and restart, and pool clearing happen only when the method
        // owns its database access. A caller that passes a context keeps control of those.
        if (existingDb is null) await Cloud.CloudSync.BackupBeforeUpdateAsync();

        // Consignation : note de version à afficher au prochain démarrage, journal d'audit.
        SettingsStore.Set("PendingReleaseNotes", $"{manifest.Version}\n{manifest.Notes}", existingDb);
        AuditService.Log("Parametres", "UPDATE_INSTALL",
            $"Mise à jour lancée : version {AppInfo.Version} vers {manifest.Version}",
            null, null,
            new
            {
                AncienneVersion = AppInfo.Version, NouvelleVersion = manifest.Version,
                Sha256 = manifest.Sha256, Sauvegarde = backup.CheminLocal
            },
            user: user, context: existingDb);
        LoggerService.Log("MISE-A-JOUR", $"Installation de la version {manifest.Version} lancée par {user!.Nom} "
                                        + $"(#{user.Id}). Sauvegarde préalable : {backup.CheminLocal}");

        // Empêche la sauvegarde de fermeture pendant la mise à jour
        App.SkipExitBackupForUpdate = true;

        // Libère les verrous (CloudSync, pool SQLite) juste avant de lancer l'installateur.
        if (existingDb is null)
        {
            try { Cloud.CloudSync.Stop(); } catch { }
            try { SqliteConnection.ClearAllPools(); } catch { }
        }

        // Ressources internes libérées juste avant de lancer l'installateur :
        // une erreur ci-dessous permet de reprendre la main dessus.
        beforeLaunchReleaseResources?.Invoke();

        var startInfo = CreateInstallerStartInfo(installerPath);
        try
        {
            var started = launcher is not null ? launcher(startInfo) : Process.Start(startInfo) is not null;
            if (!started)
            {
                ResumeAfterFailedInstallerLaunch(reacquireResourcesOnFailure, existingDb);
                throw new UpdateException(CodeLaunch,
                    "L'installateur n'a pas pu être lancé. La mise à jour est annulée, rien n'a été installé.");
            }
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == Win32ErrorCanceled)
        {
            ResumeAfterFailedInstallerLaunch(reacquireResourcesOnFailure, existingDb);
            throw new UpdateException(CodeUacCanceled,
                "L'installation a été annulée (autorisation administrateur Windows refusée).");
        }
        catch (Exception ex) when (ex is not UpdateException)
        {
            ResumeAfterFailedInstallerLaunch(reacquireResourcesOnFailure, existingDb);
            throw new UpdateException(CodeLaunch,
                "L'installateur n'a pas pu être lancé (" + ex.Message + "). La mise à jour est annulée, "
                + "rien n'a été installé.");
        }
        // The pending record is cleared only after a launch succeeds. On failure it stays
        // unchanged for a later try.
        ClearPendingUpdate(Path.GetDirectoryName(installerPath)); // plus d'installation automatique au prochain démarrage
        return backup.CheminLocal;
    }

    /// <summary>L'installateur n'a pas pu démarrer : les ressources internes sont
    /// rendues pour que le logiciel reste utilisable, comme avant l'essai d'installation.</summary>
    private static void ResumeAfterFailedInstallerLaunch(Action? reacquireResourcesOnFailure, AppDbContext? existingDb)
    {
        App.SkipExitBackupForUpdate = false;
        // Failures while taking resources back are swallowed, so the UpdateException from the
        // launch failure is what reaches the caller.
        try { reacquireResourcesOnFailure?.Invoke(); } catch { }
        if (existingDb is null)
        {
            try { Cloud.CloudSync.Start(); } catch { }
        }
    }

    /// <summary>Détaille, au démarrage, la nouveauté effective installée (1 fois par version).</summary>
    public sealed record WhatsNew(string Version, string Notes);

    /// <summary>
    /// Au démarrage : nettoie les fichiers de staging obsolètes (installateurs déjà installés, .part,
    /// .tmp) et indique les nouveautés une fois par version, après une montée de version. Une mise à jour
    /// téléchargée mais pas encore installée (fichier de suivi <see cref="PendingUpdateFileName"/> encore
    /// présent et déclarant une version supérieure) est conservée.
    /// </summary>
    public static WhatsNew? ConsumeWhatsNew(AppDbContext? db = null, string? currentVersion = null)
    {
        var version = currentVersion ?? AppInfo.Version;

        // Ménage proactif du staging (.exe obsolètes, .part orphelins, .tmp)
        // — protège la mise à jour en attente éventuelle (pending-update.json déclare une version supérieure).
        CleanupStaleUpdateFiles(currentVersion: version);

        var lastRun = SettingsStore.Get("LastRunVersion", string.Empty, db);
        if (lastRun == version) return null;
        SettingsStore.Set("LastRunVersion", version, db);
        // The first run, with an empty stored value, and a move to a lower version record the
        // version but show no release notes.
        if (string.IsNullOrEmpty(lastRun) || AppInfo.CompareVersions(version, lastRun) <= 0) return null;
        var notes = SettingsStore.Get("PendingReleaseNotes", string.Empty, db);
        // The notes are emptied once read, so they are shown only once.
        SettingsStore.Set("PendingReleaseNotes", string.Empty, db);
        var iNewline = notes.IndexOf('\n');
        // PendingReleaseNotes is stored as "version\nbody". For example, "2.1.0\nFixes" read by
        // version 2.1.0 gives "Fixes". Notes meant for another version fall back to the built-in
        // text.
        var notesBody = iNewline > 0 && notes[..iNewline].Trim() == version
            ? notes[(iNewline + 1)..].Trim() : string.Empty;
        if (notesBody.Length == 0) notesBody = Help.HelpService.ReleaseNotes(version);
        return new WhatsNew(version, notesBody);
    }

    #endregion

    #region Signature Authenticode

    /// <summary>S'assure qu'un installateur téléchargé porte une signature Authenticode valide (Windows).</summary>
    public static AuthenticodeStatus CheckAuthenticode(string path)
    {
        // Outside Windows there is no WinVerifyTrust, so the status is Absente and the checksum
        // alone decides.
        if (!OperatingSystem.IsWindows()) return AuthenticodeStatus.Absente;
        try
        {
            var result = NativeMethods.Verify(path);
            return result switch
            {
                0 => AuthenticodeStatus.Valide,
                unchecked((int)0x800B0100) or // TRUST_E_NOSIGNATURE — fichier non signé
                unchecked((int)0x800B0003) or // TRUST_E_SUBJECT_FORM_UNKNOWN
                unchecked((int)0x800B0001) => AuthenticodeStatus.Absente, // TRUST_E_PROVIDER_UNKNOWN
                _ => AuthenticodeStatus.Invalide
            };
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // Environnement sans wintrust : statut inconnu.
            return AuthenticodeStatus.Absente;
        }
    }

    private static class NativeMethods
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo
        {
            public uint cbStruct;
            public string pcwszFilePath;
            public nint hFile;
            public nint pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WinTrustData
        {
            public uint cbStruct;
            public nint pPolicyCallbackData;
            public nint pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public nint pFile;
            public uint dwStateAction;
            public nint hWVTStateData;
            public nint pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public nint pSignatureSettings;
        }

        [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(nint hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID,
            ref WinTrustData pWVTData);

        public static int Verify(string path)
        {
            var fileInfo = new WinTrustFileInfo
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(), pcwszFilePath = path
            };
            // The file info is marshaled to unmanaged memory because WinTrustData holds only a
            // pointer to it.
            var fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
            try
            {
                Marshal.StructureToPtr(fileInfo, fileInfoPtr, fDeleteOld: false);
                var data = new WinTrustData
                {
                    cbStruct = (uint)Marshal.SizeOf<WinTrustData>(), dwUIChoice = 2, // aucune boîte de dialogue
                    fdwRevocationChecks = 0, dwUnionChoice = 1, // WTD_CHOICE_FILE
                    pFile = fileInfoPtr, dwStateAction = 0, // WTD_STATEACTION_IGNORE
                    dwProvFlags = 0x1000 // WTD_SAFER_FLAG
                };
                // A zero window handle is passed because no UI is shown.
                return WinVerifyTrust(nint.Zero, ActionGenericVerifyV2, ref data);
            }
            finally
            {
                // DestroyStructure frees the unmanaged copy of the path string made by
                // StructureToPtr before the block itself is freed.
                Marshal.DestroyStructure<WinTrustFileInfo>(fileInfoPtr);
                Marshal.FreeHGlobal(fileInfoPtr);
            }
        }
    }

    #endregion

    /// <summary>Ajoute aux messages d'échec la mention d'annulation de la mise à jour.</summary>
    private static string WithCancellationNotice(string cause) => cause + " La mise à jour est annulée, rien n'a été installé.";
}
