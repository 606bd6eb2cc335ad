/*
 * An Entity Framework Core migration for PostgreSQL that adds two non-null boolean flags to
 * Parametres and creates the OuverturesTiroirCaisse table, whose rows point to a SessionSet row
 * and, optionally, to Clients rows for the employee and the audit fields. Up adds the columns,
 * builds the table with its keys and then indexes each foreign key column. Down reverses Up, and
 * any rows in the new table and both flag values are lost.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using DalvoNo.Models;

#nullable disable

namespace DalvoNo.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20260703191209_AddOuvertureTiroirCaisseAndPinParams")]
    public partial class AddOuvertureTiroirCaisseAndPinParams : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The false default fills every existing Parametres row, which is what lets a NOT NULL
            // column be added to a table that already has data.
            migrationBuilder.AddColumn<bool>(
                name: "ExigerMotifOuvertureTiroir",
                table: "Parametres",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // Existing rows get false here too, for the same NOT NULL reason.
            migrationBuilder.AddColumn<bool>(
                name: "OuvrirTiroirCaisseSansPin",
                table: "Parametres",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // Id is an identity-by-default column, so PostgreSQL generates it unless an insert
            // supplies a value. Only Id, SessionSetId and DateOuverture are required, and Motif,
            // EmployeSetId and the audit columns may be null. The timestamps are stored without
            // any offset.
            migrationBuilder.CreateTable(
                name: "OuverturesTiroirCaisse",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    SessionSetId = table.Column<int>(type: "integer", nullable: false),
                    Motif = table.Column<string>(type: "text", nullable: true),
                    EmployeSetId = table.Column<int>(type: "integer", nullable: true),
                    DateOuverture = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    CreatedBy = table.Column<int>(type: "integer", nullable: true),
                    Created = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    LastModifiedBy = table.Column<int>(type: "integer", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_OuverturesTiroirCaisse", x => x.Id);
                    // With Restrict, deleting a Clients row is refused while any row in this table
                    // references it through CreatedBy, EmployeSetId or LastModifiedBy. A null in
                    // these columns references nothing.
                    table.ForeignKey(
                        name: "FK_OuverturesTiroirCaisse_Clients_CreatedBy",
                        column: x => x.CreatedBy,
                        principalTable: "Clients",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_OuverturesTiroirCaisse_Clients_EmployeSetId",
                        column: x => x.EmployeSetId,
                        principalTable: "Clients",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_OuverturesTiroirCaisse_Clients_LastModifiedBy",
                        column: x => x.LastModifiedBy,
                        principalTable: "Clients",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // A SessionSet row cannot be deleted while a row here still points to it. This
                    // key is required, so every row has a session.
                    table.ForeignKey(
                        name: "FK_OuverturesTiroirCaisse_SessionSet_SessionSetId",
                        column: x => x.SessionSetId,
                        principalTable: "SessionSet",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Each foreign key column gets its own index. This speeds up lookups by that column
            // and the Restrict checks run when a principal row is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_OuverturesTiroirCaisse_CreatedBy",
                table: "OuverturesTiroirCaisse",
                column: "CreatedBy");

            migrationBuilder.CreateIndex(
                name: "IX_OuverturesTiroirCaisse_EmployeSetId",
                table: "OuverturesTiroirCaisse",
                column: "EmployeSetId");

            migrationBuilder.CreateIndex(
                name: "IX_OuverturesTiroirCaisse_LastModifiedBy",
                table: "OuverturesTiroirCaisse",
                column: "LastModifiedBy");

            migrationBuilder.CreateIndex(
                name: "IX_OuverturesTiroirCaisse_SessionSetId",
                table: "OuverturesTiroirCaisse",
                column: "SessionSetId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes its keys and indexes, so no separate drop steps are
            // needed before the two columns go.
            migrationBuilder.DropTable(
                name: "OuverturesTiroirCaisse");

            migrationBuilder.DropColumn(
                name: "ExigerMotifOuvertureTiroir",
                table: "Parametres");

            migrationBuilder.DropColumn(
                name: "OuvrirTiroirCaisseSansPin",
                table: "Parametres");
        }
    }
}
