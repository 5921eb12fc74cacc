/*
 * Loads one sales document, with its customer, commercial, lines, products and variants, into a
 * read-only detail screen. The constructor builds the display strings and line rows once, while
 * totals, badges and permission flags are read from the loaded entity each time they are accessed.
 * The deposit flow is the only path that changes state here. It records the deposit through the
 * tracking service, copies the reloaded deposit onto the entity in memory, and raises change
 * notifications by hand. Edit, conversion, validation, export and sending are delegated to
 * callbacks set by the hosting window, and a callback that returns true closes the window through
 * RequestClose.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.ViewModels;

public partial class SalesDocumentDetailViewModel : ViewModelBase
{
    /// <summary>
    /// First throws InvalidOperationException when no document has this id. The context is disposed
    /// when the constructor ends, and AsNoTracking leaves the entity detached, so later changes to
    /// it are never saved by this context.
    /// </summary>
    public SalesDocumentDetailViewModel(int documentId)
    {
        using var db = new AppDbContext();
        // Lines is included twice so that both Product and Variant are loaded, which the reference
        // fallback on each line needs.
        var document = db.SalesDocuments
            .AsNoTracking()
            .Include(d => d.Customer)
            .Include(d => d.Commercial)
            .Include(d => d.Lines).ThenInclude(l => l.Product)
            .Include(d => d.Lines).ThenInclude(l => l.Variant)
            .First(d => d.Id == documentId);

        DocumentEntity = document;
        Title = $"{document.TypeDocument} {document.Numero} — {document.DateEmission:dd/MM/yyyy}";
        CustomerDisplay = document.ClientAffiche;
        CommercialDisplay = document.CommercialAffiche;

        // Only the parts that have a value are kept. With just a due date and an external
        // reference, two parts are joined by a single bullet separator, and with none the result
        // is an empty string.
        var metaParts = new List<string>();
        if (document.DateEcheance.HasValue) metaParts.Add($"Échéance : {document.DateEcheance.Value:dd/MM/yyyy}");
        if (!string.IsNullOrWhiteSpace(document.ConditionsPaiement)) metaParts.Add(document.ConditionsPaiement!);
        if (!string.IsNullOrWhiteSpace(document.ConditionsLivraison)) metaParts.Add(document.ConditionsLivraison!);
        if (!string.IsNullOrWhiteSpace(document.ReferenceExterne)) metaParts.Add($"Réf. : {document.ReferenceExterne}");
        MetaDisplay = string.Join("  •  ", metaParts);
        SourceDocumentDisplay = !string.IsNullOrWhiteSpace(document.SourceDocumentNumero)
            ? $"Issu du document {document.SourceDocumentNumero}"
            : string.Empty;

        // Sorting by Id after OrdreAffichage keeps lines that share a display order in a stable
        // sequence.
        Lines = document.Lines
            .OrderBy(l => l.OrdreAffichage)
            .ThenBy(l => l.Id)
            .Select(l =>
            {
                // This Math.Round overload rounds to a whole number. For example, 3 × 12.50 = 37.5
                // gives 38, and a 10% discount on it gives 3.8, shown as 4. The percentage wins
                // whenever it is above zero. The figure is for display only, because the line
                // totals below are copied from the stored values.
                var lineBrut = Math.Round(l.Quantite * l.PrixUnitaire, MidpointRounding.AwayFromZero);
                // Remise affichée par ligne : montant calculé depuis le pourcentage s'il est renseigné, sinon la valeur en montant.
                var remiseLigne = l.RemisePourcentage > 0
                    ? Math.Round(lineBrut * l.RemisePourcentage / 100m, MidpointRounding.AwayFromZero)
                    : l.RemiseValeur;
                return new SalesDocumentDetailLine
                {
                    Description = l.Description,
                    Reference = l.Variant?.Reference ?? l.Product?.Reference ?? "—",
                    Quantite = l.Quantite,
                    PrixUnitaireHt = l.PrixUnitaire,
                    RemiseDisplayValue = remiseLigne,
                    TauxTva = l.TauxTva,
                    TotalLigneHt = l.TotalLigneHt,
                    TotalLigneTtc = l.TotalLigneTtc
                };
            })
            .ToList();
    }

    /// <summary>
    /// Detached snapshot of the document. Every pass-through property below reads it live, so any
    /// change to its fields shows up only after a matching notification.
    /// </summary>
    public SalesDocument DocumentEntity { get; }
    public string Title { get; }
    public string TypeLabel => DocumentEntity.TypeDocument;
    public string TypeBadgeBg => DocumentEntity.TypeBadgeBg;
    public string TypeBadgeFg => DocumentEntity.TypeBadgeFg;
    public string TypeTone => DocumentEntity.TypeTone;
    public string Statut => DocumentEntity.Statut;
    public string StatutBadgeBg => DocumentEntity.StatutBadgeBg;
    public string StatutBadgeFg => DocumentEntity.StatutBadgeFg;
    public string StatutTone => DocumentEntity.StatutTone;
    public string CustomerDisplay { get; }
    public string CommercialDisplay { get; }
    public string MetaDisplay { get; }
    public string SourceDocumentDisplay { get; }
    public bool HasSourceDocument => !string.IsNullOrWhiteSpace(SourceDocumentDisplay);
    public string NotesClient => DocumentEntity.NotesClient ?? string.Empty;
    public bool HasNotesClient => !string.IsNullOrWhiteSpace(NotesClient);
    public IReadOnlyList<SalesDocumentDetailLine> Lines { get; }

    public string FormattedTotalHt => AppConfig.FormatAmount(DocumentEntity.TotalHt);
    public string FormattedTotalRemise => AppConfig.FormatAmount(DocumentEntity.TotalRemise);
    /// <summary>
    /// Each optional totals row is shown only when its amount is strictly positive, so zero and
    /// negative amounts are hidden.
    /// </summary>
    public bool HasRemise => DocumentEntity.TotalRemise > 0;
    public string FormattedEscompte => AppConfig.FormatAmount(DocumentEntity.EscompteHt);
    public bool HasEscompte => DocumentEntity.EscompteHt > 0;
    public string FormattedTransport => AppConfig.FormatAmount(DocumentEntity.FraisTransportHt);
    public bool HasTransport => DocumentEntity.FraisTransportHt > 0;
    public string FormattedEmballages => AppConfig.FormatAmount(DocumentEntity.EmballagesHt);
    public bool HasEmballages => DocumentEntity.EmballagesHt > 0;
    public string FormattedTotalTva => AppConfig.FormatAmount(DocumentEntity.TotalTva);
    public string FormattedAutresTaxes => AppConfig.FormatAmount(DocumentEntity.AutresTaxes);
    public bool HasAutresTaxes => DocumentEntity.AutresTaxes > 0;
    public string FormattedTotalTtc => AppConfig.FormatAmount(DocumentEntity.TotalTtc);

    // Acomptes : acompte payé + reste à payer.
    public string FormattedAcompte => AppConfig.FormatAmount(DocumentEntity.AcompteVerse);
    public bool HasAcompte => DocumentEntity.AcompteVerse > 0;
    /// <summary>
    /// Clamped at zero, so a deposit larger than the total shows 0 instead of a negative amount: a
    /// total of 100 with 120 paid gives 0.
    /// </summary>
    public string FormattedNetAPayer => AppConfig.FormatAmount(Math.Max(0m, DocumentEntity.TotalTtc - DocumentEntity.AcompteVerse));
    /// <summary>
    /// When no user is logged in, the user check passes and only the document's own flag decides.
    /// The next two permissions follow the same rule.
    /// </summary>
    public bool CanEdit => DocumentEntity.CanEdit &&
        (CurrentSession.CurrentUser is null || CurrentSession.CurrentUser.CanCreateSales);
    public bool CanConvertToInvoice => DocumentEntity.CanConvertToInvoice &&
        (CurrentSession.CurrentUser is null || CurrentSession.CurrentUser.CanCreateSales);
    public bool CanValidateDraft => DocumentEntity.CanValidateDraft &&
        (CurrentSession.CurrentUser is null || CurrentSession.CurrentUser.CanCreateSales);

    /// <summary>
    /// Left unset, the ExportPdf command does nothing.
    /// </summary>
    public Func<Task>? ExportPdfAsync { get; set; }

    // Acompte : utile sur un document actif non clôturé dont le client n'est pas comptant,
    // pour un utilisateur autorisé à encaisser les règlements.
    public bool CanRecordDeposit =>
        !DocumentEntity.EstBrouillon
        && !DocumentEntity.IsClosedOrConverted
        && DocumentEntity.TypeDocument is "Devis" or "Facture proforma" or "Bon de livraison"
        && DocumentEntity.Statut is not ("Expiré" or "Expirée")
        && DocumentEntity.Customer is { IsClientComptant: false }
        && DocumentEntity.TotalTtc - DocumentEntity.AcompteVerse > 0.5m
        && CurrentSession.CurrentUser is { CanEncaisserReglements: true };

    /// <summary>
    /// Unlike the other permissions, CanRecordDeposit above requires a logged-in user. A null
    /// DepositAmount means nothing has been entered, and it is reset to null after a successful
    /// deposit.
    /// </summary>
    [ObservableProperty] private decimal? _depositAmount;
    [ObservableProperty] private string _depositStatus = string.Empty;
    [ObservableProperty] private bool _depositIsError;

    // À vrai dès qu'un acompte a été encaissé depuis l'ouverture : la fenêtre signale au
    // parent de rappeler cet écran à la fermeture pour qu'il affiche l'acompte mis à jour.
    public bool HasChanges { get; private set; }

    // Fenêtre dédiée, le ViewModel se ferme lui-même via ce callback injecté par le view-code.
    public Action<bool>? RequestClose { get; set; }

    // Les callbacks d'édition / conversion / validation sont des comportements d'UI,
    // injectés par la fenêtre parente qui sait comment ouvrir les bons ViewModels de modification.
    public Func<SalesDocument, Task<bool>>? EditDocumentCallbackAsync { get; set; }
    /// <summary>
    /// Both are awaited for a bool, and only true closes the window.
    /// </summary>
    public Func<SalesDocument, Task<bool>>? ConvertToInvoiceCallbackAsync { get; set; }
    public Func<SalesDocument, Task<bool>>? ValidateDraftCallbackAsync { get; set; }

    // --- Impression & envoi ---
    public string[] DocumentLanguages => Services.Localization.LocalizationService.SupportedLanguageDisplays;
    /// <summary>
    /// Read once from the current document settings when the screen is built. The print and share
    /// commands pass it into every DocumentModel they build.
    /// </summary>
    public string DocumentLanguage { get; set; } = Services.Localization.LocalizationService
        .ToDisplayName(Services.Documents.DocumentSettingsManager.Current.DocumentLanguage);

    /// <summary>
    /// Receives the channel name, either "WhatsApp" or "E-mail". When set, it replaces the built-in
    /// share behaviour for both commands.
    /// </summary>
    public Func<string, Task>? SendAsync { get; set; }

    [RelayCommand]
    private async Task PrintDirectAsync()
    {
        // The document model is rebuilt on every print, so a language changed just before printing
        // is taken into account.
        var doc = Services.Documents.DocumentModel.FromSalesDocument(DocumentEntity, language: DocumentLanguage);
        await Services.Documents.PrintService.PrintAsync(doc, null, null, true);
    }

    [RelayCommand]
    private async Task ShareWhatsApp()
    {
        if (SendAsync is not null)
        {
            await SendAsync.Invoke("WhatsApp");
            return;
        }

        var doc = Services.Documents.DocumentModel.FromSalesDocument(DocumentEntity, language: DocumentLanguage);
        // The phone number is null when the document has no customer.
        Services.Documents.PrintService.ShareWhatsApp(doc, DocumentEntity.Customer?.Telephone);
    }

    [RelayCommand]
    private async Task ShareEmail()
    {
        if (SendAsync is not null)
        {
            await SendAsync.Invoke("E-mail");
            return;
        }

        var doc = Services.Documents.DocumentModel.FromSalesDocument(DocumentEntity, language: DocumentLanguage);
        Services.Documents.PrintService.PrepareEmail(doc, DocumentEntity.Customer?.Email);
    }

    [RelayCommand]
    private async Task RecordDepositAsync()
    {
        var user = CurrentSession.CurrentUser;
        // A missing user also ends here, with the same prompt to enter an amount.
        if (user is null || DepositAmount is null or <= 0m)
        {
            DepositIsError = true;
            DepositStatus = "Saisissez le montant de l'acompte.";
            return;
        }

        try
        {
            await using var db = new AppDbContext();
            // The service does the business checks. Its argument, state and authorisation errors
            // become status messages below, while any other exception propagates.
            await Services.QuoteTrackingService.RecordDepositAsync(db, DocumentEntity.Id, DepositAmount.Value, user);

            // Rafraîchit l'état en mémoire pour le panneau de totaux et les indicateurs.
            var reloaded = await db.SalesDocuments.AsNoTracking()
                .FirstAsync(d => d.Id == DocumentEntity.Id);
            // Only the deposit is copied back, and every other field keeps its value from when the
            // screen opened.
            DocumentEntity.AcompteVerse = reloaded.AcompteVerse;

            DepositIsError = false;
            // The message is built before DepositAmount is cleared on the next line, since it
            // reads that amount.
            DepositStatus = $"Acompte de {AppConfig.FormatAmount(DepositAmount.Value)} encaissé en caisse ; il sera déduit de la facture.";
            DepositAmount = null;
            HasChanges = true;

            // These are computed properties with no generated notifications, so the bindings must
            // be told by hand. HasChanges raises no notification.
            OnPropertyChanged(nameof(FormattedAcompte));
            OnPropertyChanged(nameof(HasAcompte));
            OnPropertyChanged(nameof(FormattedNetAPayer));
            OnPropertyChanged(nameof(CanRecordDeposit));
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or UnauthorizedAccessException)
        {
            DepositIsError = true;
            DepositStatus = ex.Message;
        }
    }

    [RelayCommand]
    private async Task EditDocumentAsync()
    {
        // With no callback, the result is false and the window stays open.
        if (await (EditDocumentCallbackAsync?.Invoke(DocumentEntity) ?? Task.FromResult(false)))
        {
            // true tells the host that the document may have changed.
            RequestClose?.Invoke(true);
        }
    }

    [RelayCommand]
    private async Task ConvertToInvoiceAsync()
    {
        if (await (ConvertToInvoiceCallbackAsync?.Invoke(DocumentEntity) ?? Task.FromResult(false)))
        {
            RequestClose?.Invoke(true);
        }
    }

    [RelayCommand]
    private async Task ValidateDraftAsync()
    {
        if (await (ValidateDraftCallbackAsync?.Invoke(DocumentEntity) ?? Task.FromResult(false)))
        {
            RequestClose?.Invoke(true);
        }
    }

    [RelayCommand]
    private async Task ExportPdf()
    {
        // Does nothing when the host has not supplied an exporter.
        if (ExportPdfAsync is not null)
            await ExportPdfAsync();
    }
}

public sealed partial class SalesDocumentDetailLine
{
    /// <summary>
    /// Shows up to three decimals with no trailing zeros, so 2.500 becomes "2.5" and 3 becomes "3".
    /// </summary>
    public string FormattedQuantite => Quantite.ToString("0.###");
    public string FormattedPrixUnitaire => AppConfig.FormatAmount(PrixUnitaireHt);
    /// <summary>
    /// A zero or negative line discount hides the discount label.
    /// </summary>
    public bool HasRemise => RemiseDisplayValue > 0;
    public string RemiseLabel => AppConfig.FormatAmount(RemiseDisplayValue);
}
