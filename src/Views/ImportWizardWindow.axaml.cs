/*
 * Code-behind for an import wizard window that attaches to an ImportWizardViewModel and hands it
 * UI callbacks: file open and save pickers, a confirmation dialog, opening a saved file, and
 * closing the window with a result. Attaching happens in OnDataContextChanged, which first unhooks
 * any previous view model. Each PreviewChanged event rebuilds the preview DataGrid from the view
 * model's headers and rows. Closing is blocked while an import is running and becomes a cancel
 * request instead.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.ViewModels;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace Mon_Gestionnaire_Pro.Views;

public partial class ImportWizardWindow : Window
{
    private static readonly IBrush TextBrush = new SolidColorBrush(Color.Parse("#0F172A"));
    private ImportWizardViewModel? _viewModel;

    public ImportWizardWindow()
    {
        InitializeComponent();
    }

    public ImportWizardWindow(ImportWizardViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);

        // Unsubscribe from the previous view model so that replacing the DataContext does not
        // leave it calling BuildPreview on this window.
        if (_viewModel != null)
            _viewModel.PreviewChanged -= BuildPreview;

        _viewModel = DataContext as ImportWizardViewModel;
        if (_viewModel == null)
            return;

        _viewModel.PreviewChanged += BuildPreview;
        _viewModel.PickOpenFileAsync = PickOpenFileAsync;
        _viewModel.PickSaveFileAsync = PickSaveFileAsync;
        _viewModel.ConfirmAsync = async message => await new ConfirmDialog(message).ShowDialog<bool>(this);
        _viewModel.OpenFileAsync = OpenFileAsync;
        _viewModel.CloseAction = imported => Close(imported);
        // Build the grid once now, because preview data may already exist before any
        // PreviewChanged event fires.
        BuildPreview();
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        if (_viewModel?.IsImporting == true)
        {
            // The window stays open and the cancel command runs instead, so the user must close
            // again once the import has stopped.
            e.Cancel = true;
            _viewModel.CancelImportCommand.Execute(null);
        }

        base.OnClosing(e);
    }

    private void BuildPreview()
    {
        // Columns are cleared before the null check, so a missing view model leaves an empty grid.
        PreviewGrid.Columns.Clear();
        if (_viewModel == null) return;

        var headers = _viewModel.PreviewHeaders;
        for (var c = 0; c < headers.Count; c++)
        {
            // A C# for-loop variable is shared across iterations, so each template captures this
            // copy instead of c, which would end at headers.Count.
            var index = c;
            PreviewGrid.Columns.Add(new DataGridTemplateColumn
            {
                Header = headers[c],
                MinWidth = Math.Max(80, headers[c].Length * 8 + 26),
                CellTemplate = new FuncDataTemplate<string[]>((row, _) => new TextBlock
                {
                    Text = row != null && index < row.Length ? row[index] : string.Empty,
                    FontSize = 12,
                    Foreground = TextBrush,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    MaxWidth = 260,
                    Margin = new Thickness(10, 6)
                })
            });
        }

        // ToList gives the grid its own list, separate from later changes to PreviewRows.
        PreviewGrid.ItemsSource = _viewModel.PreviewRows.ToList();
    }

    private async Task<string?> PickOpenFileAsync()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choisir le fichier à importer",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Fichiers Excel et CSV") { Patterns = new[] { "*.xlsx", "*.csv" } },
                new FilePickerFileType("Tous les fichiers") { Patterns = new[] { "*.*" } }
            }
        });

        var file = files.FirstOrDefault();
        // Null when the picker is cancelled or the chosen item has no local file-system path.
        return file?.TryGetLocalPath();
    }

    private async Task<string?> PickSaveFileAsync(string suggestedName)
    {
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Enregistrer le fichier",
            SuggestedFileName = suggestedName,
            DefaultExtension = "xlsx",
            FileTypeChoices = new[] { new FilePickerFileType("Classeur Excel") { Patterns = new[] { "*.xlsx" } } }
        });

        return file?.TryGetLocalPath();
    }

    private async Task OpenFileAsync(string path)
    {
        try
        {
            // UseShellExecute opens the file with the system's associated application instead of
            // running it as a program.
            Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // A failure is logged and shown to the user, and the message notes that the file was
            // still saved.
            LoggerService.LogException(ex, "ImportWizardWindow.OpenFile");
            await new ConfirmDialog("Le fichier a été enregistré, mais il n'a pas pu être ouvert :\n" + path, true)
                .ShowDialog<bool>(this);
        }
    }
}
