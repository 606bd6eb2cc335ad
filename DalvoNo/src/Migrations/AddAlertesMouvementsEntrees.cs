#nullable disable

namespace DalvoNo.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(DalvoNo.Models.AppDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20261020223027_AddAlertesMouvementsEntrees")]
    public partial class AddAlertesMouvementsEntrees : Microsoft.EntityFrameworkCore.Migrations.Migration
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
