/*
 * Reads the miscellaneous-operation settings into text and checkbox fields and writes them back.
 * Load and Save each open and dispose their own database context. Thresholds are shown as grouped
 * whole numbers in French formatting and are parsed back with
 * MiscOperationFormViewModel.ParseAmount. Save passes the current session user to the settings
 * service, and raises Saved only when the save succeeds. Refusals reported as
 * InvalidOperationException or UnauthorizedAccessException become an error message, and any other
 * exception reaches the caller.
 */
using CommunityToolkit.Mvvm.Input;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Services.MiscOperations;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>Écran Paramètres opérations diverses : seuil et exigence des pièces jointes,
/// validation administrateur et son seuil.</summary>
public partial class MiscOperationSettingsViewModel : ViewModelBase
{

    /// <summary>
    /// These defaults stay on screen until Load replaces them with the stored values.
    /// </summary>
    [ObservableProperty]
    private string _seuilPieceText = "50 000";

    [ObservableProperty]
    private bool _pieceObligatoire;

    [ObservableProperty]
    private bool _validationAdmin;

    [ObservableProperty]
    private string _seuilValidationText = "1 000 000";

    [ObservableProperty]
    private string? _message;

    [ObservableProperty]
    private bool _isError;

    /// <summary>
    /// Raised only after MiscOperationSettings.Save returns without throwing.
    /// </summary>
    public event Action? Saved;

    public void Load()
    {
        using var db = new AppDbContext();
        var settings = MiscOperationSettings.Load(db);
        var fr = System.Globalization.CultureInfo.GetCultureInfo("fr-FR");
        // N0 drops decimals and groups thousands, so 50000 is shown as 50 000.
        SeuilPieceText = settings.SeuilPieceJointe.ToString("N0", fr);
        PieceObligatoire = settings.PieceJointeObligatoire;
        ValidationAdmin = settings.ValidationAdminActive;
        SeuilValidationText = settings.SeuilValidationAdmin.ToString("N0", fr);
    }

    [RelayCommand]
    private void Save()
    {
        try
        {
            using var db = new AppDbContext();
            // Both threshold texts are parsed before anything is saved.
            MiscOperationSettings.Save(db, new MiscOperationSettings
            {
                SeuilPieceJointe = MiscOperationFormViewModel.ParseAmount(SeuilPieceText),
                PieceJointeObligatoire = PieceObligatoire,
                ValidationAdminActive = ValidationAdmin,
                SeuilValidationAdmin = MiscOperationFormViewModel.ParseAmount(SeuilValidationText)
            }, CurrentSession.CurrentUser);
            Saved?.Invoke();
        }
        catch (Exception exception) when (exception is InvalidOperationException or UnauthorizedAccessException)
        {
            // Message and IsError are set only on failure.
            Message = exception.Message;
            IsError = true;
        }
    }
}
