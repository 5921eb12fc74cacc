using Mon_Gestionnaire_Pro.Common;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Mon_Gestionnaire_Pro.Models
{
    /// <summary>Type d'operation diverse.</summary>
    public static class MiscOperationType
    {
        public const string Depense = "Depense";
        public const string Recette = "Recette";
        public const string Virement = "Virement";
        public const string Ecriture = "Ecriture";
        public static readonly string[] All = { Depense, Recette, Virement, Ecriture };
        /// <summary>
        /// Unknown types are shown as they stand, and null shows as a dash;
        /// MiscOperationStatus.Display works the same way.
        /// </summary>
        public static string Display(string? type) => type switch
        {
            Depense => "Dépense",
            Recette => "Recette",
            Virement => "Virement interne",
            Ecriture => "Écriture manuelle",
            _ => type ?? "—"
        };
    }

    /// <summary>Statut du cycle de vie.</summary>
    public static class MiscOperationStatus
    {
        public const string Brouillon = "Brouillon";
        public const string Validee = "Validee";
        public const string Annulee = "Annulee";
        public static string Display(string? statut) => statut switch
        {
            Brouillon => Brouillon,
            Validee => "Validée",
            Annulee => "Annulée",
            _ => statut ?? "—"
        };
    }

    /// <summary>Mode de paiement. Reprend exactement les valeurs du Paiement existant.</summary>
    public static class MiscPaymentMethod
    {
        public const string Especes = "Espèces";
        public const string Virement = "Virement";
        public const string Cheque = "Chèque";
        public const string MobileMoney = "Mobile Money";
        public const string Carte = "Carte";

        /// <summary>
        /// A_PAYER = "pas encore payé" : la dépense est enregistrée sans reglement immediat.
        /// </summary>
        public const string APayer = "À payer";

        public static readonly string[] All = { Especes, Virement, Cheque, MobileMoney, Carte };

        // Modes proposes pour une dépense, y compris le paiement differe.
        public static readonly string[] ExpenseAll = { Especes, Virement, Cheque, MobileMoney, Carte, APayer };

        /// <summary>
        /// Only Depense gets the deferred "À payer" option; every other type gets the five
        /// immediate modes.
        /// </summary>
        public static string[] AllFor(string type) => type == MiscOperationType.Depense ? ExpenseAll : All;

        /// <summary>A_PAYER = "pas encore payé". Accepte la forme accentuée ("À payer") et
        /// la forme sans accents ("APayer").</summary>
        public static bool IsDeferred(string? mode) =>
            string.Equals(mode, APayer, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(mode, "APayer", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Anything other than cash or mobile money maps to Banque, and that includes null, "À
        /// payer" and unknown modes.
        /// </summary>
        public static string TreasuryType(string? mode) => mode switch
        {
            Especes => "Caisse",
            MobileMoney => "MobileMoney",
            _ => "Banque"
        };
    }

    /// <summary>Type de tiers, memes valeurs que partout dans l'application.</summary>
    public static class MiscTiersType
    {
        public const string Fournisseur = "Fournisseur";
        public const string Client = "Client";
        public const string Administration = "Administration";
        public const string Banque = "Banque";
        public const string Employe = "Employé";
        public const string Autre = "Autre";
        public static readonly string[] All = { Fournisseur, Client, Administration, Banque, Employe, Autre };
    }

    /// <summary>
    /// Nature comptable d'une operation diverse (ex. "Loyer", "Frais de communication").
    /// La nature porte le compte de charge ou de produit propose lors de l'operation.
    /// </summary>
    public class OperationNature
    {
        public int Id { get; set; }
        public string Libelle { get; set; } = string.Empty;

        /// <summary>"Depense" ou "Recette".</summary>
        public string Kind { get; set; } = MiscOperationType.Depense;

        /// <summary>TVA proposee par defaut a la saisie.</summary>
        public bool TvaParDefaut { get; set; } = true;

        public bool Actif { get; set; } = true;
        public int AccountId { get; set; }
        public Account Account { get; set; } = null!;
        // Pour l'affichage : numéro + intitulé du compte lié.
        [NotMapped]
        public string AccountDisplay => Account == null ? "—" : $"{Account.Numero} — {Account.Libelle}";
        [NotMapped]
        public string KindDisplay => Kind == MiscOperationType.Recette ? "Recette" : "Dépense";

        /// <summary>Ordre d'affichage dans la liste.</summary>
        public int Ordre { get; set; }

        /// <summary>Id de la categorie d'origine reprise lors de la migration.</summary>
        public int? LegacyCategoryId { get; set; }

        /// <summary>Le compte lie doit etre verifie.</summary>
        public bool CompteAVerifier { get; set; }

        public override string ToString() => Libelle;
    }

    /// <summary>
    /// Depense ou recette diverse : fractionnement comptable,
    /// pieces jointes, ecriture comptable dediee selon le mode de paiement.
    /// </summary>
    public class MiscOperation
    {
        public int Id { get; set; }
        /// <summary>Numero sequentiel attribue a la validation.</summary>
        public string? Numero { get; set; }
        public string Type { get; set; } = MiscOperationType.Depense;
        public string Statut { get; set; } = MiscOperationStatus.Brouillon;
        public DateTime Date { get; set; } = DateTime.Today;
        public string Libelle { get; set; } = string.Empty;
        public string? Description { get; set; }
        public string? ReferencePiece { get; set; }

        public int? NatureId { get; set; }
        public OperationNature? Nature { get; set; }

        // Compte comptable côté charge/produit
        public int? AccountId { get; set; }
        public Account? Account { get; set; }
        public decimal MontantTTC { get; set; }
        public decimal TauxTVA { get; set; }
        public bool Exonere { get; set; }
        public bool TvaApplicable { get; set; }
        public decimal MontantHT { get; set; }
        public decimal MontantTVA { get; set; }

        // Règlement
        public string? ModePaiement { get; set; }
        public int? TreasuryAccountId { get; set; }
        public Account? TreasuryAccount { get; set; }

        // Contrepartie d'une operation de ce type Virement/Ecriture uniquement
        public int? DestinationAccountId { get; set; }
        public Account? DestinationAccount { get; set; }

        public string? ReferencePaiement { get; set; } // Libre : N° facture, N° cheque, N° OM, etc.
        public DateTime? DateEcheance { get; set; }

        // Tiers
        public string? TiersType { get; set; }
        public int? TiersId { get; set; }
        /// <summary>Nom du tiers saisi ou choisi pour cette opération diverse.</summary>
        public string? TiersNom { get; set; }

        // Ecriture comptable(s) générée(s) à la validation
        public int? JournalEntryId { get; set; }
        public int? SecondJournalEntryId { get; set; }
        public int? ReversalEntryId { get; set; }
        public int? SecondReversalEntryId { get; set; }

        // Annulation
        public string? MotifAnnulation { get; set; }
        public DateTime? DateAnnulation { get; set; }
        public int? AnnuleParUserId { get; set; }

        public int? CashSessionId { get; set; }

        // Recurrence
        public int? RecurrenceId { get; set; }
        public bool GenereeParRecurrence { get; set; }

        public int? CreeParUserId { get; set; }
        public DateTime DateCreation { get; set; } = DateTime.Now;
        public DateTime? DateModification { get; set; }
        public int? ValideParUserId { get; set; }
        public DateTime? DateValidation { get; set; }

        [NotMapped] public bool IsDraft => Statut == MiscOperationStatus.Brouillon;
        [NotMapped] public bool IsValidated => Statut == MiscOperationStatus.Validee;
        [NotMapped] public bool IsCancelled => Statut == MiscOperationStatus.Annulee;
        [NotMapped] public string TypeDisplay => MiscOperationType.Display(Type);
        [NotMapped] public string StatutDisplay => MiscOperationStatus.Display(Statut);
        [NotMapped]
        public string NumeroDisplay => !string.IsNullOrEmpty(Numero) ? Numero : "Brouillon";
        public List<MiscOperationLine> Lines { get; set; } = new();
        public List<MiscOperationAttachment> Attachments { get; set; } = new();
    }

    /// <summary>
    /// Fractionnement comptable d'une depense ou recette diverse :
    /// plusieurs imputations (compte + montant) pour une meme operation.
    /// </summary>
    public class MiscOperationLine
    {
        public int Id { get; set; }
        public int OperationId { get; set; }
        public MiscOperation Operation { get; set; } = null!;
        public int AccountId { get; set; }
        public Account Account { get; set; } = null!;
        public string? Libelle { get; set; }
        public decimal Debit { get; set; }
        public decimal Credit { get; set; }
        /// <summary>Nom du tiers de la ligne.</summary>
        public string? TiersNom { get; set; }
        public int Ordre { get; set; }
    }


    /// <summary>Piece jointe d'une operation diverse.</summary>
    public class MiscOperationAttachment
    {
        public int Id { get; set; }
        public int OperationId { get; set; }
        public MiscOperation Operation { get; set; } = null!;
        public string FileName { get; set; } = string.Empty;
        public string ContentType { get; set; } = "application/octet-stream";
        public long Taille { get; set; }
        public byte[] Data { get; set; } = Array.Empty<byte>();
        public DateTime DateAjout { get; set; } = DateTime.Now;
        public int? UserId { get; set; }
        public string? Sha256 { get; set; }

        /// <summary>Metadonnees connues, octets pas encore telecharges.</summary>
        [NotMapped] public bool IsPendingDownload => Data.Length == 0 && Taille > 0;
        /// <summary>
        /// Below 1 MiB the size is shown in Ko with a floor of 1, so 300 bytes shows "1 Ko" and 0
        /// bytes also shows "1 Ko". From 1,048,576 bytes it shows Mo with one decimal, for example
        /// 1,572,864 bytes gives 1.5 Mo.
        /// </summary>
        [NotMapped] public string TailleDisplay => Taille < 1024 * 1024
            ? $"{Math.Max(1L, Taille / 1024):N0} Ko"
            : $"{Taille / 1024.0 / 1024.0:N1} Mo";
        [NotMapped] public string DateDisplay => AppConfig.FormatDateTime(DateAjout);
        [NotMapped] public bool IsImage => ContentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase);
    }


    /// <summary>Frequence de generation d'une recurrence.</summary>
    public static class RecurrenceFrequency
    {
        public const string Mensuelle = "Mensuelle";
        public const string Trimestrielle = "Trimestrielle";
        public const string Annuelle = "Annuelle";
        public static readonly string[] All = { Mensuelle, Trimestrielle, Annuelle };
        /// <summary>
        /// Unknown or misspelled frequencies fall back to one month.
        /// </summary>
        public static int Months(string frequence) => frequence switch
        {
            Trimestrielle => 3,
            Annuelle => 12,
            _ => 1
        };
    }
}
