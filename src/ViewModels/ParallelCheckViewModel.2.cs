/*
 * Backs a window where the user types external totals per payment indicator, compares them with
 * the application's own figures and records a parallel check. The constructor builds one
 * ParallelFigureItem row per indicator from the applicable_indicators and default_indicators
 * parameters. Each row fetches today's software value in the background the first time its gap
 * text is read, and it raises change notifications when that value arrives. SaveAsync validates
 * the ticked rows, normalises decimal commas, saves through ParallelCheckService, resets the form,
 * notifies PreventLockService and raises CloseRequested. History is loaded separately, filtered by
 * an optional code and by the indicator picker, and can be exported to PDF.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.ViewModels;

public partial class ParallelCheckViewModel : ViewModelBase
{
    /// <summary>
    /// Nullable because the picker can be cleared; SaveAsync then uses today's date.
    /// </summary>
    [ObservableProperty]
    private DateTimeOffset? _date;

    /// <summary>
    /// Recomputed on each read, so the picker's upper bound follows the clock.
    /// </summary>
    public DateTimeOffset MaxDate => DateTimeOffset.Now;

    [ObservableProperty]
    private ObservableCollection<ParallelFigureItem> _figures = new();

    [ObservableProperty]
    private string _commentaire = string.Empty;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    private bool _hasError;

    public IAsyncRelayCommand SaveCommand { get; }
    public IAsyncRelayCommand ExportPdfCommand { get; }

    [ObservableProperty]
    private bool _hasHistory;

    /// <summary>
    /// LoadHistoryAsync replaces this collection as a whole rather than editing it, so bindings see
    /// a new instance.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<Mon_Gestionnaire_Pro.Models.ParallelCheck> _history = new();

    public IRelayCommand CloseCommand { get; }

    /// <summary>
    /// Rows are built synchronously here, so Figures is filled before the view binds. The default
    /// date is local midnight today.
    /// </summary>
    public ParallelCheckViewModel()
    {
        SaveCommand = new AsyncRelayCommand(SaveAsync);
        ExportPdfCommand = new AsyncRelayCommand(ExportPdfAsync);
        CloseCommand = new RelayCommand(() =>
            CloseRequested?.Invoke());

        // Date par défaut = aujourd'hui
        Date = DateTimeOffset.Now.Date;

        // Initialiser les figures depuis la table de paramètres
        InitializeFigures();
    }

    /// <summary>
    /// Remembered between LoadHistoryAsync calls: a null argument keeps the previous code, which is
    /// how reloads triggered by the indicator picker reuse it.
    /// </summary>
    private string? _filterCode;

    /// <summary>
    /// Initialise les figures en fonction des paramètres 
    /// enregistrés dans la table "parametres" (clés applicable_indicators / default_indicators)
    /// </summary>
    private void InitializeFigures()
    {
        Figures.Clear();

        var applicableString = ParameterService.GetParameter("applicable_indicators", "");
        var defaultString = ParameterService.GetParameter("default_indicators", "");

        string[] allIndicators =
        {
            "Régie", "Tickets", "Especes ticket", "TPE", "Ticket Familial", "Ticket Service",
            "Prélévement", "Chèques", "Espèces", "Chèques cadeaux", "Virements", "Virements différés",
            "Virements bancaires", "Mobile banking"
        };

        // An empty or whitespace parameter makes all fourteen built-in indicators applicable.
        // Otherwise any of ; , | or a line break separates names, so "TPE; Espèces" gives ["TPE",
        // "Espèces"].
        string[] applicable = string.IsNullOrWhiteSpace(applicableString)
            ? allIndicators
            : applicableString.Split(new[] { ';', ',', '|', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                              .Select(x => x.Trim())
                              .ToArray();

        // The defaults only decide tick state in the plain format and in the fallback, by exact,
        // case-sensitive name match.
        string[] defaults = string.IsNullOrWhiteSpace(defaultString)
            ? new[] { "Régie", "Tickets", "TPE", "Prélévement", "Chèques", "Espèces" }
            : defaultString.Split(new[] { ';', ',', '|', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                           .Select(x => x.Trim())
                           .ToArray();

        // Support ordre d'affichage configurable : ordre:nom_indicateur:défaut_actif

        bool hasOrderedConfig = applicable.Any(s => s.Contains(":"));

        // A colon in any single entry switches the whole list to the ordered format. Entries
        // without a colon then split into fewer than three parts and are dropped.
        if (hasOrderedConfig)
        {
            var items = applicable.Select(item =>
            {
                var parts = item.Split(':');
                if (parts.Length < 3)
                {
                    return null; // invalide
                }

                var order = parts[0];
                var key = parts[1].Trim();
                var isActive = parts[2].Trim();

                // A non-numeric order sorts last, and equal orders are sorted by name. For
                // example, "2:TPE:1,1:Régie:0" yields Régie unticked, then TPE ticked.
                int sortOrder = int.TryParse(order, out int o) ? o : int.MaxValue;
                // Only "1" or a bool.TryParse-accepted "true" (any case) ticks the row. Parts
                // after the third are ignored.
                bool defaultChecked = isActive == "1" || bool.TryParse(isActive, out bool b) && b;

                return new
                {
                    Order = sortOrder,
                    Key = key,
                    Default = defaultChecked
                };
            })
            .Where(i => i != null)
            .OrderBy(i => i!.Order)
            .ThenBy(i => i!.Key)
            .ToList();

            foreach (var item in items)
            {
                Figures.Add(new ParallelFigureItem
                {
                    Indicateur = item!.Key,
                    IsChecked = item.Default
                });
            }

            // This is reached when every entry was malformed. Without it the window would show no
            // rows.
            if (Figures.Count == 0)
            {
                // Fallback si mauvais format
                foreach (var indicateur in allIndicators)
                {
                    Figures.Add(new ParallelFigureItem
                    {
                        Indicateur = indicateur,
                        IsChecked = defaults.Contains(indicateur)
                    });
                }
            }
            return;
        }

        // Duplicates are removed, keeping their first position.
        var allInOrder = applicable.Distinct().ToList();
        // This can happen when the parameter contains only separators, such as ";;", which is not
        // whitespace but splits to nothing.
        if (!allInOrder.Any()) 
        {
            allInOrder = allIndicators.ToList();
        }

        foreach (var indicateur in allInOrder)
        {
            Figures.Add(new ParallelFigureItem
            {
                Indicateur = indicateur,
                IsChecked = defaults.Contains(indicateur)
            });
        }
    }

    /// <summary>
    /// IsBusy is cleared in the finally block, so the two validation returns also release it. Any
    /// earlier error text is cleared at the start, so each attempt shows only its own outcome.
    /// </summary>
    private async Task SaveAsync()
    {
        IsBusy = true;
        ErrorMessage = string.Empty;
        HasError = false;

        try
        {
            // Construire la liste des figures cochées
            var figuresActives = Figures
                .Where(f => f.IsChecked)
                .ToList();

            // Vérification : au moins une figure doit être cochée pour valider le contrôle
            if (!figuresActives.Any())
            {
                // Nothing is saved, and the form stays as entered.
                ErrorMessage = "Veuillez sélectionner au moins une figure.";
                HasError = true;
                return;
            }

            // Vérification : chaque figure active doit avoir une valeur externe > 0
            // Remplacer les virgules par des points pour supporter le format français
            var figuresInvalides = figuresActives
                .Where(f =>
                {
                    // Commas become dots before an invariant parse, so "12,50" is accepted as
                    // 12.50. "0", "-3", "" or "abc" make the row invalid, and one invalid row
                    // blocks the whole save.
                    var valeurNormalisee = f.ValeurExterne.Replace(',', '.');
                    return !decimal.TryParse(valeurNormalisee, System.Globalization.CultureInfo.InvariantCulture, out var v) || v <= 0;
                })
                .ToList();

            if (figuresInvalides.Count > 0)
            {
                ErrorMessage = "Veuillez saisir une valeur externe supérieure à 0 pour chaque figure sélectionnée.";
                HasError = true;
                return;
            }

            // Only ticked rows are saved. Their values are kept as the dot-normalised text, not as
            // parsed numbers.
            var figures = figuresActives
                .Select(f => new ParallelFigureResult
                {
                    Indicateur = f.Indicateur,
                    ValeurExterne = f.ValeurExterne.Replace(',', '.') // normaliser aussi pour la sauvegarde
                })
                .ToList();

            // Only the calendar part of the picked date is used.
            var dateControle = Date?.Date ?? DateTime.Today;
            // On success the form is reset, the lock service is notified and the window is asked
            // to close, in that order. If the service throws, none of these steps run and the
            // entered values remain for another attempt.
            var controlId = await ParallelCheckService.SaveAsync(dateControle, Commentaire, figures);

            // Réinitialiser le formulaire après sauvegarde
            ResetForm();
            
            // Exiger la déconnexion instantanée pour l'enregistrement étanche
            Services.PreventLockService.NotifyParallelCheckRecorded();

            // Fermer la fenêtre après enregistrement réussi
            CloseRequested?.Invoke();
        }
        catch (Exception ex)
        {
            // The exception message is shown to the user as well as logged.
            ErrorMessage = "Erreur lors de l'enregistrement : " + ex.Message;
            HasError = true;
            Logger.Error("Error saving parallel check", ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [ObservableProperty]
    private string _filterIndicateur = "Tous";

    /// <summary>
    /// Each change of the picker reloads history without awaiting it, keeping the last code passed
    /// to LoadHistoryAsync.
    /// </summary>
    partial void OnFilterIndicateurChanged(string value)
    {
        _ = LoadHistoryAsync();
    }

    /// <summary>
    /// A new list is built on every read. "Tous" means no indicator filter; the other names match
    /// the built-in indicator names.
    /// </summary>
    public System.Collections.Generic.List<string> FilterOptions =>
        new() { "Tous", "Régie", "Tickets", "Especes ticket", "TPE", "Ticket Familial", "Ticket Service", "Prélévement", "Chèques", "Espèces", "Chèques cadeaux", "Virements", "Virements différés", "Virements bancaires", "Mobile banking" };

    /// <summary>
    /// Rows and their tick states are kept; only the values and the comment are cleared. Each value
    /// assignment raises the row's gap and colour notifications.
    /// </summary>
    private void ResetForm()
    {
        Date = DateTimeOffset.Now.Date;
        Commentaire = string.Empty;
        
        // Réinitialiser les valeurs externes
        foreach (var fig in Figures)
        {
            fig.ValeurExterne = "0.00";
        }
    }

    /// <summary>
    /// History is filtered in two stages: by code inside the service, then by the indicator picker
    /// here. For example, with "TPE" selected only entries whose Indicateur is exactly "TPE"
    /// remain.
    /// </summary>
    public async Task LoadHistoryAsync(string? code = null)
    {
        if (code != null) _filterCode = code;

        var hist = await Services.ParallelCheckService.GetHistoryAsync(_filterCode);

        if (!string.IsNullOrEmpty(FilterIndicateur) && FilterIndicateur != "Tous")
        {
            hist = hist.Where(h => h.Indicateur == FilterIndicateur).ToList();
        }

        History = new ObservableCollection<Mon_Gestionnaire_Pro.Models.ParallelCheck>(hist);
        // HasHistory is false for an empty result, including when the picker filter removes every
        // entry.
        HasHistory = hist.Count > 0;
    }

    /// <summary>
    /// The export uses the currently displayed, already filtered History. With no entries the
    /// command does nothing and shows no message.
    /// </summary>
    private async Task ExportPdfAsync()
    {
        if (History == null || History.Count == 0) return;

        try
        {
            var list = History.ToList();
            var filePath = await Mon_Gestionnaire_Pro.Services.ParallelCheckPdfService.ExportHistoryAsync(list);
            // The success message goes through ErrorMessage with HasError false, so it is
            // displayed without the error state.
            ErrorMessage = $"PDF exporté : {Path.GetFileName(filePath)}";
            HasError = false;
        }
        catch (Exception ex)
        {
            ErrorMessage = "Erreur lors de l'export PDF : " + ex.Message;
            HasError = true;
        }
    }
}

/// <summary>
/// Représente une ligne de figure parallèle avec sa valeur externe saisie par l'utilisateur.
/// </summary>
public partial class ParallelFigureItem : ObservableObject
{
    public string Indicateur { get; set; } = string.Empty;

    /// <summary>
    /// The help key drops spaces and turns é/è into e, so "Chèques cadeaux" gives
    /// "F_Chequescadeaux". "Tickets" is overridden to "F_Tickets_Repas". The key is looked up with
    /// the result of "help" as the second argument. If that returns nothing or the "_Desc" key
    /// itself, "key_Desc" is looked up in the current culture. Any exception yields an empty
    /// string.
    /// </summary>
    public string Aide
    {
        get
        {
            try
            {
                var culture = Mon_Gestionnaire_Pro.Services.TranslationService.CurrentCulture;
                string key = "F_" + Indicateur.Replace(" ", "").Replace("é", "e").Replace("è", "e");
                if (Indicateur == "Tickets") key = "F_Tickets_Repas";
                if (Indicateur == "Espèces") key = "F_Especes";
                
                var help = Services.TranslationService.GetString("help", culture);
                var val = Services.TranslationService.GetString(key, help);
                
                if (string.IsNullOrEmpty(val) || val == key + "_Desc")
                {
                    val = Services.TranslationService.GetString(key + "_Desc", culture);
                }
                
                return val ?? "";
            }
            catch { return ""; }
        }
    }

    [ObservableProperty]
    private string _valeurExterne = "0.00";

    /// <summary>
    /// This is today's software value for the indicator. It stays 0 until RefreshEcartAsync stores
    /// a result.
    /// </summary>
    private decimal _resultLogiciel;
    /// <summary>
    /// Makes the first read of EcartText start the fetch only once per row. Explicit
    /// RefreshEcartAsync calls can still reload it.
    /// </summary>
    private bool _resultLogicielRequested;

    /// <summary>
    /// The gap text and the colour both depend on the typed value, so both are re-announced on
    /// every edit.
    /// </summary>
    partial void OnValeurExterneChanged(string value)
    {
        OnPropertyChanged(nameof(EcartText));
        OnPropertyChanged(nameof(EcartColor));
    }

    /// <summary>
    /// Affiche le logiciel utilisé pour le contrôle externe.
    /// </summary>
    public string FormattedLogiciel
    {
        // A null translation falls back to the French format; "MGP" fills the placeholder in
        // either case.
        get
        {
            var culture = Mon_Gestionnaire_Pro.Services.TranslationService.CurrentCulture;
            return string.Format(Mon_Gestionnaire_Pro.Services.TranslationService.GetString("LogicielApplique", culture) ?? "Logiciel appliqué : {0}", "MGP");
        }
    }

    /// <summary>
    /// Affiche l'écart entre la valeur externe et la valeur du logiciel
    /// </summary>
    public string EcartText
    {
        get
        {
            // Stays 0 until loaded, or when the lookup fails or nothing matches, so the gap then
            // equals the external value. Compares against today's figures, whatever Date is selected.
            decimal resultLogiciel = _resultLogiciel;
            // The fetch is not awaited. This read shows the gap against the current cached value,
            // and RefreshEcartAsync re-announces the property when the fetch finishes.
            if (!_resultLogicielRequested)
            {
                _resultLogicielRequested = true;
                _ = RefreshEcartAsync();
            }

            var culture = Services.TranslationService.CurrentCulture;
            // A comma becomes a dot, as on save, so "12,50" reads as 12.50 here. The field is
            // "0.00" after a reset, which parses as 0.
            return decimal.TryParse(ValeurExterne.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal val) 
                ? $"{(val - resultLogiciel).ToString("F2", culture)} €" 
                : "0,00 €";
        }
    }

    /// <summary>
    /// The colour follows the sign of the typed value, not the sign of the gap. Text that does not
    /// parse counts as green.
    /// </summary>
    public string EcartColor
    {
        get
        {
            if (decimal.TryParse(ValeurExterne, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal val))
            {
                return val > 0 ? "#FF3B30" : "#34C759"; // Red if > 0, Green if <= 0
            }
            return "#34C759";
        }
    }

    /// <summary>
    /// Recharge l'écart avec les données actuelles
    /// </summary>
    public async Task RefreshEcartAsync()
    {
        // Matches the first result whose ModeReglement equals the normalised backend key, the raw
        // backend key, or normalises to the same key. For example, typing 150,00 against a
        // software value of 120 then shows a gap of 30.00 €, with the separator depending on
        // culture.
        var culture = Services.TranslationService.CurrentCulture;
        decimal resultLogiciel = 0;
        
        try
        {
            var results = await Services.PosReportingService.GetFigureResultsAsync(DateTime.Today);
            if (results != null)
            {
                string backendKey = Services.TranslationService.GetBackendKey(Indicateur);
                string normKey = Services.ModeReglementHelper.Normaliser(backendKey);
                var fig = results.FirstOrDefault(f =>
                    f.ModeReglement == normKey ||
                    f.ModeReglement == backendKey ||
                    Services.ModeReglementHelper.Normaliser(f.ModeReglement) == normKey);
                
                if (fig != null) 
                {
                    resultLogiciel = fig.ValeurLogiciel;
                }
            }
        }
        catch 
        {
            // Silencieux: continue avec 0
        }

        // Written on every run, so a failed or unmatched lookup resets the cached value to 0.
        _resultLogiciel = resultLogiciel;

        // Forcer la notification du changement d'écart
        OnValeurExterneChanged(ValeurExterne);
        
        // Notifier TOUTES les propriétés calculées pour que la DataGrid se mette à jour avec la valeur logiciel MGP
        OnPropertyChanged(nameof(EcartText));
        OnPropertyChanged(nameof(EcartColor));
        OnPropertyChanged(nameof(FormattedLogiciel));
    }
}

/// <summary>
/// Résultat d'une figure pour sauvegarde
/// </summary>
public class ParallelFigureResult
{
    /// <summary>
    /// The value stays as text with a dot separator, as produced by SaveAsync.
    /// </summary>
    public string Indicateur { get; set; } = string.Empty;
    public string ValeurExterne { get; set; } = "0.00";
}
