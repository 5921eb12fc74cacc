/*
 * Defines the chart-of-accounts model and the accounting settings that name which account numbers
 * the bookkeeping uses. AccountType supplies the strings stored in Account.Type, and that value
 * decides whether an account counts as treasury and which label and badge colors it gets.
 * AccountingSetting is a flat set of account numbers stored as strings, each with a default, plus
 * a lock date and a last-update timestamp.
 */
using System;

namespace Mon_Gestionnaire_Pro.Models
{
    public static class AccountType
    {
        public const string Caisse = "Caisse";
        public const string Banque = "Banque";
        public const string MobileMoney = "MobileMoney";
        public const string Autre = "Autre";
        public static readonly string[] All = { Caisse, Banque, MobileMoney, Autre };
    }

    public class Account
    {
        public int Id { get; set; }
        public int Classe { get; set; }
        public string Numero { get; set; } = string.Empty;
        public string Libelle { get; set; } = string.Empty;
        public string SensNormal { get; set; } = "Debit"; // "Debit" ou "Credit"
        public string Type { get; set; } = AccountType.Autre; // Caisse, Banque, MobileMoney, Autre
        public bool Actif { get; set; } = true;
        /// <summary>
        /// New accounts default to active and to system accounts unless the creator sets otherwise.
        /// </summary>
        public bool EstSysteme { get; set; } = true;

        public string? NumeroCompteExterne { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public string DisplayCodeAndName => $"{Numero} — {Libelle}";

        /// <summary>
        /// True only for Caisse, Banque and MobileMoney. Autre and any unknown value do not count
        /// as treasury.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public bool IsTreasury => Type == AccountType.Caisse || Type == AccountType.Banque || Type == AccountType.MobileMoney;

        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public string TypeDisplay => Type switch
        {
            "Caisse" => "Caisse",
            "Banque" => "Banque",
            "MobileMoney" => "Mobile Money",
            _ => "Général"
        };

        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public string TypeBadgeBg => Type switch
        {
            "Caisse" => "#FEF3C7",
            "Banque" => "#DBEAFE",
            "MobileMoney" => "#DCFCE7",
            _ => "#F1F5F9"
        };

        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public string TypeBadgeFg => Type switch
        {
            "Caisse" => "#B45309",
            "Banque" => "#1D4ED8",
            "MobileMoney" => "#15803D",
            _ => "#475569"
        };
    }

    public class AccountingSetting
    {
        /// <summary>
        /// Id defaults to 1 rather than 0, so a new instance already carries that key.
        /// </summary>
        public int Id { get; set; } = 1;

        public string CompteClient { get; set; } = "411";
        public string CompteFournisseur { get; set; } = "401";
        public string CompteVentes { get; set; } = "7011";
        public string CompteAchats { get; set; } = "6011";

        public string CompteVentesServices { get; set; } = "706";
        public string CompteAchatsServices { get; set; } = "6057";

        /// <summary>
        /// Non-stock sales and purchases default to the same accounts as goods, 7011 and 6011,
        /// until changed.
        /// </summary>
        public string CompteVentesNonStockes { get; set; } = "7011";
        public string CompteAchatsNonStockes { get; set; } = "6011";

        public string CompteTvaCollectee { get; set; } = "4431";
        public string CompteTvaDeductible { get; set; } = "4452";

        public string CompteCaisse { get; set; } = "571";
        public string CompteBanque { get; set; } = "5211";
        public string CompteMobileMoney { get; set; } = "5212";

        /// <summary>
        /// Several defaults share a number. Withdrawal and contribution both use 462, and
        /// CompteAttenteDebiteur and CompteDebours both use 4711.
        /// </summary>
        public string CompteRetraitProprietaire { get; set; } = "462";
        public string CompteApportExploitant { get; set; } = "462";

        public string CompteAttenteDebiteur { get; set; } = "4711";
        public string CompteAttenteCrediteur { get; set; } = "4721";

        public string ComptePortsFactures { get; set; } = "7071";
        public string CompteEmballagesConsignes { get; set; } = "4194";
        public string CompteEscomptesAccordes { get; set; } = "673";
        public string CompteAvancesClients { get; set; } = "4191";
        public string CompteAutresTaxes { get; set; } = "446";
        public string CompteDebours { get; set; } = "4711";

        /// <summary>
        /// Null means no lock date has been set. DerniereMiseAJour defaults to the local time at
        /// construction.
        /// </summary>
        public DateTime? DateVerrouillage { get; set; }
        public DateTime DerniereMiseAJour { get; set; } = DateTime.Now;
    }
}
