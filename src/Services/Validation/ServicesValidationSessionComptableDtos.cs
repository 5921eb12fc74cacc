/*
 * Plain data carriers for an accounting validation session: the company's accounting notice
 * (accounts, mappings, journals, posting rules), individual entry lines, per-account balance rows,
 * per-party ledger rows and the result of an accountant export. ScenarioOperation groups entry
 * lines under a numbered operation and derives its totals, balance check and entry count from
 * those lines on each access.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Mon_Gestionnaire_Pro.Services.Validation;

/// <summary>Compte spécifique de la société figurant dans le plan de comptes.</summary>
public sealed record NoticeAccount(string Numero, string Libelle, int Classe);

/// <summary>Ligne de paramétrage appliquée par la société aux écritures de gestion.</summary>
public sealed record NoticeMapping(string Usage, string Numero, string Libelle);

/// <summary>Règle d'enregistrement comptable décrite dans la notice.</summary>
public sealed record PostingRule(string Evenement, string Journal, string Debit, string Credit, string Remarque);

public sealed class MethodNoticeData
{
    public List<NoticeAccount> Accounts { get; init; } = new();
    public List<NoticeMapping> Mappings { get; init; } = new();
    public List<(string Code, string Name)> Journals { get; init; } = new();
    public List<PostingRule> Rules { get; init; } = new();
    public string Company { get; init; } = string.Empty;
    public string Currency { get; init; } = string.Empty;
    /// <summary>
    /// Kept as an optional string rather than a DateTime, so it may be absent.
    /// </summary>
    public string? GoLiveDate { get; init; }
    /// <summary>
    /// Set from the local clock when the object is created, unless given explicitly.
    /// </summary>
    public DateTime Date { get; init; } = DateTime.Now;
}

public sealed class EntryLineRow
{
    /// <summary>
    /// Lines that share this id form one entry; ScenarioOperation.EntryCount counts the distinct
    /// values.
    /// </summary>
    public int EntryId { get; init; }
    public string Journal { get; init; } = string.Empty;
    public string NumeroEcriture { get; init; } = string.Empty;
    public DateTime Date { get; init; }
    public string Piece { get; init; } = string.Empty;       // pièce justificative
    public string Compte { get; init; } = string.Empty;
    public string LibelleCompte { get; init; } = string.Empty;
    public string Libelle { get; init; } = string.Empty;     // libellé de l'opération
    public string Tiers { get; init; } = string.Empty;
    public string? TiersType { get; init; }
    public decimal Debit { get; init; }
    public decimal Credit { get; init; }
}

public sealed record BalanceRow(string Compte, string Libelle, decimal Debit, decimal Credit)
{
    /// <summary>
    /// At most one of the two balances is non-zero: Debit 150 and Credit 100 give SoldeDebiteur 50
    /// and SoldeCrediteur 0, and equal sides give 0 for both.
    /// </summary>
    public decimal SoldeDebiteur => Math.Max(0m, Debit - Credit);
    public decimal SoldeCrediteur => Math.Max(0m, Credit - Debit);
}

public sealed record AuxiliaryRow(
    string Tiers,
    DateTime Date,
    string NumeroEcriture,
    string Piece,
    string Libelle,
    decimal Debit,
    decimal Credit);

public sealed class AccountantExportResult
{
    public string ExcelPath { get; init; } = string.Empty;
    public List<string> CsvPaths { get; init; } = new();
    public int LineCount { get; init; }
    public decimal TotalDebit { get; init; }
    public decimal TotalCredit { get; init; }
    public List<BalanceRow> Balance { get; init; } = new();
    public string Folder { get; init; } = string.Empty;
}

public sealed class ScenarioOperation
{
    public int Number { get; init; }
    public string Title { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public List<EntryLineRow> Lines { get; init; } = new();
    /// <summary>
    /// Recomputed from Lines on each read, so with no lines both totals are 0 and IsBalanced is
    /// true.
    /// </summary>
    public decimal TotalDebit => Lines.Sum(l => l.Debit);
    public decimal TotalCredit => Lines.Sum(l => l.Credit);
    public bool IsBalanced => TotalDebit == TotalCredit;
    /// <summary>
    /// Lines with EntryId 1, 1 and 2 give a count of 2.
    /// </summary>
    public int EntryCount => Lines.Select(l => l.EntryId).Distinct().Count();
}
