/*
 * Text box for a decimal amount that shows the value in French grouped form and keeps Value in
 * step with the text. Typed input is filtered in OnTextInput, then each Text change is parsed by
 * TryParse, floored at Minimum and pushed to Value. Changes to Value, Decimals or IsEnabled are
 * written back through Format by UpdateText only while the box is unfocused or disabled, and
 * losing focus always rewrites the text.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using System;
using System.Globalization;
using System.Linq;

namespace Mon_Gestionnaire_Pro.Common
{
    // Champ montant : affichage groupé à la française, saisie filtrée
    // et valeur mise à jour à chaque frappe.
    public class AmountTextBox : TextBox
    {
        public static readonly StyledProperty<decimal> ValueProperty =
            AvaloniaProperty.Register<AmountTextBox, decimal>(nameof(Value), 0m, defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

        /// <summary>
        /// Number of fraction digits kept by parsing and shown by formatting; 0 rounds to whole
        /// units.
        /// </summary>
        public static readonly StyledProperty<int> DecimalsProperty =
            AvaloniaProperty.Register<AmountTextBox, int>(nameof(Decimals), 0);

        // Plancher appliqué à la valeur saisie avant de la transmettre au binding.
        public static readonly StyledProperty<decimal> MinimumProperty =
            AvaloniaProperty.Register<AmountTextBox, decimal>(nameof(Minimum), 0m);

        /// <summary>
        /// True only while UpdateText writes Text, so OnPropertyChanged skips parsing its own
        /// formatted output.
        /// </summary>
        private bool _updatingText;

        public AmountTextBox()
        {
            HorizontalContentAlignment = HorizontalAlignment.Right;
            // Fills the text as "0" from the default Value before any binding applies.
            UpdateText();
        }

        /// <summary>
        /// Reuses the standard TextBox theme, since a subclass would otherwise look for styles
        /// keyed to its own type.
        /// </summary>
        protected override Type StyleKeyOverride => typeof(TextBox);

        public decimal Value
        {
            get => GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public int Decimals
        {
            get => GetValue(DecimalsProperty);
            set => SetValue(DecimalsProperty, value);
        }

        public decimal Minimum
        {
            get => GetValue(MinimumProperty);
            set => SetValue(MinimumProperty, value);
        }

        public static string Format(decimal value, int decimals = 0)
        {
            // Fraction digits are optional: Format(1234567.5m, 2) gives "1 234 567,5", with no
            // trailing zero.
            var format = decimals > 0 ? "#,0." + new string('#', decimals) : "#,0";
            // French grouping may use a narrow or a regular no-break space; both become a plain
            // space.
            return value.ToString(format, French).Replace('\u202F', ' ').Replace('\u00A0', ' ');
        }

        public static bool TryParse(string? text, int decimals, out decimal value)
        {
            value = 0;
            var normalized = new string((text ?? string.Empty).Where(c =>
                char.IsDigit(c) || c == ',' || c == '.' || c == '-').ToArray());
            if (normalized.Length == 0)
                return true;

            if (decimals == 0)
            {
                normalized = normalized.Replace(',', '.');
                var lastDot = normalized.LastIndexOf('.');
                // With no fixed decimals, a last separator followed by one or two digits is read
                // as the decimal point and any other as grouping: "1.234" gives 1234, while "12,5"
                // becomes 12.5 and is then rounded to 13.
                bool looksLikeDecimal = lastDot > 0 && normalized.Length - lastDot - 1 is 1 or 2;
                normalized = looksLikeDecimal
                    ? normalized[..lastDot].Replace(".", string.Empty) + normalized[lastDot..]
                    : normalized.Replace(".", string.Empty);
            }
            else
            {
                normalized = normalized.Replace(',', '.');
                var lastDot = normalized.LastIndexOf('.');
                // Only the last separator is kept as the decimal point: "1.234.567,891" becomes
                // 1234567.891, then 1234567.89 with two decimals.
                if (lastDot >= 0)
                    normalized = normalized[..lastDot].Replace(".", string.Empty) + normalized[lastDot..];
            }

            if (!decimal.TryParse(
                    normalized,
                    NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign,
                    CultureInfo.InvariantCulture,
                    out value))
                return false;

            value = decimal.Round(value, decimals, MidpointRounding.AwayFromZero);
            return true;
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == ValueProperty || change.Property == DecimalsProperty
                || change.Property == IsEnabledProperty)
            {
                // While the user is typing, the text is left alone so partial input is not
                // rewritten mid-edit.
                if (!IsFocused || !IsEnabled)
                    UpdateText();
            }
            else if (change.Property == TextProperty && !_updatingText
                     && TryParse(Text, Decimals, out var parsed))
            {
                // Text below Minimum still sets Value to Minimum, while the typed text stays until
                // focus leaves.
                var effective = Math.Max(Minimum, parsed);
                if (effective != Value)
                    SetCurrentValue(ValueProperty, effective);
            }
        }

        protected override void OnLostFocus(FocusChangedEventArgs e)
        {
            base.OnLostFocus(e);
            // Replaces the typed text with the formatted form, e.g. "1234,5" with Decimals 0 shows
            // "1 235".
            UpdateText();
        }

        protected override void OnGotFocus(FocusChangedEventArgs e)
        {
            base.OnGotFocus(e);
            // Un « 0 » est sélectionné pour que la saisie le remplace
            // au lieu de s'insérer devant.
            if (Value == 0)
                SelectAll();
        }

        protected override void OnTextInput(TextInputEventArgs e)
        {
            // Toute la chaîne doit être recevable : un collage mixte
            // (chiffres + lettres) est refusé en bloc ; le signe moins
            // n'est admis que si le minimum est négatif.
            if (e.Text is not null && e.Text.Any(c =>
                (!char.IsDigit(c) && c != ' ' && c != ',' && c != '.') &&
                !(c == '-' && Minimum < 0)))
            {
                e.Handled = true;
                return;
            }
            base.OnTextInput(e);
        }

        private void UpdateText()
        {
            _updatingText = true;
            try { SetCurrentValue(TextProperty, Format(Value, Decimals)); }
            finally { _updatingText = false; }
        }

        private static readonly CultureInfo French = CultureInfo.GetCultureInfo("fr-FR");
    }
}
