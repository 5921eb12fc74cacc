using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mon_Gestionnaire_Pro.Services.Documents;

namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>
/// Fenetre de partage d'un document genere : on y controle le message, le
/// numero WhatsApp et l'adresse e-mail avant d'ouvrir WhatsApp ou la
/// messagerie (le partage ne fait jamais d'envoi automatique, cf.
/// <see cref="DocumentShareService"/>).
/// </summary>
public partial class DocumentShareViewModel : ObservableObject
{
    public DocumentShareViewModel(DocumentShare share)
    {
        Share = share;
        // Message is taken as given; Phone and Email become empty strings when null, so the
        // editable fields never hold null.
        _message = share.Message;
        _phone = share.Phone ?? string.Empty;
        _email = share.Email ?? string.Empty;
    }

    /// <summary>Canal pre-selectionne : "WhatsApp" ou "E-mail".</summary>
    public string PreferredChannel { get; init; } = "WhatsApp";

    public DocumentShare Share { get; }
    /// <summary>
    /// Exact, case-sensitive match: any other PreferredChannel value counts as WhatsApp.
    /// </summary>
    public bool PrefersEmail => PreferredChannel == "E-mail";

    /// <summary>Nom du fichier a joindre (affiche a l'utilisateur avant l'envoi).</summary>
    public string FileName => Share.FileName;

    /// <summary>Chemin du fichier genere (pour le reveler dans l'explorateur).</summary>
    public string FilePath => Share.FilePath;

    /// <summary>Message envoye, editable avant l'envoi.</summary>
    [ObservableProperty] private string _message;
    /// <summary>Numero WhatsApp destinataire (pre-rempli avec le client).</summary>
    [ObservableProperty] private string _phone;
    /// <summary>Adresse e-mail destinataire (pre-remplie avec le client).</summary>
    [ObservableProperty] private string _email;
    /// <summary>Retour d'action affiche a l'utilisateur.</summary>
    [ObservableProperty] private string _statusMessage = string.Empty;

    /// <summary>
    /// Ouverture des URLs — injecte sur le bureau (navigateur/WhatsApp desktop).
    /// Par defaut : lancement direct de l'URL.
    /// </summary>
    public Action<string> OpenUrl { get; set; } = DocumentShareService.OpenUrl;

    /// <summary>Affichage du fichier dans l'explorateur.</summary>
    public Action<string> RevealFile { get; set; } = DocumentShareService.RevealInFolder;

    /// <summary>
    /// Copie du message dans le presse-papiers — injecte sur le bureau (Avalonia
    /// TopLevel). Null hors contexte graphique.
    /// </summary>
    public Func<string, Task>? CopyToClipboardAsync { get; set; }

    /// <summary>
    /// Rebuilds a copy of Share with the edited fields at each send, so the URLs always use the
    /// current text while Share itself keeps the values it was created with.
    /// </summary>
    private DocumentShare Current => Share with
    {
        Message = Message,
        Phone = Phone,
        Email = Email
    };

    [RelayCommand]
    private void SendWhatsApp()
    {
        // If opening fails, the file is not revealed and the status keeps the error set by TryRun
        // rather than the success text.
        if (!TryRun(() => OpenUrl(Current.WhatsAppUrl), "WhatsApp")) return;
        // WhatsApp ne peut pas recevoir de fichier via une URL : on revele
        // le document pour un glisser-coller immediat dans la conversation.
        RevealFile(FilePath);
        StatusMessage = "WhatsApp est ouvert avec le message : joignez le fichier « "
                        + FileName + " » (dossier affiché).";
    }

    [RelayCommand]
    private void SendEmail()
    {
        if (!TryRun(() => OpenUrl(Current.MailtoUrl), "la messagerie")) return;
        // Une URL mailto: ne porte pas de piece jointe : on revele le document
        // pour l'attacher depuis le dossier affiche.
        RevealFile(FilePath);
        StatusMessage = "Le message est prêt dans votre messagerie : joignez le fichier « "
                        + FileName + " » (dossier affiché).";
    }

    [RelayCommand]
    private void ShowFile()
    {
        RevealFile(FilePath);
        StatusMessage = "Fichier enregistré : " + FilePath;
    }

    [RelayCommand]
    private async Task CopyMessageAsync()
    {
        // Without a clipboard delegate, as outside a graphical context, nothing is copied, yet the
        // status below still reports success.
        if (CopyToClipboardAsync != null)
            await CopyToClipboardAsync(Message);
        StatusMessage = "Message copié.";
    }

    /// <summary>
    /// Turns any exception from the action into a status message for the given target, so a failed
    /// launch never escapes the command.
    /// </summary>
    private bool TryRun(Action action, string target)
    {
        try
        {
            action();
            return true;
        }
        catch (Exception ex)
        {
            StatusMessage = "Impossible d'ouvrir " + target + " : " + ex.Message;
            return false;
        }
    }
}
