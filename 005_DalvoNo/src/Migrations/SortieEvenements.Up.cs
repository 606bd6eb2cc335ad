#nullable disable

using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

namespace DalvoNo.Migrations
{
    public partial class SortieEvenements
    {
        /// <summary>
        /// Missing from the sources (only Down came): creates what Down drops, as the model
        /// describes it at this point of the chain. Generated with EF Core's migration code
        /// generator.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "SortieEvenements",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    SortieId = table.Column<int>(type: "integer", nullable: false),
                    Date = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    Identifie = table.Column<bool>(type: "boolean", nullable: false),
                    Nature = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: true),
                    Type = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    Champ = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: true),
                    Avant = table.Column<string>(type: "text", nullable: true),
                    Apres = table.Column<string>(type: "text", nullable: true),
                    Detail = table.Column<string>(type: "text", nullable: true),
                    Produit = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: true),
                    Lot = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    EmployeId = table.Column<int>(type: "integer", nullable: true),
                    LigneSortieId = table.Column<int>(type: "integer", nullable: true),
                    AutreSortieId = table.Column<int>(type: "integer", nullable: true),
                    Transaction = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SortieEvenements", x => x.Id);
                });

            migrationBuilder.CreateIndex(
                name: "IX_SortieEvenements_SortieId",
                table: "SortieEvenements",
                columns: new[] { "SortieId", "Id" });
        }
    }
}
