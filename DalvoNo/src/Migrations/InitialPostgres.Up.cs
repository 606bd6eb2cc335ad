/*
 * Builds the initial database schema, then adds two composite primary keys and a cascading foreign
 * key from ClientTraitementSets to Clients.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace DalvoNo.Migrations
{
    /// <inheritdoc />
    public partial class InitialPostgres : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Runs first because the key steps below need their tables and columns to exist
            // already.
            CreerSchemaInitial(migrationBuilder);

            // Each Resource, Action and RoleName triple must be unique, so existing duplicate rows
            // would make this step fail.
            migrationBuilder.AddPrimaryKey(
                name: "PK_SecurityPermissions",
                table: "SecurityPermissions",
                columns: new[] { "Resource", "Action", "RoleName" });

            migrationBuilder.AddPrimaryKey(
                name: "PK_ClientTraitementSets",
                table: "ClientTraitementSets",
                columns: new[] { "ClientSetId", "CodeDCI" });

            // Deleting a client row also deletes its ClientTraitementSets rows.
            migrationBuilder.AddForeignKey(
                name: "FK_ClientTraitementSets_Clients_ClientSetId",
                table: "ClientTraitementSets",
                column: "ClientSetId",
                principalTable: "Clients",
                principalColumn: "Id",
                onUpdate: ReferentialAction.NoAction,
                onDelete: ReferentialAction.Cascade);
        }
    }
}
