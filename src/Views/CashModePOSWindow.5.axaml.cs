/*
 * Builds the cash-mode point-of-sale window and, in code rather than markup, the row template for
 * each cart line. The constructor sets the view model as DataContext and subscribes to every
 * ordered line's property changes. When a line's IdFacture changes, the window asks that line to
 * refresh its converted invoice value against the view model's Tickets. Re-subscription runs on
 * every collection change, so lines added later are covered too. When the window opens, it posts a
 * full property refresh at background priority. BuildLignePanier returns a bordered six-column
 * grid whose bindings resolve against the line item it is displayed for, and whose brushes come
 * from theme resource keys.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.ViewModels;

namespace Mon_Gestionnaire_Pro.Views
{
    public partial class CashModePOSWindow : Window
    {
        public CashModePOSWindow(CashModePOSViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;

            // If the view model is null, the pattern check fails and no subscriptions are made.
            if (DataContext is CashModePOSViewModel cvm)
            {
                // Any add, remove or reset of LignesOrdonnees re-runs the subscription pass over
                // all current lines, so lines added after construction also get the handler.
                cvm.LignesOrdonnees.CollectionChanged += (_, __) => NotifyIdFactureConvertie(cvm);
                // CollectionChanged only reports later changes, so lines already present at
                // construction are subscribed here.
                foreach (var l in cvm.LignesOrdonnees)
                    l.PropertyChanged += OnLignePropertyChanged;
                // Runs once, after every initial line is wired.
                cvm.ForceNotifyComptDacs();
            }
        }

        protected override void OnOpened(System.EventArgs e)
        {
            base.OnOpened(e);
            // Background priority queues the refresh behind higher-priority dispatcher work, such
            // as the opening window's layout. Any exception from ForceNotifyAll is swallowed, so
            // the window still opens.
            if (DataContext is CashModePOSViewModel cvm)
                Dispatcher.UIThread.Post(
                    () => { try { cvm.ForceNotifyAll(); } catch { } },
                    DispatcherPriority.Background);
        }
        /// <summary>
        /// Removing a handler that is not attached does nothing, so unsubscribe-then-subscribe
        /// leaves each line with exactly one handler. For example, a line present through three
        /// collection changes still fires OnLignePropertyChanged once per change, not three times.
        /// </summary>
        private void NotifyIdFactureConvertie(CashModePOSViewModel cvm)
        {
            foreach (var l in cvm.LignesOrdonnees)
            {
                l.PropertyChanged -= OnLignePropertyChanged;
                l.PropertyChanged += OnLignePropertyChanged;
            }
        }

        private void OnLignePropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only IdFacture changes from a CashModePOSLigne sender are handled, and only while
            // the view model is still the DataContext. Every other property change is ignored.
            if (e.PropertyName == nameof(CashModePOSLigne.IdFacture)
             && sender is CashModePOSLigne line
             && DataContext is CashModePOSViewModel cvm)
            {
                line.NotifyIdFactureConvertie(cvm.Tickets);
            }
        }

        // Ligne du panier : numéro, vignette, désignation, prix, quantité, total, suppression.
        private Control BuildLignePanier()
        {
            // A bottom-only border draws a separator line between consecutive cart rows.
            var border = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(4, 6, 4, 6)
            };
            Ressource(border, Border.BorderBrushProperty, "BorderSubtle");

            // Fixed widths in pixels: number 20, unit price 66, quantity 76, total 70, delete 22.
            // The product column takes what remains; for example, a 400-pixel row leaves 146 for
            // it.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("20,*,66,76,70,22"),
                VerticalAlignment = VerticalAlignment.Center
            };
            border.Child = grid;

            var numero = new TextBlock
            {
                FontSize = 11,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(numero, 0);
            // Bindings with no explicit source resolve against the row's DataContext, which is the
            // line item, not the window's view model.
            numero.Bind(TextBlock.TextProperty, new Binding("Numero"));
            Ressource(numero, TextBlock.ForegroundProperty, "TextMuted");
            grid.Children.Add(numero);

            // Nested grid: the thumbnail column sizes to its 30-pixel content, and the details
            // column fills the rest of column 1.
            var produit = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 4, 0)
            };
            Grid.SetColumn(produit, 1);
            grid.Children.Add(produit);

            // ClipToBounds keeps the image inside the rounded 30x30 corners.
            var vignette = new Border
            {
                Width = 30,
                Height = 30,
                CornerRadius = new CornerRadius(6),
                ClipToBounds = true,
                Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(vignette, 0);
            Ressource(vignette, Border.BackgroundProperty, "SurfaceSubtle");
            produit.Children.Add(vignette);

            var vignettePanel = new Panel();
            vignette.Child = vignettePanel;

            // The image and the initials share one Panel cell. Which one shows is controlled
            // separately by HasImage and SansImage.
            var image = new Image { Stretch = Stretch.Uniform };
            // The bound Image value goes through BitmapValueConverter before it reaches Source.
            image.Bind(Image.SourceProperty, new Binding("Image") { Converter = BitmapValueConverter.Instance });
            image.Bind(Visual.IsVisibleProperty, new Binding("HasImage"));
            vignettePanel.Children.Add(image);

            var initiales = new TextBlock
            {
                FontSize = 10,
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            initiales.Bind(TextBlock.TextProperty, new Binding("Initiales"));
            Ressource(initiales, TextBlock.ForegroundProperty, "TextMuted");
            initiales.Bind(Visual.IsVisibleProperty, new Binding("SansImage"));
            vignettePanel.Children.Add(initiales);

            var details = new StackPanel
            {
                Spacing = 1,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(details, 1);
            produit.Children.Add(details);

            // The designation wraps to at most two lines and then ends with an ellipsis. The
            // tooltip carries the full text.
            var designation = new TextBlock
            {
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                MaxLines = 2,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            designation.Bind(TextBlock.TextProperty, new Binding("Designation"));
            Ressource(designation, TextBlock.ForegroundProperty, "TextPrimary");
            designation.Bind(ToolTip.TipProperty, new Binding("Designation"));
            details.Children.Add(designation);

            var reference = new TextBlock { FontSize = 10 };
            // StringFormat prefixes the reference, so a value of 123 displays as "Réf : 123".
            reference.Bind(TextBlock.TextProperty, new Binding("Reference") { StringFormat = "Réf : {0}" });
            Ressource(reference, TextBlock.ForegroundProperty, "TextSecondary");
            details.Children.Add(reference);

            var options = new TextBlock
            {
                FontSize = 9,
                TextWrapping = TextWrapping.Wrap
            };
            options.Bind(TextBlock.TextProperty, new Binding("OptionsTexte"));
            Ressource(options, TextBlock.ForegroundProperty, "AccentText");
            // The options, comment and discount lines are each hidden by their own Has* flag, so
            // an empty line takes no vertical space in the stack.
            options.Bind(Visual.IsVisibleProperty, new Binding("HasOptions"));
            details.Children.Add(options);

            var commentaire = new TextBlock
            {
                FontSize = 10,
                FontWeight = FontWeight.Medium,
                TextWrapping = TextWrapping.Wrap
            };
            commentaire.Bind(TextBlock.TextProperty, new Binding("Commentaire"));
            Ressource(commentaire, TextBlock.ForegroundProperty, "WarningFg");
            commentaire.Bind(Visual.IsVisibleProperty, new Binding("HasCommentaire"));
            details.Children.Add(commentaire);

            var remise = new TextBlock
            {
                FontSize = 9.5,
                FontWeight = FontWeight.Bold,
                TextWrapping = TextWrapping.Wrap
            };
            remise.Bind(TextBlock.TextProperty, new Binding("RemiseTexte"));
            Ressource(remise, TextBlock.ForegroundProperty, "SuccessFg");
            remise.Bind(Visual.IsVisibleProperty, new Binding("HasRemise"));
            details.Children.Add(remise);

            var dupliquer = new Button
            {
                FontSize = 10,
                Padding = new Thickness(0),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = new Cursor(StandardCursorType.Hand),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            // The translation extension is called with no service provider, and its result is
            // bound to Content.
            dupliquer.Bind(ContentControl.ContentProperty,
                new TrExtension("CashModePOS.Content_Dupliquer_avec_d_autres_options").ProvideValue(null!));
            Ressource(dupliquer, Button.ForegroundProperty, "AccentText");
            dupliquer.Bind(Visual.IsVisibleProperty, new Binding("PeutDupliquer"));
            // The duplicate command lives on the enclosing ItemsControl's DataContext, not on the
            // line. FindAncestor walks up the visual tree to reach it.
            dupliquer.Bind(Button.CommandProperty, new Binding("DataContext.DupliquerAvecOptionsCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
            });
            // An empty Binding passes the row's own DataContext, the line item, as the command
            // parameter.
            dupliquer.Bind(Button.CommandParameterProperty, new Binding());
            details.Children.Add(dupliquer);

            // NoWrap plus ellipsis keeps the price inside its 66-pixel column. The tooltip shows
            // the untruncated text.
            var prixUnitaire = new TextBlock
            {
                FontSize = 11,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(0, 0, 4, 0),
                TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(prixUnitaire, 2);
            prixUnitaire.Bind(TextBlock.TextProperty, new Binding("PrixUnitaireTexte"));
            Ressource(prixUnitaire, TextBlock.ForegroundProperty, "TextSecondary");
            prixUnitaire.Bind(ToolTip.TipProperty, new Binding("PrixUnitaireTexte"));
            grid.Children.Add(prixUnitaire);

            var quantitePanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 2,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(quantitePanel, 3);
            grid.Children.Add(quantitePanel);

            var moins = CreerBoutonQuantite("-");
            // The quantity commands are bound on the line item itself, unlike duplicate and
            // delete, which reach up to an ancestor's DataContext.
            moins.Bind(Button.CommandProperty, new Binding("DiminuerQuantiteCommand"));
            quantitePanel.Children.Add(moins);

            // MinWidth and MaxWidth keep the quantity between 18 and 36 pixels, so the plus and
            // minus buttons stay within the 76-pixel column.
            var quantite = new TextBlock
            {
                FontSize = 11,
                FontWeight = FontWeight.Bold,
                MinWidth = 18,
                MaxWidth = 36,
                TextAlignment = TextAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            quantite.Bind(TextBlock.TextProperty, new Binding("QuantiteTexte"));
            Ressource(quantite, TextBlock.ForegroundProperty, "TextPrimary");
            quantite.Bind(ToolTip.TipProperty, new Binding("QuantiteTexte"));
            quantitePanel.Children.Add(quantite);

            var plus = CreerBoutonQuantite("+");
            plus.Bind(Button.CommandProperty, new Binding("AugmenterQuantiteCommand"));
            quantitePanel.Children.Add(plus);

            var total = new TextBlock
            {
                FontSize = 11,
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(0, 0, 4, 0),
                TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(total, 4);
            total.Bind(TextBlock.TextProperty, new Binding("TotalTexte"));
            Ressource(total, TextBlock.ForegroundProperty, "TextPrimary");
            total.Bind(ToolTip.TipProperty, new Binding("TotalTexte"));
            grid.Children.Add(total);

            var supprimer = new Button
            {
                Background = Brushes.Transparent,
                Padding = new Thickness(4),
                Cursor = new Cursor(StandardCursorType.Hand),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(supprimer, 5);
            // Here the ancestor searched for is the Window, so the command comes from this
            // window's DataContext rather than from an ItemsControl's.
            supprimer.Bind(Button.CommandProperty, new Binding("DataContext.SupprimerLigneCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
            });
            supprimer.Bind(Button.CommandParameterProperty, new Binding());

            var corbeille = new Path
            {
                Data = this.FindResource("IconTrash") as Geometry,
                Width = 11,
                Height = 11,
                Stretch = Stretch.Uniform
            };
            Ressource(corbeille, Shape.FillProperty, "DangerFg");
            supprimer.Content = corbeille;
            grid.Children.Add(supprimer);

            return border;
        }

        /// <summary>
        /// Shared by the plus and minus buttons: fixed 18x22 size with centred content. Each caller
        /// binds its own command.
        /// </summary>
        private static Button CreerBoutonQuantite(string texte)
        {
            var bouton = new Button
            {
                Width = 18,
                Height = 22,
                Padding = new Thickness(0),
                CornerRadius = new CornerRadius(4),
                Content = texte,
                FontSize = 11,
                FontWeight = FontWeight.Bold,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            Ressource(bouton, Button.BackgroundProperty, "SurfaceSubtle");
            Ressource(bouton, Button.ForegroundProperty, "TextPrimary");
            return bouton;
        }

        /// <summary>
        /// Binds the property to an observable of the resource key rather than reading it once. The
        /// value arrives when the control joins a tree that defines the key, and updates whenever
        /// that resource changes.
        /// </summary>
        private static void Ressource(Control control, AvaloniaProperty property, string key)
            => control.Bind(property, control.GetResourceObservable(key));
    }
}
