using Microsoft.EntityFrameworkCore.Migrations;
using DalvoNo.Models;

#nullable disable

#pragma warning disable CA1814 // Préférer les tableaux de rectangles aux tableaux de tableaux

namespace DalvoNo.Migrations
{
    /// <inheritdoc />
    public partial class AjoutCodeDescriptionRole : Migration
    {
        /// <summary>
        /// This class has no [Migration] id, so EF never applies it, and its body is missing from
        /// the sources: what it added is part of the schema that InitialPostgres.Up creates.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
        }
    }
}
