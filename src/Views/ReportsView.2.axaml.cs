/*
 * Builds in code an Avalonia DataTemplate for ReportCatalogItem entries, with
 * BuildReportCatalogItemContent as its content factory.
 */
using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml.Templates;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;

public partial class ReportsView : UserControl
{
    private static DataTemplate CreateReportCatalogItemTemplate()
    {
        var template = new DataTemplate();
        // Setting DataType makes the template match only ReportCatalogItem data items.
        template.DataType = typeof(ReportCatalogItem);
        template.Content = (Func<IServiceProvider, object>)BuildReportCatalogItemContent;
        return template;
    }
}
