namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>
/// One row of the linked computers / admin sessions tables.
/// </summary>
/// <param name="Id">Linking id or session id.</param>
/// <param name="IsSession">True for admin-session rows, false for linked computers.</param>
/// <param name="Title">Display name shown in the table.</param>
/// <param name="Detail">Date + status + model line, already composed.</param>
/// <param name="CanRevoke">True when the row can be revoked.</param>
public sealed record LinkedComputerRow(
    string Id,
    bool IsSession,
    string Title,
    string Detail,
    bool CanRevoke,
    string Name = "",
    string Badge = "",
    bool IsCurrent = false,
    bool IsActive = true)
{
    /// <summary>
    /// Display-ready name shown in the row. Falls back to
    /// <see cref="Title"/> when no custom name is set.
    /// </summary>
    public string DisplayName => !string.IsNullOrEmpty(Name) ? Name : Title;

    /// <summary>True when the row is not active.</summary>
    public bool IsInactive => !IsActive;
}
