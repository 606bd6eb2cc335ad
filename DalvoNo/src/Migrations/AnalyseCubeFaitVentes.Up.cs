/*
 * Widens the FaitVentes fact table with two shares of the amount, a document origin, an organisme
 * and two ventilated amounts. It then creates AggVentesAnalyse, which holds one row of summed
 * measures per day key and per combination of channel, organisme, product category and document
 * origin.
 */
#nullable disable

using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

namespace DalvoNo.Migrations
{
    public partial class AnalyseCubeFaitVentes
    {
        /// <summary>
        /// Missing from the sources (only Down came): creates what Down drops, as the model
        /// describes it at this point of the chain. Generated with EF Core's migration code
        /// generator.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Non-null numeric(18,2) allows up to 16 digits before the point and two after, e.g.
            // 1234.567 is stored as 1234.57. PartAssure below uses the same type.
            migrationBuilder.AddColumn<decimal>(
                name: "PartCaisse",
                table: "FaitVentes",
                type: "numeric(18,2)",
                precision: 18,
                scale: 2,
                nullable: false);

            migrationBuilder.AddColumn<decimal>(
                name: "PartAssure",
                table: "FaitVentes",
                type: "numeric(18,2)",
                precision: 18,
                scale: 2,
                nullable: false);

            // OrigineDocument and Organisme are nullable codes of at most 10 characters, the same
            // width as the columns of the same name in AggVentesAnalyse.
            migrationBuilder.AddColumn<string>(
                name: "OrigineDocument",
                table: "FaitVentes",
                type: "character varying(10)",
                maxLength: 10,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Organisme",
                table: "FaitVentes",
                type: "character varying(10)",
                maxLength: 10,
                nullable: true);

            // MajorationVentilee and FaeVentile follow the same non-null numeric(18,2) pattern as
            // the Majoration and Fae columns of AggVentesAnalyse.
            migrationBuilder.AddColumn<decimal>(
                name: "MajorationVentilee",
                table: "FaitVentes",
                type: "numeric(18,2)",
                precision: 18,
                scale: 2,
                nullable: false);

            migrationBuilder.AddColumn<decimal>(
                name: "FaeVentile",
                table: "FaitVentes",
                type: "numeric(18,2)",
                precision: 18,
                scale: 2,
                nullable: false);

            // Id is a bigint identity by default, and DateKey is a plain integer. Every measure is
            // non-null: NbLignes is an integer count and the others are numeric(18,2), so each row
            // must carry all of them.
            migrationBuilder.CreateTable(
                name: "AggVentesAnalyse",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    DateKey = table.Column<int>(type: "integer", nullable: false),
                    Canal = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true),
                    Organisme = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: true),
                    CategorieProduit = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true),
                    OrigineDocument = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: true),
                    NbLignes = table.Column<int>(type: "integer", nullable: false),
                    Unites = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    CA = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    CoutAchat = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    Marge = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    PartCaisse = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    PartAssure = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    Majoration = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    Fae = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AggVentesAnalyse", x => x.Id);
                });

            // The unique natural key spans the five grouping columns, four of them nullable.
            // PostgreSQL treats nulls in a unique index as distinct, so two rows with the same
            // DateKey and a null Canal do not conflict. Rows with equal non-null values in all
            // five columns do conflict.
            migrationBuilder.CreateIndex(
                name: "UX_AggVentesAnalyse_Naturel",
                table: "AggVentesAnalyse",
                columns: new[] { "DateKey", "Canal", "Organisme", "CategorieProduit", "OrigineDocument" },
                unique: true);
        }
    }
}
