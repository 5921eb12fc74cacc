/*
 * Builds the cell controls for the suppliers table in code rather than in XAML. Each static
 * builder creates a new control tree every time it is called, with bindings that resolve against
 * whatever DataContext the cell inherits. Paths starting with "Supplier." read from a nested
 * supplier object, while the other paths read from the row item itself.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class SuppliersView : UserControl
    {
        /// <summary>
        /// The two-way binding writes the user's click back to IsSelected on the row item, so
        /// selection state lives in the data rather than in the control.
        /// </summary>
        private static Control BuildSelectionCell()
        {
            var checkBox = new CheckBox
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected") { Mode = BindingMode.TwoWay });
            return checkBox;
        }

        /// <summary>
        /// The corner radius is half of the 30-pixel size, which turns the border into a circle,
        /// and ClipToBounds trims the logo to that circle.
        /// </summary>
        private static Control BuildAvatarCell()
        {
            var border = new Border
            {
                Width = 30,
                Height = 30,
                CornerRadius = new CornerRadius(15),
                ClipToBounds = true
            };
            border.Bind(Border.BackgroundProperty, new Binding("Supplier.AvatarColor"));

            // A Panel overlaps its children, so the logo and the initials share the same spot and
            // HasLogo and ShowInitials decide which one shows.
            var panel = new Panel();
            border.Child = panel;

            var logo = new Image { Stretch = Stretch.UniformToFill };
            // LogoData goes through BitmapValueConverter before it is used as the image source.
            logo.Bind(Image.SourceProperty, new Binding("Supplier.LogoData") { Converter = BitmapValueConverter.Instance });
            logo.Bind(Visual.IsVisibleProperty, new Binding("Supplier.HasLogo"));
            panel.Children.Add(logo);

            var initials = new TextBlock
            {
                Foreground = Brushes.White,
                FontSize = 10,
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            initials.Bind(TextBlock.TextProperty, new Binding("Supplier.Initials"));
            initials.Bind(Visual.IsVisibleProperty, new Binding("Supplier.ShowInitials"));
            panel.Children.Add(initials);

            return border;
        }

        private static Control BuildNameCell()
        {
            var stack = new StackPanel
            {
                Spacing = 2,
                VerticalAlignment = VerticalAlignment.Center
            };

            var name = new TextBlock { FontWeight = FontWeight.SemiBold };
            name.Bind(TextBlock.TextProperty, new Binding("Supplier.Name"));
            // GetResourceObservable looks up the brush by key from this element's place in the
            // tree and re-applies it when the resource changes.
            name.Bind(TextBlock.ForegroundProperty, name.GetResourceObservable("TextPrimary"));
            stack.Children.Add(name);

            var contact = new TextBlock { FontSize = 10 };
            // ContactDisplay comes from the row item, not from Supplier.
            contact.Bind(TextBlock.TextProperty, new Binding("ContactDisplay"));
            contact.Bind(TextBlock.ForegroundProperty, contact.GetResourceObservable("TextSecondary"));
            stack.Children.Add(contact);

            return stack;
        }

        private static Control BuildContactCell()
        {
            var stack = new StackPanel { Spacing = 2 };

            var phone = new TextBlock();
            phone.Bind(TextBlock.TextProperty, new Binding("Phone"));
            stack.Children.Add(phone);

            var email = new TextBlock { FontSize = 10 };
            email.Bind(TextBlock.TextProperty, new Binding("Email"));
            email.Bind(TextBlock.ForegroundProperty, email.GetResourceObservable("TextSecondary"));
            stack.Children.Add(email);

            return stack;
        }

        private static Control BuildBalanceCell()
        {
            var text = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 8, 0)
            };
            // The balance text and its colour are both read from the row item, so the colour is
            // chosen there rather than in this view.
            text.Bind(TextBlock.TextProperty, new Binding("BalanceText"));
            text.Bind(TextBlock.ForegroundProperty, new Binding("BalanceBrush"));
            return text;
        }
    }
}
