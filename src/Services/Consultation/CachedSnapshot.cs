using System;

namespace Mon_Gestionnaire_Pro.Services.Consultation;

/// <summary>Une page lue, conservée pour la lire à froid.</summary>
/// <remarks>
/// On garde la <b>réponse serveur brute</b> plutôt que des lignes typées.
/// </remarks>
public sealed record CachedSnapshot(
    string Kind,
    long Version,
    int SchemaVersion,
    DateTime GeneratedAt,
    DateTime StoredAt,
    string Body);               // --- la réponse serveur brute
