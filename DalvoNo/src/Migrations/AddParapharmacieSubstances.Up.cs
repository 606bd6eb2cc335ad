/*
 * Creates a substance catalogue and the link table that attaches substances, with dosage and
 * order, to parapharmacy products. Both tables carry LastModified, IsDeleted, Version and IsSync
 * columns. Substances is created first because the links point to it.
 */
#nullable disable

using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

namespace DalvoNo.Migrations
{
    public partial class AddParapharmacieSubstances
    {
        /// <summary>
        /// Missing from the sources (only Down came): creates what Down drops, as the model
        /// describes it at this point of the chain. Generated with EF Core's migration code
        /// generator.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Id has no value-generation annotation, so the database numbers nothing and every
            // insert must supply Id, here and in ParapharmacieSubstances. The non-null columns,
            // sync columns included, have no default either.
            migrationBuilder.CreateTable(
                name: "Substances",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false),
                    Nom = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    NomNormalise = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    Synonymes = table.Column<string>(type: "text", nullable: true),
                    Famille = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    ValidePharmacien = table.Column<bool>(type: "boolean", nullable: false),
                    LastModified = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false),
                    Version = table.Column<long>(type: "bigint", nullable: false),
                    IsSync = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Substances", x => x.Id);
                });

            // Not unique: two substances may share a normalised name. The index serves lookups by
            // that name.
            migrationBuilder.CreateIndex(
                name: "IX_Substances_NomNormalise",
                table: "Substances",
                column: "NomNormalise");

            // ParapharmacieId is a uuid with an index but no foreign key in this table. Dosage
            // keeps four decimals, e.g. 0.12345 is stored as 0.1235. Confiance, numeric(5,4),
            // holds at most 9.9999.
            migrationBuilder.CreateTable(
                name: "ParapharmacieSubstances",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false),
                    ParapharmacieId = table.Column<Guid>(type: "uuid", nullable: false),
                    SubstanceId = table.Column<int>(type: "integer", nullable: false),
                    Dosage = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: true),
                    UniteDosage = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: true),
                    Source = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: true),
                    Ordre = table.Column<int>(type: "integer", nullable: false),
                    Confiance = table.Column<decimal>(type: "numeric(5,4)", precision: 5, scale: 4, nullable: true),
                    LastModified = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false),
                    Version = table.Column<long>(type: "bigint", nullable: false),
                    IsSync = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ParapharmacieSubstances", x => x.Id);
                    // With Restrict, a substance still linked from any row cannot be deleted until
                    // its links are gone.
                    table.ForeignKey(
                        name: "FK_ParapharmacieSubstances_Substances_SubstanceId",
                        column: x => x.SubstanceId,
                        principalTable: "Substances",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Indexes both sides of the link, so a product's substances and a substance's products
            // can each be found without scanning the table.
            migrationBuilder.CreateIndex(
                name: "IX_ParapharmacieSubstances_ParapharmacieId",
                table: "ParapharmacieSubstances",
                column: "ParapharmacieId");

            migrationBuilder.CreateIndex(
                name: "IX_ParapharmacieSubstances_SubstanceId",
                table: "ParapharmacieSubstances",
                column: "SubstanceId");
        }
    }
}
