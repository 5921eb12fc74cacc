/*
 * Lets an active user with the parallel-check right record, for one day, figures read from
 * external software, save them through ParallelCheckService, and tick go-live checklist points.
 * Each data operation goes through GuardAsync, which manages IsBusy and ErrorMessage, and
 * RunAsync, which opens a fresh context on a background thread. LoadAsync fills the checklist and
 * history, then the day's figures. After that, a date change reloads only the figures, while
 * saving and toggling replace the collections with what the service returns.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Commissioning;

namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>
/// Comparaison parallèle : l'administrateur/comptable cale ses chiffres
/// sur ceux relevés dans un logiciel externe pour la même journée et consigne
/// l'écart. Sert lui aussi à la décision Go Live : les points « parallèle » de
/// la checklist (Lot 1) se cochent à partir d'une comparaison réussie.
/// </summary>
public partial class ParallelCheckViewModel : ViewModelBase
{
    private readonly User _user;
    private readonly Func<AppDbContext> _contextFactory;

    [ObservableProperty] private ObservableCollection<GoLiveChecklistItem> _checklist = new();
    [ObservableProperty] private ObservableCollection<ParallelFigureItem> _figures = new();
    [ObservableProperty] private ObservableCollection<ParallelCheck> _history = new();
    [ObservableProperty] private bool _hasHistory;
    [ObservableProperty] private DateTimeOffset? _date = DateTime.Today;
    [ObservableProperty] private string _commentaire = string.Empty;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _checklistProgress = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError))]
    private string _errorMessage = string.Empty;

    /// <summary>
    /// Holds the reload started by the latest date change, because the change handler cannot await
    /// it. Awaiting it tells a caller when that reload has finished.
    /// </summary>
    public Task FiguresRefresh { get; private set; } = Task.CompletedTask;

    public ParallelCheckViewModel(User user, Func<AppDbContext>? contextFactory = null)
    {
        _user = user;
        // Without a factory, each call builds a new AppDbContext.
        _contextFactory = contextFactory ?? (() => new AppDbContext());
    }

    /// <summary>Message plein écran transmis par la fenêtre.</summary>
    public Func<string, Task>? ShowMessageAsync { get; set; }

    /// <summary>Ouverture du PDF exporté (liste de preuve, Lot 2).</summary>
    public Func<string, Task>? OpenFileAsync { get; set; }

    public Action? CloseAction { get; set; }

    /// <summary>
    /// Both flags must be true; an inactive account or one lacking the right is refused.
    /// </summary>
    public bool IsAllowed => _user is { Actif: true, CanUseParallelCheck: true };

    public bool HasError => ErrorMessage.Length > 0;
    public DateTimeOffset MaxDate => DateTime.Today;

    /// <summary>
    /// Each call gets its own context, disposed when the action ends, so overlapping calls such as
    /// a date reload during a save never share one.
    /// </summary>
    private async Task<T> RunAsync<T>(Func<AppDbContext, Task<T>> action)
    {
        return await Task.Run(async () =>
        {
            await using var db = _contextFactory();
            return await action(db);
        });
    }

    /// <summary>
    /// Returns false instead of rethrowing and shows the message. GoLiveException and
    /// UnauthorizedAccessException are shown without being logged. IsBusy is reset in finally even
    /// on failure.
    /// </summary>
    private async Task<bool> GuardAsync(Func<Task> action)
    {
        ErrorMessage = string.Empty;
        IsBusy = true;
        try
        {
            await action();
            return true;
        }
        catch (Exception ex)
        {
            if (ex is not GoLiveException and not UnauthorizedAccessException)
            {
                LoggerService.LogException(ex, nameof(ParallelCheckViewModel));
            }
            ErrorMessage = ex.Message;
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Chargement unique : la checklist et l'historique,
    /// puis les indicateurs de la journée choisie.</summary>
    public bool IsLoaded { get; private set; }

    public async Task LoadAsync()
    {
        // Set before the permission check, so it is true even when access was refused and nothing
        // was read.
        IsLoaded = true;
        if (!IsAllowed)
        {
            ErrorMessage = "Accès refusé : la comparaison en parallèle est réservée à l'administrateur et au comptable.";
            return;
        }
        var user = _user;
        await GuardAsync(async () =>
        {
            var (items, history) = await RunAsync(async db =>
            {
                var list = await ParallelCheckService.GetChecklistAsync(db, user);
                // History is capped at 500 entries, the same limit used after a save.
                var checks = await ParallelCheckService.HistoryAsync(db, user, 500);
                return (list, checks);
            });
            ShowChecklist(items);
            History = new ObservableCollection<ParallelCheck>(history);
            HasHistory = history.Count > 0;
            // Runs inside the same guard, so a failure reading figures shows through the same
            // ErrorMessage.
            await LoadFiguresAsync();
        });
    }

    private void ShowChecklist(System.Collections.Generic.IReadOnlyCollection<GoLiveChecklistItem> items)
    {
        Checklist = new ObservableCollection<GoLiveChecklistItem>(items);
        // For example, 3 done items out of 8 gives "3 point(s) fait(s) sur 8".
        ChecklistProgress = $"{items.Count(i => i.Fait)} point(s) fait(s) sur {items.Count}";
    }

    private async Task LoadFiguresAsync()
    {
        var user = _user;
        // A null Date falls back to today, and the time of day is dropped.
        var day = (Date ?? DateTime.Today).Date;
        var figures = await RunAsync(db => ParallelCheckService.GetSoftwareFiguresAsync(db, user, day));
        Figures = new ObservableCollection<ParallelFigureItem>(figures.Select(f => new ParallelFigureItem(f)));
    }

    partial void OnDateChanged(DateTimeOffset? value)
    {
        if (!IsAllowed || value is null) return;
        if (value.Value.Date > DateTime.Today)
        {
            // Refuse la saisie à venir plutôt que de relire des indicateurs vides.
            Date = DateTime.Today;
            // Setting Date re-enters this handler with today's date, which starts the reload;
            // returning here avoids a second one.
            return;
        }
        FiguresRefresh = GuardAsync(LoadFiguresAsync);
    }

    [RelayCommand]
    private async Task ToggleChecklistItem(GoLiveChecklistItem? item)
    {
        if (item is null || !IsAllowed) return;
        var user = _user;
        // The new state is the inverse of the displayed one. The list is then reread so the screen
        // shows what was stored.
        var done = !item.Fait;
        await GuardAsync(async () =>
        {
            var items = await RunAsync(async db =>
            {
                await ParallelCheckService.SetChecklistItemAsync(db, user, item.Id, done);
                return await ParallelCheckService.GetChecklistAsync(db, user);
            });
            ShowChecklist(items);
        });
    }

    [RelayCommand]
    private async Task Save()
    {
        if (!IsAllowed) return;
        var user = _user;
        await GuardAsync(async () =>
        {
            // A non-empty value that did not parse blocks the whole save. Empty entries are
            // skipped by the filter below.
            var invalid = Figures.FirstOrDefault(f => f.HasValue && f.Parsed is null);
            if (invalid is not null)
            {
                throw new GoLiveException(
                    $"« {invalid.Indicateur} » : valeur lue « {invalid.ValeurExterne} », " +
                    "un montant entier est attendu.");
            }
            var inputs = Figures
                .Where(f => f.Parsed is not null)
                .Select(f => new ParallelInput(f.Indicateur, f.Parsed!.Value))
                .ToList();
            var day = (Date ?? DateTime.Today).Date;
            // Day and comment are captured before the background work, so edits made during the
            // save do not change what is stored.
            var comment = Commentaire;
            var history = await RunAsync(async db =>
            {
                await ParallelCheckService.SaveAsync(db, user, day, inputs, comment);
                return await ParallelCheckService.HistoryAsync(db, user, 500);
            });
            History = new ObservableCollection<ParallelCheck>(history);
            HasHistory = history.Count > 0;
            // Cleared only after a successful save, because an exception skips the rest of this
            // lambda.
            Commentaire = string.Empty;
            await LoadFiguresAsync();
        });
    }

    [RelayCommand]
    private async Task ExportPdf()
    {
        if (!IsAllowed) return;
        var user = _user;
        string? path = null;
        // On failure, ErrorMessage is already set, so no file is opened.
        if (!await GuardAsync(async () =>
        {
            path = await RunAsync(db => ParallelCheckService.ExportPdfAsync(db, user));
        })) return;
        // Nothing opens when the window supplied no handler or the service returned no path.
        if (path is not null && OpenFileAsync is not null)
        {
            await OpenFileAsync(path);
        }
    }

    [RelayCommand]
    private void Close()
    {
        // Does nothing when no close action was assigned.
        CloseAction?.Invoke();
    }
}
