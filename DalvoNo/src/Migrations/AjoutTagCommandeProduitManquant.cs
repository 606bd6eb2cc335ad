/*
 * Schema migration that adds two columns to the ProduitsManquantsSets table, a nullable timestamp
 * DateCommande and a required boolean EstCommande, and whose Down removes both again.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

#nullable disable

#pragma warning disable CA1814 // Envisagez d'utiliser des tableaux multidimensionnels

namespace DalvoNo.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20260809130741_AjoutTagCommandeProduitManquant")]
    public partial class AjoutTagCommandeProduitManquant : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so rows that already exist simply get NULL and need no default; the
            // PostgreSQL type stores no time zone offset.
            migrationBuilder.AddColumn<DateTime>(
                name: "DateCommande",
                table: "ProduitsManquantsSets",
                type: "timestamp without time zone",
                nullable: true);

            // Non-nullable, so existing rows need a value: the default false fills them when the
            // column is added.
            migrationBuilder.AddColumn<bool>(
                name: "EstCommande",
                table: "ProduitsManquantsSets",
                type: "boolean",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back drops both columns, so any values stored in them are lost.
            migrationBuilder.DropColumn(
                name: "DateCommande",
                table: "ProduitsManquantsSets");

            migrationBuilder.DropColumn(
                name: "EstCommande",
                table: "ProduitsManquantsSets");
        }
    }
}
