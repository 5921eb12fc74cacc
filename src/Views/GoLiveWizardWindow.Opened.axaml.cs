/*
 * When the window opens, loads its view model if not yet loaded, and logs any failure.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;

public partial class GoLiveWizardWindow : Window
{
    protected override async void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        try
        {
            // This pattern is false when _viewModel is null, so nothing loads then.
            if (_viewModel is { IsLoaded: false })
                await _viewModel.LoadAsync();
        }
        catch (Exception ex)
        {
            Services.LoggerService.LogException(ex, "GoLiveWizardWindow.OnOpened");
        }
    }
}
