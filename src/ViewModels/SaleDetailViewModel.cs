using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Services.Documents;

namespace Mon_Gestionnaire_Pro.ViewModels;

public class SaleDetailLine
{
    public string ProductName { get; init; } = string.Empty;
    public string Reference { get; init; } = string.Empty;
    public string SerialNumero { get; init; } = string.Empty;
    public decimal Quantite { get; init; }
    public decimal PrixUnitaire { get; init; }
    /// <summary>
    /// Gross line amount before any return; returned quantity and amount are kept apart and not
    /// subtracted here.
    /// </summary>
    public decimal LineTotal => Quantite * PrixUnitaire;
    public decimal QuantiteRetournee { get; init; }
    public decimal MontantTTCRetourne { get; init; }
    /// <summary>
    /// A line with 0 returned reads as having no return; a negative quantity would also show none.
    /// </summary>
    public bool HasReturns => QuantiteRetournee > 0;
}

/// <summary>
/// Détail complet d'une facture (lignes, règlements, et possibilité de
/// ré-imprimer en PDF ou directement).
/// </summary>
public partial class SaleDetailViewModel : ViewModelBase
{
    public Models.Sale SaleEntity { get; }

    public string Title { get; }
    public string Customer { get; }
    public string PaymentInfo { get; }
    public decimal Total { get; }
    public IReadOnlyList<SaleDetailLine> Lines { get; }
    public IReadOnlyList<Models.CreditNote> LinkedCreditNotes { get; }
    public bool HasLinkedCreditNotes => LinkedCreditNotes.Count > 0;

    public decimal TotalAvoirsTTC => SaleEntity.TotalAvoirsTTC;
    public decimal NetFactureTTC => SaleEntity.NetFactureTTC;
    public decimal PayeNet => SaleEntity.PayeNet;
    public decimal ResteAPayerNet => SaleEntity.ResteAPayerNet;

    /// <summary>Résumé affichable de l'état de certification fiscale.</summary>
    public string FiscalDisplay => SaleEntity.FiscalStatut switch
    {
        null => string.Empty,
        "Certifiée" => $"Certifiée {Mon_Gestionnaire_Pro.Services.Fiscal.FiscalCatalog.System(SaleEntity.FiscalSysteme).Code} n° {SaleEntity.FiscalNumero}"
            + (SaleEntity.FiscalEnvironnement == "Test" ? " (test, sans valeur fiscale)" : ""),
        "Erreur" => $"Certification refusée : {SaleEntity.FiscalErreur}",
        _ => "Certification en attente" + (string.IsNullOrWhiteSpace(SaleEntity.FiscalErreur) ? "" : $" — {SaleEntity.FiscalErreur}")
    };

    /// <summary>
    /// Matches the null case of FiscalDisplay, so the fiscal block is hidden exactly when that text
    /// is empty.
    /// </summary>
    public bool HasFiscal => SaleEntity.FiscalStatut != null;

    public bool ShowAvoirBadge => SaleEntity.ShowAvoirBadge;
    public string AvoirBadgeText => SaleEntity.AvoirBadgeText;
    public string AvoirBadgeBg => SaleEntity.AvoirBadgeBg;
    public string AvoirBadgeFg => SaleEntity.AvoirBadgeFg;

    /// <summary>Exporte le PDF — attribué par la vue, qui affiche le
    /// sélecteur de modèle puis la boîte d'enregistrement.</summary>
    public Func<Task>? ExportPdfAsync { get; set; }

    /// <summary>Exporte le reçu (format ticket) — attribué par la vue, qui
    /// affiche la boîte d'enregistrement.</summary>
    public Func<Task>? ExportReceiptPdfAsync { get; set; }

    /// <summary>Demande l'ouverture du détail d'un avoir rattaché à cette
    /// facture (vue commune des avoirs) — attribué par la vue.</summary>
    public Action<int>? OpenCreditNoteDetailAction { get; set; }

    /// <summary>Langue d'impression (nom affiché).</summary>
    public string DocumentLanguage { get; set; }
        = Services.Localization.LocalizationService.ToDisplayName(
            Services.Documents.DocumentSettingsManager.Current.DocumentLanguage);
    /// <summary>
    /// Loads the sale with its customer, lines, payments and credit notes in one untracked read;
    /// the context is disposed before the constructor returns, so every later read works on this
    /// detached snapshot and never sees changes made elsewhere until the view model is rebuilt.
    /// </summary>
    public SaleDetailViewModel(int saleId)
    {
        using var db = new AppDbContext();
        var sale = db.Sales
            .AsNoTracking()
            .Include(s => s.Customer)
            .Include(s => s.Lines).ThenInclude(l => l.Product)
            .Include(s => s.Lines).ThenInclude(l => l.SerialNumber)
            .Include(s => s.Payments)
            .Include(s => s.CreditNotes).ThenInclude(c => c.Refunds)
            .First(s => s.Id == saleId);

        SaleEntity = sale;
        Title = $"Facture {sale.NumeroDisplay} — {sale.DateVente:dd/MM/yyyy HH:mm}";
        Customer = "Client : " + sale.ClientAffiche;

        // An empty or blank payment mode is shown as cash, and the received and change amounts
        // appear only for cash with a positive amount received.
        var modePaiement = string.IsNullOrWhiteSpace(sale.ModePaiement) ? "Espèces" : sale.ModePaiement;
        if (modePaiement == "Espèces" && sale.MontantRecu > 0)
        {
            PaymentInfo = $"Règlement : {modePaiement} (Reçu : {sale.MontantRecu:N0} FCFA | Rendu : {sale.MonnaieRendue:N0} FCFA)";
        }
        else
        {
            PaymentInfo = "Règlement : " + modePaiement;
        }
        Total = sale.Total;

        // Lines keep their insertion order by Id; a missing product or serial number yields empty
        // text rather than a null in the grid.
        Lines = sale.Lines.OrderBy(l => l.Id).Select(l => new SaleDetailLine
        {
            ProductName = l.Product?.Name ?? string.Empty,
            Reference = l.Product?.Reference ?? string.Empty,
            SerialNumero = l.SerialNumber?.Numero ?? string.Empty,
            Quantite = l.Quantite,
            PrixUnitaire = l.PrixUnitaire,
            QuantiteRetournee = l.QuantiteRetournee,
            MontantTTCRetourne = l.MontantTTCRetourne
        }).ToList();

        // Newest credit notes come first.
        LinkedCreditNotes = sale.CreditNotes.OrderByDescending(c => c.Date).ToList();
    }

    /// <summary>
    /// Each export, send and schedule command does nothing while the view has not attached its
    /// delegate.
    /// </summary>
    [RelayCommand]
    private async Task ExportPdf()
    {
        if (ExportPdfAsync != null)
            await ExportPdfAsync();
    }

    /// <summary>Vrai si l'échéancier s'applique à cette facture : client
    /// identifié (pas le client comptant), reste dû net, et facture en état
    /// d'être réglée. Annulée : sans objet (le statut change déjà tout
    /// seul). Brouillon : on n'échelonne pas une facture pas encore figée.
    /// Une facture Proforma reste échelonnable : elle peut se régler comme
    /// une Facture (un acompte, puis le reste à la livraison).</summary>
    public bool CanManageInstallments
    {
        get
        {
            // Any remainder of 0.5 or less counts as settled, so rounding leftovers never offer a
            // schedule.
            if (SaleEntity.ResteAPayerNet <= 0.5m) return false;
            // A null customer fails this pattern as well as the cash-sale customer, so only an
            // identified customer qualifies.
            if (SaleEntity.Customer is not { IsClientComptant: false }) return false;
            // Proforma and every status other than these two remain schedulable.
            return SaleEntity.Statut is not ("Annulée" or "Brouillon");
        }
    }

    /// <summary>Ouvre la fenêtre de gestion de l'échéancier — attribué par la
    /// vue.</summary>
    public Func<Task>? OpenInstallmentsAsync { get; set; }

    [RelayCommand]
    private async Task OpenInstallments()
    {
        if (OpenInstallmentsAsync != null)
            await OpenInstallmentsAsync();
    }

    /// <summary>Envoi guidé du document : fiche des destinataires
    /// (Saisie_client) puis objet + message modifiables + aperçu + PDF joint,
    /// partagés entre les deux canaux. Attribué par la vue ; appelé avec
    /// "WhatsApp" ou "E-mail".</summary>
    public Func<string, Task>? SendAsync { get; set; }

    [RelayCommand]
    private async Task ExportReceiptPdf()
    {
        if (ExportReceiptPdfAsync != null)
            await ExportReceiptPdfAsync();
    }

    [RelayCommand]
    private void OpenCreditNoteDetail(Models.CreditNote? cn)
    {
        // Commande Pivot → Avoir (drill-down)
        if (cn != null && OpenCreditNoteDetailAction != null)
            OpenCreditNoteDetailAction(cn.Id);
    }

    public string[] DocumentLanguages => Services.Localization.LocalizationService.SupportedLanguageDisplays;

    [RelayCommand]
    private async Task PrintDirect()
    {
        // Builds the invoice in the currently selected print language each time, so a language
        // change after opening applies to the next print.
        var doc = DocumentModel.FromSale(SaleEntity, "Facture", false, DocumentLanguage);
        await PrintService.PrintAsync(doc, null, null, true);
    }

    [RelayCommand]
    private async Task ShareWhatsApp()
    {
        // The guided send takes over when the view provides it; the direct share is only the
        // fallback, and returning here keeps both from running.
        if (SendAsync != null) { await SendAsync("WhatsApp"); return; }
        var doc = DocumentModel.FromSale(SaleEntity, "Facture", false, DocumentLanguage);
        PrintService.ShareWhatsApp(doc, SaleEntity.Customer?.Telephone);
    }

    [RelayCommand]
    private async Task ShareEmail()
    {
        // Same fallback order as WhatsApp: the guided send first, otherwise an email prepared for
        // the customer's address, which may be null.
        if (SendAsync != null) { await SendAsync("E-mail"); return; }
        var doc = DocumentModel.FromSale(SaleEntity, "Facture", false, DocumentLanguage);
        PrintService.PrepareEmail(doc, SaleEntity.Customer?.Email);
    }
}
