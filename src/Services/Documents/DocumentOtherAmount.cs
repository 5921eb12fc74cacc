namespace Mon_Gestionnaire_Pro.Services.Documents;

/// <summary>An extra amount shown beside the payment (its label, else its payment type).</summary>
public class DocumentOtherAmount
{
    public string Type { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public decimal Amount { get; set; }
}
