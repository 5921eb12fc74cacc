/*
 * Holds the journal code, label and planned lines of an automatic entry. Each line tuple pairs a
 * possibly null account with a label, a debit, a credit, and an optional counterparty type, id and
 * name.
 */
using System.Collections.Generic;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.Services.MiscOperations;

/// <summary>Lignes prévues pour une pièce automatique.</summary>
internal sealed class PlannedEntry
{
    public string Journal { get; set; } = "OD";

    public string Libelle { get; set; } = string.Empty;

    public List<(Account? account, string libelle, decimal debit, decimal credit, string? tiersType, int? tiersId, string? tiersNom)> Lines { get; } = new();
}
