/*
 * Handles keyboard shortcuts, validation and saving for the expense creation window, and builds
 * the row layout for the expense list. F10 runs ValidateAsync and Escape closes the window with a
 * false result. ValidateAsync needs a session user, checks the built request, asks for an
 * administrator when a user without expense rights pays in cash, saves through ExpenseService,
 * then closes with true. The _isSaving flag and the disabled button stop a second save from
 * starting while one is running. BuildExpenseRow returns a four-column grid whose text comes from
 * bindings on its DataContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using System;
using System.Threading.Tasks;

namespace Mon_Gestionnaire_Pro.Views
{
    // ============================================================
    // ExpenseWindow — Fenêtre de création d'une dépense
    // ============================================================
    public partial class ExpenseWindow : Window
    {
        protected override async void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);

            if (e.Key == Key.F10)
            {
                // Marked handled before the await, so the key goes no further while validation
                // runs.
                e.Handled = true;
                await ValidateAsync();
            }
            else if (e.Key == Key.Escape)
            {
                // False tells the caller that no expense was created; Escape is not marked
                // handled.
                Close(false);
            }
        }

        private async Task ValidateAsync()
        {
            // Blocks a repeated F10 or click during a save; the flag is only set once every check
            // has passed.
            if (_isSaving)
                return;

            // Clears the last message so only the current failure is shown.
            HideError();

            var user = CurrentSession.CurrentUser;
            if (user == null)
            {
                ShowError("Aucun utilisateur connecté.");
                return;
            }

            // Checks run in this order: category, then label, then amount. The first failure shows
            // one message and stops.
            var request = BuildRequest();

            // A CategoryId of 0 counts as no category chosen.
            if (request.CategoryId == 0)
            {
                ShowError("Choisissez une catégorie de dépense.");
                return;
            }

            if (string.IsNullOrWhiteSpace(request.Libelle))
            {
                ShowError("Le libellé de la dépense est obligatoire.");
                TxtLibelle.Focus();
                return;
            }

            // Zero and negative amounts, such as 0 or -5, are refused.
            if (request.MontantHT <= 0m)
            {
                ShowError("Saisissez un montant HT supérieur à 0.");
                TxtMontantHT.Focus();
                return;
            }

            // Both are set before the first await, and the finally block restores them on every
            // exit, including a refused authorization.
            _isSaving = true;
            BtnValidate.IsEnabled = false;

            try
            {
                // Une dépense en espèces saisie sans droit de gestion exige l'accord d'un administrateur
                if (!user.CanManageExpenses && request.ModeReglement == "Espèces")
                {
                    // This amount is only used in the text of the authorization prompt.
                    var amount = ExpenseService.ComputeAmounts(Math.Round(request.MontantHT), request.TauxTVA).Item2;

                    var admin = await new AdminAuthorizationWindow(
                            $"Dépense en espèces de {AppConfig.FormatAmount(amount)} [{request.Libelle.Trim()}] saisie par {user.Nom}.")
                        .ShowDialog<User>(this);

                    // Null means the dialog closed without an administrator approving.
                    if (admin == null)
                    {
                        ShowError("Dépense annulée : autorisation administrateur refusée ou non accordée.");
                        return;
                    }

                    // The approving administrator's id goes with the request to
                    // CreateExpenseAsync.
                    request.AutoriseParUserId = admin.Id;
                }

                // CreatedExpense stays readable by the caller after Close(true).
                CreatedExpense = await ExpenseService.CreateExpenseAsync(request, user, null);

                await new ConfirmDialog(
                        $"Dépense {CreatedExpense.Numero} de {CreatedExpense.FormattedTTC} enregistrée.", true)
                    .ShowDialog<bool>(this);

                // The window only closes once the confirmation dialog has been dismissed.
                Close(true);
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is UnauthorizedAccessException)
            {
                // These two exception types carry messages meant for the user, so they are shown
                // as they are. Any other exception is logged with its location and shown with a
                // prefix.
                ShowError(ex.Message);
            }
            catch (Exception ex)
            {
                LoggerService.LogException(ex, "ExpenseWindow.ValidateAsync");
                ShowError("Erreur lors de l'enregistrement de la dépense : " + ex.Message);
            }
            finally
            {
                _isSaving = false;
                BtnValidate.IsEnabled = true;
            }
        }

        // Ligne de la liste des dépenses : libellé, détail, montant HT, montant TTC
        private static Grid BuildExpenseRow()
        {
            // The two star columns split the leftover width equally, and the amounts get 110 px
            // each. For example, a 600 px row gives 190 px to each text column.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(1, GridUnitType.Star),
                    new ColumnDefinition(1, GridUnitType.Star),
                    new ColumnDefinition(110, GridUnitType.Pixel),
                    new ColumnDefinition(110, GridUnitType.Pixel)
                },
                Margin = new Thickness(0, 3, 0, 3)
            };

            var libelle = new TextBlock
            {
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(libelle, 0);
            // A binding with no source reads the row's DataContext, so the grid works for any item
            // that has these property names.
            libelle.Bind(TextBlock.TextProperty, new Binding("Libelle"));
            // The resource observable updates the colour whenever the theme resource changes.
            libelle.Bind(TextBlock.ForegroundProperty, libelle.GetResourceObservable("TextPrimary"));
            grid.Children.Add(libelle);

            var detail = new TextBlock
            {
                FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(detail, 1);
            detail.Bind(TextBlock.TextProperty, new Binding("CategoryName"));
            detail.Bind(TextBlock.ForegroundProperty, detail.GetResourceObservable("TextSecondary"));
            grid.Children.Add(detail);

            var montantHT = new TextBlock
            {
                FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            // Amounts are right-aligned so their digits line up across rows.
            Grid.SetColumn(montantHT, 2);
            montantHT.Bind(TextBlock.TextProperty, new Binding("FormattedHT"));
            montantHT.Bind(TextBlock.ForegroundProperty, montantHT.GetResourceObservable("TextPrimary"));
            grid.Children.Add(montantHT);

            var montantTTC = new TextBlock
            {
                FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            Grid.SetColumn(montantTTC, 3);
            montantTTC.Bind(TextBlock.TextProperty, new Binding("FormattedTTC"));
            montantTTC.Bind(TextBlock.ForegroundProperty, montantTTC.GetResourceObservable("TextPrimary"));
            grid.Children.Add(montantTTC);

            return grid;
        }
    }
}
