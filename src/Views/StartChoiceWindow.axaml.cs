/*
 * Runs a two-step start window: the user first accepts the terms, then picks how to start. Both
 * steps share one window, and ShowChoice switches which panel, subtitle and navigation button are
 * shown. A language change in the combo box is applied and saved at once. Picking a route passes
 * it to the Chosen callback and closes the window. If the terms were already accepted, the window
 * opens on the choice step.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Mon_Gestionnaire_Pro.Services.Distribution;
using Mon_Gestionnaire_Pro.Services.Localization;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class StartChoiceWindow : Window
    {
        /// <summary>
        /// Stays true until the constructor has set the combo box index, so OnLanguageChanged
        /// ignores that programmatic change.
        /// </summary>
        private bool _initializing = true;

        public Action<StartRoute>? Chosen { get; set; }
        public bool IsChoiceVisible => ChoicePanel.IsVisible;

        public StartChoiceWindow()
        {
            InitializeComponent();
            LanguageComboBox.SelectedIndex = LocalizationService.Instance.IsEnglish ? 1 : 0;
            _initializing = false;
            ShowChoice(FirstRunService.TermsPreAccepted);
        }
        private void ShowChoice(bool choice)
        {
            // Each element of one step takes the opposite visibility of its counterpart, so only
            // one step shows at a time.
            TermsSubtitle.IsVisible = TermsPanel.IsVisible = NextButton.IsVisible = !choice;
            ChoiceSubtitle.IsVisible = ChoicePanel.IsVisible = BackButton.IsVisible = choice;
        }
        private void OnLanguageChanged(object? sender, SelectionChangedEventArgs e)
        {
            // Pendant l'initialisation, on ne change pas la langue (elle est déjà la bonne) ; on
            // attend que l'utilisateur la choisisse pour l'appliquer immédiatement.
            if (_initializing)
                return;

            var en = LanguageComboBox.SelectedIndex == 1;
            LocalizationService.Instance.SetLanguage(en ? "English" : "Français", persist: true);
        }

        private void OnOpenTerms(object? sender, RoutedEventArgs e) => new TermsWindow(false).Show(this);

        public void OnNext(object sender, RoutedEventArgs e)
        {
            // Avant de passer au choix, l'utilisateur doit accepter les CGU ; l'acceptation est
            // alors enregistrée.
            if (TermsCheckBox.IsChecked != true)
                return;
            // Acceptance is recorded only once the box is checked, and going Back does not undo
            // it.
            FirstRunService.RecordTermsAcceptance();
            ShowChoice(true);
        }

        private void OnBack(object? sender, RoutedEventArgs e) => ShowChoice(false);

        private void OnManage(object? sender, RoutedEventArgs e) => Choose(StartRoute.NouvelleInstallation);
        private void OnAccount(object? sender, RoutedEventArgs e) => Choose(StartRoute.CompteExistant);
        private void OnConsult(object? sender, RoutedEventArgs e) => Choose(StartRoute.Consultation);
        private void OnRestore(object? sender, RoutedEventArgs e) => Choose(StartRoute.RestaurationFichier);

        private void Choose(StartRoute route)
        {
            // The callback runs before Close, so the caller gets the route while the window is
            // still open.
            Chosen?.Invoke(route);
            Close();
        }
    }
}
