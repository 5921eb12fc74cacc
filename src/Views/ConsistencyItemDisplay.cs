/*
 * Holds display-ready strings for one row and derives a symbol and green or red brushes from the
 * IsConforme flag.
 */
using Avalonia.Media;

namespace Mon_Gestionnaire_Pro.Views
{
    public class ConsistencyItemDisplay
    {
        public string Titre            { get; set; } = string.Empty;
        public string Description      { get; set; } = string.Empty;
        public string ValeurComptableDisplay { get; set; } = string.Empty;
        public string ValeurMetierDisplay    { get; set; } = string.Empty;
        public string EcartDisplay     { get; set; } = string.Empty;
        /// <summary>
        /// The only input to the four computed members below; the class raises no change
        /// notifications, so changing it after binding does not refresh them.
        /// </summary>
        public bool   IsConforme       { get; set; }

        public string StatusIcon   => IsConforme ? "✓" : "✗";
        public IBrush StatusColor  => IsConforme ? Brush.Parse("#15803D") : Brush.Parse("#DC2626");
        public IBrush EcartBg      => IsConforme ? Brush.Parse("#DCFCE7") : Brush.Parse("#FEE2E2");
        /// <summary>
        /// Uses the same colors as StatusColor.
        /// </summary>
        public IBrush EcartFg      => IsConforme ? Brush.Parse("#15803D") : Brush.Parse("#DC2626");
    }
}
