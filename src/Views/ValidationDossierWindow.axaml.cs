/*
 * Avalonia window for the dossier validation view model: when its data context becomes that view
 * model, it fills any unset message, confirmation, file-opening and close callbacks with versions
 * bound to this window, then loads the view model once the window opens.
 */
using Avalonia.Controls;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;

public partial class ValidationDossierWindow : Window
{
    private ValidationDossierViewModel? _viewModel;

    public ValidationDossierWindow()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Any other data context leaves the field null, so no callbacks are wired and OnOpened
        // skips loading.
        _viewModel = DataContext as ValidationDossierViewModel;
        if (_viewModel is null) return;

        // ??= keeps callbacks the caller already set; only null ones get these window-bound
        // defaults.
        _viewModel.ShowMessageAsync ??= async (string message) =>
        {
            await new ConfirmDialog(message, infoOnly: true).ShowDialog<bool>(this);
        };
        _viewModel.ConfirmAsync ??= async (string message) =>
            await new ConfirmDialog(message).ShowDialog<bool>(this);
        _viewModel.OpenFileAsync ??= path =>
        {
            Services.FileService.OpenFile(path);
            return System.Threading.Tasks.Task.CompletedTask;
        };
        _viewModel.CloseAction ??= Close;
    }

    protected override async void OnOpened(System.EventArgs e)
    {
        base.OnOpened(e);

        // OnOpened is async void, so an escaping exception would have no awaiting caller; load
        // failures are logged here instead.
        try
        {
            if (_viewModel is not null)
                await _viewModel.LoadAsync();
        }
        catch (System.Exception ex)
        {
            Services.LoggerService.LogException(ex, "ValidationDossierWindow.OnOpened");
        }
    }
}
