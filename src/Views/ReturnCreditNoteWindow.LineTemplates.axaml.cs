/*
 * Builds Avalonia data templates in code for the window's line lists. One shows each item as a
 * checkbox with a text label, and the other shows the item's Name as plain text. Bindings resolve
 * by property name against each item's data context, so any item type that exposes those
 * properties can be used.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Threading;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.ViewModels;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class ReturnCreditNoteWindow : Window
    {
        public bool WasSaleInProgressActive { get; set; } = false;

        private static IDataTemplate CreateSelectableLineTemplate() =>
            new FuncDataTemplate<object>((_, _) =>
            {
                var checkBox = new CheckBox { Margin = new Thickness(0, 1, 0, 1) };
                // TwoWay mode makes ticking the box write back to the item's IsSelected, not only
                // display it.
                checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected") { Mode = BindingMode.TwoWay });

                var label = new TextBlock { FontSize = 11.5, FontWeight = FontWeight.Medium };
                label.Bind(TextBlock.TextProperty, new Binding("DisplayText"));

                // Putting the label inside the checkbox makes a click on the text toggle the
                // selection too.
                checkBox.Content = label;
                return checkBox;
            });

        private static IDataTemplate CreateTextLineTemplate() =>
            new FuncDataTemplate<object>((_, _) =>
            {
                var text = new TextBlock();
                text.Bind(TextBlock.TextProperty, new Binding("Name"));
                return text;
            });
    }
}
