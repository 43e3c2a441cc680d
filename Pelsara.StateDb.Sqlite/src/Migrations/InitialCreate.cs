/*
 * Entity Framework Core migration that builds the initial SQLite schema: a variant table keyed by
 * a Guid, and a gene table whose rows point back to a variant. Up creates the parent table before
 * the child so the foreign key has a target, and Down removes them in reverse order.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Pelsara.StateDb.Sqlite.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // SQLite has no native Guid type, so the key is stored as TEXT.
            migrationBuilder.CreateTable(
                name: "CatletSpecificationVersionVariant",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table => table.PrimaryKey("PK_CatletSpecificationVersionVariant", x => x.Id));

            migrationBuilder.CreateTable(
                name: "CatletSpecificationVersionVariantGenes",
                columns: table => new
                {
                    SpecificationVersionVariantId = table.Column<Guid>(type: "TEXT", nullable: false),
                    UniqueGeneIndex = table.Column<int>(type: "INTEGER", nullable: false),
                    GeneId = table.Column<Guid>(type: "TEXT", nullable: false),
                    GeneSetName = table.Column<string>(type: "TEXT", nullable: true),
                    GeneSetCatalogId = table.Column<string>(type: "TEXT", nullable: true),
                    GeneType = table.Column<int>(type: "INTEGER", nullable: false),
                    GeneName = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // With this composite key, each variant can hold each UniqueGeneIndex only
                    // once. GeneId is not part of the key, so the same gene may appear under
                    // several indexes.
                    table.PrimaryKey("PK_CatletSpecificationVersionVariantGenes", x => new { x.SpecificationVersionVariantId, x.UniqueGeneIndex });
                    // Cascade means that deleting a variant row also deletes all of its gene rows.
                    table.ForeignKey(
                        name: "FK_CatletSpecificationVersionVariantGenes_CatletSpecificationVersionVariant_SpecificationVersionVariantId",
                        column: x => x.SpecificationVersionVariantId,
                        principalTable: "CatletSpecificationVersionVariant",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The gene table is dropped first because its foreign key references the variant
            // table.
            migrationBuilder.DropTable(name: "CatletSpecificationVersionVariantGenes");
            migrationBuilder.DropTable(name: "CatletSpecificationVersionVariant");
        }
    }
}
