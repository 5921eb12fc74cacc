/*
 * Reports whether a return serial option's Id appears in _initialSerialIds, matching on Id alone.
 */
using System.Linq;
using Avalonia.Controls;

namespace Mon_Gestionnaire_Pro.Views;

public partial class SupplierReturnWindow : Window
{
    private bool IsInitiallySelected(ReturnSerialOption o) => _initialSerialIds.Contains(o.Id);
}
