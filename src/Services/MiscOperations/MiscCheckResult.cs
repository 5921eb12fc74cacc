using System.Collections.Generic;

namespace Mon_Gestionnaire_Pro.Services.MiscOperations;

public sealed class MiscCheckResult
{
    /// <summary>Erreurs bloquantes : l'opération ne peut pas être enregistrée en l'état.</summary>
    public List<string> Errors { get; } = new();

    /// <summary>Points à signaler sans bloquer.</summary>
    public List<string> Warnings { get; } = new();

    /// <summary>
    /// Set when the check points the user to the invoices module; null otherwise.
    /// </summary>
    public string? OpenInvoicesModule { get; set; }
}
