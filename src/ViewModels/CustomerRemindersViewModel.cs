using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>
/// Relances clients : les clients qui doivent, le message de relance prêt à envoyer, et l'envoi
/// par WhatsApp (lien wa.me) ou par SMS (message copié). Chaque envoi est enregistré dans
/// l'historique pour ne pas relancer deux fois.
/// </summary>
public partial class CustomerRemindersViewModel : ObservableObject
{
    private readonly Func<AppDbContext> _dbFactory;

    /// <summary>Ouvre une URL (WhatsApp, appel). Injecté par la vue ; par défaut Process.Start.</summary>
    public Action<string> OpenUrl { get; set; } = url => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = url, UseShellExecute = true });

    /// <summary>Copie un texte dans le presse-papiers (SMS). Injecté par la vue.</summary>
    public Func<string, Task>? CopyToClipboardAsync { get; set; }

    public CustomerRemindersViewModel(Func<AppDbContext>? dbFactory = null)
    {
        _dbFactory = dbFactory ?? (() => new AppDbContext());
    }

    /// <summary>Clients concernés par une relance.</summary>
    public ObservableCollection<ReminderTarget> Targets { get; } = new();

    /// <summary>Jours jusqu'à la prochaine échéance qui font basculer un client dans la liste des relances.</summary>
    [ObservableProperty] private decimal _daysAhead = 3;

    /// <summary>Le client dont on prépare la relance.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection))]
    [NotifyCanExecuteChangedFor(nameof(SendWhatsAppCommand))]
    [NotifyCanExecuteChangedFor(nameof(CopyForSmsCommand))]
    [NotifyCanExecuteChangedFor(nameof(RecordCallCommand))]
    private ReminderTarget? _selectedTarget;

    /// <summary>Le message de relance, généré pour le client sélectionné, modifiable avant envoi.</summary>
    [ObservableProperty] private string _message = string.Empty;

    [ObservableProperty] private string _statusMessage = string.Empty;
    [ObservableProperty] private string _summary = string.Empty;

    /// <summary>Les relances passées pour le client sélectionné.</summary>
    public ObservableCollection<CustomerReminder> History { get; } = new();

    public bool HasSelection => SelectedTarget != null;

    /// <summary>Charge les clients à relancer selon le délai choisi.</summary>
    [RelayCommand]
    public async Task LoadAsync()
    {
        await using var db = _dbFactory();
        // DaysAhead is a decimal edited by the view, so it is clamped to 0–60 and truncated before
        // the query; 2.9 becomes 2, -5 becomes 0, 90 becomes 60.
        var targets = await CustomerReminderService.GetTargetsAsync(db, (int)Math.Clamp(DaysAhead, 0, 60));
        // The id is read before the list is cleared, so the same customer can be selected again
        // after a reload.
        var previously = SelectedTarget?.CustomerId;

        Targets.Clear();
        foreach (var target in targets)
        {
            Targets.Add(target);
        }

        var overdue = targets.Sum(t => t.TotalEchu);
        var all = targets.Sum(t => t.Total);
        Summary = targets.Count == 0
            ? "Aucun client à relancer."
            : $"{targets.Count} client(s) — {AppConfig.FormatAmount(overdue)} échus, {AppConfig.FormatAmount(all)} au total.";

        // Setting null first means a customer who has dropped off the list no longer stays
        // selected. Each assignment below fires OnSelectedTargetChanged, which rebuilds Message
        // and starts a history load.
        SelectedTarget = null;
        foreach (var target in Targets)
        {
            if (target.CustomerId == previously)
            {
                SelectedTarget = target;
            }
        }

        // When the previous customer is gone, the first row is selected so the message panel is
        // never empty while the list has rows.
        if (SelectedTarget == null && Targets.Count > 0)
        {
            SelectedTarget = Targets[0];
        }

        // The selection changes above have already started their own history loads; this call
        // takes a newer version, so only its result is shown.
        await LoadHistoryAsync();
    }

    /// <summary>
    /// Borne le chargement de l'historique : n'afficher que la réponse du dernier client
    /// sélectionné. Sans cela, cliquer deux clients de suite mélange leurs historiques selon
    /// l'ordre des réponses.
    /// </summary>
    private int _historyVersion;

    private async Task LoadHistoryAsync()
    {
        // The version is taken before any await. A later call raises the counter, so an earlier
        // call in flight will skip its result.
        var version = ++_historyVersion;
        var target = SelectedTarget;

        if (target == null)
        {
            // No await has happened yet on this path, so the list is cleared at once and no stale
            // response can overwrite it.
            History.Clear();
            return;
        }

        await using var db = _dbFactory();
        var reminders = await CustomerReminderService.GetHistoryAsync(db, target.CustomerId);
        if (version != _historyVersion)
        {
            return;                          // un autre client a été sélectionné entre-temps
        }

        History.Clear();
        foreach (var reminder in reminders)
        {
            History.Add(reminder);
        }
    }

    /// <summary>Enregistre la relance dans l'historique et rafraîchit la liste.</summary>
    private async Task RecordAsync(string canal, string status)
    {
        if (SelectedTarget == null)
        {
            return;
        }

        await using var db = _dbFactory();
        // On enregistre le message tel que vu par la caissière : modifié ou non, c'est celui-là
        // qui est parti.
        await CustomerReminderService.RecordAsync(db, SelectedTarget, canal, Message, CurrentSession.CurrentUser);
        // LoadAsync is awaited before the status is set, so the reload cannot clear the status. If
        // the customer is still listed, the reselection also rebuilds Message and replaces the
        // edited text.
        await LoadAsync();
        StatusMessage = status;
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private async Task SendWhatsAppAsync()
    {
        if (SelectedTarget == null)
        {
            return;
        }

        // On n'enregistre la relance que si WhatsApp s'est bien ouvert : sinon l'historique
        // indique qu'on a relancé alors qu'on n'a rien envoyé.
        try
        {
            // OpenUrl may be replaced by the view. Any exception it throws stops the recording.
            OpenUrl(CustomerReminderService.WhatsAppUrl(SelectedTarget, Message));
        }
        catch (Exception ex)
        {
            StatusMessage = "WhatsApp n'a pas pu s'ouvrir : " + ex.Message;
            return;
        }

        await RecordAsync("WhatsApp", "Relance WhatsApp préparée et enregistrée dans l'historique.");
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private async Task CopyForSmsAsync()
    {
        if (SelectedTarget == null)
        {
            return;
        }

        // On ne peut pas joindre un SMS directement depuis l'application : on prépare le texte,
        // la caissière le colle dans son application de SMS.
        if (CopyToClipboardAsync != null)
        {
            await CopyToClipboardAsync(Message);
        }

        // SelectedTarget is read again after the awaited copy. RecordAsync returns early if the
        // selection became null.
        await RecordAsync("SMS", "Message copié : collez-le dans un SMS au " + SelectedTarget.Telephone + ". Relance enregistrée.");
    }

    /// <summary>Note un appel au client dans l'historique des relances.</summary>
    [RelayCommand(CanExecute = nameof(HasSelection))]
    private async Task RecordCallAsync()
    {
        await RecordAsync("Appel", "Appel noté dans l'historique des relances.");
    }

    /// <summary>
    /// The reload is fire-and-forget, so exceptions it throws are not observed here. Quick changes
    /// can start overlapping reloads of Targets.
    /// </summary>
    partial void OnDaysAheadChanged(decimal value) => _ = LoadAsync();

    partial void OnSelectedTargetChanged(ReminderTarget? value)
    {
        StatusMessage = string.Empty;
        Message = value == null ? string.Empty : CustomerReminderService.BuildMessage(value);
        _ = LoadHistoryAsync();
    }
}
