// Stand-in for QuestPDF (not served by any registry here): the program imports this namespace; it uses nothing from it.
namespace QuestPDF.Enumerations;

internal static class NamespaceMarker
{
}
