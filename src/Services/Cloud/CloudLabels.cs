/*
 * Turns event type codes into French display labels; a code with no label is passed back as it is.
 */
namespace Mon_Gestionnaire_Pro.Services.Cloud
{
    public static class CloudLabels
    {
        /// <summary>
        /// Exact, case-sensitive match: "sale.completed" gives "Vente", while an unlisted code such
        /// as "sale.refunded" falls to the discard arm and comes back unchanged, so nothing throws;
        /// a null type also reaches the discard arm and returns null.
        /// </summary>
        public static string EventType(string type) => type switch
        {
            "sale.completed" => "Vente",
            "sale.cancelled" => "Vente annulée",
            "credit_note.issued" => "Avoir / retour",
            "customer_payment.received" => "Encaissement client",
            "supplier_payment.made" => "Règlement fournisseur",
            "purchase.received" => "Réception d'achat",
            "stock.adjusted" => "Ajustement de stock",
            "inventory.validated" => "Inventaire validé",
            "cash_session.opened" => "Ouverture de caisse",
            "cash_movement.recorded" => "Mouvement de caisse",
            "cash_session.closed" => "Clôture de caisse",
            "misc_operation.validated" => "Opération diverse",
            "misc_operation.cancelled" => "Opération diverse annulée",
            "company.declared" => "Informations de l'entreprise",
            _ => type
        };
    }
}
