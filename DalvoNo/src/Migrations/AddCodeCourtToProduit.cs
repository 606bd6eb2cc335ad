/*
 * Adds a required integer CodeCourt column to Produits whose values come from a new database
 * sequence; Down undoes both steps in reverse order.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

#nullable disable

namespace DalvoNo.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20260709184329_AddCodeCourtToProduit")]
    public partial class AddCodeCourtToProduit : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Created first because the column default below calls nextval on this sequence.
            migrationBuilder.CreateSequence<int>(
                name: "ProduitCodeCourtSeq");

            // PostgreSQL evaluates the volatile nextval default for each existing row, so current
            // rows get numbers and NOT NULL holds.
            migrationBuilder.AddColumn<int>(
                name: "CodeCourt",
                table: "Produits",
                type: "integer",
                nullable: false,
                defaultValueSql: "nextval('\"ProduitCodeCourtSeq\"')");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The column goes first because its default depends on the sequence.
            migrationBuilder.DropColumn(
                name: "CodeCourt",
                table: "Produits");

            migrationBuilder.DropSequence(
                name: "ProduitCodeCourtSeq");
        }
    }
}
