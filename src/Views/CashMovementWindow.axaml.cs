using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.MiscOperations;

namespace Mon_Gestionnaire_Pro.Views;

public partial class CashMovementWindow : Window
{
    private readonly CashSession _session;
    private decimal _expectedCash;
    private bool _canViewExpected;
    private bool _isSubmitting;

    /// <summary>Mouvement de caisse créé à la validation (null si l'utilisateur a annulé).</summary>
    public CashMovement? CreatedMovement { get; private set; }

    /// <summary>
    /// These constructors use the active session, and the type defaults to an entry.
    /// </summary>
    public CashMovementWindow()
        : this(CashRegisterService.GetActiveSession() ?? new CashSession(), "Entree")
    {
    }

    public CashMovementWindow(string defaultType)
        : this(CashRegisterService.GetActiveSession() ?? new CashSession(), defaultType)
    {
    }

    private string _currentType = "Entree";

    public CashMovementWindow(CashSession session, string defaultType)
    {
        InitializeComponent();
        // A missing session falls back to an empty CashSession, so the window still opens.
        // Movements are then recorded against that empty session's Id.
        _session = session ?? new CashSession();
        InitWindow(defaultType);
    }

    private void InitWindow(string type)
    {
        TxtSessionSubtitle.Text = $"Session N° {_session.Numero} ({_session.CaissierNom})";

        // Le solde en espèces n'est calculé ici que pour l'affichage, réservé aux rôles autorisés :
        // administrateur et comptable voient le solde réel ;
        // vendeur (et tout autre rôle) ne voit ni le montant ni le libellé du solde en espèces.
        var user = CurrentSession.CurrentUser;
        // Only administrators and the "Comptable" role may see the expected cash. For every other
        // role the balance is never read here and stays at 0, which is used for display only and
        // not for the withdrawal limit.
        _canViewExpected = user is not null && (user.IsAdmin || user.Role == "Comptable");
        _expectedCash = _canViewExpected
            ? CashRegisterService.ComputeExpectedCash(_session.Id)
            : 0m;

        // Any value other than "Sortie", including null, opens the window as an entry.
        if (type == "Sortie")
        {
            SetType("Sortie");
        }
        else
        {
            SetType("Entree");
        }

        // Liaisons événements visibilité dynamique Dépense / Acompte client
        CmbMotif.SelectionChanged += (s, e) => { UpdateCategorieDepenseVisibility(); };
        CmbClientAcompte.SelectionChanged += (s, e) => UpdateAcompteDisponible();

        // Gestion des raccourcis clavier de validation rapide
        TxtMontant.KeyDown += (s, e) =>
        {
            if (e.Key == Key.Enter)
            {
                TxtLibelle.Focus();
            }
        };

        TxtLibelle.KeyDown += (s, e) =>
        {
            if (e.Key == Key.Enter)
            {
                // Pressing Enter in the label field submits the form, just like the submit button.
                OnSubmitClick(this, new Avalonia.Interactivity.RoutedEventArgs());
            }
        };

        // Définir le focus initial sur la saisie du montant
        this.Loaded += (s, e) => TxtMontant.Focus();
    }

    private void UpdateCategorieDepenseVisibility()
    {
        // Pas de sélecteur de catégorie ici : le bloc catégorie de dépense reste masqué.
        PnlCategorieDepense.IsVisible = false;

        bool isAcompteClient = CashMovementMotif.RequiresCustomer(CmbMotif.SelectedItem?.ToString());
        PnlClientAcompte.IsVisible = isAcompteClient;
        // Customers are loaded only once, the first time a deposit reason is chosen, and are not
        // reloaded on later changes. Inactive customers and the walk-in cash customer are excluded
        // because a deposit has to belong to a named account.
        if (isAcompteClient && CmbClientAcompte.ItemsSource == null)
        {
            try
            {
                using var db = new AppDbContext();
                CmbClientAcompte.ItemsSource = db.Customers
                    .OrderBy(c => c.Nom)
                    .Where(c => c.Actif)
                    .AsEnumerable()
                    .Where(c => !c.IsClientComptant)
                    .ToList();
            }
            catch (Exception ex)
            {
                // A loading failure is shown to the user but does not block the window. Submitting
                // with a deposit reason will then stop at the missing-customer check.
                TxtError.Text = ex.Message;
                TxtError.IsVisible = true;
            }
        }
        UpdateAcompteDisponible();

        // Indique clairement le comportement du bouton de validation pour une dépense :
        // s'il faut saisir dans « Opérations diverses » (Administrateur) ou soumettre une « Nouvelle dépense »
        // (Vendeur, qui passe ensuite par l'autorisation administrateur).
        if (_currentType == "Sortie")
        {
            // The button label follows the route the submit will actually take. Administrators
            // allowed into "Opérations diverses" are sent there, and everyone else gets the
            // expense form that goes through administrator approval.
            BtnSubmit.Content = IsExpenseMotif
                ? (MiscOperationService.CanUse(CurrentSession.CurrentUser)
                    ? "Saisir dans « Opérations diverses »"
                    : "Ouvrir le formulaire « Nouvelle dépense »")
                : "Enregistrer la sortie";
        }
    }

    /// <summary>Solde d'acompte disponible du client sélectionné, affiché à l'utilisateur.</summary>
    private async void UpdateAcompteDisponible()
    {
        TxtAcompteDispo.Text = string.Empty;
        // The balance is looked up only for a visible customer panel with a selected customer. The
        // text is cleared first so that a previous customer's balance never stays on screen.
        if (!PnlClientAcompte.IsVisible || CmbClientAcompte.SelectedItem is not Customer customer)
        {
            return;
        }

        try
        {
            await using var db = new AppDbContext();
            var dispo = await AccountingService.GetCustomerAdvanceBalanceAsync(db, customer.Id);
            TxtAcompteDispo.Text = $"Acompte disponible : {AppConfig.FormatAmount(dispo)}";
        }
        catch
        {
            // Indication optionnelle : on ignore silencieusement toute erreur de lecture.
        }
    }

    private void SetType(string type)
    {
        _currentType = type;

        bool isVendeur = CurrentSession.CurrentUser?.Role == "Vendeur";

        if (type == "Entree")
        {
            TxtTitle.Text = "Entrée de caisse";
            IconEntree.IsVisible = true;
            IconSortie.IsVisible = false;
            BrdIcon.Background = Avalonia.Media.Brush.Parse("#DCFCE7");
            
            BtnTypeEntree.Background = Avalonia.Media.Brush.Parse("#DCFCE7");
            BtnTypeEntree.Foreground = Avalonia.Media.Brush.Parse("#15803D");
            BtnTypeEntree.FontWeight = Avalonia.Media.FontWeight.Bold;
            BtnTypeSortie.Background = Avalonia.Media.Brushes.Transparent;
            BtnTypeSortie.Foreground = Avalonia.Media.Brush.Parse("#64748B");
            BtnTypeSortie.FontWeight = Avalonia.Media.FontWeight.Medium;

            CmbMotif.ItemsSource = CashMovementMotif.MotifsEntree;
            // Selecting the first reason also fires SelectionChanged, which refreshes the customer
            // panel and the button label for the new list.
            CmbMotif.SelectedIndex = 0;

            TxtDispoSortie.IsVisible = false;
            BrdAuthNotice.IsVisible = false;

            BtnSubmit.Content = "Enregistrer l'entrée";
        }
        else
        {
            TxtTitle.Text = "Sortie de caisse";
            IconEntree.IsVisible = false;
            IconSortie.IsVisible = true;
            BrdIcon.Background = Avalonia.Media.Brush.Parse("#FEE2E2");

            BtnTypeSortie.Background = Avalonia.Media.Brush.Parse("#FEE2E2");
            BtnTypeSortie.Foreground = Avalonia.Media.Brush.Parse("#DC2626");
            BtnTypeSortie.FontWeight = Avalonia.Media.FontWeight.Bold;
            BtnTypeEntree.Background = Avalonia.Media.Brushes.Transparent;
            BtnTypeEntree.Foreground = Avalonia.Media.Brush.Parse("#64748B");
            BtnTypeEntree.FontWeight = Avalonia.Media.FontWeight.Medium;

            CmbMotif.ItemsSource = CashMovementMotif.MotifsSortie;
            CmbMotif.SelectedIndex = 0;

            // La disponibilité en espèces n'est affichée que pour les rôles autorisés (admin/comptable).
            if (_canViewExpected)
            {
                TxtDispoSortie.Text = $"Espèces dispo : {AppConfig.FormatAmount(_expectedCash)}";
                TxtDispoSortie.IsVisible = true;
            }
            else
            {
                TxtDispoSortie.Text = string.Empty;
                TxtDispoSortie.IsVisible = false;
            }
            BrdAuthNotice.IsVisible = isVendeur;

            BtnSubmit.Content = "Enregistrer la sortie";
        }

        // This call comes last because it can overwrite the button label set above when the
        // selected reason is an expense.
        UpdateCategorieDepenseVisibility();
    }

    private void OnSelectEntree(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        SetType("Entree");
    }

    private void OnSelectSortie(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        SetType("Sortie");
    }

    private async void OnSubmitClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_isSubmitting)
        {
            return;
        }
        TxtError.IsVisible = false;

        // Dépense : pas de saisie libre, toujours passer par le formulaire Dépenses
        // « Opérations diverses » réservé aux admins (ou bouton « Nouvelle dépense » pour les vendeurs,
        // qui passera ensuite par l'autorisation administrateur existante).
        if (IsExpenseMotif)
        {
            // An expense withdrawal creates no movement here. The window closes with no result and
            // only this flag set, and the caller is expected to open the expense form. The flag is
            // checked before the user, amount and label, so an expense can be handed over with
            // those fields empty.
            ExpenseFormRequested = true;
            Close();
            return;
        }

        var user = CurrentSession.CurrentUser;
        if (user == null)
        {
            TxtError.Text = "Utilisateur non connecté.";
            TxtError.IsVisible = true;
            return;
        }

        // Both normal and non-breaking spaces are removed so that grouped input such as "12 500"
        // parses as 12500. A "," is read as the decimal point, like ".", and parsing then uses the
        // invariant culture.
        var montantStr = (TxtMontant.Text ?? string.Empty).Replace(" ", "").Replace("\u00A0", "").Replace(",", ".").Trim();
        // Zero, negative and unparsable amounts are all rejected with the same message.
        if (!decimal.TryParse(montantStr, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var montant) || montant <= 0)
        {
            TxtError.Text = "Veuillez saisir un montant supérieur à 0.";
            TxtError.IsVisible = true;
            return;
        }

        var libelle = TxtLibelle.Text?.Trim();
        if (string.IsNullOrWhiteSpace(libelle))
        {
            TxtError.Text = "Le libellé du mouvement est obligatoire.";
            TxtError.IsVisible = true;
            TxtLibelle.Focus();
            return;
        }

        // If no reason is selected, the movement is recorded under "Autre".
        var motif = CmbMotif.SelectedItem?.ToString() ?? "Autre";
        string? categorieDepense = null;
        int? customerId = null;
        // Les dépenses passent obligatoirement par le formulaire des dépenses (vérifié en tête
        // de méthode) : cette fenêtre ne gère pas ce motif directement.
        if (CashMovementMotif.RequiresCustomer(motif))
        {
            if (CmbClientAcompte.SelectedItem is not Customer acompteClient)
            {
                TxtError.Text = "Choisissez le client concerné par l'acompte.";
                TxtError.IsVisible = true;
                return;
            }
            customerId = acompteClient.Id;
        }

        _isSubmitting = true;
        try
        {
            int? authId = null; // Autorisation administrateur pour les sorties de caisse

            if (_currentType == "Sortie")
            {
                // Only the "Vendeur" role needs approval. Any other signed-in role withdraws
                // directly, and authId stays null for it.
                if (user.Role == "Vendeur")
                {
                    var admin = await new AdminAuthorizationWindow(
                        $"Sortie de caisse de {AppConfig.FormatAmount(montant)} [{motif} - {libelle}] initiée par le vendeur {user.Nom}.")
                        .ShowDialog<User?>(this);

                    // A null result means the administrator dialog was closed or the approval was
                    // refused. The withdrawal is then dropped and the window stays open so the
                    // entry can be retried.
                    if (admin == null)
                    {
                        TxtError.Text = "Sortie annulée : autorisation administrateur refusée ou non accordée.";
                        TxtError.IsVisible = true;
                        return;
                    }
                    authId = admin.Id;
                }

                // Le montant maximal d'une sortie est toujours contrôlé ici, même si le solde calculé
                // n'est pas affiché à l'utilisateur pour les rôles non privilégiés.
                _expectedCash = CashRegisterService.ComputeExpectedCash(_session.Id);
                // The balance is recomputed here rather than trusting the value read when the
                // window opened, so movements recorded since then are counted. The check runs for
                // every role, including those whose cash balance is hidden, and the error text
                // reveals the balance only to roles allowed to see it.
                if (montant > _expectedCash)
                {
                    TxtError.Text = _canViewExpected
                        ? $"Le montant ({AppConfig.FormatAmount(montant)}) ne peut pas dépasser les espèces attendues en caisse ({AppConfig.FormatAmount(_expectedCash)})."
                        : $"Le montant ({AppConfig.FormatAmount(montant)}) dépasse les espèces disponibles en caisse.";
                    TxtError.IsVisible = true;
                    return;
                }
            }

            var mov = await CashRegisterService.AddMovementAsync(_session.Id, user.Id, _currentType, montant, motif, libelle, authId, categorieDepense, null, customerId);
            CreatedMovement = mov;
            Close(CreatedMovement);
        }
        catch (Exception ex)
        {
            Services.LoggerService.LogException(ex, "CashMovementWindow.OnSubmitClick");
            TxtError.Text = ex.Message;
            TxtError.IsVisible = true;
        }
        finally
        {
            _isSubmitting = false;
        }
    }

    /// <summary>
    /// Indique que le motif « Dépense » a été choisi : la fenêtre se ferme sans créer de mouvement
    /// afin que l'appelant ouvre le formulaire de saisie des dépenses.
    /// </summary>
    public bool ExpenseFormRequested { get; private set; }

    /// <summary>
    /// This is true only for the "Dépense" reason on a withdrawal. Entries never hand over to the
    /// expense form.
    /// </summary>
    private bool IsExpenseMotif
        => _currentType == "Sortie" && CmbMotif.SelectedItem?.ToString() == "Dépense";

    private void OnCancelClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // On cancel the result and the created movement are both null, so the caller cannot tell a
        // cancel apart from an expense hand-over except through ExpenseFormRequested.
        CreatedMovement = null;
        Close(null);
    }
}
