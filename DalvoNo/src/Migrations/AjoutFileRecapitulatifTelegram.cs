using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace DalvoNo.Migrations
{
    /// <inheritdoc />
    public partial class AjoutFileRecapitulatifTelegram : Migration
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
