/*
 * Builds in code a fixed-width dialog, sized to its content's height, that asks for a reason. The
 * text typed, trimmed, becomes the dialog's result. Cancel closes it with null. The confirm button
 * goes through Confirm, which either shows the error line and keeps the window open, or closes it
 * with the reason.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace Mon_Gestionnaire_Pro.Views;

/// <summary>
/// Demande un motif obligatoire : la fenêtre rend le texte saisi, ou null si l'utilisateur renonce.
/// </summary>
public class ReasonPromptWindow : Window
{
    private readonly TextBox _reasonBox;
    private readonly TextBlock _errorText;

    public ReasonPromptWindow(string title, string hint, string confirmLabel)
    {
        Title = title;
        Width = 480;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Binding to the resource, instead of reading it once, lets the background follow a later
        // change of that resource, such as a theme switch.
        this.Bind(BackgroundProperty, this.GetResourceObservable("SurfaceBackground"));

        _reasonBox = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 90, Watermark = "Motif" };
        // Hidden until a confirm with an empty reason; once shown, nothing here hides it again,
        // even while the user types.
        _errorText = new TextBlock { Text = "Le motif est obligatoire.", Foreground = Brushes.IndianRed, IsVisible = false };

        var confirm = new Button { Content = confirmLabel, IsDefault = true };
        confirm.Click += (_, _) => Confirm();
        var cancel = new Button { Content = "Annuler", IsCancel = true };
        cancel.Click += (_, _) => Close(null);

        Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 12,
            Children =
            {
                new TextBlock { Text = hint, TextWrapping = TextWrapping.Wrap },
                _reasonBox,
                _errorText,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 10,
                    Children = { cancel, confirm }
                }
            }
        };
        // Focus goes to the box when the window opens, so the user can type at once.
        Opened += (_, _) => _reasonBox.Focus();
    }

    private void Confirm()
    {
        // Text made only of spaces counts as empty: "   " trims to "" and shows the error.
        // Surrounding spaces of an accepted reason are dropped from the result.
        var reason = _reasonBox.Text?.Trim();
        if (string.IsNullOrEmpty(reason))
        {
            _errorText.IsVisible = true;
            return;
        }
        Close(reason);
    }
}
