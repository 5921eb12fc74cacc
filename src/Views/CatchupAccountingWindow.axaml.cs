/*
 * Lets the user pick a start date, shows how many operations from that date still need accounting
 * entries, and then posts them. The constructor sets a default date and starts a first preview.
 * The refresh button reloads the preview through the accounting service, and the execute button
 * runs the backfill with the current user's id. On success the window closes with true and sets
 * CatchupCompleted. Cancel closes it with false.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Views;

public partial class CatchupAccountingWindow : Window
{
    /// <summary>
    /// Set only after BackfillFromDateAsync returns, so a caller reading it after the dialog closes
    /// knows entries were posted even if it ignores the Close result.
    /// </summary>
    public bool CatchupCompleted { get; private set; }

    /// <summary>
    /// Passing null makes the other constructor fall back to January 1 of the current year.
    /// </summary>
    public CatchupAccountingWindow() : this(null)
    {
    }

    public CatchupAccountingWindow(DateTime? initialDate)
    {
        InitializeComponent();

        var defaultStart = initialDate ?? new DateTime(DateTime.Today.Year, 1, 1);
        // The date picker works with DateTimeOffset, so the local DateTime is wrapped before it is
        // assigned.
        DpStartDate.SelectedDate = new DateTimeOffset(defaultStart);

        // The preview task is discarded so the constructor does not block. Service errors are
        // caught inside RefreshPreviewAsync and shown in the status text.
        _ = RefreshPreviewAsync();
    }

    private async System.Threading.Tasks.Task RefreshPreviewAsync()
    {
        // This uses the same January 1 fallback as the constructor. Taking .Date removes the time
        // part, so only the calendar day is sent.
        DateTime startD = DpStartDate.SelectedDate.HasValue
            ? DpStartDate.SelectedDate.Value.DateTime.Date
            : new DateTime(DateTime.Today.Year, 1, 1);

        try
        {
            var preview = await Services.AccountingService.PreviewCatchupAsync(startD);

            TxtVentesCount.Text = preview.VentesCount.ToString();
            TxtPaiementsCount.Text = preview.PaiementsCount.ToString();
            TxtReceptionsCount.Text = preview.ReceptionsCount.ToString();
            TxtCaisseCount.Text = preview.MouvementsCaisseCount.ToString();

            // When there is nothing left to post, a green confirmation is shown instead of the
            // counts breakdown.
            if (preview.TotalOperations == 0)
            {
                TxtStatusMessage.Text = "Toutes les opérations depuis cette date sont déjà comptabilisées.";
                TxtStatusMessage.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#15803D"));
            }
            else
            {
                // The four credit-note and refund counts are added together. For example, 2+1+0+0
                // gives 3, which adds ", 3 avoir(s) et remboursement(s)". A total of 0 leaves that
                // clause out.
                int avoirsTotal = preview.AvoirsCount + preview.RemboursementsCount
                                  + preview.AvoirsFournisseursCount + preview.RemboursementsFournisseursCount;
                TxtStatusMessage.Text =
                    $"{preview.TotalOperations} opération(s) à comptabiliser (dont {preview.DepensesCount} dépense(s), {preview.ReglementsFournisseursCount} règlement(s) fournisseur(s){(avoirsTotal > 0 ? $", {avoirsTotal} avoir(s) et remboursement(s)" : string.Empty)}).";
                TxtStatusMessage.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#0369A1"));
            }
        }
        catch (Exception ex)
        {
            TxtStatusMessage.Text = "Erreur : " + ex.Message;
            TxtStatusMessage.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#DC2626"));
        }
    }

    private async void OnRefreshPreviewClick(object? sender, RoutedEventArgs e)
    {
        await RefreshPreviewAsync();
    }

    private async void OnExecuteClick(object? sender, RoutedEventArgs e)
    {
        DateTime startD = DpStartDate.SelectedDate.HasValue
            ? DpStartDate.SelectedDate.Value.DateTime.Date
            : new DateTime(DateTime.Today.Year, 1, 1);

        // Execute stays disabled while the backfill runs. It is enabled again only on failure, so
        // it cannot be started twice.
        BtnExecute.IsEnabled = false;
        TxtStatusMessage.Text = "Comptabilisation en cours... Veuillez patienter.";
        TxtStatusMessage.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#0369A1"));

        try
        {
            // If no session user is set, the entries are attributed to user id 1.
            int userId = Common.CurrentSession.CurrentUser?.Id ?? 1;
            int inserted = await Services.AccountingService.BackfillFromDateAsync(startD, userId);

            // The flag is set before the delay, so it is already true if the window closes during
            // the pause.
            CatchupCompleted = true;
            TxtStatusMessage.Text = $"Succès : {inserted} écriture(s) comptable(s) générée(s) sans doublon.";
            TxtStatusMessage.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#15803D"));

            // Laisser 1.2 s pour lire le message, puis fermer
            await System.Threading.Tasks.Task.Delay(1200);
            Close(true);
        }
        catch (Exception ex)
        {
            // The inner exception's message is added to the text when there is one.
            string rootMsg = ex.InnerException is not null ? ex.Message + " (" + ex.InnerException.Message + ")" : ex.Message;
            TxtStatusMessage.Text = "Erreur : " + rootMsg;
            TxtStatusMessage.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#DC2626"));
            BtnExecute.IsEnabled = true;
        }
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        // CatchupCompleted stays false on this path.
        Close(false);
    }
}
