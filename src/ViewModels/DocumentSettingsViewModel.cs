/*
 * Backs the Documents settings tab. Most bound properties mirror a field of a DocumentSettings
 * object or of a LocalPrinterConfig; both are loaded in the constructor and again by
 * ReloadSettings. Their change handlers write the new value into that object and call the injected
 * dirty callback, and most also schedule a debounced preview refresh. Document settings reach disk
 * only through SaveSettings, while printer fields are saved on every change. A preview runs from
 * TriggerPreviewUpdate to RefreshPreviewAsync on the UI thread, then to BuildCurrentPreviewModel,
 * which uses the latest database record or sample data, and ends as page bitmaps used for paging
 * and zoom.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Documents;
using Mon_Gestionnaire_Pro.Services.Localization;
using Microsoft.EntityFrameworkCore;

namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>
/// ViewModel de l'onglet principal « Documents » : modèles, couleurs et options de tous les documents.
/// Les réglages sont chargés depuis la base active
/// et enregistrés par le bouton « Enregistrer » global de la fenêtre.
/// </summary>
public partial class DocumentSettingsViewModel : ViewModelBase
{
    /// <summary>
    /// Called by most document-setting handlers so the window's global Save knows there are unsaved
    /// edits; the printer handlers never call it.
    /// </summary>
    private readonly Action _onMarkDirty;
    /// <summary>
    /// Holds the pending preview delay; TriggerPreviewUpdate cancels and replaces it on each call,
    /// so only the last change in a burst renders.
    /// </summary>
    private CancellationTokenSource? _debounceCts;
    /// <summary>
    /// The single settings object every handler writes into. BuildCurrentPreviewModel hands this
    /// same object to the sample preview, so the preview shows edits before they are saved, and
    /// SaveSettings persists it. ReloadSettings replaces it.
    /// </summary>
    private DocumentSettings _settings;
    /// <summary>
    /// Printer settings, kept apart from _settings and written to disk by each printer handler on
    /// every change, not only by the global save.
    /// </summary>
    private LocalPrinterConfig _printerConfig;
    /// <summary>
    /// Set at the start of RefreshPreviewAsync, even if that render then fails, so
    /// EnsurePreviewLoaded starts its first render at most once and ReloadSettings knows whether to
    /// re-render.
    /// </summary>
    private bool _previewLoaded;
    /// <summary>
    /// Makes EnsurePreviewLoaded query the installed printers only the first time; later refreshes
    /// go through the RefreshInstalledPrinters command.
    /// </summary>
    private bool _printersLoaded;

    /// <summary>
    /// Loads both settings objects, then copies them into the properties. The generated setters run
    /// their change handlers, so any loaded value that differs from a field initializer is written
    /// back to _settings, calls _onMarkDirty and schedules a preview. A differing printer value
    /// triggers PrinterConfigManager.Save.
    /// </summary>
    public DocumentSettingsViewModel(Action onMarkDirty)
    {
        _onMarkDirty     = onMarkDirty;
        _settings        = DocumentSettingsManager.Load();
        _printerConfig   = PrinterConfigManager.Load();

        LoadFromSettings();
        LoadPrinterConfig();
    }

    /// <summary>
    /// Déclenche le premier rendu de l'aperçu si l'onglet n'a pas encore été ouvert
    /// (appelé quand l'utilisateur sélectionne l'onglet « Documents »).
    /// </summary>
    public void EnsurePreviewLoaded()
    {
        // Printers are listed only on the first call. The preview then renders only if no render
        // has started yet, as a fire-and-forget task whose errors are logged inside
        // RefreshPreviewAsync.
        if (!_printersLoaded)
        {
            _printersLoaded = true;
            RefreshInstalledPrinters();
        }

        if (_previewLoaded) return;
        _ = RefreshPreviewAsync();
    }

    public bool IsDocumentsTab => true;

    // ═══════════════════════════════════════════════════════════════
    // SOUS-ONGLET (Modèles · Informations · Impression)
    // ═══════════════════════════════════════════════════════════════

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSubTabModeles), nameof(IsSubTabInfos), nameof(IsSubTabImpression))]
    private int _selectedSubTab = 0;

    /// <summary>
    /// Exactly one of these is true for indices 0 to 2; NotifyPropertyChangedFor on the field
    /// refreshes all three when the index changes.
    /// </summary>
    public bool IsSubTabModeles => SelectedSubTab == 0;
    public bool IsSubTabInfos => SelectedSubTab == 1;
    public bool IsSubTabImpression => SelectedSubTab == 2;

    [RelayCommand]
    private void SelectSubTab(string indexStr)
    {
        // The index arrives as a string command parameter. Non-numeric text is ignored, while any
        // integer is stored, so 3 or -1 leaves all three flags false.
        if (int.TryParse(indexStr, out int index)) SelectedSubTab = index;
    }

    // ═══════════════════════════════════════════════════════════════
    // MODELES ET COULEURS
    // ═══════════════════════════════════════════════════════════════

    /// <summary>Catalogue des types de documents (sélecteur de l'onglet Modèles).</summary>
    public string[] AllDocumentTypes => DocumentTypes.All;

    /// <summary>
    /// Changing the type runs OnSelectedDocTypeChanged, which restores that type's stored format
    /// and template and rebuilds both pickers.
    /// </summary>
    [ObservableProperty]
    private string    _selectedDocType    = "Facture";
    [ObservableProperty]
    private ObservableCollection<string> _availableTemplates = new();
    [ObservableProperty]
    private string    _selectedTemplate   = "Moderne";
    [ObservableProperty]
    private ObservableCollection<string> _availableFormats = new();
    [ObservableProperty]
    private string    _selectedFormat     = "A4";

    /// <summary>
    /// Bound to free hex input. OnPrimaryColorChanged stores only valid codes, so a half-typed
    /// value stays in this property while _settings keeps the last valid one.
    /// </summary>
    [ObservableProperty]
    private string    _primaryColor       = "#0066FF";
    [ObservableProperty]
    private string    _secondaryColor     = "#F1F5F9";
    /// <summary>
    /// Set both by CheckColorContrast and by OnPrimaryColorChanged for an invalid code; whichever
    /// runs last decides the message.
    /// </summary>
    [ObservableProperty]
    private string    _colorWarningMessage = string.Empty;
    [ObservableProperty]
    private bool      _hasColorWarning;

    /// <summary>Palette de couleurs proposées (pastilles cliquables) : le code hex reste modifiable à la main.</summary>
    public List<PresetColor> PresetColors { get; } = new()
    {
        new("Bleu Pro", "#0066FF"), new("Bleu Nuit", "#0A1224"), new("Océan", "#0284C7"),
        new("Émeraude", "#059669"), new("Sarcelle", "#0D9488"),
        new("Indigo", "#4F46E5"), new("Violet", "#7C3AED"), new("Ardoise", "#334155"),
        new("Bordeaux", "#881337"), new("Rouge", "#DC2626"), new("Orange", "#EA580C"),
        new("Ocre", "#B45309"), new("Vert", "#15803D"), new("Monochrome", "#0F172A"),
    };

    /// <summary>Couleurs extraites du logo de l'entreprise.</summary>
    public ObservableCollection<PresetColor> LogoPalette { get; } = new();

    /// <summary>
    /// Both are computed together by RefreshLogoPalette.
    /// </summary>
    [ObservableProperty] private bool _hasLogoPalette;
    [ObservableProperty] private string _logoPaletteHint = string.Empty;

    /// <summary>
    /// When true, picking a preset also derives the secondary colour from it. FollowLogoColors
    /// instead applies the suggested logo scheme when it is switched on.
    /// </summary>
    [ObservableProperty] private bool _autoSecondary = true;
    [ObservableProperty] private bool _followLogoColors;

    /// <summary>Synthèse de lisibilité du texte sur la couleur principale et des titres sur papier.</summary>
    [ObservableProperty]
    private string _contrastSummary = string.Empty;

    /// <summary>
    /// False when the weaker of the two contrast ratios computed in RefreshContrastSummary is below
    /// 2.5.
    /// </summary>
    [ObservableProperty]
    private bool _contrastOk = true;

    /// <summary>
    /// The text colour picked for the primary colour. The summary calls it white only when it is
    /// exactly the string #FFFFFF.
    /// </summary>
    [ObservableProperty]
    private string _textOnPrimary = "#FFFFFF";

    public string[] AvailableFonts { get; } = new[] { "Inter", "Roboto", "Lato" };
    [ObservableProperty]
    private string _selectedFont = "Inter";

    public string[] AvailableFontSizes { get; } = new[] { "Petite", "Normale", "Grande" };
    [ObservableProperty]
    private string _selectedFontSize = "Normale";

    public string[] AvailableLogoPositions { get; } = new[] { "Gauche", "Centre", "Droite" };
    [ObservableProperty]
    private string _selectedLogoPosition = "Gauche";

    public string[] AvailableLogoSizes { get; } = new[] { "Petit", "Moyen", "Grand" };
    [ObservableProperty]
    private string _selectedLogoSize = "Moyen";

    public string[] AvailableMargins { get; } = new[] { "Étroites", "Normales", "Larges" };
    [ObservableProperty]
    private string _selectedMargins = "Normales";

    public string[] AvailableTableStyles { get; } = new[] { "Lignes alternées", "Bordures complètes", "Sans bordure" };
    [ObservableProperty]
    private string _selectedTableStyle  = "Lignes alternées";
    [ObservableProperty]
    private bool   _economicPrinting    = false;
    [ObservableProperty]
    private bool   _applyThemeToReports = true;

    // Affichage des colonnes du tableau des lignes
    [ObservableProperty] private bool _showReference   = true;
    [ObservableProperty] private bool _showUnit        = true;
    [ObservableProperty] private bool _showUnitPrice   = true;
    [ObservableProperty] private bool _showDiscount    = true;
    [ObservableProperty] private bool _showVatRate     = true;

    // Options de mise en page
    [ObservableProperty] private bool _showSellerName         = true;
    [ObservableProperty] private bool _showCustomerNcc        = true;
    [ObservableProperty] private bool _showPaymentConditions  = true;
    [ObservableProperty] private bool _showAmountInWords      = true;

    public string[] AvailableSignaturePositions { get; } = new[] { "Gauche", "Centre", "Droite" };
    [ObservableProperty] private string _selectedSignaturePosition = "Droite";
    public string[] AvailableSignatureSizes { get; } = new[] { "Petit", "Moyen", "Grand" };
    [ObservableProperty] private string _selectedSignatureSize = "Moyen";

    // Pieds et Mentions
    [ObservableProperty] private string _bankDetailsText         = string.Empty;
    [ObservableProperty] private string _mobilePaymentText       = string.Empty;
    [ObservableProperty] private bool   _showPaymentDetailsOnInvoices = true;
    [ObservableProperty] private bool   _showPaymentDetailsOnQuotes   = true;
    [ObservableProperty] private string _legalMentions           = string.Empty;
    [ObservableProperty] private string _ticketThankYouMessage   = string.Empty;
    [ObservableProperty] private string _quoteMention            = "Document non fiscal";

    // ── Langue du document ──
    /// <summary>Langues proposées pour les documents.</summary>
    public string[] DocumentLanguages => LocalizationService.SupportedLanguageDisplays;

    /// <summary>
    /// Holds the display name shown in the picker. OnDocumentLanguageChanged stores the normalized
    /// code in _settings, and LoadFromSettings converts it back with ToDisplayName.
    /// </summary>
    [ObservableProperty]
    private string _documentLanguage = "Français";

    /// <summary>Langue du document affichée dans l'aperçu.</summary>
    [ObservableProperty]
    private string _previewLanguage = "Français";

    // Versions anglaises des notes de pied (utilisées quand le document est en anglais)
    [ObservableProperty] private string _legalMentionsEn         = string.Empty;
    [ObservableProperty] private string _ticketThankYouMessageEn = string.Empty;
    [ObservableProperty] private string _quoteMentionEn          = string.Empty;

    // Signature
    [ObservableProperty] private bool   _showSignature           = false;
    /// <summary>
    /// Null means no signature image; RemoveSignature clears it together with ShowSignature.
    /// </summary>
    [ObservableProperty] private string? _signatureImagePath     = null;

    // Duplicata et filigranes
    [ObservableProperty] private bool   _showDuplicateMention    = true;
    /// <summary>Génère automatiquement une copie « DUPLICATA » à l'impression d'une facture.</summary>
    [ObservableProperty] private bool   _printDualCopiesOnInvoice = false;
    [ObservableProperty] private string _duplicateText           = "DUPLICATA";
    [ObservableProperty] private bool   _showWatermarkDraft      = true;
    [ObservableProperty] private bool   _showWatermarkProforma   = true;
    [ObservableProperty] private bool   _showWatermarkCancelled  = true;
    [ObservableProperty] private bool   _showWatermarkPaid       = false;

    // Archivage et Sauvegarde
    [ObservableProperty] private bool   _autoArchivePdf          = true;
    [ObservableProperty] private string _archiveDirectory        = string.Empty;
    [ObservableProperty] private bool   _includeArchiveInBackup  = true;

    // ═══════════════════════════════════════════════════════════════
    // IMPRESSION ET THERMIQUES
    // ═══════════════════════════════════════════════════════════════

    [ObservableProperty]
    private ObservableCollection<string> _installedPrinters = new();
    [ObservableProperty]
    private string _selectedA4Printer = string.Empty;
    [ObservableProperty]
    private string _selectedTicketPrinter = string.Empty;

    public string[] AvailableTicketWidths { get; } = new[] { "80mm", "58mm" };
    [ObservableProperty]
    private string _ticketPaperWidth = "80mm";
    [ObservableProperty]
    private bool   _autoCutPaper     = true;
    [ObservableProperty]
    private bool   _openCashDrawer   = true;
    [ObservableProperty]
    private int    _feedLinesCount   = 3;
    [ObservableProperty]
    private bool   _printTicketLogo  = true;
    [ObservableProperty]
    private bool   _printTicketQrCode = true;

    /// <summary>
    /// Shared by both test-print commands; PrintStatusIsError marks it as a failure message.
    /// </summary>
    [ObservableProperty]
    private string _printStatusMessage = string.Empty;
    [ObservableProperty]
    private bool   _printStatusIsError = false;

    // ═══════════════════════════════════════════════════════════════
    // APERÇU LIVE
    // ═══════════════════════════════════════════════════════════════

    [ObservableProperty]
    private string _previewSourceOption = "Données d'exemple";

    /// <summary>
    /// One bitmap per rendered page, replaced as a whole by RefreshPreviewAsync; the paging
    /// commands index into it with CurrentPageIndex.
    /// </summary>
    [ObservableProperty]
    private List<Bitmap> _previewPages = new();

    [ObservableProperty]
    private Bitmap? _currentPreviewImage;

    /// <summary>
    /// Kept across re-renders and clamped to the new page count, so the user stays on the same page
    /// when it still exists.
    /// </summary>
    [ObservableProperty]
    private int _currentPageIndex = 0;

    [ObservableProperty]
    private int _totalPagesCount = 1;

    /// <summary>
    /// The zoom commands keep it between 0.5 and 2.0; OnZoomLevelChanged notifies
    /// PreviewImageWidth.
    /// </summary>
    [ObservableProperty]
    private double _zoomLevel = 1.0;

    /// <summary>
    /// Math.Max keeps the label at "Page 1 / 1" when a render produced no pages and TotalPagesCount
    /// is 0.
    /// </summary>
    public string CurrentPageDisplay => $"Page {CurrentPageIndex + 1} / {Math.Max(1, TotalPagesCount)}";
    public bool CanPrevPage => CurrentPageIndex > 0;
    /// <summary>
    /// With 3 pages, index 2 gives false. With 0 pages the limit is -1, so index 0 also gives
    /// false.
    /// </summary>
    public bool CanNextPage => CurrentPageIndex < TotalPagesCount - 1;
    /// <summary>
    /// 420 pixels at zoom 1.0 and 210 at 0.5. The 200 floor only applies below about 0.476, which
    /// is under the 0.5 limit of ZoomOut.
    /// </summary>
    public double PreviewImageWidth => Math.Max(200, 420 * ZoomLevel);

    // ---------------------------------------------------------------
    // COMMANDES
    // ---------------------------------------------------------------

    [RelayCommand]
    private void SelectPresetColor(string hex)
    {
        // PrimaryColor is set first, so its handler (validation, contrast, dirty flag, preview)
        // runs. Then, when AutoSecondary is on, the secondary colour is derived from the same hex
        // through Tint.
        PrimaryColor = hex;
        if (AutoSecondary) SecondaryColor = LogoPaletteService.Tint(hex, 0.92);
    }

    /// <summary>Remplit la palette « couleurs du logo » à partir du logo de l'entreprise.</summary>
    public void RefreshLogoPalette()
    {
        // Cleared first so repeated calls don't stack entries. Extraction errors are logged and
        // treated as an empty palette, so a broken logo file does not stop the tab from loading.
        LogoPalette.Clear();
        List<string> palette;
        try { palette = AppConfig.HasLogo ? LogoPaletteService.ExtractPalette(AppConfig.LogoPath, 6) : new(); }
        catch (Exception ex) { LoggerService.LogWarning("DOCUMENTS", "Lecture des couleurs du logo impossible : " + ex.Message); palette = new(); }

        // Entries are numbered from 1 in palette order, for example "Couleur du logo n° 1
        // (#1A2B3C)".
        int i = 1;
        foreach (var hex in palette)
            LogoPalette.Add(new PresetColor($"Couleur du logo n° {i++} ({hex})", hex));

        HasLogoPalette = LogoPalette.Count > 0;
        // Three outcomes: with no logo the hint asks for one; a logo that yielded colours clears
        // the hint; a logo that yielded none says only neutral tones were found.
        LogoPaletteHint = AppConfig.HasLogo
            ? (HasLogoPalette ? string.Empty
                : "Le logo ne contient pas de couleur exploitable (noir, blanc ou gris) : choisissez une couleur ci-dessous.")
            : "Ajoutez le logo de l'entreprise (Paramètres > Entreprise) pour reprendre automatiquement ses couleurs.";
    }

    [RelayCommand]
    public void ApplyLogoColors()
    {
        // The palette is loaded on demand when empty, so the command works even before
        // RefreshLogoPalette has filled it. If Suggest returns null, both colours stay as they
        // were.
        if (LogoPalette.Count == 0) RefreshLogoPalette();
        var scheme = LogoPaletteService.Suggest(LogoPalette.Select(p => p.Hex).ToList());
        if (scheme is null) return;
        // Primary is set before secondary, and each assignment runs its own handler, so _settings,
        // the contrast summary and the preview follow both.
        PrimaryColor = scheme.Primary;
        SecondaryColor = scheme.Secondary;
    }

    [RelayCommand]
    private void GenerateSecondary()
        => SecondaryColor = LogoPaletteService.Tint(ColorContrastHelper.NormalizeHexOrDefault(PrimaryColor, "#0066FF"), 0.92);

    /// <summary>Calcule la synthèse de lisibilité : texte sur la couleur principale et titres sur papier blanc.</summary>
    private void RefreshContrastSummary()
    {
        // Invalid input leaves the previous summary, TextOnPrimary and ContrastOk untouched.
        if (!ColorContrastHelper.IsValidHex(PrimaryColor)) return;
        var hex = ColorContrastHelper.NormalizeHexOrDefault(PrimaryColor, "#0066FF");
        TextOnPrimary = LogoPaletteService.TextColorOn(hex);
        double underText = LogoPaletteService.Contrast(hex, TextOnPrimary);
        double printWhite = ColorContrastHelper.GetContrastWithWhite(hex);
        // The grade rests on the worse of two ratios: text on the primary colour, and the primary
        // colour on white paper. For example, 5.1 and 3.0 give 3.0, which is at least 2.5 but
        // below 4.5, so ContrastOk is true and the middle grade is shown.
        double worst = Math.Min(underText, printWhite);

        ContrastOk = worst >= 2.5;
        string txtName = TextOnPrimary == "#FFFFFF" ? "blanc" : "foncé";
        string grade = worst >= 4.5 ? "bonne lisibilité"
            : worst >= 2.5 ? "lisibilité correcte pour les titres et bandeaux en gras"
            : "lisibilité faible, choisissez une couleur plus foncée";
        // Ratios are formatted with one decimal, such as 3.0:1.
        ContrastSummary = $"Texte {txtName} sur la couleur principale : {underText:0.0}:1 · titres sur papier : {printWhite:0.0}:1 — {grade}";
    }

    [RelayCommand]
    private void ResetTemplateDefaults()
    {
        // The template's defaults are applied to _settings first, then the four affected values
        // are copied into the properties. Their handlers write the same values back, which leaves
        // _settings as reset.
        _settings.ResetTemplateDefaults(SelectedTemplate);
        PrimaryColor = _settings.PrimaryColor;
        SecondaryColor = _settings.SecondaryColor;
        SelectedTableStyle = _settings.TableStyle;
        EconomicPrinting = _settings.EconomicPrinting;
        _onMarkDirty();
        TriggerPreviewUpdate();
    }

    /// <summary>
    /// Constant true: unlike the column flags above, designation, quantity and total cannot be
    /// hidden.
    /// </summary>
    public bool ShowDesignation => true;
    public bool ShowQuantity => true;
    public bool ShowTotal => true;

    // ── Signature ──
    /// <summary>Callback injecté par le View-code-behind : ouvre un sélecteur de fichiers
    /// et renvoie le chemin sélectionné (null si annulé).</summary>
    public Func<Task<string?>>? PickSignatureCallback { get; set; }

    [RelayCommand]
    private async Task PickSignature()
    {
        // Without an injected callback the command does nothing, and a cancelled or empty
        // selection keeps the current signature.
        if (PickSignatureCallback is null) return;
        var path = await PickSignatureCallback();
        if (!string.IsNullOrEmpty(path))
        {
            // The path is set first, so its handler stores it before ShowSignature is switched on;
            // both then end up in _settings.
            SignatureImagePath = path;
            ShowSignature = true; // active l'affichage automatiquement
        }
    }

    [RelayCommand]
    private void RemoveSignature()
    {
        SignatureImagePath = null;
        ShowSignature = false;
    }

    // ── Archivage et sauvegarde ──
    /// <summary>Callback injecté par le View-code-behind : ouvre un sélecteur de dossier et
    /// renvoie le chemin choisi (null si annulé).</summary>
    public Func<Task<string?>>? PickArchiveFolderCallback { get; set; }

    [RelayCommand]
    private async Task PickArchiveFolder()
    {
        // Same contract as PickSignature: no callback or a cancelled pick changes nothing.
        if (PickArchiveFolderCallback is null) return;
        var dir = await PickArchiveFolderCallback();
        if (!string.IsNullOrEmpty(dir)) ArchiveDirectory = dir;
    }

    // ═══════════════════════════════════════════════════════════════
    // COMMANDES IMPRESSION
    // ═══════════════════════════════════════════════════════════════

    [RelayCommand]
    public void RefreshInstalledPrinters()
    {
        // The collection is rebuilt in place, so the same bound instance raises its change
        // notifications.
        var printers = PrintService.GetInstalledPrinters();
        InstalledPrinters.Clear();
        foreach (var p in printers) InstalledPrinters.Add(p);

        // Each printer falls back in order: the current choice if still installed, then the saved
        // default, then the system default printer for A4 or the A4 choice for tickets. For
        // example, if the saved ticket printer was uninstalled, the ticket selection becomes the
        // A4 printer. Every assignment saves the printer config through its handler.
        if (string.IsNullOrEmpty(SelectedA4Printer) || !InstalledPrinters.Contains(SelectedA4Printer))
        {
            SelectedA4Printer = _printerConfig.DefaultA4Printer;
            if (string.IsNullOrEmpty(SelectedA4Printer) || !InstalledPrinters.Contains(SelectedA4Printer))
                SelectedA4Printer = PrintService.GetDefaultPrinterName();
        }

        if (string.IsNullOrEmpty(SelectedTicketPrinter) || !InstalledPrinters.Contains(SelectedTicketPrinter))
        {
            SelectedTicketPrinter = _printerConfig.DefaultTicketPrinter;
            if (string.IsNullOrEmpty(SelectedTicketPrinter) || !InstalledPrinters.Contains(SelectedTicketPrinter))
                SelectedTicketPrinter = SelectedA4Printer;
        }
    }

    [RelayCommand]
    private async Task PrintTestPageA4()
    {
        // The status is reset before the await, so an earlier error is cleared while the A4 test
        // page prints.
        PrintStatusMessage = "Impression de la page de test A4 en cours...";
        PrintStatusIsError = false;
        var res = await PrintService.PrintTestPageAsync(SelectedA4Printer, false);
        if (res.Success)
            PrintStatusMessage = $"Page de test A4 envoyée avec succès à « {SelectedA4Printer} ».";
        else
        {
            PrintStatusIsError = true;
            PrintStatusMessage = "Échec de l'impression : " + res.ErrorMessage;
        }
    }

    [RelayCommand]
    private async Task PrintTestPageTicket()
    {
        PrintStatusMessage = "Impression du ticket de test en cours...";
        PrintStatusIsError = false;
        // Same flow as the A4 test, with the ticket flag set to true.
        var res = await PrintService.PrintTestPageAsync(SelectedTicketPrinter, true);
        if (res.Success)
            PrintStatusMessage = $"Ticket de test envoyé avec succès à « {SelectedTicketPrinter} ».";
        else
        {
            PrintStatusIsError = true;
            PrintStatusMessage = "Échec de l'impression : " + res.ErrorMessage;
        }
    }

    // ═══════════════════════════════════════════════════════════════
    // COMMANDES APERÇU
    // ═══════════════════════════════════════════════════════════════

    [RelayCommand]
    private void PrevPage()
    {
        // CanPrevPage, CanNextPage and the page label are computed, so NotifyPageProps must follow
        // the index change for the buttons and text to update.
        if (CurrentPageIndex > 0)
        {
            CurrentPageIndex--;
            CurrentPreviewImage = PreviewPages[CurrentPageIndex];
            NotifyPageProps();
        }
    }

    [RelayCommand]
    private void NextPage()
    {
        // The TotalPagesCount bound keeps the index inside PreviewPages, which RefreshPreviewAsync
        // fills with that many bitmaps.
        if (CurrentPageIndex < TotalPagesCount - 1)
        {
            CurrentPageIndex++;
            CurrentPreviewImage = PreviewPages[CurrentPageIndex];
            NotifyPageProps();
        }
    }

    [RelayCommand]
    private void ZoomIn()
    {
        // Steps of 0.15, rounded to two decimals so repeated steps don't build up floating-point
        // drift. From 1.0 the values are 1.15, 1.3 and so on to 1.9; the next step, 2.05, is
        // capped at 2.0.
        ZoomLevel = Math.Min(2.0, Math.Round(ZoomLevel + 0.15, 2));
    }

    [RelayCommand]
    private void ZoomOut()
    {
        // From 1.0 the values are 0.85, 0.7 and 0.55; the next step, 0.4, is raised to 0.5.
        ZoomLevel = Math.Max(0.5, Math.Round(ZoomLevel - 0.15, 2));
    }

    [RelayCommand]
    private void ZoomFit()
    {
        // Returns to the 420-pixel base width.
        ZoomLevel = 1.0;
    }

    [RelayCommand]
    private void OpenPreviewPdf()
    {
        try
        {
            var model = BuildCurrentPreviewModel();
            // The PDF goes to the temp folder under a name built from the type. '/' is replaced so
            // a type containing it cannot turn the name into a subfolder path, and each type
            // reuses the same path.
            string tempPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Apercu_" + SelectedDocType.Replace('/', '_') + ".pdf");
            DocumentPdfGenerator.GeneratePdf(model, tempPath);
            PrintService.OpenPdfInDefaultViewer(tempPath);
        }
        catch (Exception ex)
        {
            // Failures in building, generating or opening are only logged, with no status shown to
            // the user.
            LoggerService.LogException(ex, "DocumentSettingsViewModel.OpenPreviewPdf");
        }
    }

    [RelayCommand]
    private async Task PrintPreview()
    {
        // Builds the same model as the on-screen preview, so printing reflects unsaved edits.
        var model = BuildCurrentPreviewModel();
        await PrintService.PrintAsync(model, null, null, true);
    }

    // ═══════════════════════════════════════════════════════════════
    // MÉTHODES D'AIDE APERCU
    // ═══════════════════════════════════════════════════════════════

    private void TriggerPreviewUpdate()
    {
        // Debounce: each call cancels the previous pending wait, so typing in a text field renders
        // once, 300 ms after the last keystroke. A cancelled Task.Delay throws
        // TaskCanceledException, which is swallowed. The token check catches a cancel that lands
        // just after the delay ends.
        _debounceCts?.Cancel();
        _debounceCts = new CancellationTokenSource();
        var token = _debounceCts.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(300, token);
                if (token.IsCancellationRequested) return;
                // The background task only waits. The render itself runs on the UI thread because
                // it creates bitmaps and sets bound properties.
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () => await RefreshPreviewAsync());
            }
            catch (TaskCanceledException)
            {
            }
        });
    }

    public async Task RefreshPreviewAsync()
    {
        // Set before rendering, so EnsurePreviewLoaded does not retry a render that failed.
        _previewLoaded = true;
        try
        {
            var model = BuildCurrentPreviewModel();
            var rawPages = DocumentPdfGenerator.GenerateImageBytes(model);
            var list = new List<Bitmap>();
            foreach (var raw in rawPages)
            {
                using var mem = new System.IO.MemoryStream(raw);
                list.Add(new Bitmap(mem));
            }
            PreviewPages = list;
            TotalPagesCount = list.Count;
            // Keeps the current page when it still exists. On page 3 of 3, a render with 2 pages
            // moves to index 1; an empty render gives index 0 and no image.
            CurrentPageIndex = Math.Clamp(CurrentPageIndex, 0, Math.Max(0, list.Count - 1));
            CurrentPreviewImage = list.Count > 0 ? list[CurrentPageIndex] : null;
            NotifyPageProps();
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "DocumentSettingsViewModel.RefreshPreviewAsync");
        }
    }

    private DocumentModel BuildCurrentPreviewModel()
    {
        // 1. Inspecter les données RÉELLES de la base SQLite si l'utilisateur a coché l'option
        if (PreviewSourceOption == "Dernier document réel" || (PreviewSourceOption?.Contains("Latest", StringComparison.OrdinalIgnoreCase) ?? false) || (PreviewSourceOption?.Contains("Real", StringComparison.OrdinalIgnoreCase) ?? false))
        {
            // The real-data branch is taken for the exact French option, or for any option
            // containing "Latest" or "Real" in any case. A database error, or a table with no
            // record for the chosen type, falls through to sample data.
            try
            {
                // A fresh context per call, disposed when the try block ends, so no entities stay
                // tracked between previews.
                using var db = new AppDbContext();
                
                // Credit notes and purchase orders come from their own tables; every other
                // document type is built from the latest sale, using Id as the recency order.
                // Each is loaded with its lines (and their articles), its customer or supplier, and a
                // credit note with the sale it refunds.
                if (SelectedDocType == "Facture d'avoir")
                {
                    var cn = db.CreditNotes.Include(c => c.Customer).Include(c => c.Sale)
                        .Include(c => c.Lines).ThenInclude(l => l.Product).Include(c => c.Lines).ThenInclude(l => l.Variant)
                        .Include(c => c.Lines).ThenInclude(l => l.SaleLine)
                        .OrderByDescending(c => c.Id).FirstOrDefault();
                    // When no credit note exists the code falls to the sample document, not to the
                    // latest sale.
                    if (cn != null)
                        return DocumentModel.FromCreditNote(cn, language: PreviewLanguage);
                }
                else if (SelectedDocType == "Bon de commande fournisseur")
                {
                    var po = db.PurchaseOrders.Include(p => p.Lines).ThenInclude(l => l.Product).Include(p => p.Supplier)
                        .OrderByDescending(p => p.Id).FirstOrDefault();
                    if (po != null)
                        return DocumentModel.FromPurchaseOrder(po, language: PreviewLanguage);
                }
                else
                {
                    var sale = db.Sales.Include(s => s.Lines).ThenInclude(l => l.Product).Include(s => s.Customer)
                        .OrderByDescending(s => s.Id).FirstOrDefault();
                    // Every other type reuses the latest sale, with SelectedDocType passed along.
                    if (sale != null)
                        return DocumentModel.FromSale(sale, SelectedDocType, language: PreviewLanguage);
                }
            }
            catch { /* Fallback sur échantillons par défaut en cas d'erreur */ }
        }

        // 2. Généré à partir des exemples beaux et complets
        var docFormat = _settings.GetFormatForType(SelectedDocType);
        // Sample data uses the type's stored template and format. Settings is then pointed at
        // _settings so colours and options reflect unsaved edits, and the display language is
        // converted to a code.
        var templateStr = _settings.GetTemplateForType(SelectedDocType);
        var previewModel = DocumentSampleData.CreateSampleDocument(SelectedDocType, templateStr, docFormat, false, true);
        // Utiliser les réglages à jour (couleur/logo) ainsi que la langue de l'aperçu
        previewModel.Settings = _settings;
        previewModel.Language = LocalizationService.NormalizeLanguageCode(PreviewLanguage);
        return previewModel;
    }

    private void NotifyPageProps()
    {
        // Needed because these three are computed from CurrentPageIndex and TotalPagesCount and
        // have no change notification of their own.
        OnPropertyChanged(nameof(CurrentPageDisplay));
        OnPropertyChanged(nameof(CanPrevPage));
        OnPropertyChanged(nameof(CanNextPage));
    }

    private void UpdateAvailableTemplatesAndFormats()
    {
        // Emptying the list makes the bound picker set SelectedFormat to null, so the format is kept
        // aside and the list is only rebuilt when the type changes between ticket and page.
        var format = SelectedFormat;
        // Only these two types use thermal widths; every other type gets page sizes.
        bool thermal = SelectedDocType == "Ticket de caisse" || SelectedDocType == "Bon de préparation";
        // The format list is cleared only when it holds the wrong kind. Switching from Facture to
        // Ticket de caisse clears A4/A5 and fills 80 mm/58 mm; "A4" is not a thermal format, so
        // the selection resets to "80 mm".
        if (AvailableFormats.Contains("80 mm") != thermal) AvailableFormats.Clear();
        if (thermal)
        {
            if (AvailableFormats.Count == 0) { AvailableFormats.Add("80 mm"); AvailableFormats.Add("58 mm"); }
            // Setting SelectedFormat runs OnSelectedFormatChanged, which calls this method again.
            // On that pass the list kind already matches and the same format is assigned, which
            // raises no further change, so the recursion stops.
            SelectedFormat = DocumentFormats.ThermalFormats.Contains(format) ? format : "80 mm";

            AvailableTemplates.Clear();
            foreach (var t in DocumentTemplateIds.TicketTemplates) AvailableTemplates.Add(t);
        }
        else
        {
            if (AvailableFormats.Count == 0) { AvailableFormats.Add("A4"); AvailableFormats.Add("A5"); }
            SelectedFormat = DocumentFormats.PageFormats.Contains(format) ? format : "A4";

            AvailableTemplates.Clear();
            foreach (var t in DocumentTemplateIds.A4Templates) AvailableTemplates.Add(t);
        }
        // Puts the stored template back after the list rebuild; OnSelectedTemplateChanged ignores
        // any null pushed while the list was empty.
        SelectedTemplate = _settings.GetTemplateForType(SelectedDocType);
    }

    private void CheckColorContrast()
    {
        // Also clears the earlier invalid-hex warning once the colour is valid and acceptable for
        // print.
        if (ColorContrastHelper.IsTooLightForPrint(PrimaryColor, out var msg))
        {
            ColorWarningMessage = msg;
            HasColorWarning = true;
        }
        else
        {
            ColorWarningMessage = string.Empty;
            HasColorWarning = false;
        }
    }

    private void LoadFromSettings()
    {
        // Template and format are read for the current type, which is "Facture" at construction.
        // UpdateAvailableTemplatesAndFormats at the end then fits them to the pickers.
        SelectedTemplate   = _settings.GetTemplateForType(SelectedDocType);
        SelectedFormat     = _settings.GetFormatForType(SelectedDocType);
        PrimaryColor       = _settings.PrimaryColor;
        SecondaryColor     = _settings.SecondaryColor;
        // Assigned through the backing field, which skips the generated change handler;
        // OnPropertyChanged then updates the bound checkbox.
        _followLogoColors  = _settings.FollowLogoColors;
        OnPropertyChanged(nameof(FollowLogoColors));
        // The logo palette is rebuilt on every load, so a logo changed elsewhere is picked up by
        // ReloadSettings.
        RefreshLogoPalette();
        // Called directly because PrimaryColor's handler runs only on a change. If the loaded
        // colour equals the initial #0066FF, the summary would otherwise stay empty.
        RefreshContrastSummary();
        SelectedFont       = _settings.FontFamilyName;
        SelectedFontSize   = _settings.FontSizeOption;
        SelectedLogoPosition = _settings.LogoPosition;
        SelectedLogoSize     = _settings.LogoSize;
        SelectedMargins      = _settings.Margins;
        SelectedTableStyle   = _settings.TableStyle;
        EconomicPrinting     = _settings.EconomicPrinting;
        ApplyThemeToReports  = _settings.ApplyThemeToReports;

        // Affichage des colonnes du tableau
        ShowReference  = _settings.ShowReference;
        ShowUnit       = _settings.ShowUnit;
        ShowUnitPrice  = _settings.ShowUnitPrice;
        ShowDiscount   = _settings.ShowDiscount;
        ShowVatRate    = _settings.ShowVatRate;

        // Options de mise en page
        ShowSellerName        = _settings.ShowSellerName;
        ShowCustomerNcc       = _settings.ShowCustomerNcc;
        ShowPaymentConditions = _settings.ShowPaymentConditions;
        ShowAmountInWords     = _settings.ShowAmountInWords;

        // Pieds et Mentions
        BankDetailsText          = _settings.BankDetailsText;
        MobilePaymentText        = _settings.MobilePaymentText;
        ShowPaymentDetailsOnInvoices = _settings.ShowPaymentDetailsOnInvoices;
        ShowPaymentDetailsOnQuotes  = _settings.ShowPaymentDetailsOnQuotes;
        LegalMentions            = _settings.LegalMentions;
        TicketThankYouMessage    = _settings.TicketThankYouMessage;
        QuoteMention             = _settings.QuoteMention;

        // Langue du document + versions anglaises des notes de pied
        DocumentLanguage    = LocalizationService.ToDisplayName(_settings.DocumentLanguage);
        LegalMentionsEn         = _settings.LegalMentionsEn;
        TicketThankYouMessageEn = _settings.TicketThankYouMessageEn;
        QuoteMentionEn          = _settings.QuoteMentionEn;

        // Signature
        ShowSignature       = _settings.ShowSignature;
        SignatureImagePath  = _settings.SignatureImagePath;
        SelectedSignaturePosition = _settings.SignaturePosition;
        SelectedSignatureSize     = _settings.SignatureSize;

        // Duplicata et filigranes
        ShowDuplicateMention = _settings.ShowDuplicateMention;
        PrintDualCopiesOnInvoice = _settings.PrintDualCopiesOnInvoice;
        DuplicateText        = _settings.DuplicateText;
        ShowWatermarkDraft   = _settings.ShowWatermarkDraft;
        ShowWatermarkProforma = _settings.ShowWatermarkProforma;
        ShowWatermarkCancelled = _settings.ShowWatermarkCancelled;
        ShowWatermarkPaid     = _settings.ShowWatermarkPaid;

        // Archivage et Sauvegarde
        AutoArchivePdf         = _settings.AutoArchivePdf;
        ArchiveDirectory       = _settings.ArchiveDirectory;
        IncludeArchiveInBackup = _settings.IncludeArchiveInBackup;

        // Runs last, so the pickers fit the final type and format, and the print warning is
        // checked against the loaded colour even when the colour handler did not run.
        UpdateAvailableTemplatesAndFormats();
        CheckColorContrast();
    }

    private void LoadPrinterConfig()
    {
        // Each assignment that changes a value runs its handler, which saves the printer config
        // immediately.
        SelectedA4Printer = _printerConfig.DefaultA4Printer;
        SelectedTicketPrinter = _printerConfig.DefaultTicketPrinter;
        TicketPaperWidth = _printerConfig.TicketPaperWidth;
        AutoCutPaper = _printerConfig.AutoCutPaper;
        OpenCashDrawer = _printerConfig.OpenCashDrawer;
        FeedLinesCount = _printerConfig.FeedLinesCount;
        PrintTicketLogo = _printerConfig.PrintTicketLogo;
        PrintTicketQrCode = _printerConfig.PrintTicketQrCode;
    }

    // ---------------------------------------------------------------
    // SAUVEGARDE & CHARGEMENT
    // ---------------------------------------------------------------

    /// <summary>Persiste la configuration des imprimantes (appelé par l'enregistrement global).</summary>
    public void SavePrinterConfig()
    {
        // Copies every field back before saving, so the file matches what is on screen at the
        // global save.
        _printerConfig.DefaultA4Printer = SelectedA4Printer;
        _printerConfig.DefaultTicketPrinter = SelectedTicketPrinter;
        _printerConfig.TicketPaperWidth = TicketPaperWidth;
        _printerConfig.AutoCutPaper = AutoCutPaper;
        _printerConfig.OpenCashDrawer = OpenCashDrawer;
        _printerConfig.FeedLinesCount = FeedLinesCount;
        _printerConfig.PrintTicketLogo = PrintTicketLogo;
        _printerConfig.PrintTicketQrCode = PrintTicketQrCode;
        PrinterConfigManager.Save(_printerConfig);
    }

    #region Partial Methods DocType & Template

    partial void OnSelectedDocTypeChanged(string value)
    {
        // The generated setter has already stored the new type, so the format handler that runs
        // here files the restored format under the new type. The next call then fits it to that
        // type's format list.
        SelectedFormat = _settings.GetFormatForType(value);
        UpdateAvailableTemplatesAndFormats();
        TriggerPreviewUpdate();
    }

    partial void OnSelectedTemplateChanged(string value)
    {
        if (!string.IsNullOrEmpty(value))
        {
            // Stored per document type. Null or empty values, such as one a picker may push while
            // its list is cleared, are ignored so the stored template survives a rebuild.
            _settings.SetTemplateForType(SelectedDocType, value);
            _onMarkDirty();
            TriggerPreviewUpdate();
        }
    }

    partial void OnSelectedFormatChanged(string value)
    {
        if (!string.IsNullOrEmpty(value))
        {
            // Stored per type, then the pickers are rebuilt around the new format.
            _settings.SetFormatForType(SelectedDocType, value);
            _onMarkDirty();
            UpdateAvailableTemplatesAndFormats();
            TriggerPreviewUpdate();
        }
    }

    partial void OnPrimaryColorChanged(string value)
    {
        // Invalid text shows a warning and returns before _settings, the summary or the preview
        // change, so the last valid colour stays in _settings.
        if (!ColorContrastHelper.IsValidHex(value))
        {
            ColorWarningMessage = "Couleur invalide : utilisez un code hexadécimal au format #RRGGBB (ex. #0066FF).";
            HasColorWarning = true;
            return;
        }
        // Stored normalized, with #0066FF as the default passed to NormalizeHexOrDefault.
        _settings.PrimaryColor = ColorContrastHelper.NormalizeHexOrDefault(value, "#0066FF");
        CheckColorContrast();
        RefreshContrastSummary();
        _onMarkDirty();
        TriggerPreviewUpdate();
    }

    partial void OnSecondaryColorChanged(string value)
    {
        // Invalid secondary input is ignored without any warning.
        if (!ColorContrastHelper.IsValidHex(value)) return;
        _settings.SecondaryColor = ColorContrastHelper.NormalizeHexOrDefault(value, "#F1F5F9");
        RefreshContrastSummary();
        _onMarkDirty();
        TriggerPreviewUpdate();
    }

    partial void OnFollowLogoColorsChanged(bool value)
    {
        // When the value already matches _settings, nothing is applied or marked dirty. Switching
        // on applies the logo scheme, whose colour handlers refresh the preview; switching off
        // keeps the current colours.
        if (_settings.FollowLogoColors == value) return;
        _settings.FollowLogoColors = value;
        if (value) ApplyLogoColors();
        _onMarkDirty();
    }

    partial void OnSelectedFontChanged(string value)
    {
        // Like most handlers below, writes through to _settings, marks the tab dirty and schedules
        // a debounced preview.
        _settings.FontFamilyName = value;
        _onMarkDirty();
        TriggerPreviewUpdate();
    }

    partial void OnSelectedFontSizeChanged(string value)
    {
        _settings.FontSizeOption = value;
        _onMarkDirty();
        TriggerPreviewUpdate();
    }

    partial void OnSelectedLogoPositionChanged(string value)
    {
        _settings.LogoPosition = value;
        _onMarkDirty();
        TriggerPreviewUpdate();
    }

    partial void OnSelectedLogoSizeChanged(string value)
    {
        _settings.LogoSize = value;
        _onMarkDirty();
        TriggerPreviewUpdate();
    }

    partial void OnSelectedMarginsChanged(string value)
    {
        _settings.Margins = value;
        _onMarkDirty();
        TriggerPreviewUpdate();
    }

    partial void OnSelectedTableStyleChanged(string value)
    {
        _settings.TableStyle = value;
        _onMarkDirty();
        TriggerPreviewUpdate();
    }

    partial void OnEconomicPrintingChanged(bool value)
    {
        _settings.EconomicPrinting = value;
        _onMarkDirty();
        TriggerPreviewUpdate();
    }

    partial void OnApplyThemeToReportsChanged(bool value)
    {
        // Marked dirty without a preview refresh.
        _settings.ApplyThemeToReports = value;
        _onMarkDirty();
    }

    partial void OnShowReferenceChanged(bool value)
    {
        _settings.ShowReference = value;
        _onMarkDirty();
        TriggerPreviewUpdate();
    }

    partial void OnShowUnitChanged(bool value)
    {
        _settings.ShowUnit = value;
        _onMarkDirty();
        TriggerPreviewUpdate();
    }

    partial void OnShowUnitPriceChanged(bool value)
    {
        _settings.ShowUnitPrice = value;
        _onMarkDirty();
        TriggerPreviewUpdate();
    }

    partial void OnShowDiscountChanged(bool value)
    {
        _settings.ShowDiscount = value;
        _onMarkDirty();
        TriggerPreviewUpdate();
    }

    partial void OnShowVatRateChanged(bool value)
    {
        _settings.ShowVatRate = value;
        _onMarkDirty();
        TriggerPreviewUpdate();
    }

    partial void OnShowSellerNameChanged(bool value)
    {
        _settings.ShowSellerName = value;
        _onMarkDirty();
        TriggerPreviewUpdate();
    }

    partial void OnShowCustomerNccChanged(bool value)
    {
        _settings.ShowCustomerNcc = value;
        _onMarkDirty();
        TriggerPreviewUpdate();
    }

    partial void OnShowPaymentConditionsChanged(bool value)
    {
        _settings.ShowPaymentConditions = value;
        _onMarkDirty();
        TriggerPreviewUpdate();
    }

    partial void OnShowAmountInWordsChanged(bool value)
    {
        _settings.ShowAmountInWords = value;
        _onMarkDirty();
        TriggerPreviewUpdate();
    }

    partial void OnBankDetailsTextChanged(string value)
    {
        _settings.BankDetailsText = value;
        _onMarkDirty();
        TriggerPreviewUpdate();
    }

    partial void OnMobilePaymentTextChanged(string value)
    {
        _settings.MobilePaymentText = value;
        _onMarkDirty();
        TriggerPreviewUpdate();
    }

    partial void OnShowPaymentDetailsOnInvoicesChanged(bool value)
    {
        _settings.ShowPaymentDetailsOnInvoices = value;
        _onMarkDirty();
        TriggerPreviewUpdate();
    }

    partial void OnShowPaymentDetailsOnQuotesChanged(bool value)
    {
        _settings.ShowPaymentDetailsOnQuotes = value;
        _onMarkDirty();
        TriggerPreviewUpdate();
    }

    partial void OnLegalMentionsChanged(string value)
    {
        _settings.LegalMentions = value;
        _onMarkDirty();
        TriggerPreviewUpdate();
    }

    partial void OnTicketThankYouMessageChanged(string value)
    {
        _settings.TicketThankYouMessage = value;
        _onMarkDirty();
        TriggerPreviewUpdate();
    }

    partial void OnQuoteMentionChanged(string value)
    {
        _settings.QuoteMention = value;
        _onMarkDirty();
        TriggerPreviewUpdate();
    }

    partial void OnDocumentLanguageChanged(string value)
    {
        // _settings gets the normalized code. PreviewLanguage takes the display name, and its own
        // handler refreshes the preview.
        _settings.DocumentLanguage = LocalizationService.NormalizeLanguageCode(value);
        PreviewLanguage = value; // l'aperçu suit la langue choisie pour le document
        _onMarkDirty();
    }

    partial void OnPreviewLanguageChanged(string value)
    {
        TriggerPreviewUpdate();
    }

    // ── Versions anglaises des notes de pied ──
    partial void OnLegalMentionsEnChanged(string value)
    {
        // English footer texts are stored separately from the French ones and also refresh the
        // preview.
        _settings.LegalMentionsEn = value;
        _onMarkDirty();
        TriggerPreviewUpdate();
    }

    partial void OnTicketThankYouMessageEnChanged(string value)
    {
        _settings.TicketThankYouMessageEn = value;
        _onMarkDirty();
        TriggerPreviewUpdate();
    }

    partial void OnQuoteMentionEnChanged(string value)
    {
        _settings.QuoteMentionEn = value;
        _onMarkDirty();
        TriggerPreviewUpdate();
    }

    partial void OnShowSignatureChanged(bool value)
    {
        _settings.ShowSignature = value;
        _onMarkDirty();
        TriggerPreviewUpdate();
    }

    partial void OnSignatureImagePathChanged(string? value)
    {
        _settings.SignatureImagePath = value;
        _onMarkDirty();
        TriggerPreviewUpdate();
    }

    partial void OnSelectedSignaturePositionChanged(string value)
    {
        _settings.SignaturePosition = value;
        _onMarkDirty();
        TriggerPreviewUpdate();
    }

    partial void OnSelectedSignatureSizeChanged(string value)
    {
        _settings.SignatureSize = value;
        _onMarkDirty();
        TriggerPreviewUpdate();
    }

    partial void OnShowDuplicateMentionChanged(bool value)
    {
        _settings.ShowDuplicateMention = value;
        _onMarkDirty();
        TriggerPreviewUpdate();
    }

    partial void OnPrintDualCopiesOnInvoiceChanged(bool value)
    {
        _settings.PrintDualCopiesOnInvoice = value;
        _onMarkDirty();
        TriggerPreviewUpdate();
    }

    partial void OnDuplicateTextChanged(string value)
    {
        _settings.DuplicateText = value;
        _onMarkDirty();
        TriggerPreviewUpdate();
    }

    partial void OnShowWatermarkDraftChanged(bool value)
    {
        _settings.ShowWatermarkDraft = value;
        _onMarkDirty();
        TriggerPreviewUpdate();
    }

    partial void OnShowWatermarkProformaChanged(bool value)
    {
        _settings.ShowWatermarkProforma = value;
        _onMarkDirty();
        TriggerPreviewUpdate();
    }

    partial void OnShowWatermarkCancelledChanged(bool value)
    {
        _settings.ShowWatermarkCancelled = value;
        _onMarkDirty();
        TriggerPreviewUpdate();
    }

    partial void OnShowWatermarkPaidChanged(bool value)
    {
        _settings.ShowWatermarkPaid = value;
        _onMarkDirty();
        TriggerPreviewUpdate();
    }

    partial void OnAutoArchivePdfChanged(bool value)
    {
        // The three archive options only mark the tab dirty, without a preview refresh.
        _settings.AutoArchivePdf = value;
        _onMarkDirty();
    }

    partial void OnArchiveDirectoryChanged(string value)
    {
        _settings.ArchiveDirectory = value;
        _onMarkDirty();
    }

    partial void OnIncludeArchiveInBackupChanged(bool value)
    {
        _settings.IncludeArchiveInBackup = value;
        _onMarkDirty();
    }

    #endregion

    #region Partial Methods Impression & Thermiques

    partial void OnSelectedA4PrinterChanged(string value)
    {
        // Printer options bypass _onMarkDirty and the global save: each change is written to the
        // printer config at once.
        _printerConfig.DefaultA4Printer = value;
        PrinterConfigManager.Save(_printerConfig);
    }

    partial void OnSelectedTicketPrinterChanged(string value)
    {
        _printerConfig.DefaultTicketPrinter = value;
        PrinterConfigManager.Save(_printerConfig);
    }

    partial void OnTicketPaperWidthChanged(string value)
    {
        _printerConfig.TicketPaperWidth = value;
        PrinterConfigManager.Save(_printerConfig);
    }

    partial void OnAutoCutPaperChanged(bool value)
    {
        _printerConfig.AutoCutPaper = value;
        PrinterConfigManager.Save(_printerConfig);
    }

    partial void OnOpenCashDrawerChanged(bool value)
    {
        _printerConfig.OpenCashDrawer = value;
        PrinterConfigManager.Save(_printerConfig);
    }

    partial void OnFeedLinesCountChanged(int value)
    {
        _printerConfig.FeedLinesCount = value;
        PrinterConfigManager.Save(_printerConfig);
    }

    partial void OnPrintTicketLogoChanged(bool value)
    {
        _printerConfig.PrintTicketLogo = value;
        PrinterConfigManager.Save(_printerConfig);
    }

    partial void OnPrintTicketQrCodeChanged(bool value)
    {
        _printerConfig.PrintTicketQrCode = value;
        PrinterConfigManager.Save(_printerConfig);
    }


    #endregion

    #region Partial Methods Aperçu

    partial void OnPreviewSourceOptionChanged(string value)
    {
        // Switching between sample data and the latest real document re-renders through the same
        // debounce.
        TriggerPreviewUpdate();
    }

    partial void OnZoomLevelChanged(double value)
    {
        // PreviewImageWidth depends on ZoomLevel but has no notification of its own.
        OnPropertyChanged(nameof(PreviewImageWidth));
    }

    #endregion

    // ---------------------------------------------------------------
    // SAUVEGARDE & CHARGEMENT
    // ---------------------------------------------------------------

    /// <summary>Enregistre les paramètres dans le fichier de la base active (appelé par le "Enregistrer" global).</summary>
    public bool SaveSettings()
    {
        // The printer config is saved first. The return value reflects only the document settings
        // save.
        SavePrinterConfig();

        return DocumentSettingsManager.Save(_settings);
    }

    /// <summary>Recharge les paramètres depuis le fichier de la base active (après changement/restauration de base).</summary>
    public void ReloadSettings()
    {
        // Both objects are replaced before reloading, so the handlers triggered by
        // LoadFromSettings write into the new objects.
        _settings = DocumentSettingsManager.Load();
        _printerConfig = PrinterConfigManager.Load();
        LoadFromSettings();
        LoadPrinterConfig();

        // When no preview has been rendered yet, EnsurePreviewLoaded renders it with the reloaded
        // settings the first time the tab is shown.
        if (_previewLoaded) // l'aperçu a déjà été généré : on le met à jour avec les nouveaux réglages
            TriggerPreviewUpdate();
    }
}
