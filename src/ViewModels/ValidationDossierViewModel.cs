/*
 * View model for the accounting validation dossier, which generates a method notice, a
 * questionnaire, an export for the accountant and a demo scenario. It does this only for users
 * that ValidationDossierService.CanUse accepts. Each command goes through RunAsync, which hands
 * the context factory and an action to ActionRunner and writes the outcome to Status. The host
 * wires the message, confirmation, file-opening and close delegates. Any of them left null is
 * skipped silently. LoadAsync fills the fiscal years the export needs, and the scenario command
 * calls it again afterwards.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Validation;
using Mon_Gestionnaire_Pro.Support;

namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>
/// Dossier de validation comptable : pack de justification de la tenue des
/// comptes.
/// </summary>
public partial class ValidationDossierViewModel : ViewModelBase
{
    private readonly Func<AppDbContext> _contextFactory;
    private readonly User _user;

    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _status = string.Empty;
    [ObservableProperty] private ObservableCollection<FiscalYear> _fiscalYears = new();
    [ObservableProperty] private FiscalYear? _selectedFiscalYear;

    public ValidationDossierViewModel(User user, Func<AppDbContext>? contextFactory = null)
    {
        _user = user;
        // Without an injected factory, each call builds a fresh AppDbContext, and every operation
        // disposes its own context.
        _contextFactory = contextFactory ?? (() => new AppDbContext());
    }

    public Func<string, Task>? ShowMessageAsync { get; set; }
    public Func<string, Task<bool>>? ConfirmAsync { get; set; }
    public Func<string, Task>? OpenFileAsync { get; set; }
    public Action? CloseAction { get; set; }

    /// <summary>Raised when demo operations were (re)generated, so the shell can refresh.</summary>
    public event Action? DataChanged;

    public bool IsAllowed => ValidationDossierService.CanUse(_user);
    public bool IsFormation => AppEnvironment.IsFormation;
    public bool IsRealBase => !AppEnvironment.IsFormation;

    /// <summary>The scenario posts operations and closes the year: admin only, formation base only.</summary>
    public bool CanGenerateScenario => IsFormation
        && _user is { Actif: true, Role: "Administrateur" };

    /// <summary>
    /// The checks run in order: not formation, then not an admin, then the ready message, so a
    /// non-admin in the real base sees only the formation hint.
    /// </summary>
    public string ScenarioHint => !IsFormation
        ? "Le scénario crée des opérations fictives : il ne se génère que dans la base de formation (Paramètres > Données > Mode formation)."
        : !CanGenerateScenario
            ? "Seul un administrateur peut générer le scénario : il crée des opérations dans la base de formation."
            : "La base de formation doit être vide : réinitialisez-la d'abord si besoin. Le scénario se termine par la clôture de l'exercice.";
    public string AccessMessage => "Accès refusé : le dossier de validation comptable est réservé à l'administrateur et au comptable.";

    public async Task LoadAsync()
    {
        // Unauthorised users get an empty year list and no selection.
        if (!IsAllowed)
            return;
        await using var db = _contextFactory();
        var years = await db.FiscalYears.AsNoTracking().OrderByDescending(f => f.DateDebut).ToListAsync();
        FiscalYears = new ObservableCollection<FiscalYear>(years);
        // Prefers the year containing today, otherwise the most recent start date. For example,
        // with 2023 and 2024 years and today in 2025, 2024 is chosen because it comes first in
        // descending order.
        SelectedFiscalYear = years.FirstOrDefault(f => f.DateDebut <= DateTime.Today && f.DateFin >= DateTime.Today)
                             ?? years.FirstOrDefault();
    }

    private async Task RunAsync(string label, Func<AppDbContext, Task<string>> action, bool open = true)
    {
        var (ok, message) = await ActionRunner.RunAsync(_contextFactory, action, label,
            val => IsBusy = val,
            async path =>
            {
                // The path is opened only when open is true and the host provided OpenFileAsync.
                if (open && OpenFileAsync != null)
                    await OpenFileAsync(path);
            });
        // On success the label prefixes the message; on failure the message stands alone.
        Status = ok ? $"{label} : {message}" : message;
    }

    [RelayCommand]
    private Task GenerateNotice() =>
        RunAsync("La notice de méthode comptable", db => ValidationDossierService.GenerateMethodNoticeAsync(db, _user));

    [RelayCommand]
    private Task GenerateQuestionnaire() =>
        RunAsync("Le questionnaire de validation", _ => Task.FromResult(ValidationDossierService.GenerateQuestionnaire(_user)));

    [RelayCommand]
    private async Task ExportForAccountant()
    {
        // The selection is captured before the async work, so later changes in the UI cannot
        // change which year is exported.
        var year = SelectedFiscalYear;
        if (year is null)
        {
            if (ShowMessageAsync != null)
                await ShowMessageAsync("Choisissez l'exercice à exporter.");
            return;
        }
        await RunAsync("L'export pour l'expert-comptable", async db =>
        {
            var result = await ValidationDossierService.ExportForAccountantAsync(db, _user, year.Id);
            return result.Folder;
        });
    }

    [RelayCommand]
    private async Task GenerateScenario()
    {
        if (!CanGenerateScenario)
        {
            if (ShowMessageAsync != null)
                await ShowMessageAsync(ScenarioHint);
            return;
        }
        // Without a host confirmation delegate, the scenario runs without asking.
        if (ConfirmAsync != null && !await ConfirmAsync(
            "Générer le scénario de démonstration comptable ?\n\nQuinze opérations fictives seront créées dans la base de formation par les vrais services, jusqu'à la clôture de l'exercice. Réinitialisez ensuite la base de formation pour la réutiliser."))
            return;
        await RunAsync("Le scénario de démonstration comptable", async db =>
        {
            var result = await ValidationDossierService.GenerateScenarioAsync(db, _user);
            return result.PdfPath;
        });
        // Raised once RunAsync returns, without checking its outcome. The reload then picks up the
        // closed year.
        DataChanged?.Invoke();
        await LoadAsync();
    }

    [RelayCommand]
    private void Close() => CloseAction?.Invoke();
}
