namespace Mon_Gestionnaire_Pro.Services.Documents;

/// <summary>The watermark word a document carries, if any (first match wins).</summary>
public static class DocumentWatermark
{
    /// <summary>
    /// Training always stamps; cancelled, draft, pro forma and paid each need their setting;
    /// paid is only considered when <paramref name="includePaid"/> is set.
    /// </summary>
    public static string? GetText(DocumentModel model, bool includePaid)
    {
        if (model.IsFormation) return "FORMATION";
        if (model.IsCancelled && model.Settings.ShowWatermarkCancelled) return "ANNULÉ";
        if (model.IsDraft && model.Settings.ShowWatermarkDraft) return "BROUILLON";
        if (model.IsProforma && model.Settings.ShowWatermarkProforma) return "PROFORMA";
        if (includePaid && model.IsPaid && model.Settings.ShowWatermarkPaid) return "PAYÉ";
        return null;
    }
}
