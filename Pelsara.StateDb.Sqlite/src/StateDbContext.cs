/*
 * Maps variants and their gene rows for Entity Framework Core: a variant owns a list of genes,
 * each gene row is keyed by its variant's id plus an index, and removing a variant removes its
 * genes too.
 */
using Microsoft.EntityFrameworkCore;

namespace Pelsara.StateDb.Sqlite
{
    public class StateDbContext(DbContextOptions<StateDbContext> options) : DbContext(options)
    {
        public DbSet<CatletSpecificationVersionVariantGene> CatletSpecificationVersionVariantGenes => Set<CatletSpecificationVersionVariantGene>();

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Variants have no set of their own on this context; this configuration puts them in
            // the model, with Id as their key by convention.
            modelBuilder.Entity<CatletSpecificationVersionVariant>()
                .HasMany(v => v.Genes)
                .WithOne()
                .HasForeignKey(g => g.SpecificationVersionVariantId)
                .OnDelete(DeleteBehavior.Cascade);
            // A gene index may repeat across variants but not within one variant.
            modelBuilder.Entity<CatletSpecificationVersionVariantGene>()
                .HasKey(g => new { g.SpecificationVersionVariantId, g.UniqueGeneIndex });
        }
    }

    public class CatletSpecificationVersionVariant
    {
        public Guid Id { get; set; }
        public List<CatletSpecificationVersionVariantGene> Genes { get; set; } = [];
    }

    public class CatletSpecificationVersionVariantGene
    {
        public Guid SpecificationVersionVariantId { get; set; }
        public int UniqueGeneIndex { get; set; }
        public Guid GeneId { get; set; }
        public string? GeneSetName { get; set; }
        public string? GeneSetCatalogId { get; set; }
        public int GeneType { get; set; }
        public string GeneName { get; set; } = "";
    }
}
