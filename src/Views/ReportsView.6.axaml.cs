/*
 * Code-behind for the reports screen: it reads state from the ReportsViewModel held in
 * DataContext, acts on selection, generation, opening and link clicks, and shows failures in
 * TxtExportError. Generation takes one of two paths: PDF output for legal or analytic reports goes
 * through TryGeneratePdf and OnReportGenerationCompleted, while other cases build a payload, ask
 * the user for a save location and write the bytes to disk. A root pointer handler collapses the
 * report overlay when a click lands outside the selected card.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Styles;
using Mon_Gestionnaire_Pro.ViewModels;
using System;
using System.Diagnostics;
using System.IO;

namespace Mon_Gestionnaire_Pro.Views;

public partial class ReportsView : UserControl
{
    public ReportsView()
    {
        InitializeComponent();
        // handledEventsToo is true so presses already handled by child controls such as buttons
        // still reach OnRootPointerPressed and can collapse the overlay.
        AddHandler(PointerPressedEvent, OnRootPointerPressed, RoutingStrategies.Bubble, handledEventsToo: true);
    }

    /// <summary>
    /// Hides the chip unless the selected report is the preferred accountant. The run text is only
    /// rewritten when a run value exists; otherwise only the tooltip is cleared.
    /// </summary>
    private void UpdatePreferredAccountantChip()
    {
        if (DataContext is not ReportsViewModel vm)
        {
            PreferredAccountantChip.IsVisible = false;
            return;
        }

        bool show = vm.IsSelectedPreferredAccountant;
        PreferredAccountantChip.IsVisible = show;
        if (show && !string.IsNullOrEmpty(vm.PreferredAccountantRun))
        {
            TxtPreferredAccountantRun.Text = VersionInfo.LocalizedRunDate(vm.PreferredAccountantRun);
            ToolTip.SetTip(TxtPreferredAccountantRun,
                VersionInfo.LocalizedTimestampWithAge(vm.PreferredAccountantRun));
        }
        else
        {
            ToolTip.SetTip(TxtPreferredAccountantRun, null);
        }
    }

    private void OnReportSelect(object? sender, RoutedEventArgs e)
    {
        UpdatePreferredAccountantChip();
    }

    public void RefreshSelectionFromVm()
    {
        if (DataContext is ReportsViewModel vm)
            RapportsCards.RefreshSelectionFromVm(vm);
    }

    private async void OnGenerateReport(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ReportsViewModel vm) return;

        // Legal or analytic reports in PDF format are generated in place, with no save dialog.
        if (vm.SelectedFormat == Mon_Gestionnaire_Pro.Common.AppConstants.FormatPdf
            && vm.IsSelectedLegalOrAnalytic)
        {
            // Marking the event handled stops the click from bubbling further once this path takes
            // it.
            e.Handled = true;
            // Clears any earlier error before the new attempt.
            TxtExportError.Text = "";

            bool success = TryGeneratePdf(vm);
            // Completion runs on both success and failure, and the error text is set after it.
            OnReportGenerationCompleted(vm);
            if (!success)
                TxtExportError.Text = vm.FormatExportError(
                    vm.LastGenerationError
                    ?? (string)Mon_Gestionnaire_Pro.Localization.Translations.Get("ExportError.GenerationFailed"));
            return;
        }

        var payload = vm.BuildPayload();
        // A null payload means there is nothing to export, so the handler returns without a
        // message.
        if (payload == null) return;

        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel == null) return;

        var file = await topLevel.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = (string)Mon_Gestionnaire_Pro.Localization.Translations.Get("GeneratedReports.Content_Enregistrer_sous"),
            SuggestedFileName = Path.GetFileNameWithoutExtension(payload.Name) + "." + payload.Extension,
            DefaultExtension = payload.Extension,
            FileTypeChoices = new[]
            {
                new FilePickerFileType((string)(vm.SelectedFormat switch
                {
                    Mon_Gestionnaire_Pro.Common.AppConstants.FormatPdf => Mon_Gestionnaire_Pro.Localization.Translations.Get("GeneratedReports.PdfOnly"),
                    Mon_Gestionnaire_Pro.Common.AppConstants.FormatCsv => Mon_Gestionnaire_Pro.Localization.Translations.Get("GeneratedReports.CsvOnly"),
                    _ => Mon_Gestionnaire_Pro.Localization.Translations.Get("GeneratedReports.OfxSelected")
                }))
                {
                    Patterns = new[] { "*." + payload.Extension }
                }
            }
        });

        // The picker returns null when the user cancels.
        if (file == null) return;

        try
        {
            // Writes through the picked item's local filesystem path; File.Create replaces any
            // existing file at that path.
            await using var stream = File.Create(file.Path.LocalPath);
            await stream.WriteAsync(payload.Bytes);
            TxtExportError.Text = "";
            // Only the file name, not its full path, is recorded.
            vm.RecordGenerated(file.Name);
        }
        catch (Exception ex)
        {
            TxtExportError.Text = vm.FormatExportError(ex.Message);
        }
    }

    private async void OnVoirTout(object? sender, RoutedEventArgs e)
    {
        await Mon_Gestionnaire_Pro.MainWindow.Instance?.OpenReportsHistoryFromReportsAsync();
    }

    private async void OnOpenActiveGenerated(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ReportsViewModel vm) return;
        var generatedPath = vm.LastGeneratedPath;
        if (string.IsNullOrWhiteSpace(generatedPath)) return;

        var fullPath = generatedPath;
        // Relative paths are resolved against the storage folder; for example, "r.pdf" becomes
        // that folder joined with "r.pdf".
        if (!Path.IsPathRooted(fullPath))
            fullPath = Path.Combine(AppPaths.StorageFolder, fullPath);

        if (!File.Exists(fullPath))
        {
            TxtExportError.Text = (string)Mon_Gestionnaire_Pro.Localization.Translations.Get("GeneratedReports.FileNotFound");
            return;
        }

        try
        {
            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel != null)
            {
                var file = await topLevel.StorageProvider.TryGetFileFromPathAsync(fullPath);
                if (file != null)
                {
                    await topLevel.Launcher.LaunchFileAsync(file);
                    return;
                }
            }
        }
        catch (Exception ex)
        {
            TxtExportError.Text = vm.FormatExportError(ex.Message);
        }

        // Reached when there is no top level, the file lookup returns null, or an exception was
        // caught, so it replaces any message set in the catch.
        TxtExportError.Text = (string)Mon_Gestionnaire_Pro.Localization.Translations.Get("GeneratedReports.OpenFailed");
    }

    /// <summary>
    /// Selects the tapped card's report and generates it at once for legal or analytic reports;
    /// other reports are only selected.
    /// </summary>
    private void DoubleTapped(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ReportsViewModel vm) return;
        var card = RapportsCards.FindOptionCard(sender as Button);
        if (card?.Payload is not ReportCardViewModel cvm) return;
        vm.SelectedItem = cvm.Report;
        if (vm.IsSelectedLegalOrAnalytic) OnGenerateReport(card, e);
    }

    private void OnRootPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Clicks are ignored while the filter overlay is open.
        if (FilterOverlay.IsVisible) return;
        if (e.Source is not Visual source) return;

        var sel = RapportsCards.TarifSelectedCard;
        if (sel == null) return;

        // Clicks on the selected card or anything inside it keep the overlay expanded.
        if (sel == source || sel.IsVisualAncestorOf(source)) return;

        // Collapses only when a report name is shown.
        if (!string.IsNullOrEmpty(SelectReport.Text))
            OverlayExpand(false);
    }

    private void CompanyUrlButtonCardInfo_OnClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ReportsViewModel vm || !vm.IsSelectedPreferredAccountant)
            return;
        Button btn = CompanyUrlButtonCardInfo;
        // Without a URL the button is hidden rather than left clickable.
        if (string.IsNullOrEmpty(vm.PreferredAccountantUrl))
        {
            btn.IsVisible = false;
            return;
        }

        try
        {
            // UseShellExecute lets the shell open the URL in the default browser. A null process
            // means an already running browser took the URL.
            var p = Process.Start(new ProcessStartInfo
                {
                    FileName = vm.PreferredAccountantUrl,
                    UseShellExecute = true
                });
            btn.IsVisible = true;
            btn.IsEnabled = true;
        }
        catch (Exception ex)
        {
            // On failure the button is hidden and disabled, and the message carries both the URL
            // and the exception text.
            btn.IsEnabled = false;
            btn.IsVisible = false;
            TxtExportError.Text = Mon_Gestionnaire_Pro.Localization.Translations.Format(
                "OptionsView.BrowserFailed",
                vm.PreferredAccountantUrl,
                ex.Message);
        }
    }
}
