/*
 * A small modal prompt for one line of text. Validated becomes true only through the Valider
 * button; closing through Annuler or the window frame leaves it false. Value reads the text box
 * directly.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Mon_Gestionnaire_Pro.Views;

/// <summary>
/// Saisie d'un texte court (numéro, téléphone) : Validated indique si l'utilisateur a confirmé.
/// </summary>
public class InputStringWindow : Window
{
    /// <summary>
    /// The same instance is placed in the layout and read back by Value, so what the caller reads
    /// is exactly what was typed.
    /// </summary>
    private readonly TextBox _input;

    public bool Validated { get; private set; }
    public string? Value => _input.Text;

    public InputStringWindow(string prompt)
    {
        Title = "Mon Gestionnaire Pro";
        Width = 420;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        this.Bind(BackgroundProperty, this.GetResourceObservable("SurfaceBackground"));

        _input = new TextBox();
        var ok = new Button { Content = "Valider", IsDefault = true };
        // The flag is set before Close, so a caller waiting on the dialog sees true as soon as the
        // window closes.
        ok.Click += (_, _) => { Validated = true; Close(); };
        var cancel = new Button { Content = "Annuler", IsCancel = true };
        cancel.Click += (_, _) => Close();

        Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 12,
            Children =
            {
                new TextBlock { Text = prompt, TextWrapping = TextWrapping.Wrap },
                _input,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 10,
                    Children = { cancel, ok }
                }
            }
        };
        // Focus is moved when the window opens, after it is shown, so typing can start without a
        // click.
        Opened += (_, _) => _input.Focus();
    }
}
