/*
 * Registers an EF Core migration for AppDbContext whose Up and Down run no schema operations, so
 * applying or reverting it only changes the migration history.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using DalvoNo.Models;

#nullable disable

namespace DalvoNo.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20260908110708_OrganismeInconnuVentesChifa")]
    public partial class OrganismeInconnuVentesChifa : Migration
    {
        /// <summary>
        /// Applying still records this migration's id as applied.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            //nothing here, just organism conflict fix
        }

        /// <summary>
        /// Reverting leaves the schema unchanged.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            //nothing here, just organism conflict fix
        }
    }
}
