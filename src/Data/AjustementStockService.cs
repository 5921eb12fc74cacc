using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Data;

/// <summary>
/// Correspondance en base des ajustements de stock (AJ-AAAA-NNNN).
/// </summary>
public static class AjustementStockService
{
    /// <summary>
    /// Numéro unique ; un article, un n° de série ou un utilisateur cité par un ajustement ne peut
    /// pas disparaître de l'historique (l'utilisateur supprimé est seulement détaché).
    /// </summary>
    public static void Configurer(EntityTypeBuilder<StockAdjustment> e)
    {
        e.Property(a => a.Numero).IsRequired();
        e.Property(a => a.Motif).IsRequired();
        e.HasIndex(a => a.Numero).IsUnique();
        e.HasIndex(a => a.Date);
        e.HasIndex(a => new { a.ProductId, a.Date });
        e.HasOne(a => a.Product).WithMany().HasForeignKey(a => a.ProductId).OnDelete(DeleteBehavior.Restrict);
        e.HasOne(a => a.SerialNumber).WithMany().HasForeignKey(a => a.SerialNumberId).OnDelete(DeleteBehavior.Restrict);
        e.HasOne(a => a.InventoryCount).WithMany().HasForeignKey(a => a.InventoryCountId).OnDelete(DeleteBehavior.SetNull);
        e.HasOne(a => a.User).WithMany().HasForeignKey(a => a.UserId).OnDelete(DeleteBehavior.SetNull);
    }
}
