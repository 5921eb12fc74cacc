/*
 * Hosts a parallel-check view model in a window. When the data context becomes that view model,
 * the window supplies message-dialog and close callbacks if none are set. On opening, it loads the
 * model unless it is already loaded.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;

public partial class ParallelCheckWindow : Window
{
    private ParallelCheckViewModel? _viewModel;

    public ParallelCheckWindow()
    {
        InitializeComponent();
    }

    public ParallelCheckWindow(ParallelCheckViewModel viewModel)
        : this()
    {
        DataContext = viewModel;
    }

    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);
        // A data context of any other type leaves the field null, so later steps are skipped.
        _viewModel = DataContext as ParallelCheckViewModel;
        if (_viewModel is null)
        {
            return;
        }

        // The null-coalescing assignments keep callbacks that a caller already set.
        _viewModel.ShowMessageAsync ??= async message =>
            await new ConfirmDialog(message, infoOnly: true).ShowDialog<bool>(this);
        _viewModel.CloseAction ??= Close;
    }

    protected override async void OnOpened(System.EventArgs e)
    {
        base.OnOpened(e);

        // Skipping when IsLoaded is true prevents loading a second time.
        if (_viewModel is not null && !_viewModel.IsLoaded)
        {
            await _viewModel.LoadAsync();
        }
    }
}
