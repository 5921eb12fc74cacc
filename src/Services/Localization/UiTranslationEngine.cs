using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.VisualTree;

namespace Mon_Gestionnaire_Pro.Services.Localization
{
    /// <summary>
    /// Moteur de traduction dynamique globale et surveillance des contrôles Avalonia.
    /// </summary>
    public static class UiTranslationEngine
    {
        /// <summary>
        /// Guards against registering the class handlers twice; RegisterRoot calls Initialize on
        /// every registration, so without this flag each call would stack another set of handlers.
        /// </summary>
        private static bool _initialized = false;
        /// <summary>
        /// Set around every write this engine makes, so the property-changed handlers ignore the
        /// engine's own writes instead of re-entering and treating a translation as new source
        /// text.
        /// </summary>
        private static bool _isUpdating = false;

        /// <summary>
        /// These attached properties keep the untranslated source text on each control, so every
        /// language switch translates from the original and never from an earlier translation.
        /// </summary>
        private static readonly AttachedProperty<string?> SourceTextBlockTextProperty =
            AvaloniaProperty.RegisterAttached<Control, string?>("SourceTextBlockText", typeof(UiTranslationEngine));

        private static readonly AttachedProperty<string?> SourceWatermarkProperty =
            AvaloniaProperty.RegisterAttached<Control, string?>("SourceWatermark", typeof(UiTranslationEngine));

        private static readonly AttachedProperty<string?> SourceContentProperty =
            AvaloniaProperty.RegisterAttached<Control, string?>("SourceContent", typeof(UiTranslationEngine));

        /// <summary>
        /// Window titles and HeaderedContentControl headers share this slot; a control is only ever
        /// a window or a headered control in the code below, so the two never clash.
        /// </summary>
        private static readonly AttachedProperty<string?> SourceTitleProperty =
            AvaloniaProperty.RegisterAttached<Control, string?>("SourceTitle", typeof(UiTranslationEngine));

        /// <summary>
        /// Registered on AvaloniaObject rather than Control because tooltips are watched on any
        /// AvaloniaObject; DataGrid columns also reuse it to keep their header source.
        /// </summary>
        private static readonly AttachedProperty<string?> SourceToolTipProperty =
            AvaloniaProperty.RegisterAttached<AvaloniaObject, string?>("SourceToolTip", typeof(UiTranslationEngine));

        /// <summary>
        /// Weak references, so a registered root that is closed and dropped can still be collected;
        /// dead entries are pruned during RefreshAllTrackedVisuals.
        /// </summary>
        private static readonly List<WeakReference<Visual>> TrackedRoots = new();

        /// <summary>
        /// Initialise les observateurs de propriétés. À appeler au démarrage de l'application.
        /// </summary>
        public static void Initialize()
        {
            if (_initialized) return;
            _initialized = true;

            // Surveiller le changement de texte global
            TextBlock.TextProperty.Changed.AddClassHandler<TextBlock>((tb, e) => OnTextBlockTextChanged(tb, e));

            // Surveiller les changements de Watermark (Placeholders des champs de saisie)
            TextBox.WatermarkProperty.Changed.AddClassHandler<TextBox>((tb, e) => OnTextBoxWatermarkChanged(tb, e));

            // Surveiller le changement de contenu global
            ContentControl.ContentProperty.Changed.AddClassHandler<ContentControl>((cc, e) => OnContentControlContentChanged(cc, e));

            // Surveiller le changement d'entête
            HeaderedContentControl.HeaderProperty.Changed.AddClassHandler<HeaderedContentControl>((hcc, e) => OnHeaderChanged(hcc, e));

            // Surveiller le changement de titre de fenêtre
            Window.TitleProperty.Changed.AddClassHandler<Window>((w, e) => OnWindowTitleChanged(w, e));

            // Surveiller le changement d'infobulle
            ToolTip.TipProperty.Changed.AddClassHandler<AvaloniaObject>((obj, e) => OnToolTipChanged(obj, e));

            // S'abonner à l'événement de changement de langue
            LocalizationService.Instance.LanguageChanged += () =>
            {
                RefreshAllTrackedVisuals();
            };
        }

        /// <summary>
        /// Enregistre une racine (Fenêtre ou Page) pour rafraîchissement automatique.
        /// </summary>
        public static void RegisterRoot(Visual root)
        {
            Initialize();
            // The list is locked for both the duplicate check and the add, so the same root is
            // never added twice.
            lock (TrackedRoots)
            {
                if (!TrackedRoots.Any(r => r.TryGetTarget(out var t) && t == root))
                {
                    TrackedRoots.Add(new WeakReference<Visual>(root));
                }
            }
            RefreshVisualTree(root);
        }

        /// <summary>
        /// Rafraîchit l'intégralité des arbres visuels enregistrés.
        /// </summary>
        public static void RefreshAllTrackedVisuals()
        {
            // 1. Rafraîchir toutes les fenêtres du lifetime d'application
            if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                // Iterates over a copy, because translating can open or close windows while the
                // loop runs.
                foreach (var w in desktop.Windows.ToList())
                {
                    RefreshVisualTree(w);
                }
            }

            // 2. Rafraîchir les pages secondaires / racines orphelines
            var activeRoots = new List<Visual>();
            lock (TrackedRoots)
            {
                // Walks backwards so RemoveAt does not shift the entries still to be visited.
                for (int i = TrackedRoots.Count - 1; i >= 0; i--)
                {
                    if (TrackedRoots[i].TryGetTarget(out var visual))
                    {
                        activeRoots.Add(visual);
                    }
                    else
                    {
                        TrackedRoots.RemoveAt(i);
                    }
                }
            }

            // The roots are refreshed after the lock is released, so translation side effects
            // never run while the lock is held.
            foreach (var root in activeRoots)
            {
                RefreshVisualTree(root);
            }
        }

        public static void RefreshVisualTree(Visual root)
        {
            // Rafraîchir le titre de la fenêtre si c'est une fenêtre
            if (root is Window w)
            {
                TranslateWindowTitle(w, w.GetValue(SourceTitleProperty) ?? w.Title);
            }

            // Rafraîchir le root lui-même
            TranslateControl(root);

            // Rafraîchir tous les descendants
            foreach (var child in root.GetVisualDescendants())
            {
                TranslateControl(child);
            }
        }

        /// <summary>
        /// A TextBox is handled for its Watermark only; its inner TextBlocks are skipped by
        /// TranslateTextBlock, so typed text is never translated.
        /// </summary>
        private static void TranslateControl(Visual visual)
        {
            // 1. TextBlock
            if (visual is TextBlock tb)
            {
                string? source = tb.GetValue(SourceTextBlockTextProperty) ?? tb.Text;
                TranslateTextBlock(tb, source!);
            }
            // 2. TextBox (Watermark)
            else if (visual is TextBox txtBox)
            {
                string? source = txtBox.GetValue(SourceWatermarkProperty) ?? txtBox.Watermark;
                TranslateWatermark(txtBox, source!);
            }
            // 3. DataGrid
            else if (visual is DataGrid dg)
            {
                TranslateDataGridColumns(dg);
            }

            // 4. ContentControl (Boutons, Cartes, ContentPresenters, etc.)
            if (visual is ContentControl cc)
            {
                if (cc.Content is string content)
                {
                    string? source = cc.GetValue(SourceContentProperty) ?? content;
                    TranslateContentControl(cc, source);
                }
            }

            // 4b. HeaderedContentControl (Onglets, Expanders)
            if (visual is HeaderedContentControl hcc && hcc.Header is string header && !string.IsNullOrWhiteSpace(header))
            {
                var loc = LocalizationService.Instance;
                string source = hcc.GetValue(SourceTitleProperty) ?? header;
                hcc.SetValue(SourceTitleProperty, source);
                string desired = loc.IsFrench ? source : loc.TranslateText(source);
                if (!string.Equals(header, desired, StringComparison.Ordinal))
                {
                    _isUpdating = true;
                    try
                    {
                        hcc.SetCurrentValue(HeaderedContentControl.HeaderProperty, desired);
                    }
                    finally
                    {
                        _isUpdating = false;
                    }
                }
            }

            // 5. Control (Infobulles / ToolTip)
            if (visual is Control c)
            {
                if (c.GetValue(ToolTip.TipProperty) is string tip)
                {
                    string? source = c.GetValue(SourceToolTipProperty) ?? tip;
                    TranslateToolTip(c, source);
                }
            }
        }

        private static void TranslateDataGridColumns(DataGrid dg)
        {
            foreach (var col in dg.Columns)
            {
                if (col.Header is string hStr && !string.IsNullOrWhiteSpace(hStr))
                {
                    // Column headers keep their source in the tooltip slot; it is stored only when
                    // the translation differs, so a header that translates to itself stays tracked
                    // by its current text.
                    string source = col.GetValue(SourceToolTipProperty) ?? hStr;
                    string translated = LocalizationService.Instance.TranslateText(source);
                    if (!string.Equals(translated, source, StringComparison.Ordinal))
                    {
                        col.SetValue(SourceToolTipProperty, source);
                    }
                    if (!string.Equals(hStr, translated, StringComparison.Ordinal))
                    {
                        col.Header = translated;
                    }
                }
            }
        }

        private static void OnTextBlockTextChanged(TextBlock tb, AvaloniaPropertyChangedEventArgs e)
        {
            if (_isUpdating) return;
            // Text inside a TextBox template is user input and must never pass through the
            // translation table.
            if (tb.FindAncestorOfType<TextBox>() != null) return;
            string? newValue = e.NewValue as string;
            TranslateTextBlock(tb, newValue);
        }

        private static void TranslateTextBlock(TextBlock tb, string? incomingText)
        {
            // Empty or whitespace text has nothing to translate; returning early also leaves any
            // stored source unchanged.
            if (string.IsNullOrWhiteSpace(incomingText)) return;
            if (tb.FindAncestorOfType<TextBox>() != null) return;
            // The text a button or other content control shows for its string content is translated on
            // the control itself (TranslateContentControl); translating it here too would keep a
            // translation as its source.
            if (tb.GetVisualParent() is Avalonia.Controls.Presenters.ContentPresenter { TemplatedParent: ContentControl owner }
                && owner is not (ComboBoxItem or ListBoxItem) && owner.Content is string) return;

            var loc = LocalizationService.Instance;

            // ── Ticket C microtache C.3 : surcouche bilingue du vocabulaire
            // comptable. Affiche le libellé SYSCOHADA français complété du
            // pendant anglais en suffixe — au seul niveau du texte VISIBLE,
            // jamais du libellé stocké. Le DataContext reste la source de
            // vérité : la résolution par numéro de compte est exacte, le
            // dictionnaire ne sert que de repli si le souscompte est
            // inconnu, et seulement quand le texte affiché est manifestement
            // le libellé brut non traduit.
            if (TryHandleSyscohadaTextBlock(tb, incomingText, loc))
                return;

            // Un TextBlock lié à une DONNÉE SAISIE par l'utilisateur (nom de
            // produit/client/catégorie, notes, description, emplacement,
            // adresse…) affiche la valeur telle qu'elle a été saisie —
            // anglais compris, langage naturel. La table de traduction ne
            // doit s'appliquer qu'aux libellés FIXES de l'interface (labels
            // codés en dur, libellés SYSCOHADA) : les « traduire » corrompt
            // la donnée, y compris au retour FR = retrait du suffixe pseudo
            // et restitution de la valeur d'origine.
            if (IsUserEnteredDataContext(tb, incomingText))
                return;

            // Incoming text counts as a new source unless it equals the stored source or its
            // translation or pseudo form. Example: source "Enregistrer" whose pseudo form comes
            // back as incoming text keeps "Enregistrer" as the source, so the pseudo suffix is not
            // stacked a second time.
            string? source = tb.GetValue(SourceTextBlockTextProperty);
            string stableSource = incomingText;

            if (!string.IsNullOrEmpty(source))
            {
                // Les balayages successifs du moteur produisent systématiquement
                // TranslateText(source) (FR) ou ToPseudo(source) (PSEUDO). Si le
                // texte entrant est la traduction d'un balayage précédent, il ne
                // doit JAMAIS devenir la nouvelle source stable — c'était le bug
                // du suffixe pseudo cumulé.
                string t = loc.TranslateText(source!);
                bool isOurTranslation =
                    string.Equals(incomingText, t, StringComparison.Ordinal) ||
                    string.Equals(incomingText, LocalizationService.ToPseudo(source!), StringComparison.Ordinal) ||
                    string.Equals(incomingText, source, StringComparison.Ordinal);

                if (isOurTranslation)
                {
                    stableSource = source!;
                }
                else
                {
                    tb.SetValue(SourceTextBlockTextProperty, incomingText);
                }
            }
            else
            {
                tb.SetValue(SourceTextBlockTextProperty, incomingText);
            }

            // In French the stable source is shown as is; any other mode gets TranslateText, and
            // the write is skipped when the text already matches, which avoids extra change
            // events.
            string desired = loc.IsFrench ? stableSource : loc.TranslateText(stableSource);
            if (!string.Equals(tb.Text, desired, StringComparison.Ordinal))
            {
                _isUpdating = true;
                try
                {
                    // SetCurrentValue (pas SetValue) : la propriété Text peut
                    // porter un binding, et le mélange avec une valeur concrète
                    // lève 'Can not mix both IBindingInfo and concrete value.'.
                    // Valeur de traduction calculée, jamais utilisateur.
                    tb.SetCurrentValue(TextBlock.TextProperty, desired);
                }
                finally
                {
                    _isUpdating = false;
                }
            }
        }

        /// <summary>
        /// Ticket C microtache C.3 : résolution par contexte des TextBlocks
        /// affichant un libellé de compte SYSCOHADA. Retourne true si le
        /// nœud est pris en charge (traité ou volontairement laissé intact).
        /// </summary>
        private static bool TryHandleSyscohadaTextBlock(TextBlock tb, string incomingText, LocalizationService loc)
        {
            string? numero = null;
            string? libelle = null;

            // Only the exact account label, or text starting with the label followed by " (", is
            // treated as an account label. This also catches the bilingual form already shown, so
            // a second pass rebuilds it from the stored label instead of nesting suffixes.
            switch (tb.DataContext)
            {
                case Mon_Gestionnaire_Pro.Models.Account acc:
                    if (string.Equals(incomingText, acc.Libelle, StringComparison.Ordinal)
                        || incomingText.StartsWith(acc.Libelle + " (", StringComparison.Ordinal))
                    {
                        numero = acc.Numero;
                        libelle = acc.Libelle;
                    }
                    break;
                case Mon_Gestionnaire_Pro.Models.JournalLine jl:
                    if (jl.Account != null
                        && (string.Equals(incomingText, jl.Account.Libelle, StringComparison.Ordinal)
                            || incomingText.StartsWith(jl.Account.Libelle + " (", StringComparison.Ordinal)))
                    {
                        numero = jl.Account.Numero;
                        libelle = jl.Account.Libelle;
                    }
                    break;
                case TrialBalanceRow tr:
                    if (string.Equals(incomingText, tr.Libelle, StringComparison.Ordinal)
                        || incomingText.StartsWith(tr.Libelle + " (", StringComparison.Ordinal))
                    {
                        numero = tr.Numero;
                        libelle = tr.Libelle;
                    }
                    break;
            }

            // Any other DataContext, or text that is not the account label, falls through to the
            // generic path.
            if (libelle == null)
                return false;

            string supplement = SyscohadaTranslator.GetEnglishSupplement(numero, libelle);
            if (string.IsNullOrWhiteSpace(supplement))
                return false; // libellé non couvert : surcouche générique habituelle.

            // Affichage BILINGUE des libellés de compte hors mode français :
            // le français (langue canonique) suivi de l'équivalent anglais
            // SYSCOHADA entre parenthèses ; en mode pseudo, le suffixe est
            // pseudo-traduit comme repère de vérification visuelle.
            string desired = loc.IsFrench ? libelle : libelle + " (" + supplement + ")";
            // The pseudo check runs after the ternary, so pseudo mode overrides the plain English
            // suffix; the French part of the label is never translated.
            if (loc.IsPseudo)
            {
                desired = libelle + " (" + LocalizationService.ToPseudo(supplement) + ")";
            }

            _isUpdating = true;
            try
            {
                if (!string.Equals(tb.Text, desired, StringComparison.Ordinal))
                    tb.SetCurrentValue(TextBlock.TextProperty, desired);
                // The tooltip is set while _isUpdating is held, so OnToolTipChanged does not
                // record the bilingual tooltip as a new source.
                ToolTip.SetTip(tb, loc.IsFrench
                    ? libelle
                    : (numero + " — " + libelle + " (" + supplement + ")"));
            }
            finally
            {
                _isUpdating = false;
            }
            return true;
        }

        /// <summary>
        /// Ticket C.3 — un TextBlock lié à un produit, un client, un
        /// fournisseur ou une catégorie affiche une valeur saisie par
        /// l'utilisateur lorsqu'il en reprend le texte : la traduire la
        /// corrompt. Retourne true si le texte est une telle valeur.
        /// </summary>
        private static bool IsUserEnteredDataContext(TextBlock tb, string? text)
        {
            switch (tb.DataContext)
            {
                case Mon_Gestionnaire_Pro.Models.Product product:
                    // "Général" as a category is a fixed interface label, so it is left out of the
                    // user-entered check and still translated.
                    return string.Equals(text, product.Name, StringComparison.Ordinal)
                        || string.Equals(text, product.Description, StringComparison.Ordinal)
                        || string.Equals(text, product.Emplacement, StringComparison.Ordinal)
                        || (string.Equals(text, product.Categorie, StringComparison.Ordinal)
                            && !string.Equals(product.Categorie, "Général", StringComparison.OrdinalIgnoreCase));

                case Mon_Gestionnaire_Pro.Models.Customer customer:
                    // A cash customer's name is not counted as user data here, so that name still
                    // goes through the translation table.
                    return (!customer.IsClientComptant && string.Equals(text, customer.Nom, StringComparison.Ordinal))
                        || string.Equals(text, customer.Notes, StringComparison.Ordinal)
                        || string.Equals(text, customer.Adresse, StringComparison.Ordinal);

                case Mon_Gestionnaire_Pro.Models.Supplier supplier:
                    return string.Equals(text, supplier.Name, StringComparison.Ordinal)
                        || string.Equals(text, supplier.Notes, StringComparison.Ordinal)
                        || string.Equals(text, supplier.Adresse, StringComparison.Ordinal);

                case Mon_Gestionnaire_Pro.Models.ProductCategory category:
                    // La racine « Général » reste un libellé de l'interface,
                    // donc traduit ; le nom et le chemin complet des autres
                    // catégories sont des valeurs saisies.
                    if (string.Equals(category.Name, "Général", StringComparison.OrdinalIgnoreCase))
                        return false;
                    return string.Equals(text, category.Name, StringComparison.Ordinal)
                        || string.Equals(text, category.FullName, StringComparison.Ordinal);
            }
            return false;
        }

        private static void OnTextBoxWatermarkChanged(TextBox tb, AvaloniaPropertyChangedEventArgs e)
        {
            if (_isUpdating) return;
            TranslateWatermark(tb, e.NewValue as string);
        }

        private static void TranslateWatermark(TextBox tb, string? incomingWatermark)
        {
            if (string.IsNullOrWhiteSpace(incomingWatermark)) return;

            var loc = LocalizationService.Instance;

            string? source = tb.GetValue(SourceWatermarkProperty);
            string stableSource = incomingWatermark;

            if (!string.IsNullOrEmpty(source))
            {
                string t = loc.TranslateText(source!);
                bool isOurTranslation =
                    string.Equals(incomingWatermark, t, StringComparison.Ordinal) ||
                    string.Equals(incomingWatermark, LocalizationService.ToPseudo(source!), StringComparison.Ordinal) ||
                    string.Equals(incomingWatermark, source, StringComparison.Ordinal);

                if (isOurTranslation)
                {
                    stableSource = source!;
                }
                else
                {
                    tb.SetValue(SourceWatermarkProperty, incomingWatermark);
                }
            }
            else
            {
                tb.SetValue(SourceWatermarkProperty, incomingWatermark);
            }

            string desired = loc.IsFrench ? stableSource : loc.TranslateText(stableSource);
            if (!string.Equals(tb.Watermark, desired, StringComparison.Ordinal))
            {
                _isUpdating = true;
                try
                {
                    // Valeur de traduction du Watermark (placeholder) : jamais
                    // utilisateur, SetCurrentValue évite le mixage IBindingInfo.
                    tb.SetCurrentValue(TextBox.WatermarkProperty, desired);
                }
                finally
                {
                    _isUpdating = false;
                }
            }
        }

        private static void OnContentControlContentChanged(ContentControl cc, AvaloniaPropertyChangedEventArgs e)
        {
            if (_isUpdating) return;
            // Combo and list items are skipped, so item content that comes from data is never
            // rewritten.
            if (cc is ComboBoxItem || cc is ListBoxItem) return;
            if (e.NewValue is string newContent)
            {
                TranslateContentControl(cc, newContent);
            }
        }

        private static void TranslateContentControl(ContentControl cc, string? incomingContent)
        {
            if (string.IsNullOrWhiteSpace(incomingContent) || cc is ComboBoxItem || cc is ListBoxItem) return;

            var loc = LocalizationService.Instance;

            string? source = cc.GetValue(SourceContentProperty);
            string stableSource = incomingContent;

            if (!string.IsNullOrEmpty(source))
            {
                // Un balayage normal du moteur produit exactement
                // TranslateText(source) ou ToPseudo(source) : dans ce cas la
                // source stable est conservée. Tout autre contenu entrant est
                // une nouvelle source légitime.
                string t = loc.TranslateText(source!);
                bool isOurTranslation =
                    string.Equals(incomingContent, t, StringComparison.Ordinal) ||
                    string.Equals(incomingContent, LocalizationService.ToPseudo(source!), StringComparison.Ordinal) ||
                    string.Equals(incomingContent, source, StringComparison.Ordinal);

                if (isOurTranslation)
                {
                    stableSource = source!;
                }
                else
                {
                    cc.SetValue(SourceContentProperty, incomingContent);
                }
            }
            else
            {
                cc.SetValue(SourceContentProperty, incomingContent);
            }

            string desired = loc.IsFrench ? stableSource : loc.TranslateText(stableSource);
            if (!string.Equals(cc.Content as string, desired, StringComparison.Ordinal))
            {
                _isUpdating = true;
                try
                {
                    // Valeur de traduction calculée (Content) : jamais la source,
                    // jamais utilisateur — SetCurrentValue (cf. TranslateTextBlock).
                    cc.SetCurrentValue(ContentControl.ContentProperty, desired);
                }
                finally
                {
                    _isUpdating = false;
                }
            }
        }

        private static void OnHeaderChanged(HeaderedContentControl hcc, AvaloniaPropertyChangedEventArgs e)
        {
            if (_isUpdating) return;
            if (e.NewValue is string newHeader && !string.IsNullOrWhiteSpace(newHeader))
            {
                var loc = LocalizationService.Instance;

                string? source = hcc.GetValue(SourceTitleProperty);
                string stableSource = newHeader;

                // Unlike the TextBlock, Watermark and Content paths, incoming text equal to the
                // stored source is not matched here and is simply stored again; the result is the
                // same.
                if (!string.IsNullOrEmpty(source))
                {
                    string t = loc.TranslateText(source!);
                    bool isOurTranslation =
                        string.Equals(newHeader, t, StringComparison.Ordinal) ||
                        string.Equals(newHeader, LocalizationService.ToPseudo(source!), StringComparison.Ordinal);

                    if (isOurTranslation)
                    {
                        stableSource = source!;
                    }
                    else
                    {
                        hcc.SetValue(SourceTitleProperty, newHeader);
                    }
                }
                else
                {
                    hcc.SetValue(SourceTitleProperty, newHeader);
                }

                string desired = loc.IsFrench ? stableSource : loc.TranslateText(stableSource);
                if (!string.Equals(hcc.Header as string, desired, StringComparison.Ordinal))
                {
                    _isUpdating = true;
                    try
                    {
                        // Valeur de traduction du Header : jamais la source,
                        // jamais utilisateur — SetCurrentValue (cf. TranslateTextBlock).
                        hcc.SetCurrentValue(HeaderedContentControl.HeaderProperty, desired);
                    }
                    finally
                    {
                        _isUpdating = false;
                    }
                }
            }
        }

        private static void OnWindowTitleChanged(Window w, AvaloniaPropertyChangedEventArgs e)
        {
            if (_isUpdating) return;
            // Any window whose title changes is registered, so later language switches refresh it
            // even when it is not in the desktop Windows list.
            RegisterRoot(w);
            TranslateWindowTitle(w, e.NewValue as string);
        }

        private static void TranslateWindowTitle(Window w, string? incomingTitle)
        {
            if (string.IsNullOrWhiteSpace(incomingTitle)) return;

            var loc = LocalizationService.Instance;

            string? source = w.GetValue(SourceTitleProperty);
            string stableSource = incomingTitle;

            if (!string.IsNullOrEmpty(source))
            {
                string t = loc.TranslateText(source!);
                bool isOurTranslation =
                    string.Equals(incomingTitle, t, StringComparison.Ordinal) ||
                    string.Equals(incomingTitle, LocalizationService.ToPseudo(source!), StringComparison.Ordinal);

                if (isOurTranslation)
                {
                    stableSource = source!;
                }
                else
                {
                    w.SetValue(SourceTitleProperty, incomingTitle);
                }
            }
            else
            {
                w.SetValue(SourceTitleProperty, incomingTitle);
            }

            string desired = loc.IsFrench ? stableSource : loc.TranslateText(stableSource);
            if (!string.Equals(w.Title, desired, StringComparison.Ordinal))
            {
                _isUpdating = true;
                try
                {
                    // Valeur de traduction du Title : jamais la source, jamais
                    // utilisateur — SetCurrentValue (cf. TranslateTextBlock).
                    w.SetCurrentValue(Window.TitleProperty, desired);
                }
                finally
                {
                    _isUpdating = false;
                }
            }
        }

        private static void OnToolTipChanged(AvaloniaObject obj, AvaloniaPropertyChangedEventArgs e)
        {
            if (_isUpdating) return;
            if (e.NewValue is string newTip)
            {
                TranslateToolTip(obj, newTip);
            }
        }

        private static void TranslateToolTip(AvaloniaObject obj, string? incomingTip)
        {
            if (string.IsNullOrWhiteSpace(incomingTip)) return;

            var loc = LocalizationService.Instance;

            string? source = obj.GetValue(SourceToolTipProperty);
            string stableSource = incomingTip;

            if (!string.IsNullOrEmpty(source))
            {
                string t = loc.TranslateText(source!);
                bool isOurTranslation =
                    string.Equals(incomingTip, t, StringComparison.Ordinal) ||
                    string.Equals(incomingTip, LocalizationService.ToPseudo(source!), StringComparison.Ordinal);

                if (isOurTranslation)
                {
                    stableSource = source!;
                }
                else
                {
                    obj.SetValue(SourceToolTipProperty, incomingTip);
                }
            }
            else
            {
                obj.SetValue(SourceToolTipProperty, incomingTip);
            }

            string desired = loc.IsFrench ? stableSource : loc.TranslateText(stableSource);
            // Only a Control can carry a tooltip through SetTip; other objects keep only the
            // stored source.
            if (obj is Control ctl && !string.Equals(ToolTip.GetTip(ctl) as string, desired, StringComparison.Ordinal))
            {
                _isUpdating = true;
                try
                {
                    ToolTip.SetTip(ctl, desired);
                }
                finally
                {
                    _isUpdating = false;
                }
            }
        }
    }
}
