// Stand-in for QuestPDF (not served by any registry here): core interfaces, units and the licence setting.
namespace QuestPDF.Infrastructure;

/// <summary>A slot in the layout tree that receives exactly one child through the fluent extensions.</summary>
public interface IContainer
{
}

/// <summary>What a document composition callback receives: a place to add pages.</summary>
public interface IDocumentContainer
{
}

/// <summary>A document that can be generated (see <c>GenerateExtensions</c>).</summary>
public interface IDocument
{
    void Compose(IDocumentContainer container);
}

public enum LicenseType
{
    Community,
    Professional,
    Enterprise
}

public enum Unit
{
    Point,
    Meter,
    Centimetre,
    Millimetre,
    Feet,
    Inch,
    Mil
}

internal static class UnitExtensions
{
    public static float ToPoints(this float value, Unit unit) => value * unit switch
    {
        Unit.Point => 1f,
        Unit.Meter => 72f / 0.0254f,
        Unit.Centimetre => 72f / 2.54f,
        Unit.Millimetre => 72f / 25.4f,
        Unit.Feet => 72f * 12f,
        Unit.Inch => 72f,
        Unit.Mil => 72f / 1000f,
        _ => 1f
    };
}
