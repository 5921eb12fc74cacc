/*
 * Immutable records pairing display strings with a report block, and a key with a title.
 */
using Mon_Gestionnaire_Pro.Services.Reports;

namespace Mon_Gestionnaire_Pro.ViewModels;

/// <summary>
/// CountText is stored as ready-made text, not as a number.
/// </summary>
public sealed record ConsultationTableView(
    string Title,
    string Note,
    string CountText,
    ReportBlock Block);

public sealed record ConsultationNavEntry(
    string Key,
    string Title);
