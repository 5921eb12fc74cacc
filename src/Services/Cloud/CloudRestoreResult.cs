/*
 * Immutable records that carry cloud restore results: a test outcome with backup details, and a
 * backup paired with newer events.
 */
using System;
using System.Collections.Generic;

namespace Mon_Gestionnaire_Pro.Services.Cloud
{
    public sealed record CloudRestoreTestResult(
        bool Success,
        string Message,
        string? BackupId,
        DateTime? BackupCreatedAt,
        long SizeBytes);

    public sealed record CloudRestoreOutcome(
        CloudBackupInfo Backup,
        List<RecentEventDto> NewerEvents,
        bool Truncated);
}
