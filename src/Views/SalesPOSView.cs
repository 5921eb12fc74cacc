/*
 * Builds in code one product card for a sales point-of-sale view, for a product item that is the
 * card's data context. Build_3 creates a Border whose StackPanel stacks, in order, a picture
 * frame, the product name, category, price, a stock badge and an add button, each bound by name to
 * the item's properties. Colours come from resource observables, so they follow resource changes
 * once the card can resolve them. The add button reaches up to the enclosing ItemsControl to run
 * its AddToCartCommand with the item as parameter. The service provider serves only the translated
 * button label.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class SalesPOSView : UserControl
    {
        private partial class XamlClosure_56
        {
            /// <summary>
            /// Returns the root Border; the caller places it and supplies the product item as
            /// DataContext, so none of the relative bindings below resolve until then.
            /// </summary>
            public static object Build_3(IServiceProvider serviceProvider)
            {
                // Product card
                var card = new Border
                {
                    Width = 176d,
                    Margin = new Thickness(0d, 0d, 10d, 12d),
                    BorderThickness = new Thickness(1d),
                    CornerRadius = new CornerRadius(12d),
                    Padding = new Thickness(12d)
                };
                card.Bind(Border.BackgroundProperty, card.GetResourceObservable("SurfaceCard"));
                card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("BorderSubtle"));
                // Opacity depends on IsOutOfStock through BoolToStringConverter with the pair
                // "0.55:1.0", so the card's dimming follows the stock flag; the add button below
                // is disabled by the same flag.
                card.Bind(Visual.OpacityProperty, new Binding("IsOutOfStock")
                {
                    Converter = BoolToStringConverter.Instance,
                    ConverterParameter = "0.55:1.0"
                });

                var content = new StackPanel { Spacing = 8d };
                card.Child = content;

                // Picture area
                var pictureFrame = new Border
                {
                    Height = 82d,
                    CornerRadius = new CornerRadius(8d),
                    ClipToBounds = true
                };
                pictureFrame.Bind(Border.BackgroundProperty, pictureFrame.GetResourceObservable("SurfaceSubtle"));
                content.Children.Add(pictureFrame);

                // A Panel stacks its children in one cell, so the image and the placeholder occupy
                // the same area and their visibility bindings decide which one shows.
                var pictureHost = new Panel();
                pictureFrame.Child = pictureHost;

                var picture = new Image { Stretch = Stretch.UniformToFill };
                // The ImagePath string goes through BitmapValueConverter to become the Image
                // source; HasImage alone decides whether the image is drawn.
                picture.Bind(Image.SourceProperty, new Binding("ImagePath")
                {
                    Converter = BitmapValueConverter.Instance
                });
                picture.Bind(Visual.IsVisibleProperty, new Binding("HasImage"));
                pictureHost.Children.Add(picture);

                var placeholder = new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Spacing = 4d
                };
                placeholder.Bind(Visual.IsVisibleProperty, new Binding("HasNoImage"));
                pictureHost.Children.Add(placeholder);

                // A 34 by 34 box with corner radius 17, half its side, renders as a circle for the
                // initials.
                var initialsCircle = new Border
                {
                    Width = 34d,
                    Height = 34d,
                    CornerRadius = new CornerRadius(17d),
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                initialsCircle.Bind(Border.BackgroundProperty, initialsCircle.GetResourceObservable("AccentSoftBg"));
                placeholder.Children.Add(initialsCircle);

                var initialsText = new TextBlock
                {
                    FontWeight = FontWeight.Bold,
                    FontSize = 12d,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                initialsText.Bind(TextBlock.TextProperty, new Binding("Initials"));
                initialsText.Bind(TextBlock.ForegroundProperty, initialsText.GetResourceObservable("AccentText"));
                initialsCircle.Child = initialsText;

                // Name
                var nameText = new TextBlock
                {
                    FontSize = 12.5d,
                    FontWeight = FontWeight.Bold,
                    TextWrapping = TextWrapping.Wrap,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    MaxLines = 2,
                    Height = 34d
                };
                nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
                nameText.Bind(TextBlock.ForegroundProperty, nameText.GetResourceObservable("TextPrimary"));
                nameText.Bind(ToolTip.TipProperty, new Binding("Name"));
                content.Children.Add(nameText);

                // Secondary line
                var secondaryText = new TextBlock
                {
                    FontSize = 11d,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                secondaryText.Bind(TextBlock.TextProperty, new Binding("Category"));
                secondaryText.Bind(TextBlock.ForegroundProperty, secondaryText.GetResourceObservable("TextSecondary"));
                content.Children.Add(secondaryText);

                // Price
                var priceText = new TextBlock
                {
                    FontSize = 14d,
                    FontWeight = FontWeight.Bold
                };
                // N0 formats with group separators and no decimals using the current culture, for
                // example 12500 shows as "12,500 FCFA" under an English culture.
                priceText.Bind(TextBlock.TextProperty, new Binding("SalePrice")
                {
                    StringFormat = "{0:N0} FCFA"
                });
                priceText.Bind(TextBlock.ForegroundProperty, priceText.GetResourceObservable("TextPrimary"));
                content.Children.Add(priceText);

                // Stock badge
                var badge = new Border
                {
                    CornerRadius = new CornerRadius(12d),
                    Padding = new Thickness(8d, 3d, 8d, 3d),
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                // The badge's look comes from the attached ThemeTone.BadgeProperty bound to
                // StockTone, while StockLabel supplies its text.
                badge.Bind(ThemeTone.BadgeProperty, new Binding("StockTone"));
                content.Children.Add(badge);

                var badgeText = new TextBlock
                {
                    FontSize = 10.5d,
                    FontWeight = FontWeight.SemiBold
                };
                badgeText.Bind(TextBlock.TextProperty, new Binding("StockLabel"));
                badge.Child = badgeText;

                // Add button
                var addButton = new Button
                {
                    FontWeight = FontWeight.SemiBold,
                    FontSize = 12d,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    Padding = new Thickness(0d, 8d, 0d, 8d),
                    CornerRadius = new CornerRadius(6d),
                    Cursor = new Cursor(StandardCursorType.Hand)
                };
                // FindAncestor walks up from the button to the nearest ItemsControl and reads
                // AddToCartCommand from that control's DataContext, because the card's own
                // DataContext is the product item.
                addButton.Bind(Button.CommandProperty, new Binding("DataContext.AddToCartCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(ItemsControl)
                    }
                });
                // An empty Binding targets the DataContext itself, so the command receives the
                // whole product item.
                addButton.Bind(Button.CommandParameterProperty, new Binding());
                // The leading "!" negates the bound value, so the button is enabled only while
                // IsOutOfStock is false.
                addButton.Bind(InputElement.IsEnabledProperty, new Binding("!IsOutOfStock"));
                addButton.Bind(Button.BackgroundProperty, addButton.GetResourceObservable("AccentPrimary"));
                addButton.Bind(Button.ForegroundProperty, addButton.GetResourceObservable("TextOnAccent"));
                content.Children.Add(addButton);

                var addContent = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6d,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                addButton.Content = addContent;

                // If there is no current application, or IconPlus is missing or not a Geometry,
                // Data is null and the icon draws nothing. Its fill is a fixed white brush rather
                // than the TextOnAccent resource used for the button text.
                var plusIcon = new Path
                {
                    Data = Application.Current?.FindResource("IconPlus") as Geometry,
                    Fill = new ImmutableSolidColorBrush(Colors.White),
                    Width = 10d,
                    Height = 10d,
                    Stretch = Stretch.Uniform,
                    VerticalAlignment = VerticalAlignment.Center
                };
                addContent.Children.Add(plusIcon);

                var addText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
                // The label comes from TrExtension for the key "Common.Add", resolved with the
                // service provider passed to Build_3.
                addText.Bind(TextBlock.TextProperty, new TrExtension("Common.Add").ProvideValue(serviceProvider));
                addContent.Children.Add(addText);

                return card;
            }
        }
    }
}
