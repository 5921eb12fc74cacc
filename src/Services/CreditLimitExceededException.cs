/*
 * Defines the exception raised when a customer's new amount owed would exceed their credit
 * ceiling; it keeps both amounts as properties so callers can read the figures without parsing the
 * message, and deriving from InvalidOperationException means handlers for that type also catch it.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Catalog;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Services
{
    // Exception de plafond de crédit.
    public class CreditLimitExceededException : InvalidOperationException
    {
        public decimal NouveauSolde { get; }
        public decimal Plafond { get; }
        /// <summary>
        /// Builds the message by formatting both amounts with AppConfig.FormatAmount around the
        /// customer name.
        /// </summary>
        public CreditLimitExceededException(string customerName, decimal nouveauSolde, decimal plafond)
            : base($"Le nouveau solde dû de « {customerName} » ({AppConfig.FormatAmount(nouveauSolde)}) dépasserait son plafond de crédit ({AppConfig.FormatAmount(plafond)}).")
        { NouveauSolde = nouveauSolde; Plafond = plafond; }

        /// <summary>
        /// Lets derived types supply their own message while still recording both amounts.
        /// </summary>
        protected CreditLimitExceededException(string customerName, decimal nouveauSolde, decimal plafond, string message)
            : base(message)
        { NouveauSolde = nouveauSolde; Plafond = plafond; }
    }
}
