/*
 * Runs the StateDbContext migrations against a real SQLite file in a fresh temp directory and
 * checks the resulting schema through EF Core. A variant round-trips with its genes. A second gene
 * reusing a UniqueGeneIndex in the same variant is refused. Deleting variants removes their genes.
 * Migrating down to "0" leaves no tables except EF's own. Each test migrates and stores a two-gene
 * variant with one context, then inspects the database with a second, so the checks read stored
 * rows rather than tracked entities.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Pelsara.StateDb.Sqlite;

namespace Pelsara.Tests;

public sealed class StateDbMigrationTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance per test, so each test gets its own directory and
    /// database file.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("pelsara-statedb-").FullName;

    private StateDbContext NewContext() => new(new DbContextOptionsBuilder<StateDbContext>()
        .UseSqlite($"Data Source={Path.Combine(_dir, "state.db")}").Options);

    private static CatletSpecificationVersionVariantGene Gene(int index, string name) =>
        new() { UniqueGeneIndex = index, GeneId = Guid.NewGuid(), GeneSetName = "set", GeneType = 1, GeneName = name };

    private Guid MigrateAndStoreVariant()
    {
        var variant = new CatletSpecificationVersionVariant { Id = Guid.NewGuid(), Genes = [Gene(0, "a"), Gene(1, "b")] };
        using var db = NewContext();
        // Migrate must run before Add, since SaveChanges needs the tables to exist.
        db.Database.Migrate();
        db.Add(variant);
        db.SaveChanges();
        return variant.Id;
    }

    [Fact]
    public void Migrated_database_stores_a_variant_with_its_genes()
    {
        var id = MigrateAndStoreVariant();

        using var db = NewContext();
        var variant = db.Set<CatletSpecificationVersionVariant>().Include(v => v.Genes).Single();
        Assert.Equal(id, variant.Id);
        Assert.Equal(["a", "b"], variant.Genes.OrderBy(g => g.UniqueGeneIndex).Select(g => g.GeneName));
    }

    [Fact]
    public void Duplicate_gene_index_in_a_variant_is_refused()
    {
        var id = MigrateAndStoreVariant();

        using var db = NewContext();
        // Index 1 is already used by gene "b" of the same variant, so the database's uniqueness
        // rule makes SaveChanges throw.
        var gene = Gene(1, "dup");
        gene.SpecificationVersionVariantId = id;
        db.Add(gene);
        Assert.Throws<DbUpdateException>(() => db.SaveChanges());
    }

    [Fact]
    public void Deleting_a_variant_deletes_its_genes()
    {
        MigrateAndStoreVariant();

        using var db = NewContext();
        // ExecuteDelete issues the delete in SQL without loading entities, so the genes can only
        // disappear through the database's own cascade.
        db.Set<CatletSpecificationVersionVariant>().ExecuteDelete();
        Assert.Equal(0, db.CatletSpecificationVersionVariantGenes.Count());
    }

    [Fact]
    public void Migrating_down_to_zero_drops_the_tables()
    {
        MigrateAndStoreVariant();

        using var db = NewContext();
        db.GetService<IMigrator>().Migrate("0");
        // substr(name, 1, 4) skips tables whose names start with "__EF", which is where the
        // migrations history lives after migrating down.
        var tables = db.Database.SqlQueryRaw<string>(
            "SELECT name AS Value FROM sqlite_master WHERE type = 'table' AND substr(name, 1, 4) <> '__EF'").ToList();
        Assert.Empty(tables);
    }

    public void Dispose()
    {
        // Clearing the pools closes pooled connections that still hold the file, so the recursive
        // delete can remove the directory.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, true);
    }
}
