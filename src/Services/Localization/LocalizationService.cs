using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Performance;

namespace Mon_Gestionnaire_Pro.Services.Localization
{
    /// <summary>
    /// Ce que les écrans (ViewModelBase.Loc) lisent du service de localisation.
    /// </summary>
    public interface ILocalizationService
    {
        string CurrentLanguage { get; }
        bool IsFrench { get; }
        bool IsEnglish { get; }
        bool IsPseudo { get; }
        event Action? LanguageChanged;
        string Get(string key);
        string Format(string key, params object[] args);
        string TranslateText(string french);
    }

    /// <summary>
    /// Service de langue de l'interface. Le français est la langue source : le texte français
    /// d'un libellé est la chaîne du code elle-même ; une clé sans texte enregistré s'affiche
    /// d'après son nom. Les textes des clés viennent de UiTexts.tsv, des tables de DbValueTranslator et des clés enregistrées.
    /// </summary>
    public sealed class LocalizationService : ILocalizationService
    {
        public const string French = "fr";
        public const string English = "en";
        public const string Pseudo = "pseudo";

        private const string CompanyLanguageKey = "Langue";

        /// <summary>Langues proposées dans les listes de choix (documents, préférences).</summary>
        public static string[] SupportedLanguageDisplays { get; } = { "Français", "English" };

        private readonly Dictionary<string, string> _french = new(StringComparer.Ordinal);
        private readonly Dictionary<string, string> _english = new(StringComparer.Ordinal);
        private readonly Dictionary<string, string> _englishByFrench = new(StringComparer.Ordinal);

        private LocalizationService()
        {
            foreach (var (key, (fr, en)) in DbValueTranslator.KeyDefinitions)
            {
                _french[key] = fr;
                _english[key] = en;
                _englishByFrench.TryAdd(fr, en);
            }
            foreach (var (key, fr, en) in CommonKeys.Concat(ReadUiTexts()))
            {
                if (key.Length > 0)
                {
                    _french.TryAdd(key, fr);
                    _english.TryAdd(key, en);
                }
                _englishByFrench.TryAdd(fr, en);
            }
        }

        /// <summary>
        /// Table des libellés de l'interface (UiTexts.tsv) : une ligne par clé, « clé⇥français⇥anglais » ;
        /// sans clé, la ligne traduit un texte français écrit tel quel dans un écran (TranslateText).
        /// </summary>
        private static IEnumerable<(string Key, string French, string English)> ReadUiTexts()
        {
            using var stream = typeof(LocalizationService).Assembly.GetManifestResourceStream("Mon_Gestionnaire_Pro.Localization.UiTexts.tsv");
            if (stream == null) yield break;
            using var reader = new System.IO.StreamReader(stream);
            while (reader.ReadLine() is { } line)
                if (line.Split('\t') is [var key, var french, var english])
                    yield return (key, french, english);
        }

        /// <summary>Clés enregistrées : communes nommées en anglais (Common.Cancel…) et premier démarrage (FirstRun.…).</summary>
        private static readonly (string Key, string French, string English)[] CommonKeys =
        {
            ("Common.Cancel", "Annuler", "Cancel"), ("Common.Close", "Fermer", "Close"),
            ("Common.Save", "Enregistrer", "Save"), ("Common.Delete", "Supprimer", "Delete"),
            ("Common.Edit", "Modifier", "Edit"), ("Common.Add", "Ajouter", "Add"),
            ("Common.Date", "Date", "Date"), ("Common.Status", "Statut", "Status"),
            ("Common.Reference", "Référence", "Reference"), ("Common.Quantity", "Quantité", "Quantity"),
            ("Common.Amount", "Montant", "Amount"), ("Common.Actions", "Actions", "Actions"),
            ("Common.Print", "Imprimer", "Print"), ("Common.Search", "Rechercher", "Search"),
            ("Common.Back", "Retour", "Back"), ("Common.Yes", "Oui", "Yes"), ("Common.No", "Non", "No"),
            ("Common.Validate", "Valider", "Validate"), ("Common.UnitPrice", "Prix unitaire", "Unit price"),
            ("Common.Total", "Total", "Total"), ("Common.Refresh", "Actualiser", "Refresh"),
            ("Common.Notes", "Notes", "Notes"), ("Common.Next", "Suivant", "Next"),
            ("Common.Confirm", "Confirmer", "Confirm"), ("Common.Category", "Catégorie", "Category"),
            ("Common.Warning", "Avertissement", "Warning"), ("Common.Attention", "Attention", "Attention"),
            ("Common.Finish", "Terminer", "Finish"), ("Common.Lang_FrFlag", "Français", "Français"),
            ("Common.Lang_EnFlag", "English", "English"),
            // Premier démarrage (FirstRunService) : choix du point de départ et messages de l'assistant.
            ("FirstRun.Choix_nouvelle", "Nouvelle entreprise", "New business"),
            ("FirstRun.Description_nouvelle", "Je démarre mon activité dans le logiciel, sans historique à reprendre.", "I start my business in the software, with no history to carry over."),
            ("FirstRun.Action_nouvelle_1", "Créez vos articles dans Articles, puis saisissez le stock de départ.", "Create your items in Items, then enter the opening stock."),
            ("FirstRun.Action_nouvelle_2", "Créez les comptes des vendeurs, caissiers et comptables dans Paramètres.", "Create the sellers', cashiers' and accountants' accounts in Settings."),
            ("FirstRun.Action_nouvelle_3", "Enregistrez votre première vente depuis Ventes ou Caisse.", "Record your first sale from Sales or Cash desk."),
            ("FirstRun.Choix_existante", "Entreprise existante", "Existing business"),
            ("FirstRun.Description_existante", "Mon entreprise tourne déjà : je reprends mon catalogue et mes soldes à la date de bascule.", "My business is already running: I carry over my catalogue and balances at the switch-over date."),
            ("FirstRun.Action_existante_1", "Importez le catalogue : produits, clients et fournisseurs.", "Import the catalogue: products, customers and suppliers."),
            ("FirstRun.Action_existante_2", "Saisissez le stock et la trésorerie à la date de bascule.", "Enter the stock and cash at the switch-over date."),
            ("FirstRun.Action_existante_3", "Reprenez les créances clients et les dettes fournisseurs.", "Carry over customer receivables and supplier debts."),
            ("FirstRun.Choix_formation", "Mode formation", "Training mode"),
            ("FirstRun.Description_formation", "Je découvre le logiciel sur des données d'essai, sans effet sur une vraie comptabilité.", "I discover the software on sample data, with no effect on real accounts."),
            ("FirstRun.Action_formation_1", "Parcourez les pages de la barre latérale.", "Browse the pages of the sidebar."),
            ("FirstRun.Action_formation_2", "Enregistrez des ventes et des achats d'essai.", "Record sample sales and purchases."),
            ("FirstRun.Action_formation_3", "Quittez le mode formation depuis Paramètres avant de travailler pour de vrai.", "Leave training mode from Settings before working for real."),
            ("FirstRun.Nom_entreprise", "Saisissez le nom de l'entreprise.", "Enter the business name."),
            ("FirstRun.Email_entreprise_invalide", "L'e-mail de l'entreprise n'est pas valide.", "The business e-mail is not valid."),
            ("FirstRun.Logo_introuvable", "Le fichier du logo est introuvable.", "The logo file cannot be found."),
            ("FirstRun.Nom_administrateur", "Saisissez le nom complet de l'administrateur.", "Enter the administrator's full name."),
            ("FirstRun.Email_administrateur", "Saisissez un e-mail valide pour l'administrateur : il sert d'identifiant de connexion.", "Enter a valid e-mail for the administrator: it is the sign-in identifier."),
            ("FirstRun.Mot_de_passe_regles", "Le mot de passe doit compter 8 caractères minimum avec au moins une lettre et un chiffre.", "The password must have at least 8 characters with at least one letter and one digit."),
            ("FirstRun.Mots_de_passe_differents", "Les deux mots de passe ne sont pas identiques.", "The two passwords do not match."),
            ("FirstRun.Dossier_copie_introuvable", "Le dossier de sauvegarde externe est introuvable.", "The external backup folder cannot be found."),
        };

        // Après CommonKeys : les champs statiques s'initialisent dans l'ordre du texte.
        public static LocalizationService Instance { get; } = new();

        public event Action? LanguageChanged;

        /// <summary>Code de la langue courante : "fr", "en" ou "pseudo".</summary>
        public string CurrentLanguage { get; private set; } = French;

        public string CurrentLanguageDisplay => ToDisplayName(CurrentLanguage);

        public CultureInfo CurrentCulture => CultureInfo.GetCultureInfo(IsEnglish ? "en-US" : "fr-FR");

        public bool IsFrench => CurrentLanguage == French;
        public bool IsEnglish => CurrentLanguage == English;
        public bool IsPseudo => CurrentLanguage == Pseudo;

        /// <summary>"English", "en", "anglais" → "en" ; "pseudo" → "pseudo" ; tout le reste → "fr".</summary>
        public static string NormalizeLanguageCode(string? language)
        {
            var value = language?.Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(value)) return French;
            if (value == Pseudo) return Pseudo;
            if (value == English || value.StartsWith("en-") || value == "english" || value == "anglais") return English;
            return French;
        }

        public static string ToDisplayName(string? language) => NormalizeLanguageCode(language) switch
        {
            English => "English",
            Pseudo => "Pseudo",
            _ => "Français"
        };

        /// <summary>Forme de contrôle visuel d'un texte : le texte d'origine entre repères.</summary>
        public static string ToPseudo(string text)
            => string.IsNullOrEmpty(text) ? text : "[" + text + " ~]";

        public void SetLanguage(string language, bool persist = true, bool notifyChanged = true)
        {
            var code = NormalizeLanguageCode(language);
            if (persist)
            {
                try { SettingsStore.Set(CompanyLanguageKey, code); }
                catch (Exception ex) { LoggerService.LogException(ex, "LocalizationService.SetLanguage"); }
            }
            if (code == CurrentLanguage) return;
            CurrentLanguage = code;
            CultureInfo.CurrentUICulture = CurrentCulture;
            if (notifyChanged) LanguageChanged?.Invoke();
        }

        public string GetSavedLanguageFor(User? user)
        {
            var company = NormalizeLanguageCode(SettingsStore.Get(CompanyLanguageKey, French));
            return user == null ? company : NormalizeLanguageCode(SettingsStore.Get(UserKey(user), company));
        }

        public void SaveLanguagePreference(User user, string language)
            => SettingsStore.Set(UserKey(user), NormalizeLanguageCode(language));

        public void ApplySavedLanguageFor(User? user)
            => SetLanguage(GetSavedLanguageFor(user), persist: false);

        private static string UserKey(User user) => $"Pref.{user.Id}.Language";

        public IReadOnlyDictionary<string, string> GetResourceDictionary(string language)
            => NormalizeLanguageCode(language) == English ? _english : _french;

        /// <summary>Enregistre le texte d'une clé (français obligatoire, anglais facultatif).</summary>
        public void RegisterKey(string key, string french, string? english)
        {
            if (string.IsNullOrEmpty(key)) return;
            _french.TryAdd(key, french);
            if (!string.IsNullOrEmpty(english))
            {
                _english.TryAdd(key, english);
                _englishByFrench.TryAdd(french, english);
            }
        }

        public string Get(string key) => GetFor(key, CurrentLanguage);

        /// <summary>Texte d'une clé, ou le texte français donné quand la clé n'a pas d'entrée.</summary>
        public string Get(string key, string french)
        {
            if (!string.IsNullOrEmpty(key) && !_french.ContainsKey(key)) RegisterKey(key, french, null);
            return GetFor(key, CurrentLanguage);
        }

        public string Format(string key, params object[] args) => FormatTemplate(Get(key), args);

        private string GetFor(string key, string language)
        {
            if (string.IsNullOrEmpty(key)) return string.Empty;
            string french = _french.TryGetValue(key, out var fr) ? fr : TextFromKey(key);
            return NormalizeLanguageCode(language) switch
            {
                English => _english.TryGetValue(key, out var en) ? en : french,
                Pseudo => ToPseudo(french),
                _ => french
            };
        }

        /// <summary>Texte d'une clé sans entrée : "SignIn.Code_envoye_0_1" → "Code envoye {0} {1}".</summary>
        private static string TextFromKey(string key)
        {
            var name = key.Contains('.') ? key[(key.IndexOf('.') + 1)..] : key;
            name = Regex.Replace(name, "^(Text|Header|Content|Title|PlaceholderText|Watermark|Tip|ToolTip|Code|Label|Name|Col|Btn)_", "");
            var words = name.Split('_', StringSplitOptions.RemoveEmptyEntries)
                .Select(w => w.All(char.IsDigit) ? "{" + w + "}" : w);
            return string.Join(" ", words);
        }

        private static string FormatTemplate(string template, object[] args)
        {
            if (args == null || args.Length == 0) return template;
            try
            {
                return template.Contains('{')
                    ? string.Format(CultureInfo.CurrentCulture, template, args)
                    : template + " " + string.Join(" ", args);
            }
            catch (FormatException)
            {
                return template + " " + string.Join(" ", args);
            }
        }

        /// <summary>Traduit un libellé français de l'interface dans la langue courante.</summary>
        public string TranslateText(string french) => TranslateTextTo(french, CurrentLanguage);

        private string TranslateTextTo(string french, string language)
        {
            if (string.IsNullOrEmpty(french)) return french;
            switch (NormalizeLanguageCode(language))
            {
                case English:
                    if (_englishByFrench.TryGetValue(french, out var en)) return en;
                    return DbValueTranslator.TryMatchDynamicPattern(french, out var dynamic) ? dynamic : french;
                case Pseudo:
                    return ToPseudo(french);
                default:
                    return french;
            }
        }

        public string TranslateDocumentText(string french, string? language) => TranslateTextTo(french, language ?? French);

        public string FormatDocumentText(string? language, string frenchFormat, params object[] args)
            => FormatTemplate(TranslateDocumentText(frenchFormat, language), args);

        /// <summary>Valeur stockée en base (statut, catégorie…) présentée dans la langue courante.</summary>
        public string TranslateDbValue(string? value, string? context = null)
        {
            if (string.IsNullOrEmpty(value)) return value ?? string.Empty;
            if (DbValueTranslator.StoredValueToKey.TryGetValue(value.Trim(), out var key))
                return Get(key);
            return TranslateText(value);
        }

        /// <summary>Texte d'une clé, suivi à chaque changement de langue.</summary>
        public IObservable<string> Observe(string key) => new KeyObservable(this, key);

        private sealed class KeyObservable : IObservable<string>
        {
            private readonly LocalizationService _owner;
            private readonly string _key;

            public KeyObservable(LocalizationService owner, string key)
            {
                _owner = owner;
                _key = key;
            }

            public IDisposable Subscribe(IObserver<string> observer)
            {
                void OnChanged() => observer.OnNext(_owner.Get(_key));
                observer.OnNext(_owner.Get(_key));
                _owner.LanguageChanged += OnChanged;
                return new Unsubscriber(() => _owner.LanguageChanged -= OnChanged);
            }
        }

        private sealed class Unsubscriber : IDisposable
        {
            private Action? _dispose;
            public Unsubscriber(Action dispose) => _dispose = dispose;
            public void Dispose()
            {
                _dispose?.Invoke();
                _dispose = null;
            }
        }
    }
}
