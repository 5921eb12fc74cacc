using System;

namespace Mon_Gestionnaire_Pro.Models;

/// <summary>
/// Original sale recorded for an imported serial.
/// </summary>
public class SerialSaleHistory
{
    /// <summary>
    /// The default for Source, so rows created without an explicit source count as imported.
    /// </summary>
    public const string SourceImport = "Import";

    public int Id { get; set; }
    public int SerialNumberId { get; set; }
    public SerialNumber? SerialNumber { get; set; }

    /// <summary>Original sale invoice number (verbatim, e.g. "FAC/2025/0142").</summary>
    public string FactureOrigine { get; set; } = string.Empty;
    /// <summary>
    /// No default. If left unset, it stays at DateTime.MinValue.
    /// </summary>
    public DateTime DateVente { get; set; }

    /// <summary>Identified customer, when one could be matched.</summary>
    public int? CustomerId { get; set; }
    public Customer? Customer { get; set; }

    /// <summary>
    /// Defaults to SourceImport. Other values are not constrained here.
    /// </summary>
    public string Source { get; set; } = SourceImport;
}
