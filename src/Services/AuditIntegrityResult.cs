/*
 * Holds the outcome of an audit-log integrity check: a validity flag, a total count, and optional
 * details of a faulty entry.
 */
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Services;

/// <summary>
/// The faulty-entry fields and the error message default to null, so a passing result needs only
/// the first two arguments.
/// </summary>
public record AuditIntegrityResult(
    bool IsValid,
    int TotalCount,
    int? FaultyLogId = null,
    string? FaultyDate = null,
    string? FaultyResume = null,
    string? ErrorMessage = null
);
