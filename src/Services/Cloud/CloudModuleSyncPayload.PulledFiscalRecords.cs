/*
 * Applies module records pulled from the cloud to the local database: sale certifications,
 * credit-note certifications and customer fiscal categories. Each record is routed by its
 * ModuleType string, and types not listed are skipped. Matched entities are changed in the tracked
 * context, and a single save runs at the end, only when something changed.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Mon_Gestionnaire_Pro.Data;
using Mon_Gestionnaire_Pro.Models;
using Mon_Gestionnaire_Pro.Services.Cloud;
using Mon_Gestionnaire_Pro.Services.Fiscal;

namespace Mon_Gestionnaire_Pro.Services.Cloud;

/// <summary>Envoi / réception des modules sensibles (JSON District).</summary>
internal static partial class CloudModuleSyncPayload
{
    public static async Task<int> ApplyPulledAsync(
        AppDbContext db,
        List<CloudPulledModuleRecordDto> records,
        CancellationToken ct)
    {
        var applied = 0;
        // Records with an empty payload, a missing key or no matching local row are skipped
        // without counting.
        foreach (var rec in records)
        {
            switch (rec.ModuleType)
            {
                case "SaleFiscalCertification":
                    {
                        var dto = Deserialize<SaleFiscalPayload>(rec.PayloadJson);
                        if (dto == null || string.IsNullOrWhiteSpace(dto.SaleUid) ||
                            string.IsNullOrWhiteSpace(dto.Numero)) break;
                        var sale = await db.Sales.Include(s => s.Lines)
                            .FirstOrDefaultAsync(s => s.SaleUid == dto.SaleUid, ct);
                        // Because && binds tighter than ||, a sale already marked certified but
                        // lacking an invoice id is still overwritten here.
                        if (sale == null || sale.FiscalStatut == "Certifiée" && sale.FiscalInvoiceId != null) break;
                        sale.FiscalStatut = "Certifiée";
                        sale.FiscalSysteme = dto.Systeme;
                        sale.FiscalEnvironnement = dto.Environnement;
                        sale.FiscalNumero = dto.Numero;
                        sale.FiscalQr = dto.Qr;
                        sale.FiscalSceau = dto.Sceau;
                        // The certification time arrives in UTC and is stored in local time.
                        sale.FiscalDate = dto.CertifieeUtc.ToLocalTime();
                        sale.FiscalErreur = null;
                        sale.FiscalInvoiceId = dto.InvoiceId;
                        if (dto.Items is { Count: > 0 })
                        {
                            // Items point at sale lines by position in Id order; with line Ids 7,
                            // 9 and 12, LineIndex 1 maps to Id 9.
                            var lines = sale.Lines.OrderBy(l => l.Id).ToList();
                            // Out-of-range indexes are dropped silently. When Items is null or
                            // empty, the existing FiscalItemsJson is left as it was.
                            var certified = dto.Items
                                .Where(i => i.LineIndex >= 0 && i.LineIndex < lines.Count)
                                .Select(i => new FiscalCertifiedItem(
                                    lines[i.LineIndex].Id, i.ItemId, i.Quantity))
                                .ToList();
                            sale.FiscalItemsJson = JsonSerializer.Serialize(certified);
                        }

                        applied++;
                        break;
                    }
                case "CreditNoteFiscalCertification":
                    {
                        var dto = Deserialize<CreditNoteFiscalPayload>(rec.PayloadJson);
                        if (dto == null || string.IsNullOrWhiteSpace(dto.CreditNoteUid) ||
                            string.IsNullOrWhiteSpace(dto.Numero)) break;
                        var cn = await db.CreditNotes.FirstOrDefaultAsync(c => c.CreditNoteUid == dto.CreditNoteUid, ct);
                        // Unlike sales, any credit note already marked certified is skipped,
                        // whatever its other fields hold.
                        if (cn == null || cn.FiscalStatut == "Certifiée") break;
                        cn.FiscalStatut = "Certifiée";
                        cn.FiscalSysteme = dto.Systeme;
                        cn.FiscalEnvironnement = dto.Environnement;
                        cn.FiscalNumero = dto.Numero;
                        cn.FiscalQr = dto.Qr;
                        cn.FiscalDate = dto.CertifieeUtc.ToLocalTime();
                        cn.FiscalErreur = null;
                        applied++;
                        break;
                    }
                case "CustomerFiscalProfile":
                    {
                        var dto = Deserialize<CustomerFiscalPayload>(rec.PayloadJson);
                        if (dto == null || string.IsNullOrWhiteSpace(dto.CustomerUid)) break;
                        var c = await db.Customers.FirstOrDefaultAsync(x => x.CustomerUid == dto.CustomerUid, ct);
                        // A category not found in FiscalTemplates.All becomes null, so the
                        // customer's existing category is cleared rather than kept.
                        var cat = FiscalTemplates.All.Contains(dto.Categorie ?? string.Empty)
                            ? dto.Categorie
                            : null;
                        // The record counts only when the stored value actually changes.
                        if (c != null && c.CategorieFiscale != cat)
                        {
                            c.CategorieFiscale = cat;
                            applied++;
                        }

                        break;
                    }
            }
        }

        // The return value is the number of records that changed an entity, not the number of
        // records received.
        if (applied > 0)
            await db.SaveChangesAsync(ct);
        return applied;
    }
}
