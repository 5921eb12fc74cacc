/*
 * Fills a help window for the login screen with version, support contacts and a website link, and
 * lets the user copy a text diagnostic. The constructor reads the values from AppInfo and wires
 * the buttons. The copy handler builds the text with the static BuildDiagnostic, using the
 * optional login view model and the window's render scaling. It then stores that text in
 * LastCopiedDiagnostic and places it on the clipboard. Errors from opening the site or copying are
 * logged, not rethrown.
 */
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Localization;
using Mon_Gestionnaire_Pro.ViewModels;
using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace Mon_Gestionnaire_Pro.Views;

/// <summary>
/// Accès aux informations utiles quand la connexion est impossible : version, moyen de
/// joindre le support et diagnostic à joindre à un courriel.
/// </summary>
public partial class LoginHelpWindow : Window
{
  /// <summary>Diagnostic copié dans le presse-papiers.</summary>
  public string? LastCopiedDiagnostic { get; private set; }

  /// <summary>Ouvre le centre d'aide.</summary>
  public Action? OpenHelpCenter { get; set; }

  /// <summary>
  /// Null when the parameterless constructor is used, in which case the diagnostic leaves out the
  /// database and cloud lines.
  /// </summary>
  private readonly LoginViewModel? _login;

  public LoginHelpWindow() : this(null) { }

  public LoginHelpWindow(LoginViewModel? login)
  {
    _login = login;
    // Must run before the named controls below are touched.
    InitializeComponent();

    VersionText.Text = $"Version {AppInfo.Version} • {AppInfo.Publisher}";

    SupportEmailText.Text = AppInfo.SupportEmail;
    SupportEmailText.IsVisible = !string.IsNullOrEmpty(AppInfo.SupportEmail);
    SupportPhoneText.Text = AppInfo.SupportPhone;
    SupportPhoneText.IsVisible = !string.IsNullOrEmpty(AppInfo.SupportPhone);
    // The fallback text appears only when both the email and the phone are null or empty.
    NoContactText.IsVisible = !SupportEmailText.IsVisible && !SupportPhoneText.IsVisible;
    WebsiteText.Text = AppInfo.WebsiteUrl;

    WebsiteButton.Click += (_, _) =>
    {
      try
      {
        // UseShellExecute lets the operating system open the URL with its default handler.
        Process.Start(new ProcessStartInfo { FileName = AppInfo.WebsiteUrl, UseShellExecute = true });
      }
      catch (Exception ex)
      {
        LoggerService.LogException(ex, "LoginHelpWindow.OpenWebsite");
      }
    };

    CopyDiagnosticButton.Click += OnCopyDiagnostic;

    HelpCenterButton.Click += (_, _) => OpenHelpCenter?.Invoke();
    CloseButton.Click += (_, _) => Close();
  }

  /// <summary>
  /// The try/catch keeps exceptions inside this async void handler.
  /// </summary>
  private async void OnCopyDiagnostic(object? sender, RoutedEventArgs e)
  {
    try
    {
      LastCopiedDiagnostic = BuildDiagnostic(_login, RenderScaling);
      // With no clipboard, the text is still stored and the confirmation still shown.
      if (Clipboard != null)
        await Clipboard.SetTextAsync(LastCopiedDiagnostic);
      CopiedText.IsVisible = true;
    }
    catch (Exception ex)
    {
      LoggerService.LogException(ex, "LoginHelpWindow.CopyDiagnostic");
    }
  }

  /// <summary>
  /// Construit le diagnostic recopiable.
  /// </summary>
  public static string BuildDiagnostic(LoginViewModel? login, double scaling)
  {
    var sb = new StringBuilder();
    sb.AppendLine("Mon Gestionnaire Pro — diagnostic (écran de connexion)");
    sb.AppendLine($"Généré le : {DateTime.Now:dd/MM/yyyy HH:mm}");
    sb.AppendLine($"Version : {AppInfo.Version} (mise à jour du {AppInfo.BuildDateDisplay})");
    sb.AppendLine($"Version du schéma : {50}");
    sb.AppendLine($"Mode : {(AppEnvironment.IsFormation ? "formation" : "base réelle")}");
    sb.AppendLine($"Système : {RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture})");
    sb.AppendLine($"Environnement .NET : {RuntimeInformation.FrameworkDescription}");
    sb.AppendLine($"Langue du système : {CultureInfo.CurrentUICulture.Name} ; langue du logiciel : {LocalizationService.Instance.CurrentLanguage}");
    // The scaling factor is shown as a percentage, so 1.25 prints "125 %".
    sb.AppendLine($"Mise à l'échelle de l'écran : {scaling * 100:0} %");
    if (login != null)
    {
      // The database line is added only when a local database exists, but the cloud line is added
      // for any non-null login.
      if (login.HasLocalDatabase)
        sb.AppendLine($"État du système : {login.DatabaseStatusText}");
      sb.AppendLine(login.CloudStatusText);
    }
    return sb.ToString();
  }
}
