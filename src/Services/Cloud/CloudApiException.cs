using System;
using System.Text.Json;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

/// <summary>Erreur remontée par l'API cloud, avec le détail serveur.</summary>
public sealed class CloudApiException : Exception
{
    /// <summary>
    /// Set only by FromResponse; when false, DisplayMessage translates Message instead of
    /// rebuilding it from the server details.
    /// </summary>
    private bool _fromServer;
    /// <summary>
    /// Raw server code passed back to CloudErrors.Describe, kept apart from Code, which
    /// IsAccessRevoked tests.
    /// </summary>
    private string? _serverCode;
    /// <summary>
    /// Remembered so DisplayMessage describes the failure the same way FromResponse did.
    /// </summary>
    private bool _isTokenRequest;

    public CloudApiException(string message, int status = 0, string? code = null,
        TimeSpan? retryAfter = null, bool isNetwork = false,
        JsonElement? body = null) : base(message)
    {
        // Status stays 0 for network failures that got no HTTP reply.
        Status = status;
        Code = code;
        RetryAfter = retryAfter;
        IsNetwork = isNetwork;
        Body = body;
    }

    /// <summary>Code HTTP (0 en cas d'erreur réseau sans code).</summary>
    public int Status { get; }
    /// <summary>Code métier stable du serveur (ex. "POSTE_REVOQUE").</summary>
    public string? Code { get; }
    /// <summary>Durée demandée par Retry-After (429), si fournie.</summary>
    public TimeSpan? RetryAfter { get; }
    /// <summary>Vrai si l'échec vient du réseau (offline/timeout/DNS…).</summary>
    public bool IsNetwork { get; }
    /// <summary>Corps JSON brut conservé pour les informations structurées.</summary>
    public JsonElement? Body { get; }

    /// <summary>Vrai si l'erreur signifie perte d'accès (token supprimé, alias révoqué…) :
    /// inutile d'insister, le flux doit rebasculer sur le code d'accès.</summary>
    public bool IsAccessRevoked => Code is "POSTE_REVOQUE" or "POSTE_INCONNU"
        or "BOUTIQUE_SUPPRIMEE" or "BOUTIQUE_NON_ACTIVE" or "POSTE_LECTURE_SEULE";

    /// <summary>Message affichable traduit.</summary>
    public string DisplayMessage => _fromServer
        ? CloudErrors.Describe(Status, _serverCode, Body, _isTokenRequest, null) + CloudErrors.Details(Body, null)
        : Localization.LocalizationService.Instance.TranslateText(Message);

    /// <summary>
    /// Message is built in French for logs, while DisplayMessage rebuilds it at read time in the
    /// current language. Any status of 500 or more is marked as a network failure, so callers can
    /// treat server outages like being offline.
    /// </summary>
    internal static CloudApiException FromResponse(int status, string? serverCode,
        string? code, JsonElement? body, TimeSpan? retryAfter, bool isTokenRequest)
        => new(CloudErrors.Describe(status, serverCode, body, isTokenRequest, "fr"), status, code,
            retryAfter, status >= 500, body)
        { _fromServer = true, _serverCode = serverCode, _isTokenRequest = isTokenRequest };
}
