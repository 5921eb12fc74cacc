using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Localization;
using Mon_Gestionnaire_Pro.Services.Performance;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Mon_Gestionnaire_Pro.Services.ProjectSupport
{
    // ═══════════════════════════════════════════════════════════════════════
    //  SOUTIEN AU PROJET — coordonnées de soutien
    //
    //  Ce service ne fait aucun appel réseau ni aucun paiement. Il se contente
    //  d'afficher des coordonnées, de les faire copier ou de les ouvrir dans le
    //  navigateur ou le client de messagerie.
    // ═══════════════════════════════════════════════════════════════════════
    public static class ProjectSupportService
    {
        /// <summary>
        /// Thrown by EnsureAdmin, so every admin-only entry point below refuses with the same
        /// message.
        /// </summary>
        public const string AdminOnlyMessage =
            "Accès refusé : seul un administrateur peut ouvrir la page « Soutenir le projet » et modifier ses réglages.";

        // Paramètres locaux (table `Parametres`).
        public const string KeyShowInvitations = "SupportShowInvitations";
        /// <summary>
        /// Stored as a date through SettingsStore.SetDate; only "Later" writes it, and it drives
        /// the 90-day pause in SupportInvitationService.
        /// </summary>
        public const string KeyLastInvitation = "SupportLastInvitationDate";
        /// <summary>
        /// Compared against the exact string "True", so any other stored value leaves invitations
        /// visible.
        /// </summary>
        public const string KeyInvitationsHidden = "SupportInvitationsHidden";
        /// <summary>
        /// Same "True"/"False" string convention as the hidden flag; once set, the shown code never
        /// clears it.
        /// </summary>
        public const string KeyHasSupported = "SupportHasSupported";
        /// <summary>
        /// Written once by EnsureInstallDate and read back to enforce the 30-day minimum before any
        /// invitation.
        /// </summary>
        public const string KeyInstallDate = "InstallDate";

        /// <summary>
        /// Copie du dernier manifeste signé dont les coordonnées de soutien ont
        /// été acceptées. Renseignée par <see cref="ApplyManifest"/>.
        /// </summary>
        public const string KeySignedManifest = "SupportSignedManifest";

        // ── Audit ──
        public const string AuditInvitations = "SUPPORT_INVITATIONS";
        /// <summary>
        /// Audit action names are matched as plain strings, so renaming one separates new entries
        /// from older ones.
        /// </summary>
        public const string AuditInvitationsHidden = "SUPPORT_INVITATIONS_HIDDEN";
        public const string AuditUrlRefused = "SUPPORT_URL_REFUSED";
        public const string AuditBankRefused = "SUPPORT_BANK_REFUSED";
        /// <summary>
        /// Shared by startup refusals in Load and by refusals in ApplyManifest, so both sources
        /// show up under one action.
        /// </summary>
        public const string AuditUpdateRefused = "SUPPORT_UPDATE_REFUSED";
        /// <summary>
        /// Despite the helper's name, accepted updates go through LogFailure too; only the action
        /// string tells them apart.
        /// </summary>
        public const string AuditUpdateAccepted = "SUPPORT_UPDATE_ACCEPTED";

        // ---------------------------------------------------------------------
        // Autorisation : réservé aux administrateurs actifs.
        // ---------------------------------------------------------------------
        public static bool CanManage(User? user) =>
            user is { Actif: true } && user.Role == "Administrateur";

        /// <summary>
        /// Throws instead of returning false, so callers that mutate settings cannot go on after a
        /// failed check by accident.
        /// </summary>
        public static void EnsureAdmin(User? user)
        {
            // Inactive accounts and null users are refused even when their role is Administrateur.
            if (!CanManage(user))
            {
                throw new UnauthorizedAccessException(AdminOnlyMessage);
            }
        }

        // ---------------------------------------------------------------------
        // Coordonnées de soutien (embarquées à la compilation).
        // ---------------------------------------------------------------------
        private static string ReadResource(string suffix)
        {
            // Resources are looked up by suffix rather than full name, so the check does not
            // depend on the assembly's default namespace.
            var asm = typeof(ProjectSupportService).Assembly;
            // FirstOrDefault takes the first match, so two resources ending with the same suffix
            // would make the choice depend on enumeration order.
            var name = asm.GetManifestResourceNames()
                          .FirstOrDefault(n => n.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                ?? throw new FileNotFoundException("Ressource embarquée introuvable : " + suffix);
            // The null-forgiving operator is valid only because the name comes from
            // GetManifestResourceNames on the same assembly.
            using var stream = asm.GetManifestResourceStream(name)!;
            using var reader = new StreamReader(stream, Encoding.UTF8);
            return reader.ReadToEnd();
        }

        /// <summary>
        /// Coordonnées de soutien EMBARQUÉES à la compilation. Jamais lues
        /// depuis la base ni depuis la configuration de l'entreprise.
        /// </summary>
        public static Distribution.SupportInfo ReadEmbedded()
        {
            // Any failure, whether a missing resource or malformed JSON, gives an empty
            // SupportInfo, whose blank fields then fail validation in Evaluate.
            try
            {
                // Comments are skipped so the embedded file may carry annotations; trailing commas
                // would still fail to parse.
                var text = ReadResource(".support.json");
                return JsonSerializer.Deserialize<Distribution.SupportInfo>(text,
                           new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip })
                       ?? new Distribution.SupportInfo();
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "ProjectSupportService.ReadEmbedded");
                return new Distribution.SupportInfo();
            }
        }

        /// <summary>Texte d'introduction (Markdown).</summary>
        public static string ReadIntroMarkdown() => ReadResource(".Support.soutenir.md");

        /// <summary>
        /// Conditions d'utilisation présentées avant l'ouverture des
        /// coordonnées (en français ou en anglais selon la langue active).
        /// Texte brut, sans les commentaires d'en-tête du fichier source, et
        /// débarrassé des balises de mise en évidence `[!` … `!]` (réservées à
        /// ReadTermsOfUseRich).
        /// </summary>
        public static string ReadTermsOfUse() => StripHighlightMarkers(ReadTermsOfUseRich());

        /// <summary>
        /// Version balisée des conditions pour l'affichage : le texte à mettre
        /// en évidence y figure encadré par `[!` et `!]`. Le découpage en
        /// segments est fait par ParseTermsSegments.
        /// </summary>
        public static string ReadTermsOfUseRich()
            => StripComments(ReadResource(Services.Localization.LocalizationService.Instance.IsEnglish
                ? ".conditions-utilisation.en.txt" : ".conditions-utilisation.txt"));

        /// <summary>
        /// Retire les commentaires du fichier source : toute ligne dont le
        /// premier caractère non blanc est `#`.
        /// </summary>
        public static string StripComments(string text)
        {
            // All line endings become "\n" first so that "\r\n" and lone "\r" files split the same
            // way.
            var lines = text.Replace("\r\n", "\n").Replace('\r', '\n')
                .Split('\n')
                .Where(line => !line.TrimStart().StartsWith('#'));
            // Les lignes de commentaire en tête du fichier source étaient
            // bordées de sauts de ligne, qui leur servaient de séparateurs ;
            // une fois supprimées, il faut retirer ces sauts orphelins, sans
            // toucher aux sauts proprement placés entre deux blocs de texte.
            var body = string.Join(Environment.NewLine, lines.SkipWhile(string.IsNullOrWhiteSpace))
                .TrimEnd();
            // Always ends with exactly one NewLine, even for an empty body, since trailing
            // whitespace was trimmed just above.
            return body + Environment.NewLine;
        }

        /// <summary>
        /// Retire les balises de mise en évidence (`[!` et `!]`), laissant le
        /// texte en clair.
        /// </summary>
        public static string StripHighlightMarkers(string text)
            => text.Replace("[!", string.Empty).Replace("!]", string.Empty);

        /// <summary>
        /// Découpe le texte balisé de ReadTermsOfUseRich en segments colorables
        /// pour l'affichage. La mise en évidence suit les balises `[!` … `!]`,
        /// qui peuvent englober plusieurs lignes ; les lignes sont reconstituées
        /// à l'identique (terminées par un saut de ligne). Les lignes d'un
        /// en-tête de section ("ARTICLE …", "PRÉAMBULE") et les deux lignes de
        /// titre du document sont identifiées par la structure du texte pour
        /// pouvoir leur appliquer un style distinct.
        /// </summary>
        public static IReadOnlyList<TermsTextSegment> ParseTermsSegments(string richText)
        {
            // An empty or null input returns an empty list rather than a single blank segment.
            var segments = new List<TermsTextSegment>();
            if (string.IsNullOrEmpty(richText))
            {
                return segments;
            }

            // Line endings are normalized, so rebuilt lines always use Environment.NewLine
            // whatever the resource contained.
            var lines = richText.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            // Carried across lines, so a "[!" with no closing "!]" highlights every later line up
            // to the end of the text.
            var inside = false; // dans un passage balisé [! … !], ouvert sur cette ligne ou une précédente
            // Only the first two matching title lines count; a third line with the same wording is
            // classified as a section header or normal text.
            var headingsLeft = 2; // lignes de titre du document (les deux premières lignes de titre)
            for (var index = 0; index < lines.Length; index++)
            {
                var line = lines[index];
                // The last line gets no newline, so "a\nb" rebuilds as "a", NewLine, "b" with no
                // trailing break.
                var newline = index < lines.Length - 1 ? Environment.NewLine : string.Empty;
                // Une ligne entièrement hors balise (cas courant) reste d'un seul
                // tenant.
                if (!inside && !line.Contains("[!", StringComparison.Ordinal))
                {
                    // Classification uses the trimmed text, but the segment keeps the original
                    // line with its indentation.
                    var trimmed = line.Trim();
                    TermsTextKind kind;
                    if (trimmed.Length == 0)
                    {
                        kind = TermsTextKind.Normal;
                    }
                    else if (headingsLeft > 0
                        && (trimmed.StartsWith("CONDITIONS D'UTILISATION", StringComparison.Ordinal)
                        || trimmed.StartsWith("CONTRAT DE LICENCE", StringComparison.Ordinal)
                        || trimmed.StartsWith("TERMS OF USE", StringComparison.Ordinal)
                        || trimmed.StartsWith("END USER LICENCE", StringComparison.Ordinal)))
                    {
                        headingsLeft--;
                        kind = TermsTextKind.DocumentTitle;
                    }
                    else if (trimmed.StartsWith("ARTICLE ", StringComparison.Ordinal)
                        || trimmed.StartsWith("PRÉAMBULE", StringComparison.Ordinal)
                        || trimmed.StartsWith("PREAMBLE", StringComparison.Ordinal))
                    {
                        kind = TermsTextKind.SectionHeader;
                    }
                    else
                    {
                        kind = TermsTextKind.Normal;
                    }
                    // Lines containing markers never reach the heading checks, so a highlighted
                    // "ARTICLE" line is styled as Important, not as a header.
                    AppendSegment(segments, line + newline, kind);
                    continue;
                }

                // Markers are consumed two characters at a time and never emitted; text between
                // them keeps its exact spacing.
                var pos = 0;
                while (pos < line.Length)
                {
                    if (!inside)
                    {
                        var open = line.IndexOf("[!", pos, StringComparison.Ordinal);
                        if (open < 0)
                        {
                            // No further opener on this line: the rest is normal text.
                            AppendSegment(segments, line.Substring(pos), TermsTextKind.Normal);
                            pos = line.Length;
                        }
                        else
                        {
                            if (open > pos)
                            {
                                AppendSegment(segments, line.Substring(pos, open - pos), TermsTextKind.Normal);
                            }
                            inside = true;
                            // Skips the two marker characters so that "[!" never appears in a
                            // segment.
                            pos = open + 2;
                        }
                    }
                    else
                    {
                        var close = line.IndexOf("!]", pos, StringComparison.Ordinal);
                        if (close < 0)
                        {
                            // No closer on this line: the highlight continues onto the next line.
                            AppendSegment(segments, line.Substring(pos), TermsTextKind.Important);
                            pos = line.Length;
                        }
                        else
                        {
                            if (close > pos)
                            {
                                AppendSegment(segments, line.Substring(pos, close - pos), TermsTextKind.Important);
                            }
                            inside = false;
                            // After "!]", scanning resumes in normal mode on the same line, so one
                            // line may hold several highlighted passages.
                            pos = close + 2;
                        }
                    }
                }

                // The line break takes the style still open at the end of the line, so a passage
                // spread over several lines merges into one Important segment.
                if (newline.Length > 0)
                {
                    AppendSegment(segments, newline, inside ? TermsTextKind.Important : TermsTextKind.Normal);
                }
            }

            return segments;
        }

        /// <summary>
        /// Ajoute un segment, en fusionnant avec le précédent lorsqu'il porte le
        /// même style.
        /// </summary>
        private static void AppendSegment(List<TermsTextSegment> segments, string text, TermsTextKind kind)
        {
            // Empty pieces, such as those between back-to-back markers, are dropped so they never
            // split a run of one style.
            if (text.Length == 0)
            {
                return;
            }
            // Merging keeps the segment count low; two adjacent Normal lines come out as a single
            // segment.
            if (segments.Count > 0 && segments[segments.Count - 1].Kind == kind)
            {
                segments[segments.Count - 1] =
                    new TermsTextSegment(segments[segments.Count - 1].Text + text, kind);
            }
            else
            {
                segments.Add(new TermsTextSegment(text, kind));
            }
        }

        /// <summary>
        /// Détermine l'état des coordonnées : les coordonnées embarquées,
        /// remplacées lorsque le manifeste de mise à jour courant porte des
        /// coordonnées de soutien plus récentes, à condition qu'il soit signé.
        /// </summary>
        public static SupportState Evaluate(Distribution.SupportInfo embedded,
                                            Distribution.UpdateManifest? stored,
                                            byte[] publicKey, string appVersion)
        {
            // Embedded details are the default; they are replaced only when every check below
            // passes.
            var info = embedded;
            var version = appVersion;
            var fromUpdate = false;
            string? updateError = null;
            if (stored != null)
            {
                // The signature is checked before anything in the manifest is read, so unsigned
                // content never reaches validation.
                if (!Distribution.UpdateSignature.VerifyManifest(stored, publicKey))
                {
                    updateError = "signature du manifeste invalide";
                }
                else if (stored.Support == null)
                {
                    updateError = "manifeste sans coordonnées de soutien";
                }
                else
                {
                    // Error returns null when the details are acceptable and a reason string
                    // otherwise.
                    var validation = Distribution.SupportValidation.Error(stored.Support);
                    if (validation != null)
                    {
                        updateError = validation;
                    }
                    else if (stored.Support.SupportTextVersion > embedded.SupportTextVersion)
                    {
                        // Product name and contact e-mail always come from the embedded resource;
                        // a manifest can only replace the payment URL and the bank details.
                        info = new Distribution.SupportInfo
                        {
                            ProductName = embedded.ProductName,
                            ContactEmail = embedded.ContactEmail,
                            PaymentUrl = stored.Support.PaymentUrl,
                            SupportTextVersion = stored.Support.SupportTextVersion,
                            Bank = stored.Support.Bank
                        };
                        // ValidatedVersion reports the manifest's version only when its details
                        // were actually used.
                        version = stored.Version;
                        fromUpdate = true;
                    }
                }
            }

            // Each payment block is validated separately, so a bad URL hides online payment but
            // leaves bank transfer available, and the reverse.
            return new SupportState
            {
                Info = info,
                ProductName = string.IsNullOrWhiteSpace(embedded.ProductName) ? "Mon Gestionnaire Pro" : embedded.ProductName.Trim(),
                ContactEmail = (embedded.ContactEmail ?? string.Empty).Trim(),
                OnlineError = Distribution.SupportValidation.PaymentUrlError(info.PaymentUrl),
                BankError = Distribution.SupportValidation.BankError(info.Bank),
                StoredUpdateError = updateError,
                ValidatedVersion = version,
                FromSignedManifest = fromUpdate
            };
        }

        /// <summary>Copie stockée des coordonnées livrées par mise à jour signée.</summary>
        private static Distribution.UpdateManifest? ReadStoredManifest(AppDbContext db, out bool unreadable)
        {
            // Set before any early return so that the out parameter is always assigned.
            unreadable = false;
            var raw = SettingsStore.Get(KeySignedManifest, string.Empty, db);
            // No stored copy is the normal case; it is not reported as an error.
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }
            try
            {
                // Only JSON and format errors count as unreadable; any other exception propagates
                // to the caller.
                return Distribution.UpdateManifest.Parse(raw);
            }
            catch (Exception ex) when (ex is JsonException or FormatException)
            {
                // Copie illisible : signalée à l'appelant.
                unreadable = true;
                return null;
            }
        }

        /// <summary>
        /// The optional parameters let callers pass their own embedded details, key and version;
        /// each missing one falls back to the built-in value.
        /// </summary>
        public static SupportState Load(AppDbContext db, bool audit = false,
                                        Distribution.SupportInfo? embedded = null,
                                        byte[]? publicKey = null, string? appVersion = null)
        {
            var stored = ReadStoredManifest(db, out var unreadable);
            // When no key is passed, the default key given here is used to check the stored
            // manifest's signature.
            var state = Evaluate(embedded ?? ReadEmbedded(),
                                 stored, publicKey ?? Convert.FromBase64String("5ibNnJ3yWXml9UFd+yVdVawR/x3ov9+zUnvv1e66Ozs="),
                                 appVersion ?? AppInfo.Version);
            // A stored copy that cannot be parsed still falls back to the embedded details, but is
            // reported the same way as a rejected one.
            if (unreadable)
            {
                // SupportState is rebuilt field by field, so any property added later must also be
                // copied here.
                state = new SupportState
                {
                    Info = state.Info, ProductName = state.ProductName, ContactEmail = state.ContactEmail,
                    OnlineError = state.OnlineError, BankError = state.BankError,
                    StoredUpdateError = "coordonnées enregistrées illisibles",
                    ValidatedVersion = state.ValidatedVersion, FromSignedManifest = state.FromSignedManifest
                };
            }

            // Auditing is opt-in, so page loads and the version check in ApplyManifest do not
            // write duplicate refusal entries.
            if (audit)
            {
                if (state.OnlineError != null)
                {
                    LogFailure(db, AuditUrlRefused, "Soutien au projet : " + state.OnlineError + ". Le bloc « Soutenir en ligne » est masqué.");
                }
                if (state.BankError != null)
                {
                    LogFailure(db, AuditBankRefused, "Soutien au projet : coordonnées bancaires refusées (" + state.BankError + "). Le bloc « Virement bancaire » est masqué.");
                }
                if (state.StoredUpdateError != null)
                {
                    LogFailure(db, AuditUpdateRefused, "Soutien au projet : coordonnées mises à jour écartées (" + state.StoredUpdateError + "). La configuration du logiciel est conservée.");
                }
            }
            return state;
        }

        /// <summary>Chargement utilisé par la page « Soutenir le projet » (admin).</summary>
        public static SupportState LoadForPage(AppDbContext db, User? user)
        {
            // Authorization comes before any database read, so non-admins get no state at all.
            EnsureAdmin(user);
            return Load(db);
        }

        /// <summary>
        /// Audit failures are logged and swallowed so that a broken audit table never blocks
        /// loading or applying details.
        /// </summary>
        private static void LogFailure(AppDbContext db, string action, string summary)
        {
            try
            {
                AuditService.Log("Securite", action, summary, null, null, context: db);
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "ProjectSupportService.LogFailure");
            }
        }

        /// <summary>
        /// Validation au démarrage. Ne bloque jamais rien : en cas d'échec,
        /// l'état renvoyé est utilisé par les autres couches pour refuser
        /// l'affichage des coordonnées correspondantes.
        /// </summary>
        public static SupportState? ValidateAtStartup(AppDbContext? existingDb = null)
        {
            // Never throws: startup goes on, and callers must handle a null state.
            try
            {
                // The context is disposed only when it was created here; a context passed in by
                // the caller is left open.
                using var db = existingDb == null ? new AppDbContext() : null;
                var context = existingDb ?? db!;
                // Runs before Load so that the install date exists even when loading later fails.
                EnsureInstallDate(context);
                return Load(context, audit: true);
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "ProjectSupportService.ValidateAtStartup");
                return null;
            }
        }

        // ---------------------------------------------------------------------
        // Mise à jour signée des coordonnées de soutien (Support).
        // ---------------------------------------------------------------------

        /// <summary>
        /// Applique les coordonnées de soutien livrées par un manifeste de mise
        /// à jour signé (UpdateManifest.Support). La signature puis les
        /// coordonnées sont vérifiées ; tout refus est tracé dans l'audit.
        /// Un manifeste sans bloc de soutien, ou dont les coordonnées ne sont
        /// pas plus récentes, est ignoré.
        /// </summary>
        public static SupportUpdateOutcome ApplyManifest(Distribution.UpdateManifest? manifest,
            byte[] publicKey, AppDbContext db, Distribution.SupportInfo? embedded = null)
        {
            // A null manifest and a manifest without Support both return Inchangee with no audit
            // entry.
            if (manifest?.Support == null)
            {
                return new SupportUpdateOutcome(SupportUpdateStatus.Inchangee,
                    "Le manifeste ne contient pas de coordonnées de soutien.");
            }
            // The signature is checked before the details so that unsigned content never reaches
            // validation or the audit summary.
            if (!Distribution.UpdateSignature.VerifyManifest(manifest, publicKey))
            {
                return Refuse(db, "signature du manifeste invalide");
            }

            var validation = Distribution.SupportValidation.Error(manifest.Support);
            if (validation != null)
            {
                return Refuse(db, validation);
            }

            // Version des coordonnées déjà en vigueur (embarquées ou une copie
            // signée antérieure) : une mise à jour signée moins récente est
            // ignorée sans alerte.
            var current = Load(db, audit: false, embedded, publicKey).Info;
            // Equal versions are ignored too, so applying the same manifest twice writes nothing.
            if (manifest.Support.SupportTextVersion <= current.SupportTextVersion)
            {
                return new SupportUpdateOutcome(SupportUpdateStatus.Inchangee,
                    "Les coordonnées de soutien du manifeste ne sont pas plus récentes que celles du logiciel.");
            }

            // The whole manifest is stored, not only its Support block, because Evaluate checks
            // the signature again on every load.
            SettingsStore.Set(KeySignedManifest, manifest.ToJson(), db);
            // Aucune donnée bancaire en clair dans l'audit : l'identification
            // du bénéficiaire et de la version suffit au contrôle.
            var summary = $"Soutien au projet : coordonnées mises à jour par le manifeste signé de la version {manifest.Version} " +
                          $"(informations n° {manifest.Support.SupportTextVersion}, bénéficiaire {manifest.Support.Bank.Beneficiaire}).";
            LogFailure(db, AuditUpdateAccepted, summary);
            return new SupportUpdateOutcome(SupportUpdateStatus.Acceptee, summary);
        }

        /// <summary>
        /// Every refusal is audited and returns Refusee; the stored copy is never touched.
        /// </summary>
        private static SupportUpdateOutcome Refuse(AppDbContext db, string reason)
        {
            var summary = "Soutien au projet : mise à jour des coordonnées refusée (" + reason +
                          "). La configuration actuelle est conservée.";
            LogFailure(db, AuditUpdateRefused, summary);
            return new SupportUpdateOutcome(SupportUpdateStatus.Refusee, summary);
        }

        // ---------------------------------------------------------------------
        // Préférences (aucune porte de fonctionnalité associée).
        // ---------------------------------------------------------------------
        public static bool ShowInvitations(AppDbContext db)
            => SettingsStore.Get(KeyShowInvitations, "True", db) != "False";

        public static void SetShowInvitations(bool value, User user, AppDbContext db)
        {
            EnsureAdmin(user);
            // Saving an unchanged value does nothing, which avoids empty audit entries.
            if (ShowInvitations(db) == value)
            {
                return;
            }
            SettingsStore.Set(KeyShowInvitations, value ? "True" : "False", db);
            AuditService.Log("Parametres", AuditInvitations,
                value ? "Invitations à soutenir le projet : affichage activé"
                     : "Invitations à soutenir le projet : affichage désactivé",
                user: user, context: db);
        }

        /// <summary>
        /// Defaults to not hidden when the setting is absent.
        /// </summary>
        public static bool InvitationsHidden(AppDbContext db)
            => SettingsStore.Get(KeyInvitationsHidden, "False", db) == "True";

        /// <summary>
        /// Same absent-means-false default as the hidden flag.
        /// </summary>
        public static bool HasSupported(AppDbContext db)
            => SettingsStore.Get(KeyHasSupported, "False", db) == "True";

        /// <summary>« J'ai déjà soutenu le projet » : suspend les invitations.</summary>
        public static void MarkSupported(User user, AppDbContext db)
        {
            // Written directly, with no audit entry, unlike the other admin actions.
            EnsureAdmin(user);
            SettingsStore.Set(KeyHasSupported, "True", db);
        }

        public static DateTime? LastInvitation(AppDbContext db) => SettingsStore.GetDate(KeyLastInvitation, db);

        public static DateTime? InstallDate(AppDbContext db) => SettingsStore.GetDate(KeyInstallDate, db);

        /// <summary>
        /// Enregistre la date d'installation (locale) à la première ouverture.
        /// La date la plus ancienne connue de la base (création du premier
        /// utilisateur, plus ancienne vente ou version de schéma) est retenue
        /// lorsqu'elle précède aujourd'hui.
        /// </summary>
        public static void EnsureInstallDate(AppDbContext db, DateTime? now = null)
        {
            // Once stored, the date is never recalculated, even when older records are imported
            // later.
            if (InstallDate(db) != null)
            {
                return;
            }
            var today = now ?? DateTime.Now;
            // Today is always a candidate, so the minimum below can never fall after today.
            var candidates = new List<DateTime> { today };
            try
            {
                // Any() guards each Min, which would throw on an empty table for a non-nullable
                // date.
                if (db.Users.Any())
                {
                    candidates.Add(db.Users.Min(u => u.DateCreation));
                }
                if (db.Sales.Any())
                {
                    candidates.Add(db.Sales.Min(s => s.DateVente));
                }
                if (db.SchemaVersions.Any())
                {
                    candidates.Add(db.SchemaVersions.Min(v => v.Date));
                }
            }
            catch (Exception ex)
            {
                // Lecture des dates anciennes : la base n'est peut-être pas encore prête.
                LoggerService.LogException(ex, "ProjectSupportService.EnsureInstallDate");
            }
            // Dates on or before 2000-01-01 are treated as unset defaults and ignored; for
            // example, a user created 2000-01-01 with a first sale on 2023-03-01 yields
            // 2023-03-01.
            var plausible = candidates.Where(d => d > new DateTime(2000, 1, 1)).DefaultIfEmpty(today).Min();
            SettingsStore.SetDate(KeyInstallDate, plausible, db);
        }

        // ---------------------------------------------------------------------
        // Décomposition des coordonnées pour les boutons « Copier » individuels.
        // ---------------------------------------------------------------------
        public static IReadOnlyList<SupportLine> BankLines(Distribution.SupportInfo info)
        {
            var b = info.Bank;
            // The branch suffix is added only when a branch is filled in.
            var bank = string.IsNullOrWhiteSpace(b.Agence) ? b.Banque : b.Banque + " — agence " + b.Agence;
            // Order here is the display and copy order; blank fields are dropped, so the list can
            // be empty.
            return new[]
            {
                new SupportLine("Titulaire du compte", b.Beneficiaire),
                new SupportLine("Banque et agence", bank),
                new SupportLine("Code banque", b.CodeBanque),
                new SupportLine("Code guichet", b.CodeGuichet),
                new SupportLine("Numéro de compte", b.NumeroCompte),
                new SupportLine("Clé RIB", b.CleRib),
                new SupportLine("IBAN", Distribution.SupportValidation.FormatIban(b.Iban)),
                new SupportLine("BIC / SWIFT", b.Bic),
                new SupportLine("Devise", b.Devise),
            }.Where(l => !string.IsNullOrWhiteSpace(l.Value)).ToArray();
        }

        /// <summary>Référence conseillée, construite avec le nom de l'entreprise.</summary>
        public static string SuggestedReference(string productName, string? company)
            => "Soutien " + productName + " – " + (string.IsNullOrWhiteSpace(company) ? "nom de votre entreprise" : company.Trim());

        /// <summary>Contenu du bouton « Copier toutes les informations bancaires ».</summary>
        public static string AllBankText(SupportState state, string? company)
        {
            // Lines end with Environment.NewLine; the reference line is added last with no
            // trailing break.
            var builder = new System.Text.StringBuilder();
            foreach (var line in BankLines(state.Info))
            {
                builder.Append(line.Label).Append(" : ").AppendLine(line.Value);
            }
            builder.Append("Motif conseillé : ").Append(SuggestedReference(state.ProductName, company));
            return builder.ToString();
        }

        // ---------------------------------------------------------------------
        // Demande de reçu : mailto: pré-rempli, MINIMUM de données, modifiable.
        // ---------------------------------------------------------------------
        private static readonly Regex EmailPattern = new Regex(@"^[A-Za-z0-9._%+-]+@[A-Za-z0-9-]+(\.[A-Za-z0-9-]+)*\.[A-Za-z]{2,}$", RegexOptions.Compiled);

        /// <summary>
        /// Adresse de contact embarquée acceptable : contrôle syntaxique strict
        /// (aucune espace, aucun caractère permettant d'injecter un second
        /// destinataire ou un en-tête dans le mailto créé ensuite).
        /// </summary>
        public static bool IsValidEmail(string? email)
            => !string.IsNullOrWhiteSpace(email) && email.Length <= 120 && EmailPattern.IsMatch(email);

        /// <summary>
        /// Construit le lien <c>mailto:</c> de demande de reçu. Aucun envoi
        /// automatique : le client de messagerie s'ouvre et la personne appuie
        /// elle-même sur Envoyer. Le corps reste modifiable avant l'envoi.
        /// Renvoie null lorsque l'adresse de contact est absente.
        /// </summary>
        public static string? BuildReceiptMailto(SupportState state, string? company, DateTime today)
        {
            if (!state.HasContactEmail)
            {
                return null;
            }
            // Placeholder text stands in for a missing company so the e-mail template stays
            // readable.
            var firm = string.IsNullOrWhiteSpace(company) ? "(nom de votre entreprise)" : company.Trim();
            var subject = "Demande de reçu — soutien " + state.ProductName;
            // CRLF is used whatever the platform, as mail bodies expect.
            var body = string.Join("\r\n", new[]
            {
                "Bonjour,",
                string.Empty,
                "Nous avons soutenu le projet " + state.ProductName + " et souhaitons recevoir un reçu.",
                string.Empty,
                "Entreprise : " + firm,
                "Date du soutien : " + today.ToString("dd/MM/yyyy"),
                "Montant : (à compléter)",
                "Moyen de paiement : Paystack ou virement bancaire (à préciser)",
                "Référence du paiement : (à compléter)",
                string.Empty,
                "Merci."
            });
            // The address is inserted unescaped; only subject and body go through
            // EscapeDataString, so spaces become %20 rather than "+".
            return "mailto:" + state.ContactEmail
                 + "?subject=" + Uri.EscapeDataString(subject)
                 + "&body=" + Uri.EscapeDataString(body);
        }

        // ---------------------------------------------------------------------
        // Paiement en ligne : le navigateur par défaut, jamais d'appel réseau.
        // Seules les URL de l'allow-list sont acceptées.
        // ---------------------------------------------------------------------
        public static bool OpenPaymentPage(string? url)
        {
            // The allow-list is checked again here, whatever the caller validated before, because
            // the URL is handed to the shell.
            if (!Distribution.SupportValidation.IsAllowedPaymentUrl(url))
            {
                return false;
            }
            return ShellOpen(url!);
        }

        /// <summary>Lance le client de messagerie par défaut ; l'e-mail n'est pas envoyé.</summary>
        public static bool OpenMail(string mailto)
        {
            // Only mailto targets are opened, so this method cannot launch a file or a program.
            if (!mailto.StartsWith("mailto:", StringComparison.Ordinal))
            {
                return false;
            }
            return ShellOpen(mailto);
        }

        private static bool ShellOpen(string target)
        {
            // UseShellExecute : jamais d'interpréteur de commandes, aucun
            // argument composé à partir de contenus variables.
            try
            {
                // The returned Process may be null when an existing handler takes the target; the
                // using statement accepts null, and true is still returned.
                using var process = System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo { FileName = target, UseShellExecute = true });
                return true;
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "ProjectSupportService.ShellOpen");
                return false;
            }
        }
    }

    // ═══════════════════════════════════════════════════════════════════════
    //  INVITATIONS DISCRÈTES — jamais en mode caisse, en formation ni pour un
    //  utilisateur non administrateur ; pas avant 30 jours d'utilisation ni
    //  avant 50 ventes payées. « Plus tard » masque l'invitation pendant
    //  90 jours, « Ne plus afficher » la masque définitivement, « J'ai déjà
    //  soutenu le projet » suspend les invitations.
    // ═══════════════════════════════════════════════════════════════════════
    public static class SupportInvitationService
    {
        /// <summary>
        /// Compared with TotalDays as a fraction, so exactly 30 days after install is enough.
        /// </summary>
        public const int MinDaysSinceInstall = 30;
        public const int MinSales = 50;
        public const int IntervalDays = 90;

        /// <summary>Message de l'invitation.</summary>
        public const string Text = "Ce logiciel est gratuit. Si il vous est utile, vous pouvez soutenir son développement.";

        /// <summary>Vrai lorsque le mode caisse est actif.</summary>
        public static volatile bool CashModeActive;

        /// <summary>Test pur de la condition d'affichage (aucune I/O hors de la lecture des compteurs).</summary>
        public static bool ShouldShow(AppDbContext db, User? user, DateTime now, bool cashMode, bool formation)
        {
            if (!IsAllowed(db, user, cashMode, formation))
            {
                return false;
            }

            var install = ProjectSupportService.InstallDate(db);
            // With no install date recorded, no invitation is shown.
            if (install == null || (now - install.Value).TotalDays < MinDaysSinceInstall)
            {
                return false;
            }

            // Interruption de 90 jours entre deux affichages (seul « Plus tard »
            // marque une présentation ; le masquage et le soutien suspendent tout).
            var last = ProjectSupportService.LastInvitation(db);
            // An invitation shown 89.9 days ago is still suppressed; after a full 90 days it may
            // reappear.
            if (last != null && (now - last.Value).TotalDays < IntervalDays)
            {
                return false;
            }

            // Counted last because it is the only query over the sales table; the status strings
            // must match the stored values exactly.
            return db.Sales.Count(s => s.Statut == "Payée" || s.Statut == "Partiellement payée") >= MinSales;
        }

        /// <summary>Conditions « à tout moment » : admin, hors caisse et formation, réglages sains.</summary>
        public static bool IsAllowed(AppDbContext db, User? user, bool cashMode, bool formation)
        {
            // Non-short-circuit "|" still evaluates every operand; the result matches "||" because
            // the operands have no side effects.
            if (!ProjectSupportService.CanManage(user) | cashMode | formation)
            {
                return false;
            }
            return ProjectSupportService.ShowInvitations(db)
                && !ProjectSupportService.InvitationsHidden(db)
                && !ProjectSupportService.HasSupported(db);
        }

        /// <summary>Marque une présentation (« Plus tard »).</summary>
        public static void MarkShown(AppDbContext db, DateTime now)
            => SettingsStore.SetDate(ProjectSupportService.KeyLastInvitation, now, db);

        /// <summary>« Plus tard » : l'invitation réapparaît après 90 jours.</summary>
        public static void Later(AppDbContext db, User user, DateTime now)
        {
            // Admin check comes first, so the date is not recorded for a refused user.
            ProjectSupportService.EnsureAdmin(user);
            MarkShown(db, now);
        }

        /// <summary>« Ne plus afficher » : masquage définitif des invitations.</summary>
        public static void HideForever(AppDbContext db, User user)
        {
            ProjectSupportService.EnsureAdmin(user);
            SettingsStore.Set(ProjectSupportService.KeyInvitationsHidden, "True", db);
            AuditService.Log("Parametres", ProjectSupportService.AuditInvitationsHidden,
                "Invitations à soutenir le projet : masquées définitivement (« Ne plus afficher »)",
                user: user, context: db);
        }
    }

    // ═══════════════════════════════════════════════════════════════════════
    //  QR CODE VERS LA PAGE DE PAIEMENT — généré à la demande, uniquement
    //  pour une URL de paiement autorisée.
    // ═══════════════════════════════════════════════════════════════════════
    public static class SupportQrCode
    {
        /// <summary>PNG du QR code pour une URL de paiement autorisée.</summary>
        public static byte[] Png(string? url, int pixelsPerModule = 8)
        {
            // The same allow-list as OpenPaymentPage, so no QR code is ever made for a rejected
            // URL.
            if (!Distribution.SupportValidation.IsAllowedPaymentUrl(url))
            {
                throw new ArgumentException("Lien de paiement refusé.", nameof(url));
            }
            using var generator = new QRCoder.QRCodeGenerator();
            // Error-correction level M; pixelsPerModule only scales the image.
            using var data = generator.CreateQrCode(url!, QRCoder.QRCodeGenerator.ECCLevel.M);
            return new QRCoder.PngByteQRCode(data).GetGraphic(pixelsPerModule);
        }
    }
}
