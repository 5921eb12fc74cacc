using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Mon_Gestionnaire_Pro.Common;

/// <summary>
/// Attached property that turns a colour value into a theme-aware tone style class.
/// </summary>
public static class ThemeTone
{
    public const string Success = "success";
    public const string Warning = "warning";
    public const string Danger = "danger";
    public const string Info = "info";
    public const string Accent = "accent";
    public const string Purple = "purple";
    public const string Neutral = "neutral";

    private static readonly string[] AllClasses =
    {
        "tone-success", "tone-warning", "tone-danger", "tone-info",
        "tone-accent", "tone-purple", "tone-neutral"
    };

    public static readonly AttachedProperty<string?> BadgeProperty =
        AvaloniaProperty.RegisterAttached<StyledElement, string?>(
            "Badge", typeof(ThemeTone));

    static ThemeTone()
    {
        BadgeProperty.Changed.AddClassHandler<StyledElement>(OnBadgeChanged);
    }

    public static string? GetBadge(StyledElement element) => element.GetValue(BadgeProperty);

    public static void SetBadge(StyledElement element, string? value) => element.SetValue(BadgeProperty, value);

    /// <summary>
    /// Resolves a tone key or a colour from the existing pastel palette to its tone name.
    /// </summary>
    public static string NormalizeTone(string? raw)
    {
        // Matching ignores case and surrounding whitespace; null or blank input maps to neutral.
        var key = raw?.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(key))
        {
            return Neutral;
        }

        // Accepts either a tone name or one of the listed palette hex colours; any other value is
        // classified by its RGB channels.
        return key switch
        {
            Success or "#dcfce7" or "#f0fdf4" or "#ecfdf5" or "#d1fae5" or "#16a34a" or "#15803d" or "#166534"
                or "#2e7d32" or "#059669" or "#30dc26" => Success,
            Warning or "#fef3c7" or "#fef9c3" or "#fef08a" or "#fffbeb" or "#ffedd5" or "#fff7ed" or "#fde68a"
                or "#d97706" or "#ea580c" or "#fb8c00" or "#b45309" or "#f59e0b" => Warning,
            Danger or "#fee2e2" or "#fef2f2" or "#fff1f2" or "#ffe4e6" or "#fecaca" or "#dc2626" or "#b91c1c"
                or "#991b1b" or "#e53935" or "#3f0d12" => Danger,
            Info or "#e0f2fe" or "#ecfeff" or "#cffafe" or "#bae6fd" or "#ccfbf1" or "#f0fdfa" or "#99f6e4"
                or "#0284c7" or "#0369a1" or "#0891b2" or "#0f766e" => Info,
            Accent or "#eff6ff" or "#dbeafe" or "#e0edfe" or "#e0e7ff" or "#eaf3ff" or "#bfdbfe" or "#0066ff"
                or "#1d4ed8" or "#2563eb" or "#60a5fa" => Accent,
            Purple or "#ede9fe" or "#f3e8ff" or "#f5f3ff" or "#faf5ff" or "#e9d5ff" or "#7c3aed" or "#9333ea"
                or "#a78bfa" or "#6d28d9" => Purple,
            Neutral or "#f1f5f9" or "#f8fafc" or "#e2e8f0" or "#ffffff" or "#475569" or "#64748b" or "#94a3b8"
                or "#0f172a" or "#0a1224" => Neutral,
            _ => ClassifyHexFallback(key)
        };
    }

    // Classify any ad-hoc hex colour that is not in the known palette
    private static string ClassifyHexFallback(string value)
    {
        // Non-hex strings and unparsable colours are neutral, so unknown tone words never raise an
        // error.
        if (!value.StartsWith('#') || !Color.TryParse(value, out Color c))
        {
            return Neutral;
        }

        byte max = Math.Max(c.R, Math.Max(c.G, c.B));
        int min = Math.Min(c.R, Math.Min(c.G, c.B));
        // A channel spread under 18 counts as grey; for example #808890 has chroma 16 and is
        // neutral.
        int chroma = max - min;
        if (chroma < 18)
        {
            return Neutral;
        }

        // The order of these checks matters: green-dominant colours win first, then orange (red
        // above green and green clearly above blue), then red, purple, teal and blue.
        if (c.G >= c.R && c.G > c.B) return Success;
        if (c.R > c.G && c.G > c.B + 25) return Warning;
        if (c.R > c.G && c.R > c.B) return Danger;
        if (c.B > c.G && c.R > c.G) return Purple;
        if (c.B >= c.G && c.G > c.R + 15) return Info;
        if (c.B > c.R) return Accent;
        return Neutral;
    }

    private static void OnBadgeChanged(StyledElement element, AvaloniaPropertyChangedEventArgs e)
    {
        // Removes every tone class before adding one, so an element carries at most one tone
        // class.
        foreach (var cssClass in AllClasses)
        {
            element.Classes.Remove(cssClass);
        }

        // A null or blank badge leaves the element with no tone class rather than the neutral one.
        if (e.NewValue is not string raw || string.IsNullOrWhiteSpace(raw))
        {
            return;
        }

        string tone = NormalizeTone(raw) switch
        {
            Success => "tone-success",
            Warning => "tone-warning",
            Danger => "tone-danger",
            Info => "tone-info",
            Accent => "tone-accent",
            Purple => "tone-purple",
            _ => "tone-neutral"
        };
        element.Classes.Add(tone);
    }
}
