/*
 * Loads the point-of-sale view from its markup and supplies two factories that build controls in
 * code: a text block showing the data context's Title, and a horizontal wrap panel.
 */
using System;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
namespace Mon_Gestionnaire_Pro.Views
{
    public partial class SalesPOSView : UserControl
    {
        public SalesPOSView()
        {
#pragma warning disable 0618
            this.InitializeComponent();
#pragma warning restore 0618
        }
        
        private void InitializeComponent() => AvaloniaXamlLoader.Load(this);

        private static class Templates
        {
            public static object BuildTitleText(IServiceProvider serviceProvider)
            {
                var textBlock = new TextBlock();
                // The path resolves against the data context the text block inherits.
                textBlock.Bind(TextBlock.TextProperty, new Binding("Title"));
                return textBlock;
            }

            public static object BuildItemsPanel(IServiceProvider serviceProvider)
            {
                var panel = new WrapPanel();
                // Template priority lets a local value set later override this orientation.
                panel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
                return panel;
            }
        }
    }
}
