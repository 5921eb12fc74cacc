using System;
using System.Collections.Generic;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

/// <summary>État de consommation d'un pair : ackedUpTo + trous détectés.</summary>
public sealed record EventsStateDto(
    string DeviceId,
    long AckedUpTo,
    long HighestSeq,
    List<SeqRangeDto> Missing,
    string? DeviceCode = null,
    List<DocumentSeriesHighWaterMark>? SeriesHighWaterMarks = null);

/// <summary>Annonce d'un upload chunké côté serveur.</summary>
public sealed record BackupAnnounceDto(
    string BackupId,
    int UploadChunkSize,
    int TotalChunks,
    DateTime ExpiresAt);

/// <summary>État d'un backup (utile pour reprendre un upload interrompu).</summary>
public sealed record BackupStatusDto(
    string BackupId,
    string Status,
    long SizeBytes,
    string Sha256,
    int UploadChunkSize,
    int TotalChunks,
    List<int> ReceivedChunks,
    DateTime ExpiresAt,
    DateTime CreatedAt);

/// <summary>Entrée dans la liste des backups cloud (résumé lecture seule).</summary>
public sealed record CloudBackupInfo(
    string BackupId,
    DateTime CreatedAt,
    long SizeBytes,
    string Sha256,
    string AppVersion,
    int DbSchemaVersion,
    int FormatVersion,
    string DeviceId,
    long LastDeviceSeq,
    string Reason);
