namespace Mon_Gestionnaire_Pro.Services;

/// <summary>
/// Facture soldée (en tout ou partie) par un encaissement client : montant affecté et reste
/// à payer après le règlement.
/// </summary>
public class PaymentAllocatedSaleItem
{
    public int SaleId { get; set; }
    public string SaleNumero { get; set; } = string.Empty;
    public DateTime DateVente { get; set; }
    public decimal MontantTotal { get; set; }
    public decimal MontantAffecte { get; set; }
    public decimal ResteApres { get; set; }
}
