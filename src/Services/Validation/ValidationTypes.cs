/*
 * Data shapes for a validation scenario: a dossier holding operations, journal, balance and
 * statement lines, plus an exception that carries only a message.
 */
using System;
using System.Collections.Generic;

namespace Mon_Gestionnaire_Pro.Services.Validation;

public sealed record StatementLine(string Libelle, decimal Montant, bool Total = false);

public sealed class ScenarioDossier
{
    public string Company { get; init; } = string.Empty;
    public string FiscalYear { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to local time at construction unless an initializer sets it.
    /// </summary>
    public DateTime Date { get; init; } = DateTime.Now;
    public List<ScenarioOperation> Operations { get; init; } = [];
    public List<EntryLineRow> Journal { get; init; } = [];
    public List<BalanceRow> Balance { get; init; } = [];
    public List<StatementLine> IncomeStatement { get; init; } = [];
    public List<StatementLine> Assets { get; init; } = [];
    public List<StatementLine> Liabilities { get; init; } = [];
    public List<StatementLine> Vat { get; init; } = [];
    /// <summary>
    /// The two output paths have setters, unlike the other init-only members, so they can be filled
    /// in after construction.
    /// </summary>
    public string PdfPath { get; set; } = string.Empty;
    public string ExcelPath { get; set; } = string.Empty;
}

public sealed class ValidationException(string message) : Exception(message);
