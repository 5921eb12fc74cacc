using Mon_Gestionnaire_Pro.Services.Distribution;

namespace Mon_Gestionnaire_Pro.Services.ProjectSupport;

/// <summary>Ligne libellé / valeur des informations de soutien.</summary>
public sealed record SupportLine(string Label, string Value);

/// <summary>
/// État validé des informations de soutien, avec les éventuelles raisons
/// d'indisponibilité de chaque source.
/// </summary>
public sealed class SupportState
{
    /// <summary>
    /// Shown when no source yields valid support information.
    /// </summary>
    public const string UnavailableMessage =
        "Informations de soutien indisponibles, vérifiez que votre logiciel est à jour";

    public SupportInfo Info { get; init; } = new();

    public string ProductName { get; init; } = "Mon Gestionnaire Pro";

    /// <summary>Adresse e-mail de contact pour le soutien.</summary>
    public string ContactEmail { get; init; } = string.Empty;

    /// <summary>
    /// An empty or malformed address counts as absent, so the contact is hidden rather than shown
    /// broken.
    /// </summary>
    public bool HasContactEmail => ProjectSupportService.IsValidEmail(ContactEmail);

    /// <summary>Version à laquelle les informations sont rattachées.</summary>
    public string ValidatedVersion { get; init; } = Common.AppInfo.Version;

    /// <summary>
    /// Example: with ValidatedVersion "2.1", the text reads "Informations validées pour la version
    /// 2.1".
    /// </summary>
    public string ValidationText => "Informations validées pour la version " + ValidatedVersion;

    /// <summary>Raison de l'indisponibilité de la vérification en ligne, le cas échéant.</summary>
    public string? OnlineError { get; init; }

    /// <summary>Raison de l'indisponibilité des informations bancaires, le cas échéant.</summary>
    public string? BankError { get; init; }

    /// <summary>Raison de l'indisponibilité du repli local signé, le cas échéant.</summary>
    public string? StoredUpdateError { get; init; }

    /// <summary>Vrai si les informations affichées proviennent de la manifeste signée locale.</summary>
    public bool FromSignedManifest { get; init; }

    /// <summary>Vrai si aucune erreur de vérification en ligne n'est signalée.</summary>
    public bool OnlineAvailable => OnlineError == null;

    /// <summary>
    /// Like OnlineAvailable, availability is simply the absence of an error reason; setting any
    /// message, even empty, marks the source unavailable.
    /// </summary>
    public bool BankAvailable => BankError == null;
}

/// <summary>Résultat d'une mise à jour des informations de soutien : état constaté et message.</summary>
public sealed record SupportUpdateOutcome(SupportUpdateStatus Status, string Message);

/// <summary>Segment d'une ligne de mentions complémentaires : texte libre ou lien.</summary>
public sealed record TermsTextSegment(string Text, TermsTextKind Kind);
