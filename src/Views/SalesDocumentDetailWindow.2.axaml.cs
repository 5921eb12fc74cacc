/*
 * Supplies the window's parameterless constructor, which builds the sales document detail window
 * by loading the controls declared in its markup.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Projection.Services;
using Mon_Gestionnaire_Pro.Services.Accounting;
using Mon_Gestionnaire_Pro.Services.SalesDocuments;
using Mon_Gestionnaire_Pro.Services.Sync.Projections;
using Mon_Gestionnaire_Pro.Services.Sync.Projections.SalesDocuments;
using Mon_Gestionnaire_Pro.ViewModels;
using Mon_Gestionnaire_Pro.Services.Provider;
using Avalonia.Media.Imaging;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Views;

public partial class SalesDocumentDetailWindow : Window
{
    public SalesDocumentDetailWindow()
    {
        // This call must come before any code that touches the window's named controls, since they
        // are created only when the markup is loaded here.
        InitializeComponent();
    }
}
