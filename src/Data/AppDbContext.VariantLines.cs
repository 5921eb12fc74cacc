/*
 * Maps an IVariantLine entity to its ProductVariant through VariantId, with no collection on the
 * variant side and an index on VariantId.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Mon_Gestionnaire_Pro.Models;

namespace Mon_Gestionnaire_Pro.Data
{
    public partial class AppDbContext : DbContext
    {
        private static void ConfigureVariantLine<T>(ModelBuilder modelBuilder)
            where T : class, Mon_Gestionnaire_Pro.Models.IVariantLine
            => modelBuilder.Entity<T>(ConfigureVariantLine);

        private static void ConfigureVariantLine<T>(Microsoft.EntityFrameworkCore.Metadata.Builders.EntityTypeBuilder<T> e)
            where T : class, Mon_Gestionnaire_Pro.Models.IVariantLine
        {
            // Restrict refuses deleting a variant that lines still reference instead of cascading
            // or nulling them.
            e.HasOne(l => l.Variant).WithMany().HasForeignKey(l => l.VariantId).OnDelete(DeleteBehavior.Restrict);
            e.HasIndex(l => l.VariantId);
        }
    }
}
