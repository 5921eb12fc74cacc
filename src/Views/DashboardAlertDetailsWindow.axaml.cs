/*
 * A dialog that shows a title, subtitle, grid of alert detail rows and optional footer, which a
 * caller fills through SetContent after construction; a close button handler dismisses it.
 */
using System.Collections;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Mon_Gestionnaire_Pro.Views;

public partial class DashboardAlertDetailsWindow : Window
{
    public DashboardAlertDetailsWindow()
    {
        InitializeComponent();
    }

    public void SetContent(string title, string subtitle, IEnumerable items, string footer = "")
    {
        DialogTitleText.Text    = title;
        DialogSubtitleText.Text = subtitle;
        DetailsDataGrid.ItemsSource = items;
        // An empty or null footer leaves the footer text as it already was rather than clearing
        // it.
        if (!string.IsNullOrEmpty(footer)) FooterInfoText.Text = footer;
    }

    private void OnCloseClicked(object? sender, RoutedEventArgs e) => Close();
}
