/*
 * Declares an immutable pair of a label string and a value string.
 */
namespace Mon_Gestionnaire_Pro.Views;

/// <summary>
/// Positional record, so instances with equal strings compare equal.
/// </summary>
public record DetailField(string Label, string Value);
