#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace DalvoNo.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(DalvoNo.Models.AppDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260709185624_AddDernierSequenceLotToProduit")]
    public partial class AddDernierSequenceLotToProduit : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <summary>
        /// The body of this migration is missing from the sources: what it added is part of the
        /// schema that InitialPostgres.Up creates, so applying it changes nothing.
        /// </summary>
        protected override void Up(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
        }
    }
}
