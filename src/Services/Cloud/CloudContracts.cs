using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Mon_Gestionnaire_Pro.Services.Cloud
{
    /// <summary>Body of a cloud auto-signup request</summary>
    public sealed record CloudAutoSignupRequest(
        string CompanyName,
        string LegalForm,
        string Country,
        string City,
        string ManagerName,
        string PhoneNumber,
        string Email,
        string DeviceName,
        string InstallationId,
        string SoftwareVersion,
        string CloudTermsVersion,
        string PrivacyPolicyVersion,
        string? Password = null,
        string? PasswordHash = null,
        string? Currency = null,
        string? Address = null,
        string? RccmNumber = null,
        string? TaxIdNumber = null);

    /// <summary>Synced event acknowledgement</summary>
    public sealed record EventResultDto(
        [property: JsonPropertyName("eventId")] string EventId,
        [property: JsonPropertyName("seq")]     long DeviceSeq,
        [property: JsonPropertyName("status")]  string Status,
        [property: JsonPropertyName("code")]    string? Code);

    /// <summary>A missing range of events</summary>
    public sealed record SeqRangeDto(
        [property: JsonPropertyName("from")] long From,
        [property: JsonPropertyName("to")]   long To);

    /// <summary>ACK (accusé de sync) response to event upload</summary>
    public sealed record EventsAckDto(
        [property: JsonPropertyName("ackedUpTo")]  long AckedUpTo,
        [property: JsonPropertyName("highestSeq")] long HighestSeq,
        [property: JsonPropertyName("missing")]    List<SeqRangeDto> Missing,
        [property: JsonPropertyName("results")]    List<EventResultDto> Results,
        [property: JsonPropertyName("serverTimeUtc")]
                                                    DateTime ServerTimeUtc);
}
