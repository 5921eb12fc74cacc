/*
 * Fills the About window with the version details and the company settings from AppConfig, and
 * wires its buttons to the website, data folder, help and terms windows. All values are read once
 * in the constructor, so later AppConfig changes only show in a newly created window. The copy
 * button calls the replaceable DiagnosticProvider, keeps its result in LastCopiedDiagnostic, puts
 * it on the clipboard, and reports success or failure in CopiedText.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Distribution;

namespace Mon_Gestionnaire_Pro.Views;

/// <summary>
/// Fenetre A propos : identite du logiciel, entreprise utilisatrice et
/// informations de support.
/// </summary>
public partial class AboutWindow : Window
{
    /// <summary>
    /// Dernier rapport de diagnostic copie dans le presse-papiers.
    /// </summary>
    public string? LastCopiedDiagnostic { get; private set; }

    /// <summary>
    /// Fournisseur du rapport de diagnostic copie dans le presse-papiers.
    /// </summary>
    public Func<string> DiagnosticProvider { get; set; } = () => SupportService.BuildDiagnostic(null, null);

    public AboutWindow()
    {
        // The named controls used below are only set once InitializeComponent has loaded the XAML,
        // so this must run first.
        InitializeComponent();

        ProductNameText.Text = "Mon Gestionnaire Pro";
        VersionText.Text     = $"Version {AppInfo.Version}";

        VersionValueText.Text     = AppInfo.Version;
        WebsiteButton.Click += (_, _) =>
        {
            try
            {
                // UseShellExecute lets the operating system open the URL with its default handler.
                // A failure is only logged, so the window stays open.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName        = "https://www.erp-bureau.example/",
                    UseShellExecute = true,
                });
            }
            catch (Exception ex) { LoggerService.LogException(ex, "AboutWindow.OpenWebsite"); }
        };
        BuildDateText.Text        = AppInfo.BuildDateDisplay;
        SchemaText.Text           = 50.ToString();
        PublisherText.Text        = AppInfo.Publisher;
        CompanyNameText.Text      = string.IsNullOrWhiteSpace(AppConfig.CompanyName)
            ? "Entreprise non renseignée"
            : AppConfig.CompanyName;

        FormeJuridiqueText.Text          = AppConfig.FormeJuridique;
        // The legal form line is hidden when it is blank, so it leaves no empty gap.
        FormeJuridiqueText.IsVisible     = !string.IsNullOrWhiteSpace(AppConfig.FormeJuridique);

        SecteurActiviteText.Text = AppConfig.SecteurActivite;

        AdresseText.Text = AppConfig.Adresse;

        // Blank values are dropped before joining. With a phone and an email but no website, this
        // gives "phone  •  email", and with none it gives an empty string.
        ContactText.Text = string.Join("  •  ",
            new[] { AppConfig.Telephone, AppConfig.Email, AppConfig.SiteWeb }
                .Where(v => !string.IsNullOrWhiteSpace(v)));

        // Each tax identifier gets its label only when it has a value, so a missing RCCM leaves
        // just "NCC : …".
        FiscaliteText.Text = string.Join("  •  ",
            new[]
            {
                string.IsNullOrWhiteSpace(AppConfig.Rccm) ? null : $"RCCM : {AppConfig.Rccm}",
                string.IsNullOrWhiteSpace(AppConfig.Ncc)  ? null : $"NCC : {AppConfig.Ncc}"
            }.Where(v => v != null)!);

        CloseButton.Click += (_, _) => Close();
        OpenDataFolderButton.Click += (_, _) => BackupService.OpenDataDirectory();
        // Help opens as an owned, non-modal window, while Terms is modal and blocks this window.
        HelpButton.Click += (_, _) => new HelpCenterWindow().Show(this);
        TermsButton.Click += (_, _) => new TermsWindow().ShowDialog(this);

        CopyDiagnosticButton.Click += async (_, _) =>
        {
            try
            {
                // The report is stored before the clipboard write, so it is kept even when no
                // clipboard exists or the write fails.
                LastCopiedDiagnostic = DiagnosticProvider();
                if (Clipboard is not null)
                    await Clipboard.SetTextAsync(LastCopiedDiagnostic);
                CopiedText.Text = "Informations copiées dans le presse-papiers.";
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "AboutWindow.CopyDiagnostic");
                CopiedText.Text = "La copie a échoué : réessayez.";
            }
            // The status line is shown on both the success and the failure path.
            CopiedText.IsVisible = true;
        };
    }
}
