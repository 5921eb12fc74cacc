/*
 * Defines immutable positional records that carry sales objectives, warehouses and stock transfers
 * as flat values, each keyed by a string UID and, except transfers, stamped with a UTC
 * modification time; the customer reminder record is only declared partial here.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Mon_Gestionnaire_Pro.Services.Cloud
{
    /// <summary>
    /// Payloads pour les modules Relances clients, Objectifs de vente, Dépôts et Transferts de stock.
    /// </summary>
    internal static partial class CloudModuleSyncPayload
    {
        internal sealed partial record CustomerReminderPayload;

        /// <summary>
        /// Annee and Mois together place one objective in a single calendar month for the seller
        /// identified by SellerKey.
        /// </summary>
        internal sealed record SalesObjectivePayload(
            string ObjectiveUid,
            string SellerKey,
            string SellerName,
            int Annee,
            int Mois,
            decimal ObjectifCA,
            decimal TauxCommission,
            DateTime ModifiedUtc,
            string ModifiePar);

        internal sealed record WarehousePayload(
            string WarehouseUid,
            string Code,
            string Nom,
            string Adresse,
            bool EstPrincipal,
            bool Actif,
            DateTime ModifiedUtc);

        /// <summary>
        /// NumerosSerie defaults to null, so callers may omit it when no serial numbers accompany
        /// the transfer.
        /// </summary>
        internal sealed record StockTransferPayload(
            string TransferUid,
            string Numero,
            DateTime DateUtc,
            string FromUid,
            string ToUid,
            string UserName,
            string Notes,
            int NbArticles,
            decimal QuantiteTotale,
            string NumerosSerie = null);
    }
}
