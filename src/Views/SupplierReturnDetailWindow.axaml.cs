/*
 * Shows one supplier return. It is loaded from a fresh, untracked database context into header
 * texts, a field list, the sorted lines and a credit-note block, and the action buttons are then
 * shown or hidden from the return's state and the current user's rights. LoadAsync runs on Loaded
 * and again after a credit note is saved or the return is cancelled, so the screen is rebuilt from
 * the database rather than patched. _isBusy keeps the two dialog-based actions from overlapping,
 * and _changed makes closing report true to the caller once anything was saved. Both PDF buttons
 * delegate to callbacks passed to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.Views
{
    /// <summary>
    /// Fiche d'un retour fournisseur : articles retournés, date, motif, notes, puis l'avoir (crédit
    /// fournisseur) une fois saisi. « Annuler le retour » et « Enregistrer l'avoir » s'affichent tant que
    /// le retour est envoyé, « Avoir PDF » dès que l'avoir existe, chacun selon les droits de l'utilisateur.
    /// Le bouton « Bon de retour PDF » est toujours affiché.
    /// </summary>
    public partial class SupplierReturnDetailWindow : Window
    {
        /// <summary>
        /// The only key LoadAsync queries by; the parameterless constructor passes 0.
        /// </summary>
        private readonly int _returnId;
        private readonly Func<SupplierReturn, System.Threading.Tasks.Task>? _exportReturnPdfAsync;
        private readonly Func<SupplierCreditNote, System.Threading.Tasks.Task>? _exportCreditNotePdfAsync;

        /// <summary>
        /// Last loaded snapshot, null until a load finds the row; every action handler returns
        /// early while it is null.
        /// </summary>
        private SupplierReturn? _return;
        /// <summary>
        /// Set after a cancellation or a saved credit note, and read by both close paths to produce
        /// the dialog result.
        /// </summary>
        private bool _changed;
        /// <summary>
        /// Held for the whole dialog or service call, so a second click during that time is
        /// ignored.
        /// </summary>
        private bool _isBusy;

        /// <summary>Constructeur pour le designer XAML.</summary>
        public SupplierReturnDetailWindow() : this(0, null, null) { }

        public SupplierReturnDetailWindow(int returnId,
            Func<SupplierReturn, System.Threading.Tasks.Task>? exportReturnPdfAsync = null,
            Func<SupplierCreditNote, System.Threading.Tasks.Task>? exportCreditNotePdfAsync = null)
        {
            InitializeComponent();
            _returnId = returnId;
            _exportReturnPdfAsync = exportReturnPdfAsync;
            _exportCreditNotePdfAsync = exportCreditNotePdfAsync;
            // Loading waits for Loaded so the named controls exist; LoadAsync catches its own
            // exceptions, so the async lambda does not let them escape.
            Loaded += async (_, _) => await LoadAsync();
        }

        private async System.Threading.Tasks.Task LoadAsync()
        {
            try
            {
                var user = CurrentSession.CurrentUser;
                // One context per load, disposed when LoadAsync ends; it is passed to
                // ShowCreditNoteAsync so the extra queries run before disposal.
                await using var db = new AppDbContext();
                // Untracked read with every navigation the view and the credit-note block use; the
                // null-forgiving ThenInclude calls allow an optional reception or credit note.
                _return = await db.SupplierReturns.AsNoTracking()
                    .Include(r => r.Supplier).Include(r => r.User)
                    .Include(r => r.Reception).ThenInclude(rec => rec!.PurchaseOrder)
                    .Include(r => r.Lines).ThenInclude(l => l.Product)
                    .Include(r => r.Lines).ThenInclude(l => l.Variant)
                    .Include(r => r.Lines).ThenInclude(l => l!.SerialNumber)
                    .Include(r => r.CreditNote).ThenInclude(c => c!.Allocations)
                    .Include(r => r.CreditNote).ThenInclude(c => c!.User)
                    .FirstOrDefaultAsync(r => r.Id == _returnId);

                // Nothing below runs when the row is missing, so fields and buttons keep the state
                // they already had.
                if (_return == null)
                {
                    ShowError("Retour fournisseur introuvable.");
                    return;
                }

                var r = _return;
                TxtTitle.Text = "Retour " + r.Numero;
                TxtSubtitle.Text = $"{r.SupplierName} — {r.NombreArticles} article(s) — {r.FormattedMontantHTEstime} HT estimé";
                TxtStatut.Text = r.StatutDisplay;
                // An unparsable colour string makes Brush.Parse throw, which the catch below
                // reports.
                TxtStatut.Foreground = Brush.Parse(r.StatutBadgeFg);
                BrdStatut.Background = Brush.Parse(r.StatutBadgeBg);

                var fields = new List<DetailField>
                {
                    new("Date", AppConfig.FormatDateTime(r.Date)),
                    new("Fournisseur", r.SupplierName),
                    new("Motif", r.Motif)
                };
                // Optional texts are only listed when they contain something other than
                // whitespace.
                if (!string.IsNullOrWhiteSpace(r.Commentaire)) fields.Add(new("Commentaire", r.Commentaire));
                var reception = r.Reception;
                // The source reception appears only when both the reception and its purchase order
                // were loaded.
                if (reception?.PurchaseOrder != null)
                    fields.Add(new("Réception d'origine", $"Commande {reception.PurchaseOrder.Numero} du {AppConfig.FormatDate(reception.DateReception)}"));
                fields.Add(new("Envoyé par", r.User?.Nom ?? "—"));
                if (!string.IsNullOrWhiteSpace(r.Notes)) fields.Add(new("Notes", r.Notes));
                IcFields.ItemsSource = fields;

                // Sorting by product and then by Id keeps lines of the same product together in Id
                // order.
                IcLines.ItemsSource = r.Lines.OrderBy(l => l.ProductId).ThenBy(l => l.Id).ToList();

                await ShowCreditNoteAsync(db, r, user);

                // Cancelling and recording a credit note both need a sent return; the credit-note
                // PDF needs an existing note and the same right that unmasks its amounts.
                BtnCancelReturn.IsVisible = r.IsEnvoye && user?.CanCancelSupplierReturns == true;
                BtnCreditNote.IsVisible = r.IsEnvoye && user?.CanRecordSupplierCreditNotes == true;
                BtnCreditNotePdf.IsVisible = r.CreditNote != null && user?.CanViewSupplierCredits == true;
            }
            catch (Exception ex)
            {
                // Logged and shown in the window, which stays open.
                LoggerService.LogException(ex, "SupplierReturnDetailWindow.LoadAsync");
                ShowError("Chargement impossible : " + ex.Message);
            }
        }

        /// <summary>Bloc de l'avoir fournisseur (montants masqués si l'utilisateur n'a pas le droit de les voir).</summary>
        private async System.Threading.Tasks.Task ShowCreditNoteAsync(AppDbContext db, SupplierReturn r, User? user)
        {
            // Exactly one of the credit block and the placeholder text is visible.
            var note = r.CreditNote;
            IcCreditFields.IsVisible = note != null;
            TxtNoCreditNote.IsVisible = note == null;

            if (note == null)
            {
                // Only the status value "Annule" selects the cancellation message; every other
                // status without a note gets the pending-entry message.
                TxtNoCreditNote.Text = r.Statut == "Annule"
                    ? "Ce retour a été annulé : le stock et les numéros de série ont retrouvé leur état d'origine."
                    : "Aucun avoir enregistré pour ce retour. L'écriture comptable sera passée à l'enregistrement de l'avoir du fournisseur.";
                return;
            }

            var fields = new List<DetailField>
            {
                new("N° d'avoir", note.Numero),
                new("N° de l'avoir du fournisseur", note.NumeroFournisseur),
                new("Date de l'avoir", note.FormattedDate)
            };
            // Without the view right, only the number, supplier number and date stay; amounts,
            // allocations, refunds, author and notes are all skipped.
            if (user?.CanViewSupplierCredits != true)
            {
                fields.Add(new("Montants", "Masqués pour votre profil"));
                IcCreditFields.ItemsSource = fields;
                return;
            }
            fields.Add(new("Total HT", note.FormattedTotalHT));
            fields.Add(new("TVA", note.FormattedTotalTVA));
            fields.Add(new("Total TTC", note.FormattedTotalTTC));

            // Où le crédit a été imputé : chaque pièce est retrouvée par sa clé « type:id ».
            var debts = await db.SupplierDebts.AsNoTracking()
                .Where(d => d.SupplierId == r.SupplierId)
                .ToListAsync();
            // Two debts with the same Key would make ToDictionary throw, and LoadAsync's catch
            // would report it.
            var debtByKey = debts.ToDictionary(d => d.Key);
            foreach (var a in note.Allocations)
            {
                // The key has the form type:id, so SourceType "X" and SourceId 42 give "X:42".
                // When no debt matches, the line falls back to "#42" and the raw type "X".
                debtByKey.TryGetValue(a.SourceType + ":" + a.SourceId, out var d);
                fields.Add(new("Imputé sur",
                    $"{d?.Piece ?? ("#" + a.SourceId)} ({d?.NatureDisplay ?? a.SourceType}) : {AppConfig.FormatAmount(a.Montant)}"));
            }
            // Totals come from the note's own formatted properties, not from summing the
            // allocation lines above.
            fields.Add(new("Total imputé sur des dettes", note.FormattedMontantImpute));
            fields.Add(new("Crédit fournisseur non imputé", note.FormattedCreditNonImpute));

            // Les remboursements reçus qui ont aussitôt réduit cet avoir (les plus anciens d'abord).
            var refunds = await db.SupplierRefundsReceived.AsNoTracking()
                .Where(x => x.CreditNoteId == note.Id)
                .OrderBy(x => x.Date)
                .ToListAsync();
            // Each refund becomes its own row, oldest first as sorted by the query.
            foreach (var m in refunds)
                fields.Add(new("Remboursement reçu",
                    $"{m.Numero} du {m.FormattedDate} : {m.FormattedMontant} ({m.ModeDisplay}, réf. {m.Reference})"));

            fields.Add(new("Enregistré par", note.User?.Nom ?? "—"));
            if (!string.IsNullOrWhiteSpace(note.Notes)) fields.Add(new("Notes", note.Notes));
            IcCreditFields.ItemsSource = fields;
        }

        // ─── Actions ─────────────────────────────────────────────────────────

        private async void OnRegisterCreditNoteClick(object? sender, RoutedEventArgs e)
        {
            // The busy flag is set before the dialog opens and cleared in finally, even when the
            // dialog throws.
            if (_isBusy || _return == null) return;
            _isBusy = true;
            try
            {
                // The window reloads only when the dialog returns true; a cancelled dialog leaves
                // the screen and _changed as they were.
                var saved = await new SupplierCreditNoteWindow(_return.Id).ShowDialog<bool>(this);
                if (saved)
                {
                    _changed = true;
                    await LoadAsync();
                }
            }
            finally { _isBusy = false; }
        }

        /// <summary>Annule le retour (retour stock, retour défectueux, numéros de série).</summary>
        private async void OnCancelReturnClick(object? sender, RoutedEventArgs e)
        {
            if (_isBusy || _return == null) return;
            var user = CurrentSession.CurrentUser;
            // Without a session user the click does nothing, because the service call needs a
            // user.
            if (user == null) return;
            // The busy flag is only set after confirmation, so declining leaves the window idle.
            if (!await new ConfirmDialog("Annuler le retour " + _return.Numero + " ?\n\n" +
                    "Le stock, le stock défectueux et les numéros de série reviendront à leur état initial.")
                .ShowDialog<bool>(this)) return;
            _isBusy = true;
            try
            {
                // On success the return is rebuilt from the database, which also hides the two
                // buttons that need a sent status.
                await SupplierReturnService.CancelReturnAsync(_return.Id, user);
                _changed = true;
                await LoadAsync();
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is UnauthorizedAccessException)
            {
                // Expected business and rights errors show their message as is, without logging.
                ShowError(ex.Message);
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "SupplierReturnDetailWindow.OnCancelReturnClick");
                // Any other failure is logged before its message is shown.
                ShowError("Annulation impossible : " + ex.Message);
            }
            finally { _isBusy = false; }
        }

        private async void OnReturnPdfClick(object? sender, RoutedEventArgs e)
        {
            // Does nothing when no return is loaded or no export callback was supplied.
            try { if (_return != null && _exportReturnPdfAsync != null) await _exportReturnPdfAsync(_return); }
            catch (Exception ex) { LoggerService.LogException(ex, "SupplierReturnDetailWindow.OnReturnPdfClick"); ShowError("Export PDF impossible : " + ex.Message); }
        }

        private async void OnCreditNotePdfClick(object? sender, RoutedEventArgs e)
        {
            // Needs both a loaded credit note and a callback; otherwise the click has no effect.
            try { if (_return?.CreditNote != null && _exportCreditNotePdfAsync != null) await _exportCreditNotePdfAsync(_return.CreditNote); }
            catch (Exception ex) { LoggerService.LogException(ex, "SupplierReturnDetailWindow.OnCreditNotePdfClick"); ShowError("Export PDF de l'avoir impossible : " + ex.Message); }
        }

        /// <summary>
        /// The dialog result is true only if something was saved while the window was open.
        /// </summary>
        private void OnCloseClick(object? sender, RoutedEventArgs e) => Close(_changed);

        protected override void OnClosing(WindowClosingEventArgs e)
        {
            base.OnClosing(e);
            // A close from the title bar after a change is cancelled and reissued as Close(true),
            // so the caller still learns that data changed. The reissued close is programmatic, so
            // it passes straight through without looping.
            if (!e.IsProgrammatic && _changed)
            {
                e.Cancel = true;
                Close(true);
            }
        }

        /// <summary>
        /// The message stays visible; nothing else here hides it again.
        /// </summary>
        private void ShowError(string message)
        {
            TxtError.Text = message;
            TxtError.IsVisible = true;
        }
    }
}
