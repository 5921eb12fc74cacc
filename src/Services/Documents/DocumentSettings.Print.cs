using System.Collections.Generic;
using System.IO;
using System.Text.Json.Serialization;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Services.Documents;

/// <summary>
/// The settings names the PDF layouts read. Company details come from the program's company
/// settings (AppConfig); column and block switches map onto the existing ones; the rest are
/// layout options with their defaults.
/// </summary>
public partial class DocumentSettings
{
    // --- Company details (AppConfig) ---
    [JsonIgnore] public string CompanyName => AppConfig.CompanyName;
    /// <summary>
    /// Several names read the same AppConfig value so each layout can use the name it expects.
    /// JsonIgnore keeps these out of the serialized settings, so every read returns the current
    /// company settings.
    /// </summary>
    [JsonIgnore] public string ShopName => AppConfig.CompanyName;
    [JsonIgnore] public string? SellerName => AppConfig.CompanyName;
    [JsonIgnore] public string CompanyValue => AppConfig.CompanyName;
    [JsonIgnore] public string DisplayNameInPrintValue => AppConfig.CompanyName;
    [JsonIgnore] public string Address => AppConfig.Adresse;
    [JsonIgnore] public string Address1 => AppConfig.Adresse;
    [JsonIgnore] public string Telephone => AppConfig.Telephone;
    [JsonIgnore] public string Phone => AppConfig.Telephone;
    [JsonIgnore] public string CompanyPhone => AppConfig.Telephone;
    [JsonIgnore] public string Email => AppConfig.Email;
    [JsonIgnore] public string CompanyEmail => AppConfig.Email;
    [JsonIgnore] public string Website => AppConfig.SiteWeb;
    [JsonIgnore] public string Rccm => AppConfig.Rccm;
    [JsonIgnore] public string Ncc => AppConfig.Ncc;
    [JsonIgnore] public string TaxId => AppConfig.Ncc;
    /// <summary>
    /// TaxId and Ifu both return Ncc, so one tax number prints under whichever name a layout asks
    /// for.
    /// </summary>
    [JsonIgnore] public string Ifu => AppConfig.Ncc;
    [JsonIgnore] public string SocialCapital => AppConfig.CapitalSocial;
    [JsonIgnore] public string Capital => AppConfig.CapitalSocial;
    [JsonIgnore] public string LegalStatus => AppConfig.FormeJuridique;
    [JsonIgnore] public string Sector => AppConfig.SecteurActivite;
    [JsonIgnore] public string BusinessType => AppConfig.SecteurActivite;
    [JsonIgnore] public string TaxProfile => AppConfig.RegimeImposition;
    [JsonIgnore] public string Currency => AppConfig.Currency;
    /// <summary>
    /// Null when the configured path points to no file, so a layout can test for null instead of
    /// loading a missing image. The file check runs on every read.
    /// </summary>
    [JsonIgnore] public string? Logo => File.Exists(AppConfig.LogoPath) ? AppConfig.LogoPath : null;

    // --- Existing switches under the layouts' names ---
    [JsonIgnore] public string Language => DocumentLanguage;
    [JsonIgnore] public string LegalText => LegalMentions;
    [JsonIgnore] public string QuoteMentionText => QuoteMention;
    /// <summary>
    /// Both names pass PrimaryColor through unchanged, in whatever format it is stored.
    /// </summary>
    [JsonIgnore] public string AccentColorHex => PrimaryColor;
    [JsonIgnore] public string AccentColor => PrimaryColor;
    /// <summary>
    /// Three names for FactureFormat; changing the format changes all three.
    /// </summary>
    [JsonIgnore] public string PaperFormat => FactureFormat;
    [JsonIgnore] public string PaperSize => FactureFormat;
    [JsonIgnore] public string Format => FactureFormat;
    [JsonIgnore] public string DocumentTemplate => FactureTemplate;
    [JsonIgnore] public bool ShowRefProduct => ShowReference;
    [JsonIgnore] public bool ShowPU => ShowUnitPrice;
    [JsonIgnore] public bool ShowTotalHt => ShowTotal;
    [JsonIgnore] public bool ShowSignatures => ShowSignature;
    /// <summary>
    /// Invoices and quotes share one signature switch; turning it off hides the signature on both.
    /// </summary>
    [JsonIgnore] public bool ShowSignatureOnInvoices => ShowSignature;
    [JsonIgnore] public bool ShowSignatureOnQuotes => ShowSignature;
    /// <summary>
    /// Payment methods, bank details and mobile money all follow ShowPaymentDetailsOnInvoices and
    /// cannot be switched separately. ShowBankRib below is a separate stored switch.
    /// </summary>
    [JsonIgnore] public bool ShowPaymentMethods => ShowPaymentDetailsOnInvoices;
    [JsonIgnore] public bool ShowBankDetails => ShowPaymentDetailsOnInvoices;
    [JsonIgnore] public bool ShowMobileMoney => ShowPaymentDetailsOnInvoices;

    // --- Layout options ---
    public string? City { get; set; }
    public string? Country { get; set; }
    public string? State { get; set; }
    public string? ZipCode { get; set; }
    public string? Address2 { get; set; }
    public string? ManagerName { get; set; }
    public string? SellerTitle { get; set; }
    public string? Slogan { get; set; }
    public string? Employees { get; set; }
    public string? CompanySize { get; set; }
    public string? CompanyStatus { get; set; }
    public string? CampusRef { get; set; }
    /// <summary>
    /// Held as text, so no numeric range is enforced here.
    /// </summary>
    public string? TaxRate { get; set; }
    /// <summary>
    /// The two titles default to French labels. FooterContent starts as an empty string rather than
    /// null.
    /// </summary>
    public string ContribuableTitle { get; set; } = "Contribuable";
    public string InvoiceTermsTitle { get; set; } = "Conditions générales";
    public string FooterContent { get; set; } = string.Empty;
    public string? QrText { get; set; }
    public string? WatermarkText { get; set; }
    public bool WatermarkEnabled { get; set; }
    /// <summary>
    /// Starts as an empty list rather than null.
    /// </summary>
    public List<string> Modules { get; set; } = new();
    /// <summary>
    /// These hold string constants, but any string deserializes, so a value outside the constants
    /// classes is not rejected here.
    /// </summary>
    public string VatMode { get; set; } = VatModes.Standard;
    public string IfuMode { get; set; } = IfuModes.Disabled;
    public string RcsMode { get; set; } = RcsModes.Disabled;
    public string LayoutStyle { get; set; } = DocumentLayoutStyles.Standard;
    /// <summary>
    /// Two separate settings with the same default of 9; changing one leaves the other as it is.
    /// </summary>
    public float BaseFontSize { get; set; } = 9f;
    public float FontSize { get; set; } = 9f;
    public bool IsLandscape { get; set; }
    /// <summary>
    /// Every margin defaults to 28, and no range is enforced here.
    /// </summary>
    public double MarginLeft { get; set; } = 28;
    public double MarginRight { get; set; } = 28;
    public double MarginTop { get; set; } = 28;
    public double MarginBottom { get; set; } = 28;
    public double PrintBlockWidth { get; set; }
    public double PrintCompanyWidth { get; set; }
    public double PrintTaxpayerWidth { get; set; }
    public double PrintCommercialWidth { get; set; }
    public double PrintTitleBlockWidth { get; set; }
    public bool UseLetterhead { get; set; }
    public bool ShowEnterpriseDetails { get; set; } = true;
    public bool RepeatHeaderOnNewPage { get; set; } = true;
    public bool AllowFiscalPersonalization { get; set; }
    public bool EmitContribuableLabels { get; set; } = true;
    public bool IncludeDisplayNameInContribuableBlock { get; set; }

    /// <summary>
    /// ShowLogo and ShowLogoOnPdf are independent switches, and both are on by default.
    /// </summary>
    public bool ShowLogo { get; set; } = true;
    public bool ShowLogoOnPdf { get; set; } = true;
    public bool ShowCompanyHeaderOnPdf { get; set; } = true;
    public bool ShowCompanyColumn { get; set; } = true;
    public bool ShowRccm { get; set; } = true;
    public bool ShowRccmOnlyFooter { get; set; }
    public bool ShowDateLine { get; set; }
    public bool ShowCustomerNccPerLine { get; set; }
    public bool ShowCustomerVehicle { get; set; }
    public bool ShowSerialNumbers { get; set; } = true;
    public bool ShowClientNotes { get; set; } = true;
    public bool ShowWarrantyStatement { get; set; }
    public bool ShowTvaSummary { get; set; } = true;
    public bool ShowTaxBreakdown { get; set; } = true;
    public bool ShowRetenue { get; set; }
    public bool ShowEcotax { get; set; }
    public bool ShowStamp { get; set; }
    public bool ShowStampSlot { get; set; }
    public bool ShowNetAPayer { get; set; } = true;
    /// <summary>
    /// ShowQrCode and PrintQrCode are independent switches, and both are off by default.
    /// </summary>
    public bool ShowQrCode { get; set; }
    public bool PrintQrCode { get; set; }
    public bool ShowBankRib { get; set; }
    public bool PrintTerms { get; set; }
    public bool ShowTermsOnInvoices { get; set; }
    public bool PrintDeviseConvertisseur { get; set; }
    public bool DisplayLineSeparators { get; set; } = true;

    public bool DocumentLineShowNotes { get; set; }
    public bool DocumentLineShowStockReference { get; set; }
    public bool DocumentLineShowOriginReference { get; set; }
    public bool DocumentLineShowDestinationReference { get; set; }
    public bool DocumentLineShowTransferReference { get; set; }

    /// <summary>
    /// By default the usual invoice columns are on (row number, reference, name, quantity, unit,
    /// unit price, discount, VAT, total). The columns from ShowColSap onward and the weight,
    /// origin, volume and date columns are off.
    /// </summary>
    public bool ShowColRowNum { get; set; } = true;
    public bool ShowColSap { get; set; }
    public bool ShowColRef { get; set; } = true;
    public bool ShowColName { get; set; } = true;
    public bool ShowColQty { get; set; } = true;
    public bool ShowColUnit { get; set; } = true;
    public bool ShowColPU { get; set; } = true;
    public bool ShowColRemise { get; set; } = true;
    public bool ShowColTVA { get; set; } = true;
    public bool ShowColTotal { get; set; } = true;
    public bool ShowColPoidsTotalLot { get; set; }
    public bool ShowColPoidNta { get; set; }
    public bool ShowColPoidTotal { get; set; }
    public bool ShowColOrigine { get; set; }
    public bool ShowColVol { get; set; }
    public bool ShowColDlc { get; set; }
    public bool ShowColBureau2 { get; set; }

    // Each contributor block line prints when its switch is on (Show...InPrint) or, for a blank
    // value, when the matching Print...WhenEmpty switch is on.
    public bool ShowDisplayNameInPrint { get; set; }
    public bool ShowBusinessTypeInPrint { get; set; }
    public bool ShowRccmInPrint { get; set; } = true;
    public bool PrintRccmWhenEmpty { get; set; }
    public bool ShowCcInPrint { get; set; } = true;
    public bool PrintCcWhenEmpty { get; set; }
    public bool ShowAddressInPrint { get; set; } = true;
    public bool PrintAddressWhenEmpty { get; set; }
    public bool ShowSectorInPrint { get; set; }
    public bool PrintSectorWhenEmpty { get; set; }
    public bool ShowCompanySizeInPrint { get; set; }
    public bool PrintCompanySizeWhenEmpty { get; set; }
    public bool ShowCompanyStatusInPrint { get; set; }
    public bool PrintCompanyStatusWhenEmpty { get; set; }
    public bool ShowCountryInPrint { get; set; }
    public bool PrintCountryWhenEmpty { get; set; }
    public bool ShowCurrencyInPrint { get; set; }
    public bool PrintCurrencyWhenEmpty { get; set; }
    public bool ShowEmployeesInPrint { get; set; }
    public bool PrintEmployeesWhenEmpty { get; set; }
    public bool ShowCapitalInPrint { get; set; }
    public bool PrintCapitalWhenEmpty { get; set; }
    public bool ShowTaxInPrint { get; set; }
    public bool PrintTaxWhenEmpty { get; set; }
    public bool ShowCampusInPrint { get; set; }
    public bool PrintCampusWhenEmpty { get; set; }
    /// <summary>
    /// LegalStatus and TaxRate, like DisplayName and BusinessType above, have no WhenEmpty partner.
    /// </summary>
    public bool ShowLegalStatusInPrint { get; set; }
    public bool ShowTaxRateInPrint { get; set; }
}
