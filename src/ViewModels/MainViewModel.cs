using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Catalog;
using Mon_Gestionnaire_Pro.Services.Cloud;
using Mon_Gestionnaire_Pro.Services.Fiscal;
using Mon_Gestionnaire_Pro.Services.MiscOperations;
using Mon_Gestionnaire_Pro.Services.Reports;

namespace Mon_Gestionnaire_Pro.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    // --- Cloud : voyant de connexion (Lot 4.5) ---
    // Pastille discrète dans la barre latérale, à côté de la roue dentée : gris = non
    // jumelé / hors ligne, orange = connexion, vert = en service.
    [ObservableProperty] private bool _isCloudIndicatorVisible;
    [ObservableProperty] private string _cloudIndicatorColor = "#94A3B8";
    [ObservableProperty] private string _cloudIndicatorTooltip = string.Empty;

    // --- Cloud : bandeau de connectivité (Bloc 1 — Commandement vivant) ---
    // Bandeau discret en haut de la zone de contenu : "Mode hors ligne" en permanence
    // tant que l'on n'a pas de connectivité, avec un bouton Réessayer ; puis "Connexion
    // rétablie" en vert quelques secondes au retour (v1.5.4).
    public const string OfflineBannerColor = "#323232";
    public const string OnlineBannerColor = "#15803D";
    public static readonly TimeSpan OnlineBannerDuration = TimeSpan.FromSeconds(4);

    [ObservableProperty] private bool _isConnectivityBannerVisible;
    [ObservableProperty] private bool _isConnectivityBannerOnline;
    [ObservableProperty] private string _connectivityBannerBackground = OfflineBannerColor;
    private DispatcherTimer? _connectivityBannerTimer;

    /// <summary>
    /// Minuteur périodique de traitement fiscal pendant la session (Lot 3B.2B) : tous
    /// les 5 minutes, en plus des déclencheurs événementiels (démarrage, reconnexion,
    /// réseau rétabli). <c>FiscalCertificationService.Kick</c> est sûr à tout instant
    /// et ne lance rien sans file en attente ni internet.
    /// </summary>
    private DispatcherTimer? _fiscalTimer;

    /// <summary>
    /// L'opérateur a fermé le bandeau hors ligne : reste masqué jusqu'au retour de la
    /// connectivité (pas de flash "connexion rétablie").
    /// </summary>
    private bool _offlineBannerDismissed;

    /// <summary>
    /// Branche les changements d'état du moteur de synchro cloud, marshalés sur le thread UI.
    /// </summary>
    private void WireCloudIndicator()
    {
        // Cloud events can arrive on a background thread, so each handler is posted to the UI
        // thread before it touches bound properties.
        CloudSync.StatusChanged += status => Dispatcher.UIThread.Post(() => ApplyCloudStatus(status));
        CloudSync.DataPulled += outcome => Dispatcher.UIThread.Post(() => ApplyCloudPullOutcome(outcome));
        CloudSync.ConnectivityChanged += online => Dispatcher.UIThread.Post(() => ApplyConnectivityChange(online));
        // The current state is applied at once, since no event will fire for a state that already
        // holds when the handlers are attached.
        ApplyCloudStatus(CloudSync.Status);
        if (CloudSync.IsOffline) ApplyConnectivityChange(online: false);
        WireFiscalQueue();
    }

    /// <summary>
    /// File fiscale locale (Lot 3B.2B, LOI n° 2024-09 du 26 juin 2024) : traitement
    /// au démarrage, au retour de connectivité, au retour réseau et toutes les 5
    /// minutes pendant la session. Un échec de traitement n'affecte jamais la saisie
    /// — la vente reste enregistrée localement.
    /// </summary>
    private void WireFiscalQueue()
    {
        // One run is triggered at startup, then on each return of connectivity or network, and
        // then every 5 minutes. The handlers are attached here and never removed.
        FiscalCertificationService.Kick();
        CloudSync.ConnectivityChanged += online =>
        {
            if (online) FiscalCertificationService.Kick();
        };
        // NetworkAvailabilityChanged can be raised off the UI thread. Kick is called from that
        // thread directly.
        NetworkChange.NetworkAvailabilityChanged += (_, e) =>
        {
            if (e.IsAvailable) FiscalCertificationService.Kick();
        };
        _fiscalTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
        _fiscalTimer.Tick += (_, _) => FiscalCertificationService.Kick();
        _fiscalTimer.Start();
    }

    /// <summary>
    /// Fait évoluer le bandeau de connectivité. Hors ligne : bandeau fixe "Mode
    /// hors ligne" avec le bouton Réessayer (tant que le réseau manque). De retour en
    /// ligne : bandeau vert "Connexion rétablie" quelques secondes.
    /// </summary>
    public void ApplyConnectivityChange(bool online)
    {
        // Any pending auto-hide is stopped first, so that the timer cannot hide a banner that has
        // just switched back to offline.
        _connectivityBannerTimer?.Stop();
        if (!IsCloudPairedForBanner())
        {
            // Un poste non jumelé n'est jamais en "mode hors ligne" : pas de bandeau.
            IsConnectivityBannerVisible = false;
            return;
        }
        if (online)
        {
            // "Connexion rétablie" ne s'affiche que si le bandeau hors ligne était
            // visible (sinon : passage en boucle sans coupure, à ne pas signaler).
            bool showConnected = (IsConnectivityBannerVisible && !IsConnectivityBannerOnline) || _offlineBannerDismissed;
            _offlineBannerDismissed = false;
            if (!showConnected)
            {
                IsConnectivityBannerVisible = false;
                return;
            }
            IsConnectivityBannerOnline = true;
            ConnectivityBannerBackground = OnlineBannerColor;
            IsConnectivityBannerVisible = true;
            // The timer is created once and reused. Restarting it gives a fresh 4 second window on
            // each reconnection.
            _connectivityBannerTimer ??= CreateConnectivityBannerTimer();
            _connectivityBannerTimer.Start();
        }
        else
        {
            // A new outage cancels an earlier dismissal, so the offline banner always appears
            // again.
            _offlineBannerDismissed = false;
            IsConnectivityBannerOnline = false;
            ConnectivityBannerBackground = OfflineBannerColor;
            IsConnectivityBannerVisible = true;
        }
    }

    private DispatcherTimer CreateConnectivityBannerTimer()
    {
        var timer = new DispatcherTimer { Interval = OnlineBannerDuration };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            // The banner is hidden only if it is still in the online state. If it went back
            // offline during the 4 seconds, the offline banner stays.
            if (IsConnectivityBannerOnline) IsConnectivityBannerVisible = false;
        };
        return timer;
    }

    /// <summary>
    /// Le bandeau de connectivité ne concerne que les postes jumelés au cloud : un
    /// poste non jumelé (jamais connecté, ou entreprise supprimée de la console) n'est
    /// pas "hors ligne". Hors formation, <c>CloudInstallation.Current</c> démarre à
    /// vide tant qu'il n'a pas été rechargé depuis le disque.
    /// </summary>
    private static bool IsCloudPairedForBanner()
    {
        CloudInstallation ins = CloudInstallation.Current;
        // The file on disk must exist. Current alone is not enough, since it can be empty before
        // it is reloaded. A revoked installation counts as unpaired.
        return File.Exists(CloudInstallation.FilePath) && ins.IsPaired && !ins.Revoked;
    }

    /// <summary>
    /// Bouton "Réessayer" du bandeau hors ligne : wake-up immédiat du moteur de
    /// synchro (backoff remis à zéro). Le bandeau passera seul en état "Connexion
    /// rétablie" en vert quand une itération de synchro aura réussi.
    /// </summary>
    [RelayCommand]
    private void RetryCloudConnection()
    {
        CloudSync.Wake();
    }

    /// <summary>
    /// Le bandeau de connectivité peut être fermé temporairement par l'opérateur
    /// (Bloc 2) : il revient dès que l'état change (perte ou retour de connectivité).
    /// </summary>
    [RelayCommand]
    private void DismissConnectivityBanner()
    {
        _connectivityBannerTimer?.Stop();
        // Only dismissing the offline state is remembered. That way the return online still shows
        // "Connexion rétablie".
        if (!IsConnectivityBannerOnline) _offlineBannerDismissed = true;
        IsConnectivityBannerVisible = false;
    }

    private void ApplyCloudPullOutcome(CloudPullOutcome outcome)
    {
        // Revocation is checked first and returns at once, so none of the reloads below run for a
        // session that is closing.
        if (outcome.CurrentUserRevoked)
        {
            // Compte retiré côté serveur pendant la session : même fermeture de session
            // que sur retrait manuel de la console.
            CurrentSession.Logout();
            RequestLogoutAction?.Invoke();
            return;
        }

        if (outcome.CompanyChanged)
        {
            OnPropertyChanged(nameof(CompanyName));
            OnPropertyChanged(nameof(CompanyLogoPath));
            OnPropertyChanged(nameof(HasCompanyLogo));
            OnPropertyChanged(nameof(WindowTitle));
            // Identité entreprise / logo sur les pages Paramètres & Utilisateurs.
            Settings.RefreshCompanyDisplay();
        }

        if (outcome.DocumentSettingsChanged)
            Settings.RefreshDocumentsDisplay();

        // Articles / stock : LoadProducts recalcule la valeur du stock, le tableau complet
        // et les indicateurs ; Stock et POS sont rechargés aussi pour ne pas garder
        // d'articles périmés en vente.
        if (outcome.ProductsUpserted > 0 || outcome.StockUpserted > 0)
        {
            LoadProducts();
            POS.ReloadProducts();
            Stock.ReloadAllAsync();
        }

        if (outcome.CustomersUpserted > 0)
        {
            Customers.LoadAllDataAsync();
            POS.LoadCustomers();
        }

        if (outcome.SuppliersUpserted > 0)
            Suppliers.LoadSuppliersAsync();

        // Ventes, documents commerciaux ou avoirs venus du cloud : on rafraîchit les
        // listes et les documents de la page Ventes.
        if (outcome.SalesUpserted > 0 || outcome.SalesDocumentsUpserted > 0 || outcome.CreditNotesUpserted > 0)
            Sales.RefreshAll();

        if (outcome.PurchasesUpserted > 0)
        {
            Purchases.LoadPurchases();
            Purchases.RefreshFinanceTabs();
        }

        // Sales and credit notes also move the cash, so the Cash page reloads for them as well as
        // for cash changes.
        if (outcome.CashUpserted > 0 || outcome.SalesUpserted > 0 || outcome.CreditNotesUpserted > 0)
            Cash.LoadDataAsync();

        if (outcome.AccountingUpserted > 0)
            Accounting.RefreshAllDataAsync();

        if (outcome.MiscOperationsUpserted > 0)
        {
            MiscOperationService.NotifyChanged();
            MiscOperations.LoadAsync();
        }

        if (outcome.HasDataChanges)
        {
            // The snapshot cache is cleared before reloading, otherwise the dashboard would show
            // stale figures.
            DashboardViewModel.InvalidateSnapshotCache();
            Dashboard.LoadDashboard();
        }

        // Utilisateurs/permissions poussés depuis la console : recharge la liste.
        if (outcome.UsersUpdated > 0)
            Settings.LoadUsers();

        // Choix du mode cloud poussé depuis la console : recharge la page Commissionnement.
        if (outcome.CommissioningChanged || outcome.CurrentUserUpdated != null)
            Commissioning.LoadAsync();
    }

    private void ApplyCloudStatus(CloudStatus status)
    {
        CloudInstallation ins = CloudInstallation.Current;
        // The indicator needs only pairing. A revoked installation still shows the pastille,
        // unlike the banner.
        IsCloudIndicatorVisible = File.Exists(CloudInstallation.FilePath) && ins.IsPaired;
        CloudIndicatorColor = CloudSettingsViewModel.ColorFor(status.State);

        // Bloc 4 (v1.6.3) : le bandeau "Mode hors ligne" ne s'affiche pas en
        // première installation (avant toute première liaison au cloud).
        if (IsConnectivityBannerVisible
            && (!IsCloudIndicatorVisible || status.State == CloudSyncState.Formation
                || status.State == CloudSyncState.NonJumele || status.State == CloudSyncState.AccesRevoque))
        {
            _connectivityBannerTimer?.Stop();
            IsConnectivityBannerVisible = false;
        }

        string tip = "Cloud : " + status.Title + "\n" + status.Detail;
        if (!string.IsNullOrWhiteSpace(ins.TenantName))
        {
            // A device code, if present, takes priority over the principal or secondary label.
            string kind = !string.IsNullOrWhiteSpace(ins.DeviceCode)
                ? ins.DeviceCode
                : (CloudSync.IsPrincipalWorkstation(ins) ? "Principal" : "Secondaire");
            tip += $"\nEntreprise : {ins.TenantName} ({kind})";
        }
        if (status.LastPushUtc is { } push) tip += $"\nDernier envoi : {push.ToLocalTime():dd/MM/yyyy HH:mm:ss}";
        if (status.LastPullUtc is { } pull) tip += $"\nDernière réception : {pull.ToLocalTime():dd/MM/yyyy HH:mm:ss}";
        else if (ins.IsPaired && status.State != CloudSyncState.NonJumele && status.State != CloudSyncState.Formation)
            tip += "\nDernière réception : en attente (initialisation)";
        if (!string.IsNullOrWhiteSpace(status.LastPushError)) tip += "\nErreur d'envoi : " + status.LastPushError;
        if (!string.IsNullOrWhiteSpace(status.LastPullError)) tip += "\nErreur de réception : " + status.LastPullError;
        // The pending count is left out in the waiting and offline states.
        if (status.PendingCount > 0 && status.State != CloudSyncState.EnAttente && status.State != CloudSyncState.HorsLigne)
            tip += $"\n{status.PendingCount:N0} opération(s) en attente d'envoi.";
        if (!string.IsNullOrEmpty(status.ClockWarning)) tip += "\n" + status.ClockWarning;
        if (!string.IsNullOrEmpty(CloudSync.DoublePaymentSummary))
            tip += "\n⚠ " + CloudSync.DoublePaymentSummary;
        CloudIndicatorTooltip = tip;
    }

    [RelayCommand]
    private void OpenCloudSettings()
    {
        // Users who are not admins, or who lack settings access, are ignored without any message.
        if (!CurrentSession.IsAdmin || !CanAccessSettings) return;
        SelectNavCommand.Execute("3");
        Settings.SelectTabCommand.Execute("Cloud");
    }

    public static bool OpenSignupAfterLogin { get; set; }

    /// <summary>Ouvre la page Support (posée par la fenêtre principale).</summary>
    public Action? OpenSupportRequested { get; set; }

    /// <summary>
    /// Signup SaaS (Bloc 3A — CPA §§4.4-4.5) : l'enregistrement d'entreprise n'est
    /// possible, sur ce poste, que pour le compte admin d'origine (CurrentSession.IsAdmin
    /// est le vrai rôle du compte connecté, jamais une élévation). Retourne le message
    /// à afficher, ou null si la page d'inscription est ouverte.
    /// </summary>
    public string? OpenCloudSignup()
    {
        // The checks run in a fixed order: admin rights, then training mode, then navigation, then
        // pairing. On an already paired installation the Cloud tab is still opened before the
        // message is returned.
        if (!CurrentSession.IsAdmin || !CanAccessSettings)
            return "Seul un administrateur de cet ordinateur peut inscrire l'entreprise au cloud. Connectez-vous avec son compte.";
        if (AppEnvironment.IsFormation)
            return "L'inscription au cloud n'est pas possible en mode formation.";
        SelectNavCommand.Execute("3");
        Settings.SelectTabCommand.Execute("Cloud");
        if (CloudInstallation.Current.IsPaired)
            return "Cet ordinateur est déjà connecté au cloud (« " + CloudInstallation.Current.TenantName + " ») : l'entreprise est déjà inscrite.";
        // Switches the Cloud tab to signup rather than invitation. This is reached only when the
        // installation is not yet paired.
        Settings.Cloud.UseInvitation = false;
        return null;
    }

    /// <summary>Voyant de commissionnement (Bloc 5, Lot 0.5) — bandeau global.</summary>
    public CommissioningViewModel Commissioning => Settings.Commissioning;

    public string WindowTitle
    {
        get
        {
            if (!AppEnvironment.IsFormation) return AppConfig.WindowTitle;
            return AppConfig.WindowTitle + " — MODE FORMATION — données fictives";
        }
    }

    public bool IsFormationMode => AppEnvironment.IsFormation;

    public string FormationBannerText => "MODE FORMATION — données fictives";

    public string SidebarBackground => AppEnvironment.IsFormation ? "#3F0D12" : "#0A1224";

    public string AccentColor => AppEnvironment.IsFormation ? "#DC2626" : "#0066FF";

    public string GlobalSearchPlaceholder => SelectedNavIndex switch
    {
        7 => "Rechercher un fournisseur, un contact, un téléphone, un email ou une référence de commande...",
        10 => "Rechercher un rapport, une période, un document…",
        _ => "Rechercher un produit, une référence, une catégorie...",
    };

    public Func<Task<bool>>? ShowAddProductDialogAsync { get; set; }
    public Func<Product, Task<bool>>? ShowEditProductDialogAsync { get; set; }
    public Func<string, Task<bool>>? ConfirmAsync { get; set; }
    public Func<Product, Task>? ShowSerialNumbersDialogAsync { get; set; }
    public Func<string, Task>? ShowMessageAsync { get; set; }
    public Func<Task>? ExportStockPdfAsync { get; set; }
    public Func<Product?, Task<bool>>? ShowStockEntryDialogAsync { get; set; }
    public Func<Product, Task>? ShowStockMovementsDialogAsync { get; set; }
    public Func<Product?, Task>? PrintBarcodeLabelsCallbackAsync { get; set; }
    public Func<Task>? BackupDatabaseAsync { get; set; }
    public Func<Task>? RestoreDatabaseAsync { get; set; }
    public Action? OpenDataDirectoryAction { get; set; }
    public Func<Task>? OpenAboutAsync { get; set; }
    public Action? RequestLogoutAction { get; set; }
    /// <summary>Opens the quick-sale window on <see cref="POS"/>; set by the main window.</summary>
    public Func<Task>? ShowPOSAsync { get; set; }

    public bool IsNavStock => SelectedNavIndex == 0;
    public bool IsNavSales => SelectedNavIndex == 1;
    public bool IsNavArticles => SelectedNavIndex == 2;
    public bool IsNavSettings => SelectedNavIndex == 3;
    public bool IsNavPurchases => SelectedNavIndex == 4;
    public bool IsNavCustomers => SelectedNavIndex == 5;
    public bool IsNavDashboard => SelectedNavIndex == 6;
    public bool IsNavSuppliers => SelectedNavIndex == 7;
    public bool IsNavCash => SelectedNavIndex == 8;
    public bool IsNavAccounting => SelectedNavIndex == 9;
    public bool IsNavReports => SelectedNavIndex == 10;
    public bool IsNavSupport => SelectedNavIndex == 11;
    public bool IsNavMiscOperations => SelectedNavIndex == 12;
    public bool CanAccessMiscOperations => CurrentSession.CurrentUser == null
        || MiscOperationService.CanUse(CurrentSession.CurrentUser);

    public bool IsNavOther => SelectedNavIndex != 10;

    /// <summary>
    /// With no connected user, most of these flags default to allowing access. Accounting is the
    /// exception: it defaults to false.
    /// </summary>
    public bool CanAccessSupport => CurrentSession.CurrentUser == null || CurrentSession.CurrentUser.IsAdmin;
    public bool CanAccessSuppliers => SupplierAuthorization.CanRead;
    public bool CanAccessCash => CurrentSession.CurrentUser?.CanAccessCash ?? true;
    public bool CanAccessAccounting => CurrentSession.CurrentUser?.CanAccessAccounting ?? false;

    public int NotificationBadgeCount
    {
        get
        {
            User? u = CurrentSession.CurrentUser;
            int total = 0;
            // With no user, stock alerts are counted. Purchase and sale counters are counted only
            // for a user who has opted in.
            if (u == null || u.NotifyStockFaible) total += Stock.AlertProductsCount;
            total += ExtraNotificationCount;
            if (u != null && u.NotifyNouveauxAchats) total += NewPurchasesNotificationCount;
            if (u != null && u.NotifyNouvellesVentes) total += NewSalesNotificationCount;
            return total;
        }
    }

    public string NotificationBadgeDisplay
    {
        get
        {
            // Zero or a negative total gives an empty string, so the badge shows no number.
            if (NotificationBadgeCount <= 0) return string.Empty;
            return NotificationBadgeCount.ToString();
        }
    }

    // --- Branding dynamique (Lot 0.6) : l'en-tête et la fenêtre suivent le profil ---
    public string CompanyName => AppConfig.CompanyName;
    public string CompanyLogoPath => AppConfig.LogoPath;
    public bool HasCompanyLogo => AppConfig.HasLogo;

    public string CurrentUserName => CurrentSession.CurrentUser?.DisplayName ?? AppConfig.CompanyName;
    public string CurrentUserRole => CurrentSession.CurrentUser?.Role ?? "Administrateur";
    /// <summary>
    /// Email du compte connecté, avec repli sur l'email de l'entreprise. Utilisé dans
    /// l'en-tête sous le nom du compte et dans le dialogue "Changer d'utilisateur".
    /// </summary>
    public string CurrentUserEmail => CurrentSession.CurrentUser?.Email ?? AppConfig.Email;
    public bool HasCurrentUserEmail => !string.IsNullOrWhiteSpace(CurrentUserEmail);
    public bool ShowCurrentUserRoleInHeader =>
        !string.Equals(CurrentUserName, CurrentUserRole, StringComparison.OrdinalIgnoreCase);
    public string CurrentUserAvatarInitial => CurrentSession.CurrentUser?.AvatarInitial ?? "LB";
    public string CurrentUserAvatarBg => CurrentSession.CurrentUser?.AvatarBg ?? "#0A1224";
    /// <summary>Voile posé sur l'application pendant un dialogue modal du mode caisse.</summary>
    [ObservableProperty] private bool _isGlobalOverlayVisible;
    public bool IsAdmin => CurrentSession.CurrentUser?.IsAdmin ?? true;
    public bool CanAccessSales => CurrentSession.CurrentUser?.CanAccessSales ?? true;
    public bool CanAccessStock => CurrentSession.CurrentUser?.CanAccessStock ?? true;
    public bool CanAccessPurchases => CurrentSession.CurrentUser?.CanAccessPurchases ?? true;
    public bool CanAccessCustomers => CurrentSession.CurrentUser?.CanAccessCustomers ?? true;
    public bool CanManageStock => CurrentSession.CurrentUser == null
                                  || CurrentSession.CurrentUser.Role is "Administrateur" or "Stock";
    public bool CanEditProducts => CurrentSession.CurrentUser == null
                                   || ProductService.CanEdit(CurrentSession.CurrentUser);

    public bool CanEnterStock => CurrentSession.CurrentUser == null
                                 || CurrentSession.CurrentUser.CanEnterStock;

    public bool CanManageCatalog => CurrentSession.CurrentUser == null
                                    || CatalogService.CanManage(CurrentSession.CurrentUser);
    public bool CanAccessStockMovements => CurrentSession.CurrentUser == null
                                           || CurrentSession.CurrentUser.CanAccessStockMovements;
    public bool CanAccessReports => CurrentSession.CurrentUser == null || CurrentSession.CurrentUser.CanAccessReports;
    public bool CanMakeSales => CurrentSession.CurrentUser == null
                                || CurrentSession.CurrentUser.Role is "Administrateur" or "Vendeur";
    public bool CanViewCosts => CurrentSession.CurrentUser?.CanViewPurchasesCost ?? true;
    public bool CanAccessSettings => CurrentSession.CurrentUser == null
                                     || CurrentSession.CurrentUser.CanAccessSettings
                                     || CurrentSession.CurrentUser.CanViewGoLive;
    public bool CanAccessDashboard => CurrentSession.CurrentUser?.CanAccessDashboard ?? true;

    public void NotifySaleCompleted(bool incrementNotification = true)
    {
        LoadProducts();
        Dashboard.LoadDashboard();
        Sales.LoadSales();
        Sales.LoadCreditNotes();
        POS.ReloadProducts();
        Purchases.LoadPurchases();
        Stock.ReloadAllAsync();
        Customers.LoadAllDataAsync();
        Cash.LoadDataAsync();
        if (incrementNotification)
        {
            User? user = CurrentSession.CurrentUser;
            // The counter goes up only when the connected user has opted into sale notifications.
            if (user is { NotifyNouvellesVentes: true }) NewSalesNotificationCount++;
        }
    }

    public void NotifySalesDataChanged()
    {
        LoadProducts();
        Dashboard.LoadDashboard();
        Sales.LoadSales();
        Sales.LoadCreditNotes();
        POS.ReloadProducts();
        Stock.ReloadAllAsync();
        Customers.LoadAllDataAsync();
        Cash.LoadDataAsync();
    }

    // --- Properties ---

    // Liste complète non filtrée (cache côté mémoire pour le filtrage instantané)
    private List<Product> _allProducts = new();

    [ObservableProperty] private ObservableCollection<Product> _products = new();

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(EditProductCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeleteProductCommand))]
    [NotifyCanExecuteChangedFor(nameof(OpenStockMovementsCommand))]
    [NotifyCanExecuteChangedFor(nameof(ToggleArchiveProductCommand))]
    [NotifyPropertyChangedFor(nameof(ArchiveProductLabel))]
    private Product? _selectedProduct;

    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private int _selectedFilterIndex; // 0: Tous, 1: Stock faible, 2: Ruptures
    [ObservableProperty] private string _alertSummaryText = string.Empty;

    partial void OnSearchTextChanged(string value) => ApplyFilter();

    partial void OnSelectedFilterIndexChanged(int value) => ApplyFilter();

    // Statistiques en temps réel
    [ObservableProperty] private int _totalProductsCount;
    [ObservableProperty] private int _lowStockCount;
    [ObservableProperty] private int _ruptureCount;
    [ObservableProperty] private decimal _valeurTotaleVente;
    [ObservableProperty] private decimal _valeurTotaleAchat;
    [ObservableProperty] private bool _hasLowStockAlert;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NotificationBadgeCount))]
    [NotifyPropertyChangedFor(nameof(NotificationBadgeDisplay))]
    private int _newPurchasesNotificationCount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NotificationBadgeCount))]
    [NotifyPropertyChangedFor(nameof(NotificationBadgeDisplay))]
    private int _newSalesNotificationCount;

    // --- Bloc 8.1 : tableau hiérarchique Articles (Produit → Fiche produit → Variantes) ---
    // _allProducts reste la liste PLATE des produits (ligne Fiche produit) — tout le
    // tableau de bord et le budget de rapports le lisent en l'état.
    // Variantes par produit (uniquement pour HasVariants) : alimente l'expander, le
    // filtre par variante et l'affichage résumé de la ligne Fiche produit.
    private Dictionary<int, List<ProductVariant>> _variantsByProduct = new();

    /// <summary>Variantes par produit (clé = ProductId) — DataTemplate expander & grille.</summary>
    public IReadOnlyDictionary<int, List<ProductVariant>> VariantsByProduct => _variantsByProduct;

    // Produits dont les variantes sont DÉPLIÉES dans le tableau (par défaut : repliées).
    private readonly HashSet<int> _expandedProducts = new();

    [ObservableProperty] private ObservableCollection<ArticleRow> _rows = new();
    [ObservableProperty] private ArticleRow? _selectedRow;

    partial void OnSelectedRowChanged(ArticleRow? value)
    {
        if (value != null && !ReferenceEquals(SelectedProduct, value.Product))
            SelectedProduct = value.Product;
    }

    public ObservableCollection<CategoryOption> CategoryFilterOptions { get; } = new();
    [ObservableProperty] private CategoryOption? _selectedCategoryFilter;

    partial void OnSelectedCategoryFilterChanged(CategoryOption? value) => ApplyFilter();

    [ObservableProperty] private bool _isBackupTooOld;

    partial void OnIsBackupTooOldChanged(bool value) => RefreshBadge();

    // Bloc 6.1 : sources de notification supplémentaires (état posé par
    // RefreshNotificationSourcesAsync, au démarrage ET à chaque enregistrement de la page
    // Paramètres).
    private bool _notifyBackupOld = true;
    private bool _notifyUpdate = true;
    private bool _notifyExpiry = true;
    private bool _notifyRecurring;
    private int _recurringDrafts;

    // --- ViewModels for enhanced sub-pages ---
    public SalesViewModel Sales { get; } = new();
    public DashboardViewModel Dashboard { get; } = new();
    public NewSaleViewModel POS { get; } = new();
    public PurchasesViewModel Purchases { get; } = new();
    public StockViewModel Stock { get; } = new();
    public SettingsViewModel Settings { get; } = new();
    public CustomersViewModel Customers { get; } = new();
    public SuppliersViewModel Suppliers { get; } = new();
    public CashViewModel Cash { get; } = new();
    public AccountingViewModel Accounting { get; } = new();
    public MiscOperationsViewModel MiscOperations { get; } = new();
    public ReportsViewModel Reports { get; } = new();

    public MainViewModel()
    {
        LoadProducts();
        // LoadProducts runs before any handler is attached, so it does not trigger any cross
        // reloads.
        Sales.SaleCompleted += () => NotifySaleCompleted(true);
        POS.SaleCompleted += _ => NotifySaleCompleted(true);
        POS.SalesDataChanged += NotifySalesDataChanged;
        Purchases.PurchasesChanged += () =>
        {
            LoadProducts();
            Dashboard.LoadDashboard();
            POS.ReloadProducts();
            Stock.ReloadAllAsync();
            Customers.LoadAllDataAsync();
            User? user = CurrentSession.CurrentUser;
            if (user is { NotifyNouveauxAchats: true }) NewPurchasesNotificationCount++;
        };
        Purchases.FinanceChanged += NotifyFinanceChanged;
        MiscOperations.OperationChanged += NotifyFinanceChanged;
        Stock.StockChanged += () =>
        {
            LoadProducts();
            POS.ReloadProducts();
            Dashboard.LoadDashboard();
            Accounting.RefreshAllDataAsync();
        };
        Customers.CustomerChanged += () =>
        {
            POS.LoadCustomers();
            Sales.LoadSales();
            Dashboard.LoadDashboard();
        };
        Customers.RequestNewSaleForCustomer = customer =>
        {
            // SelectNav runs the permission checks. The customer is set even if access to Sales is
            // refused.
            _ = SelectNav("1");
            POS.ReloadProducts();
            POS.SelectCustomer(customer);
            if (CanAccessSales) ShowPOSAsync?.Invoke();
        };
        Dashboard.OpenReportAsync = (reportId, start, end, periodIndex) =>
            OpenReportAsync(reportId, start, end, periodIndex);
        Reports.OpenAccountingAsync = async (tab, start, end, balanceSheet) =>
        {
            if (!CanAccessAccounting)
            {
                if (ShowMessageAsync != null) await ShowMessageAsync("Accès refusé : votre profil ne vous autorise pas à accéder à la comptabilité.");
                return;
            }
            Accounting.RequestFromReports(tab, start, end, balanceSheet);
            // When the Accounting page is already shown, the index does not change and
            // OnSelectedNavIndexChanged does not fire, so initialization is called directly.
            if (SelectedNavIndex == 9) await Accounting.InitializeAsync();
            else await SelectNav("9");
        };
        Stock.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(StockViewModel.AlertProductsCount) or nameof(StockViewModel.ExpiringLotsCount))
                RefreshBadge();
        };
        Dashboard.NavigateToNavIndexAction = (idx, filter) =>
        {
            // Dashboard shortcuts set the sub-tab or filter before navigating. A combination that
            // is not listed falls back to plain navigation.
            if (idx == 4 && filter == "À payer") { Purchases.SetTab("1"); _ = SelectNav("4"); return; }
            if (idx == 4 && filter == "Dépenses") { MiscOperations.SelectedTab = "Depense"; _ = SelectNav("12"); return; }
            if (idx == 5 && filter == "Avec solde dû") { Customers.SelectedFilterIndex = 1; _ = SelectNav("5"); return; }
            if (idx == 0 && filter == "Alerte") { Stock.FilterByAlerts(); _ = SelectNav("0"); return; }
            if (idx == 0 && filter == "Inventaires") { Stock.SetTab("2"); _ = SelectNav("0"); return; }
            if (idx == 0 && filter == "Péremptions") { Stock.SetTab("3"); _ = SelectNav("0"); return; }
            if (idx == 0 && filter == "Défectueux") { Stock.FilterByDefective(); _ = SelectNav("0"); return; }
            _ = SelectNav(idx.ToString());
        };
        Dashboard.RunBackupNowAsync = async () =>
        {
            if (BackupDatabaseAsync != null) await BackupDatabaseAsync();
        };
        Stock.RequestReloadAction = () =>
        {
            LoadProducts();
            POS.ReloadProducts();
            Purchases.LoadPurchases();
            Customers.LoadAllDataAsync();
        };
        AppConfig.ConfigChanged += () =>
        {
            OnPropertyChanged(nameof(CompanyName));
            OnPropertyChanged(nameof(CompanyLogoPath));
            OnPropertyChanged(nameof(HasCompanyLogo));
            OnPropertyChanged(nameof(WindowTitle));
        };
        WireExtraNotifications();
        WireCloudIndicator();
        UserPreferencesService.ApplyFor(CurrentSession.CurrentUser);
        CurrentSession.UserChanged += user =>
        {
            UserPreferencesService.ApplyFor(user);
            _ = RefreshNotificationSourcesAsync();
            NotifySessionPermissionsChanged();
            // The home page depends on the role: Vendeur goes to Sales (1), Stock goes to Stock
            // (0), and any other role goes to the Dashboard (6). This assignment goes through the
            // setter, so it triggers the page loads.
            SelectedNavIndex = user?.Role switch { "Vendeur" => 1, "Stock" => 0, _ => 6 };
        };
        // UserUpdated can come from synchronization, so the handler is posted to the UI thread.
        CurrentSession.UserUpdated += user => Dispatcher.UIThread.Post(() =>
        {
            UserPreferencesService.ApplyFor(user);
            _ = RefreshNotificationSourcesAsync();
            NotifySessionPermissionsChanged();
            Commissioning.LoadAsync();
            if (SelectedNavIndex == 10) Reports.LoadAsync();
        });
        // Page d'accueil selon le rôle du compte connecté.
        _selectedNavIndex = CurrentSession.CurrentUser?.Role switch { "Vendeur" => 1, "Stock" => 0, _ => 6 };
    }

    /// <summary>
    /// Ouvre un rapport du catalogue (si le compte y a droit) dans le menu Rapports,
    /// sur une période donnée ou sur la période par défaut.
    /// </summary>
    public async Task<bool> OpenReportAsync(string reportId, DateTime? start = null, DateTime? end = null,
        int? periodIndex = null, Dictionary<string, string>? filters = null)
    {
        ReportDefinition? definition = ReportCatalog.Find(reportId);
        if (definition == null || !definition.IsAllowed(CurrentSession.CurrentUser)) return false;
        if (SelectedNavIndex != 10)
        {
            await SelectNav("10");
            // Navigation can be refused by permissions or by leaving Settings, so the index is
            // checked again after the call.
            if (SelectedNavIndex != 10) return false;
        }
        if (start.HasValue && end.HasValue)
            return await Reports.OpenReportForPeriodAsync(reportId, start.Value, end.Value, periodIndex ?? 8, filters);
        return await Reports.OpenReportAsync(reportId, null, true, filters);
    }

    [ObservableProperty] private string _globalSearchText = string.Empty;

    /// <summary>
    /// Route le champ de recherche globale : le menu Rapports a son propre périmètre
    /// (catalogue, rapports autorisés, périodes) — les autres sections le gardent.
    /// </summary>
    partial void OnGlobalSearchTextChanged(string value)
    {
        // Sections that do not have their own search route the text to the stock search. Typing
        // anything non-blank from another page jumps to Stock.
        if (SelectedNavIndex == 10) Reports.GlobalSearch = value;
        else if (SelectedNavIndex == 4) Purchases.SearchText = value;
        else if (SelectedNavIndex == 5) Customers.SearchText = value;
        else if (SelectedNavIndex == 7) Suppliers.SearchText = value;
        else if (SelectedNavIndex == 0 && Stock.IsExpiriesTab) Stock.Expiries.Search = value;
        else
        {
            Stock.SearchQuery = value;
            // Bloc 8.1 : frappe depuis une autre page → bascule sur Stock.
            if (SelectedNavIndex != 0 && !string.IsNullOrWhiteSpace(value)) SelectedNavIndex = 0;
        }
    }

    // --- Navigation Intérieure (toutes entrées du menu latéral) ---
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNavStock))]
    [NotifyPropertyChangedFor(nameof(IsNavSales))]
    [NotifyPropertyChangedFor(nameof(IsNavArticles))]
    [NotifyPropertyChangedFor(nameof(IsNavSettings))]
    [NotifyPropertyChangedFor(nameof(IsNavPurchases))]
    [NotifyPropertyChangedFor(nameof(IsNavCustomers))]
    [NotifyPropertyChangedFor(nameof(IsNavDashboard))]
    [NotifyPropertyChangedFor(nameof(IsNavSuppliers))]
    [NotifyPropertyChangedFor(nameof(IsNavCash))]
    [NotifyPropertyChangedFor(nameof(IsNavAccounting))]
    [NotifyPropertyChangedFor(nameof(IsNavReports))]
    [NotifyPropertyChangedFor(nameof(IsNavSupport))]
    [NotifyPropertyChangedFor(nameof(IsNavMiscOperations))]
    [NotifyPropertyChangedFor(nameof(IsNavOther))]
    private int _selectedNavIndex = 6; // Default to Dashboard

    partial void OnSelectedNavIndexChanged(int value)
    {
        OnPropertyChanged(nameof(GlobalSearchPlaceholder));
        if (value == 1)
        {
            Sales.LoadSales();
            Sales.LoadCreditNotes();
        }
        else if (value == 0) { Stock.ReloadAllAsync(); }
        else if (value == 4) { Purchases.SearchText = GlobalSearchText; Purchases.LoadPurchases(); }
        else if (value == 5) { Customers.SearchText = GlobalSearchText; }
        else if (value == 7) { Suppliers.SearchText = GlobalSearchText; }
        else if (value == 9) { _ = Accounting.InitializeAsync(); }
        else if (value == 10) { Reports.LoadAsync(); }
        else if (value == 11) { Settings.Support.LoadAsync(); }
        else if (value == 12) { _ = MiscOperations.InitializeAsync(); }

        // Leaving Reports clears its search results, so they are not left showing when coming
        // back.
        if (value != 10) Reports.HasSearchResults = false;
    }

    [RelayCommand]
    private void ShowReportCatalog()
    {
        Reports.CloseViewer();
        Reports.ShowCatalogCommand.Execute(null);
    }

    /// <summary>Change le module affiché à partir d'un index dans une chaîne (pour les éléments de menu).</summary>
    [RelayCommand]
    private async Task SelectNav(string indexStr)
    {
        if (int.TryParse(indexStr, out int idx))
        {
            if (idx == 3 && !CanAccessSettings)
            {
                if (ShowMessageAsync != null) await ShowMessageAsync("Accès refusé : Seuls les administrateurs peuvent accéder aux paramètres.");
                return;
            }
            if (idx == 1 && !CanAccessSales)
            {
                if (ShowMessageAsync != null) await ShowMessageAsync("Accès refusé : Votre profil ne vous autorise pas à accéder aux ventes.");
                return;
            }
            if (idx == 4 && !CanAccessPurchases)
            {
                if (ShowMessageAsync != null) await ShowMessageAsync("Accès refusé : Votre profil ne vous autorise pas à accéder aux achats.");
                return;
            }
            if (idx == 5 && !CanAccessCustomers)
            {
                if (ShowMessageAsync != null) await ShowMessageAsync("Accès refusé : Votre profil ne vous autorise pas à accéder aux clients.");
                return;
            }
            if (idx == 7 && !CanAccessSuppliers)
            {
                if (ShowMessageAsync != null) await ShowMessageAsync("Accès refusé : votre profil ne vous autorise pas à accéder aux fournisseurs.");
                return;
            }
            if (idx == 8 && !CanAccessCash)
            {
                if (ShowMessageAsync != null) await ShowMessageAsync("Accès refusé : votre profil ne vous autorise pas à accéder à la caisse.");
                return;
            }
            if (idx == 12 && !CanAccessMiscOperations)
            {
                if (ShowMessageAsync != null) await ShowMessageAsync("Accès refusé : les opérations diverses sont réservées à l'administrateur et au comptable.");
                return;
            }
            if (idx is 0 or 2 && !CanAccessStock)
            {
                if (ShowMessageAsync != null) await ShowMessageAsync("Accès refusé : votre profil ne vous autorise pas à accéder au stock et aux articles.");
                return;
            }
            if (idx == 10 && !CanAccessReports)
            {
                if (ShowMessageAsync != null) await ShowMessageAsync("Accès refusé : votre profil ne vous autorise pas à accéder aux rapports.");
                return;
            }
            if (idx == 11 && !CanAccessSupport)
            {
                if (ShowMessageAsync != null) await ShowMessageAsync("Accès refusé : Seuls les administrateurs peuvent accéder à cette page.");
                return;
            }
            // The unsaved-changes prompt in Settings runs only after the permission checks, and
            // only when actually leaving Settings. Cancelling it keeps the current page.
            if (SelectedNavIndex == 3 && idx != 3 && !await Settings.ConfirmLeaveTabAsync())
                return;

            // Recharger les clients en arrivant sur l'onglet Clients.
            if (idx == 5) Customers.LoadAllDataAsync();
            // Rafraîchir le tableau de bord en arrivant sur Accueil.
            if (idx == 6) Dashboard.LoadDashboard();
            if (idx == 7) Suppliers.LoadSuppliersAsync();
            if (idx == 3) { Settings.Imports.LoadAsync(); Settings.Commissioning.LoadAsync(); }
            if (idx == 8) Cash.LoadDataAsync();
            if (idx == 11) Settings.Support.LoadAsync();

            // Re-cliquer "Ventes" depuis la barre latérale recharge l'historique
            // (l'arrivée depuis un autre menu est gérée par OnSelectedNavIndexChanged).
            if (idx == 1 && SelectedNavIndex == idx)
            {
                Sales.LoadSales();
                Sales.LoadCreditNotes();
            }

            // Re-cliquer "Rapports" depuis la barre latérale referme la visionneuse.
            if (idx == 10 && SelectedNavIndex == idx) Reports.CloseViewer();

            // This assignment comes last, so every check above can still abort the navigation.
            SelectedNavIndex = idx;
        }
    }

    // --- Commands ---

    [RelayCommand]
    private async Task Logout()
    {
        if (ConfirmAsync != null)
        {
            bool ok = await ConfirmAsync("Voulez-vous vraiment vous déconnecter de votre session ?");
            if (!ok) return;
        }

        CurrentSession.Logout();
        RequestLogoutAction?.Invoke();
    }

    [RelayCommand]
    public void OpenAlertsFromBell()
    {
        // Purchase notifications take priority. Opening them resets their counter and goes to
        // Purchases, with no permission check.
        if (NewPurchasesNotificationCount > 0)
        {
            NewPurchasesNotificationCount = 0;
            SelectedNavIndex = 4;
            return;
        }

        // Bloc 6.1 : sources supplémentaires (échéances, sauvegarde ancienne, mise à jour).
        if (!OpenExtraNotification())
        {
            // Expiring lots take priority only when there are no low-stock alerts and the user can
            // see the movements tab.
            if (Stock.AlertProductsCount == 0 && Stock.ExpiringLotsCount > 0 && Stock.CanSeeMovementsTab)
            {
                SelectedNavIndex = 0;
                Stock.SetTab("3"); // les péremptions ont leur page de traitement (Bloc 3.2)
                return;
            }
            SelectedNavIndex = 0;
            Stock.FilterByAlerts();
        }
    }

    [RelayCommand]
    public void LoadProducts()
    {
        try
        {
            using var db = new AppDbContext();
            _allProducts = db.Products
                .AsNoTracking()
                .OrderBy(p => p.Name)
                .ToList();
            // Chargement des variantes des seuls produits qui en ont (éventuellement
            // archivées : leur stock compte, ProductVariant.IsStockBas) dans la même passe.
            var variantIds = _allProducts.Where(p => p.HasVariants).Select(p => p.Id).ToList();
            // Variants are fetched only when at least one product has them. Archived variants are
            // included because their stock still counts. The async call runs on the thread pool
            // and is waited on synchronously, which blocks the caller until it completes.
            _variantsByProduct = variantIds.Count == 0
                ? new Dictionary<int, List<ProductVariant>>()
                : Task.Run(() => VariantService.GetVariantsByProductAsync(db, variantIds, true)).GetAwaiter().GetResult();
            // This must run before ApplyFilter, so that the category filter is restored before the
            // list is filtered.
            LoadCategoryFilter(db);

            TotalProductsCount = _allProducts.Count;
            // Par une variante en alerte (ou rupture), la ligne parente ne la duplique PAS
            // dans le compte d'alertes.
            LowStockCount = _allProducts.Sum(p => p.HasVariants
                ? VariantsOf(p).Count(v => !v.IsArchived && v.IsStockBas(p))
                : p.IsStockBas ? 1 : 0);
            RuptureCount = _allProducts.Sum(p => p.HasVariants
                ? VariantsOf(p).Count(v => !v.IsArchived && v.IsRupture(p))
                : p.IsRupture ? 1 : 0);
            // La valeur du stock additionne les variantes "autres caractéristiques"
            // (prix d'achat/vente propres), avec repli transparent sur le produit parent.
            ValeurTotaleVente = _allProducts.Sum(p => p.HasVariants && VariantsOf(p).Count > 0
                ? VariantsOf(p).Sum(v => v.EffectivePrice(p) * v.Quantity)
                : p.ValeurVenteStock);
            ValeurTotaleAchat = _allProducts.Sum(p => p.ValeurAchatStock);
            HasLowStockAlert = LowStockCount > 0 || RuptureCount > 0;

            if (RuptureCount > 0 && LowStockCount > 0)
                AlertSummaryText = $"{RuptureCount} produit(s) en rupture & {LowStockCount} en stock bas";
            else if (RuptureCount > 0)
                AlertSummaryText = $"{RuptureCount} produit(s) en rupture de stock";
            else if (LowStockCount > 0)
                AlertSummaryText = $"{LowStockCount} produit(s) avec niveau de stock faible";
            else
                AlertSummaryText = "Tous les niveaux de stock sont optimaux";

            ApplyFilter();
            // Dashboard may still be null while the constructor runs LoadProducts, because that
            // call comes first and before the sub-view-models exist at runtime order.
            Dashboard?.LoadDashboard();
        }
        catch (Exception ex)
        {
            // On failure the exception is only written to the console. The previous lists,
            // counters and rows are kept as they were.
            Console.WriteLine("Erreur de chargement des produits : " + ex.Message);
        }
    }

    /// <summary>
    /// Applique le filtre choisi : <see cref="Products"/> reçoit les produits retenus et
    /// <see cref="Rows"/> les lignes du tableau (une ligne par produit, suivie de ses
    /// variantes quand elles sont dépliées ou quand le filtre les cible).
    /// </summary>
    private void ApplyFilter()
    {
        IEnumerable<Product> filtered = _allProducts;

        // Prédicat stock TYPÉ sur un produit précis (Lot 4A) : .StockQuantity
        // et .IsStockBas d'un produit à variantes valent TOUJOURS 0, donc un prédicat
        // .IsStockBas simple aurait exclu ces produits des filtres "En stock faible/Rupture"
        // alors que ses variantes sont en alerte.
        Dictionary<int, Product> byId = _allProducts.ToDictionary(p => p.Id);
        Func<ProductVariant, bool>? variantFilter = null;
        if (SelectedFilterIndex == 1)
        {
            // This must match the per-product predicate below, so that the variant rows listed are
            // exactly the variants that caused the product to be kept.
            variantFilter = v => !v.IsArchived && v.IsStockBas(byId[v.ProductId]);
            filtered = filtered.Where(p => p.HasVariants
                ? VariantsOf(p).Any(v => !v.IsArchived && v.IsStockBas(p))
                : p.IsStockBas);
        }
        else if (SelectedFilterIndex == 2)
        {
            variantFilter = v => !v.IsArchived && v.IsRupture(byId[v.ProductId]);
            filtered = filtered.Where(p => p.HasVariants
                ? VariantsOf(p).Any(v => !v.IsArchived && v.IsRupture(p))
                : p.IsRupture);
        }
        else if (SelectedFilterIndex == 3)
            filtered = filtered.Where(p => !p.IsArchived);
        else if (SelectedFilterIndex == 4)
            filtered = filtered.Where(p => p.IsArchived);
        else if (SelectedFilterIndex == 5)
            filtered = filtered.Where(p => !p.IsStocked);

        // Filtre par catégorie (menu déroulant) — Bloc 11e Vague 3c :
        // inclut TOUTES les sous-catégories : nom libre historique (CategoryId nul,
        // égalité exacte) OU valeur normalisée issue du catalogue (Category.Name) ou
        // d'un scan d'import ("Parent > Sous-catégorie" : filtrer
        // "Électronique" doit aussi montrer "Électronique > Mobile").
        CategoryOption? category = SelectedCategoryFilter;
        // Id 0 is the "Toutes les catégories" entry, and a null selection also means no category
        // filter.
        if (category is { Id: > 0 })
        {
            string subPrefix = category.FullName + " > ";
            // A product matches on its normalized CategoryId, or on its free-text category, either
            // as an exact match or as a sub-path. The " > " separator keeps "Électronique" from
            // matching "ÉlectroniqueX". The comparison is ordinal and case-sensitive.
            filtered = filtered.Where(p => p.CategoryId == category.Id
                || (p.Categorie != null && (p.Categorie == category.FullName
                    || p.Categorie.StartsWith(subPrefix, StringComparison.Ordinal))));
        }

        // The search text is trimmed and lowercased once here. ArticleRow.Matches and
        // MatchesVariant receive the lowercased form.
        string? search = string.IsNullOrWhiteSpace(SearchText) ? null : SearchText.Trim().ToLowerInvariant();
        if (search != null)
            filtered = filtered.Where(p => ArticleRow.Matches(p, VariantsOf(p), search));

        var filteredList = filtered.ToList();
        Products = new ObservableCollection<Product>(filteredList);

        var rows = new List<ArticleRow>();
        foreach (Product product in filteredList)
        {
            var all = VariantsOf(product);
            bool hasVariants = product.HasVariants;
            // Un produit SANS variantes reste une ligne unique ; un produit à variantes
            // se déplie en lignes Variante, limitées à celles que vise le filtre.
            var shown = all.Where(v => (variantFilter == null || variantFilter(v))
                && (search == null || ArticleRow.MatchesVariant(v, search))).ToList();
            // This is true when the article row alone would not explain why the product is listed.
            // That happens under a stock filter, or when the search hits some variant but not the
            // product itself. In those cases only the matching variants are listed under it
            // instead of all of them.
            bool effaceLaFicheProduit = hasVariants && (variantFilter != null || (search != null && shown.Count > 0 && !ArticleRow.Matches(product, Array.Empty<ProductVariant>(), search)));
            // The expression groups as hasVariants && (expanded-set contains id |
            // effaceLaFicheProduit), because the non-short-circuit | binds tighter than &&. A
            // product with variants is therefore forced open whenever a stock filter is active, or
            // when a search matches only its variants. A product without variants is never
            // expanded.
            bool expanded = hasVariants && _expandedProducts.Contains(product.Id) | effaceLaFicheProduit;
            rows.Add(new ArticleRow(product, null, all, expanded));
            if (expanded)
                foreach (var v in effaceLaFicheProduit && shown.Count > 0 ? shown : all)
                    rows.Add(new ArticleRow(product, v, null, false));
        }
        Rows = new ObservableCollection<ArticleRow>(rows);

        // A selection that is no longer visible is cleared. Clearing it refreshes the CanExecute
        // state of the edit, delete, archive and movements commands.
        if (SelectedProduct != null && !Products.Contains(SelectedProduct))
            SelectedProduct = null;
    }

    [RelayCommand]
    private void ClearSearch()
    {
        SearchText = string.Empty;
        SelectedFilterIndex = 0;
        SelectedCategoryFilter = CategoryFilterOptions.FirstOrDefault();
    }

    // --- Actions ---

    public void NotifySessionPermissionsChanged()
    {
        OnPropertyChanged(nameof(CurrentUserName));
        OnPropertyChanged(nameof(CurrentUserRole));
        OnPropertyChanged(nameof(CurrentUserEmail));
        OnPropertyChanged(nameof(HasCurrentUserEmail));
        OnPropertyChanged(nameof(ShowCurrentUserRoleInHeader));
        OnPropertyChanged(nameof(CurrentUserAvatarInitial));
        OnPropertyChanged(nameof(CurrentUserAvatarBg));
        OnPropertyChanged(nameof(IsAdmin));
        OnPropertyChanged(nameof(CanAccessSales));
        OnPropertyChanged(nameof(CanAccessStock));
        OnPropertyChanged(nameof(CanAccessPurchases));
        OnPropertyChanged(nameof(CanAccessCustomers));
        OnPropertyChanged(nameof(CanAccessDashboard));
        OnPropertyChanged(nameof(CanAccessSuppliers));
        OnPropertyChanged(nameof(CanAccessCash));
        OnPropertyChanged(nameof(CanAccessAccounting));
        OnPropertyChanged(nameof(CanManageStock));
        OnPropertyChanged(nameof(CanEditProducts));
        OnPropertyChanged(nameof(CanEnterStock));
        OnPropertyChanged(nameof(CanManageCatalog));
        OnPropertyChanged(nameof(CanAccessStockMovements));
        OnPropertyChanged(nameof(CanAccessReports));
        OnPropertyChanged(nameof(CanMakeSales));
        OnPropertyChanged(nameof(CanViewCosts));
        OnPropertyChanged(nameof(CanAccessSettings));
        OnPropertyChanged(nameof(CanAccessSupport));
        OnPropertyChanged(nameof(CanAccessMiscOperations));
        OnPropertyChanged(nameof(NotificationBadgeCount));
        OnPropertyChanged(nameof(NotificationBadgeDisplay));
        AddProductCommand.NotifyCanExecuteChanged();
        EditProductCommand.NotifyCanExecuteChanged();
        DeleteProductCommand.NotifyCanExecuteChanged();
        ToggleArchiveProductCommand.NotifyCanExecuteChanged();
        OpenStockEntryCommand.NotifyCanExecuteChanged();
        OpenCatalogCommand.NotifyCanExecuteChanged();
        OpenStockMovementsCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanEditProducts))]
    private async Task AddProductAsync()
    {
        if (!CanEditProducts)
        {
            if (ShowMessageAsync != null) await ShowMessageAsync("Action non autorisée : votre rôle ne vous permet pas de créer ou modifier des articles.");
            return;
        }
        if (ShowAddProductDialogAsync != null)
        {
            bool created = await ShowAddProductDialogAsync();
            if (created) LoadProducts();
        }
    }

    private bool HasSelection() => SelectedProduct != null;

    private bool CanEditSelectedProduct()
        => SelectedProduct != null && CanEditProducts;

    private bool CanViewSelectedStockMovements()
        => SelectedProduct != null && CanAccessStockMovements;

    [RelayCommand(CanExecute = nameof(CanEditSelectedProduct))]
    private async Task EditProductAsync()
    {
        if (!CanEditProducts)
        {
            if (ShowMessageAsync != null) await ShowMessageAsync("Action non autorisée : votre rôle ne vous permet pas de créer ou modifier des articles.");
            return;
        }
        if (SelectedProduct != null && ShowEditProductDialogAsync != null)
        {
            bool saved = await ShowEditProductDialogAsync(SelectedProduct);
            if (saved) LoadProducts();
        }
    }

    [RelayCommand(CanExecute = nameof(CanEditSelectedProduct))]
    private async Task DeleteProductAsync()
    {
        Product? product = SelectedProduct;
        User? user = CurrentSession.CurrentUser;
        // Without a confirmation dialog the method does nothing, since deleting without confirming
        // is never allowed.
        if (product == null || ConfirmAsync == null) return;
        if (user == null || !ProductService.CanEdit(user))
        {
            if (ShowMessageAsync != null) await ShowMessageAsync("Action non autorisée : votre rôle ne vous permet pas de créer ou modifier des articles.");
            return;
        }

        try
        {
            using var db = new AppDbContext();
            // A product that has already been used cannot be deleted. It can only be archived, and
            // a product that is already archived just gets a message.
            if (await ProductService.IsUsedAsync(db, product.Id))
            {
                // Le produit a déjà été vendu, acheté ou compté : on ne le
                // détruit pas, on l'archive (il disparaît des écrans de saisie mais ses
                // traces historiques restent cohérentes).
                if (product.IsArchived)
                {
                    if (ShowMessageAsync != null) await ShowMessageAsync($"« {product.Name} » a déjà servi (ventes, achats ou stock) : il ne peut pas être supprimé. Il est déjà archivé.");
                    return;
                }
                bool archive = await ConfirmAsync($"« {product.Name} » a déjà servi (ventes, achats ou stock) : " +
                                                 "il ne peut pas être supprimé.\n\n" +
                                                 "Voulez-vous l'archiver ? Il disparaîtra des écrans de saisie et restera dans " +
                                                 "l'historique et les rapports.");
                if (!archive) return;
                await ProductService.SetArchivedAsync(db, user, product.Id, true);
            }
            else
            {
                bool proceed = await ConfirmAsync($"Supprimer définitivement l'article « {product.Name} » ({product.Reference}) ? " +
                                                $"Il n'a jamais servi.");
                if (!proceed) return;
                await ProductService.DeleteAsync(db, user, product.Id);
            }
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "MainViewModel.DeleteProduct");
            if (ShowMessageAsync != null) await ShowMessageAsync("Impossible de supprimer cet article : " + ex.Message);
        }

        // The list is reloaded even after an error or a cancel, so the screen matches what is in
        // the database.
        LoadProducts();
    }

    [RelayCommand(CanExecute = nameof(CanEnterStock))]
    private async Task OpenStockEntryAsync()
    {
        if (!CanEnterStock)
        {
            if (ShowMessageAsync != null) await ShowMessageAsync("Votre profil ne vous autorise pas à enregistrer une entrée de stock.");
            return;
        }

        if (ShowStockEntryDialogAsync != null)
        {
            bool entered = await ShowStockEntryDialogAsync(SelectedProduct);
            if (entered) LoadProducts();
        }
    }

    [RelayCommand(CanExecute = nameof(CanViewSelectedStockMovements))]
    private async Task OpenStockMovementsAsync()
    {
        if (!CanAccessStockMovements)
        {
            if (ShowMessageAsync != null) await ShowMessageAsync("Votre profil ne vous autorise pas à consulter les mouvements de stock.");
            return;
        }

        if (SelectedProduct != null && ShowStockMovementsDialogAsync != null)
        {
            await ShowStockMovementsDialogAsync(SelectedProduct);
        }
    }

    [RelayCommand]
    private async Task PrintBarcodeLabelsAsync()
    {
        if (PrintBarcodeLabelsCallbackAsync != null)
        {
            await PrintBarcodeLabelsCallbackAsync(SelectedProduct);
        }
    }

    [RelayCommand]
    private async Task OpenSerialNumbersAsync(Product product)
    {
        if (product == null || !product.TracksSerialNumbers || ShowSerialNumbersDialogAsync == null) return;
        await ShowSerialNumbersDialogAsync(product);
        LoadProducts();
    }

    [RelayCommand]
    private async Task ExportStockPdf()
    {
        if (ExportStockPdfAsync != null) await ExportStockPdfAsync();
    }

    [RelayCommand]
    private async Task BackupDatabase()
    {
        if (BackupDatabaseAsync != null) await BackupDatabaseAsync();
    }

    [RelayCommand]
    private async Task RestoreDatabase()
    {
        if (RestoreDatabaseAsync != null) await RestoreDatabaseAsync();
    }

    [RelayCommand]
    private void OpenDataDirectory()
    {
        OpenDataDirectoryAction?.Invoke();
    }

    [RelayCommand]
    private async Task OpenAbout()
    {
        if (OpenAboutAsync != null) await OpenAboutAsync();
    }

    public string ArchiveProductLabel => SelectedProduct?.IsArchived == true ? "Réactiver" : "Archiver";
    public Func<Task>? ShowCatalogAsync { get; set; }

    [RelayCommand]
    private void ToggleVariants(ArticleRow? row)
    {
        if (row is not { HasVariants: true }) return;
        // Add returns false when the product is already expanded, so the same call switches
        // between expanded and collapsed.
        if (!_expandedProducts.Add(row.Product.Id)) _expandedProducts.Remove(row.Product.Id);
        ApplyFilter();
        // The selection is put back on the article row, because ApplyFilter builds new row
        // objects.
        SelectedRow = Rows.FirstOrDefault(r => r.IsArticleRow && r.Product.Id == row.Product.Id);
    }

    [RelayCommand(CanExecute = nameof(CanManageCatalog))]
    private async Task OpenCatalogAsync()
    {
        if (!CanManageCatalog)
        {
            if (ShowMessageAsync != null) await ShowMessageAsync("Votre profil permet de consulter le catalogue, pas de le modifier (réservé à l'administrateur et au profil Stock).");
            return;
        }
        if (ShowCatalogAsync != null)
        {
            await ShowCatalogAsync();
            LoadProducts();
        }
    }

    public void NotifyFinanceChanged()
    {
        Purchases.RefreshFinanceTabs();
        Dashboard.LoadDashboard();
        Suppliers.LoadSuppliersAsync();
        Cash.LoadDataAsync();
        Accounting.RefreshAllDataAsync();
    }

    public void NotifyStockChanged()
    {
        LoadProducts();
        POS.ReloadProducts();
        Stock.ReloadAllAsync();
    }

    /// <summary>
    /// Recharge les options du filtre par catégorie en conservant la catégorie choisie.
    /// </summary>
    private void LoadCategoryFilter(AppDbContext db)
    {
        int? selectedId = SelectedCategoryFilter?.Id;
        // The async catalog query is run on the thread pool and then waited on synchronously,
        // because LoadProducts is synchronous.
        List<ProductCategory> categories = Task.Run(() => CatalogService.GetCategoriesAsync(db, true)).GetAwaiter().GetResult();
        CategoryFilterOptions.Clear();
        CategoryFilterOptions.Add(new CategoryOption { Id = 0, FullName = "Toutes les catégories", Name = "Toutes les catégories" });
        foreach (ProductCategory category in categories)
        {
            CategoryFilterOptions.Add(new CategoryOption
            {
                Id = category.Id,
                FullName = category.FullName,
                Name = category.Name,
                IsSubCategory = category.IsSubCategory,
                IsArchived = category.IsArchived,
                SearchKey = ProductCategory.Normalize(category.FullName),
            });
        }
        // Champ direct : pas de nouveau filtrage pendant le chargement.
        _selectedCategoryFilter = CategoryFilterOptions.FirstOrDefault(c => c.Id == selectedId) ?? CategoryFilterOptions[0];
        OnPropertyChanged(nameof(SelectedCategoryFilter));
    }

    private List<ProductVariant> VariantsOf(Product product)
        => _variantsByProduct.TryGetValue(product.Id, out var variants) ? variants : new List<ProductVariant>();

    /// <summary>Archive ou réactive le produit sélectionné.</summary>
    [RelayCommand(CanExecute = nameof(CanEditSelectedProduct))]
    private async Task ToggleArchiveProductAsync()
    {
        Product? product = SelectedProduct;
        User? user = CurrentSession.CurrentUser;
        if (product == null)
            return;
        if (user == null || !ProductService.CanEdit(user))
        {
            if (ShowMessageAsync != null)
                await ShowMessageAsync("Votre rôle ne vous autorise pas à archiver ou réactiver un article.");
            return;
        }

        try
        {
            using var db = new AppDbContext();
            bool nowArchived = !product.IsArchived;
            int count = await ProductService.SetArchivedAsync(db, user, product.Id, nowArchived);
            LoadProducts();
            if (ShowMessageAsync != null)
            {
                string subject = $"Produit {product.Name}";
                string state = nowArchived ? "archivé" : "réactivé";
                // SetArchivedAsync returns how many records changed state. A count above 1 means
                // the variants changed along with the product.
                string totalNote = count > 1 ? $" ({count} articles ont changé d'état — tout le produit est (dés)archivé)." : ".";
                await ShowMessageAsync($"✓  « {subject} » : état {state}{totalNote}");
            }
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "MainViewModel.ToggleArchive");
            if (ShowMessageAsync != null)
                await ShowMessageAsync("Impossible de changer l'état du produit : " + ex.Message);
        }
    }


    [RelayCommand]
    private async Task OpenMyPreferences()
    {
        if (ShowMyPreferencesAsync != null) await ShowMyPreferencesAsync();
    }

    /// <summary>
    /// Bloc 8.0 (v1.2.1) : bouton "Changer votre mot de passe" du dialogue Mon compte.
    /// </summary>
    [RelayCommand]
    private Task ChangeMyPassword() => Settings.OpenChangePasswordCommand.ExecuteAsync(null);

    /// <summary>
    /// Demande d'affichage du dialogue Mon compte (Bloc 8.0), fournie par la vue.
    /// </summary>
    public Func<Task>? ShowMyPreferencesAsync { get; set; }

    // ---------------------------------------------------------------
    // Bloc 6.1 — Sources d'alertes supplémentaires (péremptions,
    // sauvegarde ancienne, mise à jour, rappels d'échéances des
    // opérations diverses). Respectent les préférences de notification
    // (NotifyPeremption / NotifySauvegardeAncienne / NotifyMiseAJour,
    // NotifyRappelsEcheances).
    // ---------------------------------------------------------------

    /// <summary>Nombre de notifications hors comptage d'articles/factures/achats (péremptions, sauvegarde, MAJ, échéances).</summary>
    private int ExtraNotificationCount
    {
        get
        {
            int count = _notifyExpiry ? Stock.ExpiringLotsCount : 0;
            if (_notifyBackupOld && IsBackupTooOld) count++;
            if (_notifyUpdate && Settings.Distribution.IsUpdateAvailable) count++;
            if (_notifyRecurring) count += _recurringDrafts;
            return count;
        }
    }

    private void RefreshBadge()
    {
        OnPropertyChanged(nameof(NotificationBadgeCount));
        OnPropertyChanged(nameof(NotificationBadgeDisplay));
    }

    /// <summary>
    /// (Re)calcule les compteurs des sources supplémentaires depuis la base — à
    /// l'ouverture de la session (<see cref="WireExtraNotifications"/>), à chaque
    /// changement d'utilisateur et à chaque enregistrement des Paramètres.
    /// </summary>
    public async Task RefreshNotificationSourcesAsync()
    {
        User? user = CurrentSession.CurrentUser;
        try
        {
            var (backupOld, notifyBackupOld, notifyUpdate, notifyExpiry) = await Task.Run(() =>
            {
                using var db = new AppDbContext();
                BackupRecord? lastBackup = db.BackupRecords.AsNoTracking().OrderByDescending(b => b.Date).FirstOrDefault();
                bool old = lastBackup == null || lastBackup.Statut != "Ok" || !lastBackup.IntegriteOk
                           || (DateTime.Now - lastBackup.Date).TotalDays > 7;
                return (old,
                        UserPreferencesService.GetNotify(user, "NotifySauvegardeAncienne", db),
                        UserPreferencesService.GetNotify(user, "NotifyMiseAJour", db),
                        UserPreferencesService.GetNotify(user, "NotifyPeremption", db));
            });
            _notifyBackupOld = notifyBackupOld;
            _notifyUpdate = notifyUpdate;
            _notifyExpiry = notifyExpiry;
            IsBackupTooOld = backupOld;

            // Due recurrences are processed before the drafts are counted, so that newly generated
            // drafts are included.
            await RefreshRecurringDraftsAsync(processDue: true);
        }
        catch (Exception ex)
        {
            LoggerService.LogException(ex, "MainViewModel.RefreshNotificationSourcesAsync");
        }

        RefreshBadge();
    }

    private async Task RefreshRecurringDraftsAsync(bool processDue)
    {
        User? sessionUser = CurrentSession.CurrentUser;
        bool canRecurring = sessionUser != null && MiscOperationService.CanUse(sessionUser);
        // The recurrence reminders count only for a user who is allowed to use the miscellaneous
        // operations and has opted in.
        _notifyRecurring = canRecurring && sessionUser!.NotifyRappelsEcheances;
        if (!canRecurring)
        {
            _recurringDrafts = 0;
            RefreshBadge();
            return;
        }
        if (processDue)
            await MiscOperationQueryService.ProcessDueRecurrencesAsync();
        _recurringDrafts = await MiscOperationQueryService.CountRecurringDraftsAsync();
        RefreshBadge();
    }

    private void WireExtraNotifications()
    {
        MiscOperationService.Changed += () => Dispatcher.UIThread.Post(() =>
        {
            NotifyFinanceChanged();
            // processDue is false here. This handler runs on a change notification, and processing
            // due items from it could raise the notification again.
            _ = RefreshRecurringDraftsAsync(processDue: false);
        });
        Settings.Distribution.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(DistributionViewModel.IsUpdateAvailable)) RefreshBadge();
        };
        Settings.SettingsSaved += () => _ = RefreshNotificationSourcesAsync();
        _ = RefreshNotificationSourcesAsync();
    }

    /// <summary>
    /// Ouvre la page de l'alerte supplémentaire prioritaire (échéances, puis sauvegarde
    /// ancienne, puis mise à jour) quand aucune alerte de stock ne la concurrence.
    /// Retourne false sinon : l'appelant retombe alors sur le comportement historique
    /// (Stock.FilterByAlerts).
    /// </summary>
    private bool OpenExtraNotification()
    {
        // Recurring drafts win even when stock alerts are pending. The backup and update alerts
        // yield to any stock alert and to expiring lots that are being notified.
        if (_notifyRecurring && _recurringDrafts > 0 && CanAccessMiscOperations)
        {
            SelectNavCommand.Execute("12");
            MiscOperations.ShowRecurringDrafts();
            return true;
        }
        if (_notifyBackupOld && IsBackupTooOld && Stock.AlertProductsCount == 0
            && (!_notifyExpiry || Stock.ExpiringLotsCount == 0) && CanAccessSettings)
        {
            SelectNavCommand.Execute("3");
            Settings.SelectTabCommand.Execute("Sauvegarde");
            return true;
        }
        if (_notifyUpdate && Settings.Distribution.IsUpdateAvailable && Stock.AlertProductsCount == 0
            && (!_notifyExpiry || Stock.ExpiringLotsCount == 0) && CanAccessSettings)
        {
            SelectNavCommand.Execute("3");
            Settings.SelectTabCommand.Execute("Général");
            return true;
        }
        return false;
    }
}
