namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>
/// One row of the invited users table.
/// </summary>
public sealed record InvitedUserRow(
    string Email,
    string Role,
    string Status);
