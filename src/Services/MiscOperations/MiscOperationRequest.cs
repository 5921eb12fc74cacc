/*
 * Defines the input for creating or editing a miscellaneous operation. A request holds header
 * fields, optional payment, counterparty and destination accounts, explicit lines, attachment
 * changes and an optional recurrence. The nested line, attachment and recurrence classes are plain
 * holders. Because of the defaults, an unfilled request starts as a "Depense" dated today with
 * empty collections.
 */
using System;
using System.Collections.Generic;

namespace Mon_Gestionnaire_Pro.Services.MiscOperations;

public sealed class MiscLineInput
{
    public int AccountId { get; set; }
    /// <summary>
    /// Unlike most strings in these classes, Libelle and TiersNom have no initializer, so they stay
    /// null until assigned.
    /// </summary>
    public string Libelle { get; set; }
    public decimal Debit { get; set; }
    public decimal Credit { get; set; }
    public string TiersNom { get; set; }
}

public sealed class MiscAttachmentInput
{
    public string FileName { get; set; } = string.Empty;
    /// <summary>
    /// A new attachment starts with the generic binary content type and an empty byte array rather
    /// than null.
    /// </summary>
    public string ContentType { get; set; } = "application/octet-stream";
    public byte[] Data { get; set; } = Array.Empty<byte>();
}

public sealed class MiscRecurrenceInput
{
    public string Frequence { get; set; } = "Mensuelle";
    public int JourDuMois { get; set; } = 1;
    public DateTime? DateFin { get; set; }
}

public sealed class MiscOperationRequest
{
    /// <summary>Identifiant d'une opération à modifier ; <c>null</c> pour une création.</summary>
    public int? Id { get; set; }

    public string Type { get; set; } = "Depense";

    /// <summary>
    /// DateTime.Today is read when the request is constructed, so the default date has no time
    /// part.
    /// </summary>
    public DateTime Date { get; set; } = DateTime.Today;

    public string Libelle { get; set; } = string.Empty;

    public string? Description { get; set; }

    public string? ReferencePiece { get; set; }

    public int? NatureId { get; set; }

    public int? AccountId { get; set; }

    public decimal MontantTTC { get; set; }

    public decimal TauxTVA { get; set; }

    public bool Exonere { get; set; }

    public bool TvaApplicable { get; set; }

    public string? ModePaiement { get; set; }

    public int? TreasuryAccountId { get; set; }

    /// <summary>Caisse ou banque de destination pour un virement ou un transfert de trésorerie.</summary>
    public int? DestinationAccountId { get; set; }

    public string? ReferencePaiement { get; set; }

    public DateTime? DateEcheance { get; set; }

    public string? TiersType { get; set; }

    public int? TiersId { get; set; }

    public string? TiersNom { get; set; }

    public List<MiscLineInput> Lines { get; set; } = new();

    /// <summary>Pièces déjà archivées conservées lors d'une modification.</summary>
    public int KeptAttachmentCount { get; set; }

    /// <summary>Pièces jointes nouvellement ajoutées lors d'une création ou d'une modification.</summary>
    public List<MiscAttachmentInput> NewAttachments { get; set; } = new();

    /// <summary>Pièces archivées retirées lors d'une modification.</summary>
    public List<int> RemovedAttachmentIds { get; set; } = new();

    public MiscRecurrenceInput? Recurrence { get; set; }

    public int? RecurrenceId { get; set; }

    /// <summary>
    /// Counts the attachments the operation keeps after saving: kept archived ones plus new ones.
    /// For example, 2 kept and 1 new gives 3. RemovedAttachmentIds is not part of this sum.
    /// </summary>
    public int AttachmentCount => KeptAttachmentCount + NewAttachments.Count;
}
