namespace Mon_Gestionnaire_Pro.Services.Cloud;

/// <summary>Index des produits du cloud lu page par page : par identifiant, pages brutes, total,
/// et si la lecture a échoué en route.</summary>
public sealed record CloudRemoteProductIndex(
    Dictionary<string, CloudPulledProductDto> Index,
    List<List<CloudPulledProductDto>> Pages,
    int TotalCount,
    bool CacheFailed);
