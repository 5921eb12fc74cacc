using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

/// <summary>Bilan d'un cycle de synchronisation (ce que le serveur a transmis et appliqué).</summary>
public sealed record CloudPullOutcome(
    int ProductsUpserted,
    int CustomersUpserted,
    int SuppliersUpserted,
    int UsersUpdated,
    bool CommissioningChanged,
    User CurrentUserUpdated,
    bool CurrentUserRevoked,
    DateTime ServerTimeUtc,
    // Ventes / fidélité / créances clients
    int SalesUpserted = 0,
    int SalesDocumentsUpserted = 0,
    bool CompanyChanged = false,
    // Achats / caisse / comptabilité / crédits fournisseurs
    int PurchasesUpserted = 0,
    int CashUpserted = 0,
    int AccountingUpserted = 0,
    int MiscOperationsUpserted = 0,
    int CreditNotesUpserted = 0,
    int StockUpserted = 0,
    // Réglages de documents (Paramètres)
    bool DocumentSettingsChanged = false,
    // Module Point de Vente
    int PosModuleUpserted = 0,
    bool PosSettingsChanged = false)
{
    /// <summary>True si quelque chose de nouveau est arrivé (l'UI doit se rafraîchir).</summary>
    public bool HasDataChanges =>
        ProductsUpserted > 0 || CustomersUpserted > 0 || SuppliersUpserted > 0 || UsersUpdated > 0 || CommissioningChanged
        || SalesUpserted > 0 || SalesDocumentsUpserted > 0 || CompanyChanged
        || PurchasesUpserted > 0 || CashUpserted > 0 || AccountingUpserted > 0
        || MiscOperationsUpserted > 0 || CreditNotesUpserted > 0 || StockUpserted > 0
        || DocumentSettingsChanged
        || PosModuleUpserted > 0 || PosSettingsChanged;
}
