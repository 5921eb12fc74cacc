/*
 * Builds the ComputerSetupView user control by loading its markup layout in the constructor; this
 * part adds no other behavior.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Mon_Gestionnaire_Pro.Helpers;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.Views;

public partial class ComputerSetupView : UserControl
{
    public ComputerSetupView()
    {
        // Loads the control's markup-defined content into this instance.
        InitializeComponent();
    }
}
