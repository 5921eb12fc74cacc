namespace Mon_Gestionnaire_Pro.Services.Fiscal;

/// <summary>
/// Plateforme de certification fiscale (e-facturation DGI) : FNE, e-MECeF.
/// Obtenu par <see cref="FiscalProviders.For"/>.
/// </summary>
public interface IFiscalProvider
{
    /// <summary>Code du système (FNE, EMECEF).</summary>
    string SystemCode { get; }

    /// <summary>Vrai si la plateforme certifie les factures d'avoir.</summary>
    bool SupportsRefunds { get; }

    /// <summary>Teste l'URL, la clé d'API et l'identifiant contribuable.</summary>
    Task<FiscalConnectionResult> TestConnectionAsync(string baseUrl, string apiKey, string taxpayerId, CancellationToken ct = default);

    /// <summary>Certifie une facture de vente.</summary>
    Task<FiscalCertification> CertifyAsync(string baseUrl, string apiKey, FiscalInvoice invoice, CancellationToken ct = default);

    /// <summary>Certifie un avoir sur une facture certifiée.</summary>
    Task<FiscalCertification> RefundAsync(string baseUrl, string apiKey, FiscalRefund refund, CancellationToken ct = default);
}
