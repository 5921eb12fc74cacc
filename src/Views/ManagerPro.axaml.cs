/*
 * Builds the whole visual tree of PosLockSwitchWindow in code. It sets up the window, four button
 * styles, a header, four tab buttons over four input panels (badge scan, pattern, PIN keypad,
 * email and password), an error box and a footer. PopulateLayout is static and receives the window
 * and an IServiceProvider, and every event it wires goes to an instance handler on that window.
 * Brushes are bound to resource keys so they follow resource changes, and texts are bound to
 * values supplied by TrExtension keys. Named elements go into one NameScope, which is attached to
 * the window and completed at the very end. Only the badge panel starts visible; the prompt, the
 * error box and the other three panels start hidden.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;
using Mon_Gestionnaire_Pro.Common;

namespace Mon_Gestionnaire_Pro.Views;

public partial class PosLockSwitchWindow : Avalonia.Controls.Window
{
    /// <summary>
    /// The whole tree is built between BeginInit and EndInit, and the name scope is attached only
    /// after that. Names therefore can't be resolved on the window until this method has finished.
    /// A second call on the same window would append the four styles again and replace the content
    /// with a fresh tree.
    /// </summary>
    private static void PopulateLayout(IServiceProvider serviceProvider, PosLockSwitchWindow window)
    {
        // Holds every element passed through Named. It stays detached from the window until the
        // tree is complete, and is then attached and completed at the end.
        var nameScope = new NameScope();

        // Sets Name and registers the element under the same string, then returns it so
        // construction can stay inline. NameScope.Register throws when a name is already taken by
        // a different element, so every name string used here must be unique within the window.
        T Named<T>(T element, string name) where T : StyledElement
        {
            element.Name = name;
            nameScope.Register(name, element);
            return element;
        }

        // Not static because it captures serviceProvider. The property is bound to whatever
        // TrExtension.ProvideValue returns for the key, so the text follows that source instead of
        // being fixed at build time.
        void Translate(AvaloniaObject target, AvaloniaProperty property, string key)
            => target.Bind(property, new TrExtension(key).ProvideValue(serviceProvider));

        // Binds to the resource observable instead of reading the value once. The property
        // therefore updates when the resource changes, or when the element moves into a tree where
        // the key resolves differently, as the card does when it becomes the window's content.
        static void Resource(StyledElement target, AvaloniaProperty property, string key)
            => target.Bind(property, target.GetResourceObservable(key));

        // A style setter can't take an observable, so DynamicResourceExtension gives the same live
        // lookup inside the button styles.
        static Setter ResourceSetter(AvaloniaProperty property, string key)
            => new Setter(property, new DynamicResourceExtension(key));

        // Batches initialization: Initialized is raised at the matching EndInit near the end, once
        // the whole tree is in place.
        window.BeginInit();
        Translate(window, Window.TitleProperty, "PosLockSwitch.Title_Verrouillage_et_changement_rapide_de_cai");
        // AssetLoader.Open throws if the avares asset isn't in the assembly, which would abort
        // building the window at this point.
        window.Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://Mon Gestionnaire Pro/Assets/icon.ico")));
        window.Width = 490;
        // Width is fixed at 490 while height follows the content. Showing or hiding the prompt, a
        // panel or the error box therefore grows or shrinks the window, and CanResize false keeps
        // the user from changing its size.
        window.SizeToContent = SizeToContent.Height;
        window.CanResize = false;
        window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // A binding rather than an assignment, so a change to SurfaceBackground reaches the window
        // while it is open.
        Resource(window, TemplatedControl.BackgroundProperty, "SurfaceBackground");

        // Styles
        window.Styles.Add(new Style(x => x.OfType<Button>().Class("auth-tab"))
        {
            Setters =
            {
                ResourceSetter(TemplatedControl.BackgroundProperty, "SurfaceSubtle"),
                ResourceSetter(TemplatedControl.ForegroundProperty, "TextSecondary"),
                ResourceSetter(TemplatedControl.BorderBrushProperty, "BorderSubtle"),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 8, 10, 8)),
                new Setter(TemplatedControl.FontSizeProperty, 12d),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
            }
        });

        // Declared after the plain auth-tab style. At equal priority Avalonia lets later styles
        // win over earlier ones, so a tab with both classes takes these three brushes and keeps
        // every other base setter.
        window.Styles.Add(new Style(x => x.OfType<Button>().Class("auth-tab").Class("selected"))
        {
            Setters =
            {
                ResourceSetter(TemplatedControl.BackgroundProperty, "AccentPrimary"),
                ResourceSetter(TemplatedControl.ForegroundProperty, "TextOnAccent"),
                ResourceSetter(TemplatedControl.BorderBrushProperty, "AccentPrimary"),
            }
        });

        // Reaches through the button's template to its ContentPresenter, the part that paints the
        // background and content. The selected colors are set at that level as well as on the
        // Button's own properties.
        window.Styles.Add(new Style(x => x.OfType<Button>().Class("auth-tab").Class("selected").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                ResourceSetter(ContentPresenter.BackgroundProperty, "AccentPrimary"),
                ResourceSetter(ContentPresenter.ForegroundProperty, "TextOnAccent"),
            }
        });

        // Shared by all twelve keypad buttons (ten digits, Clear and backspace). Clear's local
        // FontSize of 12 wins over this style's 18 because a local value has higher priority than
        // a style setter.
        window.Styles.Add(new Style(x => x.OfType<Button>().Class("pin-key"))
        {
            Setters =
            {
                new Setter(Layoutable.HeightProperty, 46d),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(TemplatedControl.FontSizeProperty, 18d),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.Bold),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
                ResourceSetter(TemplatedControl.BackgroundProperty, "SurfaceSubtle"),
                ResourceSetter(TemplatedControl.ForegroundProperty, "TextPrimary"),
                ResourceSetter(TemplatedControl.BorderBrushProperty, "BorderSubtle"),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
            }
        });

        // Card
        var card = new Border
        {
            Margin = new Thickness(14),
            Padding = new Thickness(22),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            BoxShadow = BoxShadows.Parse("0 12 30 #22000000"),
        };
        Resource(card, Border.BackgroundProperty, "SurfaceCard");
        Resource(card, Border.BorderBrushProperty, "BorderSubtle");
        window.Content = card;

        // Root vertical stack. Its children appear top to bottom in the order they are added:
        // header, prompt, tabs, badge, pattern, PIN and password panels, error box, footer, with
        // 14 pixels between each.
        var root = new StackPanel { Spacing = 14 };
        card.Child = root;

        // Header
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        // Header columns: Auto for the icon, star for the titles, which take the remaining width
        // so the subtitle can wrap, and Auto for the current-cashier chip.
        root.Children.Add(header);

        var headerIcon = Named(new Border
        {
            Width = 44,
            Height = 44,
            CornerRadius = new CornerRadius(10),
            Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center,
        }, "BrdHeaderIcon");
        Grid.SetColumn(headerIcon, 0);
        Resource(headerIcon, Border.BackgroundProperty, "AccentSoftBg");
        header.Children.Add(headerIcon);

        var lockIcon = new Avalonia.Controls.Shapes.Path
        {
            Width = 20,
            Height = 20,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Read once with FindResource instead of bound like the brushes. If IconLock is missing or
        // isn't a Geometry, the as-cast yields null and the Path draws nothing, and a later change
        // to that resource is not picked up.
        lockIcon.Data = window.FindResource("IconLock") as Geometry;
        Resource(lockIcon, Avalonia.Controls.Shapes.Shape.FillProperty, "AccentText");
        headerIcon.Child = lockIcon;

        var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
        Grid.SetColumn(titles, 1);
        header.Children.Add(titles);

        // Named elements like this one can be found by name through the scope attached at the end.
        // Unnamed ones, such as the titles stack, can only be reached by walking the tree.
        var title = Named(new TextBlock { FontSize = 17, FontWeight = FontWeight.Bold }, "TxtTitle");
        Translate(title, TextBlock.TextProperty, "PosLockSwitch.Text_Poste_caisse_verrouille");
        Resource(title, TextBlock.ForegroundProperty, "TextPrimary");
        titles.Children.Add(title);

        var subtitle = Named(new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap }, "TxtSubtitle");
        Translate(subtitle, TextBlock.TextProperty, "PosLockSwitch.Text_Identifiez_vous_pour_reprendre_la_vente_");
        Resource(subtitle, TextBlock.ForegroundProperty, "TextSecondary");
        titles.Children.Add(subtitle);

        var currentCashierBorder = Named(new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(10, 4, 10, 4),
            VerticalAlignment = VerticalAlignment.Center,
        }, "BrdCurrentCashier");
        Grid.SetColumn(currentCashierBorder, 2);
        Resource(currentCashierBorder, Border.BackgroundProperty, "SurfaceSubtle");
        Resource(currentCashierBorder, Border.BorderBrushProperty, "BorderSubtle");
        header.Children.Add(currentCashierBorder);

        // Starts with the text bound to Cash.Header_Caissier and is registered as
        // TxtCurrentCashier, so its text can be replaced after lookup by name.
        var currentCashier = Named(new TextBlock { FontSize = 11, FontWeight = FontWeight.SemiBold }, "TxtCurrentCashier");
        Translate(currentCashier, TextBlock.TextProperty, "Cash.Header_Caissier");
        Resource(currentCashier, TextBlock.ForegroundProperty, "TextSecondary");
        currentCashierBorder.Child = currentCashier;

        // Prompt
        var promptBorder = Named(new Border
        {
            IsVisible = false,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 9, 12, 9),
        }, "BrdPrompt");
        // The prompt box starts hidden and its TextBlock gets no initial text. Nothing in this
        // method shows it, so it takes no layout space and adds no window height until it is made
        // visible.
        Resource(promptBorder, Border.BackgroundProperty, "WarningBg");
        Resource(promptBorder, Border.BorderBrushProperty, "WarningBorder");
        root.Children.Add(promptBorder);

        var prompt = Named(new TextBlock { FontSize = 12.5, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap }, "TxtPrompt");
        Resource(prompt, TextBlock.ForegroundProperty, "WarningFg");
        promptBorder.Child = prompt;

        // Tabs
        var tabs = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*,*"), ColumnSpacing = 6 };
        root.Children.Add(tabs);

        // The four tabs sit in equal star columns with 6 pixels between them. None is given the
        // selected class here, so all four render with the unselected brushes until a handler adds
        // that class.
        var tabBadge = Named(new Button(), "BtnTabBadge");
        Grid.SetColumn(tabBadge, 0);
        tabBadge.Classes.Add("auth-tab");
        Translate(tabBadge, ContentControl.ContentProperty, "PosLockSwitch.Content_Badge_QR_NFC");
        // Each tab has its own click handler on the window. The panels they relate to are
        // registered as PanelBadge, PanelPattern, PanelPin and PanelPassword.
        tabBadge.Click += window.OnSelectTabBadge;
        tabs.Children.Add(tabBadge);

        var tabPattern = Named(new Button(), "BtnTabPattern");
        Grid.SetColumn(tabPattern, 1);
        tabPattern.Classes.Add("auth-tab");
        Translate(tabPattern, ContentControl.ContentProperty, "PosLockSwitch.Content_Schema_33");
        tabPattern.Click += window.OnSelectTabPattern;
        tabs.Children.Add(tabPattern);

        var tabPin = Named(new Button(), "BtnTabPin");
        Grid.SetColumn(tabPin, 2);
        tabPin.Classes.Add("auth-tab");
        Translate(tabPin, ContentControl.ContentProperty, "PosLockSwitch.Content_Code_PIN");
        tabPin.Click += window.OnSelectTabPin;
        tabs.Children.Add(tabPin);

        var tabPassword = Named(new Button(), "BtnTabPassword");
        Grid.SetColumn(tabPassword, 3);
        tabPassword.Classes.Add("auth-tab");
        Translate(tabPassword, ContentControl.ContentProperty, "Consultation.Text_Mot_de_passe");
        tabPassword.Click += window.OnSelectTabPassword;
        tabs.Children.Add(tabPassword);

        // Badge panel
        var panelBadge = Named(new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(16),
        }, "PanelBadge");
        Resource(panelBadge, Border.BackgroundProperty, "SurfaceSubtle");
        Resource(panelBadge, Border.BorderBrushProperty, "BorderSubtle");
        // The badge panel is the only one of the four panels added without IsVisible false, so it
        // is the panel shown when the window opens.
        root.Children.Add(panelBadge);

        var badgeContent = new StackPanel { Spacing = 12 };
        panelBadge.Child = badgeContent;

        var badgeIntro = new StackPanel { Spacing = 4, HorizontalAlignment = HorizontalAlignment.Center };
        badgeContent.Children.Add(badgeIntro);

        var shieldBorder = new Border
        {
            Width = 52,
            Height = 52,
            CornerRadius = new CornerRadius(26),
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        Resource(shieldBorder, Border.BackgroundProperty, "AccentSoftBg");
        badgeIntro.Children.Add(shieldBorder);

        var shieldIcon = new Avalonia.Controls.Shapes.Path
        {
            Width = 24,
            Height = 24,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Same one-time lookup as the lock icon: if IconShield is missing or isn't a Geometry, the
        // round border stays empty.
        shieldIcon.Data = window.FindResource("IconShield") as Geometry;
        Resource(shieldIcon, Avalonia.Controls.Shapes.Shape.FillProperty, "AccentText");
        shieldBorder.Child = shieldIcon;

        var badgeInstruction = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.Bold,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        };
        Translate(badgeInstruction, TextBlock.TextProperty, "PosLockSwitch.Text_Scannez_votre_badge_QR_ou_presentez_votr");
        Resource(badgeInstruction, TextBlock.ForegroundProperty, "TextPrimary");
        badgeIntro.Children.Add(badgeInstruction);

        var badgeCompatibility = new TextBlock
        {
            FontSize = 11.5,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        };
        Translate(badgeCompatibility, TextBlock.TextProperty, "PosLockSwitch.Text_Compatible_avec_toute_douchette_QR_USB_e");
        Resource(badgeCompatibility, TextBlock.ForegroundProperty, "TextSecondary");
        badgeIntro.Children.Add(badgeCompatibility);

        // The scanned value is masked on screen by PasswordChar, but it is still held in full in
        // Text.
        var badgeScan = Named(new TextBox
        {
            PasswordChar = '•',
            Height = 42,
            FontSize = 14,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        }, "TxtBadgeScan");
        Translate(badgeScan, TextBox.PlaceholderTextProperty, "PosLockSwitch.PlaceholderText_En_attente_du_scan_du_badge_ou_de_la_car");
        badgeContent.Children.Add(badgeScan);

        var validateBadge = Named(new Button
        {
            FontWeight = FontWeight.SemiBold,
            Height = 38,
            CornerRadius = new CornerRadius(8),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
        }, "BtnValidateBadge");
        Translate(validateBadge, ContentControl.ContentProperty, "PosLockSwitch.Content_Valider_le_badge");
        // Badge input is submitted only through this button's handler. No key handler is wired to
        // TxtBadgeScan in this method, so pressing Enter there does nothing built here.
        validateBadge.Click += window.OnValidateBadgeClick;
        Resource(validateBadge, TemplatedControl.BackgroundProperty, "AccentPrimary");
        Resource(validateBadge, TemplatedControl.ForegroundProperty, "TextOnAccent");
        badgeContent.Children.Add(validateBadge);

        // Pattern panel
        var panelPattern = Named(new Border
        {
            IsVisible = false,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14),
        }, "PanelPattern");
        Resource(panelPattern, Border.BackgroundProperty, "SurfaceSubtle");
        Resource(panelPattern, Border.BorderBrushProperty, "BorderSubtle");
        root.Children.Add(panelPattern);

        var patternContent = new StackPanel { Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center };
        panelPattern.Child = patternContent;

        var patternInstruction = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
        };
        Translate(patternInstruction, TextBlock.TextProperty, "PosLockSwitch.Text_Tracez_votre_schema_en_maintenant_le_cli");
        Resource(patternInstruction, TextBlock.ForegroundProperty, "TextSecondary");
        patternContent.Children.Add(patternInstruction);

        // PatternLockControl gets a fixed 220 by 220 square and is centered in a stack that is
        // itself centered. It is registered as PatternControl.
        var patternControl = Named(new PatternLockControl
        {
            Width = 220,
            Height = 220,
            HorizontalAlignment = HorizontalAlignment.Center,
        }, "PatternControl");
        patternContent.Children.Add(patternControl);

        // The options row is fixed at 260 wide, slightly wider than the 220 pattern. The checkbox
        // takes the star column and the clear button keeps its natural width.
        var patternOptions = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Width = 260 };
        patternContent.Children.Add(patternOptions);

        var hideTrail = Named(new CheckBox { FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center }, "ChkHideTrail");
        Grid.SetColumn(hideTrail, 0);
        Translate(hideTrail, ContentControl.ContentProperty, "PosLockSwitch.Content_Masquer_le_trace_discret");
        Resource(hideTrail, TemplatedControl.ForegroundProperty, "TextSecondary");
        // IsCheckedChanged fires on every toggle in both directions. The checkbox starts
        // unchecked, so the handler first runs when the user ticks it.
        hideTrail.IsCheckedChanged += window.OnHideTrailChanged;
        patternOptions.Children.Add(hideTrail);

        var clearPattern = new Button
        {
            BorderThickness = new Thickness(1),
            Padding = new Thickness(10, 4, 10, 4),
            CornerRadius = new CornerRadius(6),
            FontSize = 11.5,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        // The clear-pattern button is not registered by name. Its only link to the rest of the
        // window is OnClearPatternClick.
        Grid.SetColumn(clearPattern, 1);
        Translate(clearPattern, ContentControl.ContentProperty, "Main.Content_Effacer");
        clearPattern.Click += window.OnClearPatternClick;
        Resource(clearPattern, TemplatedControl.BackgroundProperty, "SurfaceCard");
        Resource(clearPattern, TemplatedControl.ForegroundProperty, "TextSecondary");
        Resource(clearPattern, TemplatedControl.BorderBrushProperty, "BorderStrong");
        patternOptions.Children.Add(clearPattern);

        // PIN panel
        var panelPin = Named(new Border
        {
            IsVisible = false,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14),
        }, "PanelPin");
        Resource(panelPin, Border.BackgroundProperty, "SurfaceSubtle");
        Resource(panelPin, Border.BorderBrushProperty, "BorderSubtle");
        root.Children.Add(panelPin);

        var pinContent = new StackPanel { Spacing = 10 };
        panelPin.Child = pinContent;

        // MaxLength caps typed input at 6 characters, and each character is drawn as PasswordChar.
        // The four-dot placeholder shows only while the box is empty.
        var pin = Named(new TextBox
        {
            PasswordChar = '●',
            MaxLength = 6,
            Height = 44,
            FontSize = 22,
            FontWeight = FontWeight.Bold,
            LetterSpacing = 8,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            PlaceholderText = "••••",
        }, "TxtPin");
        pinContent.Children.Add(pin);

        // A 3 by 4 keypad. Digits 1 to 9 fill rows 0 to 2 left to right, and row 3 holds Clear, 0
        // and backspace.
        var keypad = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
            ColumnSpacing = 8,
            RowSpacing = 8,
        };
        pinContent.Children.Add(keypad);

        // Every digit key shares OnPinDigitClick and carries its digit in Tag as well as in
        // Content, so one handler can take the digit from the sender. Example: AddDigitKey("7", 2,
        // 0) places 7 at row 2, column 0, the bottom-left of the digit block.
        void AddDigitKey(string digit, int row, int column)
        {
            var key = new Button { Content = digit, Tag = digit };
            Grid.SetRow(key, row);
            Grid.SetColumn(key, column);
            key.Classes.Add("pin-key");
            key.Click += window.OnPinDigitClick;
            keypad.Children.Add(key);
        }

        AddDigitKey("1", 0, 0);
        AddDigitKey("2", 0, 1);
        AddDigitKey("3", 0, 2);
        AddDigitKey("4", 1, 0);
        AddDigitKey("5", 1, 1);
        AddDigitKey("6", 1, 2);
        AddDigitKey("7", 2, 0);
        AddDigitKey("8", 2, 1);
        AddDigitKey("9", 2, 2);

        // Clear and backspace are built inline instead of through AddDigitKey because they have no
        // Tag and use their own handlers.
        var pinClear = new Button { FontSize = 12 };
        Grid.SetRow(pinClear, 3);
        Grid.SetColumn(pinClear, 0);
        pinClear.Classes.Add("pin-key");
        Translate(pinClear, ContentControl.ContentProperty, "Main.Content_Effacer");
        pinClear.Click += window.OnPinClearClick;
        keypad.Children.Add(pinClear);

        // 0 is added after Clear, but its position comes from Grid.SetRow and Grid.SetColumn, so
        // insertion order does not move it out of the middle of row 3.
        AddDigitKey("0", 3, 1);

        // The backspace glyph is a fixed literal, unlike Clear's bound text, so its content never
        // changes.
        var pinBackspace = new Button { Content = "⌫" };
        Grid.SetRow(pinBackspace, 3);
        Grid.SetColumn(pinBackspace, 2);
        pinBackspace.Classes.Add("pin-key");
        pinBackspace.Click += window.OnPinBackspaceClick;
        keypad.Children.Add(pinBackspace);

        var validatePin = Named(new Button
        {
            FontWeight = FontWeight.SemiBold,
            Height = 40,
            CornerRadius = new CornerRadius(8),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
        }, "BtnValidatePin");
        Translate(validatePin, ContentControl.ContentProperty, "PosLockSwitch.Content_Valider_le_code_PIN");
        validatePin.Click += window.OnValidatePinClick;
        Resource(validatePin, TemplatedControl.BackgroundProperty, "AccentPrimary");
        Resource(validatePin, TemplatedControl.ForegroundProperty, "TextOnAccent");
        pinContent.Children.Add(validatePin);

        // Password panel
        var panelPassword = Named(new Border
        {
            IsVisible = false,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14),
        }, "PanelPassword");
        Resource(panelPassword, Border.BackgroundProperty, "SurfaceSubtle");
        Resource(panelPassword, Border.BorderBrushProperty, "BorderSubtle");
        root.Children.Add(panelPassword);

        var passwordContent = new StackPanel { Spacing = 10 };
        panelPassword.Child = passwordContent;

        var emailField = new StackPanel { Spacing = 4 };
        passwordContent.Children.Add(emailField);

        var emailLabel = new TextBlock { FontSize = 12, FontWeight = FontWeight.SemiBold };
        Translate(emailLabel, TextBlock.TextProperty, "PosLockSwitch.Text_Adresse_e_mail_du_compte");
        Resource(emailLabel, TextBlock.ForegroundProperty, "TextSecondary");
        emailField.Children.Add(emailLabel);

        // The placeholder is a literal string, not bound like the label above it, and it shows
        // only while the box is empty.
        var email = Named(new TextBox
        {
            Height = 38,
            VerticalContentAlignment = VerticalAlignment.Center,
            PlaceholderText = "utilisateur@magasin.example",
        }, "TxtEmail");
        emailField.Children.Add(email);

        var passwordField = new StackPanel { Spacing = 4 };
        passwordContent.Children.Add(passwordField);

        var passwordLabel = new TextBlock { FontSize = 12, FontWeight = FontWeight.SemiBold };
        Translate(passwordLabel, TextBlock.TextProperty, "Consultation.Text_Mot_de_passe");
        Resource(passwordLabel, TextBlock.ForegroundProperty, "TextSecondary");
        passwordField.Children.Add(passwordLabel);

        // Masked with PasswordChar, like the badge and PIN inputs, so the typed text is hidden on
        // screen but still held in full in Text.
        var password = Named(new TextBox
        {
            PasswordChar = '•',
            Height = 38,
            VerticalContentAlignment = VerticalAlignment.Center,
            PlaceholderText = "••••••••",
        }, "TxtPassword");
        passwordField.Children.Add(password);

        var validatePassword = Named(new Button
        {
            FontWeight = FontWeight.SemiBold,
            Height = 40,
            CornerRadius = new CornerRadius(8),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
        }, "BtnValidatePassword");
        Translate(validatePassword, ContentControl.ContentProperty, "PosLockSwitch.Content_Deverrouiller_avec_le_mot_de_passe");
        // The password panel has a single submit path, through OnValidatePasswordClick. No key
        // handler on the two text boxes is wired here.
        validatePassword.Click += window.OnValidatePasswordClick;
        Resource(validatePassword, TemplatedControl.BackgroundProperty, "AccentPrimary");
        Resource(validatePassword, TemplatedControl.ForegroundProperty, "TextOnAccent");
        passwordContent.Children.Add(validatePassword);

        // Error
        var errorBorder = Named(new Border
        {
            IsVisible = false,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 8, 10, 8),
        }, "BrdError");
        // The error box starts hidden with an empty TxtError. It sits after all four panels, so
        // when shown it appears below whichever panel is visible.
        Resource(errorBorder, Border.BackgroundProperty, "DangerBg");
        Resource(errorBorder, Border.BorderBrushProperty, "DangerBorder");
        root.Children.Add(errorBorder);

        var error = Named(new TextBlock { FontSize = 12, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap }, "TxtError");
        Resource(error, TextBlock.ForegroundProperty, "DangerFg");
        errorBorder.Child = error;

        // Footer
        var footer = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        root.Children.Add(footer);

        var hint = Named(new TextBlock
        {
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        }, "TxtHint");
        Grid.SetColumn(hint, 0);
        // The footer hint is bound text in a star column that wraps, so a long text grows the
        // footer's height and, through SizeToContent, the window's height too.
        Translate(hint, TextBlock.TextProperty, "PosLockSwitch.Text_Le_panier_en_cours_reste_intact_et_prote");
        Resource(hint, TextBlock.ForegroundProperty, "TextMuted");
        footer.Children.Add(hint);

        var cancel = Named(new Button
        {
            BorderThickness = new Thickness(1),
            Padding = new Thickness(14, 7, 14, 7),
            CornerRadius = new CornerRadius(8),
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            Cursor = new Cursor(StandardCursorType.Hand),
        }, "BtnCancel");
        Grid.SetColumn(cancel, 1);
        Translate(cancel, ContentControl.ContentProperty, "Common.Content_Annuler");
        // Cancel reaches the window only through OnCancelClick. IsCancel isn't set, so Escape does
        // not trigger this button.
        cancel.Click += window.OnCancelClick;
        Resource(cancel, TemplatedControl.BackgroundProperty, "SurfaceSubtle");
        Resource(cancel, TemplatedControl.ForegroundProperty, "TextSecondary");
        Resource(cancel, TemplatedControl.BorderBrushProperty, "BorderStrong");
        footer.Children.Add(cancel);

        // Closes the batch opened at the start, before the scope is attached. Handlers of
        // Initialized therefore run while the names can't yet be resolved on the window.
        window.EndInit();

        // Attaching the scope is what lets names registered through Named be resolved from the
        // window.
        NameScope.SetNameScope(window, nameScope);
        // After Complete, Register on this scope throws, so Named must not be called once this
        // line has run.
        nameScope.Complete();
    }
}
