namespace Mon_Gestionnaire_Pro.Services.Cloud;

/// <summary>Rapport d'une passe d'envoi de la boîte d'envoi.</summary>
public sealed class SendReport
{
    public int Batches { get; set; }
    public int Sent { get; set; }
    public int Acknowledged { get; set; }
    public int Rejected { get; set; }
    public long AckedUpTo { get; set; }
    public List<SeqRangeDto> Missing { get; set; } = new();
}
