using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using DalvoNo.Models;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace DalvoNo.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20260812012213_AjoutAjustementStock")]
    public partial class AjoutAjustementStock : Migration
    {
        /// <summary>
        /// The body of this migration is missing from the sources: what it added is part of the
        /// schema that InitialPostgres.Up creates, so applying it changes nothing.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
        }
    }
}
