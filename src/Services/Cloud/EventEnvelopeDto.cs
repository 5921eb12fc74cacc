using System;
using System.Text.Json.Serialization;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

/// <summary>
/// Data Transfer Object for a synchronization event envelope exchanged between desktop and cloud backend.
/// </summary>
public sealed record EventEnvelopeDto(
    string EventId,
    long DeviceSeq,
    string Type,
    int SchemaVersion,
    string OccurredAt,
    string Payload,
    string PayloadHash);
