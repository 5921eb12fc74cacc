using Avalonia.Controls;

namespace Mon_Gestionnaire_Pro.Views;

/// <summary>Fenêtre de progression d'un traitement long (message et avancement de 0 à 1).</summary>
public partial class ImportProgressWindow : Window
{
    public ImportProgressWindow()
    {
        InitializeComponent();
    }

    public void UpdateProgress(string message, double progress)
    {
        TxtMessage.Text = message;
        ProgressBarMain.Value = progress;
    }
}
