/*
 * Shows the terms of use, either as a read-only notice or as a gate that records the user's
 * acceptance. The constructor reads the rich terms text, splits it into segments and renders each
 * one as a styled run. If the text block has no inline collection, it shows plain text instead,
 * and if reading fails, it shows an error message. When acceptance is required, the accept handler
 * saves the flag, timestamp and app version, writes an audit entry and sets Accepted before
 * closing, so callers can read Accepted once the window has closed.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Localization;
using Mon_Gestionnaire_Pro.Services.ProjectSupport;

namespace Mon_Gestionnaire_Pro.Views;

public partial class TermsWindow : Window
{
    /// <summary>
    /// Shared by all instances: each brush matches one TermsTextKind in the constructor's switch,
    /// and NormalBrush covers every other kind.
    /// </summary>
    private static readonly IBrush TitleBrush = SolidColorBrush.Parse("#0F172A");
    private static readonly IBrush SectionBrush = SolidColorBrush.Parse("#1E3A8A");
    private static readonly IBrush ImportantBrush = SolidColorBrush.Parse("#B91C1C");
    private static readonly IBrush NormalBrush = SolidColorBrush.Parse("#334155");

    /// <summary>
    /// Stays false unless the accept button is clicked with the box checked, so closing the window
    /// any other way leaves it false.
    /// </summary>
    public bool Accepted { get; private set; }

    /// <summary>
    /// The parameterless form opens the read-only variant, which has only a close button.
    /// </summary>
    public TermsWindow() : this(requireAcceptance: false)
    {
    }

    /// <param name="requireAcceptance">Quand true, affiche les boutons "Accepter / Refuser" au lieu de "Fermer".</param>
    public TermsWindow(bool requireAcceptance)
    {
        InitializeComponent();

        // Only the banner is switched here for English; otherwise its text is left unchanged.
        if (LocalizationService.Instance.IsEnglish)
        {
            ImportantNoticeBanner.Text = "Essential clauses, warranty disclaimers, liability exclusions and legal obligations are highlighted in red below.";
        }

        try
        {
            var raw = ProjectSupportService.ReadTermsOfUseRich();
            var inlines = TermsText.Inlines;
            if (inlines != null)
            {
                // Clearing first drops any inlines already present, so only the parsed segments
                // are shown.
                inlines.Clear();
                foreach (var segment in ProjectSupportService.ParseTermsSegments(raw))
                {
                    var run = new Avalonia.Controls.Documents.Run(segment.Text);
                    switch (segment.Kind)
                    {
                        case TermsTextKind.DocumentTitle:
                            run.Foreground = TitleBrush;
                            run.FontWeight = FontWeight.Bold;
                            run.FontSize = 14d;
                            break;
                        case TermsTextKind.SectionHeader:
                            run.Foreground = SectionBrush;
                            run.FontWeight = FontWeight.Bold;
                            run.FontSize = 13d;
                            break;
                        case TermsTextKind.Important:
                            run.Foreground = ImportantBrush;
                            run.FontWeight = FontWeight.Bold;
                            break;
                        default:
                            run.Foreground = NormalBrush;
                            break;
                    }
                    inlines.Add(run);
                }
            }
            else
            {
                // Without an inline collection, the text is shown as plain text from
                // StripHighlightMarkers, so all styling is lost.
                TermsText.Text = ProjectSupportService.StripHighlightMarkers(raw);
            }
        }
        catch (Exception ex)
        {
            // Any failure while reading or parsing is logged and replaced by a fixed French
            // message, and the buttons below are still wired up.
            LoggerService.LogException(ex, "TermsWindow");
            TermsText.Text = "Les conditions d'utilisation n'ont pas pu être lues. Réinstallez le logiciel.";
        }

        if (requireAcceptance)
        {
            NormalActionPanel.IsVisible = false;
            AcceptanceActionPanel.IsVisible = true;
            SubtitleText.Text = LocalizationService.Instance.IsEnglish
                ? "To use Mon Gestionnaire Pro, you must read and unreservedly accept these Terms of Use."
                : "Pour utiliser Mon Gestionnaire Pro, vous devez lire et accepter sans réserve les présentes conditions d'utilisation.";

            RefuseButton.Click += (_, _) =>
            {
                Accepted = false;
                Close();
            };

            AcceptButton.Click += (_, _) =>
            {
                // If the box is unchecked or null, clicking accept does nothing and the window
                // stays open.
                if (AcceptCheckBox.IsChecked == true)
                {
                    Accepted = true;
                    AppConfig.TermsAccepted = true;
                    // The round-trip "o" format keeps the local offset, and the same values go to
                    // SaveKeys so that the in-memory config matches the saved keys.
                    AppConfig.TermsAcceptedDate = DateTime.Now.ToString("o");
                    AppConfig.TermsAcceptedVersion = AppInfo.Version;
                    AppConfig.SaveKeys(null!,
                        ("TermsAccepted", "True"),
                        ("TermsAcceptedDate", AppConfig.TermsAcceptedDate),
                        ("TermsAcceptedVersion", AppConfig.TermsAcceptedVersion));
                    AuditService.Log("Securite", "TERMS_ACCEPTED",
                        "Conditions d'utilisation et CLUF acceptés par l'utilisateur (version " + AppInfo.Version + ").",
                        null, null, null, null, null);
                    Close();
                }
            };
        }
        else
        {
            NormalActionPanel.IsVisible = true;
            AcceptanceActionPanel.IsVisible = false;
            CloseButton.Click += (_, _) => Close();
        }
    }
}
