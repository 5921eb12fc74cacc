/*
 * Runs a restore dialog: the operator picks a backup file, gives a password when the service
 * reports it encrypted, reviews a summary of the prepared restore, then installs it. The choose,
 * verify and restore handlers all run through ExecuterAsync, which allows one operation at a time,
 * turns FileRestoreException codes into localized messages, and closes the window after a
 * successful restore or a requested cancellation. One CancellationTokenSource is shared by every
 * operation, and cancelling it ends the dialog. Terminer is the single exit: it raises one
 * callback and releases the prepared restore.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Localization;

namespace Mon_Gestionnaire_Pro.Views;

/// <summary>
/// Accompagne l'opérateur lors de la sélection, la vérification et l'installation
/// d'une sauvegarde.
/// </summary>
public partial class FileRestoreWindow : Window
{
    private readonly FileRestoreService _service;
    /// <summary>
    /// This source is shared by every operation and never recreated, so once it is cancelled the
    /// window can only close.
    /// </summary>
    private readonly CancellationTokenSource _annulation = new();
    /// <summary>
    /// Holds the result of a successful verification. It is disposed before a new file is chosen
    /// and when the window ends.
    /// </summary>
    private RestaurationPreparee? _preparation;
    private string? _fichier;
    /// <summary>
    /// Blocks re-entry into ExecuterAsync and tells Annuler whether a running operation will close
    /// the window itself.
    /// </summary>
    private bool _occupee;
    /// <summary>
    /// Only Terminer sets this flag, so the Closing handler lets Terminer's own Close call through.
    /// </summary>
    private bool _fermetureAutorisee;
    private bool _restauree;

    public Action? RetourAuChoix { get; set; }
    public Action? Restauree { get; set; }

    public FileRestoreWindow()
        : this(new FileRestoreService(null, null, null))
    {
    }

    public FileRestoreWindow(FileRestoreService service)
    {
        _service = service;
        InitializeComponent();
        // A close from the window frame becomes a cancellation. The window then closes through
        // Terminer, at once if idle or after the running operation unwinds.
        Closing += (_, e) =>
        {
            if (_fermetureAutorisee) return;
            e.Cancel = true;
            Annuler();
        };
        Closed += (_, _) => _annulation.Dispose();
    }

    private async void OnChoisir(object? sender, RoutedEventArgs e)
    {
        await ExecuterAsync(async () =>
        {
            // Releases the earlier preparation and resets the form so that a new choice starts
            // clean.
            _preparation?.Dispose();
            _preparation = null;
            ResumePanel.IsVisible = false;
            MotDePassePanel.IsVisible = false;
            MotDePasseBox.Text = string.Empty;
            EcrasementCheckBox.IsChecked = false;

            var fichiers = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = LocalizationService.Instance.Get("FileRestore.Choisir"),
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType(LocalizationService.Instance.Get("FileRestore.Fichiers"))
                    {
                        Patterns = new[] { "*.bak", "*.zip", "*.db", "*.sqlite" }
                    }
                }
            });
            // An empty pick cancels the token, so ExecuterAsync closes the window and raises
            // RetourAuChoix.
            if (fichiers.Count == 0)
            {
                _annulation.Cancel();
                return;
            }
            _fichier = fichiers[0].TryGetLocalPath();
            if (_fichier == null)
                throw new FileRestoreException("Illisible");
            FichierText.Text = System.IO.Path.GetFileName(_fichier);
            // An unencrypted file goes straight to verification. An encrypted one waits for the
            // password and the Verify button.
            MotDePassePanel.IsVisible = await _service.EstChiffreAsync(_fichier, _annulation.Token);
            if (!MotDePassePanel.IsVisible) await VerifierAsync();
        });
    }

    private async void OnVerifier(object? sender, RoutedEventArgs e)
        => await ExecuterAsync(VerifierAsync);

    private async Task VerifierAsync()
    {
        if (_fichier == null) return;
        // The password is read on the UI thread before the work moves to the thread pool.
        var motDePasse = MotDePasseBox.Text;
        _preparation = await Task.Run(() => _service.PreparerAsync(_fichier, motDePasse, _annulation.Token));
        // The password is cleared only after preparation succeeds. After a failure it stays in the
        // box for correction.
        MotDePasseBox.Text = string.Empty;
        MotDePassePanel.IsVisible = false;
        ResumeText.Text = LocalizationService.Instance.Format("FileRestore.Resume",
            _preparation.Entreprise, _preparation.DateFichier,
            _preparation.NombreComptes, _preparation.Version);
        EcrasementCheckBox.IsVisible = _service.BaseExistante;
        ResumePanel.IsVisible = true;
    }

    private async void OnRestaurer(object? sender, RoutedEventArgs e)
    {
        await ExecuterAsync(async () =>
        {
            if (_preparation == null) return;
            // A hidden box counts as unchecked, even if it was ticked before it was hidden.
            var ecrasement = EcrasementCheckBox.IsVisible
                && EcrasementCheckBox.IsChecked == true;
            try
            {
                await Task.Run(() => _service.InstallerAsync(
                    _preparation,
                    true,
                    ecrasement,
                    _annulation.Token));
                _restauree = true;
            }
            catch (FileRestoreException ex) when (ex.Code == "ConfirmationRequise")
            {
                // The overwrite box is refreshed before rethrowing, so the operator can tick it
                // and retry. The outer handler shows the message.
                EcrasementCheckBox.IsVisible = _service.BaseExistante;
                throw;
            }
        });
    }

    private async Task ExecuterAsync(Func<Task> action)
    {
        // A click while another operation runs is ignored, not queued.
        if (_occupee) return;
        _occupee = true;
        SetBusy(true);
        MessageText.Text = string.Empty;
        try
        {
            await action();
            // After a successful install the message stays for 1400 ms, then the window closes
            // with the Restauree callback.
            if (_restauree)
            {
                MessageText.Text = LocalizationService.Instance.Get("FileRestore.Restauree");
                await Task.Delay(1400);
                Terminer();
            }
        }
        catch (FileRestoreException ex)
        {
            MessageText.Text = ex.Code switch
            {
                "MotDePasseIncorrect" => LocalizationService.Instance.Get("FileRestore.ErreurMotDePasse"),
                "CodesRecuperation" => LocalizationService.Instance.Get("FileRestore.ErreurCodesRecuperation"),
                "ConfirmationRequise" => LocalizationService.Instance.Get("FileRestore.ErreurEcrasement"),
                "NonSauvegarde" or "Endommagee" => LocalizationService.Instance.Get("FileRestore.ErreurFormat"),
                _ => LocalizationService.Instance.Get("FileRestore.ErreurLecture"),
            };
        }
        catch (OperationCanceledException)
        {
            // A cancellation that did not come from this window's token only ends the operation,
            // and the window stays open.
            if (!_annulation.IsCancellationRequested) return;
        }
        finally
        {
            _occupee = false;
            SetBusy(false);
        }
        // This runs after the busy flag is cleared. It covers a cancel made during the operation
        // and an empty file pick.
        if (_annulation.IsCancellationRequested) Terminer();
    }

    /// <summary>Désactive les boutons d'action pendant une opération (le bouton Annuler reste actif).</summary>
    private void SetBusy(bool busy)
    {
        ChoisirButton.IsEnabled = !busy;
        VerifierButton.IsEnabled = !busy;
        RestaurerButton.IsEnabled = !busy;
    }

    private void OnAnnuler(object? sender, RoutedEventArgs e) => Annuler();

    private void Annuler()
    {
        _annulation.Cancel();
        // While an operation runs, ExecuterAsync closes the window once that operation unwinds.
        if (!_occupee) Terminer();
    }

    private void Terminer()
    {
        MotDePasseBox.Text = string.Empty;
        _fermetureAutorisee = true;
        // Exactly one callback fires: Restauree after a completed install, RetourAuChoix
        // otherwise.
        if (_restauree) Restauree?.Invoke(); else RetourAuChoix?.Invoke();
        _preparation?.Dispose();
        _preparation = null;
        Close();
    }
}
