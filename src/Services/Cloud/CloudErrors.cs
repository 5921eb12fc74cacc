using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Mon_Gestionnaire_Pro.Services.Localization;

namespace Mon_Gestionnaire_Pro.Services.Cloud
{
    /// <summary>
    /// Traduction des réponses d'erreur de l'API cloud.
    ///
    /// Le poste ne reçoit jamais de message « en dur » dans une langue : l'API
    /// annonce seulement un <b>code stable</b> (<c>PASSPHRASE_INCORRECTE</c>,
    /// <c>QUOTA_ATTEINT_RENOUVELABLE</c>…) et, entre accolades dans ce texte, les
    /// valeurs utiles (<c>{essaisRestants}</c>, <c>{plafond}</c>). C'est le client
    /// qui formule la phrase, dans des <b>clés de ressources</b> résolues dans la
    /// langue active — comme tout le reste de l'interface.
    ///
    /// <para>Résolution, de la plus précise à la plus générique :</para>
    /// <list type="number">
    ///   <item><c>QUOTA_ATTEINT_RENOUVELABLE.postes</c> (selon le champ <c>motif</c>) ;</item>
    ///   <item>la ressource du code seul.</item>
    /// </list>
    /// Un code inconnu retombe sur un message générique, jamais sur la chaîne brute
    /// du serveur.
    /// </summary>
    public static class CloudErrors
    {
        public const string Prefix = "CloudError.";
        public const string UnknownKey = "CloudError.Inconnue";
        public const string UnavailableKey = "CloudError.ServeurIndisponible";
        public const string WaitKey = "CloudError.Patienter";

        /// <summary>Le serveur n'a jamais répondu.</summary>
        public const string NetworkKey = "CloudError.Reseau";
        public const string TlsKey = "CloudError.TLS_REFUSE";
        public const string DeviceUnknown = "POSTE_INCONNU";
        public const string TokenInvalid = "JETON_INVALIDE";

        /// <summary>
        /// Returns one readable sentence for an API error, never the server's raw text. Status
        /// checks run before the code is read, so a body from an outage or throttling is never
        /// interpreted.
        /// </summary>
        public static string Describe(int status, string? code,
            JsonElement? body, bool isTokenRequest = false, string? language = null)
        {
            // Panne ou maintenance atteintes avant toute interprétation : le client a
            // pu recevoir n'importe quoi (page d'hôte, JSON partiel), retourner un code
            // inconnu exposerait la chaîne brute du serveur.
            if (status >= 500)
            {
                // Any 5xx maps to the same message whatever the body holds, since it may be a host
                // page or partial JSON.
                return Text(UnavailableKey, language);
            }

            // Trop de requêtes : il faut patienter.
            if (status == 429)
            {
                return Text(WaitKey, language);
            }

            // Requête de jeton refusée sans code ou pour un poste inconnu.
            if (isTokenRequest && status == 401 && (code == null || code == DeviceUnknown))
            {
                // A token request refused with 401 and no code is treated the same as an explicit
                // POSTE_INCONNU.
                return Text("CloudError.POSTE_INCONNU", language);
            }

            // If no resource matches the code or its refinements, the generic message is used.
            // Placeholders are then filled from the same body.
            string? template = code != null ? Template(code, body, language) : null;
            template ??= Text(UnknownKey, language);
            return Fill(template, body, status, language);
        }

        /// <summary>Indication finale ajoutée quand le compte va se figer.</summary>
        public static string Details(JsonElement? body, string? language = null)
        {
            // Without an object body there is nothing to append, so the result is empty rather
            // than null.
            if (body is not { ValueKind: JsonValueKind.Object })
            {
                return string.Empty;
            }

            string details = string.Empty;
            if (body.Value.TryGetProperty("essaisRestants", out var rest)
                && rest.TryGetInt32(out int restants))
            {
                // Any count of 1 or less, including 0 or a negative value, selects the
                // last-attempt wording.
                details += Fill(Text(restants <= 1
                    ? "CloudError.Suffixe_DernierEssai" : "CloudError.Suffixe_EssaisRestants", language),
                    body, 0, language);
            }

            // The retry-after hint is added only when the field parses as a date. Otherwise Fill
            // would have nothing useful to render.
            if (body.Value.TryGetProperty("verrouilleJusqua", out var until)
                && until.ValueKind == JsonValueKind.String
                && until.TryGetDateTime(out _))
            {
                details += Fill(Text("CloudError.Suffixe_ReessayerApres", language), body, 0, language);
            }

            return details;
        }

        /// <summary>Texte d'interface d'une clé (avec repli sur la clé elle-même).</summary>
        public static string Text(string key, string? language = null)
            => Lookup(key, language) ?? key;

        /// <summary>
        /// Vrai quand le serveur annonce un code que ce poste sait traduire.
        /// </summary>
        public static bool IsKnown(string code)
            => French.ContainsKey(Prefix + code);

        /// <summary>
        /// The French dictionary is the reference list. A key absent or blank there counts as
        /// unknown in every language.
        /// </summary>
        private static IReadOnlyDictionary<string, string> French
            => LocalizationService.Instance.GetResourceDictionary("fr");

        /// <summary>
        /// Builds candidate keys from most to least specific and returns the first with a text. For
        /// example, code QUOTA_ATTEINT_RENOUVELABLE with motif "postes" and statut "x" tries
        /// CloudError.QUOTA_ATTEINT_RENOUVELABLE.postes.x, then …postes, then the code alone.
        /// </summary>
        private static string? Template(string code, JsonElement? body, string? language)
        {
            // Du plus précis au plus générique : motif et statut, motif seul, puis le code seul.
            string? reason = Field(body, "motif") ?? Field(body, "plafond");
            // The status refinement is only tried together with a reason.
            string? status = Field(body, "statut");
            var candidates = new List<string>();
            if (reason != null && status != null)
            {
                candidates.Add($"{Prefix}{code}.{reason}.{status}");
            }
            if (reason != null)
            {
                candidates.Add($"{Prefix}{code}.{reason}");
            }
            candidates.Add(Prefix + code);

            return candidates.Select(k => Lookup(k, language)).FirstOrDefault(t => t != null);
        }

        /// <summary>
        /// Returns null only when French has no usable text. Otherwise it returns text in the
        /// requested language, falling back to French.
        /// </summary>
        private static string? Lookup(string key, string? language)
        {
            if (!French.TryGetValue(key, out var fr) || string.IsNullOrWhiteSpace(fr))
            {
                return null;
            }

            // Sans langue imposée, on suit la langue du logiciel.
            if (language == null)
            {
                // With no forced language, the software's current language is used. The French
                // text is passed as the fallback.
                return LocalizationService.Instance.Get(key, fr);
            }

            // With a forced language, a missing or blank translation falls back to French.
            var dictionary = LocalizationService.Instance.GetResourceDictionary(language);
            return dictionary.TryGetValue(key, out var text) && !string.IsNullOrWhiteSpace(text)
                ? text : fr;
        }

        /// <summary>
        /// Only "en" gets en-US; every other forced language formats as fr-FR.
        /// </summary>
        private static CultureInfo Culture(string? language)
            => language != null
                ? CultureInfo.GetCultureInfo(
                    LocalizationService.NormalizeLanguageCode(language) == "en" ? "en-US" : "fr-FR")
                : LocalizationService.Instance.CurrentCulture;

        /// <summary>
        /// Replaces each {name} or {name:format} with a value from the body. A name missing from
        /// the body becomes empty text, so a template never shows its braces. {http} is the HTTP
        /// status.
        /// </summary>
        private static string Fill(string template, JsonElement? body, int status, string? language)
        {
            return Placeholder.Replace(template, m =>
            {
                string name = m.Groups[1].Value;
                if (name == "http")
                {
                    return status.ToString(CultureInfo.InvariantCulture);
                }
                if (body is not { ValueKind: JsonValueKind.Object } || !body.Value.TryGetProperty(name, out var value))
                {
                    return string.Empty;
                }

                switch (m.Groups[2].Value, value.ValueKind)
                {
                    // Integer division by 1024 truncates: 1536 bytes gives "1".
                    case ("Ko", JsonValueKind.Number): return (value.GetInt64() / 1024).ToString(CultureInfo.InvariantCulture);
                    // Decimal megabytes with at most one digit, using the culture's separator:
                    // 1572864 bytes gives "1.5" in en-US and "1,5" in fr-FR.
                    case ("Mo", JsonValueKind.Number): return (value.GetInt64() / 1048576.0).ToString("0.#", Culture(language));
                    case ("heure", JsonValueKind.String):
                        // The date is treated as UTC and shown in local time as HH:mm. A value
                        // that does not parse is shown as received.
                        if (value.TryGetDateTime(out var date))
                        {
                            return TimeZoneInfo.ConvertTimeFromUtc(
                                    DateTime.SpecifyKind(date.ToUniversalTime(), DateTimeKind.Utc), TimeZoneInfo.Local)
                                .ToString("HH:mm", CultureInfo.InvariantCulture);
                        }
                        return value.GetString() ?? string.Empty;
                    case (_, JsonValueKind.String): return value.GetString() ?? string.Empty;
                    // Array items are joined with ", ". Strings appear without quotes; other
                    // values appear as raw JSON.
                    case (_, JsonValueKind.Array): return string.Join(", ", value.EnumerateArray()
                            .Select(v => v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText()));
                    default: return value.GetRawText();
                }
            });
        }

        /// <summary>
        /// Only a non-empty string counts. Numbers, null or "" give null, so they never become part
        /// of a resource key.
        /// </summary>
        private static string? Field(JsonElement? body, string name)
        {
            return body is { ValueKind: JsonValueKind.Object }
                   && body.Value.TryGetProperty(name, out var value)
                   && value.ValueKind == JsonValueKind.String
                   && value.GetString() is { Length: > 0 } text
                ? text : null;
        }

        /// <summary>
        /// Group 1 is the field name; the optional group 2 is the format (Ko, Mo, heure).
        /// </summary>
        private static readonly Regex Placeholder
            = new(@"\{(\w+)(?::(\w+))?\}", RegexOptions.Compiled);
    }
}
