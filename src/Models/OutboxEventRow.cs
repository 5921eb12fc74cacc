/*
 * Maps two tables through data annotations, storing every timestamp as a string. In outbox_events,
 * each row is an event with its type, schema version, serialized payload, payload hash and size, a
 * per-device sequence number, and sending state (status, attempts, last error, next attempt, sent
 * and acknowledged times). In cloud_state, a row holds the enabled flag, device identity,
 * activation time, a baseline flag, a company fingerprint and the next device sequence number.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Mon_Gestionnaire_Pro.Models;

[Table("outbox_events")]
public class OutboxEventRow
{
    [Key]
    [Column("id")] public string Id { get; set; } = string.Empty;
    [Column("device_id")] public string DeviceId { get; set; } = string.Empty;
    /// <summary>
    /// Orders events from one device. CloudStateRow.NextDeviceSeq starts at 1 and names the next
    /// value to use, though nothing in these classes assigns it.
    /// </summary>
    [Column("device_seq")] public long DeviceSeq { get; set; }
    [Column("type")] public string Type { get; set; } = string.Empty;
    [Column("schema_version")] public int SchemaVersion { get; set; } = 1;
    [Column("occurred_at")] public string OccurredAt { get; set; } = string.Empty;
    [Column("payload")] public string Payload { get; set; } = string.Empty;
    [Column("payload_hash")] public string PayloadHash { get; set; } = string.Empty;
    [Column("payload_bytes")] public long PayloadBytes { get; set; }
    /// <summary>
    /// A new row starts with status "en_attente" and Attempts at zero.
    /// </summary>
    [Column("status")] public string Status { get; set; } = "en_attente";
    [Column("attempts")] public int Attempts { get; set; }
    [Column("last_error")] public string? LastError { get; set; }
    [Column("next_attempt_at")] public string? NextAttemptAt { get; set; }
    [Column("created_at")] public string CreatedAt { get; set; } = string.Empty;
    [Column("sent_at")] public string? SentAt { get; set; }
    [Column("acked_at")] public string? AckedAt { get; set; }
}

[Table("cloud_state")]
public class CloudStateRow
{
    [Key]
    [Column("id")] public int Id { get; set; } = 1;
    [Column("enabled")] public bool Enabled { get; set; }
    [Column("device_id")] public string? DeviceId { get; set; }
    [Column("next_device_seq")] public long NextDeviceSeq { get; set; } = 1;
    [Column("activated_at")] public string? ActivatedAt { get; set; }
    [Column("baseline_pending")] public bool BaselinePending { get; set; }
    [Column("company_fingerprint")] public string? CompanyFingerprint { get; set; }
    [Column("updated_at")] public string? UpdatedAt { get; set; }
}
