using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Threading.Tasks;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Documents;
using Mon_Gestionnaire_Pro.Services.Pos;
using Mon_Gestionnaire_Pro.Views;

namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>
/// Dialogues et rappels que la fenêtre du mode caisse branche sur le view model
/// (voir CashModePOSWindow.AttachViewModel), et l'état interne de la vente en cours.
/// </summary>
public partial class CashModePOSViewModel
{
    // === Dialogues fournis par la fenêtre ===
    public Func<string, Task>? ShowMessageAsync { get; set; }
    public Func<string, Task<bool>>? ConfirmAsync { get; set; }
    public Func<string, Task<string?>>? PromptReasonAsync { get; set; }
    public Func<string, Task<string?>>? PromptDrawerReasonAsync { get; set; }
    public Func<string, Task<string?>>? PromptWeightAsync { get; set; }
    public Func<string, Task<string?>>? PromptLoyaltyPhoneAsync { get; set; }
    public Func<string, Task<User?>>? ShowAdminAuthorizationDialogAsync { get; set; }
    public Func<Task<Customer?>>? ShowQuickCustomerPickerDialogAsync { get; set; }
    /// <summary>Changement de caissier : l'utilisateur identifié et la méthode utilisée (badge, PIN...).</summary>
    public Func<bool, Task<(User? Cashier, string? Method)>>? ShowPosLockSwitchDialogAsync { get; set; }
    public Func<CashSession, Task<CashSession?>>? ShowCloseSessionDialogAsync { get; set; }
    public Func<CashSession, Task<CashMovement?>>? ShowCashDropDialogAsync { get; set; }
    public Func<Task>? ShowPriceCheckDialogAsync { get; set; }
    public Func<int?, Task<CreditNote?>>? ShowVoucherPickerDialogAsync { get; set; }
    public Func<Task<(CreditNote? Voucher, Customer? OriginCustomer)>>? ShowQuickExchangeDialogAsync { get; set; }
    public Func<Task<bool>>? ShowPricingPromotionsDialogAsync { get; set; }
    public Func<CashSession?, Customer?, Task<(PosConsignmentSelection? Selection, bool Refunded)>>? ShowPackagingDepositDialogAsync { get; set; }
    public Func<decimal, Task<MultiCurrencyPaymentResult?>>? ShowMultiCurrencyDialogAsync { get; set; }
    public Func<Sale, string?, decimal?, decimal?, Task>? ShowWhatsAppReceiptDialogAsync { get; set; }
    public Func<Task<Sale?>>? ShowPendingDraftsDialogAsync { get; set; }
    /// <summary>Choix à la fermeture avec un panier : "hold", "discard" ou "cancel".</summary>
    public Func<Task<string>>? ShowQuitChoicesDialogAsync { get; set; }
    public Func<Product, int?, Task<List<SerialNumber>?>>? ShowSelectSerialNumbersDialogAsync { get; set; }

    public Action? RequestFocusSearchAction { get; set; }
    public Action? RequestFocusReceivedCashAction { get; set; }
    public Action? RequestCloseAction { get; set; }
    public Action? ToggleCustomerDisplayAction { get; set; }

    /// <summary>Impression du ticket ; par défaut l'imprimante du poste.</summary>
    public Func<DocumentModel, Task<PrintResult>> PrintDocumentAsync { get; set; } = PosReceiptService.PrintAsync;

    public event Action<Sale>? SaleCompleted;
    public event Action? SalesDataChanged;

    // === État interne ===
    private int? _resumedDraftSaleId;
    private bool _isValidating;
    private bool _isPrinting;
    private bool _isRecalculating;
    private bool _syncingCategorySelection;
    private HashSet<int> _productsWithOptions = new();
    private List<Account>? _allTreasuryAccounts;
    private List<PosPromotion> _activePromotions = new();
    private PosCartRecoverySnapshot? _pendingRecoverySnapshot;
    private string? _targetRegisterCode;
    private int? _targetSessionId;

    // === Catégories et recherche ===
    [ObservableProperty] private ObservableCollection<CashCategoryTabItem> _categories = new();
    [ObservableProperty] private CashCategoryTabItem? _selectedCategoryItem;
    [ObservableProperty] private string _selectedCategory = "Tous";
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private string? _activeForeignCurrencyNote;

    /// <summary>Plus d'une catégorie réelle en plus de l'onglet « Tous ».</summary>
    public bool HasMultipleCategories => Categories.Count > 2;
    public bool HasPendingDrafts => PendingDraftsCount > 0;

    /// <summary>Pointe la sélection du sélecteur de catégories sur l'onglet du nom donné, sans relancer de chargement.</summary>
    private void SyncSelectedCategoryItem(string? categoryName)
    {
        _syncingCategorySelection = true;
        try
        {
            SelectedCategoryItem = Categories.FirstOrDefault(c => c.Name == categoryName);
        }
        finally
        {
            _syncingCategorySelection = false;
        }
    }

    private Task SelectCategoryFromPickerAsync(string categoryName) => SelectCategory(categoryName);

    private DateTime _lastUserActivity = DateTime.Now;

    /// <summary>Note l'heure de la dernière action du caissier (touche, clic, scan).</summary>
    public void RegisterUserActivity() => _lastUserActivity = DateTime.Now;
}
