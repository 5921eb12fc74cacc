/*
 * Backs the window for creating a sales document, or for editing an existing one. It holds the
 * header fields, a list of editable line view models, the delivery and charge settings, and the
 * running totals. One constructor starts a new document with a fresh number and one blank line;
 * the other loads an editable document by id and saves over it. Every line calls back into
 * RecalculateTotals, which leaves the arithmetic to SalesDocumentService on a throwaway
 * SalesDocument. Change handlers keep the number, due date and transport VAT in step with the
 * type, issue date and conditions, except while _isLoadingExisting is set. Saving validates the
 * lines, builds a SalesDocument, passes it to SalesDocumentService and then raises RequestClose.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Cloud;
using Mon_Gestionnaire_Pro.Services.Localization;
using Mon_Gestionnaire_Pro.Services.Scanning;

namespace Mon_Gestionnaire_Pro.ViewModels;

public partial class CreateSalesDocumentViewModel : ViewModelBase
{
    /// <summary>
    /// Called once per operation. Each method here disposes the context it opens, so no tracked
    /// entities carry over between loads, scans and saves.
    /// </summary>
    private readonly Func<AppDbContext> _dbFactory;
    /// <summary>
    /// The user passed to SalesDocumentService on save, and the preferred default commercial in
    /// LoadData.
    /// </summary>
    private readonly User _currentUser;
    /// <summary>
    /// Set only while LoadExistingDocument copies stored values in. Several change handlers check
    /// it so they do not overwrite loaded values (due date, transport VAT rate). It is reset in a
    /// finally block so a failed load leaves no handler muted.
    /// </summary>
    private bool _isLoadingExisting;
    
    /// <summary>
    /// Type values are compared as exact labels throughout (IsInvoice, the delivery-note checks),
    /// so they must match the entries of SalesDocumentType.All that SelectType accepts.
    /// </summary>
    [ObservableProperty] private string _selectedDocumentType = "Facture de vente";
    
    [ObservableProperty] private string _documentNumber = string.Empty;
    [ObservableProperty] private DateTime? _dateEmission = DateTime.Today;
    /// <summary>
    /// The default due date is 15 days ahead, which matches the default payment condition "À 15
    /// jours".
    /// </summary>
    [ObservableProperty] private DateTime? _dateEcheance = DateTime.Today.AddDays(15);
    
    [ObservableProperty] private ObservableCollection<Customer> _customers = new();
    [ObservableProperty] private Customer? _selectedCustomer;
    [ObservableProperty] private string _referenceExterne = string.Empty;
    [ObservableProperty] private ObservableCollection<User> _commercials = new();
    [ObservableProperty] private User? _selectedCommercial;
    
    /// <summary>
    /// Each row is built with RecalculateTotals as its callback, so editing any row refreshes the
    /// document totals.
    /// </summary>
    [ObservableProperty] private ObservableCollection<SalesDocumentLineItemViewModel> _lines = new();
    
    /// <summary>
    /// Seeded from PaymentMethods.All. LoadExistingDocument appends a stored method that is missing
    /// from it so the selector can still show that value.
    /// </summary>
    public ObservableCollection<string> PaymentMethodsList { get; } = new(PaymentMethods.All);
    [ObservableProperty] private string _selectedPaymentMethod = "Virement bancaire";
    [ObservableProperty] private bool _paymentReceived;
    
    /// <summary>
    /// Seeded from PaymentConditions.All. A stored condition that is not in the list is appended on
    /// load. Only the five conditions handled in ApplyPaymentConditionDueDate move the due date.
    /// </summary>
    public ObservableCollection<string> PaymentConditionsList { get; } = new(PaymentConditions.All);
    [ObservableProperty] private string _selectedPaymentCondition = "À 15 jours";
    
    [ObservableProperty] private bool _isNotesExpanded;
    [ObservableProperty] private string _notesClient = "Merci pour votre confiance. Ce document est payable selon les conditions convenues.";
    [ObservableProperty] private string _notesInternes = string.Empty;
    /// <summary>
    /// Display-only text of the form "length/500", rewritten by the notes change handlers.
    /// </summary>
    [ObservableProperty] private string _clientNotesCounter = "0/500";
    [ObservableProperty] private string _internalNotesCounter = "0/500";

    [ObservableProperty] private bool _isDeliveryFeesExpanded;
    
    public ObservableCollection<string> DeliveryConditionsList { get; } =
        new(DeliveryConditions.All);

    /// <summary>
    /// The transport VAT rates offered in the selector. An edited document whose stored rate is in
    /// neither is given its own entry on load.
    /// </summary>
    public ObservableCollection<decimal> TransportTvaRates { get; } = new() { 18m, 0m };

    [ObservableProperty] private string _selectedDeliveryCondition = "Retrait en magasin";
    /// <summary>
    /// The fields from here down to AcompteVerse each have a change handler that calls
    /// RecalculateTotals.
    /// </summary>
    [ObservableProperty] private decimal _fraisTransportHt;
    [ObservableProperty] private decimal _tauxTvaTransport;
    [ObservableProperty] private decimal _tauxEscompte;
    [ObservableProperty] private decimal _emballagesHt;
    [ObservableProperty] private bool _emballagesConsignes;
    [ObservableProperty] private decimal _autresTaxes;
    [ObservableProperty] private decimal _acompteVerse;
    [ObservableProperty] private string _mentionExonerationTva = string.Empty;
    [ObservableProperty] private string _formattedFraisTransportHt = "0 FCFA";
    /// <summary>
    /// The raw sum of the line totals, before the document-level charges and discount are applied
    /// by CalculateTotals.
    /// </summary>
    [ObservableProperty] private decimal _sousTotalHt;
    /// <summary>
    /// In edit mode it is seeded from SalesDocumentService.ComputeGlobalDiscount. It is passed both
    /// to CalculateTotals and to the save calls.
    /// </summary>
    [ObservableProperty] private decimal _remiseGlobale;
    [ObservableProperty] private decimal _totalTva;
    [ObservableProperty] private decimal _totalTtc;
    [ObservableProperty] private string _formattedSousTotalHt = "0 FCFA";
    [ObservableProperty] private string _formattedRemiseGlobale = "0 FCFA";
    [ObservableProperty] private string _formattedTotalTva = "0 FCFA";
    [ObservableProperty] private string _formattedTotalTtc = "0 FCFA";
    /// <summary>
    /// Honoured only after a successful non-draft creation, and only when SendAfterCreationAsync
    /// has been set.
    /// </summary>
    [ObservableProperty] private bool _sendToCustomerAfterCreation;
    [ObservableProperty] private string _errorMessage = string.Empty;

    /// <summary>
    /// Raised with true after a successful save and with false by Cancel.
    /// </summary>
    public event Action<bool>? RequestClose;

    /// <summary>Opens the send window for a document created with <see cref="SendToCustomerAfterCreation"/> ticked; set by the main window.</summary>
    public Func<SalesDocument, Task>? SendAfterCreationAsync { get; set; }

    /// <summary>Non-null when an existing document is being edited.</summary>
    public int? EditingDocumentId { get; private set; }

    /// <summary>True when editing an unconverted draft (<see cref="SalesDocument.EstBrouillon"/>).</summary>
    public bool EditingWasDraft { get; private set; }

    /// <summary>
    /// IsEditMode and IsCreateMode are computed and have no backing field. LoadExistingDocument
    /// raises their notifications explicitly once EditingDocumentId is known.
    /// </summary>
    public bool IsEditMode => EditingDocumentId.HasValue;
    public bool IsCreateMode => !IsEditMode;

    /// <summary>
    /// Drafts can be saved again as drafts. A validated document in edit mode hides this button.
    /// </summary>
    public bool ShowSaveDraftButton => IsCreateMode || EditingWasDraft;

    /// <summary>
    /// The option to record the payment together with the document only applies
    /// to invoices that are being created or are still drafts.
    /// </summary>
    public bool ShowPaymentReceivedOption => IsInvoice && (IsCreateMode || EditingWasDraft);
    /// <summary>
    /// In create mode the title comes from the localization service. In edit mode the English or
    /// French text is built inline around the document number. LoadExistingDocument raises its
    /// change notification after the number is loaded.
    /// </summary>
    public string WindowTitleDisplay
    {
        get
        {
            var en = LocalizationService.Instance.IsEnglish;
            if (!IsEditMode) return LocalizationService.Instance.Get("CreateSalesDocument.Title");
            return en
                ? $"Edit {DocumentNumber} — Mon Gestionnaire Pro"
                : $"Modifier {DocumentNumber} — Mon Gestionnaire Pro";
        }
    }

    /// <summary>
    /// Edit mode adds the document type and number to the header text, and a separate draft wording
    /// when EditingWasDraft is set.
    /// </summary>
    public string HeaderTitleDisplay
    {
        get
        {
            var en = LocalizationService.Instance.IsEnglish;
            if (!IsEditMode) return LocalizationService.Instance.Get("CreateSalesDocument.Text_Creer_un_document_commercial");
            if (EditingWasDraft)
                return en ? $"Edit draft ({SelectedDocumentType}) — {DocumentNumber}" : $"Modifier le brouillon ({SelectedDocumentType}) — {DocumentNumber}";
            return en ? $"Edit {SelectedDocumentType} — {DocumentNumber}" : $"Modifier {SelectedDocumentType} — {DocumentNumber}";
        }
    }

    /// <summary>
    /// The subtitle switches to the edit hint only in edit mode. It is not re-notified when the
    /// language changes.
    /// </summary>
    public string HeaderSubtitleDisplay
    {
        get
        {
            var en = LocalizationService.Instance.IsEnglish;
            if (!IsEditMode) return LocalizationService.Instance.Get("CreateSalesDocument.Text_Selectionnez_le_type_de_document");
            return en
                ? "Update the customer, lines, pricing or terms, then save your changes."
                : "Modifiez le client, les articles, les prix ou les conditions, puis enregistrez vos changements.";
        }
    }

    /// <summary>
    /// Only reachable when ShowSaveDraftButton is true, so in edit mode this text applies only to
    /// drafts.
    /// </summary>
    public string SaveDraftButtonText
    {
        get
        {
            var en = LocalizationService.Instance.IsEnglish;
            if (!IsEditMode) return LocalizationService.Instance.Get("CreateSalesDocument.Content_Enregistrer_en_brouillon");
            return en ? "Save draft" : "Enregistrer le brouillon";
        }
    }

    /// <summary>
    /// The primary action reads "create" for new documents and "save &amp; validate" for drafts.
    /// For other editable documents it reads "save changes"; SaveDocumentAsync then passes
    /// validateNow as false.
    /// </summary>
    public string PrimaryButtonText
    {
        get
        {
            var en = LocalizationService.Instance.IsEnglish;
            if (!IsEditMode) return LocalizationService.Instance.Get("CreateSalesDocument.Text_Creer_le_document");
            if (EditingWasDraft)
                return en ? "Save & validate" : "Enregistrer et valider";
            return en ? "Save changes" : "Enregistrer les modifications";
        }
    }
    /// <summary>
    /// A plain string comparison. OnSelectedDocumentTypeChanged raises its notification because no
    /// backing field tracks it.
    /// </summary>
    public bool IsInvoice => SelectedDocumentType == "Facture de vente";
    
    /// <summary>
    /// Each view model instance gets its own card list, so the constructors' RemoveAll of the Avoir
    /// card affects only this instance. IsSelected on each card is kept in step by
    /// UpdateDocumentTypeSelection.
    /// </summary>
    public List<DocumentTypeCardModel> DocumentTypeCards { get; } = new()
    {
        new()
        {
            Type = "Facture de vente",
            Title = "Facture de vente",
            Subtitle = "Facturez vos clients",
            Prefix = "FAC",
            ActiveBorderColor = "#0066FF",
            ActiveBgColor = "#EFF6FF",
            IconBgColor = "#E0EDFE",
            IconFgColor = "#0066FF",
            IconPathData = "M14 2H6c-1.1 0-1.99.9-1.99 2L4 20c0 1.1.89 2 1.99 2H18c1.1 0 2-.9 2-2V8l-6-6zm2 16H8v-2h8v2zm0-4H8v-2h8v2zm-3-5V3.5L18.5 9H13z"
        },
        new()
        {
            Type = "Devis",
            Title = "Devis",
            Subtitle = "Proposez une offre commerciale",
            Prefix = "DEV",
            ActiveBorderColor = "#16A34A",
            ActiveBgColor = "#F0FDF4",
            IconBgColor = "#DCFCE7",
            IconFgColor = "#16A34A",
            IconPathData = "M3 17.25V21h3.75L17.81 9.94l-3.75-3.75L3 17.25zM20.71 7.04c.39-.39.39-1.02 0-1.41l-2.34-2.34c-.39-.39-1.02-.39-1.41 0l-1.83 1.83 3.75 3.75 1.83-1.83z"
        },
        new()
        {
            Type = "Facture proforma",
            Title = "Facture proforma",
            Subtitle = "Confirmation avant facturation",
            Prefix = "PRO",
            ActiveBorderColor = "#9333EA",
            ActiveBgColor = "#FAF5FF",
            IconBgColor = "#F3E8FF",
            IconFgColor = "#9333EA",
            IconPathData = "M19 3h-4.18C14.4 1.84 13.3 1 12 1c-1.3 0-2.4.84-2.82 2H5c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h14c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2zm-7 0c.55 0 1 .45 1 1s-.45 1-1 1-1-.45-1-1 .45-1 1-1zm2 14H7v-2h7v2zm3-4H7v-2h10v2zm0-4H7V7h10v2z"
        },
        new()
        {
            Type = "Bon de livraison",
            Title = "Bon de livraison",
            Subtitle = "Suivez vos expéditions",
            Prefix = "BL",
            ActiveBorderColor = "#EA580C",
            ActiveBgColor = "#FFF7ED",
            IconBgColor = "#FFEDD5",
            IconFgColor = "#EA580C",
            IconPathData = "M20 7.5L12 3 4 7.5v9L12 21l8-4.5v-9zM12 4.8l6 3.38-6 3.37-6-3.37L12 4.8zM5.5 8.78l5.5 3.09v6.75l-5.5-3.09V8.78zm7.5 9.84v-6.75l5.5-3.09v6.75l-5.5 3.09z"
        },
        new()
        {
            Type = "Avoir",
            Title = "Avoir",
            Subtitle = "Gérez vos retours et avoirs",
            Prefix = "AV",
            ActiveBorderColor = "#DC2626",
            ActiveBgColor = "#FEF2F2",
            IconBgColor = "#FEE2E2",
            IconFgColor = "#DC2626",
            IconPathData = "M12.5 8c-2.65 0-5.05.99-6.9 2.6L2 7v9h9l-3.62-3.62c1.39-1.16 3.16-1.88 5.12-1.88 3.54 0 6.55 2.31 7.6 5.5l2.37-.78C21.08 11.03 17.15 8 12.5 8z"
        }
    };

    /// <summary>
    /// Credit notes are excluded here as well as from the cards, so the type can never be switched
    /// to Avoir from this window.
    /// </summary>
    public ObservableCollection<string> DocumentTypesList { get; } =
        new(SalesDocumentType.All.Where(t => t != "Avoir"));
    
    /// <summary>
    /// Cleared as soon as a scan starts, so the next scanner input starts from an empty box.
    /// </summary>
    [ObservableProperty] private string _scanInput = string.Empty;
    [ObservableProperty] private string _scanMessage = string.Empty;

    /// <summary>True when the selected delivery condition lets the seller enter delivery fees (stored as FraisTransportHt).</summary>
    public bool CanEditFraisTransport => DeliveryConditions.AllowsTransportFees(SelectedDeliveryCondition);

    /// <summary>True when the current condition allows picking the VAT rate on transport.</summary>
    public bool CanEditTauxTvaTransport => DeliveryConditions.AllowsTransportVatSelection(SelectedDeliveryCondition);

    [RelayCommand]
    private void ToggleNotesExpanded() => IsNotesExpanded = !IsNotesExpanded;

    [RelayCommand]
    private void ToggleDeliveryFeesExpanded() => IsDeliveryFeesExpanded = !IsDeliveryFeesExpanded;

    /// <summary>
    /// Computed from FraisTransportHt; its notification is raised at the end of every
    /// RecalculateTotals.
    /// </summary>
    public bool HasFraisTransport => FraisTransportHt > 0m;

    /// <summary>
    /// These dialog delegates are set by the view. When one is null, the catalog and new-customer
    /// commands do nothing, and a product with variants cannot be added by scan or from the
    /// catalog.
    /// </summary>
    public Func<Task<Customer?>>? ShowAddCustomerDialogAsync { get; set; }
    public Func<Task<List<Product>?>>? ShowCatalogPickerDialogAsync { get; set; }
    public Func<Product, Task<ProductVariant?>>? ShowVariantPickerAsync { get; set; }

    /// <summary>
    /// The create-mode constructor. EditingDocumentId stays null, so IsEditMode is false.
    /// </summary>
    public CreateSalesDocumentViewModel(string? initialType = null, User? currentUser = null, Func<AppDbContext>? dbFactory = null)
    {
        // Without an injected factory, each operation opens a default AppDbContext.
        _dbFactory = dbFactory ?? (() => new AppDbContext());

        // Avoirs are not created from the standard document type cards.
        DocumentTypeCards.RemoveAll(c => c.Type == "Avoir");

        // Falls back from the explicit user, to the session user, then to a built-in administrator
        // with Id 1.
        _currentUser = currentUser ?? CurrentSession.CurrentUser ?? new User { Id = 1, Nom = "Administrateur", Role = "Administrateur" };

        // An empty or unknown initialType keeps the invoice default. The backing fields are
        // written directly so the generated change handlers do not run before LoadData. A delivery
        // note starts with no due date.
        if (!string.IsNullOrEmpty(initialType) && SalesDocumentType.All.Contains(initialType))
        {
            _selectedDocumentType = initialType;
            if (initialType == "Bon de livraison")
                _dateEcheance = null;
        }

        // LoadData fills the selectors first. The number is then fetched for the final type and
        // issue year, and one blank line is added so the grid is not empty.
        LoadData();
        UpdateDocumentTypeSelection();
        RefreshDocumentNumber();
        AddEmptyLine();
    }

    /// <summary>Reopen an existing editable document and save it in place (same <i>Id</i>).</summary>
    public CreateSalesDocumentViewModel(int editDocumentId, User? currentUser = null, Func<AppDbContext>? dbFactory = null)
    {
        _dbFactory = dbFactory ?? (() => new AppDbContext());
        DocumentTypeCards.RemoveAll(c => c.Type == "Avoir");

        _currentUser = currentUser ?? CurrentSession.CurrentUser ?? new User { Id = 1, Nom = "Administrateur", Role = "Administrateur" };

        // Set before loading so IsEditMode is already true. OnSelectedDocumentTypeChanged then
        // returns early, and RefreshDocumentNumber leaves the stored number alone.
        EditingDocumentId = editDocumentId;
        LoadData();
        // Throws InvalidOperationException when the document is missing or no longer editable.
        // Nothing here catches it, so the constructor fails.
        LoadExistingDocument(editDocumentId);
    }

    private void LoadExistingDocument(int documentId)
    {
        _isLoadingExisting = true;
        try
        {
            using var db = _dbFactory();
            // Customer, commercial and line products are loaded eagerly because they are used
            // after the context is disposed.
            var doc = db.SalesDocuments
                .Include(d => d.Customer)
                .Include(d => d.Commercial)
                .Include(d => d.Lines).ThenInclude(l => l.Product)
                .FirstOrDefault(d => d.Id == documentId)
                ?? throw new InvalidOperationException("Document commercial introuvable.");

            // CanEdit lives on SalesDocument. The message names validated, converted or closed
            // documents as the refused cases.
            if (!doc.CanEdit)
                throw new InvalidOperationException("Ce document est validé, converti ou clôturé et ne peut plus être modifié.");

            // Drives the header and button texts, ShowSaveDraftButton, and whether saving
            // validates the draft.
            EditingWasDraft = doc.EstBrouillon;
            SelectedDocumentType = doc.TypeDocument;
            DocumentNumber = doc.Numero;
            // The time parts are stripped. SaveDocumentAsync adds the current time of day back
            // when the date has none.
            DateEmission = doc.DateEmission.Date;
            DateEcheance = doc.DateEcheance?.Date;
            ReferenceExterne = doc.ReferenceExterne ?? string.Empty;

            // The customer list only holds active customers. A linked customer missing from it is
            // appended from the loaded navigation so the selection can show it. If neither exists,
            // the LoadData default remains selected.
            if (doc.CustomerId is int cid)
            {
                var c = Customers.FirstOrDefault(x => x.Id == cid);
                if (c == null && doc.Customer != null)
                {
                    Customers.Add(doc.Customer);
                    c = doc.Customer;
                }
                SelectedCustomer = c ?? SelectedCustomer;
            }
            else if (!string.IsNullOrWhiteSpace(doc.NomClient))
            {
                // A document with no customer link is matched by stored name, ignoring case. With
                // no match, the default chosen in LoadData stays.
                SelectedCustomer = Customers.FirstOrDefault(c => string.Equals(c.Nom, doc.NomClient, StringComparison.OrdinalIgnoreCase))
                    ?? SelectedCustomer;
            }

            // The same fallback as for customers: a commercial outside the active
            // administrator/seller list is appended from the loaded navigation.
            if (doc.CommercialId is int uid)
            {
                var u = Commercials.FirstOrDefault(x => x.Id == uid);
                if (u == null && doc.Commercial != null)
                {
                    Commercials.Add(doc.Commercial);
                    u = doc.Commercial;
                }
                SelectedCommercial = u ?? SelectedCommercial;
            }

            // Values not offered by the default list are added before selection, so the selector
            // shows the stored text instead of dropping it.
            if (!string.IsNullOrWhiteSpace(doc.ModeReglement))
            {
                if (!PaymentMethodsList.Contains(doc.ModeReglement))
                    PaymentMethodsList.Add(doc.ModeReglement);
                SelectedPaymentMethod = doc.ModeReglement;
            }
            if (!string.IsNullOrWhiteSpace(doc.ConditionsPaiement))
            {
                if (!PaymentConditionsList.Contains(doc.ConditionsPaiement))
                    PaymentConditionsList.Add(doc.ConditionsPaiement);
                SelectedPaymentCondition = doc.ConditionsPaiement;
            }

            if (!string.IsNullOrWhiteSpace(doc.ConditionsLivraison))
            {
                if (!DeliveryConditionsList.Contains(doc.ConditionsLivraison))
                    DeliveryConditionsList.Add(doc.ConditionsLivraison);
                SelectedDeliveryCondition = doc.ConditionsLivraison;
            }

            // Each of these setters can trigger RecalculateTotals through its change handler. The
            // explicit call after the finally block produces the definitive totals.
            FraisTransportHt = doc.FraisTransportHt;
            // A stored rate other than 18 or 0 is added so the rate selector can display it.
            if (!TransportTvaRates.Contains(doc.TauxTvaTransport))
                TransportTvaRates.Add(doc.TauxTvaTransport);
            TauxTvaTransport = doc.TauxTvaTransport;
            TauxEscompte = doc.TauxEscompte;
            EmballagesHt = doc.EmballagesHt;
            EmballagesConsignes = doc.EmballagesConsignes;
            AutresTaxes = doc.AutresTaxes;
            AcompteVerse = doc.AcompteVerse;
            MentionExonerationTva = doc.MentionExonerationTva ?? string.Empty;

            NotesClient = doc.NotesClient ?? string.Empty;
            NotesInternes = doc.NotesInternes ?? string.Empty;
            // The fees panel opens when any charge is non-zero, packaging is returnable, an
            // exemption note exists, or delivery is anything other than "Retrait en magasin".
            IsDeliveryFeesExpanded = FraisTransportHt > 0 || TauxEscompte > 0 || EmballagesHt > 0 ||
                AutresTaxes > 0 || AcompteVerse > 0 || EmballagesConsignes ||
                !string.IsNullOrWhiteSpace(MentionExonerationTva) ||
                !string.Equals(SelectedDeliveryCondition, "Retrait en magasin", StringComparison.OrdinalIgnoreCase);
            IsNotesExpanded = !string.IsNullOrWhiteSpace(NotesClient) || !string.IsNullOrWhiteSpace(NotesInternes);

            Lines.Clear();
            // Rows follow the stored display order, with Id breaking ties between equal order
            // values.
            foreach (var l in doc.Lines.OrderBy(x => x.OrdreAffichage).ThenBy(x => x.Id))
            {
                var row = new SalesDocumentLineItemViewModel(RecalculateTotals)
                {
                    ProductId = l.ProductId,
                    Product = l.Product,
                    VariantId = l.VariantId,
                    Description = l.Description,
                    Details = l.Details ?? string.Empty,
                    Quantite = l.Quantite,
                    PrixUnitaire = l.PrixUnitaire,
                    TauxTva = l.TauxTva
                };
                if (l.RemisePourcentage > 0)
                {
                    row.RemiseType = "%";
                    row.RemisePourcentage = l.RemisePourcentage;
                }
                else if (l.RemiseValeur > 0)
                {
                    row.RemiseType = "FCFA";
                    row.RemiseValeur = l.RemiseValeur;
                }
                else
                {
                    row.RemiseType = "%";
                    row.RemisePourcentage = 0m;
                    row.RemiseValeur = 0m;
                }
                // Runs once every property is set, so the row totals reflect the full loaded
                // values.
                row.Recalculate();
                Lines.Add(row);
            }

            // A document saved without lines still opens with one blank row to edit.
            if (Lines.Count == 0)
                AddEmptyLine();

            RenumberLines();
            // Set near the end so the line totals exist first. Its change handler recalculates
            // only if the value actually changes from zero.
            RemiseGlobale = SalesDocumentService.ComputeGlobalDiscount(doc);
            UpdateDocumentTypeSelection();
        }
        finally
        {
            _isLoadingExisting = false;
        }
        // Runs outside the loading flag and regardless of which properties changed, so the totals
        // always match the loaded lines.
        RecalculateTotals();
        // These computed properties have no backing field, so the bindings must be told they
        // changed once the edit state is known.
        OnPropertyChanged(nameof(IsEditMode));
        OnPropertyChanged(nameof(IsCreateMode));
        OnPropertyChanged(nameof(EditingWasDraft));
        OnPropertyChanged(nameof(ShowSaveDraftButton));
        OnPropertyChanged(nameof(ShowPaymentReceivedOption));
        OnPropertyChanged(nameof(WindowTitleDisplay));
        OnPropertyChanged(nameof(HeaderTitleDisplay));
        OnPropertyChanged(nameof(HeaderSubtitleDisplay));
        OnPropertyChanged(nameof(SaveDraftButtonText));
        OnPropertyChanged(nameof(PrimaryButtonText));
        
    }

    /// <summary>
    /// Both collections are replaced rather than cleared, so the selectors rebind. Any database
    /// failure is shown through ErrorMessage instead of being thrown.
    /// </summary>
    public void LoadData()
    {
        try
        {
            using var db = _dbFactory();
            
            Customers = new ObservableCollection<Customer>(db.Customers.Where(c => c.Actif).OrderBy(c => c.Nom).ToList());
            if (Customers.Count > 0)
            {
                // Prefers a customer named exactly "Client comptant", and otherwise the first one
                // alphabetically. With no active customers, nothing is selected.
                SelectedCustomer = Customers.FirstOrDefault(c => c.Nom == "Client comptant") ?? Customers[0];
            }

            // Only active users with the administrator or seller role can be chosen as commercial.
            Commercials = new ObservableCollection<User>(db.Users.Where(u => u.Actif && (u.Role == "Administrateur" || u.Role == "Vendeur")).OrderBy(u => u.Nom).ToList());
            // The current user is preselected when eligible, and otherwise the first eligible
            // user, or null when there are none.
            SelectedCommercial = Commercials.FirstOrDefault(u => u.Id == _currentUser.Id) ?? Commercials.FirstOrDefault();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Erreur lors du chargement des données : {ex.Message}";
        }
    }

    /// <summary>
    /// Marks exactly the card whose Type equals SelectedDocumentType. When that type has no card,
    /// none is selected.
    /// </summary>
    private void UpdateDocumentTypeSelection()
    {
        foreach (var card in DocumentTypeCards)
        {
            card.IsSelected = card.Type == SelectedDocumentType;
        }
    }

    /// <summary>
    /// The notifications and card highlight run in every mode. The remaining steps only apply to a
    /// new document.
    /// </summary>
    partial void OnSelectedDocumentTypeChanged(string value)
    {
        OnPropertyChanged(nameof(IsInvoice));
        OnPropertyChanged(nameof(ShowPaymentReceivedOption));
        UpdateDocumentTypeSelection();
        // When editing, the type is fixed and the stored number and dates must be kept.
        if (_isLoadingExisting || IsEditMode) return;
        // Recording a payment is only offered for invoices, so the flag is cleared whenever the
        // type changes.
        PaymentReceived = false;
        // Each type has its own prefix and sequence, so the number is fetched again.
        RefreshDocumentNumber();
        // Delivery notes carry no due date. Switching back to another type restores one from the
        // payment condition when it was cleared.
        if (value == "Bon de livraison")
            DateEcheance = null;
        else if (DateEcheance is null)
            ApplyPaymentConditionDueDate();
    }

    /// <summary>
    /// Ignored while loading, so the stored due date is not recomputed during load.
    /// </summary>
    partial void OnDateEmissionChanged(DateTime? value)
    {
        if (_isLoadingExisting) return;
        // The number depends on the issue year, so a new document is renumbered when its date
        // moves.
        if (!IsEditMode)
            RefreshDocumentNumber();
        // Delivery notes have no due date, so there is nothing to recompute.
        if (SelectedDocumentType == "Bon de livraison") return;
        if (DateEmission is not null)
            ApplyPaymentConditionDueDate();
    }

    /// <summary>
    /// Ignored while loading so the stored due date survives. Afterwards, picking a condition in
    /// edit mode does recompute it.
    /// </summary>
    partial void OnSelectedPaymentConditionChanged(string value)
    {
        if (_isLoadingExisting) return;
        ApplyPaymentConditionDueDate();
    }

    /// <summary>Sets <see cref="DateEcheance"/> from the selected payment condition and the issue date.</summary>
    private void ApplyPaymentConditionDueDate()
    {
        // A delivery note always has its due date cleared, whatever the condition.
        if (SelectedDocumentType == "Bon de livraison")
        {
            DateEcheance = null;
            return;
        }

        // With no issue date, today is used. For example, an issue date D with "À 30 jours" gives
        // D + 30 days. An unlisted condition keeps the current due date, or D + 15 when there is
        // none.
        var baseDate = DateEmission ?? DateTime.Today;
        DateEcheance = SelectedPaymentCondition switch
        {
            "Au comptant" => baseDate,
            "À 15 jours" => baseDate.AddDays(15),
            "À 30 jours" => baseDate.AddDays(30),
            "À 45 jours" => baseDate.AddDays(45),
            "À 60 jours" => baseDate.AddDays(60),
            _ => DateEcheance ?? baseDate.AddDays(15)
        };
    }

    /// <summary>
    /// Ignored in edit mode, and for any value outside SalesDocumentType.All.
    /// </summary>
    [RelayCommand]
    public void SelectType(string type)
    {
        if (IsEditMode) return;
        if (SalesDocumentType.All.Contains(type))
        {
            SelectedDocumentType = type;
        }
    }

    /// <summary>
    /// Asks AppDbContext for the next number of the selected type in the issue year. Edit mode
    /// never renumbers.
    /// </summary>
    public void RefreshDocumentNumber()
    {
        if (IsEditMode) return;
        
        try
        {
            using var db = _dbFactory();
            var year = DateEmission?.Year ?? DateTime.Now.Year;
            DocumentNumber = AppDbContext.GetNextSalesDocumentNumber(db, SelectedDocumentType, year);
        }
        catch (Exception ex)
        {
            // If the lookup fails, the number falls back to the type prefix, the current year and
            // 0001. That fallback can collide with an existing number.
            DocumentNumber = $"{SalesDocumentType.GetPrefix(SelectedDocumentType)}-{DateTime.Now.Year}-0001";
            Console.WriteLine("Erreur numéro: " + ex.Message);
        }
    }

    [RelayCommand]
    public void AddEmptyLine()
    {
        // A new row starts with quantity 1, price 0 and 18 % VAT. Its number is corrected by
        // RenumberLines.
        var line = new SalesDocumentLineItemViewModel(RecalculateTotals)
        {
            LineNumber = Lines.Count + 1,
            Description = "",
            Quantite = 1,
            PrixUnitaire = 0,
            TauxTva = 18
        };
        Lines.Add(line);
        RenumberLines();
        RecalculateTotals();
    }

    [RelayCommand]
    public void RemoveLine(SalesDocumentLineItemViewModel? line)
    {
        // Null rows and rows not in the collection are ignored. Removing the last row leaves the
        // grid empty until another is added.
        if (line != null && Lines.Contains(line))
        {
            Lines.Remove(line);
            RenumberLines();
            RecalculateTotals();
        }
    }

    /// <summary>
    /// Assigns 1-based numbers in collection order. It runs after every insert or removal so the
    /// numbers have no gaps.
    /// </summary>
    public void RenumberLines()
    {
        int i = 1;
        foreach (var l in Lines)
        {
            l.LineNumber = i++;
        }
    }

    [RelayCommand]
    public async Task ScanAsync()
    {
        // The input is captured and cleared before any await, so scanner input that arrives during
        // the lookup is not mixed into this code.
        var raw = ScanInput;
        if (string.IsNullOrWhiteSpace(raw)) return;
        ScanInput = string.Empty;

        await using var db = _dbFactory();
        var match = await ScanCodeService.ResolveAsync(db, raw, true);
        if (!match.Found)
        {
            ScanMessage = $"Code « {match.MatchedCode} » inconnu ou article non vendable.";
            return;
        }

        var p = match.Product!;
        // A variant resolved directly from the code is used only for products that have variants.
        // Otherwise the user is asked to pick one.
        var variant = p.HasVariants ? match.Variant : null;
        if (p.HasVariants && variant == null)
        {
            variant = ShowVariantPickerAsync != null ? await ShowVariantPickerAsync(p) : null;
            if (variant == null)
            {
                ScanMessage = $"Choisissez la variante de {p.Name}.";
                return;
            }
        }

        // Scanning the same product and variant again adds 1 to the quantity of the existing row,
        // keeping its price, instead of adding a row.
        var existing = Lines.FirstOrDefault(l => l.ProductId == p.Id && l.VariantId == variant?.Id);
        if (existing != null)
        {
            existing.Quantite += 1.0m;
        }
        else
        {
            // A single untouched placeholder row (no description, price 0) is dropped so the
            // scanned item becomes the first line.
            if (Lines.Count == 1 && string.IsNullOrWhiteSpace(Lines[0].Description) && Lines[0].PrixUnitaire == 0)
            {
                Lines.Clear();
            }

            // The resolved price is treated as tax-inclusive and converted to a net unit price.
            // For example, 11800 at 18 % gives 11800 / 1.18 = 10000.00. At 0 % the price is kept
            // as is.
            var (prix, _) = Services.Pos.PricingAndPromotionService
                .ResolveUnitPrice(p, variant, 1.0m, SelectedCustomer?.TarifGrille, 0m);

            var line = new SalesDocumentLineItemViewModel(RecalculateTotals)
            {
                ProductId = p.Id,
                Product = p,
                VariantId = variant?.Id,
                Description = variant?.FullName(p) ?? (p.Name ?? "Article"),
                Details = $"Réf: {variant?.Reference ?? p.Reference}",
                Quantite = 1.0m,
                PrixUnitaire = p.TauxTva > 0 ? Math.Round(prix / (1.0m + p.TauxTva / 100m), 2) : prix,
                TauxTva = p.TauxTva
            };
            Lines.Add(line);
            RenumberLines();
        }

        RecalculateTotals();
        // The confirmation notes when the code was corrected for a scanner typing in QWERTY on an
        // AZERTY keyboard.
        ScanMessage = (variant?.FullName(p) ?? p.Name) + " ajouté." +
                      (match.CorrectedFromAzerty ? " (code corrigé : douchette en QWERTY sur clavier AZERTY)" : string.Empty);
    }

    [RelayCommand]
    public async Task OpenCatalogPickerAsync()
    {
        if (ShowCatalogPickerDialogAsync != null)
        {
            var selected = await ShowCatalogPickerDialogAsync();
            // A cancelled or empty selection leaves the lines untouched.
            if (selected != null && selected.Any())
            {
                // The blank placeholder row is removed before the products are processed, in the
                // same way as for scans.
                if (Lines.Count == 1 && string.IsNullOrWhiteSpace(Lines[0].Description) && Lines[0].PrixUnitaire == 0)
                {
                    Lines.Clear();
                }

                foreach (var p in selected)
                {
                    ProductVariant? variant = null;
                    if (p.HasVariants)
                    {
                        variant = ShowVariantPickerAsync != null ? await ShowVariantPickerAsync(p) : null;
                        // Products with variants are skipped when no variant is chosen. The rest
                        // of the selection is still added.
                        if (variant == null) continue;
                    }
                    // Unlike scanning, catalog picks always add new rows, even for a product that
                    // is already on the document. The price is converted from tax-inclusive to net
                    // the same way.
                    var selectedPrice = Services.Pos.PricingAndPromotionService
                        .ResolveUnitPrice(p, p.HasVariants ? variant : null, 1.0m, SelectedCustomer?.TarifGrille, 0m).Item1;
                    var line = new SalesDocumentLineItemViewModel(RecalculateTotals)
                    {
                        ProductId = p.Id,
                        Product = p,
                        VariantId = variant?.Id,
                        Description = variant?.FullName(p) ?? (p.Name ?? "Article"),
                        Details = $"Réf: {variant?.Reference ?? p.Reference}",
                        Quantite = 1.0m,
                        PrixUnitaire = p.TauxTva > 0 ? Math.Round(selectedPrice / (1.0m + p.TauxTva / 100m), 2) : selectedPrice,
                        TauxTva = p.TauxTva // Inherit from product
                    };
                    Lines.Add(line);
                }
                
                RenumberLines();
                RecalculateTotals();
            }
        }
    }

    [RelayCommand]
    public async Task OpenNewCustomerAsync()
    {
        // With no dialog delegate, the command does nothing.
        if (ShowAddCustomerDialogAsync != null)
        {
            var newCustomer = await ShowAddCustomerDialogAsync();
            if (newCustomer != null)
            {
                // The new customer is added to the local list and selected. The list is not
                // reloaded from the database.
                Customers.Add(newCustomer);
                SelectedCustomer = newCustomer;
            }
        }
    }

    public void RecalculateTotals()
    {
        // This is the plain sum of the line totals. The formatted subtotal below shows the TotalHt
        // computed by the service instead.
        SousTotalHt = Lines.Sum(l => l.TotalLigneHt);

        // Mirrors the charge fields used when saving, so the totals shown match what is stored.
        // Packaging VAT is 0 % when returnable and 18 % otherwise.
        var tempDoc = new SalesDocument
        {
            ConditionsLivraison = SelectedDeliveryCondition,
            FraisTransportHt = FraisTransportHt,
            TauxTvaTransport = TauxTvaTransport,
            TauxEscompte = TauxEscompte,
            EmballagesHt = EmballagesHt,
            EmballagesConsignes = EmballagesConsignes,
            TauxTvaEmballages = EmballagesConsignes ? 0m : 18m,
            AutresTaxes = AutresTaxes,
            AcompteVerse = AcompteVerse
        };
        // CalculateTotals writes its results into tempDoc, and the results are read back from that
        // object.
        SalesDocumentService.CalculateTotals(tempDoc, Lines.Select(ToDomainLine), RemiseGlobale);

        TotalTva = tempDoc.TotalTva;
        TotalTtc = tempDoc.TotalTtc;

        // N0 rounds to whole units with the current culture's group separator. For example,
        // 1234567.4 shows as "1,234,567 FCFA" in an English culture.
        FormattedSousTotalHt = $"{tempDoc.TotalHt:N0} FCFA";
        FormattedRemiseGlobale = $"{RemiseGlobale:N0} FCFA";
        FormattedFraisTransportHt = $"{tempDoc.FraisTransportHt:N0} FCFA";
        FormattedTotalTva = $"{TotalTva:N0} FCFA";
        FormattedTotalTtc = $"{TotalTtc:N0} FCFA";
        // HasFraisTransport has no backing field, so it is re-announced after every recalculation.
        OnPropertyChanged(nameof(HasFraisTransport));
    }

    partial void OnSelectedDeliveryConditionChanged(string value)
    {
        // When transport fees don't apply, blank them and zero the rate.
        // Port débours leaves the fee as entered with a 0% rate; Port forfaitaire
        // defaults the rate to 18%.
        if (!_isLoadingExisting)
        {
            if (!DeliveryConditions.AllowsTransportFees(value))
            {
                FraisTransportHt = 0m;
                TauxTvaTransport = 0m;
            }
            else if (string.Equals(value, "Port débours", StringComparison.OrdinalIgnoreCase))
            {
                TauxTvaTransport = 0m;
            }
            else if (string.Equals(value, "Port forfaitaire", StringComparison.OrdinalIgnoreCase))
            {
                TauxTvaTransport = 18m;
            }
        }

        // The two flags depend on the condition and are re-announced in every mode. Totals are
        // recalculated because the fees or rate may have changed.
        OnPropertyChanged(nameof(CanEditFraisTransport));
        OnPropertyChanged(nameof(CanEditTauxTvaTransport));
        RecalculateTotals();
    }

    /// <summary>
    /// Each document-level charge change refreshes the totals immediately, including while an
    /// existing document is loading.
    /// </summary>
    partial void OnFraisTransportHtChanged(decimal value) => RecalculateTotals();
    partial void OnTauxTvaTransportChanged(decimal value) => RecalculateTotals();
    partial void OnTauxEscompteChanged(decimal value) => RecalculateTotals();
    partial void OnEmballagesHtChanged(decimal value) => RecalculateTotals();
    partial void OnEmballagesConsignesChanged(bool value) => RecalculateTotals();
    partial void OnAutresTaxesChanged(decimal value) => RecalculateTotals();
    partial void OnAcompteVerseChanged(decimal value) => RecalculateTotals();
    partial void OnRemiseGlobaleChanged(decimal value) => RecalculateTotals();

    [RelayCommand]
    public async Task SaveDraftAsync()
    {
        await SaveDocumentAsync(isDraft: true);
    }

    [RelayCommand]
    public async Task CreateDocumentAsync()
    {
        await SaveDocumentAsync(isDraft: false);
    }

    /// <summary>
    /// Blocks a second save, for example a double click, while one is in progress. It is only set
    /// after validation passes.
    /// </summary>
    private bool _saving;

    private async Task SaveDocumentAsync(bool isDraft)
    {
        if (_saving) return;
        ErrorMessage = string.Empty;

        // Rows with neither a description nor a product are treated as blank and dropped from the
        // save.
        var validLines = Lines.Where(l => !string.IsNullOrWhiteSpace(l.Description) || l.ProductId.HasValue).ToList();

        if (validLines.Count == 0)
        {
            ErrorMessage = "Veuillez ajouter au moins une ligne valide au document.";
            return;
        }

        // The checks stop at the first invalid row, and ErrorMessage names that row's description.
        foreach (var line in validLines)
        {
            if (line.Quantite <= 0)
            {
                ErrorMessage = $"La quantité pour '{line.Description}' doit être supérieure à 0.";
                return;
            }
            // The number of decimals allowed in a quantity comes from the line itself.
            // Qty.DecimalsError builds the message using the product's unit.
            if (Qty.ExceedsDecimals(line.Quantite, line.QuantityDecimals))
            {
                ErrorMessage = Qty.DecimalsError(line.Description, line.Product?.UniteMesure, line.QuantityDecimals);
                return;
            }
            if (line.PrixUnitaire < 0)
            {
                ErrorMessage = $"Le prix unitaire pour '{line.Description}' ne peut pas être négatif.";
                return;
            }
        }

        try
        {
            _saving = true;
            using var db = _dbFactory();

            // A document dated today keeps the current time. A different day with no time part
            // gets today's clock time. For example, a past day at 00:00 becomes that day at the
            // current time.
            var created = (DateEmission ?? DateTime.Today);
            if (created.Date == DateTime.Today)
                created = DateTime.Now;
            else if (created.TimeOfDay == TimeSpan.Zero)
                created = created.Date.Add(DateTime.Now.TimeOfDay);

            // A detached document built from the form. Customer and commercial names are copied
            // next to their ids, and "Client comptant" is used when no customer is selected.
            var newDoc = new SalesDocument
            {
                Numero = DocumentNumber,
                TypeDocument = SelectedDocumentType,
                DateEmission = created,
                DateEcheance = DateEcheance,
                CustomerId = SelectedCustomer?.Id,
                NomClient = SelectedCustomer?.Nom ?? "Client comptant",
                ReferenceExterne = ReferenceExterne?.Trim(),
                CommercialId = SelectedCommercial?.Id,
                NomCommercial = SelectedCommercial?.Nom,
                ModeReglement = SelectedPaymentMethod,
                ConditionsPaiement = SelectedPaymentCondition,

                ConditionsLivraison = SelectedDeliveryCondition,
                TauxEscompte = TauxEscompte,
                FraisTransportHt = FraisTransportHt,
                TauxTvaTransport = TauxTvaTransport,
                EmballagesHt = EmballagesHt,
                EmballagesConsignes = EmballagesConsignes,
                TauxTvaEmballages = EmballagesConsignes ? 0m : 18m,
                AutresTaxes = AutresTaxes,
                AcompteVerse = AcompteVerse,
                MentionExonerationTva = string.IsNullOrWhiteSpace(MentionExonerationTva) ? null : MentionExonerationTva.Trim(),

                NotesClient = NotesClient?.Trim(),
                NotesInternes = NotesInternes?.Trim()
            };

            // Only the validated rows are converted. Their discounts are reduced to the selected
            // discount type.
            var newLines = validLines.Select(ToDomainLine).ToList();
            SalesDocument? createdDoc = null;

            // In edit mode, the document with the same id is updated. It is validated only when a
            // draft is saved with the primary button.
            if (IsEditMode)
            {
                await SalesDocumentService.UpdateDocumentAsync(
                    db,
                    EditingDocumentId!.Value,
                    newDoc,
                    newLines,
                    _currentUser,
                    validateNow: !isDraft && EditingWasDraft,
                    remiseGlobale: RemiseGlobale,
                    paymentReceived: PaymentReceived);
            }
            else
            {
                // In create mode, the created document is kept so it can be sent afterwards.
                createdDoc = await SalesDocumentService.CreateDocumentAsync(
                    db,
                    newDoc,
                    newLines,
                    _currentUser,
                    isDraft,
                    remiseGlobale: RemiseGlobale,
                    paymentReceived: PaymentReceived);
            }

            // The window is asked to close before the optional send, so the send dialog opens
            // after the form has been dismissed.
            RequestClose?.Invoke(true);
            // Sending applies only to newly created non-draft documents. Edits and drafts never
            // trigger it.
            if (createdDoc != null && !isDraft && SendToCustomerAfterCreation && SendAfterCreationAsync != null)
                await SendAfterCreationAsync(createdDoc);
        }
        catch (Exception ex)
        {
            // Any failure from the database or the service is shown in the form, which stays open
            // for correction.
            ErrorMessage = ex.Message;
        }
        finally
        {
            _saving = false;
        }
    }

    /// <summary>
    /// Only the discount that matches RemiseType is kept and the other is zeroed. For example, a
    /// "%" row with a leftover amount of 500 saves RemiseValeur 0.
    /// </summary>
    private static SalesDocumentLine ToDomainLine(SalesDocumentLineItemViewModel l) => new()
    {
        ProductId = l.ProductId,
        VariantId = l.VariantId,
        Description = l.Description,
        Details = l.Details,
        Quantite = l.Quantite,
        PrixUnitaire = l.PrixUnitaire,
        TauxTva = l.TauxTva,
        RemiseValeur = l.RemiseType == "FCFA" ? l.RemiseValeur : 0m,
        RemisePourcentage = l.RemiseType == "%" ? l.RemisePourcentage : 0m
    };

    /// <summary>
    /// Closes without saving. Listeners receive false.
    /// </summary>
    [RelayCommand]
    public void Cancel()
    {
        RequestClose?.Invoke(false);
    }

    /// <summary>
    /// A null value counts as length 0. The counter only displays the length and does not limit
    /// input.
    /// </summary>
    partial void OnNotesClientChanged(string value)
    {
        ClientNotesCounter = $"{value?.Length ?? 0}/500";
    }

    partial void OnNotesInternesChanged(string value)
    {
        InternalNotesCounter = $"{value?.Length ?? 0}/500";
    }
}
