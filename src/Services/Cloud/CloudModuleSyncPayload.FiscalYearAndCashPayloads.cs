/*
 * Declares four private immutable records nested in the partial static class, describing fiscal
 * years, operation natures, cash sessions and their cash movements as flat values. Related people,
 * registers, customers and accounts appear as name, email, code or number strings rather than
 * object references, and each cash session carries its movements as a nested list.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

internal static partial class CloudModuleSyncPayload
{
    /// <summary>
    /// The closing date, final stock, closing result and adjustment reason are nullable, so a year
    /// may carry none of them.
    /// </summary>
    private sealed record FiscalYearPayload(
        string Libelle,
        DateTime DateDebutUtc,
        DateTime DateFinUtc,
        string Statut,
        DateTime? DateClotureUtc,
        decimal? StockFinalCloture,
        decimal? ResultatCloture,
        string? MotifAjustementStock);

    /// <summary>
    /// AccountNumero is the only nullable member here.
    /// </summary>
    private sealed record OperationNaturePayload(
        string Libelle,
        string Kind,
        string? AccountNumero,
        bool TvaParDefaut,
        bool Actif,
        int Ordre,
        bool CompteAVerifier);

    /// <summary>
    /// MontantTva is carried as its own amount beside Montant.
    /// </summary>
    private sealed record CashMovementPayload(
        string Type,
        decimal Montant,
        string Motif,
        string? CategorieDepense,
        string Libelle,
        DateTime DateUtc,
        string? UserName,
        string? UserEmail,
        string? AutoriseParName,
        string? CustomerName,
        string SourceType,
        decimal MontantTva);

    /// <summary>
    /// DetailRapprochementNonEspeces defaults to null, so positional construction can omit it, and
    /// as an optional parameter it must stay after every required one.
    /// </summary>
    private sealed record CashSessionPayload(
        string Numero,
        string? RegisterCode,
        string? RegisterName,
        string? OuverteParName,
        string? OuverteParEmail,
        DateTime DateOuvertureUtc,
        decimal FondCaisse,
        string Statut,
        DateTime? DateClotureUtc,
        string? ClotureParName,
        string? ClotureParEmail,
        decimal EspecesAttendues,
        decimal EspecesComptees,
        decimal Ecart,
        string? DetailComptage,
        string? Notes,
        List<CashMovementPayload> Movements,
        string? DetailRapprochementNonEspeces = null);
}
