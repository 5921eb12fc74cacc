/*
 * Hosts the go-live wizard view model in a window and supplies the UI callbacks it relies on.
 * Whenever the data context becomes that view model, each confirm, message, typed-word or close
 * callback that is still null is filled with one that opens a modal dialog owned by this window,
 * or closes it. Callbacks set before the data context is assigned are kept.
 */
using Avalonia.Controls;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;

/// <summary>
/// Fenêtre dédiée à l'Assistant de Passation comptable.
/// </summary>
public partial class GoLiveWizardWindow : Window
{
    private GoLiveWizardViewModel? _viewModel = null;

    public GoLiveWizardWindow()
    {
        // Le chargement du XAML s'effectue directement dans le constructeur sans argument.
        InitializeComponent();
    }

    /// <summary>
    /// Constructeur surchargé acceptant le ViewModel de l'assistant et injectant les demandes de fermeture.
    /// </summary>
    public GoLiveWizardWindow(GoLiveWizardViewModel viewModel) : this()
    {
        // Assigning here raises OnDataContextChanged, which wires the callbacks.
        DataContext = viewModel;
    }

    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);

        // Any other data context leaves _viewModel null and wires nothing.
        _viewModel = DataContext as GoLiveWizardViewModel;
        
        if (_viewModel is null)
        {
            return;
        }

        if (_viewModel.ConfirmAsync is null)
        {
            _viewModel.ConfirmAsync = async message =>
            {
                var confirmDialog = new ConfirmDialog(message);
                return await confirmDialog.ShowDialog<bool>(this);
            };
        }

        if (_viewModel.ShowMessageAsync is null)
        {
            _viewModel.ShowMessageAsync = async message =>
            {
                var messageDialog = new ConfirmDialog(message, infoOnly: true);
                // The result is discarded; awaiting only holds the caller until the dialog is
                // dismissed.
                await messageDialog.ShowDialog<bool>(this);
            };
        }

        if (_viewModel.ConfirmWordAsync is null)
        {
            _viewModel.ConfirmWordAsync = async (title, message, word) =>
            {
                var dialog = new TypedConfirmDialog(title, message, word);
                // The result is nullable, so the view model must handle a dialog closed without a
                // word.
                return await dialog.ShowDialog<string?>(this);
            };
        }

        if (_viewModel.CloseAction is null)
        {
            _viewModel.CloseAction = Close;
        }
    }
}
