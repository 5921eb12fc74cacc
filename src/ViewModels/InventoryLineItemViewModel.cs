/*
 * Presents one inventory count line for display and entry. It wraps a row, seeds editable quantity
 * and comment text from it, and turns the row's status, counted quantity, theoretical stock, gap
 * and values into display strings and colours. A flag fixed at construction masks every
 * theoretical figure with bullets.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Mon_Gestionnaire_Pro.Common;
using Mon_Gestionnaire_Pro.Services;

namespace Mon_Gestionnaire_Pro.ViewModels
{
    /// <summary>
    /// Une ligne du grand livre d'inventaire à l'écran, avec sa saisie
    /// (quantité / commentaire).
    /// </summary>
    public partial class InventoryLineItemViewModel : ObservableObject
    {
        /// <summary>Données sous-jacentes de la ligne.</summary>
        public InventoryLineRow Row { get; }

        /// <summary>
        /// When false, the theoretical stock, gap, unit cost and value displays all show bullets
        /// instead of figures.
        /// </summary>
        private readonly bool _showTheoretical;

        [ObservableProperty]
        private string _quantiteInput;

        [ObservableProperty]
        private string _commentaire;

        public InventoryLineItemViewModel(InventoryLineRow row, bool showTheoretical)
        {
            Row = row;
            _showTheoretical = showTheoretical;
            // Starts from the stored counted quantity formatted with Qty.Format, or from empty
            // text when the line has no counted quantity yet.
            _quantiteInput = row.QuantiteComptee.HasValue
                ? Qty.Format(row.QuantiteComptee.Value)
                : string.Empty;
            _commentaire = row.Commentaire ?? string.Empty;
        }

        public int ProductId => Row.ProductId;
        public int? VariantId => Row.VariantId;
        public string Name => Row.Name;
        public string Reference => Row.Reference;
        public string Emplacement => Row.EmplacementDisplay;
        public bool IsSerial => Row.TracksSerialNumbers;
        /// <summary>
        /// Exactly one of IsSerial and IsQuantity is true, so the view can pick either
        /// serial-number entry or quantity entry.
        /// </summary>
        public bool IsQuantity => !Row.TracksSerialNumbers;
        public bool IsLots => Row.TracksLots;

        public string Statut => Row.Statut;
        /// <summary>
        /// Any status other than the two known ones falls back to neutral grey, here and in
        /// StatutFg.
        /// </summary>
        public string StatutBg => Row.Statut switch
        {
            "Compté" => "#DCFCE7",
            "À recompter" => "#FFEDD5",
            _ => "#F1F5F9"
        };
        public string StatutFg => Row.Statut switch
        {
            "Compté" => "#15803D",
            "À recompter" => "#C2410C",
            _ => "#64748B"
        };

        /// <summary>« 12 » une fois compté, ou « — » en attente.</summary>
        public string CompteDisplay => Row.EstCompte
            ? Qty.Format(Row.QuantiteComptee!.Value)
            : "—";

        /// <summary>Libellé de la saisie par numéros de série.</summary>
        public string SerialCountDisplay => Row.EstCompte
            ? Qty.Format(Row.QuantiteComptee ?? 0m) + " numéro(s) lu(s)"
            : "Lisez chaque numéro de série";

        /// <summary>
        /// Uncounted lines show a dash even when figures are visible, so the expected stock appears
        /// only once the line is counted.
        /// </summary>
        public string TheoriqueDisplay => _showTheoretical
            ? (Row.EstCompte ? Qty.Format(Row.StockTheorique) : "—")
            : "•••";

        public string EcartDisplay => _showTheoretical
            ? (Row.EstCompte ? Qty.Signed(Row.Ecart) : "—")
            : "•••";

        /// <summary>
        /// Grey when figures are hidden, the line is uncounted or the gap is zero; otherwise green
        /// for a surplus and red for a shortage, e.g. Ecart -3 gives red.
        /// </summary>
        public string EcartColor => !_showTheoretical || !Row.EstCompte || Row.Ecart == 0m
            ? "#64748B"
            : Row.Ecart > 0 ? "#15803D" : "#DC2626";

        /// <summary>
        /// Unit cost is rounded to whole units before formatting, e.g. 1234.6 becomes 1235.
        /// </summary>
        public string PumpDisplay => _showTheoretical
            ? AppConfig.FormatAmount(System.Math.Round(Row.CoutUnitaire, 0))
            : "•••";

        public string ValeurDisplay => _showTheoretical
            ? (Row.EstCompte ? AppConfig.FormatAmount(Row.ValeurEcart) : "—")
            : "•••";

        /// <summary>Écart valorisé au-delà du seuil et sans commentaire.</summary>
        public bool NeedsComment =>
            Row.EstCompte
            && System.Math.Abs(Row.ValeurEcart) > AppConfig.InventoryGapToJustify
            && string.IsNullOrWhiteSpace(Row.Commentaire);

        /// <summary>
        /// NeedsComment holds only for a counted line whose absolute gap value strictly exceeds
        /// AppConfig.InventoryGapToJustify and whose row comment is blank; a gap value equal to the
        /// threshold needs no comment.
        /// </summary>
        public string CommentHint => NeedsComment
            ? "Commentaire obligatoire (écart au-dessus du seuil)"
            : "Commentaire";
    }
}
