/*
 * Partial Avalonia window class whose only shown member is a constructor that loads the window's
 * layout from its markup.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Views;
using Microsoft.EntityFrameworkCore;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class NewPurchaseOrderWindow : Window
    {
        public NewPurchaseOrderWindow()
        {
            // Named controls from the markup exist only after this call, so any code that uses
            // them must come after it.
            InitializeComponent();
        }
    }
}
