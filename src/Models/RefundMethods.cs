namespace Mon_Gestionnaire_Pro.Models
{
    /// <summary>
    /// Valeurs possibles de la méthode de remboursement — centralisées pour éviter
    /// les typos divergentes.
    /// </summary>
    public static class RefundMethods
    {
        /// <summary>
        /// Persisted as these literal strings; renaming one orphans existing refunds.
        /// </summary>
        public const string Cash = "Espèces";
        public const string MobileMoney = "Mobile Money";
        public const string BankTransfer = "Virement bancaire";
        public const string Cheque = "Chèque";

        /// <summary>
        /// Any list of choices built from this array follows this order.
        /// </summary>
        public static readonly string[] All =
            { Cash, MobileMoney, BankTransfer, Cheque };
    }
}
