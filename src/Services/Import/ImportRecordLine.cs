// File: Services/Import/ImportRecordLine.cs
// Version : V1.4.6
namespace Mon_Gestionnaire_Pro.Services.Import;

/// <summary>
/// Positional record, so equality compares all three strings by value.
/// </summary>
public sealed record ImportRecordLine(
    string Type,
    string Action,
    string Label
);
