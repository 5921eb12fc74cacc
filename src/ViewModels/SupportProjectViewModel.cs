/*
 * View model for the support-the-project page, which shows payment details, a payment QR code and
 * commands to copy, export or open them. LoadAsync checks that the current user is an
 * administrator, reads one SupportState through StateLoader inside a short-lived context, and
 * derives every bound property from it, including a QR bitmap decoded from PNG bytes. Each command
 * checks admin rights again through EnsureAdminAsync and works from the last loaded State. The
 * commands hand off to ProjectSupportService and to UI callbacks that the window injects. The
 * _loading flag stops the ShowInvitations change hook from writing to the database while values
 * are set by code.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.ProjectSupport;

namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>
/// Page « Soutenir le projet » : coordonnées de paiement (bancaires et mobiles), code QR du paiement en ligne et
/// ouverture de la page de paiement dans le navigateur. Les actions et le chargement sont réservés à l'administrateur.
/// </summary>
public partial class SupportProjectViewModel : ViewModelBase
{
    public const string PageTitle = "Soutenir le projet";
    public const string BrowserConfirmation =
        "Votre navigateur va s'ouvrir sur la page de paiement sécurisée de Paystack";
    public const string FraudWarning =
        "Vérifiez que le bénéficiaire est ZENLELIO TECH SARL. Ne communiquez jamais un mot de passe de ce logiciel.";
    public const string LegalMentions =
        "Les soutiens sont volontaires, non remboursables et ne donnent pas droit à des fonctions supplémentaires. Ils ne constituent pas un don déductible.";
    public const string ThanksMessage =
        "Merci pour votre soutien ! Il finance directement le développement du logiciel. Les invitations à soutenir le projet ne s'afficheront plus.";

    /// <summary>
    /// Every operation calls this factory for a new context and disposes it when done, so no
    /// context lives between calls.
    /// </summary>
    private readonly Func<AppDbContext> _contextFactory;
    private readonly Func<User?> _userProvider;
    /// <summary>
    /// Set while LoadAsync fills properties and while a refused ShowInvitations change is reverted,
    /// so OnShowInvitationsChanged skips persisting those assignments.
    /// </summary>
    private bool _loading;

    [ObservableProperty] private SupportState? _state;
    [ObservableProperty] private string _introMarkdown = string.Empty;
    [ObservableProperty] private bool _onlineAvailable;
    [ObservableProperty] private bool _bankAvailable;
    [ObservableProperty] private bool _showUnavailable;
    [ObservableProperty] private ObservableCollection<SupportLine> _bankLines = new();
    [ObservableProperty] private string _suggestedReference = string.Empty;
    [ObservableProperty] private string _validationText = string.Empty;
    [ObservableProperty] private byte[]? _qrPng;
    /// <summary>
    /// Decoded from QrPng in LoadAsync; it can stay null while QrPng holds bytes if decoding fails.
    /// </summary>
    [ObservableProperty] private Bitmap? _qrImage;
    [ObservableProperty] private bool _hasSupported;
    [ObservableProperty] private bool _canRequestReceipt;
    [ObservableProperty] private bool _showInvitations = true;
    [ObservableProperty] private string _copyStatus = string.Empty;
    [ObservableProperty] private bool _isBusy;

    /// <summary>Ouvre l'adresse de paiement dans le navigateur (injectable pour les tests).</summary>
    public Func<string, bool> BrowserLauncher { get; set; } = ProjectSupportService.OpenPaymentPage;
    /// <summary>Ouvre une adresse « mailto: » dans la messagerie (injectable pour les tests).</summary>
    public Func<string, bool> MailLauncher { get; set; } = ProjectSupportService.OpenMail;
    /// <summary>Charge l'état complet de la page (injectable pour les tests).</summary>
    public Func<AppDbContext, User?, SupportState> StateLoader { get; set; } = ProjectSupportService.LoadForPage;
    /// <summary>Nom de l'entreprise (pour les messages générés) — injectable pour les tests.</summary>
    public Func<string> CompanyNameProvider { get; set; } = () => AppConfig.CompanyName;
    /// <summary>Horloge (injectable pour les tests).</summary>
    public Func<DateTime> Clock { get; set; } = () => DateTime.Now;

    /// <summary>
    /// With no injected user provider, the current session user is used and the page reloads
    /// whenever the session user changes; an injected provider gets no such subscription.
    /// </summary>
    public SupportProjectViewModel(Func<AppDbContext>? contextFactory = null, Func<User?>? userProvider = null)
    {
        _contextFactory = contextFactory ?? (() => new AppDbContext());
        _userProvider = userProvider ?? (() => CurrentSession.CurrentUser);
        if (userProvider == null)
        {
            // The returned Task is discarded; LoadAsync does all its work synchronously before
            // returning.
            CurrentSession.UserChanged += _ => LoadAsync();
        }
    }

    /// <summary>Utilisateur actif courant, résolu à chaque accès.</summary>
    private User? User => _userProvider();
    /// <summary>Affiche un message à l'utilisateur (injecté par la fenêtre).</summary>
    public Func<string, Task>? ShowMessageAsync { get; set; }
    /// <summary>Demande une confirmation (injectée par la fenêtre).</summary>
    public Func<string, Task<bool>>? ConfirmAsync { get; set; }
    /// <summary>Copie un texte dans le presse-papiers (injecté par la fenêtre).</summary>
    public Func<string, Task>? CopyTextAsync { get; set; }
    /// <summary>Enregistre le PDF via la boîte de dialogue (nom suggéré, action qui crée le fichier).</summary>
    public Func<string, Action<string>, Task<bool>>? SavePdfAsync { get; set; }

    public bool IsAdmin => ProjectSupportService.CanManage(User);
    public string Title => PageTitle;
    public string FraudWarningText => FraudWarning;
    public string LegalMentionsText => LegalMentions;
    public string UnavailableMessage =>
        "Informations de soutien indisponibles, vérifiez que votre logiciel est à jour";
    public string QrHint => "Scannez avec votre téléphone";
    public string OnlineButtonText => "Soutenir avec Paystack (carte, Mobile Money)";

    /// <summary>
    /// Without an injected message callback this returns a completed task, so the commands still
    /// run with no window attached.
    /// </summary>
    private Task NotifyAsync(string message) => ShowMessageAsync?.Invoke(message) ?? Task.CompletedTask;

    /// <summary>
    /// Resets only the payment data; HasSupported, ShowInvitations, IntroMarkdown,
    /// SuggestedReference and CopyStatus keep their previous values.
    /// </summary>
    private void Clear()
    {
        State = null;
        OnlineAvailable = BankAvailable = false;
        ShowUnavailable = false;
        BankLines = new ObservableCollection<SupportLine>();
        QrPng = null;
        QrImage = null;
        ValidationText = string.Empty;
        CanRequestReceipt = false;
    }

    /// <summary>Charge les données de la page.</summary>
    public Task LoadAsync()
    {
        // IsAdmin is computed and raises no change by itself, so the view is told to re-read it on
        // every load.
        OnPropertyChanged(nameof(IsAdmin));
        // A non-administrator gets an emptied page, and the database is never opened.
        if (!IsAdmin)
        {
            Clear();
            return Task.CompletedTask;
        }

        try
        {
            _loading = true;
            SupportState state;
            // The state, the supported flag and the invitations flag are read through the same
            // context, which is disposed before any derived property is set.
            using (var context = _contextFactory())
            {
                state = StateLoader(context, User);
                HasSupported = ProjectSupportService.HasSupported(context);
                ShowInvitations = ProjectSupportService.ShowInvitations(context);
            }

            State = state;
            // Every exact, case-sensitive occurrence of the built-in product name in the intro
            // text is replaced by the product name from the state.
            IntroMarkdown = ProjectSupportService.ReadIntroMarkdown()
                .Replace("Mon Gestionnaire Pro", state.ProductName, StringComparison.Ordinal);
            OnlineAvailable = state.OnlineAvailable;
            BankAvailable = state.BankAvailable;
            // True when either channel is missing, for example online available but bank details
            // absent.
            ShowUnavailable = !state.OnlineAvailable || !state.BankAvailable;
            BankLines = new ObservableCollection<SupportLine>(
                state.BankAvailable
                    ? ProjectSupportService.BankLines(state.Info)
                    : System.Array.Empty<SupportLine>());
            SuggestedReference = ProjectSupportService.SuggestedReference(state.ProductName, CompanyNameProvider());
            ValidationText = state.ValidationText;
            CanRequestReceipt = state.HasContactEmail;
            // A QR code is generated only when online payment is available, and then from the
            // payment URL.
            QrPng = state.OnlineAvailable ? SupportQrCode.Png(state.Info.PaymentUrl, 8) : null;
            QrImage = null;
            if (QrPng != null)
            {
                // A failed decode is only logged, so the page still loads with QrImage null.
                try
                {
                    using var stream = new MemoryStream(QrPng);
                    QrImage = new Bitmap(stream);
                }
                catch (Exception ex)
                {
                    LoggerService.LogException(ex, "SupportProjectViewModel - image du code QR");
                }
            }
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "SupportProjectViewModel.LoadAsync");
            Clear();
            ShowUnavailable = true;
        }
        finally
        {
            // Runs even after an exception, so the change hook is never left muted.
            _loading = false;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Commands call this check again because the session user can change after the page was
    /// loaded.
    /// </summary>
    private async Task<bool> EnsureAdminAsync()
    {
        if (IsAdmin)
        {
            return true;
        }

        await NotifyAsync(UserError.WithCode(
            "Accès refusé : seul un administrateur peut ouvrir la page « Soutenir le projet » et modifier ses réglages.",
            null));
        return false;
    }

    /// <summary>
    /// Hook generated for the ShowInvitations setter, which saves the user's choice through the
    /// service.
    /// </summary>
    partial void OnShowInvitationsChanged(bool value)
    {
        if (_loading)
        {
            return;
        }

        try
        {
            using var context = _contextFactory();
            ProjectSupportService.SetShowInvitations(value, User, context);
        }
        catch (UnauthorizedAccessException)
        {
            // Setting the property back to its old value re-enters this hook; _loading makes that
            // second call return before saving.
            _loading = true;
            ShowInvitations = !value;
            _loading = false;
        }
        catch (Exception ex)
        {
            // Other errors are only logged, and the toggle keeps the new value even though it may
            // not have been saved.
            LoggerService.LogException(ex, "SupportProjectViewModel.ShowInvitations");
        }
    }

    [RelayCommand]
    private async Task SupportOnline()
    {
        if (!await EnsureAdminAsync())
        {
            return;
        }

        // A local copy keeps the same state across the awaits even if a user change reloads the
        // page meanwhile.
        var state = State;
        if (state == null || !state.OnlineAvailable)
        {
            await NotifyAsync("Informations de soutien indisponibles, vérifiez que votre logiciel est à jour.");
            return;
        }

        // With no confirmation callback injected, the browser opens without asking.
        if (ConfirmAsync != null
            && !await ConfirmAsync("Votre navigateur va s'ouvrir sur la page de paiement sécurisée de Paystack :\n"
                + $"{state.Info.PaymentUrl}\n\n"
                + "Vérifiez que le bénéficiaire est ZENLELIO TECH SARL. Ne communiquez jamais un mot de passe de ce logiciel.\n\nContinuer ?"))
        {
            return;
        }

        // If the launcher returns false, the URL is shown so the user can copy it or scan the QR
        // code.
        if (!BrowserLauncher(state.Info.PaymentUrl))
        {
            await NotifyAsync($"Le navigateur n'a pas pu être ouvert. Copiez ce lien dans votre navigateur, ou scannez le code QR avec votre téléphone :\n{state.Info.PaymentUrl}");
        }
    }

    private async Task CopyAsync(string text, string what)
    {
        try
        {
            if (CopyTextAsync != null)
            {
                await CopyTextAsync(text);
            }

            // For example, what = "Motif copié" gives "Motif copié dans le presse-papiers.".
            CopyStatus = $"{what} dans le presse-papiers.";
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "SupportProjectViewModel.Copy");
            CopyStatus = "La copie dans le presse-papiers a échoué.";
        }
    }

    [RelayCommand]
    private async Task CopyLine(SupportLine line)
    {
        // A null command parameter is ignored before the admin check, so no message is shown.
        if (line == null)
        {
            return;
        }

        if (!await EnsureAdminAsync())
        {
            return;
        }

        await CopyAsync(line.Value, $"{line.Label} copié");
    }

    [RelayCommand]
    private async Task CopyReference()
    {
        if (!await EnsureAdminAsync())
        {
            return;
        }

        await CopyAsync(SuggestedReference, "Motif copié");
    }

    [RelayCommand]
    private async Task CopyAll()
    {
        if (!await EnsureAdminAsync())
        {
            return;
        }

        var state = State;
        // Without bank details the command does nothing and shows no message.
        if (state == null || !state.BankAvailable)
        {
            return;
        }

        await CopyAsync(ProjectSupportService.AllBankText(state, CompanyNameProvider()), "Coordonnées bancaires copiées");
    }

    /// <summary>Exporte les coordonnées de paiement en PDF.</summary>
    [RelayCommand]
    private async Task ExportPdf()
    {
        if (!await EnsureAdminAsync())
        {
            return;
        }

        var state = State;
        // Also does nothing without bank details or without a save dialog callback.
        if (state == null || !state.BankAvailable || SavePdfAsync == null)
        {
            return;
        }

        // The company name is read once, before the dialog opens, so the file uses the value from
        // the moment of the click.
        var company = CompanyNameProvider();
        try
        {
            // The dialog receives a suggested file name and an action to run with the chosen path;
            // the returned bool is not used here.
            await SavePdfAsync("Coordonnees-de-soutien.pdf",
                path => PdfExportService.GenerateSupportBankDetailsPdf(state, company, path));
        }
        catch (Exception ex)
        {
            // Any exception that reaches this await, including one from PDF generation, is logged
            // and shown to the user.
            LoggerService.LogException(ex, "SupportProjectViewModel.ExportPdf");
            await NotifyAsync(UserError.From(ex, "L'export des coordonnées en PDF a échoué"));
        }
    }

    [RelayCommand]
    private async Task MarkSupported()
    {
        if (!await EnsureAdminAsync())
        {
            return;
        }

        try
        {
            using (var context = _contextFactory())
            {
                // HasSupported changes only after the service call returns without throwing.
                ProjectSupportService.MarkSupported(User, context);
            }

            HasSupported = true;
            await NotifyAsync(ThanksMessage);
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "SupportProjectViewModel.MarkSupported");
            await NotifyAsync(UserError.From(ex, "L'enregistrement n'a pas pu être fait"));
        }
    }

    [RelayCommand]
    private async Task RequestReceipt()
    {
        if (!await EnsureAdminAsync())
        {
            return;
        }

        // With no loaded state, or when the service builds no mailto address, the command returns
        // silently.
        var mailto = State == null ? null : ProjectSupportService.BuildReceiptMailto(State, CompanyNameProvider(), Clock());
        if (mailto == null)
        {
            return;
        }

        if (!MailLauncher(mailto))
        {
            // State is non-null here because the mailto address came from it, and there is no
            // await between building it and this line.
            await NotifyAsync($"Votre logiciel de messagerie n'a pas pu être ouvert. Écrivez à {State!.ContactEmail} en indiquant le nom de votre entreprise, la date et la référence du paiement.");
        }
    }
}
