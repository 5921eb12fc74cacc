using System;

namespace Mon_Gestionnaire_Pro.Services.Cloud
{
    /// <summary>
    /// Membre tiré du Cloud.
    /// </summary>
    public sealed record CloudPulledMemberDto(
        string  Id,
        string  Email,
        string? Name,
        string? Role,
        string? CloudRole,
        string? Status,
        DateTime? InvitedAtUtc = null,
        DateTime? ActivatedAtUtc = null,
        DateTime? LastLoginAtUtc = null);
}
