/*
 * Avalonia style set whose entries come from its matching XAML markup.
 */
using Avalonia.Styling;
using Avalonia.Markup.Xaml;

namespace Mon_Gestionnaire_Pro.Views;

public class CloudFormStyles : Styles
{
    /// <summary>
    /// Without this load, the style set stays empty.
    /// </summary>
    public CloudFormStyles() => AvaloniaXamlLoader.Load(this);
}
