/*
 * Builds the card for one product in the touch-mode till grid entirely in code. The card is a
 * bordered vertical stack holding a thumbnail, the name, the category, the price, a stock badge
 * and an add-to-cart button. Almost every value is bound to the card's data context, which is the
 * product item. The add command is the exception: it is read from the enclosing Window's data
 * context. Colours come from theme resources through BindResource, and the button label is
 * translated through TrExtension with the supplied service provider.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views;

/// <summary>
/// Fenêtre dédiée au mode tactile (caisse rapide).
/// </summary>
public partial class CashModePOSWindow : Window
{
    /// <summary>
    /// Construit la carte d'un produit affichée dans la grille de la caisse.
    /// </summary>
    private static Control BuildProductCard(IServiceProvider serviceProvider)
    {
        // The fixed width of 176 plus the right margin of 10 means each column takes 186 pixels.
        // The margin sits only on the right and bottom, so cards are spaced from their neighbours
        // without an outer inset.
        var card = new Border
        {
            Width = 176,
            Margin = new Thickness(0, 0, 10, 12),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(12)
        };
        // Brushes are bound to resource keys rather than assigned, so the card picks up a new
        // value whenever the resource changes.
        BindResource(card, Border.BackgroundProperty, "SurfaceCard");
        BindResource(card, Border.BorderBrushProperty, "BorderSubtle");

        var stack = new StackPanel { Spacing = 8 };
        card.Child = stack;

        // Vignette : image du produit ou initiales à défaut
        var imageFrame = new Border
        {
            Height = 82,
            CornerRadius = new CornerRadius(8),
            ClipToBounds = true
        };
        BindResource(imageFrame, Border.BackgroundProperty, "SurfaceSubtle");
        stack.Children.Add(imageFrame);

        // A Panel stacks its children in the same area, so the image and the initials overlap.
        // Their visibility comes from HasImage and HasNoImage respectively.
        var imagePanel = new Panel();
        imageFrame.Child = imagePanel;

        var image = new Image { Stretch = Stretch.Uniform };
        // ImageData is passed through BitmapValueConverter.Instance before it reaches Source.
        image.Bind(Image.SourceProperty, new Binding("ImageData") { Converter = BitmapValueConverter.Instance });
        image.Bind(Visual.IsVisibleProperty, new Binding("HasImage"));
        imagePanel.Children.Add(image);

        var initials = new TextBlock
        {
            FontSize = 22,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        initials.Bind(TextBlock.TextProperty, new Binding("Initials"));
        BindResource(initials, TextBlock.ForegroundProperty, "AccentText");
        initials.Bind(Visual.IsVisibleProperty, new Binding("HasNoImage"));
        imagePanel.Children.Add(initials);

        // Nom du produit (deux lignes max, texte complet en info-bulle)
        var nameText = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.Bold,
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 2,
            Height = 36
        };
        // The fixed Height of 36 at font size 13 reserves room for two lines. This keeps names of
        // one or two lines at the same card height, and longer names are cut with an ellipsis.
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        BindResource(nameText, TextBlock.ForegroundProperty, "TextPrimary");
        // The tooltip shows the full name, which the trimming above may hide.
        nameText.Bind(ToolTip.TipProperty, new Binding("Name"));
        stack.Children.Add(nameText);

        var categoryText = new TextBlock
        {
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        categoryText.Bind(TextBlock.TextProperty, new Binding("Category"));
        BindResource(categoryText, TextBlock.ForegroundProperty, "TextSecondary");
        stack.Children.Add(categoryText);

        var priceText = new TextBlock
        {
            FontSize = 15,
            FontWeight = FontWeight.Bold
        };
        priceText.Bind(TextBlock.TextProperty, new Binding("PriceText"));
        BindResource(priceText, TextBlock.ForegroundProperty, "AccentText");
        stack.Children.Add(priceText);

        // Badge de stock
        var stockBadge = new Border
        {
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(8, 2, 8, 2),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // The badge's appearance is set through the ThemeTone attached property from the item's
        // StockTone.
        stockBadge.Bind(ThemeTone.BadgeProperty, new Binding("StockTone"));
        stack.Children.Add(stockBadge);

        var stockText = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold
        };
        stockText.Bind(TextBlock.TextProperty, new Binding("StockLabel"));
        stockBadge.Child = stockText;

        // Bouton d'ajout au panier
        var addButton = new Button
        {
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            MinHeight = 36,
            CornerRadius = new CornerRadius(6),
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        // The card's data context is the product, so the command is found by walking up to the
        // Window and reading AddToCartCommand from its data context.
        addButton.Bind(Button.CommandProperty, new Binding("DataContext.AddToCartCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
        });
        // A path-less Binding passes the card's own data context, the product, as the command
        // parameter.
        addButton.Bind(Button.CommandParameterProperty, new Binding());
        // The leading "!" negates the value, so the button is disabled while IsOutOfStock is true.
        addButton.Bind(InputElement.IsEnabledProperty, new Binding("!IsOutOfStock"));
        addButton.Bind(ContentControl.ContentProperty, new TrExtension("Common.Add").ProvideValue(serviceProvider));
        BindResource(addButton, Button.BackgroundProperty, "AccentPrimary");
        BindResource(addButton, Button.ForegroundProperty, "TextOnAccent");
        stack.Children.Add(addButton);

        return card;
    }

    /// <summary>
    /// Binds the property to the observable for the resource key, so the value follows the resource
    /// as it is resolved or replaced.
    /// </summary>
    private static void BindResource(Control control, AvaloniaProperty property, string key)
    {
        control.Bind(property, control.GetResourceObservable(key));
    }
}
