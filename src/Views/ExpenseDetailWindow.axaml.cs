/*
 * Shows one expense in a window. On Loaded it reads the expense by id without change tracking and
 * fills the header, the status badge and the field list, then previews its supporting document.
 * The click handlers use the _expense that LoadAsync stored, and do nothing while it is null. A
 * successful cancellation sets _changed, reloads the view and becomes the window's close result.
 * _isBusy keeps a second cancellation from starting while one is running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.Views
{
    /// <summary>
    /// Vue détaillée d'une dépense : champs, pièce justificative (prévisualisation/ouverture)
    /// et annulation.
    /// </summary>
    public partial class ExpenseDetailWindow : Window
    {
        /// <summary>
        /// Key that LoadAsync looks up. The parameterless constructor passes 0.
        /// </summary>
        private readonly int _expenseId;
        /// <summary>
        /// Export action supplied by the caller. When it is null, the export button does nothing.
        /// </summary>
        private readonly Func<Expense, Task>? _exportPdfAsync;

        /// <summary>
        /// Null until a load finds the expense, and it stays null if the id matches no row.
        /// </summary>
        private Expense? _expense;
        /// <summary>
        /// Set only after a successful cancellation. It is returned as the dialog result when the
        /// window closes.
        /// </summary>
        private bool _changed;
        private bool _isBusy;

        /// <summary>
        /// Chains with id 0 and no exporter.
        /// </summary>
        public ExpenseDetailWindow()
            : this(0, null)
        {
        }

        public ExpenseDetailWindow(int expenseId, Func<Expense, Task>? exportPdfAsync)
        {
            InitializeComponent();

            _expenseId = expenseId;
            _exportPdfAsync = exportPdfAsync;

            // Loading waits for Loaded so the named controls exist. LoadAsync catches its own
            // exceptions, so this async lambda does not throw.
            Loaded += async (_, _) => await LoadAsync();
        }

        /// <summary>
        /// Charge la dépense avec toutes les relations utiles (catégorie, fournisseur,
        /// compte de trésorerie, utilisateur) puis alimente la fiche de synthèse.
        /// </summary>
        private async Task LoadAsync()
        {
            try
            {
                // The same context also serves the debt query below, so it has to stay in scope
                // until the end of the method.
                await using var db = new AppDbContext();
                _expense = await db.Expenses
                    .AsNoTracking()
                    .Include(x => x.Category).ThenInclude(c => c.Account)
                    .Include(x => x.Supplier)
                    .Include(x => x.TreasuryAccount)
                    .Include(x => x.User)
                    .FirstOrDefaultAsync(x => x.Id == _expenseId);

                // When no row is found, the method shows an error and leaves the header and fields
                // unfilled.
                if (_expense is null)
                {
                    ShowError("Dépense introuvable.");
                    return;
                }
                var x = _expense;

                TxtTitle.Text = $"Dépense {x.Numero}";
                TxtSubtitle.Text = x.Libelle;
                TxtStatut.Text = x.StatutDisplay;
                // Brush.Parse throws on a colour string it cannot read. The outer catch then
                // reports the failure.
                TxtStatut.Foreground = Brush.Parse(x.StatutBadgeFg);
                BrdStatut.Background = Brush.Parse(x.StatutBadgeBg);

                var fields = new List<DetailField>
                {
                    new("Date", AppConfig.FormatDateTime(x.Date)),
                    new("Catégorie", x.Category?.DisplayText ?? "—"),
                    new("Libellé", x.Libelle),
                    new("Bénéficiaire", x.BeneficiaireDisplay),
                    new("N° de pièce", string.IsNullOrWhiteSpace(x.NumeroPiece) ? "—" : x.NumeroPiece),
                    new("Montant HT", x.FormattedHT),
                    new($"TVA récupérable ({x.TauxTVA:G29} %)", x.FormattedTVA),
                    new("Montant TTC", x.FormattedTTC),
                    new("Mode de règlement", x.ModeDisplay)
                };

                if (x.TreasuryAccount != null)
                {
                    fields.Add(new DetailField("Compte de trésorerie", x.TreasuryAccount.DisplayCodeAndName));
                }

                if (!string.IsNullOrWhiteSpace(x.Reference))
                {
                    fields.Add(new DetailField("Référence", x.Reference));
                }

                // For deferred payment, the window adds the due date and looks for the supplier
                // debt linked to this expense by source type and id. If no such debt exists, only
                // the due date is shown.
                if (x.ModeReglement == "APayer")
                {
                    fields.Add(new DetailField(
                        "Échéance",
                        x.DateEcheance.HasValue ? AppConfig.FormatDate(x.DateEcheance.Value) : "—"));

                    var debt = await db.SupplierDebts
                        .AsNoTracking()
                        .FirstOrDefaultAsync(d => d.SourceType == "Expense"
                                                  && d.SourceId == x.Id);
                    if (debt != null)
                    {
                        fields.Add(new DetailField("Déjà réglé", debt.FormattedDejaRegle));
                        fields.Add(new DetailField("Reste dû", debt.FormattedReste));
                    }
                }

                // The order of additions is the display order. Optional rows are inserted only
                // when they have content.
                fields.Add(new DetailField("Saisie par", x.User?.Nom ?? "—"));

                if (!string.IsNullOrWhiteSpace(x.Notes))
                {
                    fields.Add(new DetailField("Notes", x.Notes));
                }

                IcFields.ItemsSource = fields;

                // Cancellation is offered only for an expense that is not already cancelled, and
                // only to a logged-in user with expense management rights.
                BtnCancelExpense.IsVisible = !x.IsAnnulee
                                             && (CurrentSession.CurrentUser?.CanManageExpenses ?? false);

                ShowJustificatif(x);
            }
            catch (Exception ex)
            {
                // Any failure is logged and shown inline. Controls filled before the failure keep
                // their values.
                LoggerService.LogException(ex, "ExpenseDetailWindow.LoadAsync");
                ShowError($"Chargement impossible : {ex.Message}");
            }
        }

        /// <summary>
        /// Prévisualise la pièce justificative : image décodée, PDF mentionné avec
        /// bouton d'ouverture. Un fichier absent est signalé.
        /// </summary>
        private void ShowJustificatif(Expense x)
        {
            // The preview is hidden first so that a reload cannot leave an earlier image showing.
            BrdPreview.IsVisible = false;
            BtnOpenJustificatif.IsVisible = x.HasPieceJustificative;

            // A non-blank path with no usable file gets a distinct "file not found" message
            // instead of "no document attached".
            if (!x.HasPieceJustificative)
            {
                TxtJustificatif.Text = string.IsNullOrWhiteSpace(x.PieceJustificative)
                    ? "Aucune pièce justificative jointe."
                    : "Le fichier de la pièce justificative est introuvable.";
                return;
            }

            TxtJustificatif.Text = System.IO.Path.GetFileName(x.PieceJustificative);

            var extension = System.IO.Path.GetExtension(x.PieceJustificative);
            // A PDF gets only its file name and the open button, with no preview.
            if (extension.Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            try
            {
                using var stream = System.IO.File.OpenRead(x.PieceJustificative);
                // Decoding to a height of 520 pixels bounds memory for large photos. The width is
                // scaled in proportion.
                ImgPreview.Source = Bitmap.DecodeToHeight(stream, 520);
                BrdPreview.IsVisible = true;
            }
            catch (Exception ex)
            {
                // A decode failure is only logged. The file name and open button stay, and the
                // preview stays hidden.
                LoggerService.LogException(ex, "ExpenseDetailWindow.ShowJustificatif");
            }
        }

        private void OnOpenJustificatifClick(object? sender, RoutedEventArgs e)
        {
            try
            {
                // The flag is checked again at click time, because the expense may not have
                // loaded.
                if (_expense?.HasPieceJustificative ?? false)
                {
                    FileService.OpenFile(_expense.PieceJustificative);
                }
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "ExpenseDetailWindow.OnOpenJustificatifClick");
                ShowError($"Impossible d'ouvrir le fichier : {ex.Message}");
            }
        }

        /// <summary>
        /// An async void handler cannot pass exceptions to a caller, so every failure is caught and
        /// shown here.
        /// </summary>
        private async void OnExportPdfClick(object? sender, RoutedEventArgs e)
        {
            try
            {
                if (_expense != null && _exportPdfAsync != null)
                {
                    await _exportPdfAsync(_expense);
                }
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "ExpenseDetailWindow.OnExportPdfClick");
                ShowError($"Export PDF impossible : {ex.Message}");
            }
        }

        /// <summary>
        /// Annule la dépense via le service dédié (écriture contre-passée, entrée de
        /// caisse d'annulation si paiement comptant), puis recharge la vue.
        /// </summary>
        private async void OnCancelExpenseClick(object? sender, RoutedEventArgs e)
        {
            // Ignores the click while a cancellation is running or before an expense has loaded.
            if (_isBusy || _expense is null)
            {
                return;
            }

            var user = CurrentSession.CurrentUser;
            if (user is null)
            {
                return;
            }

            // The confirmation mentions the cash cancellation entry only for cash payments
            // ("Espèces").
            var cancelConfirm = $"Annuler la dépense {_expense.Numero} ({_expense.FormattedTTC}) ?\n\n" +
                                "Son écriture comptable sera contre-passée" +
                                (_expense.ModeReglement == "Espèces"
                                    ? " et une entrée de caisse d'annulation sera créée."
                                    : ".") +
                                "\nCette opération est définitive.";

            // The dialog is modal. A false result leaves the expense untouched.
            if (!await new ConfirmDialog(cancelConfirm).ShowDialog<bool>(this))
            {
                return;
            }

            _isBusy = true;
            try
            {
                await ExpenseService.CancelExpenseAsync(_expense.Id, user);
                // _changed is set before the reload, so the caller is still told of the
                // cancellation even if the reload fails.
                _changed = true;
                await LoadAsync();
            }
            catch (InvalidOperationException ex)
            {
                // Business-rule refusals from the service are shown as-is, without logging.
                ShowError(ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                // Permission refusals are shown the same way, also without logging.
                ShowError(ex.Message);
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "ExpenseDetailWindow.OnCancelExpenseClick");
                ShowError($"Annulation impossible : {ex.Message}");
            }
            finally
            {
                // Cleared in every case, so a later attempt is possible after a failure.
                _isBusy = false;
            }
        }

        private void OnCloseClick(object? sender, RoutedEventArgs e)
        {
            // Closing through the button reports whether a cancellation happened.
            Close(_changed);
        }

        protected override void OnClosing(WindowClosingEventArgs e)
        {
            base.OnClosing(e);

            // Une annulation survenue sans bouton « Fermer » doit quand même
            // notifier l'appelant pour rafraîchir sa liste.
            if (!e.IsProgrammatic && _changed)
            {
                // The close the user started is cancelled and replaced by a programmatic
                // Close(true). That second close is programmatic, so this branch does not run
                // again.
                e.Cancel = true;
                Close(true);
            }
        }

        private void ShowError(string message)
        {
            // The error appears inline in the window, not as a separate dialog.
            TxtError.Text = message;
            TxtError.IsVisible = true;
        }
    }
}
