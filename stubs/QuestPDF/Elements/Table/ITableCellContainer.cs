// Stand-in for QuestPDF (not served by any registry here): a table cell slot (position and span set by TableExtensions).
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements.Table;

public interface ITableCellContainer : IContainer
{
}
