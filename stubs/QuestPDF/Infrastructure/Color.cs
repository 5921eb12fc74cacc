// Stand-in for QuestPDF (not served by any registry here): colour value used by the fluent API.
using System.Globalization;

namespace QuestPDF.Infrastructure;

/// <summary>An ARGB colour; converts from "#RRGGBB", "#AARRGGBB", "#RGB" strings.</summary>
public readonly struct Color : IEquatable<Color>
{
    public uint Hex { get; }

    public Color(uint argb) => Hex = argb;

    public byte Alpha => (byte)(Hex >> 24);
    public byte Red => (byte)(Hex >> 16);
    public byte Green => (byte)(Hex >> 8);
    public byte Blue => (byte)Hex;

    public static Color FromHex(string hex)
    {
        if (hex is null) throw new ArgumentNullException(nameof(hex));
        var s = hex.Trim();
        if (s.StartsWith('#')) s = s[1..];
        if (s.Length == 3 || s.Length == 4)
            s = string.Concat(s.Select(c => new string(c, 2)));
        if (s.Length == 6) s = "FF" + s;
        if (s.Length != 8 || !uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value))
            throw new ArgumentException($"The colour '{hex}' is not a valid hex colour.", nameof(hex));
        return new Color(value);
    }

    public static Color FromARGB(byte alpha, byte red, byte green, byte blue)
        => new((uint)(alpha << 24 | red << 16 | green << 8 | blue));

    public static Color FromRGB(byte red, byte green, byte blue) => FromARGB(255, red, green, blue);

    public Color WithAlpha(byte alpha) => FromARGB(alpha, Red, Green, Blue);

    public static implicit operator Color(string hex) => FromHex(hex);
    public static implicit operator string(Color color) => color.ToString();

    public override string ToString() => $"#{Hex:X8}";
    public bool Equals(Color other) => Hex == other.Hex;
    public override bool Equals(object? obj) => obj is Color c && Equals(c);
    public override int GetHashCode() => (int)Hex;
    public static bool operator ==(Color a, Color b) => a.Hex == b.Hex;
    public static bool operator !=(Color a, Color b) => a.Hex != b.Hex;
}
