/*
 * An EF Core migration that adds audit columns to the CommandesClients table: a required creation
 * time, plus nullable creator, last-modifier and last-modified-time columns. Up adds the four
 * columns, indexes the two user-id columns and links each to Clients.Id with a foreign key that
 * restricts deletion. Down reverses this: foreign keys first, then indexes, then columns.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

#nullable disable

namespace DalvoNo.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20260703155414_AddAuditTrackingToCommandeClient")]
    public partial class AddAuditTrackingToCommandeClient : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so rows that already exist are filled with the default,
            // new DateTime(1,1,1) of Unspecified kind, which is DateTime.MinValue.
            migrationBuilder.AddColumn<DateTime>(
                name: "CreatedAt",
                table: "CommandesClients",
                type: "timestamp with time zone",
                nullable: false,
                defaultValue: new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified));

            // Nullable, so existing orders get null here because they have no recorded creator.
            migrationBuilder.AddColumn<int>(
                name: "CreatedBy",
                table: "CommandesClients",
                type: "integer",
                nullable: true);

            // Nullable, so rows that already exist start with null here.
            migrationBuilder.AddColumn<DateTime>(
                name: "LastModifiedAt",
                table: "CommandesClients",
                type: "timestamp with time zone",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "LastModifiedBy",
                table: "CommandesClients",
                type: "integer",
                nullable: true);

            // Each of the two foreign-key columns gets its own index.
            migrationBuilder.CreateIndex(
                name: "IX_CommandesClients_CreatedBy",
                table: "CommandesClients",
                column: "CreatedBy");

            migrationBuilder.CreateIndex(
                name: "IX_CommandesClients_LastModifiedBy",
                table: "CommandesClients",
                column: "LastModifiedBy");

            // Restrict makes the deletion of a Clients row fail while any order still references
            // it through CreatedBy, instead of cascading or setting the value to null.
            migrationBuilder.AddForeignKey(
                name: "FK_CommandesClients_Clients_CreatedBy",
                table: "CommandesClients",
                column: "CreatedBy",
                principalTable: "Clients",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // Same rule for LastModifiedBy, so a client referenced by either column cannot be
            // deleted.
            migrationBuilder.AddForeignKey(
                name: "FK_CommandesClients_Clients_LastModifiedBy",
                table: "CommandesClients",
                column: "LastModifiedBy",
                principalTable: "Clients",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The constraints are removed before the indexes and columns they sit on, mirroring Up
            // in reverse.
            migrationBuilder.DropForeignKey(
                name: "FK_CommandesClients_Clients_CreatedBy",
                table: "CommandesClients");

            migrationBuilder.DropForeignKey(
                name: "FK_CommandesClients_Clients_LastModifiedBy",
                table: "CommandesClients");

            migrationBuilder.DropIndex(
                name: "IX_CommandesClients_CreatedBy",
                table: "CommandesClients");

            migrationBuilder.DropIndex(
                name: "IX_CommandesClients_LastModifiedBy",
                table: "CommandesClients");

            // Dropping the columns discards any audit values already stored in them.
            migrationBuilder.DropColumn(
                name: "CreatedAt",
                table: "CommandesClients");

            migrationBuilder.DropColumn(
                name: "CreatedBy",
                table: "CommandesClients");

            migrationBuilder.DropColumn(
                name: "LastModifiedAt",
                table: "CommandesClients");

            migrationBuilder.DropColumn(
                name: "LastModifiedBy",
                table: "CommandesClients");
        }
    }
}
