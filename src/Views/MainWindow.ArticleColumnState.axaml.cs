/*
 * Declares a private record nested in MainWindow that holds one data grid column's index,
 * visibility, width with its unit type, and display position as one immutable value.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;
using Mon_Gestionnaire_Pro.Services.Distribution;
using System;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Width means something only with Unit, and Index is stored apart from DisplayIndex, the
        /// column's on-screen position.
        /// </summary>
        private sealed record ArticleColumnState(
            int Index, bool Visible, double Width,
            Avalonia.Controls.DataGridLengthUnitType Unit, int DisplayIndex);
    }
}
