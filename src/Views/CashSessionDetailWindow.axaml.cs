using Avalonia.Controls;
using Avalonia.Interactivity;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Pos;

namespace Mon_Gestionnaire_Pro.Views;

/// <summary>
/// Fenêtre de détail d'une session de caisse.
/// Affiche les statistiques ligne à ligne, le rapprochement détaillé, la TVA, et propose l'export PDF des rapports X/Z.
/// </summary>
public partial class CashSessionDetailWindow : Window
{
    private readonly CashSession _session;
    private readonly bool _canViewExpected;

    /// <summary>
    /// Constructeur sans état (pour le designer et ressources XAML).
    /// </summary>
    public CashSessionDetailWindow() : this(new CashSession(), true)
    {
    }

    /// <summary>
    /// Constructeur de paramétrage de la vue détaillée.
    /// </summary>
    /// <param name="session">Session de caisse sélectionnée dans la liste.</param>
    /// <param name="canViewExpected">Droit d'affichage du montant théorique caisse.</param>
    public CashSessionDetailWindow(CashSession session, bool canViewExpected)
    {
        InitializeComponent();
        _session = session;
        _canViewExpected = canViewExpected;

        // Loading waits until the window is opened so that the named controls exist; the async
        // void handler relies on the catch in LoadDetailAsync to avoid unobserved errors.
        Opened += async (_, _) =>
        {
            await LoadDetailAsync();
        };
    }

    /// <summary>
    /// Charge toutes les métriques financières de la session sélectionnée depuis le service.
    /// </summary>
    private async Task LoadDetailAsync()
    {
        try
        {
            var response = await CashRegisterService.GetSessionDetailAsync(_session.Id);
            // A null response means the session was not found; all other fields stay at their XAML
            // defaults.
            if (response == null)
            {
                TxtError.Text = "Session de caisse introuvable.";
                TxtError.IsVisible = true;
                return;
            }

            var session = response.Session;

            // 1. En-tête et titres
            TxtTitle.Text = $"{session.RegisterDisplay} — Session {session.Numero}";
            BrdStatus.Background = Avalonia.Media.Brush.Parse(session.StatutBadgeBg);
            TxtStatus.Text = session.IsOpen ? "Ouverte" : "Clôturée";
            TxtStatus.Foreground = Avalonia.Media.Brush.Parse(session.StatutBadgeFg);

            // The closing part of the subtitle is always appended, even for an open session.
            TxtSubtitle.Text = $"Ouverte par {session.CaissierNom} le {session.FormattedDateOuverture} • " +
                             $"Clôturée par {session.ClotureParNom} ({session.FormattedDateCloture})";

            // The notes line stays hidden when notes are empty or whitespace, because it is only
            // ever made visible here.
            if (!string.IsNullOrWhiteSpace(session.Notes))
            {
                TxtNotes.Text = "Notes : " + session.Notes;
                TxtNotes.IsVisible = true;
            }

            // 2. Boutons d'exportation
            BtnExportA4.Content = session.IsOpen ? "Rapport X (A4)" : "Rapport Z (A4)";

            // 3. Synthèse des ventes
            TxtFond.Text = session.FormattedFondCaisse;
            TxtSalesTotal.Text = AppConfig.FormatAmount(response.TotalSalesTTC);
            TxtSalesCount.Text = $"{response.ValidSalesCount} vente(s)";

            // Counted cash exists only after closing; an open session shows a dash.
            if (!session.IsOpen)
            {
                TxtCounted.Text = session.FormattedEspecesComptees;
            }
            else
            {
                TxtCounted.Text = "—";
            }

            // 4. Rapprochement (selon les droits)
            CardExpected.IsVisible = _canViewExpected;
            CardEcart.IsVisible = _canViewExpected;

            if (_canViewExpected)
            {
                // Expected cash comes from the live figure in the response rather than a stored
                // value, so it stays current while the session is still open.
                TxtExpected.Text = AppConfig.FormatAmount(response.LiveExpectedCash);
                // While the session is open there is no count yet, so no difference is shown and a
                // neutral grey is used instead of the badge colour.
                TxtEcart.Text = session.IsOpen ? "—" : session.FormattedEcart;
                TxtEcart.Foreground = Avalonia.Media.Brush.Parse(session.IsOpen ? "#64748B" : session.EcartBadgeFg);
            }

            // 5. Remplissage des tableaux
            GridSales.ItemsSource = response.Sales;
            GridMovements.ItemsSource = response.Movements;
            GridVat.ItemsSource = response.VatBreakdown;
            GridCounting.ItemsSource = response.CountingRows;
            GridCreditNotes.ItemsSource = response.CreditNotes;

            // Columns 2 and 4 are hidden by position for users without the right to see expected
            // cash; reordering the grid columns in the XAML would expose the wrong data, and the
            // count guard only skips hiding when fewer than five columns exist.
            if (GridNonCash.Columns.Count >= 5)
            {
                GridNonCash.Columns[2].IsVisible = _canViewExpected;
                GridNonCash.Columns[4].IsVisible = _canViewExpected;
            }

            GridNonCash.ItemsSource = response.NonCashReconciliationRows;

            // 6. Journal de risques / anomalies de la session
            var riskSummary = response.RiskSummary;
            TxtRiskHeadline.Text = riskSummary.HeadlineText;
            TxtRiskBreakdown.Text = $"Lignes retirées : {riskSummary.LineRemovedCount} ({riskSummary.FormattedLineRemovedAmount}) • " +
                                    $"Paniers vidés : {riskSummary.CartClearedCount} ({riskSummary.FormattedCartClearedAmount}) • " +
                                    $"Qtés réduites : {riskSummary.QtyDecreasedCount} • " +
                                    $"Tiroir hors vente : {riskSummary.DrawerOpenManualCount} • " +
                                    $"Réimpressions : {riskSummary.TicketReprintCount} • " +
                                    $"Alertes doublon réf. : {riskSummary.DuplicateRefAttemptCount}";
            GridRiskEvents.ItemsSource = riskSummary.Events;
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "CashSessionDetailWindow.LoadDetailAsync");
            TxtError.Text = "Erreur lors du chargement : " + ex.Message;
            TxtError.IsVisible = true;
        }
    }

    /// <summary>
    /// Déclenche l'export Rapport X/Z au format A4.
    /// </summary>
    private void OnExportA4Click(object? sender, RoutedEventArgs e)
    {
        ExportReport(false);
    }

    /// <summary>
    /// Déclenche l'export Rapport X/Z au format ticket thermique 80mm.
    /// </summary>
    private void OnExport80mmClick(object? sender, RoutedEventArgs e)
    {
        ExportReport(true);
    }

    /// <summary>
    /// Génère et ouvre le rapport PDF X ou Z.
    /// </summary>
    /// <param name="isTicket80mm">True pour le format ticket 80mm, False pour format A4.</param>
    private void ExportReport(bool isTicket80mm)
    {
        try
        {
            var reportsDir = Path.Combine(AppConfig.DataDirectory, "reports");
            if (!Directory.Exists(reportsDir))
            {
                Directory.CreateDirectory(reportsDir);
            }

            // The X/Z choice reads the _session passed to the constructor, not the freshly loaded
            // session, so a session closed after the window opened still exports as an X report
            // here.
            bool isOpen = _session.IsOpen;
            string prefix = isOpen ? "RapportX" : "RapportZ";
            string suffix = isTicket80mm ? "80mm" : "A4";
            // Slashes in the session number would be read as directory separators, so they are
            // replaced. A session with the same number and format overwrites its earlier report
            // file.
            string fileName = $"{prefix}_{_session.Numero.Replace('/', '_')}_{suffix}.pdf";
            string filePath = Path.Combine(reportsDir, fileName);

            if (isTicket80mm)
            {
                if (isOpen)
                {
                    // The expected-cash right is passed on so the PDF follows the same visibility
                    // rule as the window.
                    PdfExportService.GenerateXReportTicket80mmPdf(_session, filePath, _canViewExpected);
                }
                else
                {
                    PdfExportService.GenerateZReportTicket80mmPdf(_session, filePath, _canViewExpected);
                }
            }
            else
            {
                if (isOpen)
                {
                    PdfExportService.GenerateXReportA4Pdf(_session, filePath, _canViewExpected);
                }
                else
                {
                    PdfExportService.GenerateZReportA4Pdf(_session, filePath, _canViewExpected);
                }
            }

            // The file is opened only after generation succeeds; any exception goes to the shared
            // error text.
            FileService.OpenFile(filePath);
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "CashSessionDetailWindow.ExportReport");
            TxtError.Text = "Erreur d'export : " + ex.Message;
            TxtError.IsVisible = true;
        }
    }

    /// <summary>
    /// Ferme la fenêtre.
    /// </summary>
    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
