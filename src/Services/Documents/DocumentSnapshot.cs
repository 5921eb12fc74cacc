using System;
using System.Text.Json;

namespace Mon_Gestionnaire_Pro.Services.Documents
{
    /// <summary>
    /// Capture l'état des paramètres d'impression au moment de l'émission d'un document.
    /// Sérialisable en JSON pour archivage.
    /// </summary>
    public class DocumentSnapshot
    {
        /// <summary>
        /// Set when the object is created; FromJson overwrites it with the stored value when
        /// present.
        /// </summary>
        public DateTime SnapshotDateUtc { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// Defaults match the DocumentSettings fallback colours, so an archived snapshot missing
        /// fields still renders.
        /// </summary>
        public string DocumentType { get; set; } = "Facture";
        public string TemplateId { get; set; } = "Moderne";
        public string Format { get; set; } = "A4";
        public string PrimaryColor { get; set; } = "#0066FF";
        public string SecondaryColor { get; set; } = "#F1F5F9";
        public string TableStyle { get; set; } = "Lignes alternées";
        
        // Company Details Snapshot
        public string CompanyName { get; set; } = string.Empty;
        public string FormeJuridique { get; set; } = string.Empty;
        public string CapitalSocial { get; set; } = string.Empty;
        public string SecteurActivite { get; set; } = string.Empty;
        public string Adresse { get; set; } = string.Empty;
        public string Telephone { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string SiteWeb { get; set; } = string.Empty;
        
        // Tax & Legal Snapshot
        public string Rccm { get; set; } = string.Empty;
        public string Ncc { get; set; } = string.Empty;
        public string RegimeImposition { get; set; } = string.Empty;
        public string CentreImpots { get; set; } = string.Empty;

        // Client Snapshot
        public string CustomerName { get; set; } = string.Empty;
        public string CustomerAddress { get; set; } = string.Empty;
        public string CustomerPhone { get; set; } = string.Empty;
        public string CustomerEmail { get; set; } = string.Empty;
        public string CustomerNcc { get; set; } = string.Empty;

        // Payment & Legal Snapshot
        public string BankDetails { get; set; } = string.Empty;
        public string MobilePayment { get; set; } = string.Empty;
        public string LegalMentions { get; set; } = string.Empty;

        /// <summary>Format papier économique capturé au moment de l'émission.</summary>
        public bool EconomicPrinting { get; set; }

        /// <summary>Logo capturé au moment de l'émission.</summary>
        public string? LogoPath { get; set; }

        /// <summary>Signature capturée au moment de l'émission.</summary>
        public string? SignaturePath { get; set; }

        /// <summary>Conditions de règlement capturées au moment d'un document commercial.</summary>
        public string? ConditionsPaiement { get; set; }

        /// <summary>Échéance commerciale figée.</summary>
        public DateTime? DateEcheance { get; set; }

        /// <summary>Conditions de livraison figées pour un bon de livraison.</summary>
        public string? ConditionsLivraison { get; set; }

        /// <summary>Référence commande figée lors de la conversion.</summary>
        public string? ReferenceBonCommande { get; set; }

        /// <summary>Référence livraison figée pour une facture issue d'un BL.</summary>
        public string? ReferenceBonLivraison { get; set; }

        /// <summary>Mention d'exonération TVA figée sur le document.</summary>
        public string? MentionExonerationTva { get; set; }

        /// <summary>RCCM du client figé sur le document.</summary>
        public string? CustomerRccm { get; set; }

        /// <summary>Régime d'imposition du client figé sur le document.</summary>
        public string? CustomerRegimeImposition { get; set; }

        /// <summary>Génère le snapshot depuis les paramètres actifs et les données sources.</summary>
        public static DocumentSnapshot CaptureCurrent(string docType, Mon_Gestionnaire_Pro.Models.Customer? customer = null, Mon_Gestionnaire_Pro.Models.Supplier? supplier = null)
        {
            var settings = DocumentSettingsManager.Current;
            // Template and format are resolved per document type at capture and frozen here.
            var templateId = settings.GetTemplateForType(docType);
            var format = settings.GetFormatForType(docType);

            return new DocumentSnapshot
            {
                DocumentType = docType,
                TemplateId = templateId,
                Format = format,
                PrimaryColor = settings.PrimaryColor,
                SecondaryColor = settings.SecondaryColor,
                TableStyle = settings.TableStyle,
                EconomicPrinting = settings.EconomicPrinting,
                
                CompanyName = Common.AppConfig.CompanyName,
                FormeJuridique = Common.AppConfig.FormeJuridique,
                CapitalSocial = Common.AppConfig.CapitalSocial,
                SecteurActivite = Common.AppConfig.SecteurActivite,
                Adresse = Common.AppConfig.Adresse,
                Telephone = Common.AppConfig.Telephone,
                Email = Common.AppConfig.Email,
                SiteWeb = Common.AppConfig.SiteWeb,
                
                Rccm = Common.AppConfig.Rccm,
                Ncc = Common.AppConfig.Ncc,
                RegimeImposition = Common.AppConfig.RegimeImposition,
                CentreImpots = Common.AppConfig.CentreImpots,
                LogoPath = Common.AppConfig.LogoPath,
                
                CustomerName = customer?.Nom ?? supplier?.Name ?? string.Empty,
                CustomerAddress = customer?.Adresse ?? supplier?.Adresse ?? string.Empty,
                CustomerPhone = customer?.Telephone ?? supplier?.Telephone ?? string.Empty,
                CustomerEmail = customer?.Email ?? supplier?.Email ?? string.Empty,
                CustomerNcc = customer?.Ncc ?? supplier?.NCC ?? string.Empty,

                BankDetails = settings.BankDetailsText,
                MobilePayment = settings.MobilePaymentText,
                LegalMentions = settings.LegalMentions,
                SignaturePath = settings.ShowSignature ? settings.SignatureImagePath : null,
                CustomerRccm = customer?.Rccm,
                CustomerRegimeImposition = customer?.RegimeImposition
            };
        }

        /// <summary>
        /// Compact JSON with default options; FromJson reads it back with the same defaults.
        /// </summary>
        public string ToJson() => JsonSerializer.Serialize(this);

        /// <summary>
        /// Returns null for blank or malformed JSON instead of throwing, so callers must handle a
        /// missing snapshot.
        /// </summary>
        public static DocumentSnapshot? FromJson(string? json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try { return JsonSerializer.Deserialize<DocumentSnapshot>(json); }
            catch { return null; }
        }
    }
}
