using System;
using System.Collections.Generic;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Documents;

/// <summary>
/// The names the PDF layouts read. Most are the same data under the layout's own name (client,
/// issuer, number, totals); the rest are optional fields a caller may fill before printing.
/// </summary>
public partial class DocumentModel
{
    // --- Same data, under the names the layouts use ---
    public string Kind { get => DocumentType; set => DocumentType = value; }
    /// <summary>
    /// Aliases with a setter write through to the underlying property. Setting any one of them
    /// changes every other alias that reads it.
    /// </summary>
    public string DocTypeName { get => DocumentType; set => DocumentType = value; }
    public string DisplayType => DocumentType;
    public string DocumentTypeDisplayName => DocumentType;
    public string Number { get => Numero; set => Numero = value; }
    public string NumeroDocument { get => Numero; set => Numero = value; }
    public string DocumentNumber => Numero;
    public string ReferenceNo => Numero;
    public DateTime DocDate => Date;
    /// <summary>
    /// Dates are formatted day/month/year. DueDate is null when DateEcheance is null, which lets a
    /// layout test whether a due date exists.
    /// </summary>
    public string DateEmission => Date.ToString("dd/MM/yyyy");
    public string? DueDate => DateEcheance?.ToString("dd/MM/yyyy");
    /// <summary>
    /// Items returns the same list object as Lines, so adding to either adds to both.
    /// </summary>
    public List<DocumentLineItem> Items => Lines;

    public string ClientName { get => CustomerName; set => CustomerName = value; }
    public string ClientNom => CustomerName;
    public string ClientAddress { get => CustomerAddress; set => CustomerAddress = value; }
    public string ClientPhone { get => CustomerPhone; set => CustomerPhone = value; }
    public string ClientTel => CustomerPhone;
    public string ClientTelephone => CustomerPhone;
    public string ClientContact => CustomerPhone;
    public string ClientEmail { get => CustomerEmail; set => CustomerEmail = value; }
    public string ClientNcc { get => CustomerNcc; set => CustomerNcc = value; }
    public string ClientTaxId => CustomerNcc;
    public string ClientIfu => CustomerNcc;
    public string? ClientRegime => CustomerRegimeImposition;
    public string? CustomerRCCM => CustomerRccm;

    public string BusinessName => CompanyName;
    public string? SellerLegalName => CompanyName;
    public string IssuerAddress => Adresse;
    public string IssuerPhone => Telephone;
    public string IssuerEmail => Email;
    public string IssuerRccm => Rccm;
    public string CreatedBy => Vendeur;
    public string CreatedByName => Vendeur;
    public string VendorName => Vendeur;
    public string ModeReglement => ModePaiement;

    /// <summary>
    /// All three currency aliases read AppConfig.Currency each time they are read. They do not hold
    /// a per-document value.
    /// </summary>
    public string Currency => AppConfig.Currency;
    public string Devise => AppConfig.Currency;
    public string SyscohadaDevise => AppConfig.Currency;
    public string? PrimaryColor => Settings.PrimaryColor;

    public decimal TotalHt => TotalHT;
    public decimal TotalTva => TotalTVA;
    public decimal TotalTtc => TotalTTC;
    public decimal MontantHT => TotalHT;
    public decimal MontantTVA => TotalTVA;
    public decimal SoldeRestant => ResteAPayer;
    public decimal ChangeAmount => MonnaieRendue;
    public decimal ReceivedAmount => MontantRecu;
    public decimal TotalRemises => RemiseGlobale;
    public string MontantEnLettres => AmountInWords;
    public string MobileMoney => MobilePayment;
    public string? MobileMoneyNumero => MobilePayment;
    public string BankRib => BankDetails;
    public string? IbanBanque => BankDetails;
    public string LegalText => LegalMentions;
    public string? LegalInformation => LegalMentions;
    public string? FooterText => ThankYouMessage;
    /// <summary>
    /// Terms reads Settings.LegalMentions, while LegalText reads the model's own LegalMentions, so
    /// the two can differ.
    /// </summary>
    public string? Terms => Settings.LegalMentions;

    /// <summary>
    /// The comparison is exact and case-sensitive. A type of "Devis / Proforma", which the PDF
    /// generator tests for, does not make IsQuote true.
    /// </summary>
    public bool IsQuote => DocumentType == "Devis";
    public bool IsDevis => DocumentType == "Devis";
    public bool IsReceipt => DocumentType == "Reçu de paiement" || DocumentType == "Ticket de caisse";
    public bool IsReprint => IsDuplicate;
    public bool IsOriginal => !IsDuplicate;
    /// <summary>
    /// Only positive amounts count. A zero or negative global discount or line discount leaves this
    /// false.
    /// </summary>
    public bool HasDiscounts => RemiseGlobale > 0 || Lines.Exists(l => l.Remise > 0);

    /// <summary>Amounts as the layouts print them (the program's number format).</summary>
    public string N(decimal value) => AppConfig.FormatNumber(value);
    public string NombreEnLettres(decimal amount) => NumberToWordsConverter.ConvertToFrenchCurrency(amount);

    // --- Optional fields, empty unless a caller sets them ---
    public string Template { get; set; } = string.Empty;
    /// <summary>
    /// The collections start empty rather than null, so layouts can enumerate them without a check.
    /// </summary>
    public List<Payment> Payments { get; set; } = new();
    public List<DocumentOtherAmount> OtherAmounts { get; set; } = new();
    public List<string> ClientExtraInfo { get; set; } = new();
    public string? ClientReference { get; set; }
    public string? ClientVille { get; set; }
    public string? ClientIce { get; set; }
    public string? CustomerType { get; set; }
    public string? CustomerVehicle { get; set; }
    public string? CustomerPlateFront { get; set; }
    public string? CustomerPlateRear { get; set; }
    public string? CreatedByContact { get; set; }
    public string? DeliveryLocation { get; set; }
    public string? OperationNature { get; set; }
    public string? AnnulationCause { get; set; }
    public int ReprintNumber { get; set; }
    public bool IsTvaExemptOperation { get; set; }
    public string? HeaderColor { get; set; }
    public string? RowColor { get; set; }
    public string? TextColor { get; set; }
    public bool ConversionActive { get; set; }
    public decimal ProjectedAmount { get; set; }
    public string? InventoryFooter { get; set; }
    public decimal ReportedBalance { get; set; }
    public string? FiscalBadgeLine { get; set; }
    public DateTime? ValidUntil { get; set; }
    public int ValidityDays { get; set; }
    public string? Validity { get; set; }
    public bool ShowValidityDate { get; set; }
    public string? DateValiditeDiffuse { get; set; }
    /// <summary>
    /// These are the only optional fields with a non-empty default: logo shown, height 48,
    /// watermark size 9, A4, "%", "TVA" and "Percentage".
    /// </summary>
    public bool ShowLogoOnDocument { get; set; } = true;
    public double LogoHeight { get; set; } = 48;
    public string? Coordonnees { get; set; }
    public string? ReferenceExterne { get; set; }
    public float WatermarkFontSize { get; set; } = 9f;
    public bool HasWatermark { get; set; }
    public string WatermarkText { get; set; } = string.Empty;
    public string? SourceDocumentNumber { get; set; }
    public string? SourceReference { get; set; }
    public string? SourceLabel { get; set; }
    public string? SourceApp { get; set; }
    public string? DocumentStatus { get; set; }
    public string? QrPayload { get; set; }
    public decimal TotalRestitutionTtc { get; set; }
    public decimal RetenueSource { get; set; }
    public decimal Ecotaxe { get; set; }
    public decimal TimbreFiscal { get; set; }
    public bool HasTimbre { get; set; }
    public decimal TimbreTPS { get; set; }
    public decimal TimbreTVQ { get; set; }
    public string? BanqueNom { get; set; }
    public string? WhatsAppCondition { get; set; }
    public string? WhatsAppQrBase64 { get; set; }
    public string? CampusRef { get; set; }
    public string? SellerPosition { get; set; }
    public string? DisplaySellerTypeLabel { get; set; }
    public string? DisplayCommercialRole { get; set; }
    public string? DisplayCommercialApproval { get; set; }
    public bool ShowApprovalNumber { get; set; }
    public string? Description { get; set; }
    public string? Nfp { get; set; }
    public string Id { get; set; } = string.Empty;
    public string PaperFormat { get; set; } = "A4";
    public string Symbol { get; set; } = "%";
    public string TvaLabel { get; set; } = "TVA";
    public bool DiscountGlobalEnabled { get; set; }
    /// <summary>
    /// The PDF generator treats any value other than the exact text "Percentage" as a fixed amount.
    /// </summary>
    public string DiscountGlobalType { get; set; } = "Percentage";
    public decimal DiscountGlobalValue { get; set; }
    /// <summary>
    /// The PDF generator picks the device-sheet layout with the QR column only when this is true
    /// and IsPhotoCovering is false.
    /// </summary>
    public bool IsInterventionMirror { get; set; }
    public bool IsPhotoCovering { get; set; }
    public int NextInterventionId { get; set; }
    public string? DeviceBrand { get; set; }
    public string? DeviceModel { get; set; }
    public string? DeviceImei { get; set; }
    public string? DeviceImei2 { get; set; }
    public string? DeviceSerialNumber { get; set; }
    public string? DevicePin { get; set; }
    public string? DeviceColor { get; set; }
    public string? DeviceCapacity { get; set; }
    public string? DevicePurchaseDate { get; set; }
    public string? DeviceConditionState { get; set; }
    public string? DeviceOriginalAccessories { get; set; }
    public string? DeviceWarrantyStatus { get; set; }
}
