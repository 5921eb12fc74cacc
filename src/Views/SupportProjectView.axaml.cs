/*
 * Connects the view to a SupportProjectViewModel each time the data context changes. It subscribes
 * to property changes so the intro Markdown is redrawn, and gives the view model clipboard-copy
 * and PDF-save callbacks that need the hosting top level. If the data context is any other object,
 * nothing is wired and the intro is left as it was.
 */
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Help;
using Mon_Gestionnaire_Pro.ViewModels;
using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace Mon_Gestionnaire_Pro.Views
{
    /// <summary>
    /// Vue « Soutenir le projet » : soutien en ligne avec QR code, coordonnées
    /// de virement copiables et exportables en PDF, suivi du soutien et texte
    /// d'introduction en Markdown. L'en-tête affiche un bandeau quand le service
    /// est indisponible et un avertissement contre la fraude.
    /// </summary>
    public partial class SupportProjectView : UserControl
    {
        private SupportProjectViewModel? _viewModel;

        public SupportProjectView()
        {
            InitializeComponent();
        }

        protected override void OnDataContextChanged(EventArgs e)
        {
            base.OnDataContextChanged(e);

            // Unsubscribe from the previous view model first, so one that has been replaced no
            // longer triggers redraws of this view.
            if (_viewModel is not null)
            {
                _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            }

            _viewModel = DataContext as SupportProjectViewModel;
            if (_viewModel is null)
            {
                return;
            }

            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
            // The ??= keeps any callbacks the view model already holds; only unset ones get this
            // view's implementations.
            _viewModel.CopyTextAsync ??= CopyAsync;
            _viewModel.SavePdfAsync ??= SavePdfAsync;
            ShowIntro();
        }

        private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(SupportProjectViewModel.IntroMarkdown))
            {
                ShowIntro();
            }
        }

        private void ShowIntro()
        {
            string? markdown = _viewModel?.IntroMarkdown;
            // Null, empty or whitespace Markdown clears the content instead of building an empty
            // document.
            IntroContent.Content = string.IsNullOrWhiteSpace(markdown)
                ? null
                : MarkdownPresenter.Build(Markdown.Parse(markdown), false);
        }

        private async Task CopyAsync(string text)
        {
            // When the view has no top level, the copy silently does nothing.
            IClipboard? clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard is not null)
            {
                await clipboard.SetTextAsync(text);
            }
        }

        private async Task<bool> SavePdfAsync(string defaultName, Action<string> export)
        {
            // Saving needs an owning Window; in any other top level, or none, it returns false
            // without exporting.
            if (TopLevel.GetTopLevel(this) is not Window owner)
            {
                return false;
            }

            // Without a view model, null is passed in place of the message callback.
            return await FileService.SaveAndOpenPdfAsync(
                owner, defaultName, export, _viewModel?.ShowMessageAsync);
        }
    }
}
